using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.OLE.Interop;
using Newtonsoft.Json.Linq;

namespace Minevio.IEExtensionFramework
{
    public class MinevioBHO : BaseBHO, IOleCommandTarget
    {
        #region Properties
        private readonly Dictionary<string, RegisterWindowInfo> _registeredWindows = new Dictionary<string, RegisterWindowInfo>();
        private static readonly Dictionary<Guid, ExtensionContext> _extensionContextDictionary = new Dictionary<Guid, ExtensionContext>();

        private Control _dummyControl;
        private readonly string _regData;
        private readonly string _userRegData;
        private readonly Guid _tabId = Guid.NewGuid();
        private bool _isUpdateInProgress;
        private bool _isUpdateDisabled;
        private bool _defferedLoading;
        private bool _backgroundRestartRequired;
        private string[] _blacklistedUrls;
        private ExtensionContext _context;
        private WebBrowser _backgroundBrowser;
        private mshtml.IHTMLWindow2 _backgroundWindow;
        private static event EventHandler<ToolbarButtonEventargs> ToolbarButtonClicked;

        public string ProtocolName { get; private set; }
        public ExtensionAttribute Manifest { get; private set; }
        public Version AssemblyVersion { get; private set; }
        public Version PackageVersion { get; private set; }
        public string BaseUrl { get; private set; }
        public string SecuredBaseUrl { get; private set; }
        public string BaseResourceUrl { get; private set; }
        public string ExtensionPath { get; private set; }
        public string AssemblyPath { get; private set; }
        public Guid ExtensionGuid { get; private set; }
        #endregion

        public MinevioBHO()
        {
            Type type = GetType();

            // Binary path and version 
            AssemblyPath = Path.GetDirectoryName(type.Assembly.Location);
            AssemblyVersion = type.Assembly.GetName().Version;

            // Extension attributes (manifest)
            Manifest = GetExtensionAttributes(type);

            // unique BHO identifier
            ExtensionGuid = type.GUID;
            ProtocolName = "ext-" + ExtensionGuid.ToString("N").ToLower().Substring(0, 16);
            BaseUrl = ProtocolName + "://content/";
            SecuredBaseUrl = ProtocolName + "://securedcontent/";
            BaseResourceUrl = ProtocolName + "://resource/";

            _regData = @"Software\BrowserExtensions\" + GetType().GUID.ToString();
            _userRegData = @"Software\Microsoft\Internet Explorer\InternetRegistry\BrowserExtensions\" + GetType().GUID.ToString();

            // Black list of url's
            string blackListedUrls = LoadMachineValue("BlackListedUrls");
            _blacklistedUrls = !string.IsNullOrEmpty(blackListedUrls) ? blackListedUrls.Split(';') : new string[0];

            // setup the extension storage path, and check if it is a static location
            bool isDefaultPath = InitiateExtensionPath();

            // Load pre-packaged version if exists
            PackageVersion = GetPackageVersion();

            // check if user has updated client
            CheckNewAssemblyInstalled();

            // Extract static zip package
            if (isDefaultPath)
                ExtractStaticPackage();

            // Web browser events
            IncomingMessageEvent += OnIncomingMessageEvent;
            BrowserNavigationStartEvent += OnBrowserNavigationStartEvent;
            DocumentLoadCompleteEvent += OnDocumentLoadCompleteEvent;
        }
        private void ExtractStaticPackage()
        {
            Version packageVersion = new Version(Manifest.GlobalPackageVersion);
            if (packageVersion > PackageVersion || !Directory.Exists(ExtensionPath) || Directory.GetFiles(ExtensionPath).Length == 0)
            {
                // Get from binary location
                string packagePath = AssemblyPath + "\\package.zip";
                if (File.Exists(packagePath))
                {
                    try
                    {
                        var zip = Ionic.Zip.ZipFile.Read(packagePath);
                        ExtractZipPackage(zip, packageVersion);
                        SaveUserValue("__LastVersionCheck", "");
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        private bool TimePassedSinceStorage(string keyname, TimeSpan timePassed)
        {
            string ticksString = LoadUserValue(keyname);
            long ticks = 0;
            Int64.TryParse(ticksString, out ticks);
            return DateTime.Now > new DateTime(ticks).Add(timePassed);
        }
        private void WriteTimeFlag(string keyname)
        {
            SaveUserValue(keyname, DateTime.Now.Ticks.ToString());
        }
        protected string GetUpdateUrl()
        {
            string updateUrl = LoadMachineValue("UpdateUrl");
            if (!string.IsNullOrEmpty(updateUrl))
                return updateUrl;
            if (Manifest != null)
                return Manifest.UpdateUrl;
            return null;
        }
        private Version GetPackageVersion()
        {
            string versionString = LoadContentFile("version.txt");
            if (!string.IsNullOrEmpty(versionString))
                return new Version(versionString);
            return new Version(0, 0);
        }
        private void CheckNewAssemblyInstalled()
        {
            string assemblyVersion = LoadUserValue("__AssemblyVersion");
            if (assemblyVersion != AssemblyVersion.ToString())
            {
                // Clear old assembly meta data
                SaveUserValue("__AssemblyVersion", AssemblyVersion.ToString());
                SaveUserValue("__ClientUpdateUrl", "");
                SaveUserValue("__LastVersionCheck", "");
            }
        }
        private void CheckAutoUpdate()
        {
            if (!_isUpdateDisabled)
            {
                _isUpdateInProgress = !TimePassedSinceStorage("__LastWriteContentStart", new TimeSpan(0, 1, 0));
                if (!_isUpdateInProgress)
                {
                    Version currentPackageVersion = GetPackageVersion();
                    if (currentPackageVersion != PackageVersion)
                    {
                        PackageVersion = currentPackageVersion;
                        RemoveBackgroundBrowser();
                    }

                    string lastChecked = LoadUserValue("__LatestPackageVersion");
                    Version latestPackageVersion = lastChecked != null ? new Version(lastChecked) : new Version(0, 0);
                    if (latestPackageVersion > PackageVersion || TimePassedSinceStorage("__LastVersionCheck", new TimeSpan(24, 0, 0)))
                    {
                        UpdateNow();
                    }
                }
            }
        }
        public void StartManualUpdate()
        {
            if (!_isUpdateDisabled)
            {
                _isUpdateInProgress = !TimePassedSinceStorage("__LastWriteContentStart", new TimeSpan(0, 1, 0));
                if (!_isUpdateInProgress && TimePassedSinceStorage("__LastDownloadStart", new TimeSpan(0, 5, 0)))
                {
                    UpdateNow();
                }
            }
        }
        private void UpdateNow()
        {
            string metaDataUrl = GetUpdateUrl();
            if (!string.IsNullOrEmpty(metaDataUrl))
            {
                WriteTimeFlag("__LastVersionCheck");
                AsyncLoadText(metaDataUrl, xml =>
                    {
                        // The xml file has been sucessfully downloaded and opened
                        var manifest = UpdateManifest.Deserialize(xml);
                        if (manifest.Id.ToLower() == ExtensionGuid.ToString().ToLower())
                        {
                            // Check Client Update
                            Version clientVersion = new Version(manifest.MinimumClientVersion);
                            if (clientVersion > AssemblyVersion)
                            {
                                // Client Update is required
                                SaveUserValue("__ClientUpdateUrl", manifest.ClientUpdateUrl);
                                SaveUserValue("__LastSuccessfulUpdateCheck", DateTime.Now.ToString());
                                SaveUserValue("__LatestPackageVersion", PackageVersion.ToString());
                            }
                            else
                            {
                                SaveUserValue("__ClientUpdateUrl", "");

                                // No client update, do package update?
                                Version newPackageVersion = new Version(manifest.PackageVersion);
                                if (newPackageVersion > PackageVersion || !Directory.Exists(ExtensionPath) || Directory.GetFiles(ExtensionPath).Length == 0)
                                {
                                    // Update package
                                    string packageUrl = manifest.PackageUrl;
                                    if (!string.IsNullOrEmpty(packageUrl))
                                    {
                                        // Update Extension package
                                        DownloadUpdatePackage(packageUrl, newPackageVersion);
                                    }
                                }
                                else
                                {
                                    SaveUserValue("__LastSuccessfulUpdateCheck", DateTime.Now.ToString());
                                    SaveUserValue("__LatestPackageVersion", PackageVersion.ToString());
                                }
                            }
                        }
                    }
                );
            }
        }
        private void DownloadUpdatePackage(string url, Version packageVersion)
        {
            if (!_isUpdateInProgress)
            {
                WriteTimeFlag("__LastDownloadStart");
                AsyncLoadWebFile(url, response =>
                {
                    // The file has been sucessfully downloaded
                    if (response != null && response.StatusCode == HttpStatusCode.OK)
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            if (stream != null)
                            {
                                Stream input = GetMemoryStream(stream);
                                stream.Close();

                                _isUpdateInProgress = !TimePassedSinceStorage("__LastWriteContentStart", new TimeSpan(0, 1, 0));
                                if (!_isUpdateInProgress)
                                {
                                    _backgroundRestartRequired = true;
                                    _isUpdateInProgress = true;
                                    WriteTimeFlag("__LastWriteContentStart");
                                    try
                                    {
                                        var zip = Ionic.Zip.ZipFile.Read(input);
                                        if (ExtractZipPackage(zip, packageVersion))
                                        {
                                            SaveUserValue("__LastDownloadStart", "");
                                            SaveUserValue("__LastSuccessfulUpdateCheck", DateTime.Now.ToString());
                                            SaveUserValue("__LatestPackageVersion", packageVersion.ToString());
                                        }
                                    }
                                    finally
                                    {
                                        _isUpdateInProgress = false;
                                        SaveUserValue("__LastWriteContentStart", "");
                                    }
                                }
                            }
                        }
                    }
                });
            }
        }
        private bool DeleteExtensionFolder()
        {
            // Try 5 times if fail
            for (int i = 0; i < 5; i++)
            {
                if (Directory.Exists(ExtensionPath))
                {
                    try
                    {
                        Directory.Delete(ExtensionPath, true);
                        return true;
                    }
                    catch (IOException)
                    {
                        System.Threading.Thread.Sleep(300);
                    }
                }
                else
                {
                    return true;
                }
            }
            return false;
        }
        private bool ExtractZipPackage(Ionic.Zip.ZipFile zip, Version packageVersion)
        {
            if (DeleteExtensionFolder())
            {
                // extract extension files
                Directory.CreateDirectory(ExtensionPath);
                zip.ExtractAll(ExtensionPath); // overwrite
                File.WriteAllText(ExtensionPath + "\\version.txt", packageVersion.ToString());
                PackageVersion = packageVersion;
                return true;
            }
            return false;
        }
        private bool InitiateExtensionPath()
        {
            // First check for an absolute path
            string absoluteExtensionPath = LoadMachineValue("ExtensionPath");
            if (!string.IsNullOrEmpty(absoluteExtensionPath))
            {
                _isUpdateDisabled = true;
                // strip of "\" if it exists
                if (absoluteExtensionPath.Substring(absoluteExtensionPath.Length - 1) == "\\")
                {
                    absoluteExtensionPath = absoluteExtensionPath.Substring(0, absoluteExtensionPath.Length - 1);
                }
                ExtensionPath = absoluteExtensionPath;
                return false;
            }

            _isUpdateDisabled = LoadMachineValue("IsUpdateDisabled") == "true";
            Guid localLow = new Guid("A520A1A4-1780-4FF6-BD18-167343C5AF16");
            string knownFolderPath = GetKnownFolderPath(localLow);
            if (!string.IsNullOrEmpty(knownFolderPath))
            {
                ExtensionPath = knownFolderPath + "\\BrowserExtensions\\" + ExtensionGuid.ToString();
            }
            else
            {
                string basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                ExtensionPath = basePath + "\\BrowserExtensions\\" + ExtensionGuid.ToString();
            }
            return true;
        }
        private void InitiateExtensionContext()
        {
            if (!_extensionContextDictionary.ContainsKey(ExtensionGuid))
            {
                lock (_extensionContextDictionary)
                {
                    if (!_extensionContextDictionary.ContainsKey(ExtensionGuid))
                    {
                        // Create new context
                        _context = new ExtensionContext();

                        // Register Extension protocol
                        ExtensionContextCreated(_context);

                        _extensionContextDictionary[ExtensionGuid] = _context;
                        return;
                    }
                }
            }

            // Loading existing
            _context = _extensionContextDictionary[ExtensionGuid];
        }
        private void ExtensionContextCreated(ExtensionContext context)
        {
            // Register Extension Protocol
            ExtensionProtocolMetadata metadata = new ExtensionProtocolMetadata
            {
                BaseResourceUrl = BaseResourceUrl,
                BaseUrl = BaseUrl,
                ExtensionPath = ExtensionPath,
                ProtocolName = ProtocolName,
                SecuredBaseUrl = SecuredBaseUrl
            };
            Protocol.ExtensionProtocol protocol = new Protocol.ExtensionProtocol(metadata);
            Protocol.ProtocolSupport.RegisterTemporaryProtocolHandler(ProtocolName, protocol);

            // Initiate UI
            context.ActiveTabId = _tabId;
            context.ActiveTabPending = false;
        }
        private void OnInternalToolbarButtonClicked(object sender, ToolbarButtonEventargs e)
        {
            if (Browser != null && e.ExtensionGuid == ExtensionGuid)
            {
                if (_context.ActiveTabId == _tabId)
                {
                    _context.ActiveTabPending = false;
                    Debug.Print("toolbar clicked detected for active Tab {0}", _tabId);
                    InvokeUiMethod(new Action<int>(OnToolbarButtonClicked), e.ButtonId);
                }
                else
                {
                    Debug.Print("toolbar clicked but Tab is inactive {0}", _tabId);
                }
            }
        }
        protected virtual void OnToolbarButtonClicked(int buttonId)
        {
            if (!_defferedLoading)
            {
                PostMessageToBackground("buttonClick", buttonId);
            }
        }
        protected override void ReleaseNavigationHandlers()
        {
            _registeredWindows.Clear();
            _defferedLoading = false;
            base.ReleaseNavigationHandlers();
        }
        protected override void WindowUnloadHandler(mshtml.IHTMLEventObj pEvtObj, RegisteredWindow registeredWindow)
        {
            if (registeredWindow.Id == "page")
            {
                // let go...
                PostMessageToBackground("unload", null);
            }

            base.WindowUnloadHandler(pEvtObj, registeredWindow);
        }
        protected override void BhoInitiated(Interop.SHDocVw.IWebBrowser2 browser)
        {
            base.BhoInitiated(browser);
            InitiateExtensionContext();

            if (_context.ActiveTabPending)
            {
                _context.ActiveTabId = _tabId;
                _context.ActiveTabPending = false;
            }

            // Initiate browser UI thread
            _dummyControl = new Control();
            _dummyControl.CreateGraphics();

            ToolbarButtonClicked += OnInternalToolbarButtonClicked;
        }
        protected override void ReleaseBho()
        {
            ToolbarButtonClicked -= OnInternalToolbarButtonClicked;

            // Pending new
            _context.ActiveTabPending = true;

            // Release ui thread
            if (_dummyControl != null)
            {
                _dummyControl.Dispose();
                _dummyControl = null;
            }
            RemoveBackgroundBrowser();
            base.ReleaseBho();
        }
        private void OnBrowserNavigationStartEvent(object sender, BrowserNavigationEventArgs e)
        {
            if (!IsPrivateUrl(e.Document.url) && !IsBlackListedDocument(e.Document) && !e.IsInPageRequest)
            {
                CheckAutoUpdate();
                mshtml.IHTMLWindow2 pageWindow = e.Document.parentWindow;
                bool isTrusted = !IsResourceUrl(e.Document.url) && !IsContentUrl(e.Document.url);
                RegisterWindowForMessages(pageWindow, "page", false, isTrusted);

                if (IsResourceUrl(e.Document.url))
                {
                    pageWindow.execScript(GetSignedScript(Resources.BackgroundFramework), "JScript");
                    pageWindow.execScript("new MinevioBackgroundContext();", "JScript");
                }
                else if (!_isUpdateInProgress)
                {
                    if (_backgroundWindow == null || _backgroundRestartRequired)
                    {
                        _defferedLoading = true;
                        InitiateBackgroundBrowser();
                    }
                    else
                    {
                        InjectExtensionIntoPage();
                    }
                }
            }
        }
        private void InjectExtensionIntoPage()
        {
            if (Browser != null && _backgroundWindow != null)
            {
                _defferedLoading = false;
                var pageDoc = (mshtml.IHTMLDocument2)Browser.Document;
                mshtml.IHTMLWindow2 pageWindow = pageDoc.parentWindow;

                if (!IsContentUrl(pageDoc.url)) // content url's are allready loaded
                {
                    pageWindow.execScript(Resources.jquery, "JScript");

                    // inject loaded script SCRIPT tag...
                    string scriptTagContent = LoadContentFile("InjectedScript.js");
                    if (scriptTagContent != null)
                    {
                        pageWindow.execScript(scriptTagContent, "JScript");
                    }
                }


                pageWindow.execScript(GetSignedScript(Resources.PageFramework), "JScript");

                _backgroundWindow.execScript("new MinevioBackgroundContext();", "JScript");
            }
        }
        private void OnDocumentLoadCompleteEvent(object sender, BrowserEventArgs e)
        {
            RegisterWindowInfo info;
            _registeredWindows.TryGetValue(e.Document.url, out info);
            if (info != null)
            {
                _registeredWindows.Remove(e.Document.url);
                mshtml.IHTMLWindow2 childWindow = e.Document.parentWindow;
                RegisterWindowForMessages(childWindow, info.Id, false, false);
                childWindow.execScript(GetSignedScript(Resources.PageFramework), "JScript");
            }
        }
        protected virtual bool IsBlackListedDocument(mshtml.IHTMLDocument2 document)
        {
            foreach (string url in _blacklistedUrls)
            {
                if (document.url.IndexOf(url) != -1)
                {
                    return true;
                }
            }

            return false;
        }
        protected override bool IsTrustedMessage(BrowserMessageRouting messageRouting)
        {
            return IsContentUrl(messageRouting.SourceWindow.document.url); // Document url
        }
        private void OnIncomingMessageEvent(object sender, BrowserMessageEventArgs e)
        {
            if (e.SourceId == "background" || IsResourceUrl(e.SourceWindow.document.url))
            {
                switch (e.CommandName)
                {
                    case "getVersionInfo":
                        {
                            string newClientUrl = LoadUserValue("__ClientUpdateUrl");
                            e.Result = new
                            {
                                clientVersion = AssemblyVersion.ToString(),
                                packageVersion = PackageVersion.ToString(),
                                newClientUrl,
                                newVersionAvailable = !string.IsNullOrEmpty(newClientUrl),
                                isUpdateDisabled = _isUpdateDisabled,
                                lastSuccessfulUpdateCheck = LoadUserValue("__LastSuccessfulUpdateCheck"),
                                buttonText = Manifest != null ? Manifest.ButtonText : ""
                            };
                        }
                        break;
                    case "getStorage":
                        string keyname = (string)e.Data;
                        e.Result = LoadUserValue(keyname) ?? LoadMachineValue("_" + keyname);
                        break;
                    case "setStorage":
                        JToken storage = (JToken)e.Data;
                        string key = (string)storage["key"];
                        string value = (string)storage["value"] ?? String.Empty;
                        SaveUserValue(key, value);
                        break;
                    case "newTab":
                        JToken newTab = (JToken)e.Data;
                        string url = (string)newTab["url"];
                        bool isOpenInBackground = (bool)newTab["isBackgroundTab"];
                        OpenNewTab(url, isOpenInBackground);
                        break;
                    case "checkUpdates":
                        StartManualUpdate();
                        break;
                }
            }

            if (e.CommandName == "registerFrame")
            {
                JToken registerData = (JToken)e.Data;
                RegisterWindowInfo registerWindow = new RegisterWindowInfo
                    {
                        Id = (string)registerData["id"], 
                        Url = (string)registerData["url"]
                    };
                if (registerWindow.Id == "background" || registerWindow.Id == "page")
                {
                    // Kind of fake security: Prevent fake replacements of background and page frames.
                    throw new Exception("For security purposes, the id can not be registered.");
                }
                _registeredWindows[registerWindow.Url] = registerWindow;
            }
            else if (e.CommandName == "getPageInfo")
            {
                e.Result = new
                    {
                        url = Browser.LocationURL,
                        baseAddress = GetBaseAddressForUrl(e.SourceWindow.document.url),
                        extensionBaseAddress = BaseUrl,
                        isTrustedContext = e.SourceId == "page",
                        promptsEnabled = e.SourceId == "page" && !IsContentUrl(e.SourceWindow.document.url)
                    };
            }
            else if (e.CommandName == "setFocusState" && e.SourceId == "page")
            {
                bool isfocused = (bool)e.Data;
                if (isfocused)
                {
                    Debug.Print("Tab set active {0}", _tabId);
                    _context.ActiveTabId = _tabId;
                    _context.ActiveTabPending = false;
                }
                else if (_context.ActiveTabId == _tabId)
                {
                    Debug.Print("Tab set inactive {0}", _tabId);
                    _context.ActiveTabPending = true;
                }
            }
        }
        private string GetBaseAddressForUrl(string url)
        {
            if (IsResourceUrl(url))
            {
                return BaseResourceUrl;
            }
            if (url.StartsWith("https:") || url.StartsWith(SecuredBaseUrl))
            {
                return SecuredBaseUrl;
            }
            return BaseUrl;
        }
        private delegate void NewTabDelegate(string url, bool isOpenInBackground);
        public void OpenNewTab(string url, bool openTabInBackground)
        {
            if (Browser == null)
            {
                throw new Exception("The browser object has not been initiated yet.");
            }
            object navigateUrl = url;
            object navigateFlags = openTabInBackground ? 4096 : 2048;
            object targetFrameName = "_blank";
            object postData = null;
            object headers = null;
            Browser.Navigate2(ref navigateUrl, ref navigateFlags, ref targetFrameName, ref postData, ref headers);
        }
        public void PostMessageToPage(string commandName, object data)
        {
            PostMessage("page", commandName, data);
        }
        public void PostMessageToBackground(string commandName, object data)
        {
            PostMessage("background", commandName, data);
        }
        protected delegate void AsyncBrowserRunDelegate(WorkerMethodDelegate workerMethod);
        protected delegate bool WorkerMethodDelegate();

        public bool IsContentUrl(string url)
        {
            return !string.IsNullOrEmpty(ProtocolName) && !string.IsNullOrEmpty(url) && url.StartsWith(ProtocolName);
        }
        public bool IsResourceUrl(string url)
        {
            return !string.IsNullOrEmpty(BaseResourceUrl) && !string.IsNullOrEmpty(url) && url.StartsWith(BaseResourceUrl);
        }
        public bool IsPrivateUrl(string url)
        {
            return !IsContentUrl(url) && url.StartsWith("ext-"); // any extension protocol is considered private?
        }
        private void InitiateBackgroundBrowser()
        {
            RemoveBackgroundBrowser();
            if (File.Exists(ExtensionPath + "\\BackgroundPage.html"))
            {
                _backgroundRestartRequired = false;

                _backgroundBrowser = new WebBrowser();
                _backgroundBrowser.DocumentCompleted += _backgroundBrowser_DocumentCompleted;
                if (!InternetSecurityManager.InternetSecurityHelper.UpdateBrowserInterfaces(_backgroundBrowser))
                {
                    throw new Exception("could not update background browser interfaces of IInternetSecurityManager");
                }

                _backgroundBrowser.Url = new Uri(BaseUrl + "BackgroundPage.html");
            }
        }
        private void _backgroundBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (e.Url.ToString() == BaseUrl + "BackgroundPage.html")
            {
                _backgroundWindow = (mshtml.IHTMLWindow2)_backgroundBrowser.Document.Window.DomWindow;
                ReleaseStaticMessageWindows();
                RegisterWindowForMessages(_backgroundWindow, "background", true, false);
                _backgroundWindow.execScript(GetSignedScript(Resources.BackgroundFramework), "JScript");
                if (_defferedLoading)
                {
                    InjectExtensionIntoPage();
                }
            }
        }
        private void RemoveBackgroundBrowser()
        {
            ReleaseStaticMessageWindows();
            _backgroundWindow = null;
            if (_backgroundBrowser != null)
            {
                _backgroundBrowser.DocumentCompleted -= _backgroundBrowser_DocumentCompleted;
                _backgroundBrowser.Dispose();
                _backgroundBrowser = null;
            }
        }
        protected virtual void SaveUserValue(string key, string value)
        {
            var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_userRegData, true);
            if (regKey == null)
            {
                regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_userRegData);
            }
            regKey.SetValue(key, value);
            regKey.Close();
        }
        protected virtual string LoadUserValue(string key)
        {
            var regkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_userRegData, false);
            if (regkey != null)
            {
                string value = (string)regkey.GetValue(key);
                regkey.Close();
                return value;
            }
            return null;
        }
        protected virtual string LoadMachineValue(string key)
        {
            try
            {
                var regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(_regData, false);
                if (regkey != null)
                {
                    string value = (string)regkey.GetValue(key);
                    regkey.Close();
                    return value;
                }
            }
            catch (Exception)
            {
                //  attempt to open the key probably without sufficient rights
            }
            return null;
        }
        #region IOleCommandTarget Members

        int IOleCommandTarget.QueryStatus(IntPtr pguidCmdGroup, uint cCmds, ref OLECMD prgCmds, IntPtr pCmdText)
        {
            prgCmds.cmdf = (uint)OLECMDF.OLECMDF_ENABLED;
            return 0;
        }

        int IOleCommandTarget.Exec(IntPtr pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            if (ToolbarButtonClicked != null)
            {
                ToolbarButtonClicked(this, new ToolbarButtonEventargs { ExtensionGuid = ExtensionGuid, ButtonId = (int)nCmdID });
            }
            return 0;
        }

        #endregion

        #region Registration Support

        public static string RegBHO = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects";
        public static string RegCmd = @"Software\Microsoft\Internet Explorer\Extensions";
        public static Guid AppContainerCompatibleCategory = new Guid( "59fb2056-d625-48d0-a944-1a85b5ab2640");
        [System.Runtime.InteropServices.ComRegisterFunction]
        public static void RegisterBHO(Type type)
        {
            UnregisterBHO(type);
            string guid = type.GUID.ToString("B");

            Microsoft.Win32.Registry.ClassesRoot.CreateSubKey("CLSID\\" + guid + "\\Implemented Categories\\" + AppContainerCompatibleCategory.ToString("B"));

            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegBHO, true);
            if (key == null)
            {
                key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegBHO);
            }
            Microsoft.Win32.RegistryKey bhoKey = key.OpenSubKey(guid);
            if (bhoKey == null)
            {
                bhoKey = key.CreateSubKey(guid);
            }
            bhoKey.SetValue("Alright", 1);
            bhoKey.SetValue("NoExplorer", 1);
            key.Close();
            bhoKey.Close();

            // Add toolbar button
            ExtensionAttribute ext = GetExtensionAttributes(type);
            if (ext != null)
            {
                string binaryPath = Path.GetDirectoryName(type.Assembly.Location);
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegCmd, true);
                if (key == null)
                {
                    key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegCmd);
                }
                bhoKey = key.OpenSubKey(guid);
                if (bhoKey == null)
                {
                    bhoKey = key.CreateSubKey(guid);
                }
                bhoKey.SetValue("ButtonText", ext.ButtonText);
                bhoKey.SetValue("CLSID", "{1FBA04EE-3024-11d2-8F1F-0000F87ABD16}");
                bhoKey.SetValue("ClsidExtension", guid);
                bhoKey.SetValue("Icon", binaryPath + "\\button.ico");
                bhoKey.SetValue("HotIcon", binaryPath + "\\button.ico");
                bhoKey.SetValue("Default Visible", "Yes");
                bhoKey.SetValue("MenuText", ext.MenuText);
                bhoKey.SetValue("ToolTip", ext.ButtonTooltip);
                key.Close();
                bhoKey.Close();
            }
        }

        [System.Runtime.InteropServices.ComUnregisterFunction]
        public static void UnregisterBHO(Type type)
        {
            string guid = type.GUID.ToString("B");

            Microsoft.Win32.Registry.ClassesRoot.DeleteSubKey("CLSID\\" + guid + "\\Implemented Categories\\" + AppContainerCompatibleCategory.ToString("B"), false);

            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegBHO, true);
            if (key != null)
            {
                key.DeleteSubKey(guid, false);
            }
            // Remove toolbar button
            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegCmd, true);
            if (key != null)
            {
                key.DeleteSubKey(guid, false);
            }
        }
        private static ExtensionAttribute GetExtensionAttributes(Type type)
        {
            ExtensionAttribute[] attributes = (ExtensionAttribute[])type.GetCustomAttributes(typeof(ExtensionAttribute), true);
            if (attributes.Length == 1)
            {
                return attributes[0];
            }
            return null;
        }
        protected string LoadContentFile(string relativePath)
        {
            string absolutePath = ExtensionPath + "\\" + relativePath.Replace("/", "\\");
            if (File.Exists(absolutePath))
            {
                return File.ReadAllText(absolutePath);
            }
            return null;
        }

        #endregion

        private string GetSignedScript(string script)
        {
            return script.Replace("***SESSION_ID***", ExtensionGuid.ToString());
        }
        protected static void AsyncLoadText(string url, Action<string> completeResponseCallback)
        {
            AsyncLoadWebFile(url, response =>
            {
                // The xml file has been sucessfully downloaded and opened
                if (response != null && response.StatusCode == HttpStatusCode.OK)
                {
                    Stream responseStream = response.GetResponseStream();
                    if (responseStream != null)
                    {
                        var reader = new StreamReader(responseStream);
                        string xml = reader.ReadToEnd();
                        reader.Close();
                        completeResponseCallback(xml);
                    }
                }
            });
        }
        protected void InvokeUiMethod(Delegate method, params object[] args)
        {
            if (_dummyControl == null)
            {
                throw new Exception("The UI thread has not been initialized yet.");
            }

            if (_dummyControl.InvokeRequired)
            {
                _dummyControl.Invoke(method, args);
            }
            else
            {
                method.DynamicInvoke(args);
            }
        }
        protected void AsyncBrowserRun(AsyncBrowserRunDelegate workerMethod)
        {
            ThreadStart threadStart = delegate
            {
                Guid pageGuid = PageGuid;
                WorkerMethodDelegate isPageValid = () => pageGuid == PageGuid && Browser != null;
                try
                {
                    Debug.Print("Entering AsyncBrowserRun");
                    workerMethod(isPageValid);
                    if (pageGuid == PageGuid && Browser != null)
                    {
                        Debug.Print("AsyncBrowserRun completed successfully");
                    }
                    else
                    {
                        Debug.Print("AsyncBrowserRun interrupted, PageGuid has changed while running");
                    }
                }
                catch (Exception exception)
                {
                    Debug.Print("Exception occoured while in AsyncBrowserRun: " + exception.Message);
                }
            };

            Thread t = new Thread(threadStart);
            t.Name = "AsyncWebBrowserMethod";
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }
        protected static void AsyncLoadWebFile(string url, Action<HttpWebResponse> responseCallback)
        {
            var request = WebRequest.Create(url);
            request.BeginGetResponse(delegate(IAsyncResult c)
                {
                    try
                    {
                        var response = request.EndGetResponse(c) as HttpWebResponse;
                        responseCallback(response);
                    }
                    catch (WebException)
                    {
                        responseCallback(null);
                    }
                    catch (Exception)
                    {
                        // nothing may escape to the thread pool, it would end the browser
                    }

                }, null);

        }
        protected static Stream GetMemoryStream(Stream source)
        {
            MemoryStream stream = new MemoryStream();
            CopyStream(source, stream);
            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }
        private static void CopyStream(Stream input, Stream output)
        {
            var buffer = new byte[32768];
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }
        }
        [DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr pszPath);
        private static string GetKnownFolderPath(Guid knownFolderId)
        {
            IntPtr outPath = IntPtr.Zero;
            try
            {
                int hr = SHGetKnownFolderPath(knownFolderId, 0, IntPtr.Zero, out outPath);
                if (hr >= 0)
                    return Marshal.PtrToStringAuto(outPath);
                throw Marshal.GetExceptionForHR(hr);
            }
            catch (Exception)
            {
            }
            finally
            {
                // https://msdn.microsoft.com/en-us/library/windows/desktop/bb762188%28v=vs.85%29.aspx
                // uses CoTaskMemFree to free the memory. Failure to call CoTaskMemFree will result in a memory leak.
                if (outPath != IntPtr.Zero) Marshal.FreeCoTaskMem(outPath);
            }

            return null;
        }
    }
}
