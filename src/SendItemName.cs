/*
 * Names of the send queues, one for each kind of request; each SendItem is built with one of them.
 */
namespace FenleNex.Win.SharedDependencies.Connect
{
    public enum SendItemName
    {
        CreateClient,
        StaleTransfers,
        UpdateClient,
        DeleteSubscribers,
        DeletePincodes,
        PinCode,
        DeleteTransfers,
        TransferGroup,
        TransferUpdateEndState,
        TransferUpdate,
        DestroyClient
    }
}
