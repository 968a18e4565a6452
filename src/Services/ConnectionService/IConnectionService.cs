/*
 * Disposable contract that manages the service connection. It connects, tests, disconnects and
 * hands out the service, and reports current and previous connection state through properties,
 * events and a status message.
 */
using System;
using BrukerService.Interface;

namespace Fenvaza.Bruker.Services.ConnectionService
{
    public interface IConnectionService : IDisposable
    {
        event EventHandler IsConnectedChanged;
        bool IsConnected { get; }
        IBrukerService GetBrukerService();
        void Connect();
        void TestConnection();
        void Disconnect();

        string ConnectionStatusMessage { get; }
        bool WasConnected { get; }
        event EventHandler WasConnectedChanged;
    }
}
