/*
 * Starts the status display as a single instance. A named mutex is taken first, and a second
 * launch returns at once without logging anything or showing a form. Logging is then set up from a
 * log4net config in the Configs folder if that file has the right section, and from the main
 * application configuration otherwise. Exceptions escaping the main form are logged as critical
 * before the application exits. Unhandled exceptions on other threads are logged through the app
 * domain handler.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using OpenNETCF.Threading;
using Logging;

namespace StatusDisplay
{
    static class Program
    {
        [MTAThread]
        static void Main(string[] args)
        {
            bool createdNew;
            NamedMutex appMutex = new NamedMutex(true, "StatusDisplay_App_Mutex", out createdNew); // Single instance only

            if (!createdNew)
                return;

            // Set up the logging
            InitLog4Net();

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            try
            {
                Application.Run(new frmMain(args));
                // Keeps the mutex reachable until the form's message loop ends, so the garbage
                // collector cannot reclaim it while the app runs.
                GC.KeepAlive(appMutex);
            }
            catch (Exception ex)
            {
                Log.LogCriticalError("Critical uncaught exception (SD):" + ex.Message, ex);
                Application.Exit();
            }
        }

        /// <summary>
        /// Log critical errors
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                var exObj = e.ExceptionObject as Exception;
                // Thrown objects that are not Exceptions are not logged. The empty catch below
                // stops a logging failure from raising a second exception inside this handler.
                if (exObj == null) return;

                Log.LogCriticalError("Root unhandled exception (SD), CLR terminating:" + e.IsTerminating, exObj);
            }
            catch { }
        }

        /// <summary>
        /// Configure log4net
        /// </summary>
        private static void InitLog4Net()
        {
            // Check for a log4net xml application configuration file in the configs folder
            var asmName = Assembly.GetExecutingAssembly().GetName().CodeBase;
            var progFile = System.IO.Path.GetDirectoryName(asmName);
            var log4NetCfg = System.IO.Path.Combine(System.IO.Path.Combine(progFile, "Configs"), TM1.Configuration.Application.ExeName + ".config");
            var hasConfig = false;
            if (System.IO.File.Exists(log4NetCfg))
            {
                // Check if the config file contains a relevant config section
                try
                {
                    using (var rdr = System.IO.File.OpenText(log4NetCfg))
                    {
                        var content = rdr.ReadToEnd();
                        // This is only a text search, so any file that mentions the handler name
                        // counts. Read errors are swallowed and leave hasConfig false, which falls
                        // back to the main config.
                        if (content.Contains(@"Log4NetConfigurationSectionHandler"))
                            hasConfig = true;
                    }
                }
                catch { }
            }
            if (hasConfig)
            {
                log4net.Config.XmlConfigurator.Configure(new FileInfo(log4NetCfg));
            }
            else
            {
                // Otherwise use settings configured in the main config file
                log4net.Config.XmlConfigurator.Configure();
            }
            // Suppresses log4net's own internal diagnostic output.
            log4net.Util.LogLog.QuietMode = true;
        }

        private static readonly Logging.Logger Log = Logging.LogManager.GetLogger(typeof(Program));
    }
}
