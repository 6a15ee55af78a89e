/*
 * Checks the arguments, runs the export of the listed mailboxes through MultipleBackup, then
 * copies the outcome left in varglobal into the STATUS section, with a Size key per exported
 * mailbox and an Error key per flagged one.
 */
using System;

namespace SelroLia
{
    /// <summary>
    /// Starts the export and writes its outcome into the ini file that the caller reads.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Fewer than seven arguments print the usage line and leave the ini file untouched.
            if (args.Length < 7)
            {
                Console.WriteLine("Uso: SelroLia <file ini> <cartella destinazione> <utente> <password> <server> <dominio> <casella[,casella...]>");
                return;
            }

            // Set before the export because the writer classes write through varglobal.ini.
            varglobal.ini = new IniFile(args[0]);
            Utility.log("Avvio export di " + args[6] + " in " + args[1]);
            MultipleBackup.BackupMulti(args[1], args[2], args[3], args[4], args[5], args[6]);

            varglobal.ini.IniWriteValue("STATUS", "Status", varglobal.status);
            varglobal.ini.IniWriteValue("STATUS", "Result", varglobal.Risultato);
            varglobal.ini.IniWriteValue("STATUS", "ErrorID", varglobal.ErrorID);
            varglobal.ini.IniWriteValue("STATUS", "Error", varglobal.Error);
            // exportsize is read by the same index as exportname, and a null exportname skips the
            // loop.
            for (int i = 0; varglobal.exportname != null && i < varglobal.exportname.Length; i++)
            {
                varglobal.ini.IniWriteValue(varglobal.exportname[i], "Size", varglobal.exportsize[i]);
            }
            for (int j = 0; varglobal.flagged != null && j < varglobal.flagged.Length; j++)
            {
                varglobal.ini.IniWriteValue(varglobal.flagged[j], "Error", varglobal.failerror[j]);
            }
            Utility.log("Fine: Status " + varglobal.status + ", Result " + varglobal.Risultato + ", ErrorID " + varglobal.ErrorID);
        }
    }
}
