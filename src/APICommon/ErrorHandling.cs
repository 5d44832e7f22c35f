using System;
using System.Text;

namespace APICommon
{
    public static class ErrorHandling
    {
        /// <summary>
        /// The type, message and stack trace of the exception and of each of its inner exceptions,
        /// as one string for the log.
        /// </summary>
        public static string ExtractExceptionInfo(Exception exception)
        {
            StringBuilder info = new StringBuilder();
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                info.AppendLine(e.GetType().FullName + ": " + e.Message);
                info.AppendLine(e.StackTrace);
            }
            return info.ToString();
        }
    }
}
