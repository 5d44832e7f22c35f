using System;

namespace APICommon.Common
{
    /// <summary>
    /// A track that was heard, and when.
    /// </summary>
    public class TrackHistoryItem
    {
        public DLL_Track Track { get; set; }
        public DateTime Date { get; set; }
    }
}
