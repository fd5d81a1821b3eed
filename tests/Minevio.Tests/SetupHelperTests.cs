using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using SetupHelper;
using Xunit;

namespace Minevio.Tests
{
    public class SetupHelperTests : Programs
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private string Profiles { get { return Path.Combine(Home, ".config", "Mozilla", "Firefox", "Profiles"); } }

        private string Prefs(string profile)
        {
            return File.ReadAllText(Path.Combine(Profiles, profile, "prefs.js"));
        }

        private void CreateFirefox()
        {
            foreach (string profile in new[] { "a.default", "b.work" })
            {
                Directory.CreateDirectory(Path.Combine(Profiles, profile));
                File.WriteAllText(Path.Combine(Profiles, profile, "prefs.js"), "user_pref(\"browser.startup.page\", 1);\n");
            }
            File.WriteAllText(Path.Combine(Target, "Packages", "MinevioAnywhere_Firefox.xpi"), "xpi");
        }

        // The extension and its dependencies as the setup lays them out
        private void LayOutExtension()
        {
            Directory.CreateDirectory(Path.Combine(Target, "IE"));
            foreach (string file in Directory.GetFiles(System.AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(Target, "IE", Path.GetFileName(file)));
            }
        }

        private Process StartFirefox()
        {
            string firefox = Path.Combine(Root, "firefox");
            File.Copy("/bin/sleep", firefox);
            return Process.Start(firefox, "60");
        }

        private string Setup(string arguments, int exitCode = 0)
        {
            return Run("SetupHelper.exe", "targetdir=\"" + Target + "\" " + arguments, "", exitCode);
        }

        [Fact]
        public void InstallsForFirefoxIntoEveryProfile()
        {
            File.WriteAllText(Path.Combine(Target, "Packages", "MinevioAnywhere_Firefox.xpi"), "xpi");
            Setup("serverUrl=http://community.example ie=0 firefox=1 remove=0");
            Assert.False(Directory.Exists(Path.Combine(Home, ".config", "Mozilla")));

            CreateFirefox();
            Setup("serverUrl=http://community.example ie=0 firefox=1 remove=0");
            foreach (string profile in new[] { "a.default", "b.work" })
            {
                Assert.Equal("xpi", File.ReadAllText(Path.Combine(Profiles, profile, "extensions", "jiveanywhere@garbelor.com.xpi")));
                Assert.EndsWith("user_pref(\"extensions.jiveanywhere.lockDefaultConnection\", \"true\");\n"
                    + "user_pref(\"extensions.jiveanywhere.connections\", \"[{\\\"serverUrl\\\":\\\"http://community.example\\\",\\\"instanceName\\\":\\\"Community\\\",\\\"colorIndex\\\":0}]\");\n", Prefs(profile));
            }

            // A backslash in a value survives the JSON's and the prefs' escaping (Mono splits the arguments as a shell does)
            File.Delete(Path.Combine(Profiles, "a.default", "extensions", "jiveanywhere@garbelor.com.xpi"));
            Setup(@"serverUrl=http://community.example\\jive ie=0 firefox=1 remove=0");
            Assert.Contains(@"http://community.example\\\\jive", Prefs("a.default"));
        }

        [Fact]
        public void KeepsServerUrlAndRunEntry()
        {
            CreateFirefox();
            Setup("serverUrl=http://community.example ie=0 firefox=1 remove=0 userMode=1");
            Assert.Equal("", RegistryValues("LocalMachine", RunKey));

            // An empty server url takes the saved one
            File.Delete(Path.Combine(Profiles, "a.default", "extensions", "jiveanywhere@garbelor.com.xpi"));
            Setup("serverUrl= ie=0 firefox=1 remove=0");
            Assert.Equal("http://community.example", File.ReadAllText(Path.Combine(Home, ".config", "JiveAnywhereSettings.txt")));
            Assert.Contains("http://community.example", Prefs("a.default").Substring(Prefs("a.default").LastIndexOf("connections")));
            Assert.Contains("MinevioAnywhereExtensionRegistrationHelper", RegistryValues("LocalMachine", RunKey));
            Assert.Contains("serverUrl=&quot;http://community.example&quot; remove=&quot;0&quot; ie=&quot;0&quot; firefox=&quot;1&quot; uiLevel=&quot;2&quot; userMode=&quot;1&quot;", RegistryValues("LocalMachine", RunKey));
        }

        [Fact]
        public void UninstallsWhatInstallWrote()
        {
            CreateFirefox();
            LayOutExtension();
            Setup("serverUrl=http://community.example ie=0 firefox=1 remove=0");
            Setup("serverUrl= ie=0 firefox=0 remove=1");
            Assert.False(File.Exists(Path.Combine(Profiles, "a.default", "extensions", "jiveanywhere@garbelor.com.xpi")));
            Assert.False(File.Exists(Path.Combine(Home, ".config", "JiveAnywhereSettings.txt")));
            Assert.DoesNotContain("MinevioAnywhereExtensionRegistrationHelper", RegistryValues("LocalMachine", RunKey));
        }

        [Fact]
        public void StopsWhileBrowsersRunOrWithoutTargetDir()
        {
            Assert.Contains("Usage: setuphelper.exe", Run("SetupHelper.exe", "ie=0 firefox=1 remove=0", "", 1));

            CreateFirefox();
            using (Process running = StartFirefox())
            {
                try
                {
                    Assert.Contains("InstallException: Setup cannot continue while the browsers are running.", Setup("serverUrl=http://community.example ie=0 firefox=1 remove=0 uiLevel=2", 1));
                    Assert.False(Directory.Exists(Path.Combine(Profiles, "a.default", "extensions")));
                }
                finally
                {
                    running.Kill();
                }
            }
        }

        [Fact]
        public void DialogWaitsUntilBrowsersAreClosed()
        {
            var dialog = new CloseRunningPrograms(false, false, true, false, false);
            Assert.False(dialog.IsDialogRequired());
            using (Process running = StartFirefox())
            {
                Assert.True(dialog.IsDialogRequired());
                var results = new List<DialogResult>();
                dialog.Shown += delegate
                {
                    dialog.AcceptButton.PerformClick(); // Retry while Firefox runs
                    results.Add(dialog.DialogResult);
                    running.Kill();
                    running.WaitForExit();
                    dialog.AcceptButton.PerformClick();
                };
                Assert.Equal(DialogResult.OK, dialog.ShowDialog());
                Assert.Equal(DialogResult.None, Assert.Single(results));
            }
        }

        [Fact]
        public void InstallsForInternetExplorerThroughRegAsm()
        {
            LayOutExtension();
            const string storage = "{\"sessionId\":\"c21f6d90-6844-484d-b0ee-309021dd83eb\",\"command\":\"getStorage\",\"data\":\"connections\",\"callbackId\":1}";
            string page = "navigate ext-c21f6d906844484d://resource/options.html\npost page " + storage + "\n";

            Assert.Contains("Loaded 0 browser helper object(s)", Run("InternetExplorer.exe", "")); // IE records its version
            Setup("serverUrl=http://community.example ie=1 firefox=0 remove=0");
            Assert.Contains("toolTip".ToLowerInvariant(), RegistryValues("LocalMachine", @"Software\Microsoft\Internet Explorer\Extensions\{c21f6d90-6844-484d-b0ee-309021dd83eb}").ToLowerInvariant());
            string browsing = Run("InternetExplorer.exe", "", page);
            Assert.Contains("Loaded 1 browser helper object(s)", browsing);
            Assert.Contains("[page] minevio.callback(1, \"[{\\\"serverUrl\\\":\\\"http://community.example\\\"", browsing);

            Setup("serverUrl= ie=0 firefox=0 remove=1");
            Assert.Contains("Loaded 0 browser helper object(s)", Run("InternetExplorer.exe", "", page));
            Assert.False(Directory.Exists(RegistryKey("ClassesRoot", @"CLSID\{c21f6d90-6844-484d-b0ee-309021dd83eb}\InprocServer32")));
        }
    }
}
