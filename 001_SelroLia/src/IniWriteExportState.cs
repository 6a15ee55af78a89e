namespace SelroLia
{
    /// <summary>
    /// Called by the script with the state of one export request, whose name is its mailbox.
    /// </summary>
    public static class IniWriteExportState
    {
        public static void WriteMethod(string status, string name)
        {
            varglobal.ini.IniWriteValue(name, "Status", status);
        }
    }
}
