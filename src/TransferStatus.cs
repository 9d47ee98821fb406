/*
 * TransferCreate and TransferUpdate store the lowercase Description words that EnumHelper reads.
 * Renaming a member therefore changes nothing sent to the service, but editing a description
 * changes what the service receives.
 */
using System.ComponentModel;

namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// The description of each status is the word sent to the service.
    /// </summary>
    public enum TransferStatus
    {
        [Description("queued")]
        QUEUED,
        [Description("preparing")]
        PREPARING,
        [Description("transferring")]
        TRANSFERRING,
        [Description("canceling")]
        CANCELING,
        [Description("finishing")]
        FINISHING,
        [Description("completed")]
        COMPLETED,
        [Description("failed")]
        FAILED,
        [Description("completed_with_warnings")]
        COMPLETED_WITH_WARNINGS,
        [Description("canceled")]
        CANCELED,
        [Description("stopped")]
        STOPPED
    }
}
