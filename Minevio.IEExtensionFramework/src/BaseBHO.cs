using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.OLE.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Minevio.IEExtensionFramework
{
    /// <summary>
    /// The Browser Helper Object: IE's site, its navigation events and the messaging between its windows.
    /// </summary>
    public class BaseBHO : IObjectWithSite
    {
        #region Properties
        private const int E_FAIL = unchecked((int)0x80004005);
        private readonly Dictionary<string, RegisteredWindow> _messageWindows = new Dictionary<string, RegisteredWindow>();
        private Interop.SHDocVw.DWebBrowserEvents2_Event _browserEvents;

        protected Interop.SHDocVw.IWebBrowser2 Browser { get; private set; }
        protected Guid PageGuid { get; private set; }

        public event EventHandler<BrowserMessageEventArgs> IncomingMessageEvent;
        public event EventHandler<BrowserNavigationEventArgs> BrowserNavigationStartEvent;
        public event EventHandler<BrowserEventArgs> DocumentLoadCompleteEvent;
        #endregion

        #region IObjectWithSite Members

        void IObjectWithSite.SetSite(object pUnkSite)
        {
            if (pUnkSite == null)
            {
                ReleaseBho();
                return;
            }

            Browser = (Interop.SHDocVw.IWebBrowser2)pUnkSite;
            _browserEvents = (Interop.SHDocVw.DWebBrowserEvents2_Event)pUnkSite;
            _browserEvents.NavigateComplete2 += OnNavigateComplete2;
            _browserEvents.DocumentComplete += OnDocumentComplete;
            PageGuid = Guid.NewGuid();
            BhoInitiated(Browser);
        }

        void IObjectWithSite.GetSite(ref Guid riid, out IntPtr ppvSite)
        {
            ppvSite = IntPtr.Zero;
            if (Browser == null)
            {
                Marshal.ThrowExceptionForHR(E_FAIL);
            }
            IntPtr site = Marshal.GetIUnknownForObject(Browser);
            try
            {
                Marshal.ThrowExceptionForHR(Marshal.QueryInterface(site, ref riid, out ppvSite));
            }
            finally
            {
                Marshal.Release(site);
            }
        }

        #endregion

        #region Browser events
        protected virtual void BhoInitiated(Interop.SHDocVw.IWebBrowser2 browser)
        {
        }
        protected virtual void ReleaseBho()
        {
            if (_browserEvents != null)
            {
                _browserEvents.NavigateComplete2 -= OnNavigateComplete2;
                _browserEvents.DocumentComplete -= OnDocumentComplete;
                _browserEvents = null;
            }
            ReleaseNavigationHandlers();
            ReleaseStaticMessageWindows();
            Browser = null;
        }
        protected virtual void ReleaseNavigationHandlers()
        {
            ReleaseMessageWindows(false);
        }
        private void OnNavigateComplete2(object pDisp, ref object url)
        {
            if (ReferenceEquals(pDisp, Browser))
            {
                // A new page in the tab
                PageGuid = Guid.NewGuid();
                ReleaseNavigationHandlers();
            }
        }
        private void OnDocumentComplete(object pDisp, ref object url)
        {
            var document = ((Interop.SHDocVw.IWebBrowser2)pDisp).Document as mshtml.IHTMLDocument2;
            if (document == null)
            {
                return;
            }
            if (BrowserNavigationStartEvent != null)
            {
                BrowserNavigationStartEvent(this, new BrowserNavigationEventArgs { Document = document, IsInPageRequest = !ReferenceEquals(pDisp, Browser) });
            }
            if (DocumentLoadCompleteEvent != null)
            {
                DocumentLoadCompleteEvent(this, new BrowserEventArgs { Document = document });
            }
        }
        #endregion

        #region Messaging
        protected void RegisterWindowForMessages(mshtml.IHTMLWindow2 window, string id, bool isStatic, bool isTrusted)
        {
            RegisteredWindow previous;
            if (_messageWindows.TryGetValue(id, out previous))
            {
                ReleaseMessageWindow(previous);
            }

            var registeredWindow = new RegisteredWindow { Id = id, Window = window, IsStatic = isStatic, IsTrusted = isTrusted };
            registeredWindow.MessageHandler = new HtmlEventHandler(e => WindowMessageHandler(e, registeredWindow));
            registeredWindow.UnloadHandler = new HtmlEventHandler(e => WindowUnloadHandler(e, registeredWindow));
            var events = (mshtml.IHTMLWindow3)window;
            events.attachEvent("onmessage", registeredWindow.MessageHandler);
            events.attachEvent("onunload", registeredWindow.UnloadHandler);
            _messageWindows[id] = registeredWindow;
        }
        protected void ReleaseStaticMessageWindows()
        {
            ReleaseMessageWindows(true);
        }
        private void ReleaseMessageWindows(bool isStatic)
        {
            foreach (RegisteredWindow registeredWindow in _messageWindows.Values.Where(w => w.IsStatic == isStatic).ToList())
            {
                ReleaseMessageWindow(registeredWindow);
            }
        }
        private void ReleaseMessageWindow(RegisteredWindow registeredWindow)
        {
            var events = (mshtml.IHTMLWindow3)registeredWindow.Window;
            events.detachEvent("onmessage", registeredWindow.MessageHandler);
            events.detachEvent("onunload", registeredWindow.UnloadHandler);
            _messageWindows.Remove(registeredWindow.Id);
        }
        protected virtual void WindowUnloadHandler(mshtml.IHTMLEventObj pEvtObj, RegisteredWindow registeredWindow)
        {
            ReleaseMessageWindow(registeredWindow);
        }
        protected virtual bool IsTrustedMessage(BrowserMessageRouting messageRouting)
        {
            return false;
        }
        private void WindowMessageHandler(mshtml.IHTMLEventObj pEvtObj, RegisteredWindow source)
        {
            try
            {
                JObject message = JObject.Parse(((mshtml.IHTMLEventObj5)pEvtObj).data);
                if ((string)message["sessionId"] != GetType().GUID.ToString())
                {
                    return; // Not a message of this extension
                }

                string commandName = (string)message["command"];
                string targetId = (string)message["targetId"];
                if (string.IsNullOrEmpty(targetId))
                {
                    var args = new BrowserMessageEventArgs { SourceId = source.Id, SourceWindow = source.Window, CommandName = commandName, Data = message["data"] };
                    if (IncomingMessageEvent != null)
                    {
                        IncomingMessageEvent(this, args);
                    }
                    if (message["callbackId"] != null)
                    {
                        source.Window.execScript("minevio.callback(" + message["callbackId"].ToString(Formatting.None) + ", " + JsonConvert.SerializeObject(args.Result) + ");", "JScript");
                    }
                }
                else
                {
                    var routing = new BrowserMessageRouting { SourceId = source.Id, SourceWindow = source.Window, TargetId = targetId, CommandName = commandName, Data = message["data"] };
                    if (source.IsTrusted || IsTrustedMessage(routing))
                    {
                        PostMessage(targetId, commandName, routing.Data, source.Id);
                    }
                }
            }
            catch (Exception exception)
            {
                // Foreign messages and failing handlers stay out of the browser
                Debug.Print("Message not handled: " + exception.Message);
            }
        }
        protected void PostMessage(string targetId, string commandName, object data, string sourceId = null)
        {
            RegisteredWindow target;
            if (_messageWindows.TryGetValue(targetId, out target))
            {
                target.Window.execScript("minevio.receive(" + JsonConvert.SerializeObject(new { command = commandName, data, sourceId }) + ");", "JScript");
            }
        }
        #endregion
    }

    /// <summary>
    /// An event handler for attachEvent: IE invokes its default member with the event object.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class HtmlEventHandler
    {
        private readonly Action<mshtml.IHTMLEventObj> _handler;

        public HtmlEventHandler(Action<mshtml.IHTMLEventObj> handler)
        {
            _handler = handler;
        }

        [DispId(0)]
        public void Invoke(object pEvtObj)
        {
            _handler((mshtml.IHTMLEventObj)pEvtObj);
        }
    }
}
