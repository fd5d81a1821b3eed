// Stand-in for Internet Explorer's browser, windows, documents and events, as the BHO sees them through
// Interop.SHDocVw and mshtml. It prints each script that runs in a window and each Navigate2 call; it runs no JavaScript.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Interop.SHDocVw;
using mshtml;

namespace InternetExplorer
{
    /// <summary>
    /// A tab, or a frame inside its page.
    /// </summary>
    public class Browser : IWebBrowser2, DWebBrowserEvents2_Event
    {
        private readonly TextWriter _output;
        private readonly Dictionary<string, Browser> _frames = new Dictionary<string, Browser>();
        private Document _document;

        public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;
        public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;

        public Browser(TextWriter output)
        {
            _output = output;
        }

        public object Document
        {
            get { return _document; }
        }
        public string LocationURL
        {
            get { return _document != null ? _document.url : null; }
        }
        public Window Page
        {
            get { return _document.Window; }
        }

        public void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers)
        {
            _output.WriteLine("Navigate2 {0} flags={1} target={2}", URL, Flags, TargetFrameName);
        }

        // A top-level navigation: the old page unloads, the new one completes
        public void Navigate(string url)
        {
            Unload();
            _document = new Document(url, new Window("page", _output));
            Complete(this, url);
        }

        // A frame of the page finishes loading
        public Window LoadFrame(string url)
        {
            var frame = new Browser(_output) { _document = new Document(url, new Window(url, _output)) };
            _frames[url] = frame;
            Complete(frame, url);
            return frame.Page;
        }

        // The tab's events for the tab itself or one of its frames
        private void Complete(Browser browser, string url)
        {
            object location = url;
            if (NavigateComplete2 != null)
            {
                NavigateComplete2(browser, ref location);
            }
            if (DocumentComplete != null)
            {
                DocumentComplete(browser, ref location);
            }
        }

        public Window FindWindow(string name)
        {
            return name == "page" ? Page : _frames[name].Page;
        }

        public void Unload()
        {
            if (_document != null)
            {
                foreach (Browser frame in _frames.Values)
                {
                    frame.Page.Fire("onunload", null);
                }
                Page.Fire("onunload", null);
            }
            _frames.Clear();
        }
    }

    public class Document : IHTMLDocument2
    {
        public Document(string url, Window window)
        {
            this.url = url;
            Window = window;
            window.document = this;
        }

        public string url { get; private set; }
        public Window Window { get; private set; }
        public IHTMLWindow2 parentWindow
        {
            get { return Window; }
        }
    }

    public class Window : IHTMLWindow2, IHTMLWindow3
    {
        private readonly TextWriter _output;
        private readonly List<KeyValuePair<string, object>> _handlers = new List<KeyValuePair<string, object>>();

        public Window(string name, TextWriter output)
        {
            Name = name;
            _output = output;
            Scripts = new List<string>();
        }

        public string Name { get; private set; }
        public List<string> Scripts { get; private set; }
        public IHTMLDocument2 document { get; set; }

        public object execScript(string code, string language)
        {
            Scripts.Add(code);
            string line = code.Replace("\r", " ").Replace("\n", " ");
            _output.WriteLine("[{0}] {1}", Name, line.Length > 100 ? line.Substring(0, 100) + "..." : line);
            return null;
        }

        public bool attachEvent(string @event, object pDisp)
        {
            _handlers.Add(new KeyValuePair<string, object>(@event, pDisp));
            return true;
        }
        public void detachEvent(string @event, object pDisp)
        {
            _handlers.Remove(new KeyValuePair<string, object>(@event, pDisp));
        }

        // window.postMessage(text, "*"): the window's onmessage handlers get the text
        public void PostMessage(string text)
        {
            Fire("onmessage", text);
        }

        // As IE calls an attached handler: its default member (DISPID 0) with the event object
        public void Fire(string @event, string data)
        {
            var eventObject = new EventObject(data);
            foreach (object handler in _handlers.Where(h => h.Key == @event).Select(h => h.Value).ToList())
            {
                MethodInfo method = handler.GetType().GetMethods().First(m => m.GetCustomAttributes(typeof(DispIdAttribute), false).Cast<DispIdAttribute>().Any(d => d.Value == 0));
                method.Invoke(handler, new object[] { eventObject });
            }
        }
    }

    public class EventObject : IHTMLEventObj, IHTMLEventObj5
    {
        public EventObject(string data)
        {
            this.data = data;
        }

        public string data { get; private set; }
    }
}
