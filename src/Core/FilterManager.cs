/*
 * Keeps the user's filters in a list loaded from Filters.xml, or a new empty list when that file
 * is missing. Each change method edits the in-memory list and then, if recordAutoSync is true,
 * passes the affected filters and an action type to AutoSyncManager.RecordUpdateFilters. None of
 * them write the file, so Persist must follow for a change to outlast a restart. Filters are
 * matched on key, value and type together; Inclusive plays no part in matching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using APICommon.AutoSync;
using APICommon.Common;
using Core.AutoSync;

namespace Core
{
    /// <summary>
    /// The user's filters. Changes stay in memory until Persist writes them to the data folder; a
    /// change made with recordAutoSync is recorded for the other devices.
    /// </summary>
    public class FilterManager
    {
        private readonly string _filtersPath;
        private readonly List<DLL_Filter> _filters;

        public FilterManager(string dataFolder)
        {
            _filtersPath = Path.Combine(dataFolder, "Filters.xml");
            _filters = XmlStore.Load<List<DLL_Filter>>(_filtersPath);
        }

        public List<DLL_Filter> GetFilters()
        {
            return _filters;
        }

        /// <summary>
        /// Adds the filter, in place of one with the same key, value and type.
        /// </summary>
        public void AddFilter(DLL_Filter filter, bool recordAutoSync)
        {
            // Removing first means that adding a filter whose key, value and type are already
            // present replaces it, so the list does not hold two.
            _filters.RemoveAll(Matches(filter.Key, filter.Value, filter.Type));
            _filters.Add(filter);
            Record(recordAutoSync, SyncUpdateFilterActionType.Add, new List<DLL_Filter> { filter });
        }

        public void RemoveFilters(bool recordAutoSync)
        {
            // The copy is taken before Clear so that the recorded Clear action carries the filters
            // that were removed rather than an empty list.
            List<DLL_Filter> removed = new List<DLL_Filter>(_filters);
            _filters.Clear();
            Record(recordAutoSync, SyncUpdateFilterActionType.Clear, removed);
        }

        public void RemoveFilter(string key, string value, string type, bool recordAutoSync)
        {
            _filters.RemoveAll(Matches(key, value, type));
            // The recorded filter is built from the arguments, so the removal is recorded even
            // when nothing matched.
            Record(recordAutoSync, SyncUpdateFilterActionType.Remove, new List<DLL_Filter> { new DLL_Filter { Key = key, Value = value, Type = type } });
        }

        public void UpdateFilter(string key, string value, string type, bool inclusive, bool recordAutoSync)
        {
            // Sets Inclusive on the matching objects in place. When nothing matches, nothing
            // changes, but the update is still recorded.
            _filters.FindAll(Matches(key, value, type)).ForEach(f => f.Inclusive = inclusive);
            Record(recordAutoSync, SyncUpdateFilterActionType.Update, new List<DLL_Filter> { new DLL_Filter { Key = key, Value = value, Type = type, Inclusive = inclusive } });
        }

        public void Persist()
        {
            XmlStore.Save(_filtersPath, _filters);
        }

        private static Predicate<DLL_Filter> Matches(string key, string value, string type)
        {
            return f => f.Key == key && f.Value == value && f.Type == type;
        }

        private static void Record(bool recordAutoSync, SyncUpdateFilterActionType updateType, List<DLL_Filter> filters)
        {
            if (recordAutoSync) { AutoSyncManager.RecordUpdateFilters(filters, updateType); }
        }
    }
}
