// Stand-in for Awesomium.Core, the engine side of the Awesomium browser (it can't be had): the
// types that DesktopClient's Web control, CobrowseView, TalneDorWindow and BrowserHelper use.
// There is no browser engine behind them: WebCore only records that it was initialized, sessions
// hold nothing, and no page ever loads, so no script runs and the events below are never raised.
using System;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.awesomium.com/winfx", "Awesomium.Core")]
[assembly: XmlnsDefinition("http://schemas.awesomium.com/winfx", "Awesomium.Windows.Controls")]

namespace Awesomium.Core
{
    public enum LogLevel
    {
        None
    }

    public enum WebViewType
    {
        Offscreen
    }

    /// <summary>How an event was handled; Default means not handled.</summary>
    public enum EventHandling
    {
        Default,
        Modal
    }

    /// <summary>The result of the last call into a page; NotLive when there was no page to run it in.</summary>
    public enum Error
    {
        None,
        NotLive
    }

    public class WebConfig
    {
        public string LogPath { get; set; }
        public LogLevel LogLevel { get; set; }
        public string UserScript { get; set; }
        public string[] AdditionalOptions { get; set; }
        public string UserAgent { get; set; }
        public int RemoteDebuggingPort { get; set; }
    }

    public class WebPreferences
    {
        public bool AllowInsecureContent { get; set; }
        public string ProxyConfig { get; set; }
        public bool WebAudio { get; set; }
        public bool WebSecurity { get; set; }
        public bool Plugins { get; set; }
    }

    public class WebSession
    {
        internal WebSession()
        {
        }

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public static class WebCore
    {
        public static bool IsInitialized { get; private set; }

        public static void Initialize(WebConfig config, bool start)
        {
            IsInitialized = true;
        }

        public static WebSession CreateWebSession(string dataPath, WebPreferences preferences)
        {
            return new WebSession();
        }

        public static WebSession CreateWebSession(WebPreferences preferences)
        {
            return new WebSession();
        }
    }

    /// <summary>A value handed over from a page's script; Undefined when there is none.</summary>
    public class JSValue
    {
        public static readonly JSValue Undefined = new JSValue(null);

        private readonly object _value;

        private JSValue(object value)
        {
            _value = value;
        }

        public bool IsNull
        {
            get { return _value == null; }
        }

        public static explicit operator string(JSValue value)
        {
            return value == null ? null : value._value as string;
        }

        public static explicit operator bool(JSValue value)
        {
            return value != null && value._value is bool && (bool) value._value;
        }

        public static explicit operator JSObject(JSValue value)
        {
            return value == null ? null : value._value as JSObject;
        }

        public override string ToString()
        {
            return _value == null ? "undefined" : _value.ToString();
        }
    }

    /// <summary>A script object of a page. Bind gives it a method that calls handler; with no page, nothing calls it.</summary>
    public class JSObject
    {
        public void Bind(string name, bool hasReturnValue, EventHandler<JavascriptMethodEventArgs> handler)
        {
        }
    }

    public class JavascriptMethodEventArgs : EventArgs
    {
        public JavascriptMethodEventArgs(JSValue[] arguments)
        {
            Arguments = arguments;
        }

        public JSValue[] Arguments { get; private set; }
    }

    public class UrlEventArgs : EventArgs
    {
        public UrlEventArgs(Uri url)
        {
            Url = url;
        }

        public Uri Url { get; private set; }
    }

    public class FrameEventArgs : EventArgs
    {
        public long FrameId { get; set; }
        public Uri Url { get; set; }
    }

    public class LoadingFrameFailedEventArgs : FrameEventArgs
    {
        public int ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
    }

    public class CertificateErrorEventArgs : EventArgs
    {
        public EventHandling Handled { get; set; }
        public bool Ignore { get; set; }
    }

    public class LoginRequestEventArgs : EventArgs
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public EventHandling Handled { get; set; }
    }

    public class WebContextMenuEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class ConsoleMessageEventArgs : EventArgs
    {
        public string Message { get; set; }
        public string Source { get; set; }
        public int LineNumber { get; set; }
    }

    public class ShowCreatedWebViewEventArgs : EventArgs
    {
        public Uri TargetURL { get; set; }
    }
}
