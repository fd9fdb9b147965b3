// Stand-in for Apple's WebKit WKUserContentController: a WebKitUserContentManager. User scripts are
// added with webkit_user_content_manager_add_script, and a named script message handler receives
// what window.webkit.messageHandlers.<name>.postMessage sends, which WebKitGTK offers too.
using System.Runtime.InteropServices;
using AppleStubs.Native;
using Foundation;

namespace WebKit;

public unsafe class WKUserContentController : NSObject
{
    internal WKUserContentController() => Manager = Interop.g_object_ref_sink(Interop.webkit_user_content_manager_new());

    internal IntPtr Manager { get; }

    /// <summary>The web view this controller belongs to, set when the view is made.</summary>
    internal WKWebView? WebView { get; set; }

    public void AddUserScript(WKUserScript userScript)
    {
        IntPtr script = Interop.webkit_user_script_new(userScript.Source,
            userScript.IsForMainFrameOnly ? 1 : 0, // WEBKIT_USER_CONTENT_INJECT_TOP_FRAME : _ALL_FRAMES
            (int)userScript.InjectionTime,          // WEBKIT_USER_SCRIPT_INJECT_AT_DOCUMENT_START = 0
            IntPtr.Zero, IntPtr.Zero);
        Interop.webkit_user_content_manager_add_script(Manager, script);
        Interop.webkit_user_script_unref(script);
    }

    public void AddScriptMessageHandler(IWKScriptMessageHandler scriptMessageHandler, string name)
    {
        // Connected before registering, so no message can arrive unheard.
        Interop.Connect(Manager, "script-message-received::" + name,
            (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, IntPtr, void>)&OnScriptMessage,
            Interop.Pin(new Registration(this, scriptMessageHandler)));
        Interop.webkit_user_content_manager_register_script_message_handler(Manager, name);
    }

    [UnmanagedCallersOnly]
    private static void OnScriptMessage(IntPtr manager, IntPtr jsResult, IntPtr data)
    {
        MainLoop.Guard(() =>
        {
            Registration registration = Interop.Unpin<Registration>(data);
            NSObject? body = WKWebView.ToNSObject(Interop.webkit_javascript_result_get_js_value(jsResult));
            // WebKitGTK does not say which frame posted; the message is reported as coming from the
            // main frame at the web view's current address.
            string? uri = registration.Controller.WebView?.CurrentUri;
            WKFrameInfo frameInfo = new(true, uri is null ? null : new NSUrlRequest(new NSUrl(uri)));
            registration.Handler.DidReceiveScriptMessage(registration.Controller, new WKScriptMessage(body, frameInfo));
        });
    }

    private sealed record Registration(WKUserContentController Controller, IWKScriptMessageHandler Handler);
}
