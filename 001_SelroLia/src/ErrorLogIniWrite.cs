/*
 * Records the error records passed in under the ERRORLOG section of varglobal.ini as a Count key
 * plus seven numbered keys per record, and copies each message into the log.
 */
namespace SelroLia
{
    /// <summary>
    /// Called by the script's catch with the unique $Error records.
    /// </summary>
    public static class ErrorLogIniWrite
    {
        public static void WriteError(int n, string[] category, string[] activity, string[] reason, string[] targetName, string[] targetType, string[] position, string[] message)
        {
            // The flag is raised before any write, so it stays set even if writing the ini file
            // throws.
            varglobal.IfErr = true;
            varglobal.ini.IniWriteValue("ERRORLOG", "Count", n.ToString());
            // Every array must hold at least n items, and item i of each describes the same error,
            // e.g. Category0 and Message0.
            for (int i = 0; i < n; i++)
            {
                varglobal.ini.IniWriteValue("ERRORLOG", "Category" + i, category[i]);
                varglobal.ini.IniWriteValue("ERRORLOG", "Activity" + i, activity[i]);
                varglobal.ini.IniWriteValue("ERRORLOG", "Reason" + i, reason[i]);
                varglobal.ini.IniWriteValue("ERRORLOG", "TargetName" + i, targetName[i]);
                varglobal.ini.IniWriteValue("ERRORLOG", "TargetType" + i, targetType[i]);
                varglobal.ini.IniWriteValue("ERRORLOG", "Position" + i, position[i]);
                varglobal.ini.IniWriteValue("ERRORLOG", "Message" + i, message[i]);
                Utility.log("ERRORLOG " + i + ": " + message[i]);
            }
        }
    }
}
