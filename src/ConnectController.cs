/*
 * Queues requests to a remote Connect service and sends them one at a time on a single background
 * thread. Public methods put a message into one of several named queues and pulse that thread. The
 * thread walks the queues in the fixed order set in the constructor and makes at most one call per
 * round, so earlier queues take priority. Between rounds it paces calls by the rate-limit figures
 * that the resources object reports. It then idles on a monitor until it is pulsed or an
 * in-progress transfer is due for a stale resend. CancelTransfers switches the loop into a
 * draining mode and blocks until the loop ends.
 */
using FenleNex.Win.SharedDependencies.Connect.Helpers;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace FenleNex.Win.SharedDependencies.Connect
{
    public class ConnectController : IConnectController
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Created by the first CreateClient call and never replaced after that. Every API call,
        /// rate-limit figure and timeout counter comes from it. PulseSendThread reads it, so
        /// CreateClient must run before any method that pulses.
        /// </summary>
        private IConnectResources _connectResources;
        /// <summary>
        /// Backing field for Instance; it is set on first access.
        /// </summary>
        private static ConnectController _connectController = null;
        /// <summary>
        /// Queues in priority order: the send loop scans them front to back and stops at the first
        /// one that produced a call.
        /// </summary>
        private List<SendItem> _sendLists;
        private Thread _sendThread;
        /// <summary>
        /// Serves both as the lock and as the monitor that the idle send thread waits on and that
        /// PulseSendThread pulses.
        /// </summary>
        private readonly object _sendThreadSync = new Object();
        /// <summary>
        /// Set from each client creation response, so it is null until creation succeeds or after a
        /// failed attempt. While it is null, only the CreateClient queue is served.
        /// </summary>
        private ClientResponse _client;
        /// <summary>
        /// Set by CancelTransfers and never cleared in this class; it switches the loop to
        /// non-blocking, drain-everything behaviour.
        /// </summary>
        private bool _dispose;
        /// <summary>
        /// Records a pulse that came while the thread was busy, so the next idle check skips the
        /// wait instead of losing it.
        /// </summary>
        private bool _sendThreadPulsed;
        /// <summary>
        /// Set by the thread body once SendConnectCalls returns; CancelTransfers waits on it.
        /// </summary>
        private ManualResetEvent _resetEvent;
        private bool _demoMode;
        private string _connectionStateDescription;
        private ConnectionStatus _connectionstate;

        /// <summary>
        /// Per transfer, the last update that was sent successfully and the time the send began. It
        /// drives sequence numbering, throttling and stale resends, and it is read and written only
        /// on the send thread.
        /// </summary>
        private Dictionary<Guid, (TransferUpdate Update, DateTime LastSentTime)> _transferUpdates = new Dictionary<Guid, (TransferUpdate, DateTime)>();
        /// <summary>
        /// Cancels the pending stale-check delay when a pulse arrives; CheckStaleTransfersWithDelay
        /// replaces it with a fresh source each time.
        /// </summary>
        private CancellationTokenSource _checkStaleTransfersDelayCancelToken = new CancellationTokenSource();
        /// <summary>
        /// Transfers whose group creation failed with no retry. Caller threads and the send thread
        /// both use it, guarded by a lock on the set itself.
        /// </summary>
        private HashSet<Guid> _transfersNotCreated = new HashSet<Guid>();
        /// <summary>
        /// Transfer states are held as description strings, so the in-progress check compares
        /// against these five descriptions.
        /// </summary>
        private readonly string[] _transferInProgressStates = new string[]{ EnumHelper.GetEnumDescription(TransferStatus.QUEUED),
                                                                            EnumHelper.GetEnumDescription(TransferStatus.PREPARING),
                                                                            EnumHelper.GetEnumDescription(TransferStatus.TRANSFERRING),
                                                                            EnumHelper.GetEnumDescription(TransferStatus.CANCELING),
                                                                            EnumHelper.GetEnumDescription(TransferStatus.FINISHING)};
        /// <summary>
        /// Returns one shared instance, created on first access.
        /// </summary>
        public static IConnectController Instance
        {
            get
            {
                if (_connectController == null)
                {
                    _connectController = new ConnectController();
                }
                return _connectController;
            }
        }

        /// <summary>
        /// The order of the Add calls below is the send priority. Client creation comes first,
        /// stale resends come before new work, end states come before progress updates, and
        /// destruction comes last. The thread is only built here and does not start until the first
        /// pulse.
        /// </summary>
        public ConnectController()
        {
            _sendLists = new List<SendItem>();
            _sendLists.Add(new SendItem(SendItemName.CreateClient));
            _sendLists.Add(new SendItem(SendItemName.StaleTransfers));
            _sendLists.Add(new SendItem(SendItemName.UpdateClient));
            _sendLists.Add(new SendItem(SendItemName.DeleteSubscribers));
            _sendLists.Add(new SendItem(SendItemName.DeletePincodes));
            _sendLists.Add(new SendItem(SendItemName.PinCode));
            _sendLists.Add(new SendItem(SendItemName.DeleteTransfers));
            _sendLists.Add(new SendItem(SendItemName.TransferGroup));
            _sendLists.Add(new SendItem(SendItemName.TransferUpdateEndState));
            _sendLists.Add(new SendItem(SendItemName.TransferUpdate));
            _sendLists.Add(new SendItem(SendItemName.DestroyClient));

            _resetEvent = new ManualResetEvent(false);
            _sendThread = new Thread(() =>
            {
                SendConnectCalls();
                _resetEvent.Set();
            });
            _sendThread.IsBackground = true;
        }

        public Pincode Pincode { get; set; }
        public event EventHandler PincodeChangedEvent;
        public event ConnectionStatusEventHandler ConnectionStatusChangedEvent;

        /// <summary>
        /// Keeps at most one pending pincode request, because Peek returns null only when the queue
        /// is empty.
        /// </summary>
        public void GetPincode()
        {
            // Add only if not already exists
            if (_sendLists.First(item => item.Name == SendItemName.PinCode).Peek() == null)
            {
                _sendLists.First(item => item.Name == SendItemName.PinCode).Enqueue(new QueueMessage(Guid.NewGuid(), null /* Objects not used(yet), no need to create them */));
                PulseSendThread(true);
            }
        }

        /// <summary>
        /// Enqueues unconditionally, so repeated calls queue repeated deletions. The send loop also
        /// calls this after each subscriber deletion.
        /// </summary>
        public void DeletePincodes()
        {
            _sendLists.First(item => item.Name == SendItemName.DeletePincodes).Enqueue(new QueueMessage(Guid.NewGuid(), null /* Objects not used(yet), no need to create them */));
            PulseSendThread(true);
        }

        /// <summary>
        /// Only the first call builds the resources object. Later calls keep its app name, URL and
        /// demo mode and just queue another creation message keyed by the client uuid.
        /// </summary>
        public void CreateClient(string appName, string name, Guid uuid, string productKey, string releaseTypeOrCustomUrl, bool demoMode = false)
        {

            if (_connectResources == null)
            {
                _demoMode = demoMode;
                _connectResources = new ConnectResources(appName, releaseTypeOrCustomUrl, demoMode);
            }
            ClientCreate client = new ClientCreate(name, appName, Constants.WINDOWS, uuid, productKey);
            _sendLists.First(item => item.Name == SendItemName.CreateClient).UpdateAdd(new QueueMessage(uuid, client));
        }

        /// <summary>
        /// Each call queues a separate update under a fresh id, so every update is sent in turn.
        /// </summary>
        public void UpdateClient(string name, bool enabled = true)
        {
            ClientUpdate client = new ClientUpdate(name, enabled);
            _sendLists.First(item => item.Name == SendItemName.UpdateClient).Enqueue(new QueueMessage(Guid.NewGuid(), client));
            PulseSendThread(true);
        }

        /// <summary>
        /// The group is queued as one message; if its creation later fails with no retry allowed,
        /// the send loop marks all of its transfers as not created.
        /// </summary>
        public void CreateTransfersGroup(TransferGroupCreate transferGroupCreate)
        {
            _sendLists.First(item => item.Name == SendItemName.TransferGroup).Enqueue(new QueueMessage(Guid.NewGuid(), transferGroupCreate));
            foreach (var transfer in transferGroupCreate.Transfers)
            {
                _logger.Info($"uuid: {transfer.Uuid}, description: {transfer.Description}, state: {transfer.State.ToString()}");
            }
            PulseSendThread(true);
        }

        /// <summary>
        /// Routes the update by state. An end state goes to the higher-priority end-state queue and
        /// wakes the thread even after timeouts. Any other state goes to the progress queue, which
        /// does not wake a thread that has hit the maximum consecutive timeouts.
        /// </summary>
        public void UpdateTransfer(Guid uuid, string description, long totalSize, long uploadSize, long uploadSpeed, long timeRemaining, TransferStatus state)
        {

            // Skip updates for transfers not yet created in Connect
            lock (_transfersNotCreated)
            {
                if (_transfersNotCreated.Contains(uuid))
                {
                    // The set is filled on the send thread when a transfer group could not be
                    // created and no retry is allowed.
                    _logger.Debug($"Not updating transfer {uuid}");
                    return;
                }
            }

            // Example: a FAILED update is queued as an end state, and any pending progress update
            // for the same uuid is dropped, so an older TRANSFERRING snapshot cannot be sent after
            // it.
            if (state == TransferStatus.COMPLETED
                || state == TransferStatus.FAILED
                || state == TransferStatus.COMPLETED_WITH_WARNINGS
                || state == TransferStatus.CANCELED
                || state == TransferStatus.STOPPED)
            {

                _logger.Info($"uuid: {uuid}, description: {description}, state: {state.ToString()}");

                // First update the transfer to the end state
                _sendLists.First(item => item.Name == SendItemName.TransferUpdateEndState)
                    .UpdateAdd(new QueueMessage(uuid, new TransferUpdate(uuid, description, totalSize, uploadSize, uploadSpeed, timeRemaining, state)));
                // Remove progress update that are in the queue (enqueued), as they must not replace the end state
                if (_sendLists.First(item => item.Name == SendItemName.TransferUpdate).Find(uuid) != null)
                {
                    _sendLists.First(item => item.Name == SendItemName.TransferUpdate).RemoveById(uuid);
                }
                PulseSendThread(true);
            }
            else
            {
                _sendLists.First(item => item.Name == SendItemName.TransferUpdate)
                    .UpdateAdd(new QueueMessage(uuid, new TransferUpdate(uuid, description, totalSize, uploadSize, uploadSpeed, timeRemaining, state)));

                PulseSendThread(false);
            }
        }

        /// <summary>
        /// Queues a deletion of transfers under a fresh id each time.
        /// </summary>
        public void DeleteTransfers()
        {
            _sendLists.First(item => item.Name == SendItemName.DeleteTransfers).Enqueue(new QueueMessage(Guid.NewGuid(), null /* Objects not used(yet), no need to create them */));
            PulseSendThread(true);
        }

        /// <summary>
        /// Deduplicated like GetPincode. Once sent, the loop also queues a pincode deletion and
        /// then a new pincode request.
        /// </summary>
        public void RevokeAllSubscribersAccess()
        {
            // Add only if not already exists
            if (_sendLists.First(item => item.Name == SendItemName.DeleteSubscribers).Peek() == null)
            {
                _sendLists.First(item => item.Name == SendItemName.DeleteSubscribers).Enqueue(new QueueMessage(Guid.NewGuid(), null /* Objects not used(yet), no need to create them */));
                PulseSendThread(true);
            }
        }

        /// <summary>
        /// Always returns true once the loop has ended; a second call after the thread has stopped
        /// waits on an event that is already set.
        /// </summary>
        public bool CancelTransfers()
        {
            // Makes the loop drain all queues: every pending call is started without waiting and
            // then removed; without a client, the calls that need one are dropped unsent. The loop
            // then exits and sets the reset event. The caller blocks until that happens.
            _dispose = true;

            PulseSendThread(true);

            _resetEvent.WaitOne();

            return true;
        }

        /// <summary>
        /// Runs for the life of the send thread. Each round it first queues stale resends, then
        /// serves the queues in priority order. It then sleeps for rate limiting and finally either
        /// idles, exits when disposing, or loops again.
        /// </summary>
        private void SendConnectCalls()
        {

            // Only the two breaks below end the loop, and both require _dispose.
            while (true)
            {
                addTransfersGoingStaleToQueue();

                try
                {
                    // Stays null when no queue produced a call this round; a value means a call
                    // was made.
                    bool? success = null;
                    bool retry = false;

                    Guid sendMessageUuid = Guid.Empty;
                    foreach (var messageQueue in _sendLists)
                    {
                        sendMessageUuid = Guid.Empty;

                        // Client may not exist...
                        if (messageQueue.Name == SendItemName.CreateClient
                            && GetObjectToSend(messageQueue, out sendMessageUuid) is ClientCreate client)
                        {
                            (success, retry) = CreateClient(messageQueue, sendMessageUuid, client);
                        }
                        else if (_client != null)
                        {
                            // Stale resends go through the same sequence and bookkeeping path as
                            // normal progress updates.
                            if (messageQueue.Name == SendItemName.StaleTransfers)
                            {
                                if (GetObjectToSend(messageQueue, out sendMessageUuid) is TransferUpdate transferUpdate)
                                {
                                    (success, retry) = SendTransferUpdate(transferUpdate, false);
                                }
                            }
                            else if (messageQueue.Name == SendItemName.UpdateClient)
                            {
                                if (GetObjectToSend(messageQueue, out sendMessageUuid) is ClientUpdate clientUpdate)
                                {
                                    (success, retry) = SendMessageToConnect(() => { return _connectResources.UpdateClient(clientUpdate, _client.Id); });
                                }
                            }
                            else if (messageQueue.Name == SendItemName.DeleteSubscribers)
                            {
                                // Queues whose payload is unused send only when something is
                                // queued, and they use the head message id for removal.
                                var queueMessage = messageQueue.Peek();
                                if (queueMessage != null)
                                {
                                    sendMessageUuid = queueMessage.Uuid;
                                    (success, retry) = SendMessageToConnect(() => { return _connectResources.DeleteSubscribers(); });
                                    // Runs after the call whatever its outcome, so the pincode
                                    // deletion and then a new pincode request follow.
                                    DeletePincodes();
                                }
                            }
                            else if (messageQueue.Name == SendItemName.DeletePincodes)
                            {
                                var queueMessage = messageQueue.Peek();
                                if (queueMessage != null)
                                {
                                    sendMessageUuid = queueMessage.Uuid;
                                    (success, retry) = SendMessageToConnect(() => { return _connectResources.DeletePincodes(); });
                                    // Chains into a new pincode request, which GetPincode adds
                                    // only if none is pending.
                                    GetPincode();
                                }
                            }
                            else if (messageQueue.Name == SendItemName.PinCode)
                            {
                                var queueMessage = messageQueue.Peek();
                                if (queueMessage != null)
                                {
                                    sendMessageUuid = queueMessage.Uuid;
                                    (success, retry, Pincode pincode) = SendMessageToConnect(() => { return _connectResources.GeneratePincode(); });
                                    // While disposing, SendMessageToConnect returns the default
                                    // tuple, so success is false and no pincode is applied.
                                    if ((bool)success && pincode != null)
                                    {
                                        Pincode = pincode;
                                        PincodeChangedEvent?.Invoke(this, new EventArgs());
                                    }
                                }
                            }
                            else if (messageQueue.Name == SendItemName.DeleteTransfers)
                            {
                                var queueMessage = messageQueue.Peek();
                                if (queueMessage != null)
                                {
                                    sendMessageUuid = queueMessage.Uuid;
                                    (success, retry) = SendMessageToConnect(() => { return _connectResources.DeleteTransfers(); });
                                }
                            }
                            else if (messageQueue.Name == SendItemName.TransferGroup)
                            {
                                if (GetObjectToSend(messageQueue, out sendMessageUuid) is TransferGroupCreate transferGroup)
                                {
                                    (success, retry) = SendMessageToConnect(() => { return _connectResources.CreateTransferGroup(transferGroup); });
                                    // From here on, UpdateTransfer drops every update for these
                                    // transfers.
                                    if (success == null || !(bool)success && !retry)
                                    {
                                        lock (_transfersNotCreated)
                                        {
                                            foreach (var trf in transferGroup.Transfers)
                                            {
                                                _transfersNotCreated.Add(trf.Uuid);
                                            }
                                        }
                                    }
                                }
                            }
                            else if (messageQueue.Name == SendItemName.TransferUpdateEndState)
                            {
                                if (GetObjectToSend(messageQueue, out sendMessageUuid) is TransferUpdate transferUpdate)
                                {
                                    // Only a COMPLETED end state removes the transfer from
                                    // _transferUpdates. Other end states stay recorded, but they
                                    // are no longer in progress, so they are never resent as
                                    // stale.
                                    var completed = transferUpdate.State == EnumHelper.GetEnumDescription(TransferStatus.COMPLETED);
                                    (success, retry) = SendTransferUpdate(transferUpdate, completed);
                                }
                            }
                            else if (messageQueue.Name == SendItemName.TransferUpdate)
                            {
                                // Unlike the other queues, this one may pick a message past the
                                // head when earlier transfers were sent too recently.
                                if (GetTransferUpdateToSend(messageQueue, out sendMessageUuid) is TransferUpdate transferUpdate)
                                {
                                    (success, retry) = SendTransferUpdate(transferUpdate, false);
                                }
                            }
                            else if (messageQueue.Name == SendItemName.DestroyClient)
                            {
                                var queueMessage = messageQueue.Peek();
                                if (queueMessage != null)
                                {
                                    sendMessageUuid = queueMessage.Uuid;
                                    (success, retry) = SendMessageToConnect(() => { return _connectResources.DestroyClient(_client.Id); });
                                }
                            }
                        }

                        // A call was made this round when success is set. Its message leaves the
                        // queue on success, on a failure that allows no retry, or on any outcome
                        // while disposing. Otherwise it stays at the head and is tried again in a
                        // later round, before any lower queue.
                        if (success != null && (_dispose || (bool)success || !retry /* No retry enabled */))
                        {
                            messageQueue.RemoveById(sendMessageUuid);
                        }
                        if (success != null && !_dispose)
                        {
                            // While disposing go on with the next queues, otherwise one call per round
                            break;
                        }
                    }

                    // Spreads the remaining quota over the reset window. Example: a reset of 60000
                    // ms with 30 calls remaining gives a 2000 ms sleep. With 0 remaining, the
                    // thread sleeps through the whole window.
                    double waitms = 0;
                    if (_connectResources.RateLimitRemaining == 0)
                    {
                        waitms = _connectResources.RateLimitReset.TotalMilliseconds;
                    }
                    else
                    {
                        waitms = Math.Round(_connectResources.RateLimitReset.TotalMilliseconds / _connectResources.RateLimitRemaining);
                    }

                    if (waitms > 0 && !_dispose)
                    {
                        Thread.Sleep((int)waitms);
                    }

                    // The thread idles here while no calls are pending. While disposing without a
                    // client the other queues cannot be sent, so the loop ends with them unsent.
                    if (SendListsEmpty() || (_dispose && _client == null) || _connectResources.MaxConsecutiveTimeoutsReached || _connectResources.MaxConsecutiveErrorsReached)
                    {
                        if (_connectResources.MaxConsecutiveTimeoutsReached)
                        {
                            Connectionstatus = ConnectionStatus.Disconnected;
                        }
                        else if (_connectResources.MaxConsecutiveErrorsReached)
                        {
                            _connectionStateDescription = "Max consecutive errors reached";
                            Connectionstatus = ConnectionStatus.Error;
                        }
                        if (_dispose)
                        {
                            break;
                        }
                        lock (_sendThreadSync)
                        {
                            // Schedules a wake-up for the next stale resend before waiting. If
                            // that delay is zero, the delay task completes at once and pulses
                            // under this same lock, which is re-entrant, so the flag is set and
                            // the wait below is skipped.
                            WakeUpOnTransfersGoingStale();
                            // A pulse that came since the last wait, before this one, is not lost:
                            // the thread goes round once more instead.
                            if (!_sendThreadPulsed)
                            {
                                Monitor.Wait(_sendThreadSync);
                            }
                            _sendThreadPulsed = false;
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Blocking on a task result wraps failures in an AggregateException, hence the
                    // walk down the inner exceptions. The round is abandoned without sleeping or
                    // idling, and a message that threw stays queued.
                    _logger.Error("Exception occured in sending connect api calls. Message: " + ex.Message);
                    var inner = ex;
                    while (inner.InnerException != null)
                    {
                        inner = inner.InnerException;
                        _logger.Error("Inner exception occured in sending connect api calls. Message: " + inner.Message);
                    }
                    if (_dispose)
                    {
                        break;
                    }
                    continue;
                }


            }
        }

        /// <summary>
        /// Sends one client creation and sets the connection status from the result. While
        /// disposing, if this is the last message in all queues, it is dropped unsent and reported
        /// as a success so shutdown is not delayed.
        /// </summary>
        private (bool success, bool retry) CreateClient(SendItem messageQueue, Guid sendMessageUuid, ClientCreate client)
        {
            if (_dispose)
            {
                // When disposing only if last messages to send, otherwise software will take very long time to close
                // While disposing update messages are no longer queued up
                if (_sendLists.Sum(sl => sl.Count) == 1)
                {
                    messageQueue.RemoveById(sendMessageUuid);
                    return (true, false);

                }
            }

            // While disposing this returns the default tuple, so _client becomes null and the
            // queue entry is removed below.
            var (success, retry, clientResponse) = SendMessageToConnect<(bool, bool, ClientResponse?)>(() => { return _connectResources.CreateClient(client); });
            // Overwritten on every attempt, so a failed retry clears a client that was created
            // earlier.
            _client = clientResponse;

            if (success && _client != null)
            {
                _logger.Debug("Client created with id: " + _client.Id);
                Connectionstatus = ConnectionStatus.Connected;
                return (true, false);
            }
            else
            {
                // If we are disposing, than remove from queue
                if (_dispose)
                {
                    messageQueue.RemoveById(sendMessageUuid);
                }
                if (retry)
                {
                    Connectionstatus = ConnectionStatus.Disconnected;
                }
                else
                {
                    // Set before the status, so the change event carries this description.
                    _connectionStateDescription = "Unable to create client";
                    Connectionstatus = ConnectionStatus.Error;
                }
            }

            return (false, retry);
        }

        /// <summary>
        /// Assigns the next sequence index and sends the update, then keeps _transferUpdates in
        /// step. A success records the update with the time the send began, unless the transfer
        /// completed. A failure with no retry forgets the transfer, so its next update starts again
        /// at index 1.
        /// </summary>
        private (bool success, bool retry) SendTransferUpdate(TransferUpdate transferUpdate, bool removeFromTransferUpdates)
        {
            SetSequenceIndex(ref transferUpdate);

            // Taken before the call, so a slow call makes the transfer look older and become due
            // sooner for throttling and stale checks.
            var lastSentTime = DateTime.UtcNow;
            var (success, retry) = SendMessageToConnect(
                () => _connectResources.UpdateTransfer(transferUpdate));
            if (success)
            {
                if (removeFromTransferUpdates)
                {
                    _transferUpdates.Remove(transferUpdate.Uuid);
                }
                else
                {
                    _transferUpdates[transferUpdate.Uuid] = (transferUpdate, lastSentTime);
                }
            }
            else if (!retry)
            {
                _transferUpdates.Remove(transferUpdate.Uuid);
            }

            return (success, retry);
        }

        /// <summary>
        /// Walks the queue from the head and returns the first update that is due. An update is due
        /// when its transfer has never been sent, when it was last sent longer ago than the
        /// preferred interval, or when in demo mode. Example: with an interval of 5 s, a transfer
        /// sent 3 s ago is skipped and the next message is checked. If none is due, it returns null
        /// with an empty id, and the loop moves on to the next queue.
        /// </summary>
        private TransferUpdate? GetTransferUpdateToSend(SendItem messageQueue, out Guid sendMessageUuid)
        {
            // For transfer updates skip updates that were only recently sent
            for (var queueMsg = messageQueue.Peek(); queueMsg != null; queueMsg = messageQueue.PeekNext(queueMsg))
            {
                if (queueMsg.ObectToSend is TransferUpdate transferUpdate)
                {
                    sendMessageUuid = transferUpdate.Uuid;

                    if (_transferUpdates.TryGetValue(transferUpdate.Uuid, out var transferLastUpdate))
                    {
                        if (_demoMode || DateTime.UtcNow - transferLastUpdate.LastSentTime
                            > TimeSpan.FromSeconds(_connectResources.TransferPreferredUpdateInterval))
                        {
                            sendMessageUuid = transferUpdate.Uuid;
                            return transferUpdate;
                        }
                    }
                    else
                    {
                        return transferUpdate;
                    }
                }
            }

            sendMessageUuid = Guid.Empty;
            return null;
        }

        /// <summary>
        /// Normally blocks on the call and returns its result. While disposing, it starts the call
        /// without waiting and returns default, which for the tuple results reads as a failure with
        /// no retry, with a null response where there is one.
        /// </summary>
        private T? SendMessageToConnect<T>(Func<Task<T?>> func)
        {
            if (_dispose)
            {
                func();
                return default;
            }
            else
            {
                return func().Result;
            }
        }

        /// <summary>
        /// Returns the head message payload and its id, or null and an empty id when the queue is
        /// empty.
        /// </summary>
        private object? GetObjectToSend(SendItem messageQueue, out Guid sendMessageUuid)
        {
            sendMessageUuid = (messageQueue.Peek() != null) ? messageQueue.Peek().Uuid : Guid.Empty;
            return messageQueue.Peek()?.ObectToSend;
        }

        /// <summary>
        /// True only when every queue is empty, which is the normal condition for idling.
        /// </summary>
        private bool SendListsEmpty()
        {
            return _sendLists.Sum(sl => sl.Count) == 0;
        }

        /// <summary>
        /// Wakes the send thread unless the maximum consecutive timeouts have been reached and the
        /// caller passed false; the single | evaluates both operands. Any pulse also cancels a
        /// pending stale-check delay, because the loop schedules a new one before it idles again.
        /// </summary>
        private void PulseSendThread(bool wakeupAfterTimeouts = true)
        {
            if (!_connectResources.MaxConsecutiveTimeoutsReached | wakeupAfterTimeouts)
            {

                _checkStaleTransfersDelayCancelToken.Cancel();

                // The thread is started by the first pulse, not by the constructor or
                // CreateClient. A queued client creation therefore goes out only once some other
                // request pulses. Once the thread has ended after CancelTransfers, it is not
                // started again.
                lock (_sendThreadSync)
                {
                    if (_sendThread.ThreadState.HasFlag(ThreadState.Unstarted))
                    {
                        _logger.Debug("Thread start");
                        _sendThread.Start();
                    }
                    else
                    {
                        // Set under the lock before pulsing, so a pulse sent while the thread is
                        // not yet waiting is still seen by the idle check.
                        _sendThreadPulsed = true;
                        Monitor.Pulse(_sendThreadSync);
                    }
                }
            }
        }

        /// <summary>
        /// Schedules a pulse for when the oldest in-progress transfer goes stale. Example: with a
        /// stale timeout of 60 s and the oldest update sent 45 s ago, the pulse comes in 15 s. The
        /// task is not awaited, and nothing is scheduled when no transfer is in progress.
        /// </summary>
        private void WakeUpOnTransfersGoingStale()
        {
            if (_transferUpdates.Where(tu => TransferInProgress(tu.Value.Update.State)).Count() > 0)
            {
                var oldestAge = DateTime.UtcNow - _transferUpdates.Where(tu => TransferInProgress(tu.Value.Update.State))
                    .Min(transferUpdate => transferUpdate.Value.LastSentTime);
                var delay = TimeSpan.FromSeconds(_connectResources.TransferStaleTimeoutWithOffset) - oldestAge;
                CheckStaleTransfersWithDelay(delay);
            }
        }

        /// <summary>
        /// Compares state descriptions by exact string equality.
        /// </summary>
        private bool TransferInProgress(string state)
        {
            return _transferInProgressStates.Any(s => s.Equals(state));
        }

        /// <summary>
        /// Clamps a negative delay to zero, so an overdue transfer pulses at once. Cancellation
        /// from PulseSendThread is expected and ignored, and it leaves no pulse.
        /// </summary>
        private async Task CheckStaleTransfersWithDelay(TimeSpan delay)
        {
            try
            {
                delay = (delay.TotalMilliseconds > 0) ? delay : TimeSpan.Zero;
                _checkStaleTransfersDelayCancelToken = new CancellationTokenSource();
                await Task.Delay(delay, _checkStaleTransfersDelayCancelToken.Token);
                PulseSendThread(true);
            }
            catch (TaskCanceledException) { /* The task has been deliberately cancelled */ }
        }

        /// <summary>
        /// Queues a resend of the last sent update for each in-progress transfer not sent within
        /// the stale timeout. It adds nothing while earlier stale resends are still queued, so one
        /// batch must drain before the next. A resend goes through SendTransferUpdate, so it gets a
        /// new sequence index and timestamp.
        /// </summary>
        private void addTransfersGoingStaleToQueue()
        {

            if (_sendLists.First(item => item.Name == SendItemName.StaleTransfers).Count == 0)
            {
                foreach (var transferUpdate in _transferUpdates.Where(tu => TransferInProgress(tu.Value.Update.State)))
                {
                    if (DateTime.UtcNow - transferUpdate.Value.LastSentTime
                        > TimeSpan.FromSeconds(_connectResources.TransferStaleTimeoutWithOffset))
                    {
                        _sendLists.First(item => item.Name == SendItemName.StaleTransfers)
                            .Enqueue(new QueueMessage(transferUpdate.Key, transferUpdate.Value.Update), enqueue: true);
                    }
                }
            }
        }

        #region Send queue mgmt

        /// <summary>
        /// Continues the sequence from the last update sent successfully, or starts at 1 for an
        /// unknown transfer. Example: if the last update sent carried index 4, this update gets
        /// index 5.
        /// </summary>
        private void SetSequenceIndex(ref TransferUpdate transferUpdateToSend)
        {
            if (_transferUpdates.TryGetValue(transferUpdateToSend.Uuid, out var lastTransferUpdate))
            {
                transferUpdateToSend.SequenceIndex = lastTransferUpdate.Update.SequenceIndex + 1;
            }
            else
            {
                transferUpdateToSend.SequenceIndex = 1;
            }
        }

        #endregion

        #region Connection notifications

        /// <summary>
        /// Raises the change event only when the value actually changes, passing the status as
        /// sender and the current description as data.
        /// </summary>
        public ConnectionStatus Connectionstatus
        {
            get
            {
                return _connectionstate;
            }
            set
            {
                if (_connectionstate != value)
                {
                    _connectionstate = value;
                    // Only Error keeps a description, so a later Connected or Disconnected event
                    // never carries a stale error text.
                    if (_connectionstate == ConnectionStatus.Connected || _connectionstate == ConnectionStatus.Disconnected)
                    {
                        // Clear error desciption
                        _connectionStateDescription = null;
                    }
                    ConnectionStatusChangedEvent?.Invoke(_connectionstate, _connectionStateDescription);
                }
            }
        }

        #endregion
    }
}
