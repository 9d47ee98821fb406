using System;
using System.Collections.Generic;
using System.Linq;

namespace FenleNex.Win.SharedDependencies.Connect
{
    /// <summary>
    /// One named send queue. Callers add from their own threads while the send thread reads and
    /// removes, so every member takes the lock.
    /// </summary>
    public class SendItem
    {
        private readonly List<QueueMessage> _messages = new List<QueueMessage>();

        public SendItem(SendItemName name)
        {
            Name = name;
        }

        public SendItemName Name { get; }

        public int Count
        {
            get
            {
                lock (_messages)
                {
                    return _messages.Count;
                }
            }
        }

        public QueueMessage Peek()
        {
            lock (_messages)
            {
                return _messages.FirstOrDefault();
            }
        }

        public QueueMessage PeekNext(QueueMessage message)
        {
            lock (_messages)
            {
                var index = _messages.IndexOf(message);
                return (index >= 0 && index + 1 < _messages.Count) ? _messages[index + 1] : null;
            }
        }

        /// <summary>
        /// Appends the message. With enqueue false it is left out when a message with the same
        /// Uuid is already queued; with true it is appended all the same.
        /// </summary>
        public void Enqueue(QueueMessage message, bool enqueue = false)
        {
            lock (_messages)
            {
                if (enqueue || Find(message.Uuid) == null)
                {
                    _messages.Add(message);
                }
            }
        }

        /// <summary>
        /// Replaces the queued message with the same Uuid where it stands, else appends.
        /// </summary>
        public void UpdateAdd(QueueMessage message)
        {
            lock (_messages)
            {
                var index = _messages.FindIndex(m => m.Uuid == message.Uuid);
                if (index >= 0)
                {
                    _messages[index] = message;
                }
                else
                {
                    _messages.Add(message);
                }
            }
        }

        public void RemoveById(Guid uuid)
        {
            lock (_messages)
            {
                _messages.RemoveAll(m => m.Uuid == uuid);
            }
        }

        public QueueMessage Find(Guid uuid)
        {
            lock (_messages)
            {
                return _messages.Find(m => m.Uuid == uuid);
            }
        }
    }
}
