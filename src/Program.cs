/*
 * Reads pipe-separated lines from standard input until end of input, turning each into a Mod and
 * one modal DownloadForm.
 */
using System;
using System.Windows.Forms;

namespace AMSMM
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] fields = line.Split('|');
                // A line with fewer than three fields, such as "Install|Car Mod", is skipped.
                if (fields.Length < 3)
                {
                    continue;
                }
                Mod mod = new Mod
                {
                    name = fields[1],
                    fileName = fields[2],
                    type = fields.Length > 3 ? fields[3] : "",
                    downloadLink = fields.Length > 4 ? fields[4] : ""
                };
                // ShowDialog blocks, so the lines are handled strictly one at a time.
                new DownloadForm(mod, fields[0]).ShowDialog();
            }
        }
    }
}
