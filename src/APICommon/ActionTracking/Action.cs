using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using APICommon.AutoSync;
using APICommon.Common;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// A change made on one device, queued locally and sent to the others. It is always made as
    /// the ActionSync subclass that matches its code, and Data holds one of the included types.
    /// </summary>
    [XmlInclude(typeof(ActionSyncAddHistory))]
    [XmlInclude(typeof(ActionSyncUpdateFilters))]
    [XmlInclude(typeof(ActionSyncAddMultipleToPlaylist))]
    [XmlInclude(typeof(ActionSyncUpdateMultipleToShortlist))]
    [XmlInclude(typeof(ActionSyncChangeSources))]
    [XmlInclude(typeof(ActionSyncAddToShortlist))]
    [XmlInclude(typeof(ActionSyncCustomEvent))]
    [XmlInclude(typeof(ActionSyncMarkListened))]
    [XmlInclude(typeof(ActionSyncMultiMarkListened))]
    [XmlInclude(typeof(ActionSyncMarkNotListened))]
    [XmlInclude(typeof(ActionSyncRemoveFromPlaylist))]
    [XmlInclude(typeof(ActionSyncRemoveMultipleFromPlaylist))]
    [XmlInclude(typeof(ActionSyncRemoveFromShortlist))]
    [XmlInclude(typeof(ActionSyncRemoveMultipleFromShortlist))]
    [XmlInclude(typeof(ActionSyncLastFetchTimesChanged))]
    [XmlInclude(typeof(DLL_Track))]
    [XmlInclude(typeof(List<DLL_Track>))]
    [XmlInclude(typeof(List<TrackHistoryItem>))]
    [XmlInclude(typeof(List<SyncUpdateFiltersAction>))]
    [XmlInclude(typeof(DatasourceUserSettings))]
    [XmlInclude(typeof(DatasourceFetchData))]
    public class Action
    {
        public long ID { get; set; }
        public ActionCode Code { get; set; }
        public DateTime Date { get; set; }
        public object Data { get; set; }
    }
}
