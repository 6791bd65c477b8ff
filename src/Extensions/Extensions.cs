using System;
using log4net;
using System.IO;
using System.Reflection;
using log4net.Config;
using log4net.Repository.Hierarchy;
using log4net.Appender;
using log4net.Repository;

namespace OutlookAddIn1.Extensions
{
    public static class Extensions
    {
        private static string GetDirectory(this Assembly a)
        {
            // CodeBase is a file URI. Unescaping turns sequences such as %20 back into spaces.
            UriBuilder uri = new UriBuilder(a.CodeBase);
            return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
        }

        private static void AlterLogPath(this ILoggerRepository repo, string newPath, string directory = "")
        {
            foreach (var appender in ((Hierarchy) repo).Root.Appenders)
            {
                if (appender is FileAppender fileAppender)
                {
                    string fileName = Path.GetFileName(fileAppender.File);
            
                    // The appender keeps its file name, now under newPath plus the optional
                    // directory.
                    fileAppender.File = newPath + (!string.IsNullOrEmpty(directory) ? directory + Path.DirectorySeparatorChar : "") + fileName;
            
                    fileAppender.ActivateOptions();
                    break; // only alter the first file appender
                }
            }
        }
    }
}
