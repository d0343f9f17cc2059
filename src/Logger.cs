/*
 * Provides a shared NLog logger that writes to one text file per day in a Log folder next to the
 * executing assembly. Instance checks the date on each access and rebuilds the NLog configuration
 * when the day has changed, which points output at that day's file. Writes pass through an
 * asynchronous queue that discards messages once it is full.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using NLog;
using NLog.Targets;
namespace EDODB
{
    class Logger
    {
        /// <summary>
        /// Date of the last Initialize call. Its default, DateTime.MinValue, makes the first
        /// Instance access initialize.
        /// </summary>
        static DateTime _lastLogInitDate;

        static NLog.Logger _nlogger = LogManager.GetLogger("FendeTia.Core.Logger");

        internal static NLog.Logger Instance
        {
            get 
            {
                if (_lastLogInitDate != DateTime.Today)
                {
                    Initialize();
                }
                return _nlogger;
            }
        }
        static void Initialize()
        {
            NLog.Config.LoggingConfiguration config = new NLog.Config.LoggingConfiguration();

            _lastLogInitDate = DateTime.Today;

            // The file name is the date as yyyy_MM_dd plus .txt inside Log. Each line holds the
            // time to milliseconds, " : " and the message.
            FileTarget fileTarget = new FileTarget() { FileName = Path.Combine(Logger.Log, _lastLogInitDate.ToString("yyyy_MM_dd") + ".txt"), Layout = "${date:format=HH\\:mm\\:ss.fff} : ${message}", Encoding = System.Text.Encoding.GetEncoding("utf-8"), AutoFlush = true };
            // Holds at most 100000 pending events. With Discard, events beyond that are dropped
            // rather than blocking the caller.
            NLog.Targets.Wrappers.AsyncTargetWrapper bufferingTarget = new NLog.Targets.Wrappers.AsyncTargetWrapper()
            {
                WrappedTarget = fileTarget,
                QueueLimit = 100000,
                BatchSize = 500000,
                OverflowAction = NLog.Targets.Wrappers.AsyncTargetWrapperOverflowAction.Discard
            };
            // Each of these calls installs a configuration of its own, but the assignment at the
            // end of the method replaces them, so only the rule added below applies.
            NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(bufferingTarget, LogLevel.Error);
            NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(bufferingTarget, LogLevel.Info);

            config.AddTarget("file", bufferingTarget);


            // Sends events at Trace and above from every logger to the async file target.
            NLog.Config.LoggingRule rule1 = new NLog.Config.LoggingRule("*", LogLevel.Trace, bufferingTarget);
            config.LoggingRules.Add(rule1);

            LogManager.Configuration = config;
        }
       /// <summary>
       /// Creates the Log folder under Root on every read if it is missing, so the file target's
       /// folder exists.
       /// </summary>
       internal static string Log
        {
            get
            {
                string logpath = Path.Combine(Logger.Root, "Log");
                Directory.CreateDirectory(logpath);
                return logpath;
            }
        }
       internal static string Root
        {
            get
            {
                // Uses the directory of the assembly file, not the current working directory.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }
    }
}
