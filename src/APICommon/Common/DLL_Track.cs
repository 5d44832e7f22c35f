namespace APICommon.Common
{
    public class DLL_Track
    {
        public string Artist { get; set; }
        public string Title { get; set; }
        public string PreloadedPreviewURL { get; set; }
        public bool Listened { get; set; }

        /// <summary>
        /// Copies the data of the given track onto this one.
        /// </summary>
        public void OverwriteData(DLL_Track track)
        {
            Artist = track.Artist;
            Title = track.Title;
            PreloadedPreviewURL = track.PreloadedPreviewURL;
            Listened = track.Listened;
        }
    }
}
