using System;
using System.IO;

namespace SelroLia
{
    /// <summary>
    /// Writes the steps of a run into SelroLia.log in the program's folder.
    /// </summary>
    public static class Utility
    {
        private static readonly object blocco = new object();

        public static void log(string testo)
        {
            lock (blocco)
            {
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "SelroLia.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + testo + Environment.NewLine);
            }
        }
    }
}
