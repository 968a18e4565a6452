// Stand-in for the Bruker service host: serves IBrukerService over net.tcp (no security, duplex callbacks),
// one BrukerDeviceService per client session, all in front of one simulated detector with the given sample.
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using System.Xml;
using BrukerService.Interface;

namespace BrukerDevice
{
    /// <summary>Hosts the Bruker device at <see cref="Url"/> until disposed.</summary>
    public sealed class BrukerDeviceHost : IDisposable
    {
        public const string DefaultUrl = "net.tcp://localhost:9000/BrukerService";
        private readonly ServiceHost host;

        public string Url { get; }
        public SampleComposition Sample { get; }

        /// <summary>Starts listening; <paramref name="composition"/> as "Si=0.47,O=0.53" (weight fractions).</summary>
        public BrukerDeviceHost(string composition, string url = DefaultUrl)
        {
            Sample = new SampleComposition(composition);
            Url = url;
            var binding = new NetTcpBinding(SecurityMode.None)
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxConnections = 10000,
                ReaderQuotas = XmlDictionaryReaderQuotas.Max,
                SendTimeout = TimeSpan.FromMinutes(10),
                ReceiveTimeout = TimeSpan.FromMilliseconds(int.MaxValue)   // sessions may idle between tiles
            };
            host = new ServiceHost(typeof(BrukerDeviceService), new Uri(url));
            host.AddServiceEndpoint(typeof(IBrukerService), binding, "");
            host.Description.Behaviors.Add(new SessionProvider(new BrukerDetector(Sample)));
            // Clients end their sessions with the one-way Dispose, which leaves the channel to them: allow many.
            host.Description.Behaviors.Add(new ServiceThrottlingBehavior { MaxConcurrentSessions = 10000, MaxConcurrentInstances = 10000 });
            host.Open();
        }

        public static BrukerDeviceHost Start(string composition, string url = DefaultUrl) => new BrukerDeviceHost(composition, url);

        public void Dispose()
        {
            try
            {
                host.Close(TimeSpan.FromSeconds(2));
            }
            catch (Exception e) when (e is CommunicationException || e is TimeoutException)
            {
                host.Abort();
            }
        }

        /// <summary>Creates each session's service in front of the host's one detector.</summary>
        private sealed class SessionProvider : IServiceBehavior, IInstanceProvider
        {
            private readonly BrukerDetector detector;

            public SessionProvider(BrukerDetector detector)
            {
                this.detector = detector;
            }

            public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase serviceHost)
            {
                foreach (ChannelDispatcher channelDispatcher in serviceHost.ChannelDispatchers)
                    foreach (var endpoint in channelDispatcher.Endpoints)
                        endpoint.DispatchRuntime.InstanceProvider = this;
            }

            public object GetInstance(InstanceContext instanceContext, Message message) => new BrukerDeviceService(detector);
            public object GetInstance(InstanceContext instanceContext) => new BrukerDeviceService(detector);
            public void ReleaseInstance(InstanceContext instanceContext, object instance) => ((IDisposable)instance).Dispose();
            public void AddBindingParameters(ServiceDescription description, ServiceHostBase serviceHost, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters) { }
            public void Validate(ServiceDescription description, ServiceHostBase serviceHost) { }
        }
    }

    public static class Program
    {
        /// <summary>
        /// BrukerDevice.exe COMPOSITION [URL]: hosts the device until Ctrl-C or SIGTERM (stdin is not read, so that it
        /// can run in the background of a script).
        /// </summary>
        public static int Main(string[] args)
        {
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            try
            {
                if (args.Length < 1 || args.Length > 2)
                    throw new ArgumentException("expected a sample composition and optionally a URL");
                using (var host = new BrukerDeviceHost(args[0], args.Length > 1 ? args[1] : BrukerDeviceHost.DefaultUrl))
                {
                    Console.WriteLine($"Sample {host.Sample}");
                    Console.WriteLine($"Bruker device listening on {host.Url}");
                    stop.WaitOne();
                }
                return 0;
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: BrukerDevice.exe Si=0.47,O=0.53 [" + BrukerDeviceHost.DefaultUrl + "]");
                return 2;
            }
        }
    }
}
