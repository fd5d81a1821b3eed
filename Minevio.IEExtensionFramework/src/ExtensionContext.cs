using System;

namespace Minevio.IEExtensionFramework
{
    /// <summary>
    /// State shared by all tabs of one extension in the process.
    /// </summary>
    public class ExtensionContext
    {
        public Guid ActiveTabId { get; set; }
        public bool ActiveTabPending { get; set; }
    }

    public class ExtensionProtocolMetadata
    {
        public string ProtocolName { get; set; }
        public string BaseUrl { get; set; }
        public string SecuredBaseUrl { get; set; }
        public string BaseResourceUrl { get; set; }
        public string ExtensionPath { get; set; }
    }

    /// <summary>
    /// A frame that is registered for messages once its document has loaded.
    /// </summary>
    public class RegisterWindowInfo
    {
        public string Id { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// A window that takes part in the messaging.
    /// </summary>
    public class RegisteredWindow
    {
        public string Id { get; set; }
        public mshtml.IHTMLWindow2 Window { get; set; }
        public bool IsStatic { get; set; }
        public bool IsTrusted { get; set; }
        public HtmlEventHandler MessageHandler { get; set; }
        public HtmlEventHandler UnloadHandler { get; set; }
    }
}
