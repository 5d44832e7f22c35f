/*
 * Loads the datasource user settings and the fetch data from two XML files in the data folder,
 * each a new object when its file is missing. Getters and setters touch only these in-memory
 * objects, so a change is lost on restart unless Persist, which writes both files, runs after it.
 */
using System;
using System.IO;
using APICommon;
using APICommon.AutoSync;
using APICommon.Common;

namespace Core
{
    /// <summary>
    /// The user's datasource settings and the times each datasource was last fetched from. Changes
    /// stay in memory until Persist writes them to the data folder.
    /// </summary>
    public class DatasourceManager
    {
        private readonly string _userSettingsPath;
        private readonly string _fetchDataPath;
        /// <summary>
        /// Not readonly because SetDatasourceUserSettings replaces the whole object, while the
        /// fetch data object is kept and only its LastFetchData is swapped.
        /// </summary>
        private DatasourceUserSettings _userSettings;
        private readonly DatasourceFetchData _fetchData;

        public DatasourceManager(string dataFolder)
        {
            _userSettingsPath = Path.Combine(dataFolder, "DatasourceUserSettings.xml");
            _fetchDataPath = Path.Combine(dataFolder, "DatasourceFetchData.xml");
            _userSettings = XmlStore.Load<DatasourceUserSettings>(_userSettingsPath);
            _fetchData = XmlStore.Load<DatasourceFetchData>(_fetchDataPath);
        }

        public DatasourceUserSettings GetDatasourceUserSettings()
        {
            return _userSettings;
        }

        public void SetDatasourceUserSettings(DatasourceUserSettings settings)
        {
            _userSettings = settings;
        }

        public void SetLastFetchTimes(SerializableDictionary<string, DateTime> lastFetchTimes)
        {
            _fetchData.LastFetchData = lastFetchTimes;
        }

        public void Persist()
        {
            XmlStore.Save(_userSettingsPath, _userSettings);
            XmlStore.Save(_fetchDataPath, _fetchData);
        }
    }
}
