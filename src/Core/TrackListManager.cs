using System.Collections.Generic;
using System.Linq;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// The app's view of one track list (the playlist or the shortlist), with the tracks waiting to
    /// be redrawn.
    /// </summary>
    public class TrackListManager
    {
        private readonly DataAccessManager _dataAccessManager;
        private readonly TrackListType _listType;
        private List<DLL_Track> _redrawBuffer = new List<DLL_Track>();

        public TrackListManager(DataAccessManager dataAccessManager, TrackListType listType)
        {
            _dataAccessManager = dataAccessManager;
            _listType = listType;
        }

        public List<DLL_Track> GetTrackList()
        {
            return _dataAccessManager.GetTrackList(_listType);
        }

        public List<DLL_Track> GetUnlistenedTracks()
        {
            return GetTrackList().Where(t => !t.Listened).ToList();
        }

        /// <summary>
        /// The track on the list with the same artist and title, else null.
        /// </summary>
        public DLL_Track GetTrackListItemThatMatches(DLL_Track track)
        {
            return GetTrackList().FirstOrDefault(t => t.Artist == track.Artist && t.Title == track.Title);
        }

        public void AddTrackToRedrawBuffer(DLL_Track track)
        {
            _redrawBuffer.Add(track);
        }

        /// <summary>
        /// Gives the buffered tracks and empties the buffer.
        /// </summary>
        public List<DLL_Track> TakeRedrawBuffer()
        {
            List<DLL_Track> tracks = _redrawBuffer;
            _redrawBuffer = new List<DLL_Track>();
            return tracks;
        }
    }
}
