/*
 * Runs Program.Main and MultipleBackup against a temporary folder and reads back the ini file, the
 * log and varglobal. It checks the codes the caller sees for a failed session, for missing
 * arguments, for an ini file that cannot be written and for the script writers. varglobal keeps
 * its values between tests, so each test resets the flags it checks.
 */
using System;
using System.IO;
using Xunit;

// varglobal is static: the tests that touch it must not run side by side
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelroLia.Tests
{
    public class BackupTests : IDisposable
    {
        private readonly string cartella = Directory.CreateTempSubdirectory("selrolia").FullName;

        public void Dispose()
        {
            Directory.Delete(cartella, true);
        }

        [Fact]
        public void ExportWithoutExchangeSessionEndsInWrongSessParam()
        {
            string ini = Path.Combine(cartella, "export.ini");
            varglobal.IfErr = false;
            varglobal.WrongSessParam = false;

            // No Exchange session can open in the test, so the expected outcome is Status F,
            // Result E and ErrorID WRONG_SESS_PARAM, with one logged error.
            Program.Main(new[] { ini, cartella, "admin", "Segreta1", "exch01", "contoso.local", "mario.rossi,anna.bianchi" });

            IniFile file = new IniFile(ini);
            Assert.Equal("F", file.IniReadValue("STATUS", "Status", ""));
            Assert.Equal("E", file.IniReadValue("STATUS", "Result", ""));
            Assert.Equal("WRONG_SESS_PARAM", file.IniReadValue("STATUS", "ErrorID", ""));
            // LastWrite is not written by Program.Main, and it must be exactly 14 digits.
            Assert.Matches(@"^\d{14}$", file.IniReadValue("STATUS", "LastWrite", ""));
            Assert.Equal("1", file.IniReadValue("ERRORLOG", "Count", ""));
            Assert.Contains("not supported", file.IniReadValue("ERRORLOG", "Message0", ""));
            // The second mailbox still gets Size 0.
            Assert.Equal("0", file.IniReadValue("anna.bianchi", "Size", ""));
            Assert.Contains("Sessione NON aperta", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SelroLia.log")));
        }

        [Fact]
        public void MissingArgumentsWriteNothing()
        {
            string ini = Path.Combine(cartella, "export.ini");

            // Two arguments fail the length check, so Main returns before any IniFile is created.
            Program.Main(new[] { ini, cartella });

            Assert.False(File.Exists(ini));
        }

        [Fact]
        public void IniThatCannotBeWrittenEndsInExceptErr()
        {
            // The folder manca is never created, so writing this ini file throws
            // DirectoryNotFoundException, which BackupMulti must turn into EXCEXPT_ERR.
            varglobal.ini = new IniFile(Path.Combine(cartella, "manca", "export.ini"));

            MultipleBackup.BackupMulti(cartella, "admin", "Segreta1", "exch01", "contoso.local", "mario.rossi");

            Assert.Equal("EXCEXPT_ERR", varglobal.ErrorID);
            Assert.Equal("F", varglobal.status);
            Assert.Equal("E", varglobal.Risultato);
        }

        [Fact]
        public void ScriptWritersFillTheirSections()
        {
            varglobal.ini = new IniFile(Path.Combine(cartella, "export.ini"));
            varglobal.IfErr = false;

            IniWriteExchangeInfo.WriteInfo("EXCH01", "Milano", "Mailbox", "Standard", "15.2");
            IniWriteExportState.WriteMethod("InProgress", "mario.rossi");
            // This write replaces the InProgress line in place, so Completed is read back.
            IniWriteExportState.WriteMethod("Completed", "mario.rossi");
            ErrorLogIniWrite.WriteError(2, new[] { "InvalidArgument", "NotSpecified" }, new[] { "New-PSSession", "Get-Item" },
                new[] { "ParameterBindingException", "IOException" }, new[] { "Sm", null }, new[] { "String", null },
                new[] { "At line:4", "At line:9" }, new[] { "Connessione\nrifiutata", "Accesso negato" });

            Assert.Equal("Milano", varglobal.ini.IniReadValue("EXCHANGE", "Site", ""));
            Assert.Equal("15.2", varglobal.ini.IniReadValue("EXCHANGE", "Version", ""));
            Assert.Equal("Completed", varglobal.ini.IniReadValue("mario.rossi", "Status", ""));
            Assert.Equal("2", varglobal.ini.IniReadValue("ERRORLOG", "Count", ""));
            // The \n inside the first message was stored as a space.
            Assert.Equal("Connessione rifiutata", varglobal.ini.IniReadValue("ERRORLOG", "Message0", ""));
            Assert.Equal("Get-Item", varglobal.ini.IniReadValue("ERRORLOG", "Activity1", ""));
            // The null TargetName of record 1 is stored as an empty value, so "" comes back rather
            // than the default.
            Assert.Equal("", varglobal.ini.IniReadValue("ERRORLOG", "TargetName1", "?"));
            Assert.True(varglobal.IfErr);
        }
    }
}
