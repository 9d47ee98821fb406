/*
 * Each call's retry flag tells whether a failure is worth sending again. The properties expose
 * rate-limit state, the consecutive-failure limits and the transfer timing the service sent.
 */
using System;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// The client of the Connect service. Each call gives success, and whether a failed call may
    /// be tried again.
    /// </summary>
    public interface IConnectResources
    {
        /// <summary>
        /// Calls left in the service's window, taken from the last answer that carried the header.
        /// </summary>
        int RateLimitRemaining { get; }
        TimeSpan RateLimitReset { get; }
        /// <summary>
        /// True once a run of unanswered calls reaches its limit; any answer ends the run.
        /// </summary>
        bool MaxConsecutiveTimeoutsReached { get; }
        bool MaxConsecutiveErrorsReached { get; }
        int TransferPreferredUpdateInterval { get; }
        /// <summary>
        /// Stale timeout in seconds less TRANSFER_STALE_TIMEOUT_OFFSET, for example 60 − 5 = 55.
        /// </summary>
        int TransferStaleTimeoutWithOffset { get; }

        Task<(bool success, bool retry, ClientResponse? clientResponse)> CreateClient(ClientCreate client);
        Task<(bool success, bool retry)> UpdateClient(ClientUpdate client, string id);
        Task<(bool success, bool retry)> DestroyClient(string id);
        Task<(bool success, bool retry, Pincode? pincode)> GeneratePincode();
        Task<(bool success, bool retry)> DeletePincodes();
        Task<(bool success, bool retry)> DeleteSubscribers();
        Task<(bool success, bool retry)> CreateTransferGroup(TransferGroupCreate transferGroup);
        Task<(bool success, bool retry)> UpdateTransfer(TransferUpdate transferUpdate);
        Task<(bool success, bool retry)> DeleteTransfers();
    }
}
