using System.Collections.Generic;

namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// Written as a camelCase "transfers" array.
    /// </summary>
    public record TransferGroupCreate(List<TransferCreate> Transfers);
}
