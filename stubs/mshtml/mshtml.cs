// Stand-in for Microsoft.mshtml, the interop assembly of IE's MSHTML type library:
// only the members that the framework calls.
namespace mshtml
{
    public interface IHTMLWindow2
    {
        IHTMLDocument2 document { get; }
        object execScript(string code, string language);
    }

    public interface IHTMLWindow3
    {
        bool attachEvent(string @event, object pDisp);
        void detachEvent(string @event, object pDisp);
    }

    public interface IHTMLDocument2
    {
        string url { get; }
        IHTMLWindow2 parentWindow { get; }
    }

    public interface IHTMLEventObj
    {
    }

    public interface IHTMLEventObj5
    {
        string data { get; }
    }
}
