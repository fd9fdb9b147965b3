/*
 * Maps Objective-C WebKit classes to their managed wrapper types through one small proxy type per
 * class. Each proxy derives from NSObjectProxyAttribute and overrides two methods: GetClassHandle
 * looks up the native class by its exact name, and CreateObject wraps a raw instance pointer in
 * the matching managed type. The proxies share no state and need no call order, because each
 * method works only on its own argument. All eight classes follow the same pattern, so a new
 * mapping copies one block and changes both the wrapper type and the class-name string.
 */
namespace WebKit {
#pragma warning restore

	/// <summary>
	/// The proxy is applied as an attribute to its own declaration, which works because it derives
	/// from an attribute type and has a public parameterless constructor.
	/// </summary>
	[WKWebExtensionTabConfiguration_Proxy]
	public sealed class WKWebExtensionTabConfiguration_Proxy : global::ObjCRuntime.NSObjectProxyAttribute {
		public WKWebExtensionTabConfiguration_Proxy () {}
		/// <summary>
		/// The pointer is cast to NativeHandle and passed straight to the wrapper constructor, with
		/// no check for a zero pointer here.
		/// </summary>
		public override global::Foundation.NSObject CreateObject (global::System.IntPtr v) { return new global::WebKit.WKWebExtensionTabConfiguration ((global::ObjCRuntime.NativeHandle) v); }
		/// <summary>
		/// The out flag is cleared before the lookup. The string must match the Objective-C class
		/// name character for character, or the lookup will not find the intended class.
		/// </summary>
		public override global::System.IntPtr GetClassHandle (ref bool v) { v = false; return global::ObjCRuntime.Class.GetHandle ("WKWebExtensionTabConfiguration"); }
	}

	[WKWebExtensionWindowConfiguration_Proxy]
	public sealed class WKWebExtensionWindowConfiguration_Proxy : global::ObjCRuntime.NSObjectProxyAttribute {
		public WKWebExtensionWindowConfiguration_Proxy () {}
		/// <summary>
		/// Same wrapping step as the other proxies, but it yields a window-configuration wrapper.
		/// </summary>
		public override global::Foundation.NSObject CreateObject (global::System.IntPtr v) { return new global::WebKit.WKWebExtensionWindowConfiguration ((global::ObjCRuntime.NativeHandle) v); }
		public override global::System.IntPtr GetClassHandle (ref bool v) { v = false; return global::ObjCRuntime.Class.GetHandle ("WKWebExtensionWindowConfiguration"); }
	}

	[WKWebpagePreferences_Proxy]
	public sealed class WKWebpagePreferences_Proxy : global::ObjCRuntime.NSObjectProxyAttribute {
		public WKWebpagePreferences_Proxy () {}
		public override global::Foundation.NSObject CreateObject (global::System.IntPtr v) { return new global::WebKit.WKWebpagePreferences ((global::ObjCRuntime.NativeHandle) v); }
		/// <summary>
		/// The name passed here and the type built in CreateObject must describe the same class, or
		/// native objects get the wrong managed wrapper.
		/// </summary>
		public override global::System.IntPtr GetClassHandle (ref bool v) { v = false; return global::ObjCRuntime.Class.GetHandle ("WKWebpagePreferences"); }
	}

	[WKWebsiteDataRecord_Proxy]
	public sealed class WKWebsiteDataRecord_Proxy : global::ObjCRuntime.NSObjectProxyAttribute {
		public WKWebsiteDataRecord_Proxy () {}
		public override global::Foundation.NSObject CreateObject (global::System.IntPtr v) { return new global::WebKit.WKWebsiteDataRecord ((global::ObjCRuntime.NativeHandle) v); }
		public override global::System.IntPtr GetClassHandle (ref bool v) { v = false; return global::ObjCRuntime.Class.GetHandle ("WKWebsiteDataRecord"); }
	}

	[WKWebsiteDataStore_Proxy]
	public sealed class WKWebsiteDataStore_Proxy : global::ObjCRuntime.NSObjectProxyAttribute {
		public WKWebsiteDataStore_Proxy () {}
		public override global::Foundation.NSObject CreateObject (global::System.IntPtr v) { return new global::WebKit.WKWebsiteDataStore ((global::ObjCRuntime.NativeHandle) v); }
		public override global::System.IntPtr GetClassHandle (ref bool v) { v = false; return global::ObjCRuntime.Class.GetHandle ("WKWebsiteDataStore"); }
	}

	[WKWebView_Proxy]
	public sealed class WKWebView_Proxy : global::ObjCRuntime.NSObjectProxyAttribute {
		public WKWebView_Proxy () {}
		public override global::Foundation.NSObject CreateObject (global::System.IntPtr v) { return new global::WebKit.WKWebView ((global::ObjCRuntime.NativeHandle) v); }
		/// <summary>
		/// The web view proxy sets the flag and looks up the class the same way as the
		/// configuration and data-store proxies.
		/// </summary>
		public override global::System.IntPtr GetClassHandle (ref bool v) { v = false; return global::ObjCRuntime.Class.GetHandle ("WKWebView"); }
	}

	[WKWebViewConfiguration_Proxy]
	public sealed class WKWebViewConfiguration_Proxy : global::ObjCRuntime.NSObjectProxyAttribute {
		public WKWebViewConfiguration_Proxy () {}
		public override global::Foundation.NSObject CreateObject (global::System.IntPtr v) { return new global::WebKit.WKWebViewConfiguration ((global::ObjCRuntime.NativeHandle) v); }
		public override global::System.IntPtr GetClassHandle (ref bool v) { v = false; return global::ObjCRuntime.Class.GetHandle ("WKWebViewConfiguration"); }
	}

	[WKWindowFeatures_Proxy]
	public sealed class WKWindowFeatures_Proxy : global::ObjCRuntime.NSObjectProxyAttribute {
		public WKWindowFeatures_Proxy () {}
		public override global::Foundation.NSObject CreateObject (global::System.IntPtr v) { return new global::WebKit.WKWindowFeatures ((global::ObjCRuntime.NativeHandle) v); }
		public override global::System.IntPtr GetClassHandle (ref bool v) { v = false; return global::ObjCRuntime.Class.GetHandle ("WKWindowFeatures"); }
	}

} // WebKit

internal static class u {
	/// <summary>
	/// Has an empty body and returns nothing, so calling it has no effect at run time.
	/// </summary>
	static void KeepTypeReferences ()
	{
	}
}
