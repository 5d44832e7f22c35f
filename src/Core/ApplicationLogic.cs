/*
 * Owns one data folder's settings, lists, filters and datasources, and is where local edits are
 * made and, optionally, recorded for AutoSync. A list edit changes the TrackListManager's list in
 * place and saves it through DataAccessManager; a removal may also buffer items and raise a UI
 * event. Then, when recordAutoSync is true, it calls an AutoSyncManager.Record method. The
 * constructor also initialises the static ActionManager for this folder, so a second instance
 * repoints that shared queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using APICommon;
using APICommon.Common;
using Core.ActionTracking;
using Core.AutoSync;
using log4net;

namespace Core
{
    /// <summary>
    /// The app that AutoSync records from and applies to: its lists, filters, datasources and
    /// settings, held in memory and written as XML files into the data folder its caller names.
    /// A method's recordAutoSync flag says whether the change is recorded for the other devices.
    /// </summary>
    public class ApplicationLogic
    {
        #region Events
        public delegate void TracksEventHandler(List<DLL_Track> tracks);

        /// <summary>
        /// Only RaiseTracksAddedToPlaylistEvent raises this. AddOrUpdateTracksToPlaylist does not,
        /// so a caller that adds tracks must raise it itself.
        /// </summary>
        public event TracksEventHandler TracksAddedToPlaylist;
        public event TracksEventHandler UpdatePlaylistUI;
        public event TracksEventHandler UpdateShortlistUI;
        #endregion

        #region Statics
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        private readonly string _settingsPath;
        private readonly ApplicationSettings _settings;
        private readonly DataAccessManager _dataAccessManager;
        private readonly DatasourceManager _datasourceManager;
        private readonly FilterManager _filterManager;
        /// <summary>
        /// Both list managers share the one DataAccessManager, which saves a list by its
        /// TrackListType.
        /// </summary>
        private readonly TrackListManager _playlistManager;
        private readonly TrackListManager _shortlistManager;

        #region Initialisation
        public ApplicationLogic(string dataFolder)
        {
            // Creates the folder and any missing parents before the stores below use it; a folder
            // that already exists is left as it is.
            Directory.CreateDirectory(dataFolder);
            _settingsPath = Path.Combine(dataFolder, "ApplicationSettings.xml");
            _settings = XmlStore.Load<ApplicationSettings>(_settingsPath);
            _dataAccessManager = new DataAccessManager(dataFolder);
            _datasourceManager = new DatasourceManager(dataFolder);
            _filterManager = new FilterManager(dataFolder);
            _playlistManager = new TrackListManager(_dataAccessManager, TrackListType.Playlist);
            _shortlistManager = new TrackListManager(_dataAccessManager, TrackListType.Shortlist);
            ActionManager.Initialise(dataFolder);
        }
        #endregion

        #region Settings and managers
        /// <summary>
        /// Hands out the live settings object. Edits show in memory at once but reach
        /// ApplicationSettings.xml only through SaveApplicationSettings.
        /// </summary>
        public ApplicationSettings GetApplicationSettings() { return _settings; }
        public void SaveApplicationSettings() { XmlStore.Save(_settingsPath, _settings); }
        public DataAccessManager GetDataAccessManager() { return _dataAccessManager; }
        public DatasourceManager GetDatasourceManager() { return _datasourceManager; }
        public FilterManager GetFilterManager() { return _filterManager; }
        public TrackListManager GetPlaylistManager() { return _playlistManager; }
        public TrackListManager GetShortlistManager() { return _shortlistManager; }
        #endregion

        #region Playlist
        /// <summary>
        /// Adds the tracks not yet on the playlist and updates those that are; returns the added ones.
        /// </summary>
        public List<DLL_Track> AddOrUpdateTracksToPlaylist(List<DLL_Track> tracks, bool recordAutoSync)
        {
            // Example: X is on the playlist, and the input is [X2, Y] where X2 matches X. X takes
            // X2's data, Y is appended, and [Y] is returned.
            List<DLL_Track> added = new List<DLL_Track>();
            foreach (DLL_Track track in tracks)
            {
                DLL_Track item = _playlistManager.GetTrackListItemThatMatches(track);
                // The existing item is updated in place, so references to it stay valid; the
                // incoming object is not kept.
                if (item != null) { item.OverwriteData(track); }
                else
                {
                    // The caller's own object goes into the list, so later changes to it change
                    // the playlist entry.
                    _playlistManager.GetTrackList().Add(track);
                    added.Add(track);
                }
            }
            // Saved once after the loop, even when every track was only an update or the input was
            // empty.
            _dataAccessManager.SaveTrackList(TrackListType.Playlist);

            // Only newly added tracks are recorded; overwritten ones produce no action here.
            if (recordAutoSync) { AutoSyncManager.RecordTracksAddedToList(added, TrackListType.Playlist); }
            return added;
        }

        public void RaiseTracksAddedToPlaylistEvent(List<DLL_Track> tracks)
        {
            if (TracksAddedToPlaylist != null) { TracksAddedToPlaylist(tracks); }
        }

        public void MarkPlaylistTrackAsListened(DLL_Track track, bool recordAutoSync)
        {
            // The flag is set on the passed object directly, with no match lookup, before
            // UpdateTrackInList is called with it.
            track.Listened = true;
            _dataAccessManager.UpdateTrackInList(track, TrackListType.Playlist, "MarkListened");
            if (recordAutoSync) { AutoSyncManager.RecordTrackMarkedListened(track); }
        }

        public void MarkPlaylistTrackAsNotListened(DLL_Track track, bool recordAutoSync)
        {
            track.Listened = false;
            _dataAccessManager.UpdateTrackInList(track, TrackListType.Playlist, "MarkNotListened");
            if (recordAutoSync) { AutoSyncManager.RecordTrackMarkedNotListened(track); }
        }

        /// <summary>
        /// Records one custom event for the whole list rather than one action per track; the result
        /// is always true.
        /// </summary>
        public bool MarkAllPlaylistListened(bool recordAutoSync)
        {
            _playlistManager.GetTrackList().ForEach(t => t.Listened = true);
            _dataAccessManager.SaveTrackList(TrackListType.Playlist);
            if (recordAutoSync) { AutoSyncManager.RecordCustomEvent("MarkAllListened"); }
            return true;
        }

        public void RemoveTrackFromPlaylist(DLL_Track track, bool raiseUpdateUIEvent, bool recordAutoSync)
        {
            RemoveTracks(_playlistManager, TrackListType.Playlist, new List<DLL_Track> { track }, raiseUpdateUIEvent);
            // The passed object is recorded, not the removed item, and it is recorded even if
            // RemoveTracks found no match.
            if (recordAutoSync) { AutoSyncManager.RecordTrackRemovedFromList(track, TrackListType.Playlist); }
        }

        /// <param name="addToHistory">The removed tracks are added to the history as heard now.</param>
        /// <param name="onlyListened">Only those of the tracks that are marked listened are removed.</param>
        public void RemoveTracksFromPlaylist(List<DLL_Track> tracks, bool raiseUpdateUIEvent, bool addToHistory, bool onlyListened, bool recordAutoSync)
        {
            // With onlyListened, the passed objects' own Listened flags decide: for [A listened, B
            // not], only A's match is removed. The Where runs lazily as RemoveTracks enumerates.
            List<DLL_Track> removed = RemoveTracks(_playlistManager, TrackListType.Playlist, tracks.Where(t => !onlyListened || t.Listened), raiseUpdateUIEvent);
            if (addToHistory)
            {
                // History gets the removed list items, not the passed objects, each stamped as its
                // entry is built.
                _dataAccessManager.AddHistoryItemsToHistory(removed.Select(t => new TrackHistoryItem { Track = t, Date = DateTime.Now }).ToList());
            }
            // Unlike the single-track path, only tracks actually removed are recorded.
            if (recordAutoSync) { AutoSyncManager.RecordMultiTrackRemovedFromList(removed, TrackListType.Playlist); }
        }

        public bool ClearPlaylist(bool raiseUpdateUIEvent, bool recordAutoSync)
        {
            // ToList copies first because RemoveTracks removes from this list while enumerating
            // its argument; passing the live list would throw InvalidOperationException.
            RemoveTracks(_playlistManager, TrackListType.Playlist, _playlistManager.GetTrackList().ToList(), raiseUpdateUIEvent);
            if (recordAutoSync) { AutoSyncManager.RecordCustomEvent("EmptyPlaylist"); }
            return true;
        }
        #endregion

        #region Shortlist
        /// <summary>
        /// Puts the track on the shortlist, unless it is there already.
        /// </summary>
        public void LikePlaylistTrack(DLL_Track track, bool recordAutoSync)
        {
            // When a match already exists, nothing is added, saved or recorded.
            if (_shortlistManager.GetTrackListItemThatMatches(track) == null)
            {
                _shortlistManager.GetTrackList().Add(track);
                _dataAccessManager.SaveTrackList(TrackListType.Shortlist);
                if (recordAutoSync) { AutoSyncManager.RecordTrackAddedToList(track, TrackListType.Shortlist); }
            }
        }

        public void RemoveTrackFromShortlist(DLL_Track track, bool raiseUpdateUIEvent, bool recordAutoSync)
        {
            RemoveTracks(_shortlistManager, TrackListType.Shortlist, new List<DLL_Track> { track }, raiseUpdateUIEvent);
            // As with the playlist, the passed track is recorded whether or not a match was
            // removed.
            if (recordAutoSync) { AutoSyncManager.RecordTrackRemovedFromList(track, TrackListType.Shortlist); }
        }

        public void RemoveTracksFromShortlist(List<DLL_Track> tracks, bool raiseUpdateUIEvent, bool recordAutoSync)
        {
            List<DLL_Track> removed = RemoveTracks(_shortlistManager, TrackListType.Shortlist, tracks, raiseUpdateUIEvent);
            if (recordAutoSync) { AutoSyncManager.RecordMultiTrackRemovedFromList(removed, TrackListType.Shortlist); }
        }

        public bool ClearShortlist(bool recordAutoSync)
        {
            // Copied for the same reason as in ClearPlaylist. Passing false skips redraw buffering
            // and the shortlist UI event.
            RemoveTracks(_shortlistManager, TrackListType.Shortlist, _shortlistManager.GetTrackList().ToList(), false);
            if (recordAutoSync) { AutoSyncManager.RecordCustomEvent("EmptyShortlist"); }
            return true;
        }

        /// <summary>
        /// Removes the list's items that match the tracks, saves the list and returns the removed
        /// items; with raiseUpdateUIEvent they are handed to the list's UI event.
        /// </summary>
        private List<DLL_Track> RemoveTracks(TrackListManager listManager, TrackListType listType, IEnumerable<DLL_Track> tracks, bool raiseUpdateUIEvent)
        {
            List<DLL_Track> removed = new List<DLL_Track>();
            foreach (DLL_Track track in tracks)
            {
                DLL_Track item = listManager.GetTrackListItemThatMatches(track);
                // Only a successful Remove counts. With one match for A in the list, input [A, A]
                // removes it once and returns one item.
                if (item != null && listManager.GetTrackList().Remove(item))
                {
                    removed.Add(item);
                    // Buffered for the UI event raised after the loop, which drains the buffer.
                    if (raiseUpdateUIEvent) { listManager.AddTrackToRedrawBuffer(item); }
                }
            }
            _dataAccessManager.SaveTrackList(listType);

            if (raiseUpdateUIEvent)
            {
                if (listType == TrackListType.Playlist) { RaiseUpdatePlaylistUIEvent(); }
                else { RaiseUpdateShortlistUIEvent(); }
            }
            return removed;
        }
        #endregion

        #region Filters
        public List<DLL_Filter> GetFilters()
        {
            return _filterManager.GetFilters();
        }

        public void RemoveAllFilters(bool recordAutoSync)
        {
            // Clears the filters, then writes them explicitly; one custom event is recorded rather
            // than a filter update action.
            _filterManager.RemoveFilters(false);
            _filterManager.Persist();
            if (recordAutoSync) { AutoSyncManager.RecordCustomEvent("EmptyFilters"); }
        }
        #endregion

        #region UI events
        /// <summary>
        /// Hands the listeners the playlist tracks buffered for redrawing, and empties the buffer.
        /// </summary>
        public void RaiseUpdatePlaylistUIEvent()
        {
            // The buffer is taken before the listener check, so it is emptied even when nobody is
            // subscribed.
            List<DLL_Track> tracks = _playlistManager.TakeRedrawBuffer();
            if (UpdatePlaylistUI != null) { UpdatePlaylistUI(tracks); }
        }

        /// <summary>
        /// Hands the listeners the shortlist tracks buffered for redrawing, and empties the buffer.
        /// </summary>
        public void RaiseUpdateShortlistUIEvent()
        {
            List<DLL_Track> tracks = _shortlistManager.TakeRedrawBuffer();
            if (UpdateShortlistUI != null) { UpdateShortlistUI(tracks); }
        }
        #endregion

        #region AutoSync
        /// <summary>
        /// Queues this device's datasource settings, lists and filters for the other devices;
        /// false when that failed.
        /// </summary>
        public bool SendAllAutoSyncDataToOtherDevices()
        {
            try
            {
                // Any exception while collecting is logged with its inner exceptions and turned
                // into false, so callers see only the flag.
                AutoSyncManager.CollectDataToSendToOtherDevices(_datasourceManager, _playlistManager, _shortlistManager);
                return true;
            }
            catch (Exception e)
            {
                LogWriter.Error("Sending all AutoSync data failed: " + ErrorHandling.ExtractExceptionInfo(e));
                return false;
            }
        }
        #endregion
    }
}
