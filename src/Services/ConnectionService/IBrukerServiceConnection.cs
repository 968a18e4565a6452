/*
 * Contract for one connection point: connect to the service and then to hardware, expose the
 * service, and report changes in connection state.
 */
using System;
using BrukerService.Interface;

namespace Fenvaza.Bruker.Services.ConnectionService
{
    public interface IBrukerServiceConnection
    {
        IBrukerService BrukerService { get; }
        string ConnectionPoint { get; }

        void ConnectToService();

        event EventHandler IsConnectedChanged;

        bool IsConnected { get; }

        bool ConnectToHardware();

        void Disconnect();
    }
}
