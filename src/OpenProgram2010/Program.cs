using System;
using System.Windows.Forms;

namespace OpenProgram2010
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string[] CommandLineArgs = null;

            if (args.Length == 2 && args[1].ToLower().IndexOf("mfpopen://") >= 0)
            {
                CommandLineArgs = args[1].Substring(10).Split('/');
                if (CommandLineArgs.Length >= 3)
                {
                    int sNr;
                    sNr = 0;
                    int.TryParse(CommandLineArgs[0], out sNr);
                    if (sNr > 0)
                    {
                        sNr = 0;
                        int.TryParse(CommandLineArgs[2], out sNr);
                        // Both the first and third segments must parse as integers of 1 or more; a
                        // zero or non-numeric value cancels the launch.
                        if (sNr < 1) CommandLineArgs = null;
                    }
                    else
                    {
                        CommandLineArgs = null;
                    }
                }
            }

            if (CommandLineArgs != null && CommandLineArgs.Length >= 3)
            {
                Application.Run(new Form1(CommandLineArgs));
            }
        }
    }
}
