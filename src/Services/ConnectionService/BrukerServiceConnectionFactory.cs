namespace Fenvaza.Bruker.Services.ConnectionService
{
    /// <summary>
    /// A class that creates communication connections to the bruker service
    /// </summary>
    public class BrukerServiceConnectionFactory : IBrukerServiceConnectionFactory
    {
        /// <summary>
        /// Each call builds a new connection for the given connection point; nothing is cached or
        /// shared between callers.
        /// </summary>
        public IBrukerServiceConnection CreateBrukerServiceConnection(string connectionPoint)
        {
            return new BrukerServiceConnection(connectionPoint);
        }
    }
}
