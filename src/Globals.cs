/*
 * Provides the program folder used to find license files, and a helper that rethrows an exception
 * with its details flattened into one message.
 */
using System;
using System.IO;
using System.Reflection;

namespace EDODB
{
    public static class Globals
    {
        public static string ProgramPath
        {
            get
            {
                // Directory of the executing assembly with a trailing separator, so callers can
                // append file names or use it as a search root directly.
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// Always throws a new Exception whose message lists the original's properties, one per
        /// line; the original is kept only as text, not as InnerException.
        /// </summary>
        public static void ProcessingFatalException(Exception e)
        {
            throw new Exception(Environment.NewLine +
                                "Exception:" + e +Environment.NewLine +
                                "Data:" + e.Data + Environment.NewLine +
                                "HelpLink:" + e.HelpLink + Environment.NewLine +
                                "InnerException:" + e.InnerException + Environment.NewLine +
                                "Message:" + e.Message + Environment.NewLine +
                                "Source:" + e.Source + Environment.NewLine +
                                "StackTrace:" + e.StackTrace + Environment.NewLine +
                                "TargetSite:" + e.TargetSite + Environment.NewLine
                );
        }


    }
}
