using System.Management.Automation;

namespace SelroLia
{
    /// <summary>
    /// Handler of the error stream of the PowerShell pipeline.
    /// </summary>
    public static class PSErrorAdd
    {
        public static void Error_DataAdded(object sender, DataAddedEventArgs e)
        {
            PSDataCollection<ErrorRecord> errori = (PSDataCollection<ErrorRecord>)sender;
            varglobal.IfErr = true;
            Utility.log("ERRORE PS: " + errori[e.Index]);
        }
    }
}
