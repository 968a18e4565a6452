/*
 * Creates a service connection for a given connection point.
 */
namespace Fenvaza.Bruker.Services.ConnectionService
{
    public interface IBrukerServiceConnectionFactory
    {
        IBrukerServiceConnection CreateBrukerServiceConnection(string connectionPoint);
    }
}
