/*
 * Declares one empty Action subclass per ActionCode, paired by name. ActionManager.SaveAction gets
 * both the instance and the code, and Action's XmlInclude list is what lets XmlSerializer read
 * each subclass back.
 */
namespace APICommon.ActionTracking
{
    // One subclass for each sync code, so that an action keeps its kind through XML.
    public class ActionSyncAddHistory : Action { }
    public class ActionSyncUpdateFilters : Action { }
    public class ActionSyncAddMultipleToPlaylist : Action { }
    public class ActionSyncUpdateMultipleToShortlist : Action { }
    public class ActionSyncChangeSources : Action { }
    public class ActionSyncAddToShortlist : Action { }
    public class ActionSyncCustomEvent : Action { }
    public class ActionSyncMarkListened : Action { }
    public class ActionSyncMultiMarkListened : Action { }
    public class ActionSyncMarkNotListened : Action { }
    public class ActionSyncRemoveFromPlaylist : Action { }
    public class ActionSyncRemoveMultipleFromPlaylist : Action { }
    public class ActionSyncRemoveFromShortlist : Action { }
    public class ActionSyncRemoveMultipleFromShortlist : Action { }
    /// <summary>
    /// Its Data is the DatasourceFetchData that SaveSyncLastFetchTimesChangedAction wraps around
    /// the times.
    /// </summary>
    public class ActionSyncLastFetchTimesChanged : Action { }
}
