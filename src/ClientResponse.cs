/*
 * Answer to client creation. ConnectResources keeps the Id for later request paths and keeps both
 * timing values.
 */
namespace FenleNex.Win.SharedDependencies.Connect
{
    public class ClientResponse
    {
        public string Id { get; set; }

        /// <summary>
        /// Seconds.
        /// </summary>
        public int TransferPreferredUpdateInterval { get; set; }

        /// <summary>
        /// Seconds.
        /// </summary>
        public int TransferStaleTimeout { get; set; }
    }
}
