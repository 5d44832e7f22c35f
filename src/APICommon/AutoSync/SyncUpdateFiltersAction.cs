using APICommon.Common;

namespace APICommon.AutoSync
{
    public enum SyncUpdateFilterActionType { Add, Clear, Remove, Update }

    /// <summary>
    /// One change to the filters: what was done, and to which filter.
    /// </summary>
    public class SyncUpdateFiltersAction
    {
        public SyncUpdateFilterActionType UpdateFilterAction { get; set; }
        public DLL_Filter Filter { get; set; }

        public SyncUpdateFiltersAction() { }

        public SyncUpdateFiltersAction(SyncUpdateFilterActionType updateType, DLL_Filter filter)
        {
            UpdateFilterAction = updateType;
            Filter = filter;
        }
    }
}
