// Stand-in for Android.Webkit and Android.Net.Uri. No page is fetched or drawn: the WebView keeps its address
// and history, and the device plays the page's own events (a link, a resource, a failed load, an HTTP error, a permission
// request).
using Android.Content;
using Android.OS;
using Android.StandIn;
using Android.Views;

namespace Android.Webkit
{
    public class WebView(Context context) : View(context)
    {
        private const string StateKey = "WebView.history";
        private readonly List<string> history = [];
        private int current = -1;
        private WebViewClient client = new();
        private WebChromeClient chrome = new();

        public WebSettings Settings { get; } = new();
        internal string? Url => current >= 0 ? history[current] : null;

        public void SetWebViewClient(WebViewClient client) => this.client = client;
        public void SetWebChromeClient(WebChromeClient client) => chrome = client;

        /// <summary>
        /// No WebViewClient callback runs for this load, unlike Android, which reports the page's
        /// start and finish to the client.
        /// </summary>
        public void LoadUrl(string url)
        {
            history.RemoveRange(current + 1, history.Count - current - 1);
            history.Add(url);
            current++;
        }

        public bool CanGoBack() => current > 0;
        public void GoBack() => current -= CanGoBack() ? 1 : 0;

        /// <summary>
        /// The history goes into the bundle under one key, and an empty list comes back rather than
        /// the back-forward list Android returns.
        /// </summary>
        public WebBackForwardList SaveState(Bundle outState)
        {
            outState.Values[StateKey] = (history.ToArray(), current);
            return new();
        }

        public WebBackForwardList? RestoreState(Bundle inState)
        {
            if (!inState.Values.TryGetValue(StateKey, out var state)) return null;
            (var pages, current) = ((string[], int))state;
            history.Clear();
            history.AddRange(pages);
            return new();
        }

        public void OnPause() { }
        public void OnResume() { }
        public void Destroy() { }

        internal void FollowLink(string url)
        {
            if (!client.ShouldOverrideUrlLoading(this, new WebResourceRequest(url))) LoadUrl(url);
        }

        // A script or image the page asks for: over plain http from an https page it is mixed content, which the
        // settings may block.
        internal void LoadResource(string url) => Device.Current.PageRequest =
            Url?.StartsWith("https:") == true && url.StartsWith("http:") && Settings.MixedContentMode == MixedContentHandling.NeverAllow
                ? $"{url} blocked as mixed content" : $"{url} loaded";

        internal void FailLoad() => client.OnReceivedError(this, new WebResourceRequest(Url), new WebResourceError());

        internal void ReceiveHttpError(int statusCode) =>
            client.OnReceivedHttpError(this, new WebResourceRequest(Url), new WebResourceResponse(statusCode));

        internal void AskPermission(string origin) => chrome.OnPermissionRequest(new PermissionRequest(
            Android.Net.Uri.Parse(origin), [PermissionRequest.ResourceAudioCapture, PermissionRequest.ResourceVideoCapture]));
    }

    public sealed class WebSettings
    {
        public bool JavaScriptEnabled { get; set; }
        public bool DomStorageEnabled { get; set; }
        public bool AllowFileAccess { get; set; }
        /// <summary>
        /// AllowContentAccess and MediaPlaybackRequiresUserGesture start false here, while Android
        /// sets both to true by default.
        /// </summary>
        public bool AllowContentAccess { get; set; }
        /// <summary>
        /// When unset this is AlwaysAllow, so LoadResource lets mixed content through; on Android,
        /// apps targeting API 21 or later default to NeverAllow.
        /// </summary>
        public MixedContentHandling MixedContentMode { get; set; }
        public bool MediaPlaybackRequiresUserGesture { get; set; }
        public bool LoadWithOverviewMode { get; set; }
        public bool UseWideViewPort { get; set; }
    }

    public enum MixedContentHandling { AlwaysAllow = 0, NeverAllow = 1 }

    public sealed class WebBackForwardList : Java.Lang.Object { }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView? view, IWebResourceRequest? request) =>
            ShouldOverrideUrlLoading(view, request?.Url?.ToString());
        public virtual bool ShouldOverrideUrlLoading(WebView? view, string? url) => false;
        public virtual void OnReceivedError(WebView? view, IWebResourceRequest? request, WebResourceError? error) { }
        public virtual void OnReceivedHttpError(WebView? view, IWebResourceRequest? request, WebResourceResponse? errorResponse) { }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual void OnPermissionRequest(PermissionRequest? request) => request?.Deny();
    }

    public interface IWebResourceRequest
    {
        bool IsForMainFrame { get; }
        Android.Net.Uri? Url { get; }
    }

    // What the device's page asks for: always the page itself, the main frame.
    internal sealed class WebResourceRequest(string? url) : IWebResourceRequest
    {
        public bool IsForMainFrame => true;
        public Android.Net.Uri? Url => url is null ? null : Android.Net.Uri.Parse(url);
    }

    public sealed class WebResourceError : Java.Lang.Object { }

    public sealed class WebResourceResponse(int statusCode) : Java.Lang.Object
    {
        public int StatusCode { get; } = statusCode;
    }

    public sealed class PermissionRequest(Android.Net.Uri origin, string[] resources) : Java.Lang.Object
    {
        public const string ResourceAudioCapture = "android.webkit.resource.AUDIO_CAPTURE";
        public const string ResourceVideoCapture = "android.webkit.resource.VIDEO_CAPTURE";

        public Android.Net.Uri Origin => origin;
        public string[] GetResources() => resources;

        public void Grant(string[] granted) => Device.Current.PageRequest =
            $"{origin} asked for microphone and camera: granted {(granted.Length == 0 ? "nothing" : string.Join(", ", granted))}";

        public void Deny() => Device.Current.PageRequest = $"{origin} asked for microphone and camera: denied";
    }

    public sealed class CookieManager
    {
        public static CookieManager Instance { get; } = new();
        /// <summary>
        /// The setting is dropped, while Android's cookie manager keeps it.
        /// </summary>
        public void SetAcceptCookie(bool accept) { }
        public void Flush() { }
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        private readonly string text;

        private Uri(string text) => this.text = text;

        public static Uri Parse(string uriString) => new(uriString);

        public string? Host => System.Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri.Host : null;

        public override string ToString() => text;
    }
}
