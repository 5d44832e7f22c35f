using System.Collections.Generic;

namespace APICommon.Common
{
    /// <summary>
    /// The datasources the user has chosen to take tracks from.
    /// </summary>
    public class DatasourceUserSettings
    {
        public List<string> SelectedDatasources { get; set; } = new List<string>();
    }
}
