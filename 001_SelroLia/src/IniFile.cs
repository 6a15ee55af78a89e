/*
 * Keeps key=value entries grouped under [SECTION] headers in a text file, rereading and rewriting
 * the whole file on every call so no cached copy goes stale. A write replaces the first matching
 * key of its section, or adds the key after the section's last nonblank line, or appends the
 * section at the end when it is missing; a read returns the first match. Section and key names
 * match case-insensitively, ignoring surrounding spaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace SelroLia
{
    /// <summary>
    /// Reads and writes an ini file of [SECTION] and key=value lines. Every call goes to the file,
    /// because the caller writes into it while the program runs.
    /// </summary>
    public class IniFile
    {
        // The polling loop and the script's thread write at the same time.
        private static readonly object blocco = new object();

        private string path;

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            // The lock is static, so it also orders calls made through different IniFile objects.
            lock (blocco)
            {
                List<string> righe = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
                // Line breaks become single spaces so a value stays on one line, and null is
                // written as an empty value: "riga uno\r\nriga due" is stored as "riga uno riga
                // due".
                string riga = Key + "=" + Regex.Replace(Value ?? "", @"\r\n?|\n", " ");
                int sezione = righe.FindIndex(r => IsSection(r, Section));
                if (sezione < 0)
                {
                    righe.Add("[" + Section + "]");
                    righe.Add(riga);
                }
                else
                {
                    // Fine della sezione: prossima sezione o fine file, senza le righe vuote
                    int ultima = sezione;
                    // chiave keeps the first matching key line; ultima starts at the header, so an
                    // empty section gets the new key right after it.
                    int chiave = -1;
                    for (int i = sezione + 1; i < righe.Count && !righe[i].TrimStart().StartsWith("["); i++)
                    {
                        if (righe[i].Trim() != "")
                        {
                            // Blank lines are skipped, so a new key lands before the blank line
                            // that separates sections.
                            ultima = i;
                        }
                        if (chiave < 0 && IsKey(righe[i], Key))
                        {
                            chiave = i;
                        }
                    }
                    if (chiave >= 0)
                    {
                        righe[chiave] = riga;
                    }
                    else
                    {
                        righe.Insert(ultima + 1, riga);
                    }
                }
                File.WriteAllLines(path, righe);
            }
        }

        public string IniReadValue(string Section, string Key, string Default)
        {
            lock (blocco)
            {
                if (!File.Exists(path))
                {
                    return Default;
                }
                bool dentro = false;
                foreach (string riga in File.ReadAllLines(path))
                {
                    if (riga.TrimStart().StartsWith("["))
                    {
                        dentro = IsSection(riga, Section);
                    }
                    else if (dentro && IsKey(riga, Key))
                    {
                        // The value is everything after the first '=', trimmed: " Action = AB "
                        // gives "AB".
                        return riga.Substring(riga.IndexOf('=') + 1).Trim();
                    }
                }
                return Default;
            }
        }

        private static bool IsSection(string riga, string Section)
        {
            return string.Equals(riga.Trim(), "[" + Section + "]", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsKey(string riga, string Key)
        {
            int uguale = riga.IndexOf('=');
            // uguale > 0 rejects lines with no '=' and lines whose key is empty.
            return uguale > 0 && string.Equals(riga.Substring(0, uguale).Trim(), Key, StringComparison.OrdinalIgnoreCase);
        }
    }
}
