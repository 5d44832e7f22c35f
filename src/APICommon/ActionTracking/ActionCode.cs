/*
 * Names the kinds of sync action that Action.Code holds; each ActionManager save method pairs one
 * code with the ActionSync subclass of the same name.
 */
namespace APICommon.ActionTracking
{
    public enum ActionCode
    {
        SyncAddHistory,
        SyncUpdateFilters,
        SyncAddMultipleToPlaylist,
        SyncUpdateMultipleToShortlist,
        SyncChangeSources,
        SyncAddToShortlist,
        SyncCustomEvent,
        SyncMarkListened,
        SyncMultiMarkListened,
        SyncMarkNotListened,
        SyncRemoveFromPlaylist,
        SyncRemoveMultipleFromPlaylist,
        SyncRemoveFromShortlist,
        SyncRemoveMultipleFromShortlist,
        SyncLastFetchTimesChanged
    }
}
