using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Ionic.Zip;
using InternetExplorer;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.Win32;
using Minevio.Anywhere;
using Newtonsoft.Json;
using Xunit;

namespace Minevio.Tests
{
    // Records the toolbar clicks that reach it, and takes a window as its background page
    [ComVisible(true)]
    [Guid("8d1f3a52-0c47-4e0b-9a5e-3b6f1c2d7e90")]
    public class ObservedBrowserHelper : BrowserHelper
    {
        public readonly List<int> Clicks = new List<int>();

        protected override void OnToolbarButtonClicked(int buttonId)
        {
            Clicks.Add(buttonId);
            base.OnToolbarButtonClicked(buttonId);
        }

        public void RegisterBackground(mshtml.IHTMLWindow2 window)
        {
            RegisterWindowForMessages(window, "background", true, false);
        }
    }

    /// <summary>
    /// The extension in the IE stand-in's tabs, in this process.
    /// </summary>
    public class ExtensionTests : IDisposable
    {
        private const string Id = "c21f6d90-6844-484d-b0ee-309021dd83eb";
        private const string ResourcePage = "ext-c21f6d906844484d://resource/options.html";
        private const string MachineKey = @"Software\BrowserExtensions\";
        private const string UserKey = @"Software\Microsoft\Internet Explorer\InternetRegistry\BrowserExtensions\";
        private static readonly string Extensions = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/BrowserExtensions/";
        private static readonly string StaticPackage = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "package.zip");
        private readonly StringWriter _output = new StringWriter();
        private readonly List<BrowserHelper> _helpers = new List<BrowserHelper>();
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "minevio-" + Guid.NewGuid().ToString("N"));

        public ExtensionTests()
        {
            Directory.CreateDirectory(_temp);
            SetMachineValue("IsUpdateDisabled", "true");
            SetMachineValue("IsUpdateDisabled", "true", typeof(ObservedBrowserHelper).GUID.ToString());
        }

        public void Dispose()
        {
            foreach (BrowserHelper helper in _helpers)
            {
                ((IObjectWithSite)helper).SetSite(null);
            }
            foreach (string id in new[] { Id, typeof(ObservedBrowserHelper).GUID.ToString() })
            {
                Registry.LocalMachine.DeleteSubKeyTree(MachineKey + id, false);
                Registry.CurrentUser.DeleteSubKeyTree(UserKey + id, false);
                if (Directory.Exists(Extensions + id))
                {
                    Directory.Delete(Extensions + id, true);
                }
            }
            File.Delete(StaticPackage);
            Directory.Delete(_temp, true);
        }

        private static void SetMachineValue(string name, string value, string id = Id)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(MachineKey + id))
            {
                key.SetValue(name, value);
            }
        }

        private static string UserValue(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UserKey + Id))
            {
                return key != null ? (string)key.GetValue(name) : null;
            }
        }

        private static void WriteZip(string path, string name, string content)
        {
            using (var zip = new ZipFile())
            {
                zip.AddEntry(name, content);
                zip.Save(path);
            }
        }

        // IE creates the helper and gives it the tab as its site
        private T Load<T>(Browser tab) where T : BrowserHelper, new()
        {
            var helper = new T();
            _helpers.Add(helper);
            ((IObjectWithSite)helper).SetSite(tab);
            return helper;
        }

        private Browser Tab(string url)
        {
            var tab = new Browser(_output);
            Load<BrowserHelper>(tab);
            tab.Navigate(url);
            return tab;
        }

        // What the framework's script posts with window.postMessage
        private static void Post(Window window, string command, object data, int? callbackId = null, string targetId = null, string sessionId = Id)
        {
            window.PostMessage(JsonConvert.SerializeObject(new { sessionId, command, data, callbackId, targetId }, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }

        // As IE's UI thread, pumping its messages
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        [Fact]
        public void RegistersThroughInstallUtil()
        {
            using (var programs = new Programs())
            {
                programs.Run("/usr/lib/mono/4.5/installutil.exe", "Minevio.Anywhere_net40.dll");
                string bho = programs.RegistryValues("LocalMachine", @"Software\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\{" + Id + "}");
                string button = programs.RegistryValues("LocalMachine", @"Software\Microsoft\Internet Explorer\Extensions\{" + Id + "}");
                Assert.Contains("name=\"NoExplorer\"", bho);
                Assert.Contains("<value name=\"ButtonText\"\ntype=\"string\">Minevio Anywhere</value>", button);
                Assert.Contains(Path.GetDirectoryName(typeof(BrowserHelper).Assembly.Location) + "\\button.ico", button);
            }

            // The uninstall half, as InstallUtil calls it on Windows
            var installer = new ExtInstaller();
            var state = new Hashtable();
            installer.Install(state);
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Internet Explorer\Extensions\{" + Id + "}"));
            installer.Uninstall(state);
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects\{" + Id + "}"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Internet Explorer\Extensions\{" + Id + "}"));
            Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\{" + Id + "}", false);
        }

        [Fact]
        public void LoadsAndExtractsStaticPackage()
        {
            Registry.LocalMachine.DeleteSubKeyTree(MachineKey + Id, false);
            WriteZip(StaticPackage, "options.html", "<html></html>");

            BrowserHelper helper = Load<BrowserHelper>(new Browser(_output));
            Assert.Equal(Extensions + Id, helper.ExtensionPath.Replace('\\', '/'));
            Assert.Equal("<html></html>", File.ReadAllText(Extensions + Id + "/options.html"));
            Assert.Equal("2.3.3", File.ReadAllText(Extensions + Id + "/version.txt"));
            Assert.Equal("ext-c21f6d906844484d://resource/", helper.BaseResourceUrl);

            // A fixed extension path takes no package and no updates
            SetMachineValue("ExtensionPath", _temp + "\\");
            var tab = new Browser(_output);
            helper = Load<BrowserHelper>(tab);
            Assert.Equal(_temp, helper.ExtensionPath);
            Assert.Empty(Directory.GetFiles(_temp));
            tab.Navigate(ResourcePage);
            Post(tab.Page, "getVersionInfo", null, 1);
            Assert.Contains("\"packageVersion\":\"0.0\"", tab.Page.Scripts.Last());
            Assert.Contains("\"isUpdateDisabled\":true", tab.Page.Scripts.Last());
        }

        [Fact]
        public void UpdatesFromUpdateUrl()
        {
            Registry.LocalMachine.DeleteSubKeyTree(MachineKey + Id, false);
            var listener = new HttpListener();
            var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string server = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(server);
            listener.Start();
            string minimumClientVersion = "99.0";
            int manifestRequests = 0;
            string package = Path.Combine(_temp, "package.zip");
            WriteZip(package, "InjectedScript.js", "updated();");
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] body = context.Request.Url.AbsolutePath == "/package.zip" ? File.ReadAllBytes(package) : Encoding.UTF8.GetBytes(
                            "<UpdateManifest><Id>" + Id.ToUpper() + "</Id><MinimumClientVersion>" + minimumClientVersion + "</MinimumClientVersion>"
                            + "<ClientUpdateUrl>" + server + "MinevioAnywhere.msi</ClientUpdateUrl><PackageVersion>2.4.0</PackageVersion>"
                            + "<PackageUrl>" + server + "package.zip</PackageUrl></UpdateManifest>");
                        if (context.Request.Url.AbsolutePath == "/update.xml")
                        {
                            Interlocked.Increment(ref manifestRequests);
                        }
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            try
            {
                SetMachineValue("UpdateUrl", server + "update.xml");

                // Automatic check on navigation: the client is too old for the package
                Browser tab = Tab(ResourcePage);
                WaitFor(() => UserValue("__ClientUpdateUrl") == server + "MinevioAnywhere.msi");
                Assert.False(File.Exists(Extensions + Id + "/InjectedScript.js"));

                // Manual check from the resource page: the newer package is downloaded
                minimumClientVersion = "1.0";
                Post(tab.Page, "checkUpdates", null);
                WaitFor(() => UserValue("__LatestPackageVersion") == "2.4.0");
                Assert.Equal(2, manifestRequests);
                Assert.Equal("updated();", File.ReadAllText(Extensions + Id + "/InjectedScript.js"));
                Assert.Equal("2.4.0", File.ReadAllText(Extensions + Id + "/version.txt"));
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void InjectsIntoPagesOnNavigation()
        {
            SetMachineValue("BlackListedUrls", "blocked.example;ads.example");
            Browser tab = Tab(ResourcePage);
            Assert.Equal(2, tab.Page.Scripts.Count);
            Assert.Contains("var sessionId = \"" + Id + "\"", tab.Page.Scripts[0]);
            Assert.Contains("window.MinevioBackgroundContext = function", tab.Page.Scripts[0]);
            Assert.Equal("new MinevioBackgroundContext();", tab.Page.Scripts[1]);

            // An ordinary page is registered; with no background page nothing is injected yet
            tab.Navigate("http://www.example.com/");
            Post(tab.Page, "getPageInfo", null, 7);
            Assert.StartsWith("minevio.callback(7, {\"url\":\"http://www.example.com/\",\"baseAddress\":\"ext-c21f6d906844484d://content/\"", tab.Page.Scripts.Single());

            tab.Navigate("http://blocked.example/page.html");
            Post(tab.Page, "getPageInfo", null, 8);
            Assert.Empty(tab.Page.Scripts);
        }

        [Fact]
        public void AnswersMessagesFromResourcePage()
        {
            SetMachineValue("_connections", "[{\"serverUrl\":\"http://community.example\"}]");
            Browser tab = Tab(ResourcePage);
            Window page = tab.Page;

            Post(page, "getVersionInfo", null, 1);
            Assert.StartsWith("minevio.callback(1, {\"clientVersion\":\"1.0.0.0\",\"packageVersion\":\"0.0\"", page.Scripts.Last());
            Assert.Contains("\"buttonText\":\"Minevio Anywhere\"", page.Scripts.Last());
            Post(page, "getStorage", "connections", 2);
            Assert.Equal("minevio.callback(2, \"[{\\\"serverUrl\\\":\\\"http://community.example\\\"}]\");", page.Scripts.Last());
            Post(page, "setStorage", new { key = "connections", value = "[]" });
            Post(page, "getStorage", "connections", 3);
            Assert.Equal("minevio.callback(3, \"[]\");", page.Scripts.Last());

            Post(page, "newTab", new { url = "http://www.example.com/", isBackgroundTab = true });
            Assert.Contains("Navigate2 http://www.example.com/ flags=4096 target=_blank", _output.ToString());

            Post(page, "registerFrame", new { id = "frame1", url = "http://frame.example/" });
            Assert.Contains("// Minevio page framework", tab.LoadFrame("http://frame.example/").Scripts.Single());
            Post(page, "registerFrame", new { id = "page", url = "http://other.example/" });
            Assert.Empty(tab.LoadFrame("http://other.example/").Scripts);

            Post(page, "getPageInfo", null, 4);
            Assert.Equal("minevio.callback(4, {\"url\":\"" + ResourcePage + "\",\"baseAddress\":\"ext-c21f6d906844484d://resource/\","
                + "\"extensionBaseAddress\":\"ext-c21f6d906844484d://content/\",\"isTrustedContext\":true,\"promptsEnabled\":false});", page.Scripts.Last());

            _helpers[0].PostMessageToPage("connectionsChanged", new[] { 1 });
            Assert.Equal("minevio.receive({\"command\":\"connectionsChanged\",\"data\":[1],\"sourceId\":null});", page.Scripts.Last());
        }

        [Fact]
        public void KeepsMessageRules()
        {
            Browser tab = Tab("http://www.example.com/");
            Post(tab.Page, "registerFrame", new { id = "frame1", url = "http://ads.example/" });
            Window frame = tab.LoadFrame("http://ads.example/");
            frame.Scripts.Clear();

            // Text that is not the extension's own is ignored
            tab.Page.PostMessage("hello");
            Post(tab.Page, "getPageInfo", null, 1, null, Guid.NewGuid().ToString());
            Assert.Empty(tab.Page.Scripts);

            // The page is trusted: its message reaches the frame
            Post(tab.Page, "hello", "from page", null, "frame1");
            Assert.Equal("minevio.receive({\"command\":\"hello\",\"data\":\"from page\",\"sourceId\":\"page\"});", frame.Scripts.Single());

            // A frame from the web is not
            Post(frame, "hello", "from frame", null, "page");
            Assert.Empty(tab.Page.Scripts);
        }

        [Fact]
        public void ToolbarButtonReachesActiveTab()
        {
            var first = new Browser(_output);
            var second = new Browser(_output);
            var firstHelper = Load<ObservedBrowserHelper>(first);
            var secondHelper = Load<ObservedBrowserHelper>(second);
            var background = new Window("background", _output);
            secondHelper.RegisterBackground(background);
            first.Navigate("ext-8d1f3a520c474e0b://resource/options.html");
            second.Navigate("ext-8d1f3a520c474e0b://resource/options.html");

            Post(second.Page, "setFocusState", true, null, null, typeof(ObservedBrowserHelper).GUID.ToString());
            ((Minevio.IEExtensionFramework.IOleCommandTarget)firstHelper).Exec(IntPtr.Zero, 5, 0, IntPtr.Zero, IntPtr.Zero);
            Assert.Empty(firstHelper.Clicks);
            Assert.Equal(new[] { 5 }, secondHelper.Clicks);
            Assert.Equal("minevio.receive({\"command\":\"buttonClick\",\"data\":5,\"sourceId\":null});", background.Scripts.Single());
        }

        [Fact]
        public void PageUnloadTellsBackground()
        {
            var tab = new Browser(_output);
            var helper = Load<ObservedBrowserHelper>(tab);
            var background = new Window("background", _output);
            helper.RegisterBackground(background);
            tab.Navigate("ext-8d1f3a520c474e0b://resource/options.html");

            tab.Navigate("http://www.example.com/");
            Assert.Equal("minevio.receive({\"command\":\"unload\",\"data\":null,\"sourceId\":null});", background.Scripts.Single());
        }
    }
}
