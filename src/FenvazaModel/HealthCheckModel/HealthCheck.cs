/*
 * Reports health taken from the connection service: Status is Healthy while it was connected, Hint
 * is its status message, and both change events fire together on each connected-state change.
 */
using Fenvaza.Bruker.Services;
using Fenvaza.Bruker.Services.ConnectionService;
using Fenvaza.Interface.HealthCheck;
using System;

namespace Fenvaza.Bruker.FenvazaModel.HealthCheckModel
{
    public class HealthCheck : IHealthCheck
    {
        #region Cached Services
        private IConnectionService ConnectionService => FenvazaServices.Get<IConnectionService>();
        #endregion

        public HealthCheck()
        {
            // Subscribing here requires the connection service to be registered already; this
            // class never removes the handler.
            ConnectionService.WasConnectedChanged += (sender, args) =>
            {
                StatusChanged?.Invoke(this, EventArgs.Empty);
                HintChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        #region Status
        public HealthStatus Status => ConnectionService.WasConnected ? HealthStatus.Healthy : HealthStatus.Unhealthy;

        public event EventHandler StatusChanged;
        #endregion

        #region Hint
        public string Hint => ConnectionService.ConnectionStatusMessage;

        public event EventHandler HintChanged;
        #endregion
    }
}
