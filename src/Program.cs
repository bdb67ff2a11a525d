/*
 * Runs the tool either headless or as a window: recognised arguments attach to the parent console,
 * are parsed, and then print help (exit 0), report an error (exit 1), or return the result of
 * CommandLineProcessor.Run; otherwise the WinForms form opens with the first argument, if any.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LS4AddChannelName
{
    internal static class Program
    {
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length > 0)
            {
                if (CommandLineProcessor.HasCommandLineArgs(args))
                {
                    // -1 attaches to the parent process's console so Console output reaches the
                    // launching terminal; the result is ignored.
                    AttachConsole(-1);

                    var cmdArgs = CommandLineProcessor.Parse(args);

                    if (cmdArgs.ShowHelp)
                    {
                        CommandLineProcessor.PrintHelp();
                        return 0;
                    }

                    if (!cmdArgs.IsValid)
                    {
                        Console.Error.WriteLine($"Error: {cmdArgs.ErrorMessage}");
                        Console.Error.WriteLine("Use --help for usage information.");
                        return 1;
                    }

                    return CommandLineProcessor.Run(cmdArgs);
                }
            }

            ApplicationConfiguration.Initialize();
            Application.Run(new LS4AddChannel.LS4AddChannel(args.Length > 0 ? args[0] : null));
            return 0;
        }
    }
}
