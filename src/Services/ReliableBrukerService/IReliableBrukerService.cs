/*
 * Internal service contract that adds cancellation and reports when it is retrying.
 */
using System;
using System.Threading;
using BrukerService.Interface;

namespace Fenvaza.Bruker.Services.ReliableBrukerService
{
    internal interface IReliableBrukerService : IBrukerService, IDisposable
    {
        CancellationToken CancellationToken { get; set; }
        bool IsRetrying { get; }
        event EventHandler IsRetryingChanged;
    }
}
