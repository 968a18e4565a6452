using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ServiceModel;
using Fenvaza.Bruker.Services.ConfigurationService;
using Fenvaza.Bruker.Services.LoggingService;
using Timer = System.Timers.Timer;

namespace Fenvaza.Bruker.Services.ConnectionService
{
    /// <summary>
    /// Builds five endpoints per configured host plus localhost and checks them all at once. It
    /// keeps the first that reaches the hardware and retries every 10 s until one has succeeded.
    /// </summary>
    public class ConnectionService : IConnectionService, IDisposable
    {
        #region Singleton and Instantiation

        private IBrukerServiceConnectionFactory brukerServiceConnectionFactory;

        private const int x86SilentServicePort = 9001;
        private const int x86ConsoleServicePort = 9101;
        private const int x64SilentServicePort = 9002;
        private const int x64ConsoleServicePort = 9102;
        private const int simulatorServicePort = 9000;

        // Timer to attempt reconnection if configured to reconnect.
        private readonly Timer reconnectTimer;

        /// <summary>
        /// Construct Singleton.
        /// </summary>
        public ConnectionService(IBrukerServiceConnectionFactory brukerServiceConnectionFactory)
        {
            // Every 10 s. Reconnect stops the timer before connecting, so attempts never overlap.
            reconnectTimer = new Timer(TimeSpan.FromSeconds(10).TotalMilliseconds); 
            reconnectTimer.Elapsed += Reconnect;

            this.brukerServiceConnectionFactory = brukerServiceConnectionFactory;
            connectionPoints = new List<string>();
            // Resolved through FenvazaServices on each access, so the configuration service must
            // be registered before this constructor runs.
            foreach (var ip in configurationService.BrukerServiceHostIPs)
            {
                connectionPoints.AddRange(BuildConnectionPointsFromIPAddress(ip));
            }
            // Localhost endpoints come after all configured hosts.
            connectionPoints.AddRange(BuildConnectionPointsFromIPAddress("localhost"));
        }

        private IBrukerServiceConnection currentServiceConnection;
        private readonly List<string> connectionPoints;
        
        private IConfigurationService configurationService => FenvazaServices.Get<IConfigurationService>();

        #endregion

        #region Poperties

        /// <summary>
        /// Check of the WCF and HW connection is available.
        /// </summary>
        private bool isConnected;
        public bool IsConnected
        {
            get => isConnected;

            set
            {
                if (isConnected != value)
                {
                    isConnected = value;
                    OnIsConnectedChanged();
                }
            }
        }

        private void OnIsConnectedChanged()
        {
            // ConnectionPoint is read at the moment of change, so it is blank if the connection
            // was already cleared.
            if (IsConnected)
                Log.Info($"Successfully connected to Bruker service at {currentServiceConnection?.ConnectionPoint}.");
            else
                Log.Info($"Connection to Bruker service at {currentServiceConnection?.ConnectionPoint} disconnected.");

            IsConnectedChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Check if the WCF and HW connection was once available. Used for retry purposes.
        /// </summary>
        private bool wasConnected;
        public bool WasConnected
        {
            get => wasConnected;

            set
            {
                if (wasConnected != value)
                {
                    wasConnected = value;
                    WasConnectedChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The status message of the current bruker connection.
        /// </summary>
        public string ConnectionStatusMessage { get; private set; } = "Cannot connect to Bruker service";

        #endregion

        #region Events

        /// <summary>
        /// Action to take when the  connection is lost or established.
        /// </summary>
        public event EventHandler IsConnectedChanged;

        public event EventHandler WasConnectedChanged;

        #endregion

        #region Public Methods

        /// <summary>
        /// Connect to settings endpoint.
        /// </summary>
        public void Connect()
        {
            ConnectOrTest(false);
        }

        /// <summary>
        /// List of prioritized connection to the brukers
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        private List<string> BuildConnectionPointsFromIPAddress(string ipAddress)
        {
            return new List<string>()
                {
                    $"net.tcp://{ipAddress}:{x86SilentServicePort}/BrukerService",
                    $"net.tcp://{ipAddress}:{x86ConsoleServicePort}/BrukerService",
                    $"net.tcp://{ipAddress}:{x64SilentServicePort}/BrukerService",
                    $"net.tcp://{ipAddress}:{x64ConsoleServicePort}/BrukerService",
                    $"net.tcp://{ipAddress}:{simulatorServicePort}/BrukerService"
                };
        }

        /// <summary>
        /// Connect to settings endpoint, if isTest is true, the connection to bruker service is disconnected afterwards.
        /// It is used to test connection without blocking the connection use for subsequent services/tools(XraysSpectrumTool).
        /// </summary>
        /// <param name="isTest"></param>
        private void ConnectOrTest(bool isTest)
        {
            // Fresh connection objects are created on every attempt; earlier ones are not reused.
            var connections = BuildConnections();
            // Blocks until one connection succeeds or every check has failed.
            var hardwareConnectionFound = FindWcfConnection(connections);

            UpdateHardwareConnectionStatus(connections, hardwareConnectionFound, isTest);
            // Runs after WasConnected is updated, because the timer state depends on it.
            UpdateConnectionTimers();
        }

        /// <summary>
        /// Initially test if Bruker is available. If unavailable, we test with ConnectOrTest(), else we return.
        /// Once we get test results, we call Disconnect(), then return. Use this when we do not want to block connection.
        /// </summary>
        public void TestConnection()
        {
            // Skipped whenever WasConnected is true.
            if (!WasConnected)
            {
                Log.Info("Testing connection to Bruker...");
                ConnectOrTest(true);
                Log.Info($"Testing connection to Bruker finished. IsConnected={IsConnected}");
            }
        }

        public global::BrukerService.Interface.IBrukerService GetBrukerService()
        {
            return currentServiceConnection?.BrukerService;
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Used to gracefully close the connection.
        /// </summary>
        public void Disconnect()
        {
            Log.Info("Disconnecting from Bruker");

            // Stopped first so a timer tick cannot start a reconnect partway through
            // disconnecting.
            reconnectTimer.Stop();

            try
            {
                // https://www.codeproject.com/Articles/701680/Faults-and-Exception-Handling-in-WCF
                // Closing a channel requires a round-trip to the other end, which can take an arbitrary amount of time and can fail.
                // It's better to call Abort() in this case even though it isn't perfect.
                // Still may get the error: A potential denial of service attack has been detected on a channel (e.g. very slow bit rate) 
                // originating from the remote endpoint; transport channel '....' has been aborted.
                // This occurrs when attempting to dispose because the remote binding happens on a separate server
                // and the channel has been closed on the remote machine.
                if (currentServiceConnection != null && currentServiceConnection.IsConnected)
                    currentServiceConnection?.BrukerService?.Dispose(); 
            }
            catch (TimeoutException)
            {
                Log.Warn("Connection to Bruker service timouted on close");
            }
            catch (ProtocolException)
            {
                Log.Warn("Disconnection forced. Handling error from it.");
            }

            // Cleared even after a timeout or protocol error. Any other exception propagates and
            // leaves it set.
            currentServiceConnection = null;
        }

        #endregion

        /// <summary>
        /// List all Bruker connection channels that may be available based-on the configured host connection points.
        /// The list of connection is sorted by their likelihood to get connected (e.g. First item in list is the most likely connection).
        /// </summary>
        /// <returns>A list of configured connections.</returns>
        private List<IBrukerServiceConnection> BuildConnections()
        {
            // Build connection points from the configurationService.
            var connections = new List<IBrukerServiceConnection>();
            foreach (var connectionPoint in connectionPoints)
            {
                // One connection per point, in the same order as connectionPoints.
                connections.Add(brukerServiceConnectionFactory.CreateBrukerServiceConnection(connectionPoint));
            }

            return connections;
        }

        /// <summary>
        /// For each connection in <paramref name="connections"/>, do the WCF connection and Bruker HW connection in different thread.
        /// The first proper connection from the <paramref name="connections"/> sorted as is, will be set as the <see cref="currentServiceConnection"/>
        /// </summary>
        /// <param name="connections">List of connections to consider.</param>
        /// <returns>True if a proper connection is found.</returns>
        private bool FindWcfConnection(List<IBrukerServiceConnection> connections)
        {
            // Each check runs as its own task. The winner is the first to finish successfully, not
            // the first in list order.
            var connectionResults = new List<Task<Tuple<bool, IBrukerServiceConnection>>>();
            foreach (var connection in connections)
            {
                connectionResults.Add(Task.Factory.StartNew<Tuple<bool, IBrukerServiceConnection>>(() =>
                    new Tuple<bool, IBrukerServiceConnection>(CheckForConnection(connection), connection)));
            }

            while (connectionResults.Count > 0)
            {
                var taskArray = connectionResults.ToArray();
                // The index refers to taskArray, a copy of connectionResults in the same order, so
                // it also indexes connectionResults.
                var index = Task.WaitAny(taskArray);
                // Result rethrows a faulted check's exception out of this method.
                if (connectionResults[index].Result.Item1)
                {
                    currentServiceConnection = connectionResults[index].Result.Item2;
                    ConnectionStatusMessage = "Connected to Bruker at " + currentServiceConnection.ConnectionPoint;
                    IsConnected = true;
                    // Perform a check for a connection event and clean-up connections
                    currentServiceConnection.IsConnectedChanged += BrukerServiceConnection_IsConnectedChanged;
                    // The other checks go on: the channels that they open later are closed as they end.
                    foreach (var otherCheck in connectionResults.Where(check => !check.IsCompleted))
                    {
                        // Checks that are still running dispose their channel when they finish,
                        // unless they became currentServiceConnection. Faulted or cancelled checks
                        // get no cleanup.
                        otherCheck.ContinueWith(check => CleanUpUnusedChannels(new List<IBrukerServiceConnection> { check.Result.Item2 }), TaskContinuationOptions.OnlyOnRanToCompletion);
                    }
                    return true;
                }

                // Failed checks are dropped; the loop ends once every check has failed.
                connectionResults.RemoveAt(index);
            }

            currentServiceConnection = null;
            ConnectionStatusMessage = "Cannot connect to Bruker service";
            IsConnected = false;
            return false;
        }

        private void UpdateHardwareConnectionStatus(List<IBrukerServiceConnection> connections, bool hardwareConnectionFound, bool isTest)
        {
            Log.Info((hardwareConnectionFound ? "Found" : "Not found") + $" HW connection{(hardwareConnectionFound ? " - " + currentServiceConnection.ConnectionPoint : "")}." +
                     Environment.NewLine + "Running services are [" + string.Join(", ", connections.Select(i => i.ConnectionPoint)) + $"]" +
                     Environment.NewLine + "All attempted connection endpoints are [" + string.Join(", ", connections.Select(i => i.ConnectionPoint)) + $"]");

            // Disposes every open connection except the chosen one. Checks still running are
            // handled by their continuations.
            CleanUpUnusedChannels(connections);

            if (!hardwareConnectionFound)
            {
                currentServiceConnection = null;
                ConnectionStatusMessage = "Cannot connect to Bruker hardware";
                IsConnected = false;
                WasConnected = false;
            }
            else
            {
                // Case where we are testing the connection.
                if (isTest)
                {
                    // A test drops the connection as soon as it succeeds. WasConnected still
                    // becomes true, which stops further retries.
                    Disconnect();
                    isTest = false;
                }
                WasConnected = true;
            }
        }

        private bool CheckForConnection(IBrukerServiceConnection brukerServiceConnection)
        {
            brukerServiceConnection.ConnectToService();
            // The hardware is tried only once the service channel is open, which avoids
            // ConnectToHardware's InvalidOperationException.
            if (brukerServiceConnection.IsConnected && brukerServiceConnection.ConnectToHardware())
            {
                return true;
            }

            return false;
        }

        private void BrukerServiceConnection_IsConnectedChanged(object sender, EventArgs e)
        {
            if (!((IBrukerServiceConnection) sender).IsConnected)
            {
                // Only a loss is handled. The handler is then removed, so this connection reports
                // nothing further.
                currentServiceConnection.IsConnectedChanged -= BrukerServiceConnection_IsConnectedChanged;
                IsConnected = false;
            }
        }

        /// <summary>
        /// Dispose of all connection that were connected except the <see cref="currentServiceConnection"/>
        /// </summary>
        /// <param name="connections">List of connections from which we close previously opened connection</param>
        private void CleanUpUnusedChannels(List<IBrukerServiceConnection> connections)
        {
            foreach (var connection in connections)
            {
                // A reference comparison keeps the chosen connection open.
                if (!ReferenceEquals(connection, currentServiceConnection))
                {
                    // Only connections whose channel opened have a BrukerService to dispose.
                    if (connection.IsConnected)
                    {
                        try
                        {
                            // A failed dispose is logged and swallowed so the remaining
                            // connections are still processed.
                            connection.BrukerService.Dispose();
                        }
                        catch (Exception e)
                        {
                            // Does its best to clean up channels.
                            LoggingService.Log.Error("<CleanUpUnusedChannels> Caught unhandled exception attempting to dispose bruker connections that are not connected - swallowing", e);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Timer method that returns the system to auto connecting every X milliseconds.
        /// This method can create a situation where there are numerous connections to bruker.
        /// Bruker has a servicehost for each connection, so be careful.
        /// </summary>
        private void Reconnect(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Stopped before Connect; UpdateConnectionTimers restarts it only if no connection
                // has ever succeeded.
                reconnectTimer.Stop();
                Connect();
            }
            catch (Exception exception)
            {
                LoggingService.Log.Error("Unknown error during reconnection attempt to bruker service/tool", exception);
                // After an error, the timer is restarted or left stopped according to
                // WasConnected.
                UpdateConnectionTimers();
            }
        }

        /// <summary>
        /// Starts/stops the timers based on configured properties.
        /// </summary>
        private void UpdateConnectionTimers()
        {
            // Once a connection has succeeded, retries stop. A later loss does not restart the
            // timer from here.
            if (WasConnected)
            {
                reconnectTimer.Stop();
            }
            else
            {
                reconnectTimer.Start();
            }
        }
    }
}
