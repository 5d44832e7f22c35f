/*
 * Same 15 names as ActionCode minus the Sync prefix, but ordered differently: AddHistory is 0 in
 * ActionCode and 10 here.
 */
namespace APICommon.AutoSync
{
    public enum AutoSyncAction
    {
        AddMultipleToPlaylist,
        UpdateFilters,
        UpdateMultipleToShortlist,
        AddToShortlist,
        RemoveFromPlaylist,
        RemoveMultipleFromPlaylist,
        MarkListened,
        MarkNotListened,
        RemoveFromShortlist,
        RemoveMultipleFromShortlist,
        AddHistory,
        ChangeSources,
        CustomEvent,
        LastFetchTimesChanged,
        MultiMarkListened
    }
}
