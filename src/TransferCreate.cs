/*
 * One transfer in a group creation request. The state is stored as the status's description string
 * rather than the enum, so the service receives the word.
 */
using FenleNex.Win.SharedDependencies.Connect.Helpers;
using System;

namespace FenleNex.Win.SharedDependencies.Connect
{
    public class TransferCreate
    {
        public TransferCreate(Guid uuid, string description, TransferStatus state)
        {
            Uuid = uuid;
            Description = description;
            // Example: QUEUED becomes "queued" through its Description attribute.
            State = EnumHelper.GetEnumDescription(state);
        }

        public Guid Uuid { get; }
        public string Description { get; }

        /// <summary>
        /// The status's description, as sent to the service.
        /// </summary>
        public string State { get; }
    }
}
