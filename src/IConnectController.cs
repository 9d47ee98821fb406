/*
 * Calls return before the service answers: the tests poll the service for their effects. Results
 * reach callers through Pincode, PincodeChangedEvent and ConnectionStatusChangedEvent.
 */
using System;

namespace FenleNex.Win.SharedDependencies.Connect
{
    public interface IConnectController
    {
        Pincode Pincode { get; }
        event EventHandler PincodeChangedEvent;
        event ConnectionStatusEventHandler ConnectionStatusChangedEvent;
        ConnectionStatus Connectionstatus { get; }

        void GetPincode();
        void DeletePincodes();
        void CreateClient(string appName, string name, Guid uuid, string productKey, string releaseTypeOrCustomUrl, bool demoMode = false);
        void UpdateClient(string name, bool enabled = true);
        void CreateTransfersGroup(TransferGroupCreate transferGroupCreate);
        void UpdateTransfer(Guid uuid, string description, long totalSize, long uploadSize, long uploadSpeed, long timeRemaining, TransferStatus state);
        void DeleteTransfers();
        void RevokeAllSubscribersAccess();
        /// <summary>
        /// The tests show it sends pending calls, ends the send thread and returns true.
        /// </summary>
        bool CancelTransfers();
    }
}
