using System;

namespace APICommon.AutoSync
{
    /// <summary>
    /// When each datasource was last fetched from, by datasource name.
    /// </summary>
    public class DatasourceFetchData
    {
        public SerializableDictionary<string, DateTime> LastFetchData { get; set; } = new SerializableDictionary<string, DateTime>();
    }
}
