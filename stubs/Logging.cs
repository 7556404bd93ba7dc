// Stand-in for the maker's Logging library: a thin layer over log4net (from NuGet), which does the
// logging as configured in the program's App.config.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using log4net.Appender;

namespace Logging
{
    public class Logger
    {
        private readonly ILog _log;

        internal Logger(ILog log)
        {
            _log = log;
        }

        public void Debug(object message) { _log.Debug(message); }
        public void Info(object message) { _log.Info(message); }
        public void Warn(object message) { _log.Warn(message); }
        public void Warn(object message, Exception e) { _log.Warn(message, e); }
        public void Error(object message) { _log.Error(message); }
        public void Error(object message, Exception e) { _log.Error(message, e); }

        public void LogCriticalError(string message, Exception e)
        {
            _log.Fatal(message, e);
        }
    }

    public static class LogManager
    {
        private static readonly MethodInfo CloseFile = typeof(FileAppender).GetMethod("CloseFile", BindingFlags.Instance | BindingFlags.NonPublic);
        private static int _logDelay;

        public static Logger GetLogger(Type type)
        {
            return new Logger(log4net.LogManager.GetLogger(type));
        }

        public static Logger GetLogger(string name)
        {
            return new Logger(log4net.LogManager.GetLogger(Assembly.GetCallingAssembly(), name));
        }

        public static void SetLogDelay(int delayMs)
        {
            _logDelay = delayMs;
        }

        public static int GetLogDelay()
        {
            return _logDelay;
        }

        private static FileAppender[] FileAppenders()
        {
            return log4net.LogManager.GetAllRepositories().SelectMany(r => r.GetAppenders()).OfType<FileAppender>().ToArray();
        }

        /// <summary>
        /// Each file appender starts a new file; the old one stays beside it, named with the time.
        /// </summary>
        public static void Roll()
        {
            foreach (var appender in FileAppenders())
            {
                lock (appender)
                {
                    CloseFile.Invoke(appender, null);
                    if (File.Exists(appender.File))
                        File.Move(appender.File, appender.File + "." + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                    appender.ActivateOptions();
                }
            }
        }

        /// <summary>
        /// Closes the log files (while the disk is away); Resume opens them again.
        /// </summary>
        public static void Suspend()
        {
            foreach (var appender in FileAppenders())
                lock (appender)
                    CloseFile.Invoke(appender, null);
        }

        public static void Resume()
        {
            foreach (var appender in FileAppenders())
                lock (appender)
                    appender.ActivateOptions();
        }

        public static void ShutDown()
        {
            log4net.LogManager.Shutdown();
        }
    }
}
