using System;
using Newtonsoft.Json.Linq;

namespace Minevio.IEExtensionFramework
{
    public class BrowserEventArgs : EventArgs
    {
        public mshtml.IHTMLDocument2 Document { get; set; }
    }

    public class BrowserNavigationEventArgs : BrowserEventArgs
    {
        public bool IsInPageRequest { get; set; }
    }

    public class BrowserMessageEventArgs : EventArgs
    {
        public string SourceId { get; set; }
        public mshtml.IHTMLWindow2 SourceWindow { get; set; }
        public string CommandName { get; set; }
        public JToken Data { get; set; }
        public object Result { get; set; }
    }

    public class BrowserMessageRouting
    {
        public string SourceId { get; set; }
        public mshtml.IHTMLWindow2 SourceWindow { get; set; }
        public string TargetId { get; set; }
        public string CommandName { get; set; }
        public JToken Data { get; set; }
    }

    public class ToolbarButtonEventargs : EventArgs
    {
        public Guid ExtensionGuid { get; set; }
        public int ButtonId { get; set; }
    }
}
