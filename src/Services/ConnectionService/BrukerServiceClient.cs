using BrukerService.Interface;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Fenvaza.Bruker.Services.ConnectionService
{
    /// <summary>
    /// A class that represents a client for connecting to the bruker service<br/>
    /// Important for maintaining boundaries across services when communications occur
    /// </summary>
    public class BrukerServiceClient : DuplexClientBase<IBrukerService>
    {
        /// <summary>
        /// Constructs a bruker service client
        /// </summary>
        /// <param name="callbackInstance">Instance to invoke back from 'communications'</param>
        /// <param name="binding">The service binding</param>
        /// <param name="remoteAddress">The remote address of the service</param>
        public BrukerServiceClient(object callbackInstance, Binding binding, EndpointAddress remoteAddress) : base(callbackInstance, binding, remoteAddress)
        { }
    }
}
