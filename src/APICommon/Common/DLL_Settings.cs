namespace APICommon.Common
{
    /// <summary>
    /// Names this installation of the app and the user profile whose devices it keeps in step.
    /// </summary>
    public class DLL_Settings
    {
        public string ApplicationInstanceId { get; set; }
        public string ProfileId { get; set; }
    }
}
