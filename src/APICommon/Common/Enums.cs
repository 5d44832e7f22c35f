/*
 * TrackListType picks the playlist or shortlist in ApplicationLogic's list operations.
 */
namespace APICommon.Common
{
    public enum TrackListType { Playlist, Shortlist }

    public enum MessageType { Information, Error }
}
