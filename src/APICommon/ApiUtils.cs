using System;
using System.Collections.Generic;
using APICommon.Common;
using Action = APICommon.ActionTracking.Action;

namespace APICommon
{
    public static class ApiUtils
    {
        /// <summary>
        /// Blanks the preview URL of the track or tracks that the action carries, as the service
        /// has no use for it.
        /// </summary>
        public static void StripUnnecessaryDataFromTrackObjectInAction(Action action)
        {
            List<DLL_Track> tracks = action.Data as List<DLL_Track>;
            if (action.Data is DLL_Track)
            {
                tracks = new List<DLL_Track> { (DLL_Track)action.Data };
            }
            if (tracks != null)
            {
                foreach (DLL_Track track in tracks)
                {
                    track.PreloadedPreviewURL = String.Empty;
                }
            }
        }
    }
}
