// Stand-in for Awesomium.Windows.Controls, the WPF browser control of Awesomium (it can't be had).
// WebControl keeps what it is given (address, zoom, session) and draws the address it was given;
// with no browser engine behind it, no page loads, so it never becomes live or document-ready and
// its events are never raised.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Awesomium.Core;

namespace Awesomium.Windows.Controls
{
    /// <summary>The element that shows the page of a WebControl; the stand-in has none.</summary>
    public class WebViewPresenter : FrameworkElement
    {
    }

#pragma warning disable 67 // the events are raised by a browser engine, and there is none
    public class WebControl : Control, IDisposable
    {
        private Uri _source;

        public WebViewType ViewType { get; set; }

        public WebViewPresenter Presenter
        {
            get { return null; }
        }

        public int Zoom { get; set; } = 100;

        public WebSession WebSession { get; set; }

        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                InvalidateVisual();
            }
        }

        public bool IsCrashed
        {
            get { return false; }
        }

        public bool IsDocumentReady
        {
            get { return false; }
        }

        public bool IsLive
        {
            get { return false; }
        }

        public bool IsProcessCreated
        {
            get { return false; }
        }

        public event EventHandler<CertificateErrorEventArgs> CertificateError;
        public event EventHandler<WebContextMenuEventArgs> ShowContextMenu;
        public event EventHandler<LoginRequestEventArgs> LoginRequest;
        public event EventHandler<FrameEventArgs> LoadingFrame;
        public event EventHandler<FrameEventArgs> LoadingFrameComplete;
        public event EventHandler<LoadingFrameFailedEventArgs> LoadingFrameFailed;
        public event EventHandler NativeViewInitialized;
        public event EventHandler<ConsoleMessageEventArgs> ConsoleMessage;
        public event EventHandler<ShowCreatedWebViewEventArgs> ShowCreatedWebView;

        private Error _lastError = Error.None;

        public void Reload(bool ignoreCache)
        {
        }

        public void ResetZoom()
        {
            Zoom = 100;
        }

        public void ExecuteJavascript(string script)
        {
            _lastError = Error.NotLive;
        }

        public JSValue ExecuteJavascriptWithResult(string script)
        {
            _lastError = Error.NotLive;
            return JSValue.Undefined;
        }

        public Error GetLastError()
        {
            return _lastError;
        }

        /// <summary>Called by the engine once the page's document is ready; no page gets there here.</summary>
        protected virtual void OnDocumentReady(UrlEventArgs e)
        {
        }

        public void Dispose()
        {
            _source = null;
            WebSession = null;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            if (_source == null)
                return;
            var text = new FormattedText(_source.ToString(), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), 12, Brushes.Gray,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            drawingContext.DrawText(text, new Point(4, 4));
        }
    }
#pragma warning restore 67
}
