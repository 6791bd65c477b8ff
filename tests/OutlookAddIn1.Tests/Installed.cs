/*
 * Lets tests put settings JSON in a shared application-data folder before building the add-in
 * objects that read it, as the keyword test does.
 */
using System;
using System.IO;

namespace OutlookAddIn1.Tests
{
    /// <summary>Writes the add-in's settings files where an installer puts them.</summary>
    internal static class Installed
    {
        private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalteRex", "GalteRexNewOutlookAddin");

        public static void Keywords(string json) => Write("outlook-keywords-settings.json", json);

        public static void Settings(string json) => Write("outlook-addin-settings.json", json);

        private static void Write(string name, string json)
        {
            // Creating an existing directory does nothing, so this works on a fresh machine and on
            // every later call.
            Directory.CreateDirectory(Folder);
            // The whole file is overwritten, so each call replaces whatever an earlier test wrote.
            File.WriteAllText(Path.Combine(Folder, name), json);
        }
    }
}
