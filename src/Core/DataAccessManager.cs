/*
 * Loads the playlist, the shortlist and the history from XML files in the data folder when
 * constructed and keeps them in memory. A missing file loads as an empty list. Callers change the
 * list objects that GetTrackList returns, then call SaveTrackList or UpdateTrackInList to rewrite
 * that list's whole file. History is appended and written at once.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using APICommon.Common;
using log4net;

namespace Core
{
    /// <summary>
    /// Keeps the playlist, the shortlist and the history, each in its own XML file in the data folder.
    /// </summary>
    public class DataAccessManager
    {
        private static readonly ILog LogWriter = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string _dataFolder;
        /// <summary>
        /// Filled in the constructor for the playlist and shortlist only, so any other
        /// TrackListType makes GetTrackList and SaveTrackList throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<TrackListType, List<DLL_Track>> _trackLists = new Dictionary<TrackListType, List<DLL_Track>>();
        private readonly List<TrackHistoryItem> _history;

        public DataAccessManager(string dataFolder)
        {
            _dataFolder = dataFolder;
            foreach (TrackListType listType in new[] { TrackListType.Playlist, TrackListType.Shortlist })
            {
                _trackLists[listType] = XmlStore.Load<List<DLL_Track>>(TrackListPath(listType));
            }
            _history = XmlStore.Load<List<TrackHistoryItem>>(HistoryPath);
        }

        private string HistoryPath { get { return Path.Combine(_dataFolder, "History.xml"); } }

        private string TrackListPath(TrackListType listType)
        {
            // The file is named after the enum member, so TrackListType.Playlist is kept in
            // Playlist.xml.
            return Path.Combine(_dataFolder, listType + ".xml");
        }

        public List<DLL_Track> GetTrackList(TrackListType listType)
        {
            // Returns the cached list itself, so a caller's changes are seen by every other caller
            // and are written by the next save of that list.
            return _trackLists[listType];
        }

        public void SaveTrackList(TrackListType listType)
        {
            XmlStore.Save(TrackListPath(listType), _trackLists[listType]);
        }

        public void AddHistoryItemsToHistory(List<TrackHistoryItem> items)
        {
            _history.AddRange(items);
            XmlStore.Save(HistoryPath, _history);
        }

        /// <summary>
        /// Saves a track of the list that has been changed in place; source names who changed it.
        /// </summary>
        public void UpdateTrackInList(DLL_Track track, TrackListType listType, string source)
        {
            LogWriter.Debug("Updating track in " + listType + " Artist[" + track.Artist + "] Title[" + track.Title + "] Source[" + source + "]");
            // The track argument is only logged, so the change must already be made on the object
            // held in the list.
            SaveTrackList(listType);
        }
    }
}
