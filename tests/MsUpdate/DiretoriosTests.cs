/*
 * Tests the Diretorios folder helpers on real files in a temporary folder that Dispose deletes
 * after each test, with Criar writing a file at a relative path after creating its folders. The
 * last test works in the program's base folder instead, and removes what it made there in its
 * finally block.
 */
using System;
using System.IO;
using Xunit;
using static MsUpdate.Util.Diretorios;

namespace MsUpdate.Tests
{
    public class DiretoriosTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test has its own folder.
        /// </summary>
        private readonly string pasta = Directory.CreateTempSubdirectory("msupdate").FullName;

        public void Dispose()
        {
            Directory.Delete(pasta, true);
        }

        private string Criar(string arquivo, string texto)
        {
            string caminho = Path.Combine(pasta, arquivo);
            Directory.CreateDirectory(Path.GetDirectoryName(caminho));
            File.WriteAllText(caminho, texto);
            return caminho;
        }

        [Fact]
        public void CopiarDiretorioCopiesSubfolders()
        {
            Criar("origem/a.txt", "a");
            Criar("origem/sub/b.txt", "b");

            // With true, the nested sub/b.txt must arrive in destino while the source keeps its
            // files.
            CopiarDiretorio(Path.Combine(pasta, "origem"), Path.Combine(pasta, "destino"), true);

            Assert.Equal("a", File.ReadAllText(Path.Combine(pasta, "destino/a.txt")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(pasta, "destino/sub/b.txt")));
            Assert.True(File.Exists(Path.Combine(pasta, "origem/sub/b.txt")));
            Assert.Throws<DirectoryNotFoundException>(() => CopiarDiretorio(Path.Combine(pasta, "manca"), Path.Combine(pasta, "outro"), true));
        }

        [Fact]
        public void MoverDiretorioReplacesFilesAndRemovesSource()
        {
            Criar("Temp/zip/app.dll", "nova");
            Criar("Temp/zip/lib/x.dll", "x");
            Criar("modulos/app.dll", "velha");
            Criar("modulos/manter.txt", "m");

            // Expected: app.dll is overwritten with the new text, lib is added, manter.txt
            // survives, and Temp/zip is removed.
            MoverDiretorio(Path.Combine(pasta, "Temp/zip"), Path.Combine(pasta, "modulos"));

            Assert.Equal("nova", File.ReadAllText(Path.Combine(pasta, "modulos/app.dll")));
            Assert.Equal("x", File.ReadAllText(Path.Combine(pasta, "modulos/lib/x.dll")));
            Assert.True(File.Exists(Path.Combine(pasta, "modulos/manter.txt")));
            Assert.False(Directory.Exists(Path.Combine(pasta, "Temp/zip")));
        }

        [Fact]
        public void OrganizaDiretoriosEmptiesTempAndPreparesHistory()
        {
            string pathLocal = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(pathLocal + "Temp");
            File.WriteAllText(pathLocal + "Temp/7.zip", "antigo");
            try
            {
                // For 8, with an old 7.zip present, Temp must contain a zip folder, 7.zip must be
                // gone, and HistoricoVersoes/7 must exist.
                OrganizaDiretorios(8);

                Assert.True(Directory.Exists(pathLocal + "Temp/zip"));
                Assert.False(File.Exists(pathLocal + "Temp/7.zip"));
                Assert.True(Directory.Exists(pathLocal + "HistoricoVersoes/7"));
            }
            finally
            {
                Directory.Delete(pathLocal + "Temp", true);
                Directory.Delete(pathLocal + "HistoricoVersoes", true);
            }
        }
    }
}
