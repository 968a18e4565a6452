using BrukerService.Interface;
using Fenvaza.Bruker.Services.LoggingService;
using System;
using System.Runtime.CompilerServices;
using System.ServiceModel;

namespace Fenvaza.Bruker.Services.ConnectionService
{
    /// <summary>
    /// A class that communicates back from the <see cref="IBrukerService"/> to other services
    /// </summary>
    public class BrukerServiceConnection : IBrukerServiceConnection
    {
        /// <summary>
        /// Raised only when IsConnected actually changes, on whatever thread sets it, including the
        /// channel's Closed and Faulted callbacks.
        /// </summary>
        public event EventHandler IsConnectedChanged;
        public string ConnectionPoint { get; }
        public IBrukerService BrukerService { get; private set; }
        private string username = "edx";
        private string password = "<password>";

        /// <summary>
        /// Constructs a bruker service connection
        /// </summary>
        /// <param name="connectionPoint"></param>
        public BrukerServiceConnection(string connectionPoint)
        {
            ConnectionPoint = connectionPoint;
        }

        /// <summary>
        /// Conveys whether or not the app is connected to the bruker service
        /// </summary>
        public bool IsConnected
        {
            get 
            { 
                return isConnected; 
            }
            set
            {
                // Prevents a second notification when Faulted and Closed both fire for the same
                // channel.
                if (isConnected != value)
                {
                    isConnected = value;
                    IsConnectedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private bool isConnected;

        /// <summary>
        /// Attempts a communication connection to the service via a tcp binding
        /// </summary>
        public void ConnectToService()
        {
            BrukerServiceClient client = null;
            IBrukerService channel = null;
            try
            {
                // A send limit of int.MaxValue ms (about 24.8 days) and an unlimited receive mean
                // calls are effectively never timed out. An unreachable endpoint fails its open
                // after 1 s.
                var binding = new NetTcpBinding()
                {
                    Security = new NetTcpSecurity()
                    {
                        Mode = SecurityMode.None
                    },
                    SendTimeout = TimeSpan.FromMilliseconds(int.MaxValue),
                    ReceiveTimeout = TimeSpan.MaxValue,
                    OpenTimeout = TimeSpan.FromSeconds(1),
                    CloseTimeout = TimeSpan.FromSeconds(1),
                    MaxReceivedMessageSize = int.MaxValue,
                    MaxBufferSize = int.MaxValue
                };

                // With a reliable session, 20 s of inactivity faults the channel, and the Faulted
                // handler then clears IsConnected.
                if (binding.ReliableSession != null)
                {
                    binding.ReliableSession.Enabled = true;
                    binding.ReliableSession.InactivityTimeout = TimeSpan.FromSeconds(20);
                }

                var remoteAddress = new EndpointAddress(ConnectionPoint);

                client = new BrukerServiceClient(new BrukerServiceLogCallback(), binding, remoteAddress);
                // The handlers are attached before Open, so a close or fault during or right after
                // opening is still seen.
                channel = client.ChannelFactory.CreateChannel();
                ((IClientChannel)channel).Closed += BrukerServiceConnection_Closed;
                ((IClientChannel)channel).Faulted += BrukerServiceConnection_Faulted;
                ((IClientChannel)channel).Open();

                // Set before BrukerService is assigned, so a handler running now still sees the
                // previous BrukerService (null on first use).
                IsConnected = true;

                BrukerService = channel;
            }
            catch (Exception)
            {
                ((IClientChannel)channel)?.Abort();
                // Every failure is swallowed. IsConnected and BrukerService keep their earlier
                // values.
                client?.ChannelFactory.Abort();
            }
        }

        /// <summary>
        /// Accessor via faulted connection on whether the app is connected to the bruker service
        /// </summary>
        /// <param name="sender">The caller custom </param>
        /// <param name="e">Event arguments</param>
        private void BrukerServiceConnection_Faulted(object sender, EventArgs e)
        {
            IsConnected = false;
        }

        /// <summary>
        /// Accessor via closed connection on whether the app is connected to the bruker service
        /// </summary>
        /// <param name="sender">The caller custom </param>
        /// <param name="e">Event arguments</param>
        private void BrukerServiceConnection_Closed(object sender, EventArgs e)
        {
            IsConnected = false;
        }

        /// <summary>
        /// Connects a specific service to the hardware
        /// </summary>
        /// <exception cref="InvalidOperationException"></exception>
        /// <returns>True if successful, false if not</returns>
        public bool ConnectToHardware()
        {
            // Throws when there is no service channel, rather than returning false.
            if (!IsConnected)
                throw new System.InvalidOperationException($"Cannot attempt tool connection as there is no service connection.");

            try
            {
                // Any exception from OpenClient, including a broken channel, is reported as false.
                BrukerService.OpenClient(
                    @"",
                    username,
                    password,
                    false,
                    false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Disconnects the app from the bruker service
        /// </summary>
        public void Disconnect()
        {
            // Cleared before disposing, so listeners hear of the disconnect once. The Closed event
            // that follows finds IsConnected already false and raises nothing.
            IsConnected = false;
            ((IDisposable)BrukerService)?.Dispose();
        }
    }
}
