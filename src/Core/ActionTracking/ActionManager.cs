using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APICommon;
using APICommon.ActionTracking;
using APICommon.AutoSync;
using APICommon.Common;
using Action = APICommon.ActionTracking.Action;

namespace Core.ActionTracking
{
    /// <summary>
    /// The queue of actions that record local changes, kept as one XML file in the app's data folder
    /// so that it outlasts the process.
    /// </summary>
    public class ActionQueue
    {
        public long LastActionId { get; set; }
        public List<Action> Actions { get; set; } = new List<Action>();
        public List<Action> ConsumedActions { get; set; } = new List<Action>();
    }

    public static class ActionManager
    {
        #region Statics
        private static string _queuePath;
        private static ActionQueue _queue = new ActionQueue();
        #endregion

        #region Initialisation
        /// <summary>
        /// Reads the queue kept in the data folder, where every change is written from now on.
        /// </summary>
        public static void Initialise(string dataFolder)
        {
            _queuePath = Path.Combine(dataFolder, "ActionQueue.xml");
            _queue = XmlStore.Load<ActionQueue>(_queuePath);
        }
        #endregion

        #region Saving actions
        public static void SaveSyncAddHistoryAction(List<TrackHistoryItem> history) { SaveAction(new ActionSyncAddHistory(), ActionCode.SyncAddHistory, DateTime.Now, history); }
        public static void SaveSyncUpdateFiltersAction(List<SyncUpdateFiltersAction> filterActions) { SaveAction(new ActionSyncUpdateFilters(), ActionCode.SyncUpdateFilters, DateTime.Now, filterActions); }
        public static void SaveSyncAddMultipleToPlaylistAction(List<DLL_Track> tracks) { SaveAction(new ActionSyncAddMultipleToPlaylist(), ActionCode.SyncAddMultipleToPlaylist, DateTime.Now, tracks); }
        public static void SaveSyncUpdateMultipleToShortlistAction(List<DLL_Track> tracks) { SaveAction(new ActionSyncUpdateMultipleToShortlist(), ActionCode.SyncUpdateMultipleToShortlist, DateTime.Now, tracks); }
        public static void SaveSyncChangeDatasourcesAction(DatasourceUserSettings settings) { SaveAction(new ActionSyncChangeSources(), ActionCode.SyncChangeSources, DateTime.Now, settings); }
        public static void SaveSyncAddToShortlistAction(DLL_Track track) { SaveAction(new ActionSyncAddToShortlist(), ActionCode.SyncAddToShortlist, DateTime.Now, track); }
        public static void SaveSyncCustomEventAction(string name) { SaveAction(new ActionSyncCustomEvent(), ActionCode.SyncCustomEvent, DateTime.Now, name); }
        public static void SaveSyncMarkListenedAction(DLL_Track track) { SaveAction(new ActionSyncMarkListened(), ActionCode.SyncMarkListened, DateTime.Now, track); }
        public static void SaveSyncMultiMarkListenedAction(DateTime date, List<DLL_Track> tracks) { SaveAction(new ActionSyncMultiMarkListened(), ActionCode.SyncMultiMarkListened, date, tracks); }
        public static void SaveSyncMarkNotListenedAction(DLL_Track track) { SaveAction(new ActionSyncMarkNotListened(), ActionCode.SyncMarkNotListened, DateTime.Now, track); }
        public static void SaveSyncRemoveFromPlaylistAction(DLL_Track track) { SaveAction(new ActionSyncRemoveFromPlaylist(), ActionCode.SyncRemoveFromPlaylist, DateTime.Now, track); }
        public static void SaveSyncRemoveMultipleFromPlaylistAction(List<DLL_Track> tracks) { SaveAction(new ActionSyncRemoveMultipleFromPlaylist(), ActionCode.SyncRemoveMultipleFromPlaylist, DateTime.Now, tracks); }
        public static void SaveSyncRemoveFromShortlistAction(DLL_Track track) { SaveAction(new ActionSyncRemoveFromShortlist(), ActionCode.SyncRemoveFromShortlist, DateTime.Now, track); }
        public static void SaveSyncRemoveMultipleFromShortlistAction(List<DLL_Track> tracks) { SaveAction(new ActionSyncRemoveMultipleFromShortlist(), ActionCode.SyncRemoveMultipleFromShortlist, DateTime.Now, tracks); }

        /// <summary>
        /// The times are stored wrapped in a DatasourceFetchData, the form in which they are applied.
        /// </summary>
        public static void SaveSyncLastFetchTimesChangedAction(SerializableDictionary<string, DateTime> lastFetchTimes)
        {
            SaveAction(new ActionSyncLastFetchTimesChanged(), ActionCode.SyncLastFetchTimesChanged, DateTime.Now, new DatasourceFetchData { LastFetchData = lastFetchTimes });
        }

        /// <summary>
        /// Queues the action with the next ID. What is stored is a copy made through XML, as callers
        /// reuse their lists and the push strips data from the queued actions.
        /// </summary>
        private static void SaveAction(Action action, ActionCode code, DateTime date, object data)
        {
            action.ID = ++_queue.LastActionId;
            action.Code = code;
            action.Date = date;
            action.Data = data;
            _queue.Actions.Add(XmlStore.FromBytes<Action>(XmlStore.ToBytes(action)));
            Persist();
        }
        #endregion

        #region Reading and consuming actions
        /// <summary>
        /// The unconsumed actions with one of the codes, oldest first (by date, then ID), at most max of them.
        /// </summary>
        public static List<Action> GetOldestActionsToConsumeRemotely(List<ActionCode> codes, int max)
        {
            return _queue.Actions.Where(a => codes.Contains(a.Code)).OrderBy(a => a.Date).ThenBy(a => a.ID).Take(max).ToList();
        }

        public static void MarkActionsConsumed(List<long> ids)
        {
            List<Action> consumed = _queue.Actions.FindAll(a => ids.Contains(a.ID));
            _queue.Actions.RemoveAll(consumed.Contains);
            _queue.ConsumedActions.AddRange(consumed);
            Persist();
        }

        public static void MarkActionsConsumed(List<Action> actions)
        {
            MarkActionsConsumed(actions.Select(a => a.ID).ToList());
        }

        /// <summary>
        /// Marks every queued sync action consumed.
        /// </summary>
        public static void MarkSyncActionsConsumed()
        {
            MarkActionsConsumed(_queue.Actions);
        }

        /// <summary>
        /// Drops the actions with one of the codes dated before the cutoff, consumed or not.
        /// </summary>
        public static void ExpireActions(List<ActionCode> codes, DateTime cutoff)
        {
            Predicate<Action> expired = a => codes.Contains(a.Code) && a.Date < cutoff;
            _queue.Actions.RemoveAll(expired);
            _queue.ConsumedActions.RemoveAll(expired);
            Persist();
        }

        private static void Persist()
        {
            XmlStore.Save(_queuePath, _queue);
        }
        #endregion
    }
}
