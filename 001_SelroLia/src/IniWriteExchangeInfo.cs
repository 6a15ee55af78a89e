namespace SelroLia
{
    /// <summary>
    /// Called by the script with the details of the Exchange server.
    /// </summary>
    public static class IniWriteExchangeInfo
    {
        public static void WriteInfo(string name, string site, string serverRole, string edition, string version)
        {
            varglobal.ini.IniWriteValue("EXCHANGE", "Name", name);
            varglobal.ini.IniWriteValue("EXCHANGE", "Site", site);
            varglobal.ini.IniWriteValue("EXCHANGE", "ServerRole", serverRole);
            varglobal.ini.IniWriteValue("EXCHANGE", "Edition", edition);
            varglobal.ini.IniWriteValue("EXCHANGE", "Version", version);
        }
    }
}
