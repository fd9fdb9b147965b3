// Not a stand-in itself: the P/Invoke declarations of GLib, GTK 3, WebKitGTK 4.1 and libsoup 3 that
// the stand-ins hand their work to. Strings go in as UTF-8 (the default on Unix); strings that come
// back are read with Utf8.
using System.Runtime.InteropServices;

namespace AppleStubs.Native;

internal static unsafe class Interop
{
    private const string GLibLib = "libglib-2.0.so.0";
    private const string GObjectLib = "libgobject-2.0.so.0";
    private const string GioLib = "libgio-2.0.so.0";
    private const string GdkLib = "libgdk-3.so.0";
    private const string GtkLib = "libgtk-3.so.0";
    private const string WebKitLib = "libwebkit2gtk-4.1.so.0";
    private const string JscLib = "libjavascriptcoregtk-4.1.so.0";
    private const string SoupLib = "libsoup-3.0.so.0";

    // GLib
    [DllImport(GLibLib)] public static extern uint g_idle_add_full(int priority, delegate* unmanaged<IntPtr, int> function, IntPtr data, IntPtr notify);
    [DllImport(GLibLib)] public static extern void g_free(IntPtr mem);
    [DllImport(GLibLib)] public static extern uint g_quark_from_string(string text);
    [DllImport(GLibLib)] public static extern IntPtr g_error_new_literal(uint domain, int code, string message);
    [DllImport(GLibLib)] public static extern void g_error_free(IntPtr error);
    [DllImport(GLibLib)] public static extern IntPtr g_bytes_new(byte* data, nuint size);
    [DllImport(GLibLib)] public static extern void g_bytes_unref(IntPtr bytes);

    // GObject
    [DllImport(GObjectLib)] public static extern IntPtr g_object_ref(IntPtr instance);
    [DllImport(GObjectLib)] public static extern IntPtr g_object_ref_sink(IntPtr instance);
    [DllImport(GObjectLib)] public static extern void g_object_unref(IntPtr instance);
    [DllImport(GObjectLib)] public static extern ulong g_signal_connect_data(IntPtr instance, string detailedSignal, IntPtr handler, IntPtr data, IntPtr destroyData, int connectFlags);

    // GIO
    [DllImport(GioLib)] public static extern IntPtr g_memory_input_stream_new_from_bytes(IntPtr bytes);
    [DllImport(GioLib)] public static extern int g_app_info_launch_default_for_uri(string uri, IntPtr context, out IntPtr error);

    // GDK
    [DllImport(GdkLib)] public static extern int gdk_event_get_keyval(IntPtr evt, out uint keyval);
    [DllImport(GdkLib)] public static extern int gdk_event_get_state(IntPtr evt, out uint state);
    [DllImport(GdkLib)] public static extern uint gdk_keyval_to_unicode(uint keyval);

    // GTK
    [DllImport(GtkLib)] public static extern int gtk_init_check(IntPtr argc, IntPtr argv);
    [DllImport(GtkLib)] public static extern void gtk_main();
    [DllImport(GtkLib)] public static extern void gtk_main_quit();
    [DllImport(GtkLib)] public static extern uint gtk_main_level();
    [DllImport(GtkLib)] public static extern IntPtr gtk_window_new(int type);
    [DllImport(GtkLib)] public static extern void gtk_window_set_title(IntPtr window, string title);
    [DllImport(GtkLib)] public static extern void gtk_window_set_default_size(IntPtr window, int width, int height);
    [DllImport(GtkLib)] public static extern void gtk_window_set_resizable(IntPtr window, int resizable);
    [DllImport(GtkLib)] public static extern void gtk_window_set_position(IntPtr window, int position);
    [DllImport(GtkLib)] public static extern void gtk_window_present(IntPtr window);
    [DllImport(GtkLib)] public static extern int gtk_window_is_active(IntPtr window);
    [DllImport(GtkLib)] public static extern void gtk_widget_set_size_request(IntPtr widget, int width, int height);
    [DllImport(GtkLib)] public static extern void gtk_widget_show_all(IntPtr widget);
    [DllImport(GtkLib)] public static extern void gtk_widget_hide(IntPtr widget);
    [DllImport(GtkLib)] public static extern int gtk_widget_get_visible(IntPtr widget);
    [DllImport(GtkLib)] public static extern void gtk_container_add(IntPtr container, IntPtr widget);
    [DllImport(GtkLib)] public static extern void gtk_container_remove(IntPtr container, IntPtr widget);

    // WebKitGTK
    [DllImport(WebKitLib)] public static extern IntPtr webkit_web_context_get_default();
    [DllImport(WebKitLib)] public static extern void webkit_web_context_register_uri_scheme(IntPtr context, string scheme, delegate* unmanaged<IntPtr, IntPtr, void> callback, IntPtr data, IntPtr destroy);
    [DllImport(WebKitLib)] public static extern IntPtr webkit_web_context_get_security_manager(IntPtr context);
    [DllImport(WebKitLib)] public static extern void webkit_security_manager_register_uri_scheme_as_secure(IntPtr manager, string scheme);
    [DllImport(WebKitLib)] public static extern void webkit_security_manager_register_uri_scheme_as_cors_enabled(IntPtr manager, string scheme);
    [DllImport(WebKitLib)] public static extern IntPtr webkit_user_content_manager_new();
    [DllImport(WebKitLib)] public static extern void webkit_user_content_manager_add_script(IntPtr manager, IntPtr script);
    [DllImport(WebKitLib)] public static extern int webkit_user_content_manager_register_script_message_handler(IntPtr manager, string name);
    [DllImport(WebKitLib)] public static extern IntPtr webkit_user_script_new(string source, int injectedFrames, int injectionTime, IntPtr allowList, IntPtr blockList);
    [DllImport(WebKitLib)] public static extern void webkit_user_script_unref(IntPtr script);
    [DllImport(WebKitLib)] public static extern IntPtr webkit_javascript_result_get_js_value(IntPtr result);
    [DllImport(WebKitLib)] public static extern IntPtr webkit_settings_new();
    [DllImport(WebKitLib)] public static extern void webkit_settings_set_enable_developer_extras(IntPtr settings, int enabled);
    [DllImport(WebKitLib)] public static extern IntPtr webkit_web_view_new_with_user_content_manager(IntPtr manager);
    [DllImport(WebKitLib)] public static extern void webkit_web_view_set_settings(IntPtr webView, IntPtr settings);
    [DllImport(WebKitLib)] public static extern void webkit_web_view_load_uri(IntPtr webView, string uri);
    [DllImport(WebKitLib)] public static extern void webkit_web_view_reload(IntPtr webView);
    [DllImport(WebKitLib)] public static extern IntPtr webkit_web_view_get_uri(IntPtr webView);
    [DllImport(WebKitLib)] public static extern double webkit_web_view_get_zoom_level(IntPtr webView);
    [DllImport(WebKitLib)] public static extern void webkit_web_view_set_zoom_level(IntPtr webView, double zoomLevel);
    [DllImport(WebKitLib)] public static extern void webkit_web_view_evaluate_javascript(IntPtr webView, string script, nint length, IntPtr worldName, IntPtr sourceUri, IntPtr cancellable, delegate* unmanaged<IntPtr, IntPtr, IntPtr, void> callback, IntPtr data);
    [DllImport(WebKitLib)] public static extern IntPtr webkit_web_view_evaluate_javascript_finish(IntPtr webView, IntPtr result, out IntPtr error);
    [DllImport(WebKitLib)] public static extern IntPtr webkit_uri_scheme_request_get_uri(IntPtr request);
    [DllImport(WebKitLib)] public static extern IntPtr webkit_uri_scheme_request_get_scheme(IntPtr request);
    [DllImport(WebKitLib)] public static extern IntPtr webkit_uri_scheme_request_get_web_view(IntPtr request);
    [DllImport(WebKitLib)] public static extern void webkit_uri_scheme_request_finish_with_response(IntPtr request, IntPtr response);
    [DllImport(WebKitLib)] public static extern void webkit_uri_scheme_request_finish_error(IntPtr request, IntPtr error);
    [DllImport(WebKitLib)] public static extern IntPtr webkit_uri_scheme_response_new(IntPtr stream, long length);
    [DllImport(WebKitLib)] public static extern void webkit_uri_scheme_response_set_status(IntPtr response, uint statusCode, string? reasonPhrase);
    [DllImport(WebKitLib)] public static extern void webkit_uri_scheme_response_set_content_type(IntPtr response, string contentType);
    [DllImport(WebKitLib)] public static extern void webkit_uri_scheme_response_set_http_headers(IntPtr response, IntPtr headers);
    [DllImport(WebKitLib)] public static extern IntPtr webkit_navigation_policy_decision_get_navigation_action(IntPtr decision);
    [DllImport(WebKitLib)] public static extern IntPtr webkit_navigation_action_get_request(IntPtr action);
    [DllImport(WebKitLib)] public static extern int webkit_navigation_action_get_navigation_type(IntPtr action);
    [DllImport(WebKitLib)] public static extern IntPtr webkit_uri_request_get_uri(IntPtr request);
    [DllImport(WebKitLib)] public static extern void webkit_policy_decision_use(IntPtr decision);
    [DllImport(WebKitLib)] public static extern void webkit_policy_decision_ignore(IntPtr decision);

    // JavaScriptCore
    [DllImport(JscLib)] public static extern int jsc_value_is_string(IntPtr value);
    [DllImport(JscLib)] public static extern int jsc_value_is_undefined(IntPtr value);
    [DllImport(JscLib)] public static extern int jsc_value_is_null(IntPtr value);
    [DllImport(JscLib)] public static extern IntPtr jsc_value_to_string(IntPtr value);
    [DllImport(JscLib)] public static extern IntPtr jsc_value_to_json(IntPtr value, uint indent);

    // libsoup
    [DllImport(SoupLib)] public static extern IntPtr soup_message_headers_new(int type);
    [DllImport(SoupLib)] public static extern void soup_message_headers_append(IntPtr headers, string name, string value);
    [DllImport(SoupLib)] public static extern IntPtr soup_status_get_phrase(uint statusCode);

    /// <summary>Reads a string GLib keeps (const gchar*).</summary>
    public static string? Utf8(IntPtr text) => Marshal.PtrToStringUTF8(text);

    /// <summary>Reads a string the caller owns (gchar*) and frees it.</summary>
    public static string? TakeUtf8(IntPtr text)
    {
        string? value = Marshal.PtrToStringUTF8(text);
        g_free(text);
        return value;
    }

    /// <summary>The message of a GError, which sits after its domain and code.</summary>
    public static string? ErrorMessage(IntPtr error) => Utf8(Marshal.ReadIntPtr(error, 8));

    /// <summary>Connects a native handler to a GObject signal.</summary>
    public static void Connect(IntPtr instance, string signal, IntPtr handler, IntPtr data) =>
        g_signal_connect_data(instance, signal, handler, data, IntPtr.Zero, 0);

    /// <summary>A handle that lets native callbacks find the managed object again; never freed.</summary>
    public static IntPtr Pin(object target) => GCHandle.ToIntPtr(GCHandle.Alloc(target));

    public static T Unpin<T>(IntPtr data) where T : class => (T)GCHandle.FromIntPtr(data).Target!;
}
