/*
 * Start builds and starts a ConnectService app on a port the OS picks, with generous limits that
 * each test can override. Connect then creates the client and waits for the Connected status and
 * the first pincode. Held reads the single client under the store's lock, Until polls it until a
 * condition holds, and Next takes the controller's events with a timeout. Dispose stops that app
 * after each test.
 */
using ConnectService;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FenleNex.Win.SharedDependencies.Connect.Tests
{
    /// <summary>
    /// Each test drives a real ConnectController against its own service stand-in on a free
    /// loopback port, and asserts on what the service holds and on the controller's events.
    /// </summary>
    public class ConnectControllerTests : IDisposable
    {
        /// <summary>
        /// Shared limit for event waits, Until polls and the cancel tasks.
        /// </summary>
        private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own controller
        /// and event queues.
        /// </summary>
        private readonly ConnectController _connect = new ConnectController();
        /// <summary>
        /// Handlers add from whatever thread raises the event, while the test thread blocks in
        /// TryTake.
        /// </summary>
        private readonly BlockingCollection<string> _pincodes = new BlockingCollection<string>();
        private readonly BlockingCollection<(ConnectionStatus, string)> _statuses = new BlockingCollection<(ConnectionStatus, string)>();
        private readonly Guid _uuid = Guid.NewGuid();
        private WebApplication _service;
        private Store _store;

        public ConnectControllerTests()
        {
            _connect.PincodeChangedEvent += (sender, e) => _pincodes.Add(_connect.Pincode.Code);
            _connect.ConnectionStatusChangedEvent += (status, description) => _statuses.Add((status, description));
        }

        public void Dispose()
        {
            _service.DisposeAsync().AsTask().Wait();
        }

        [Fact]
        public void CreateClient_ConnectsAndRegistersTheClient()
        {
            Connect();
            // Record equality checks all five fields, including the platform, Constants.WINDOWS.
            Assert.Equal(new ClientIn("Test PC", "TestApp", "windows", _uuid, "KEY-1"), Held(c => c.Created));
            // The app name is sent as the User-Agent header.
            Assert.Equal("TestApp", Held(c => c.UserAgent));
        }

        [Fact]
        public void UpdateClient_RenamesAndDisablesTheClient()
        {
            Connect();
            _connect.UpdateClient("Renamed PC", false);
            Assert.True(Until(c => c.Name == "Renamed PC"));
            Assert.False(Held(c => c.Enabled));
        }

        [Fact]
        public void GetPincode_TwiceWhileQueued_GetsOnePincode()
        {
            Start();
            CreateClient("Test PC");
            _connect.GetPincode();
            _connect.GetPincode();
            var code = Next(_pincodes);
            // Both requests are made before the send thread starts, so the second finds the first
            // still queued and brings no second event.
            Assert.False(_pincodes.TryTake(out _, TimeSpan.FromSeconds(1)));
            Assert.Equal(new[] { code }, Held(c => c.Pincodes.ToArray()));
        }

        [Fact]
        public void DeletePincodes_ReplacesThemWithAFreshOne()
        {
            Connect();
            _connect.DeletePincodes();
            var fresh = Next(_pincodes);
            // Only the fresh code is left, so the old pincodes were deleted before the new one was
            // issued.
            Assert.Equal(new[] { fresh }, Held(c => c.Pincodes.ToArray()));
        }

        [Fact]
        public void RevokeAllSubscribersAccess_RemovesSubscribersAndRenewsThePincode()
        {
            Connect();
            using (var http = new HttpClient())
            {
                // Subscribes with the current pincode, as a subscriber would.
                // EnsureSuccessStatusCode throws if the service does not know the code.
                http.PostAsJsonAsync(_service.Urls.First() + "/subscribers", new SubscribeIn(_connect.Pincode.Code)).Result.EnsureSuccessStatusCode();
            }
            Assert.Single(Held(c => c.Subscribers.ToArray()));
            _connect.RevokeAllSubscribersAccess();
            var fresh = Next(_pincodes);
            Assert.Empty(Held(c => c.Subscribers.ToArray()));
            Assert.Equal(new[] { fresh }, Held(c => c.Pincodes.ToArray()));
        }

        [Fact]
        public void CreateTransfersGroup_CreatesTheTransfers_AndUpdatesOfARefusedGroupAreDropped()
        {
            Connect();
            Guid refused = Guid.NewGuid(), created = Guid.NewGuid();
            // An empty description makes the service answer 400, which asks for no retry.
            _connect.CreateTransfersGroup(Group("", refused));
            // The same transfer in a group that the service accepts: an update of it would be held.
            _connect.CreateTransfersGroup(Group("file.bin", refused, created));
            // Both uuids come from the second group, the one the service accepted.
            Assert.True(Until(c => c.Transfers.Count == 2));
            Update(refused, 10);
            Update(created, 10);
            Assert.True(Until(c => c.Transfers[created].Count == 1));
            // The service would have accepted the update, so an empty list means the controller
            // never sent it.
            Assert.Empty(Held(c => c.Transfers[refused].ToArray()));
        }

        [Fact]
        public void UpdateTransfer_EndStateGoesAheadOfQueuedProgressAndReplacesIt()
        {
            // A 2-second preferred interval holds back progress sent within that time.
            Connect(settings: "--TransferPreferredUpdateInterval=2");
            var uuid = Transfer();
            Update(uuid, 10);
            Assert.True(Until(c => c.Transfers[uuid].Count == 1));
            // Held back: the last update went out less than the preferred interval ago.
            Update(uuid, 20);
            Update(uuid, 100, TransferStatus.COMPLETED);
            // Waits the full 3 seconds; Until gives false when the deadline passes.
            Assert.False(Until(c => c.Transfers[uuid].Count > 2, TimeSpan.FromSeconds(3)));
            // The completed update goes out with index 2, so the held progress of 20 never reached
            // the service.
            Assert.Equal(new[] { (1, "transferring", 10L), (2, "completed", 100L) },
                Held(c => c.Transfers[uuid].Select(u => (u.SequenceIndex, u.State, u.UploadSize)).ToArray()));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UpdateTransfer_ProgressWithinThePreferredIntervalWaitsUnlessInDemoMode(bool demoMode)
        {
            Connect(demoMode, "--TransferPreferredUpdateInterval=2");
            var uuid = Transfer();
            Update(uuid, 10);
            Assert.True(Until(c => c.Transfers[uuid].Count == 1));
            Update(uuid, 20);
            Assert.True(Until(c => c.Transfers[uuid].Count == 2));
            var updates = Held(c => c.Transfers[uuid].ToArray());
            Assert.Equal(new[] { 1, 2 }, updates.Select(u => u.SequenceIndex));
            // Example: with the 2-second interval the second update arrives about 2 seconds after
            // the first, a gap above 1.5 seconds, which is expected only outside demo mode.
            Assert.Equal(!demoMode, updates[1].Received - updates[0].Received > TimeSpan.FromSeconds(1.5));
        }

        [Fact]
        public void UpdateTransfer_QuietTransferIsSentAgainOnceStale_WithTheNextSequenceIndexes()
        {
            // A timeout of 5 + 1 = 6 gives TransferStaleTimeoutWithOffset 6 − 5 = 1 second, so a
            // quiet transfer is resent about every second.
            Connect(settings: $"--TransferStaleTimeout={Constants.TRANSFER_STALE_TIMEOUT_OFFSET + 1}");
            var uuid = Transfer();
            Update(uuid, 10);
            Assert.True(Until(c => c.Transfers[uuid].Count >= 3));
            // The resends repeat upload size 10 and carry the next indexes, 2 and 3.
            Assert.Equal(new[] { (1, 10L), (2, 10L), (3, 10L) },
                Held(c => c.Transfers[uuid].Take(3).Select(u => (u.SequenceIndex, u.UploadSize)).ToArray()));
        }

        [Fact]
        public void DeleteTransfers_LeavesTheClientNoTransfers()
        {
            Connect();
            Transfer();
            _connect.DeleteTransfers();
            Assert.True(Until(c => c.Transfers.Count == 0));
        }

        [Fact]
        public void CancelTransfers_SendsPendingCallsAndEndsTheSendThread()
        {
            Connect();
            _connect.UpdateClient("Last name");
            // Runs on another task, so a hang fails the test at the timeout instead of blocking
            // it.
            var cancel = Task.Run(() => _connect.CancelTransfers());
            Assert.True(cancel.Wait(_timeout) && cancel.Result);
            // The update queued before cancelling still reached the service.
            Assert.True(Until(c => c.Name == "Last name"));
            // A request after shutdown finds the send thread ended; it must not throw.
            _connect.UpdateClient("After shutdown");
        }

        [Fact]
        public void CancelTransfers_EndsWhileTheClientCreationIsStillQueued()
        {
            // Every call is over the rate limit, so the client creation stays queued.
            Start("--Limit=0", "--Window=2");
            // Every request gets 429, which asks for a retry, so the client creation is never
            // answered with success.
            CreateClient("Test PC");
            _connect.GetPincode();
            var cancel = Task.Run(() => _connect.CancelTransfers());
            Assert.True(cancel.Wait(_timeout) && cancel.Result);
        }

        [Fact]
        public void Connectionstatus_IsDisconnectedWhenTheServiceStopsAnswering()
        {
            Connect();
            // Nothing listens any more, so the next call gets no connection.
            _service.StopAsync().Wait();
            _connect.UpdateClient("Unanswered");
            Assert.Equal((ConnectionStatus.Disconnected, null), Next(_statuses));
        }

        [Fact]
        public void Connectionstatus_IsErrorWhenTheServiceRefusesTheClient()
        {
            Start();
            // An empty name makes the service answer 400, which gives no retry.
            CreateClient("");
            _connect.GetPincode();
            Assert.Equal((ConnectionStatus.Error, "Unable to create client"), Next(_statuses));
        }

        [Fact]
        public void Connectionstatus_IsErrorAfterTooManyErrorsInARow()
        {
            Connect();
            // Transfers that the service does not hold: each update is refused.
            for (var i = 0; i < Constants.MAX_CONSECUTIVE_ERRORS; i++)
            {
                // Each update names an unknown uuid, so each gets 404. Ten in a row reach
                // MAX_CONSECUTIVE_ERRORS.
                Update(Guid.NewGuid(), 10);
            }
            Assert.Equal((ConnectionStatus.Error, "Max consecutive errors reached"), Next(_statuses));
        }

        private void Start(params string[] settings)
        {
            // Port 0 lets the OS pick a free port, and _service.Urls shows it once the app has
            // started. A later argument for the same key wins, which is how each test's settings
            // replace these defaults. A stale timeout of 60 keeps resends out of the counts.
            _service = ConnectService.Program.Build(new[] { "--urls=http://127.0.0.1:0", "--Limit=1000", "--Window=10", "--TransferStaleTimeout=60" }.Concat(settings).ToArray());
            _service.StartAsync().Wait();
            // The same Store instance the handlers use, registered as a singleton.
            _store = _service.Services.GetRequiredService<Store>();
        }

        private void CreateClient(string name, bool demoMode = false)
        {
            // The app's bound URL is passed as the custom URL.
            _connect.CreateClient("TestApp", name, _uuid, "KEY-1", _service.Urls.First(), demoMode);
        }

        /// <summary>
        /// Creates the client; the pincode request is the first call, which starts the send thread.
        /// </summary>
        private void Connect(bool demoMode = false, params string[] settings)
        {
            Start(settings);
            CreateClient("Test PC", demoMode);
            _connect.GetPincode();
            // The first status event is Connected, with a null description.
            Assert.Equal((ConnectionStatus.Connected, null), Next(_statuses));
            var code = Next(_pincodes);
            Assert.Equal(Held(c => c.Pincodes.Single()), code);
        }

        private Guid Transfer()
        {
            var uuid = Guid.NewGuid();
            _connect.CreateTransfersGroup(Group("file.bin", uuid));
            Assert.True(Until(c => c.Transfers.ContainsKey(uuid)));
            return uuid;
        }

        private static TransferGroupCreate Group(string description, params Guid[] uuids)
        {
            // Every transfer in the group gets the same description and starts as queued.
            return new TransferGroupCreate(uuids.Select(uuid => new TransferCreate(uuid, description, TransferStatus.QUEUED)).ToList());
        }

        private void Update(Guid uuid, long uploadSize, TransferStatus state = TransferStatus.TRANSFERRING)
        {
            // Fixed total 100, speed 10 and 1 remaining; only the size and the state vary.
            _connect.UpdateTransfer(uuid, "file.bin", 100, uploadSize, 10, 1, state);
        }

        private static T Next<T>(BlockingCollection<T> events)
        {
            // Fails the test with "no event came" once the timeout passes.
            Assert.True(events.TryTake(out var item, _timeout), "no event came");
            return item;
        }

        private T Held<T>(Func<Client, T> read)
        {
            // The same lock the handlers take. Single throws unless the service holds exactly one
            // client.
            lock (_store)
            {
                return read(_store.Clients.Values.Single());
            }
        }

        /// <summary>
        /// Waits, within the timeout, until the service holds what the condition asks.
        /// </summary>
        private bool Until(Func<Client, bool> condition, TimeSpan? timeout = null)
        {
            var deadline = DateTime.UtcNow + (timeout ?? _timeout);
            // Polls every 20 ms, each time under the store's lock.
            while (!Held(condition))
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            // The service has answered; this lets the send thread finish that call's round.
            Thread.Sleep(100);
            return true;
        }
    }
}
