// Stand-in for Apple's WebKit WKWebView: a WebKitGTK 4.1 WebKitWebView made with the configuration's
// user content manager and settings. Custom URL schemes are registered on the default web context
// (secure and CORS-enabled) and answered by the configuration's scheme handler; the decide-policy
// signal asks the navigation delegate.
using System.Runtime.InteropServices;
using AppKit;
using AppleStubs.Native;
using CoreGraphics;
using Foundation;

namespace WebKit;

public unsafe class WKWebView : NSView
{
    // The web views by widget, for the scheme requests of the shared web context.
    private static readonly Dictionary<IntPtr, WKWebView> Views = new();
    private static readonly HashSet<string> RegisteredSchemes = new();

    public WKWebView(CGRect frame, WKWebViewConfiguration configuration)
        : base(CreateWidget(configuration))
    {
        Configuration = configuration;
        configuration.UserContentController.WebView = this;
        Views[Widget] = this;
        Interop.webkit_web_view_set_settings(Widget, configuration.Preferences.Settings);
        if (frame.Width > 0 && frame.Height > 0)
        {
            Interop.gtk_widget_set_size_request(Widget, (int)frame.Width, (int)frame.Height);
        }

        Interop.Connect(Widget, "decide-policy",
            (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, int, IntPtr, int>)&OnDecidePolicy, Interop.Pin(this));
    }

    public WKWebViewConfiguration Configuration { get; }

    public WKNavigationDelegate? NavigationDelegate { get; set; }

    /// <summary>The zoom factor of the page, 1 being actual size.</summary>
    public NFloat PageZoom
    {
        get => (NFloat)Interop.webkit_web_view_get_zoom_level(Widget);
        set => Interop.webkit_web_view_set_zoom_level(Widget, value);
    }

    internal string? CurrentUri => Interop.Utf8(Interop.webkit_web_view_get_uri(Widget));

    public void LoadRequest(NSUrlRequest request)
    {
        if (request.Url?.AbsoluteString is string uri)
        {
            Interop.webkit_web_view_load_uri(Widget, uri);
        }
    }

    public void Reload() => Interop.webkit_web_view_reload(Widget);

    /// <summary>Runs the script in the main frame; the handler gets its result (a string, or the JSON
    /// of any other value, or null) or the error.</summary>
    public void EvaluateJavaScript(string javascript, WKJavascriptEvaluationResult? completionHandler)
    {
        IntPtr data = completionHandler is null ? IntPtr.Zero : GCHandle.ToIntPtr(GCHandle.Alloc(completionHandler));
        Interop.webkit_web_view_evaluate_javascript(Widget, javascript, -1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
            &OnEvaluated, data);
    }

    /// <summary>A JavaScript value as the callers read it: a string as itself, undefined and null as
    /// null, anything else as its JSON.</summary>
    internal static NSObject? ToNSObject(IntPtr value)
    {
        if (value == IntPtr.Zero || Interop.jsc_value_is_undefined(value) != 0 || Interop.jsc_value_is_null(value) != 0)
        {
            return null;
        }

        string? text = Interop.jsc_value_is_string(value) != 0
            ? Interop.TakeUtf8(Interop.jsc_value_to_string(value))
            : Interop.TakeUtf8(Interop.jsc_value_to_json(value, 0));
        return text is null ? null : new NSString(text);
    }

    private static IntPtr CreateWidget(WKWebViewConfiguration configuration)
    {
        // Schemes are registered before the view exists, so its web process knows them from the
        // start.
        IntPtr context = Interop.webkit_web_context_get_default();
        foreach (string scheme in configuration.SchemeHandlers.Keys)
        {
            if (RegisteredSchemes.Add(scheme))
            {
                Interop.webkit_web_context_register_uri_scheme(context, scheme, &OnSchemeRequest, IntPtr.Zero, IntPtr.Zero);
                IntPtr security = Interop.webkit_web_context_get_security_manager(context);
                Interop.webkit_security_manager_register_uri_scheme_as_secure(security, scheme);
                Interop.webkit_security_manager_register_uri_scheme_as_cors_enabled(security, scheme);
            }
        }

        return Interop.webkit_web_view_new_with_user_content_manager(configuration.UserContentController.Manager);
    }

    [UnmanagedCallersOnly]
    private static void OnSchemeRequest(IntPtr request, IntPtr data)
    {
        MainLoop.Guard(() =>
        {
            WKUrlSchemeTask task = new(request);
            string scheme = Interop.Utf8(Interop.webkit_uri_scheme_request_get_scheme(request)) ?? string.Empty;
            if (Views.TryGetValue(Interop.webkit_uri_scheme_request_get_web_view(request), out WKWebView? view)
                && view.Configuration.SchemeHandlers.TryGetValue(scheme, out IWKUrlSchemeHandler? handler))
            {
                handler.StartUrlSchemeTask(view, task);
            }
            else
            {
                task.DidFailWithError(NSError.FromDomain(new NSString("NSURLErrorDomain"), -1002 /* unsupported URL */, null));
            }
        });
    }

    [UnmanagedCallersOnly]
    private static int OnDecidePolicy(IntPtr widget, IntPtr decision, int decisionType, IntPtr data)
    {
        // WEBKIT_POLICY_DECISION_TYPE_RESPONSE (2) is left to WebKit's default.
        if (decisionType != 0 && decisionType != 1)
        {
            return 0;
        }

        bool handled = false;
        MainLoop.Guard(() => handled = Interop.Unpin<WKWebView>(data).DecidePolicy(decision, decisionType == 1));
        return handled ? 1 : 0;
    }

    /// <summary>Asks the navigation delegate; its answer may come later, so the decision is held
    /// until then.</summary>
    private bool DecidePolicy(IntPtr decision, bool newWindow)
    {
        if (NavigationDelegate is not WKNavigationDelegate navigationDelegate)
        {
            return false;
        }

        IntPtr action = Interop.webkit_navigation_policy_decision_get_navigation_action(decision);
        string uri = Interop.Utf8(Interop.webkit_uri_request_get_uri(Interop.webkit_navigation_action_get_request(action))) ?? string.Empty;
        int type = Interop.webkit_navigation_action_get_navigation_type(action);
        WKNavigationType navigationType = type is >= 0 and <= 4 ? (WKNavigationType)type : WKNavigationType.Other;
        NSUrlRequest request = new(new NSUrl(uri));
        // WebKitGTK's decision doesn't say which frame navigates. A load of another site that is not
        // a link followed (WEBKIT_NAVIGATION_TYPE_OTHER, 5) is taken as a frame of the page, an
        // iframe's src: the app's own main frame only goes to its own address or to a link clicked.
        bool subframe = !newWindow && type == 5
            && (uri.StartsWith("http://", StringComparison.Ordinal) || uri.StartsWith("https://", StringComparison.Ordinal));
        WKFrameInfo? target = newWindow ? null : new WKFrameInfo(!subframe, request);

        Interop.g_object_ref(decision);
        bool decided = false;
        navigationDelegate.DecidePolicy(this, new WKNavigationAction(request, navigationType, target), policy =>
        {
            if (decided)
            {
                return;
            }

            decided = true;
            if (policy == WKNavigationActionPolicy.Allow)
            {
                Interop.webkit_policy_decision_use(decision);
            }
            else
            {
                Interop.webkit_policy_decision_ignore(decision);
            }

            Interop.g_object_unref(decision);
        });
        return true;
    }

    [UnmanagedCallersOnly]
    private static void OnEvaluated(IntPtr source, IntPtr result, IntPtr data)
    {
        MainLoop.Guard(() =>
        {
            IntPtr value = Interop.webkit_web_view_evaluate_javascript_finish(source, result, out IntPtr error);
            try
            {
                if (data != IntPtr.Zero)
                {
                    GCHandle handle = GCHandle.FromIntPtr(data);
                    WKJavascriptEvaluationResult handler = (WKJavascriptEvaluationResult)handle.Target!;
                    handle.Free();
                    NSError? failure = error == IntPtr.Zero
                        ? null
                        : NSError.FromDomain(new NSString("WKErrorDomain"), 4 /* JavaScript exception */,
                            NSDictionary.FromObjectAndKey(new NSString(Interop.ErrorMessage(error) ?? string.Empty), NSError.LocalizedDescriptionKey));
                    handler(ToNSObject(value), failure);
                }
            }
            finally
            {
                if (value != IntPtr.Zero)
                {
                    Interop.g_object_unref(value);
                }

                if (error != IntPtr.Zero)
                {
                    Interop.g_error_free(error);
                }
            }
        });
    }
}

/// <summary>The completion of EvaluateJavaScript: the script's result, or the error.</summary>
public delegate void WKJavascriptEvaluationResult(NSObject? result, NSError? error);
