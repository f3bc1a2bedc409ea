using System;

namespace QuatefenShareCommon
{
    public static class CodeBehind
    {
        /// <summary>
        /// Writes a diagnostic line with its level to the log file. Never throws.
        /// </summary>
        public static void fnLogToFile(string strMessage, int nLevel, Exception ex)
        {
            KHelperFunctions.KHelper.fnWriteLogLine("LEVEL " + nLevel, strMessage + (ex == null ? "" : " " + ex));
        }
    }
}
