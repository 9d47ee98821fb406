/*
 * One entry of a send queue: the Uuid that SendItem matches on and the request body it carries.
 */
using System;

namespace FenleNex.Win.SharedDependencies.Connect
{
    public class QueueMessage
    {
        public QueueMessage(Guid uuid, object obectToSend)
        {
            Uuid = uuid;
            ObectToSend = obectToSend;
        }

        public Guid Uuid { get; }
        public object ObectToSend { get; }
    }
}
