// Stand-in for Interop.SHDocVw, the interop assembly of IE's SHDocVw type library:
// only the members that the framework calls.
namespace Interop.SHDocVw
{
    public interface IWebBrowser2
    {
        object Document { get; }
        string LocationURL { get; }
        void Navigate2(ref object URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers);
    }

    public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object pDisp, ref object URL);
    public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object pDisp, ref object URL);

    public interface DWebBrowserEvents2_Event
    {
        event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;
        event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;
    }
}
