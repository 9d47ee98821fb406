using FenleNex.Win.SharedDependencies.Connect.Helpers;
using System;

namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// A value type, so that a stored update is copied and a failed resend reuses its index.
    /// </summary>
    public struct TransferUpdate
    {
        public TransferUpdate(Guid uuid, string description, long totalSize, long uploadSize, long uploadSpeed, long timeRemaining, TransferStatus state)
        {
            Uuid = uuid;
            Description = description;
            TotalSize = totalSize;
            UploadSize = uploadSize;
            UploadSpeed = uploadSpeed;
            TimeRemaining = timeRemaining;
            State = EnumHelper.GetEnumDescription(state);
            SequenceIndex = 0;
        }

        public Guid Uuid { get; }
        public string Description { get; }
        public long TotalSize { get; }
        public long UploadSize { get; }
        public long UploadSpeed { get; }
        public long TimeRemaining { get; }

        /// <summary>
        /// The status's description, as sent to the service.
        /// </summary>
        public string State { get; }
        public int SequenceIndex { get; set; }
    }
}
