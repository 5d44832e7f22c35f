/*
 * Per-install settings, loaded and saved as ApplicationSettings.xml by ApplicationLogic.
 */
using System;

namespace Core
{
    public class ApplicationSettings
    {
        public bool AutoSyncActive { get; set; }
        public DateTime LastAutoSync { get; set; }
    }
}
