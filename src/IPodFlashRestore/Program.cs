/*
 * Starts the Windows Forms app. Exactly two arguments, --preview and an integer, open a
 * preview-mode MainForm at that page; anything else opens a normal MainForm.
 */
using System;
using System.Windows.Forms;

namespace IPodFlashRestore
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            int page;
            if (args.Length == 2 && args[0] == "--preview" && int.TryParse(args[1], out page))
            {
                MainForm preview = new MainForm(true);
                preview.PreviewPage(page);
                Application.Run(preview);
            }
            else Application.Run(new MainForm());
        }
    }
}
