/*
 * Signature of the status event: the new status and a description.
 */
namespace FenleNex.Win.SharedDependencies.Connect
{
    public delegate void ConnectionStatusEventHandler(ConnectionStatus status, string description);
}
