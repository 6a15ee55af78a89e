/*
 * File-system helpers used by the updater's worker. OrganizaDiretorios prepares an empty Temp/zip
 * and the history folder before each release. CopiarDiretorio backs up existing folders and
 * refuses to overwrite. MoverDiretorio moves extracted files into their destination, replacing
 * files that already exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MsUpdate.Util
{
    public static class Diretorios
    {
        /// <summary>
        /// Only folders that contain files are recreated at the target, so empty subfolders are not
        /// carried over. The source tree is deleted at the end.
        /// </summary>
        public static void MoverDiretorio(string source, string target)
        {
            // Trailing backslashes and spaces are trimmed so that the string Replace below matches
            // the directory names from GetDirectoryName, which carry no trailing separator.
            string sourcePath = source.TrimEnd('\\', ' ');
            string targetPath = target.TrimEnd('\\', ' ');

            var files = Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories)
                        .GroupBy(s => Path.GetDirectoryName(s));

            foreach (var folder in files)
            {
                // Example: with source "C:\a\Temp\zip" and target "C:\a\Mod", the folder
                // "C:\a\Temp\zip\sub" maps to "C:\a\Mod\sub". The Replace acts on every occurrence
                // of the source string.
                var targetFolder = folder.Key.Replace(sourcePath, targetPath);
                Directory.CreateDirectory(targetFolder);
                foreach (var file in folder)
                {
                    var targetFile = Path.Combine(targetFolder, Path.GetFileName(file));
                    if (File.Exists(targetFile))
                    {
                        File.Delete(targetFile);
                    }

                    File.Move(file, targetFile);
                }
            }

            Directory.Delete(source, true);
        }

        /// <summary>
        /// Example: versao 7 wipes Temp, recreates Temp/zip, and ensures HistoricoVersoes/6 exists.
        /// Whatever was in Temp before is lost.
        /// </summary>
        public static void OrganizaDiretorios(int versao)
        {
            string pathLocal = System.AppDomain.CurrentDomain.BaseDirectory;
            if (Directory.Exists(pathLocal + "Temp"))
            {
                Directory.Delete(pathLocal + "Temp", true);
                Directory.CreateDirectory(pathLocal + "Temp/zip");
            }
            else
            {
                Directory.CreateDirectory(pathLocal + "Temp/zip");
            }

            if (!Directory.Exists($"{pathLocal}HistoricoVersoes/{versao - 1}"))
            {
                Directory.CreateDirectory($"{pathLocal}HistoricoVersoes/{versao - 1}");
            }
        }

        /// <summary>
        /// Copies files, and with copySubDirs the subfolders recursively. It throws when the source
        /// folder is missing.
        /// </summary>
        public static void CopiarDiretorio(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Diretório não encontrado: " + sourceDirName);
            }

            DirectoryInfo[] dirs = dir.GetDirectories();

            // If the destination directory doesn't exist, create it.       
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // Overwrite is false, so an existing file at the destination throws IOException;
                // callers therefore delete old backups before copying.
                file.CopyTo(temppath, false);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    CopiarDiretorio(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
    }
}
