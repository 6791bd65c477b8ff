/*
 * Covers four things: the start-up clean-up that deletes cached copies and Recent links of files
 * kept in a product folder under the user profile, the installed-version lookup in the Uninstall
 * registry entries, Debouncer.Throttle, and Global.FindInternetMessageId. Folders and registry
 * values are pointed at temporary places through RegValues. When disposed, RegValues puts the old
 * values back, or removes the keys it had to create.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using OutlookAddIn1.Misc;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookAddIn1.Tests
{
    /// <summary>The start-up cache clean-up and the add-in's public helpers.</summary>
    public class CleanupAndUtilityTests
    {
        /// <summary>
        /// The entries are written under the 32-bit Uninstall view, where the lookup is expected to
        /// find them.
        /// </summary>
        private const string Uninstall = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        [Fact]
        public void StartupDeletesCachedCopiesAndRecentLinksOfGalteRexFiles()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // A random suffix keeps runs apart. The folder holds Report.docx, whose copies and
            // links should go, and desktop.ini, whose numbered copy must stay.
            string folder = Path.Combine(home, "GalteRex-" + Guid.NewGuid().ToString("N"));
            string cache = Path.Combine(Path.GetTempPath(), "cache-" + Guid.NewGuid().ToString("N"));
            string recent = Path.Combine(Path.GetTempPath(), "recent-" + Guid.NewGuid().ToString("N"));
            // "Report (2).docx" is a numbered cached copy of Report.docx, and its link ends in
            // .lnk. The kept files match no file in the folder, or only desktop.ini.
            var gone = new[] { Path.Combine(cache, "Report (2).docx"), Path.Combine(recent, "Report.docx.lnk") };
            var kept = new[] { Path.Combine(cache, "Other.docx"), Path.Combine(cache, "desktop (2).ini"), Path.Combine(recent, "Other.docx.lnk") };
            // A cached copy that can't be deleted, as an open file can't be on Windows.
            string locked = Path.Combine(cache, "Report (1).docx");
            // chattr +i marks the file immutable, so deleting it fails; -i lifts that again.
            void Chattr(string flag) { using (var p = Process.Start("chattr", $"{flag} \"{locked}\"")) p.WaitForExit(); }
            try
            {
                foreach (var file in gone.Concat(kept).Concat(new[] { locked, Path.Combine(folder, "Report.docx"), Path.Combine(folder, "desktop.ini") }))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, "x");
                }
                // The flag is set only after all files are written, since an immutable file can't
                // be written either.
                Chattr("+i");
                // The nested usings dispose the harness before the registry values are put back.
                using (new RegValues(Registry.CurrentUser, @"Software\Microsoft\Office\16.0\Outlook\Security", ("OutlookSecureTempFolder", cache)))
                using (new RegValues(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", ("Recent", recent)))
                using (new Harness())
                {
                    // Both files must go even though the locked copy stays, which shows one failed
                    // deletion doesn't stop the rest. The pause then gives any late deletion time
                    // to hit a kept file.
                    Harness.Eventually(() => !gone.Any(File.Exists), "the cached copy and the link of Report.docx deleted");
                    Thread.Sleep(500);
                    Assert.All(kept, file => Assert.True(File.Exists(file), file + " was deleted"));
                }
            }
            finally
            {
                // The flag is lifted first, or Directory.Delete would fail on the locked copy.
                Chattr("-i");
                foreach (var dir in new[] { folder, cache, recent })
                    if (Directory.Exists(dir))
                        Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void InstallVersionComesFromTheProductsUninstallEntry()
        {
            string ours = Uninstall + "\\" + Guid.NewGuid().ToString("B");
            // Another product's entry sits beside ours, so the version must come from the entry
            // whose DisplayName matches, not from any entry.
            using (new RegValues(Registry.LocalMachine, Uninstall + "\\" + Guid.NewGuid().ToString("B"),
                ("DisplayName", "SomeOtherProduct"), ("DisplayVersion", "9.9.9"), ("InstallLocation", "/opt/other")))
            using (new RegValues(Registry.LocalMachine, ours,
                ("DisplayName", "GalteRexNewOutlookAddin"), ("DisplayVersion", "3.2.1"), ("InstallLocation", "/opt/galterex")))
            {
                Assert.Equal("3.2.1", RegFindInstaller.GetInstallVersion(out string path));
                Assert.Equal("/opt/galterex", path);

                // With our entry gone, the lookup falls back to a fixed text and an empty path.
                Registry.LocalMachine.DeleteSubKeyTree(ours);
                Assert.Equal("VersionNotFoundInRegistry", RegFindInstaller.GetInstallVersion(out path));
                Assert.Equal("", path);
            }
        }

        [Fact]
        public void ThrottleRunsOnlyTheLastCallOfABurst()
        {
            var debouncer = new Debouncer();
            var ran = new ConcurrentQueue<object>();
            // Five calls fall inside one 300 ms window, so only the last argument, 5, may run. The
            // pause after the first run shows that no earlier call follows late.
            for (int i = 1; i <= 5; i++)
                debouncer.Throttle(300, p => ran.Enqueue(p), i);
            Harness.Eventually(() => !ran.IsEmpty, "the throttled action");
            Thread.Sleep(500);
            Assert.Equal(new object[] { 5 }, ran.ToArray());
        }

        [Fact]
        public void InternetMessageIdIsReadFromTheItem()
        {
            var session = new Outlook.Application().Session;
            // This session has no add-in loaded. A delivered item yields an id of the form
            // <local@domain>, the same on each read, while null and a never-delivered item both
            // give an empty string.
            var item = session.Deliver(session.AddAccount(Harness.PlainAddress, 993), "sender@example.org", "Hello");
            string id = Global.FindInternetMessageId(item);
            Assert.Matches("^<[^<>@]+@[^<>@]+>$", id);
            Assert.Equal(id, Global.FindInternetMessageId(item));
            Assert.Equal("", Global.FindInternetMessageId(null));
            Assert.Equal("", Global.FindInternetMessageId((Outlook.MailItem)new Outlook.Application().CreateItem(Outlook.OlItemType.olMailItem)));
        }

        /// <summary>
        /// Sets values under a registry key; on Dispose puts the old values back, or removes the
        /// keys it had to create.
        /// </summary>
        private sealed class RegValues : IDisposable
        {
            private readonly RegistryKey _root;
            /// <summary>
            /// _created is the shortest prefix of the path that did not exist, or null when the
            /// whole path was already there.
            /// </summary>
            private readonly string _path, _created;
            private readonly (string name, object old)[] _old;

            public RegValues(RegistryKey root, string path, params (string name, object value)[] values)
            {
                _root = root;
                _path = path;
                var parts = path.Split('\\');
                // The loop walks prefixes from the shortest. For A\B\C with A\B present and C
                // missing, i reaches 3 and _created becomes A\B\C.
                for (int i = 1; i <= parts.Length && _created == null; i++)
                    using (var key = root.OpenSubKey(string.Join("\\", parts, 0, i)))
                        if (key == null)
                            _created = string.Join("\\", parts, 0, i);
                using (var key = root.CreateSubKey(path))
                {
                    // Old values are read before any are overwritten; a missing value reads as
                    // null.
                    _old = values.Select(v => (v.name, key.GetValue(v.name))).ToArray();
                    foreach (var (name, value) in values)
                        key.SetValue(name, value);
                }
            }

            public void Dispose()
            {
                // When keys were created, deleting the created tree removes every value set here.
                // Passing false stops it from throwing when the key is already gone, as after the
                // install-version test deletes its own entry.
                if (_created != null)
                {
                    _root.DeleteSubKeyTree(_created, false);
                    return;
                }
                // Otherwise, values that were absent before are deleted and the rest are written
                // back.
                using (var key = _root.OpenSubKey(_path, true))
                    foreach (var (name, old) in _old)
                        if (old == null)
                            key.DeleteValue(name, false);
                        else
                            key.SetValue(name, old);
            }
        }
    }
}
