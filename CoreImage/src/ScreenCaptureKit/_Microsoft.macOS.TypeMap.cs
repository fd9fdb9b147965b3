/*
 * Maps Objective-C classes and protocols from several macOS frameworks to the managed types that
 * wrap them, with one sealed attribute class per mapping. Each NSObjectProxyAttribute subclass
 * pairs two overrides: GetClassHandle looks up the native class by a fixed name and sets its ref
 * flag, and CreateObject builds the managed wrapper from a raw handle. Each ProtocolProxyAttribute
 * subclass instead returns a protocol name and builds a wrapper from a handle plus a bool that it
 * passes through unchanged. Every class is decorated with its own attribute, so attribute lookup
 * on the type yields an instance that carries both halves of the mapping. The classes share no
 * state, so no call order is required.
 */
using System;

namespace ScreenCaptureKit {
	/// <summary>
	/// The class carries its own attribute, so reading custom attributes from this type gives back
	/// an instance of it; dropping this line leaves the type with no attribute for such a lookup to
	/// find.
	/// </summary>
	[SCClipBufferingOutputDelegate_Proxy]
	public sealed class SCClipBufferingOutputDelegate_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		/// <summary>
		/// The empty public constructor is what lets the attribute be applied with no arguments, as
		/// on the line above.
		/// </summary>
		public SCClipBufferingOutputDelegate_Proxy () {}
		/// <summary>
		/// The raw pointer arrives as nint and is cast to NativeHandle, because that is the type
		/// the wrapper's constructor takes; no check is made on the value before wrapping.
		/// </summary>
		public override Foundation.NSObject? CreateObject (nint v) {
			return new SCClipBufferingOutputDelegate ((ObjCRuntime.NativeHandle) v);
		}

		/// <summary>
		/// The name looked up here carries a namespace-style prefix and differs from the managed
		/// type name, so it must stay exactly as the native class was registered, or the handle and
		/// CreateObject no longer describe the same class.
		/// </summary>
		public override nint GetClassHandle (ref bool v) {
			// v is set to false here, as in every NSObjectProxyAttribute mapping in this file
			// except _SBApplicationDelegate_Proxy, which sets it to true.
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("Microsoft_macOS__ScreenCaptureKit_SCClipBufferingOutputDelegate");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied like every mapping here, so this type's attributes include an instance of
	/// itself.
	/// </summary>
	[SCContentFilter_Proxy]
	public sealed class SCContentFilter_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCContentFilter_Proxy () {}
		/// <summary>
		/// Builds an SCContentFilter around the given handle; the same pattern repeats for each
		/// framework class below.
		/// </summary>
		public override Foundation.NSObject? CreateObject (nint v) {
			return new SCContentFilter ((ObjCRuntime.NativeHandle) v);
		}

		/// <summary>
		/// For framework classes like this one, the looked-up name is identical to the managed type
		/// name, which makes the mapping easy to check by eye.
		/// </summary>
		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCContentFilter");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for the content sharing picker.
	/// </summary>
	[SCContentSharingPicker_Proxy]
	public sealed class SCContentSharingPicker_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCContentSharingPicker_Proxy () {}
		/// <summary>
		/// A new managed wrapper is created on each call, so two calls with the same handle yield
		/// two distinct managed objects.
		/// </summary>
		public override Foundation.NSObject? CreateObject (nint v) {
			return new SCContentSharingPicker ((ObjCRuntime.NativeHandle) v);
		}

		/// <summary>
		/// The class name string and the type constructed in CreateObject must refer to the same
		/// class; keep them in step when editing either.
		/// </summary>
		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCContentSharingPicker");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for the picker's configuration type.
	/// </summary>
	[SCContentSharingPickerConfiguration_Proxy]
	public sealed class SCContentSharingPickerConfiguration_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCContentSharingPickerConfiguration_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle without further checks; a zero handle is passed on to the
			// constructor unchanged.
			return new SCContentSharingPickerConfiguration ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCContentSharingPickerConfiguration");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for the picker observer, a delegate-style type with a prefixed native
	/// name.
	/// </summary>
	[SCContentSharingPickerObserver_Proxy]
	public sealed class SCContentSharingPickerObserver_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCContentSharingPickerObserver_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// The managed observer is built from the handle alone, the same as for the plain
			// framework classes.
			return new SCContentSharingPickerObserver ((ObjCRuntime.NativeHandle) v);
		}

		/// <summary>
		/// The observer's native name has the "Microsoft_macOS__" prefix with namespace and type
		/// joined by an underscore, unlike the unprefixed framework class names around it.
		/// </summary>
		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("Microsoft_macOS__ScreenCaptureKit_SCContentSharingPickerObserver");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for SCDisplay.
	/// </summary>
	[SCDisplay_Proxy]
	public sealed class SCDisplay_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCDisplay_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Each CreateObject in this file returns its wrapper typed as Foundation.NSObject, so
			// callers see the base type and must cast to reach SCDisplay members.
			return new SCDisplay ((ObjCRuntime.NativeHandle) v);
		}

		/// <summary>
		/// The native and managed names match here, so no prefix is involved.
		/// </summary>
		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCDisplay");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for the recording editor.
	/// </summary>
	[SCRecordingEditor_Proxy]
	public sealed class SCRecordingEditor_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCRecordingEditor_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// The handle is reinterpreted as NativeHandle before being passed in; nint and
			// NativeHandle hold the same pointer-sized value.
			return new SCRecordingEditor ((ObjCRuntime.NativeHandle) v);
		}

		/// <summary>
		/// Looked up by its unprefixed framework name.
		/// </summary>
		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCRecordingEditor");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for the recording editor delegate.
	/// </summary>
	[SCRecordingEditorDelegate_Proxy]
	public sealed class SCRecordingEditorDelegate_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCRecordingEditorDelegate_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Builds the delegate wrapper directly from the handle.
			return new SCRecordingEditorDelegate ((ObjCRuntime.NativeHandle) v);
		}

		/// <summary>
		/// As with the other delegate types, the prefixed name must match the registered native
		/// class exactly, including the double underscore after "macOS".
		/// </summary>
		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("Microsoft_macOS__ScreenCaptureKit_SCRecordingEditorDelegate");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for the recording output.
	/// </summary>
	[SCRecordingOutput_Proxy]
	public sealed class SCRecordingOutput_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCRecordingOutput_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SCRecordingOutput.
			return new SCRecordingOutput ((ObjCRuntime.NativeHandle) v);
		}

		/// <summary>
		/// Unprefixed name, equal to the managed type name.
		/// </summary>
		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCRecordingOutput");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for the recording output configuration.
	/// </summary>
	[SCRecordingOutputConfiguration_Proxy]
	public sealed class SCRecordingOutputConfiguration_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCRecordingOutputConfiguration_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SCRecordingOutputConfiguration.
			return new SCRecordingOutputConfiguration ((ObjCRuntime.NativeHandle) v);
		}

		/// <summary>
		/// v is written before the lookup in the same statement line, so it is set even when the
		/// lookup itself fails with an exception.
		/// </summary>
		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCRecordingOutputConfiguration");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for the recording output delegate.
	/// </summary>
	[SCRecordingOutputDelegate_Proxy]
	public sealed class SCRecordingOutputDelegate_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCRecordingOutputDelegate_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in the delegate type.
			return new SCRecordingOutputDelegate ((ObjCRuntime.NativeHandle) v);
		}

		/// <summary>
		/// Uses the prefixed naming scheme shared by all delegate types in this file.
		/// </summary>
		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("Microsoft_macOS__ScreenCaptureKit_SCRecordingOutputDelegate");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for SCRunningApplication.
	/// </summary>
	[SCRunningApplication_Proxy]
	public sealed class SCRunningApplication_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCRunningApplication_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle; no caching, so each call allocates a new wrapper.
			return new SCRunningApplication ((ObjCRuntime.NativeHandle) v);
		}

		/// <summary>
		/// Unprefixed framework name.
		/// </summary>
		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCRunningApplication");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for the screenshot configuration.
	/// </summary>
	[SCScreenshotConfiguration_Proxy]
	public sealed class SCScreenshotConfiguration_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCScreenshotConfiguration_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SCScreenshotConfiguration.
			return new SCScreenshotConfiguration ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCScreenshotConfiguration");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for the screenshot manager.
	/// </summary>
	[SCScreenshotManager_Proxy]
	public sealed class SCScreenshotManager_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCScreenshotManager_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SCScreenshotManager.
			return new SCScreenshotManager ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCScreenshotManager");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for the screenshot output.
	/// </summary>
	[SCScreenshotOutput_Proxy]
	public sealed class SCScreenshotOutput_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCScreenshotOutput_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SCScreenshotOutput.
			return new SCScreenshotOutput ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCScreenshotOutput");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for SCShareableContent.
	/// </summary>
	[SCShareableContent_Proxy]
	public sealed class SCShareableContent_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCShareableContent_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SCShareableContent.
			return new SCShareableContent ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCShareableContent");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for SCShareableContentInfo.
	/// </summary>
	[SCShareableContentInfo_Proxy]
	public sealed class SCShareableContentInfo_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCShareableContentInfo_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SCShareableContentInfo.
			return new SCShareableContentInfo ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCShareableContentInfo");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for SCStream.
	/// </summary>
	[SCStream_Proxy]
	public sealed class SCStream_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCStream_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SCStream.
			return new SCStream ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCStream");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for the stream configuration.
	/// </summary>
	[SCStreamConfiguration_Proxy]
	public sealed class SCStreamConfiguration_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCStreamConfiguration_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SCStreamConfiguration.
			return new SCStreamConfiguration ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCStreamConfiguration");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for the stream delegate.
	/// </summary>
	[SCStreamDelegate_Proxy]
	public sealed class SCStreamDelegate_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCStreamDelegate_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in the stream delegate type.
			return new SCStreamDelegate ((ObjCRuntime.NativeHandle) v);
		}

		/// <summary>
		/// Prefixed delegate name; it must track the registered native name if either is renamed.
		/// </summary>
		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("Microsoft_macOS__ScreenCaptureKit_SCStreamDelegate");
		}
	}
}

namespace ScreenCaptureKit {
	/// <summary>
	/// Self-applied mapping for SCWindow, the last ScreenCaptureKit entry.
	/// </summary>
	[SCWindow_Proxy]
	public sealed class SCWindow_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCWindow_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SCWindow.
			return new SCWindow ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCWindow");
		}
	}
}

namespace ScreenTime {
	/// <summary>
	/// Self-applied mapping for the ScreenTime configuration type; the mapping pattern is the same
	/// across namespaces.
	/// </summary>
	[STScreenTimeConfiguration_Proxy]
	public sealed class STScreenTimeConfiguration_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public STScreenTimeConfiguration_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an STScreenTimeConfiguration.
			return new STScreenTimeConfiguration ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("STScreenTimeConfiguration");
		}
	}
}

namespace ScreenTime {
	/// <summary>
	/// Self-applied mapping for the ScreenTime configuration observer.
	/// </summary>
	[STScreenTimeConfigurationObserver_Proxy]
	public sealed class STScreenTimeConfigurationObserver_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public STScreenTimeConfigurationObserver_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in the observer type.
			return new STScreenTimeConfigurationObserver ((ObjCRuntime.NativeHandle) v);
		}

		/// <summary>
		/// Unlike the ScreenCaptureKit observer, this observer's native name is unprefixed and
		/// equals the managed type name.
		/// </summary>
		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("STScreenTimeConfigurationObserver");
		}
	}
}

namespace ScreenTime {
	/// <summary>
	/// Self-applied mapping for STWebHistory.
	/// </summary>
	[STWebHistory_Proxy]
	public sealed class STWebHistory_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public STWebHistory_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an STWebHistory.
			return new STWebHistory ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("STWebHistory");
		}
	}
}

namespace ScreenTime {
	/// <summary>
	/// Self-applied mapping for STWebpageController.
	/// </summary>
	[STWebpageController_Proxy]
	public sealed class STWebpageController_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public STWebpageController_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an STWebpageController.
			return new STWebpageController ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("STWebpageController");
		}
	}
}

namespace ScriptingBridge {
	/// <summary>
	/// Self-applied mapping for the ScriptingBridge application delegate class.
	/// </summary>
	[SBApplicationDelegate_Proxy]
	public sealed class SBApplicationDelegate_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SBApplicationDelegate_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in the managed delegate class, not in the protocol wrapper used by
			// ISBApplicationDelegate_Proxy further down.
			return new SBApplicationDelegate ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			// Prefixed delegate name, following the same "Microsoft_macOS__<namespace>_<type>"
			// form.
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("Microsoft_macOS__ScriptingBridge_SBApplicationDelegate");
		}
	}
}

namespace ScriptingBridge {
	/// <summary>
	/// Self-applied mapping for SBElementArray.
	/// </summary>
	[SBElementArray_Proxy]
	public sealed class SBElementArray_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SBElementArray_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SBElementArray.
			return new SBElementArray ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SBElementArray");
		}
	}
}

namespace ScriptingBridge {
	/// <summary>
	/// Self-applied mapping for SBObject.
	/// </summary>
	[SBObject_Proxy]
	public sealed class SBObject_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SBObject_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SBObject.
			return new SBObject ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SBObject");
		}
	}
}

namespace ScriptingBridge {
	/// <summary>
	/// Protocol mapping rather than class mapping: it derives from ProtocolProxyAttribute and
	/// identifies its target by protocol name instead of by class handle.
	/// </summary>
	[ISBApplicationDelegate_Proxy]
	public sealed class ISBApplicationDelegate_Proxy : ObjCRuntime.ProtocolProxyAttribute {
		public ISBApplicationDelegate_Proxy () {}
		/// <summary>
		/// Takes the handle plus a bool and passes both, unchanged and in the same order, to the
		/// wrapper constructor; the result is typed as INativeObject rather than NSObject.
		/// </summary>
		public override ObjCRuntime.INativeObject CreateObject (nint v, bool w) {
			return new SBApplicationDelegateWrapper ((ObjCRuntime.NativeHandle) v, w);
		}

		/// <summary>
		/// The protocol name is the managed interface name without its leading "I"; it must match
		/// the native protocol name exactly.
		/// </summary>
		public override string GetProtocolName () {
			return "SBApplicationDelegate";
		}
	}
}

namespace ScriptingBridge {
	/// <summary>
	/// Self-applied mapping for SBApplication.
	/// </summary>
	[SBApplication_Proxy]
	public sealed class SBApplication_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SBApplication_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SBApplication.
			return new SBApplication ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SBApplication");
		}
	}
}

namespace ScriptingBridge__SBApplication {
	/// <summary>
	/// Mapping for a nested helper of SBApplication. It sits in its own namespace, and its
	/// CreateObject and flag both differ from every other NSObjectProxyAttribute mapping here.
	/// </summary>
	[_SBApplicationDelegate_Proxy]
	public sealed class _SBApplicationDelegate_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public _SBApplicationDelegate_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Returns null instead of constructing a wrapper, so a caller gets no managed object
			// from this mapping and has to handle null.
			return null;
		}
	
		public override nint GetClassHandle (ref bool v) {
			// This is the only mapping in the file that sets v to true. The native name joins the
			// namespace and type with underscores in a pattern that differs from this namespace's
			// spelling, so it must be copied exactly as it stands.
			v = true; return (nint) ObjCRuntime.Class.GetHandle ("ScriptingBridge_SBApplication__SBApplicationDelegate");
		}
	}
}

namespace SecurityInterface {
	/// <summary>
	/// Self-applied mapping for the sheet-did-end dispatcher.
	/// </summary>
	[SecurityInterfaceSheetDidEndDispatcher_Proxy]
	public sealed class SecurityInterfaceSheetDidEndDispatcher_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SecurityInterfaceSheetDidEndDispatcher_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Like _SBApplicationDelegate_Proxy, this returns null rather than a wrapper, although
			// v is still set to false below.
			return null;
		}

		public override nint GetClassHandle (ref bool v) {
			// The native name carries a double-underscore prefix and differs from the managed type
			// name; it is looked up exactly as written.
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("__MonoMac_SecurityInterfaceSheetDidEndDispatcher");
		}
	}
}

namespace SecurityInterface {
	/// <summary>
	/// Self-applied mapping for SFAuthorizationPluginView.
	/// </summary>
	[SFAuthorizationPluginView_Proxy]
	public sealed class SFAuthorizationPluginView_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SFAuthorizationPluginView_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SFAuthorizationPluginView.
			return new SFAuthorizationPluginView ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SFAuthorizationPluginView");
		}
	}
}

namespace SecurityInterface {
	/// <summary>
	/// Self-applied mapping for SFAuthorizationView.
	/// </summary>
	[SFAuthorizationView_Proxy]
	public sealed class SFAuthorizationView_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SFAuthorizationView_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SFAuthorizationView.
			return new SFAuthorizationView ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SFAuthorizationView");
		}
	}
}

namespace SecurityInterface {
	/// <summary>
	/// Self-applied mapping for the authorization view delegate.
	/// </summary>
	[SFAuthorizationViewDelegate_Proxy]
	public sealed class SFAuthorizationViewDelegate_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SFAuthorizationViewDelegate_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in the delegate type.
			return new SFAuthorizationViewDelegate ((ObjCRuntime.NativeHandle) v);
		}

		/// <summary>
		/// Prefixed delegate name under the SecurityInterface namespace segment.
		/// </summary>
		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("Microsoft_macOS__SecurityInterface_SFAuthorizationViewDelegate");
		}
	}
}

namespace SecurityInterface {
	/// <summary>
	/// Self-applied mapping for SFCertificatePanel.
	/// </summary>
	[SFCertificatePanel_Proxy]
	public sealed class SFCertificatePanel_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SFCertificatePanel_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SFCertificatePanel.
			return new SFCertificatePanel ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SFCertificatePanel");
		}
	}
}

namespace SecurityInterface {
	/// <summary>
	/// Self-applied mapping for the certificate panel delegate.
	/// </summary>
	[SFCertificatePanelDelegate_Proxy]
	public sealed class SFCertificatePanelDelegate_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SFCertificatePanelDelegate_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			return new SFCertificatePanelDelegate ((ObjCRuntime.NativeHandle) v);
		}

		/// <summary>
		/// Prefixed delegate name; it must match the native registration exactly.
		/// </summary>
		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("Microsoft_macOS__SecurityInterface_SFCertificatePanelDelegate");
		}
	}
}

namespace SecurityInterface {
	/// <summary>
	/// Self-applied mapping for SFCertificateTrustPanel.
	/// </summary>
	[SFCertificateTrustPanel_Proxy]
	public sealed class SFCertificateTrustPanel_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SFCertificateTrustPanel_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SFCertificateTrustPanel.
			return new SFCertificateTrustPanel ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SFCertificateTrustPanel");
		}
	}
}

namespace SecurityInterface {
	/// <summary>
	/// Self-applied mapping for SFCertificateView.
	/// </summary>
	[SFCertificateView_Proxy]
	public sealed class SFCertificateView_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SFCertificateView_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SFCertificateView.
			return new SFCertificateView ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SFCertificateView");
		}
	}
}

namespace SecurityInterface {
	/// <summary>
	/// Self-applied mapping for SFChooseIdentityPanel.
	/// </summary>
	[SFChooseIdentityPanel_Proxy]
	public sealed class SFChooseIdentityPanel_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SFChooseIdentityPanel_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SFChooseIdentityPanel.
			return new SFChooseIdentityPanel ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SFChooseIdentityPanel");
		}
	}
}

namespace SecurityInterface {
	/// <summary>
	/// Self-applied mapping for the choose-identity panel delegate.
	/// </summary>
	[SFChooseIdentityPanelDelegate_Proxy]
	public sealed class SFChooseIdentityPanelDelegate_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SFChooseIdentityPanelDelegate_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			return new SFChooseIdentityPanelDelegate ((ObjCRuntime.NativeHandle) v);
		}

		/// <summary>
		/// Prefixed delegate name, built from the same scheme as the other SecurityInterface
		/// delegates.
		/// </summary>
		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("Microsoft_macOS__SecurityInterface_SFChooseIdentityPanelDelegate");
		}
	}
}

namespace SecurityInterface {
	/// <summary>
	/// Self-applied mapping for SFKeychainSavePanel.
	/// </summary>
	[SFKeychainSavePanel_Proxy]
	public sealed class SFKeychainSavePanel_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SFKeychainSavePanel_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SFKeychainSavePanel.
			return new SFKeychainSavePanel ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SFKeychainSavePanel");
		}
	}
}

namespace SecurityInterface {
	/// <summary>
	/// Self-applied mapping for SFKeychainSettingsPanel.
	/// </summary>
	[SFKeychainSettingsPanel_Proxy]
	public sealed class SFKeychainSettingsPanel_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SFKeychainSettingsPanel_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SFKeychainSettingsPanel.
			return new SFKeychainSettingsPanel ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SFKeychainSettingsPanel");
		}
	}
}

namespace SecurityUI {
	/// <summary>
	/// Self-applied mapping for SFCertificatePresentation in the SecurityUI namespace.
	/// </summary>
	[SFCertificatePresentation_Proxy]
	public sealed class SFCertificatePresentation_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SFCertificatePresentation_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SFCertificatePresentation.
			return new SFCertificatePresentation ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SFCertificatePresentation");
		}
	}
}

namespace SensitiveContentAnalysis {
	/// <summary>
	/// Self-applied mapping for SCSensitivityAnalysis; it shares the "SC" prefix with
	/// ScreenCaptureKit types but lives in a different namespace.
	/// </summary>
	[SCSensitivityAnalysis_Proxy]
	public sealed class SCSensitivityAnalysis_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCSensitivityAnalysis_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SCSensitivityAnalysis.
			return new SCSensitivityAnalysis ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCSensitivityAnalysis");
		}
	}
}

namespace SensitiveContentAnalysis {
	/// <summary>
	/// Self-applied mapping for SCSensitivityAnalyzer.
	/// </summary>
	[SCSensitivityAnalyzer_Proxy]
	public sealed class SCSensitivityAnalyzer_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SCSensitivityAnalyzer_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SCSensitivityAnalyzer.
			return new SCSensitivityAnalyzer ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SCSensitivityAnalyzer");
		}
	}
}

namespace ServiceManagement {
	/// <summary>
	/// Self-applied mapping for SMAppService.
	/// </summary>
	[SMAppService_Proxy]
	public sealed class SMAppService_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SMAppService_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SMAppService.
			return new SMAppService ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SMAppService");
		}
	}
}

namespace SharedWithYou {
	/// <summary>
	/// Protocol mapping for the collaboration view delegate, the first of the SharedWithYou
	/// protocol entries.
	/// </summary>
	[ISWCollaborationViewDelegate_Proxy]
	public sealed class ISWCollaborationViewDelegate_Proxy : ObjCRuntime.ProtocolProxyAttribute {
		public ISWCollaborationViewDelegate_Proxy () {}
		public override ObjCRuntime.INativeObject CreateObject (nint v, bool w) {
			// Passes the handle and the bool straight to the protocol wrapper's constructor.
			return new SWCollaborationViewDelegateWrapper ((ObjCRuntime.NativeHandle) v, w);
		}

		/// <summary>
		/// Protocol name without the leading "I" of the managed interface.
		/// </summary>
		public override string GetProtocolName () {
			return "SWCollaborationViewDelegate";
		}
	}
}

namespace SharedWithYou {
	/// <summary>
	/// Protocol mapping for the highlight center delegate.
	/// </summary>
	[ISWHighlightCenterDelegate_Proxy]
	public sealed class ISWHighlightCenterDelegate_Proxy : ObjCRuntime.ProtocolProxyAttribute {
		public ISWHighlightCenterDelegate_Proxy () {}
		public override ObjCRuntime.INativeObject CreateObject (nint v, bool w) {
			// Builds the protocol wrapper from the handle and the unchanged bool.
			return new SWHighlightCenterDelegateWrapper ((ObjCRuntime.NativeHandle) v, w);
		}

		public override string GetProtocolName () {
			return "SWHighlightCenterDelegate";
		}
	}
}

namespace SharedWithYou {
	/// <summary>
	/// Protocol mapping for highlight events; the concrete event classes further down each have
	/// their own class mappings.
	/// </summary>
	[ISWHighlightEvent_Proxy]
	public sealed class ISWHighlightEvent_Proxy : ObjCRuntime.ProtocolProxyAttribute {
		public ISWHighlightEvent_Proxy () {}
		public override ObjCRuntime.INativeObject CreateObject (nint v, bool w) {
			// Builds the event protocol wrapper; it is typed as INativeObject, so it need not
			// derive from NSObject.
			return new SWHighlightEventWrapper ((ObjCRuntime.NativeHandle) v, w);
		}

		public override string GetProtocolName () {
			return "SWHighlightEvent";
		}
	}
}

namespace SharedWithYou {
	/// <summary>
	/// Self-applied mapping for SWAttributionView.
	/// </summary>
	[SWAttributionView_Proxy]
	public sealed class SWAttributionView_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SWAttributionView_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SWAttributionView.
			return new SWAttributionView ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SWAttributionView");
		}
	}
}

namespace SharedWithYou {
	/// <summary>
	/// Self-applied mapping for SWCollaborationHighlight.
	/// </summary>
	[SWCollaborationHighlight_Proxy]
	public sealed class SWCollaborationHighlight_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SWCollaborationHighlight_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SWCollaborationHighlight.
			return new SWCollaborationHighlight ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SWCollaborationHighlight");
		}
	}
}

namespace SharedWithYou {
	/// <summary>
	/// Self-applied mapping for SWCollaborationView.
	/// </summary>
	[SWCollaborationView_Proxy]
	public sealed class SWCollaborationView_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SWCollaborationView_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SWCollaborationView.
			return new SWCollaborationView ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SWCollaborationView");
		}
	}
}

namespace SharedWithYou {
	/// <summary>
	/// Class mapping for the collaboration view delegate; it sits alongside the protocol mapping
	/// ISWCollaborationViewDelegate_Proxy for the same name.
	/// </summary>
	[SWCollaborationViewDelegate_Proxy]
	public sealed class SWCollaborationViewDelegate_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SWCollaborationViewDelegate_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			return new SWCollaborationViewDelegate ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			// The prefixed class name here differs from the protocol name returned by the protocol
			// mapping, so the two lookups stay distinct.
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("Microsoft_macOS__SharedWithYou_SWCollaborationViewDelegate");
		}
	}
}

namespace SharedWithYou {
	/// <summary>
	/// Self-applied mapping for SWHighlight.
	/// </summary>
	[SWHighlight_Proxy]
	public sealed class SWHighlight_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SWHighlight_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SWHighlight.
			return new SWHighlight ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SWHighlight");
		}
	}
}

namespace SharedWithYou {
	/// <summary>
	/// Self-applied mapping for SWHighlightCenter.
	/// </summary>
	[SWHighlightCenter_Proxy]
	public sealed class SWHighlightCenter_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SWHighlightCenter_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SWHighlightCenter.
			return new SWHighlightCenter ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SWHighlightCenter");
		}
	}
}

namespace SharedWithYou {
	/// <summary>
	/// Class mapping for the highlight center delegate, which pairs with the
	/// ISWHighlightCenterDelegate_Proxy protocol mapping.
	/// </summary>
	[SWHighlightCenterDelegate_Proxy]
	public sealed class SWHighlightCenterDelegate_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SWHighlightCenterDelegate_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			return new SWHighlightCenterDelegate ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			// Prefixed delegate class name, distinct from the plain protocol name.
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("Microsoft_macOS__SharedWithYou_SWHighlightCenterDelegate");
		}
	}
}

namespace SharedWithYou {
	/// <summary>
	/// Self-applied mapping for SWHighlightChangeEvent.
	/// </summary>
	[SWHighlightChangeEvent_Proxy]
	public sealed class SWHighlightChangeEvent_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SWHighlightChangeEvent_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SWHighlightChangeEvent.
			return new SWHighlightChangeEvent ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SWHighlightChangeEvent");
		}
	}
}

namespace SharedWithYou {
	/// <summary>
	/// Self-applied mapping for SWHighlightMembershipEvent.
	/// </summary>
	[SWHighlightMembershipEvent_Proxy]
	public sealed class SWHighlightMembershipEvent_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SWHighlightMembershipEvent_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SWHighlightMembershipEvent.
			return new SWHighlightMembershipEvent ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SWHighlightMembershipEvent");
		}
	}
}

namespace SharedWithYou {
	/// <summary>
	/// Self-applied mapping for SWHighlightMentionEvent.
	/// </summary>
	[SWHighlightMentionEvent_Proxy]
	public sealed class SWHighlightMentionEvent_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SWHighlightMentionEvent_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SWHighlightMentionEvent.
			return new SWHighlightMentionEvent ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SWHighlightMentionEvent");
		}
	}
}

namespace SharedWithYou {
	/// <summary>
	/// Self-applied mapping for SWHighlightPersistenceEvent.
	/// </summary>
	[SWHighlightPersistenceEvent_Proxy]
	public sealed class SWHighlightPersistenceEvent_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SWHighlightPersistenceEvent_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SWHighlightPersistenceEvent.
			return new SWHighlightPersistenceEvent ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SWHighlightPersistenceEvent");
		}
	}
}

namespace SharedWithYou {
	/// <summary>
	/// Self-applied mapping for SWRemoveParticipantAlert, the last entry in the file.
	/// </summary>
	[SWRemoveParticipantAlert_Proxy]
	public sealed class SWRemoveParticipantAlert_Proxy : ObjCRuntime.NSObjectProxyAttribute {
		public SWRemoveParticipantAlert_Proxy () {}
		public override Foundation.NSObject? CreateObject (nint v) {
			// Wraps the handle in an SWRemoveParticipantAlert.
			return new SWRemoveParticipantAlert ((ObjCRuntime.NativeHandle) v);
		}

		public override nint GetClassHandle (ref bool v) {
			// Unprefixed framework name; v is set to false as in the other plain class mappings.
			v = false; return (nint) ObjCRuntime.Class.GetHandle ("SWRemoveParticipantAlert");
		}
	}
}
