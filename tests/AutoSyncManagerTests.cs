using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using APICommon;
using APICommon.ActionTracking;
using APICommon.AutoSync;
using APICommon.Common;
using AutoSyncService;
using Core.ActionTracking;
using Core.AutoSync;
using Xunit;
using Action = APICommon.ActionTracking.Action;

// AutoSyncManager and ActionManager are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Tests
{
    /// <summary>
    /// Each device is the real ApplicationLogic on its own folder of a temporary data folder, started
    /// anew (as after a restart) whenever the test turns to it; the stand-in service listens on a
    /// free loopback port.
    /// </summary>
    public class AutoSyncManagerTests : IDisposable
    {
        /// <summary>
        /// Settable, unlike the interface, so a test can change the batch sizes before calling Use.
        /// StartService fills in AutoSyncServiceAddress.
        /// </summary>
        private class EnvironmentSettings : IEnvironmentSettings
        {
            public int AutoSyncPollMaxActionsPerBatch { get; set; } = 100;
            public int AutoSyncMaxTracksInBatchAmount { get; set; } = 100;
            public int AutoSyncSendHistoryBatchAmount { get; set; } = 100;
            public int AutoSyncActionExpiryDays { get; set; } = 7;
            public string AutoSyncServiceAddress { get; set; }
        }

        /// <summary>
        /// Both constants start with the "Error: " that OnPollError puts before a message of that
        /// type. QueueFullMessage is compared with a whole entry, PullRefusedMessage only with the
        /// start of one.
        /// </summary>
        private const string QueueFullMessage = "Error: There are too many items waiting to be sent to your other devices, either sync your other devices or remove them from your account.";
        private const string PullRefusedMessage = "Error: AutoSync is trying to pull updates down";
        /// <summary>
        /// Every ActionCode, so that GetOldestActionsToConsumeRemotely returns the whole local
        /// queue whatever the action types.
        /// </summary>
        private static readonly List<ActionCode> AllCodes = Enum.GetValues<ActionCode>().ToList();

        /// <summary>
        /// A new GUID for each test, so devices of different tests never share files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "autosync-tests-" + Guid.NewGuid());
        private readonly EnvironmentSettings _env = new EnvironmentSettings();
        private readonly List<string> _events = new List<string>();
        private AutoSyncServer _service;

        public AutoSyncManagerTests()
        {
            StartService(AutoSyncServer.DefaultMaxQueue);
            AutoSyncManager.AutoSyncPollStarted += OnPollStarted;
            AutoSyncManager.AutoSyncPollFinished += OnPollFinished;
            AutoSyncManager.AutoSyncPollError += OnPollError;
            AutoSyncManager.LocalQueueChanged += OnLocalQueueChanged;
            AutoSyncManager.FullResyncStarted += OnFullResyncStarted;
        }

        public void Dispose()
        {
            AutoSyncManager.AutoSyncPollStarted -= OnPollStarted;
            AutoSyncManager.AutoSyncPollFinished -= OnPollFinished;
            AutoSyncManager.AutoSyncPollError -= OnPollError;
            AutoSyncManager.LocalQueueChanged -= OnLocalQueueChanged;
            AutoSyncManager.FullResyncStarted -= OnFullResyncStarted;
            _service.Stop();
            Directory.Delete(_folder, true);
        }

        private void OnPollStarted() { _events.Add("PollStarted"); }
        private void OnPollFinished() { _events.Add("PollFinished"); }
        private void OnPollError(MessageType type, string message) { _events.Add(type + ": " + message); }
        private void OnLocalQueueChanged(int count) { _events.Add("Queue " + count); }
        private void OnFullResyncStarted() { _events.Add("FullResyncStarted"); }

        private void StartService(int maxQueue)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _service = new AutoSyncServer(port, maxQueue);
            _service.Start();
            _env.AutoSyncServiceAddress = "http://127.0.0.1:" + port + "/";
        }

        /// <summary>
        /// Starts the device's app on its data folder and hands it to AutoSyncManager.
        /// </summary>
        private ApplicationLogic Use(string device, bool autoSyncActive = true)
        {
            // AutoSyncManager holds one app at a time, so every Poll and Record call acts on the
            // device last passed here. A test must call Use again whenever it turns to another
            // device.
            ApplicationLogic app = new ApplicationLogic(Path.Combine(_folder, device));
            app.GetApplicationSettings().AutoSyncActive = autoSyncActive;
            AutoSyncManager.Initialise(app, new DLL_Settings { ApplicationInstanceId = device, ProfileId = "profile" }, _env);
            return app;
        }

        private static void Poll(bool listsAreDisplayingView = false)
        {
            // With listsAreDisplayingView set to true, the pull is expected to be refused, as
            // Pull_IsHeldBack checks.
            AutoSyncManager.PollChanges(100, 100, listsAreDisplayingView);
        }

        private static DLL_Track Track(string title)
        {
            // All test tracks share one artist, so only the title tells them apart when lists
            // match tracks on artist and title.
            return new DLL_Track { Artist = "Artist", Title = title, PreloadedPreviewURL = "preview" };
        }

        private static List<DLL_Track> Tracks(params string[] titles)
        {
            return titles.Select(Track).ToList();
        }

        private static DLL_Filter Filter(string value, bool inclusive = true)
        {
            return new DLL_Filter { Key = "genre", Value = value, Type = "tag", Inclusive = inclusive };
        }

        /// <summary>
        /// The titles on the list, a listened one marked with *.
        /// </summary>
        private static string Titles(TrackListManager list)
        {
            // For a list of One (listened) and Two, this gives "One*,Two"; an empty list gives an
            // empty string.
            return String.Join(",", list.GetTrackList().Select(t => t.Title + (t.Listened ? "*" : "")));
        }

        private T Stored<T>(string device, string file) where T : new()
        {
            // Reads the device's file straight from disk, so it shows what was saved rather than
            // what is in memory; a missing file gives a new T.
            return XmlStore.Load<T>(Path.Combine(_folder, device, file));
        }

        #region One test a job
        [Fact]
        public void SetUp_AutoSyncActiveFollowsTheAppSetting_AndWhileOffNothingIsRecordedOrPolled()
        {
            // With AutoSync off, the add asks for recording and Poll is called, yet the test
            // expects no queued action and no event at all, not even PollStarted.
            ApplicationLogic app = Use("A", false);
            Assert.False(AutoSyncManager.AutoSyncActive);

            app.AddOrUpdateTracksToPlaylist(Tracks("One"), true);
            Poll();

            Assert.Equal(0, AutoSyncManager.LocalQueueCount);
            Assert.Empty(_events);
            // The change must show at once in AutoSyncActive, without another call to Initialise.
            app.GetApplicationSettings().AutoSyncActive = true;
            Assert.True(AutoSyncManager.AutoSyncActive);
        }

        [Fact]
        public void Recording_QueuesActionsThatOutlastARestart_AndReportsTheQueue()
        {
            ApplicationLogic app = Use("A");
            app.AddOrUpdateTracksToPlaylist(Tracks("One", "Two"), true);
            app.LikePlaylistTrack(Track("One"), true);
            // Three actions in all: the add, the like and the history batch. The expected events
            // stop at Queue 2, so only two of the three are expected to raise LocalQueueChanged.
            AutoSyncManager.SendHistory(new List<TrackHistoryItem> { new TrackHistoryItem { Track = Track("One"), Date = DateTime.Now } });

            Assert.Equal(3, AutoSyncManager.LocalQueueCount);
            Assert.Equal(new[] { "Queue 1", "Queue 2" }, _events);
            // Using A again reloads it from its folder, so the count of 3 must come from the saved
            // queue.
            Use("A");
            Assert.Equal(3, AutoSyncManager.LocalQueueCount);
        }

        [Fact]
        public void Pushing_SendsTheQueueOldestFirst_AndMarksItConsumed()
        {
            Use("B");
            Poll();
            ApplicationLogic a = Use("A");
            a.AddOrUpdateTracksToPlaylist(Tracks("One", "Two"), true);
            // Order matters here: if the removal of One were applied before its add, B would end
            // with One,Two instead of Two.
            a.RemoveTrackFromPlaylist(Track("One"), false, true);

            Poll();

            // The count is zero both after the poll and after a restart, so the pushed actions
            // were also removed from the saved queue.
            Assert.Equal(0, AutoSyncManager.LocalQueueCount);
            Assert.Contains("Queue 0", _events);
            Use("A");
            Assert.Equal(0, AutoSyncManager.LocalQueueCount);
            ApplicationLogic b = Use("B");
            Poll();
            Assert.Equal("Two", Titles(b.GetPlaylistManager()));
        }

        [Fact]
        public void Pulling_AppliesAnotherDevicesChanges_WithoutRecordingThemAgain()
        {
            // Taken before any action, so B's LastAutoSync must not be earlier. It is also used as
            // the history and fetch date that B must store unchanged.
            DateTime start = DateTime.Now;
            Use("B");
            Poll();
            ApplicationLogic a = Use("A");
            a.AddOrUpdateTracksToPlaylist(Tracks("One", "Two", "Three", "Four"), true);
            DLL_Track[] tracks = a.GetPlaylistManager().GetTrackList().ToArray();
            // One stays listened, Two is marked and then unmarked, and Three and Four are removed
            // by the two remove calls, so B's playlist must read "One*,Two".
            a.MarkPlaylistTrackAsListened(tracks[0], true);
            a.MarkPlaylistTrackAsListened(tracks[1], true);
            a.MarkPlaylistTrackAsNotListened(tracks[1], true);
            a.RemoveTrackFromPlaylist(tracks[2], false, true);
            a.RemoveTracksFromPlaylist(new List<DLL_Track> { tracks[3] }, false, false, false, true);
            a.LikePlaylistTrack(Track("One"), true);
            a.LikePlaylistTrack(Track("Two"), true);
            // The likes put One and Two on the shortlist and Two is then removed. The update with
            // Listened true is what makes B's One read "One*".
            a.RemoveTracksFromShortlist(Tracks("Two"), false, true);
            AutoSyncManager.RecordTracksUpdatedInList(new List<DLL_Track> { new DLL_Track { Artist = "Artist", Title = "One", Listened = true } }, TrackListType.Shortlist);
            // Jazz and rock are added, rock is removed and jazz is made exclusive, so B must end
            // with one filter: jazz with Inclusive false.
            a.GetFilterManager().AddFilter(Filter("jazz"), true);
            a.GetFilterManager().AddFilter(Filter("rock"), true);
            a.GetFilterManager().RemoveFilter("genre", "rock", "tag", true);
            a.GetFilterManager().UpdateFilter("genre", "jazz", "tag", false, true);
            AutoSyncManager.SendHistory(new List<TrackHistoryItem> { new TrackHistoryItem { Track = Track("One"), Date = start } });
            AutoSyncManager.RecordDatasourceUserSettingsChanged(new DatasourceUserSettings { SelectedDatasources = { "radio" } });
            AutoSyncManager.RecordLastFetchTimesChanged(new SerializableDictionary<string, DateTime> { { "radio", start } });
            Poll();

            Use("B");
            // Cleared after Use, so the events checked are only those of B's pulling poll.
            _events.Clear();
            Poll();

            Assert.Equal("PollStarted", _events.First());
            Assert.Equal("PollFinished", _events.Last());
            // Using B again reloads it from disk, so the asserts check what the pull saved and not
            // only what sits in memory.
            ApplicationLogic b = Use("B");
            Assert.True(b.GetApplicationSettings().LastAutoSync >= start);
            Assert.Equal("One*,Two", Titles(b.GetPlaylistManager()));
            Assert.Equal("One*", Titles(b.GetShortlistManager()));
            DLL_Filter filter = Assert.Single(b.GetFilters());
            Assert.Equal(("jazz", false), (filter.Value, filter.Inclusive));
            Assert.Equal("One", Assert.Single(Stored<List<TrackHistoryItem>>("B", "History.xml")).Track.Title);
            Assert.Equal(new[] { "radio" }, b.GetDatasourceManager().GetDatasourceUserSettings().SelectedDatasources);
            Assert.Equal(start, Stored<DatasourceFetchData>("B", "DatasourceFetchData.xml").LastFetchData["radio"]);

            // Nothing that B applied comes back to A.
            Use("A");
            _events.Clear();
            // A poll with lists in view reports an error when something is waiting to be pulled,
            // as Pull_IsHeldBack shows. No error here means B pushed nothing back to A.
            Poll(true);
            Assert.DoesNotContain(_events, e => e.StartsWith("Error"));
        }

        [Fact]
        public void CustomEvents_EmptyAndMarkTheOtherDevicesLists()
        {
            Use("B");
            Poll();
            ApplicationLogic a = Use("A");
            a.AddOrUpdateTracksToPlaylist(Tracks("One", "Two"), true);
            a.LikePlaylistTrack(Track("One"), true);
            a.GetFilterManager().AddFilter(Filter("jazz"), true);
            Poll();
            ApplicationLogic b = Use("B");
            Poll();
            Assert.Single(b.GetFilters());
            Assert.Equal("One", Titles(b.GetShortlistManager()));

            a = Use("A");
            // All three changes are recorded on A and, after A's push and B's pull, must leave B
            // with every playlist track listened, an empty shortlist and no filters.
            a.MarkAllPlaylistListened(true);
            a.ClearShortlist(true);
            a.RemoveAllFilters(true);
            Poll();
            b = Use("B");
            Poll();
            Assert.Equal("One*,Two*", Titles(b.GetPlaylistManager()));
            Assert.Empty(b.GetShortlistManager().GetTrackList());
            Assert.Empty(b.GetFilters());

            a = Use("A");
            // Clearing the playlist on A is expected to make B start a full resync, seen as the
            // FullResyncStarted event, and to leave B's playlist empty.
            a.ClearPlaylist(false, true);
            Poll();
            b = Use("B");
            Poll();
            Assert.Empty(b.GetPlaylistManager().GetTrackList());
            Assert.Contains("FullResyncStarted", _events);
        }

        [Fact]
        public void DataFromAnotherDevice_BringsItsListsFiltersAndDatasourcesToTheRequester()
        {
            ApplicationLogic b = Use("B");
            // B's data is made with recording off, and its filters and datasources are persisted
            // by hand. Nothing of it is queued, so it can reach A only through the get-data
            // request.
            b.AddOrUpdateTracksToPlaylist(Tracks("One"), false);
            b.LikePlaylistTrack(Track("Two"), false);
            b.GetFilterManager().AddFilter(Filter("jazz"), false);
            b.GetFilterManager().Persist();
            b.GetDatasourceManager().SetDatasourceUserSettings(new DatasourceUserSettings { SelectedDatasources = { "radio" } });
            b.GetDatasourceManager().Persist();
            Poll();

            Use("A");
            // The steps must run in this order: A sends the request, B polls to see it, then A
            // polls to receive what B sent.
            Assert.True(AutoSyncManager.SendGetDataFromAnotherDeviceRequest());
            Use("B");
            Poll();
            ApplicationLogic a = Use("A");
            Poll();

            Assert.Equal("One", Titles(a.GetPlaylistManager()));
            Assert.Equal("Two", Titles(a.GetShortlistManager()));
            Assert.Equal("jazz", Assert.Single(a.GetFilters()).Value);
            Assert.Equal(new[] { "radio" }, a.GetDatasourceManager().GetDatasourceUserSettings().SelectedDatasources);
        }

        [Fact]
        public void FullSync_PullsTheProfilesRecord()
        {
            ApplicationLogic a = Use("A");
            a.AddOrUpdateTracksToPlaylist(Tracks("One"), true);
            Poll();
            ApplicationLogic b = Use("B");
            Poll();
            // A pushed before B was known to the service, so B's ordinary poll brings nothing.
            Assert.Empty(b.GetPlaylistManager().GetTrackList());

            // Only the full sync, which pulls the profile's whole record, brings One to B.
            Assert.True(AutoSyncManager.DoFullSyncWithMasterLists(b.GetDatasourceManager(), b.GetPlaylistManager(), b.GetShortlistManager()));
            Poll();

            Assert.Equal("One", Titles(b.GetPlaylistManager()));
        }

        [Fact]
        public void Cleanup_DropsActionsOlderThanTheExpiryDays_AndKeepsNewerOnes()
        {
            ApplicationLogic a = Use("A");
            a.AddOrUpdateTracksToPlaylist(Tracks("Old"), true);
            a.AddOrUpdateTracksToPlaylist(Tracks("New"), true);
            string queuePath = Path.Combine(_folder, "A", "ActionQueue.xml");
            ActionQueue queue = XmlStore.Load<ActionQueue>(queuePath);
            // Backdated by 8 days, past the 7 AutoSyncActionExpiryDays, while New keeps the
            // current date. Using A again reloads the queue, so Cleanup sees the changed date.
            queue.Actions[0].Date = DateTime.Now.AddDays(-8);
            XmlStore.Save(queuePath, queue);
            Use("A");

            AutoSyncManager.Cleanup();

            Action left = Assert.Single(ActionManager.GetOldestActionsToConsumeRemotely(AllCodes, 10));
            Assert.Equal("New", ((List<DLL_Track>)left.Data)[0].Title);
        }

        [Fact]
        public void ClearLocalQueue_LeavesNothingToPush()
        {
            Use("B");
            Poll();
            ApplicationLogic a = Use("A");
            a.AddOrUpdateTracksToPlaylist(Tracks("One"), true);

            // B is known to the service before the add, so if the cleared action were still
            // pushed, B's later poll would receive it.
            AutoSyncManager.ClearLocalQueue();

            Assert.Equal(0, AutoSyncManager.LocalQueueCount);
            Assert.Equal("Queue 0", _events.Last());
            Poll();
            ApplicationLogic b = Use("B");
            Poll();
            Assert.Empty(b.GetPlaylistManager().GetTrackList());
        }

        [Fact]
        public void SyncErrors_AreReported_AndNothingIsConsumed()
        {
            ApplicationLogic a = Use("A");
            // With the service stopped, the push fails. The error is expected as an Information
            // message, the poll must still end with PollFinished, and the action must stay queued.
            _service.Stop();
            a.AddOrUpdateTracksToPlaylist(Tracks("One"), true);
            Poll();
            Assert.Contains(_events, e => e.StartsWith("Information: Error when trying sync."));
            Assert.Equal("PollFinished", _events.Last());
            Assert.Equal(1, AutoSyncManager.LocalQueueCount);

            // A handler that throws leaves the poll, and the next poll still runs.
            AutoSyncManager.AutoSyncPollErrorEventHandler fail = (type, message) => throw new InvalidOperationException(message);
            // The exception from the handler must escape Poll, yet PollInProgress must be false
            // afterwards, so that a later poll is not blocked.
            AutoSyncManager.AutoSyncPollError += fail;
            try { Assert.Throws<InvalidOperationException>(() => Poll()); }
            finally { AutoSyncManager.AutoSyncPollError -= fail; }
            Assert.False(AutoSyncManager.PollInProgress());

            // The new service allows 1 action per device queue. B's queue starts empty, and A's
            // push carries the two queued adds, One and Two, so 0 + 2 > 1 gives QueueFull and both
            // adds stay queued.
            StartService(1);
            Use("B");
            Poll();
            a = Use("A");
            a.AddOrUpdateTracksToPlaylist(Tracks("Two"), true);
            Poll();
            Assert.Contains(QueueFullMessage, _events);
            Assert.Equal(2, AutoSyncManager.LocalQueueCount);
        }
        #endregion

        #region The rules the jobs rest on
        [Fact]
        public void Push_FoldsSingleMarksIntoOneMultiMarkDatedAtTheLatest_AndSingleRemovesIntoMultiRemoves()
        {
            ApplicationLogic a = Use("A");
            a.AddOrUpdateTracksToPlaylist(Tracks("One", "Two", "Three"), false);
            a.LikePlaylistTrack(Track("One"), false);
            DLL_Track[] tracks = a.GetPlaylistManager().GetTrackList().ToArray();
            a.MarkPlaylistTrackAsListened(tracks[0], true);
            a.MarkPlaylistTrackAsListened(tracks[1], true);
            // The later of the two marks' dates, which the folded action must carry.
            DateTime latestMark = ActionManager.GetOldestActionsToConsumeRemotely(AllCodes, 10).Max(x => x.Date);
            a.RemoveTrackFromPlaylist(tracks[2], false, true);
            a.RemoveTrackFromShortlist(Track("One"), false, true);
            // The push fails with the service stopped, so the actions stay in the local queue in
            // the form the push gave them and can be read back.
            _service.Stop();

            Poll();

            List<Action> queued = ActionManager.GetOldestActionsToConsumeRemotely(AllCodes, 10);
            // The two single marks become one SyncMultiMarkListened holding 2 tracks, and each
            // single remove becomes a multi remove for its own list.
            Assert.Equal(new[] { ActionCode.SyncMultiMarkListened, ActionCode.SyncRemoveMultipleFromPlaylist, ActionCode.SyncRemoveMultipleFromShortlist }, queued.Select(x => x.Code));
            Assert.Equal(latestMark, queued[0].Date);
            Assert.Equal(2, ((List<DLL_Track>)queued[0].Data).Count);
        }

        [Fact]
        public void TrackAddsAndHistory_AreQueuedInBatchesOfTheirSettings()
        {
            // With batches of 2, five tracks are expected as batches of 2, 2 and 1, and three
            // history items as 2 and 1.
            _env.AutoSyncMaxTracksInBatchAmount = 2;
            _env.AutoSyncSendHistoryBatchAmount = 2;
            Use("A");

            AutoSyncManager.RecordTracksAddedToList(Tracks("1", "2", "3", "4", "5"), TrackListType.Playlist);
            AutoSyncManager.SendHistory(Tracks("1", "2", "3").Select(t => new TrackHistoryItem { Track = t }).ToList());

            Assert.Equal(new[] { "SyncAddMultipleToPlaylist 2", "SyncAddMultipleToPlaylist 2", "SyncAddMultipleToPlaylist 1", "SyncAddHistory 2", "SyncAddHistory 1" },
                ActionManager.GetOldestActionsToConsumeRemotely(AllCodes, 10).Select(x => x.Code + " " + ((ICollection)x.Data).Count));
        }

        [Fact]
        public void Pull_IsHeldBack_WhileListsShowAView_OrABackgroundJobRuns()
        {
            Use("B");
            Poll();
            ApplicationLogic a = Use("A");
            a.AddOrUpdateTracksToPlaylist(Tracks("One"), true);
            Poll();
            ApplicationLogic b = Use("B");

            // With lists showing a view, the pull must be refused with an error and nothing
            // applied.
            Poll(true);
            Assert.Contains(_events, e => e.StartsWith(PullRefusedMessage));
            // The finally resets the static flag even if Poll throws; a flag left true would hold
            // back pulls in later tests.
            BackgroundJobManager.SetProcessing(true);
            try { Poll(); }
            finally { BackgroundJobManager.SetProcessing(false); }
            Assert.Empty(b.GetPlaylistManager().GetTrackList());

            Poll();
            Assert.Equal("One", Titles(b.GetPlaylistManager()));
        }

        [Fact]
        public void UnknownCustomEvent_IsNotConsumed()
        {
            Use("B");
            Poll();
            Use("A");
            AutoSyncManager.RecordCustomEvent("Unknown");
            Poll();
            Use("B");
            Poll();

            // B's earlier poll must not have consumed the unknown event, so it is still waiting,
            // and a poll with lists in view is refused as for any pending pull.
            Poll(true);

            Assert.Contains(_events, e => e.StartsWith(PullRefusedMessage));
        }
        #endregion
    }
}
