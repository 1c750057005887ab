using System;
using System.Windows.Forms;

namespace DorvaRen
{
    static class Program
    {
        /// <summary>
        /// The main entry point. The right-click menu starts it as DorvaRen.exe -file="%1".
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string filePath = "";
            foreach (string arg in args)
            {
                if (arg.StartsWith("-file="))
                {
                    filePath = arg.Substring(6);
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1(filePath));
        }
    }
}
