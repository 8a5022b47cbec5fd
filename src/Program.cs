/*
 * Entry point: runs the main form on an STA thread, logs unhandled exceptions through NLog, and on
 * exit flushes pending log messages for up to five seconds before shutting logging down.
 */
using System;
using System.Windows.Forms;

using NLog;

#pragma warning disable 1591

namespace Jalterex.FirmwareUpdater
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            finally
            {
                LogManager.Flush(5000);
                LogManager.Shutdown();
            }
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Exceptions that end the process are logged as Fatal, the rest as Error.
            if (e.IsTerminating)
                Logger.Fatal("Unhandled exception: {0}", e.ExceptionObject);
            else
                Logger.Error("Unhandled exception: {0}", e.ExceptionObject);
        }

        private static readonly Logger Logger = LogManager.GetLogger("");
    }
}
