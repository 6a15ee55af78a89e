/*
 * Holds the state of one export run in static fields, shared by every caller in the process.
 */
namespace SelroLia
{
    /// <summary>
    /// Shared state between MultipleBackup, its polling loop and the PowerShell script, which
    /// reaches these fields as [SelroLia.varglobal].
    /// </summary>
    public static class varglobal
    {
        /// <summary>
        /// Set by Program.Main, and every writer class writes the ini file through it.
        /// </summary>
        public static IniFile ini;

        public static string status;
        public static string statesess;
        public static string sessavail;
        public static string ErrorID;
        public static string Error;
        public static string Risultato;

        public static string[] toexport;
        public static string[] exportstatusarray;
        public static string[] exportstatus;
        /// <summary>
        /// Read by index together with exportsize when Program.Main writes each mailbox's Size.
        /// </summary>
        public static string[] exportname;
        public static string[] exportsize;
        /// <summary>
        /// Paired by index with failerror, which is written as each flagged name's Error key.
        /// </summary>
        public static string[] flagged;
        public static string[] failerror;

        public static int IndexDim;
        public static int multibar;

        public static bool statusflag;
        public static bool Sflag;
        public static bool Pflag;
        public static bool check;
        public static bool abortcalled;
        public static bool FLAG;
        /// <summary>
        /// Raised by ErrorLogIniWrite and by the PowerShell error handler.
        /// </summary>
        public static bool IfErr;
        public static bool flagfail;
        public static bool WrongSessParam;
        public static bool SflagText;
    }
}
