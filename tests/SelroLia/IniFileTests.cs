/*
 * Checks IniFile on files in a temporary folder: reads confined to one section, writes that keep
 * every other line in place, and parallel writes that lose none.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace SelroLia.Tests
{
    public class IniFileTests : IDisposable
    {
        private readonly string cartella = Directory.CreateTempSubdirectory("selrolia").FullName;

        public void Dispose()
        {
            Directory.Delete(cartella, true);
        }

        [Fact]
        public void ReadsOnlyTheKeyOfItsSection()
        {
            string path = Path.Combine(cartella, "export.ini");
            IniFile ini = new IniFile(path);
            Assert.Equal("nessuno", ini.IniReadValue("STATUS", "Action", "nessuno"));

            // Action exists in both sections, and the STATUS one, padded with spaces, must read as
            // AB.
            File.WriteAllText(path, "[EXCHANGE]\nAction=XX\n[STATUS]\nStatus=P\n Action = AB \n");

            Assert.Equal("AB", ini.IniReadValue("STATUS", "Action", ""));
            Assert.Equal("", ini.IniReadValue("EXCHANGE", "Status", ""));
            Assert.Equal("", ini.IniReadValue("ERRORLOG", "Count", ""));
        }

        [Fact]
        public void WriteKeepsEverythingElse()
        {
            string path = Path.Combine(cartella, "export.ini");
            File.WriteAllText(path, "[STATUS]\nStatus=C\nAction=\n\n[mario.rossi]\nStatus=Queued\n");
            IniFile ini = new IniFile(path);

            ini.IniWriteValue("STATUS", "Status", "P");
            ini.IniWriteValue("STATUS", "Error", "riga uno\r\nriga due");
            ini.IniWriteValue("EXCHANGE", "Name", "EXCH01");

            // Error goes after Action= and before the blank line, and the missing EXCHANGE section
            // is appended at the end; line endings are normalized for the comparison.
            Assert.Equal("[STATUS]\nStatus=P\nAction=\nError=riga uno riga due\n\n[mario.rossi]\nStatus=Queued\n[EXCHANGE]\nName=EXCH01\n",
                File.ReadAllText(path).Replace("\r\n", "\n"));
        }

        [Fact]
        public void WritesFromTwoThreadsAreAllKept()
        {
            IniFile ini = new IniFile(Path.Combine(cartella, "export.ini"));

            // Forty parallel writes go to two sections, and each rewrites the whole file, so only
            // the shared lock keeps one write from erasing another.
            Parallel.For(0, 40, i => ini.IniWriteValue(i % 2 == 0 ? "STATUS" : "ERRORLOG", "Key" + i, i.ToString()));

            for (int i = 0; i < 40; i++)
            {
                Assert.Equal(i.ToString(), ini.IniReadValue(i % 2 == 0 ? "STATUS" : "ERRORLOG", "Key" + i, ""));
            }
        }
    }
}
