/*
 * A filter carried in SyncUpdateFiltersAction and returned by ApplicationLogic.GetFilters.
 */
namespace APICommon.Common
{
    public class DLL_Filter
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
        public bool Inclusive { get; set; }
    }
}
