/*
 * Turns raw native handle values into managed wrapper objects, one wrapper type per proxy class.
 * Each sealed class derives from INativeObjectProxyAttribute and carries itself as an attribute,
 * and its CreateObject override casts the incoming nint to NativeHandle and passes it, with the
 * bool flag unchanged, to one wrapper constructor. The classes hold no fields and never call one
 * another, so the order of calls is set entirely by whoever reads the attribute and calls
 * CreateObject. Every call constructs a new wrapper, and whatever the constructor does with a zero
 * handle or with the flag is left to it.
 */
using ObjCRuntime;

namespace CoreImage {

	/// <summary>
	/// The class applies itself as an attribute, which compiles only because its base chain reaches
	/// System.Attribute; reading this type's custom attributes therefore yields an instance whose
	/// CreateObject builds the matching wrapper.
	/// </summary>
	[CIColorCubeWithColorSpaceProtocolWrapper_Proxy]
	sealed public class CIColorCubeWithColorSpaceProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		/// <summary>
		/// nint and NativeHandle are both pointer-sized, so the explicit cast keeps the full value
		/// on 32- and 64-bit builds; for example, v = 0x7F00 becomes a handle holding 0x7F00.
		/// </summary>
		public override INativeObject CreateObject (nint v, bool w)
		{
			// No check happens on v here, so a zero handle reaches the wrapper constructor as is,
			// and that constructor alone decides whether it is accepted.
			return new CIColorCubeWithColorSpaceProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIColorCurvesProtocolWrapper_Proxy]
	sealed public class CIColorCurvesProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		/// <summary>
		/// w is forwarded untouched as the constructor's second argument; this proxy attaches no
		/// meaning to it and never inspects it.
		/// </summary>
		public override INativeObject CreateObject (nint v, bool w)
		{
			// A new wrapper is built on every call, so two calls with the same handle give two
			// distinct objects rather than one shared instance.
			return new CIColorCurvesProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// Being sealed, this CreateObject cannot be overridden again; another wrapper type needs its
	/// own proxy class, not a subclass of this one.
	/// </summary>
	[CIColorInvertProtocolWrapper_Proxy]
	sealed public class CIColorInvertProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The result is typed as INativeObject, so callers must cast to the concrete wrapper
			// before using members beyond that interface.
			return new CIColorInvertProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// The proxy has no fields, so one attribute instance can be reused for any number of
	/// CreateObject calls without carrying anything between them.
	/// </summary>
	[CIColorMapProtocolWrapper_Proxy]
	sealed public class CIColorMapProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Argument order matters: the handle goes first and the flag second, matching the
			// two-argument constructor each wrapper exposes here.
			return new CIColorMapProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// The attribute on the class and the type it constructs must name the same wrapper family, or
	/// a lookup by attribute would produce the wrong wrapper.
	/// </summary>
	[CIColorMatrixProtocolWrapper_Proxy]
	sealed public class CIColorMatrixProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Any exception thrown by the wrapper constructor is not caught here and propagates
			// straight out of CreateObject to its caller.
			return new CIColorMatrixProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// Same shape as every proxy above; only the constructed type changes, so a change to the
	/// CreateObject signature must be made in each class.
	/// </summary>
	[CIColorMonochromeProtocolWrapper_Proxy]
	sealed public class CIColorMonochromeProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// With v = 0 and w = false the call still constructs a wrapper; this method adds no
			// early return for a null handle.
			return new CIColorMonochromeProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// The override is public because it replaces a public member of the base proxy attribute type
	/// and cannot narrow its access.
	/// </summary>
	[CIColorPolynomialProtocolWrapper_Proxy]
	sealed public class CIColorPolynomialProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The handle and flag flow through in one expression; nothing is stored on the proxy
			// before or after construction.
			return new CIColorPolynomialProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// Sealed and stateless, this proxy behaves the same for every caller and every handle value.
	/// </summary>
	[CIColorPosterizeProtocolWrapper_Proxy]
	sealed public class CIColorPosterizeProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Only the handle is converted; w keeps its bool type and value all the way into the
			// constructor.
			return new CIColorPosterizeProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// Kept separate from the plain threshold proxy below; each proxy constructs only its own
	/// wrapper and never delegates to the other.
	/// </summary>
	[CIColorThresholdOtsuProtocolWrapper_Proxy]
	sealed public class CIColorThresholdOtsuProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// A negative nint is a legal input as far as this cast goes, because NativeHandle
			// holds the raw value without range checks here.
			return new CIColorThresholdOtsuProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// Paired in name with the Otsu variant above, but the two share no code; editing one leaves
	/// the other unchanged.
	/// </summary>
	[CIColorThresholdProtocolWrapper_Proxy]
	sealed public class CIColorThresholdProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The constructed wrapper is returned directly, with no caching, registration or
			// lookup of earlier wrappers for the same handle.
			return new CIColorThresholdProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// Reflection creates this attribute instance with its implicit parameterless constructor,
	/// since the attribute usage above passes no arguments.
	/// </summary>
	[CIColumnAverageProtocolWrapper_Proxy]
	sealed public class CIColumnAverageProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// CreateObject is the only member, so this class's whole job is this one constructor
			// call.
			return new CIColumnAverageProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// Like the proxies before it, this one holds no state, so calling order between different
	/// proxies has no effect on results.
	/// </summary>
	[CIComicEffectProtocolWrapper_Proxy]
	sealed public class CIComicEffectProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The flag passes through unchanged, so true in gives true to the constructor and
			// false in gives false.
			return new CIComicEffectProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CICompositeOperationProtocolWrapper_Proxy]
	sealed public class CICompositeOperationProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Casting happens before construction, so the constructor always receives a
			// NativeHandle, never a raw nint.
			return new CICompositeOperationProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// Nothing here validates that the handle points to an object of the expected native kind; the
	/// wrapper receives whatever value was given.
	/// </summary>
	[CIConvertLabProtocolWrapper_Proxy]
	sealed public class CIConvertLabProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			return new CIConvertLabProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// A new proxy for another wrapper type can copy this block, renaming both the attribute and
	/// the class so that they stay identical.
	/// </summary>
	[CIConvolutionProtocolWrapper_Proxy]
	sealed public class CIConvolutionProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// If the constructor fails, no partial wrapper is returned; the exception replaces the
			// return value.
			return new CIConvolutionProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// Each transition proxy in this file builds only its own wrapper; none of them shares a base
	/// other than INativeObjectProxyAttribute.
	/// </summary>
	[CICopyMachineTransitionProtocolWrapper_Proxy]
	sealed public class CICopyMachineTransitionProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			return new CICopyMachineTransitionProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// The wrapper built here receives the same two arguments as every other wrapper in this file,
	/// with nothing specific to its type.
	/// </summary>
	[CICoreMLModelProtocolWrapper_Proxy]
	sealed public class CICoreMLModelProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			return new CICoreMLModelProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// The attribute and the class share one name, which is what lets a lookup by type find this
	/// exact factory.
	/// </summary>
	[CICrystallizeProtocolWrapper_Proxy]
	sealed public class CICrystallizeProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			return new CICrystallizeProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// No parameters beyond the handle and flag are available, so any extra configuration the
	/// wrapper needs must come from the native object itself.
	/// </summary>
	[CIDepthOfFieldProtocolWrapper_Proxy]
	sealed public class CIDepthOfFieldProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			return new CIDepthOfFieldProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// Independent of the reverse-named proxy further down; each builds its own wrapper type and
	/// shares no code with the other.
	/// </summary>
	[CIDepthToDisparityProtocolWrapper_Proxy]
	sealed public class CIDepthToDisparityProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			return new CIDepthToDisparityProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIDiscBlurProtocolWrapper_Proxy]
	sealed public class CIDiscBlurProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Returns the interface type even though a concrete wrapper is created, so overload
			// resolution at the call site sees only INativeObject.
			return new CIDiscBlurProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// The longer class name does not change behavior; this proxy follows the same
	/// cast-then-construct path as its neighbors.
	/// </summary>
	[CIDisintegrateWithMaskTransitionProtocolWrapper_Proxy]
	sealed public class CIDisintegrateWithMaskTransitionProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			return new CIDisintegrateWithMaskTransitionProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIDisparityToDepthProtocolWrapper_Proxy]
	sealed public class CIDisparityToDepthProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Same handle-to-wrapper path as the depth proxy above, run in the opposite naming
			// direction but with identical code.
			return new CIDisparityToDepthProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIDisplacementDistortionProtocolWrapper_Proxy]
	sealed public class CIDisplacementDistortionProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// For example, v = 0x2A and w = true yield a wrapper built from a handle holding 0x2A
			// together with true.
			return new CIDisplacementDistortionProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIDissolveTransitionProtocolWrapper_Proxy]
	sealed public class CIDissolveTransitionProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Each invocation allocates a new managed object, so repeated calls for one handle add
			// a new allocation each time.
			return new CIDissolveTransitionProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIDistanceGradientFromRedMaskProtocolWrapper_Proxy]
	sealed public class CIDistanceGradientFromRedMaskProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The method body is a single expression, so there is no place where a partly built
			// wrapper could leak out.
			return new CIDistanceGradientFromRedMaskProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIDitherProtocolWrapper_Proxy]
	sealed public class CIDitherProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// As with the other proxies, a zero handle is not rejected at this level.
			return new CIDitherProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIDocumentEnhancerProtocolWrapper_Proxy]
	sealed public class CIDocumentEnhancerProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Exceptions from the wrapper constructor are the only way this method can fail; the
			// cast itself cannot throw.
			return new CIDocumentEnhancerProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIDotScreenProtocolWrapper_Proxy]
	sealed public class CIDotScreenProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The flag is not checked against the handle; any combination of the two is passed
			// through.
			return new CIDotScreenProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// Attribute and class must be renamed together; a mismatch would still compile but attach a
	/// different factory to this type.
	/// </summary>
	[CIDrosteProtocolWrapper_Proxy]
	sealed public class CIDrosteProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			return new CIDrosteProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIEdgePreserveUpsampleProtocolWrapper_Proxy]
	sealed public class CIEdgePreserveUpsampleProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The returned object is typed as INativeObject, the same return type every proxy in
			// this file uses.
			return new CIEdgePreserveUpsampleProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIEdgesProtocolWrapper_Proxy]
	sealed public class CIEdgesProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Stateless factory: the result depends only on v and w, never on earlier calls.
			return new CIEdgesProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIEdgeWorkProtocolWrapper_Proxy]
	sealed public class CIEdgeWorkProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The constructor is reached with exactly the handle passed in; nothing is adjusted or
			// offset.
			return new CIEdgeWorkProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIEightfoldReflectedTileProtocolWrapper_Proxy]
	sealed public class CIEightfoldReflectedTileProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// One call yields one wrapper; there is no pooling or reuse of wrapper objects here.
			return new CIEightfoldReflectedTileProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIExposureAdjustProtocolWrapper_Proxy]
	sealed public class CIExposureAdjustProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// With v holding the largest pointer-sized value, the cast still succeeds because
			// NativeHandle matches the width of nint.
			return new CIExposureAdjustProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIFalseColorProtocolWrapper_Proxy]
	sealed public class CIFalseColorProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Ownership of the returned wrapper passes to the caller; this proxy keeps no
			// reference to it.
			return new CIFalseColorProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// Same factory shape even though the wrapper name lacks Protocol; the handle and flag contract
	/// is identical to the protocol proxies.
	/// </summary>
	[CIFilterConstructorWrapper_Proxy]
	sealed public class CIFilterConstructorWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			return new CIFilterConstructorWrapper ((NativeHandle) v, w);
		}
	}

	[CIFilterProtocolWrapper_Proxy]
	sealed public class CIFilterProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Unlike the constructor-wrapper proxy above, this builds the filter protocol wrapper;
			// the two proxies are unrelated beyond their shared base.
			return new CIFilterProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIFlashTransitionProtocolWrapper_Proxy]
	sealed public class CIFlashTransitionProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Construction runs on the caller's thread, because nothing here defers or dispatches
			// the work.
			return new CIFlashTransitionProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIFourCoordinateGeometryFilterProtocolWrapper_Proxy]
	sealed public class CIFourCoordinateGeometryFilterProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// No handle arithmetic occurs, so a handle for any native object is forwarded exactly
			// as received.
			return new CIFourCoordinateGeometryFilterProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIFourfoldReflectedTileProtocolWrapper_Proxy]
	sealed public class CIFourfoldReflectedTileProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The three fourfold proxies here are independent copies of one pattern; changing one
			// leaves the others as they were.
			return new CIFourfoldReflectedTileProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIFourfoldRotatedTileProtocolWrapper_Proxy]
	sealed public class CIFourfoldRotatedTileProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// A null reference cannot arrive here, because v is a value type; the only empty case
			// is a zero handle.
			return new CIFourfoldRotatedTileProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIFourfoldTranslatedTileProtocolWrapper_Proxy]
	sealed public class CIFourfoldTranslatedTileProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The wrapper's constructor sees the flag exactly as given; defaults are never
			// substituted.
			return new CIFourfoldTranslatedTileProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIGaborGradientsProtocolWrapper_Proxy]
	sealed public class CIGaborGradientsProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Any failure comes from the wrapper constructor, not from this proxy's own logic.
			return new CIGaborGradientsProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIGammaAdjustProtocolWrapper_Proxy]
	sealed public class CIGammaAdjustProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Calling CreateObject twice with the same arguments creates two wrappers over one
			// handle.
			return new CIGammaAdjustProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIGaussianBlurProtocolWrapper_Proxy]
	sealed public class CIGaussianBlurProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Returns at once after construction; nothing else runs in this method.
			return new CIGaussianBlurProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIGaussianGradientProtocolWrapper_Proxy]
	sealed public class CIGaussianGradientProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The handle passes through the explicit NativeHandle conversion before reaching the
			// constructor, as in every proxy here.
			return new CIGaussianGradientProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIGlassDistortionProtocolWrapper_Proxy]
	sealed public class CIGlassDistortionProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// No type test on the native object is made, so handing over the wrong handle is not
			// detected at this level.
			return new CIGlassDistortionProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIGlassLozengeProtocolWrapper_Proxy]
	sealed public class CIGlassLozengeProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The proxy keeps nothing between calls, so reuse of one attribute instance is
			// harmless.
			return new CIGlassLozengeProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIGlideReflectedTileProtocolWrapper_Proxy]
	sealed public class CIGlideReflectedTileProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The result is returned as the interface; callers needing the concrete wrapper must
			// cast.
			return new CIGlideReflectedTileProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIGloomProtocolWrapper_Proxy]
	sealed public class CIGloomProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// w reaches the constructor unchanged whichever value it holds.
			return new CIGloomProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIHatchedScreenProtocolWrapper_Proxy]
	sealed public class CIHatchedScreenProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Each call allocates; callers that need one wrapper per handle must keep track of
			// that themselves.
			return new CIHatchedScreenProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIHeightFieldFromMaskProtocolWrapper_Proxy]
	sealed public class CIHeightFieldFromMaskProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// A zero v is forwarded like any other value.
			return new CIHeightFieldFromMaskProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIHexagonalPixellateProtocolWrapper_Proxy]
	sealed public class CIHexagonalPixellateProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Constructor exceptions propagate out uncaught.
			return new CIHexagonalPixellateProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIHighlightShadowAdjustProtocolWrapper_Proxy]
	sealed public class CIHighlightShadowAdjustProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Only the wrapper type differs from its neighbors; the cast and argument order are
			// the same.
			return new CIHighlightShadowAdjustProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIHistogramDisplayProtocolWrapper_Proxy]
	sealed public class CIHistogramDisplayProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The handle value is preserved bit for bit through the cast.
			return new CIHistogramDisplayProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIHoleDistortionProtocolWrapper_Proxy]
	sealed public class CIHoleDistortionProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// No state is touched, so calls in any order give the same results.
			return new CIHoleDistortionProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIHueAdjustProtocolWrapper_Proxy]
	sealed public class CIHueAdjustProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The flag is passed on without being interpreted.
			return new CIHueAdjustProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIHueSaturationValueGradientProtocolWrapper_Proxy]
	sealed public class CIHueSaturationValueGradientProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Construction and return happen in one step, with no intermediate storage.
			return new CIHueSaturationValueGradientProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// Same cast-then-construct shape as the protocol proxies, applied here to an input wrapper
	/// rather than a protocol wrapper.
	/// </summary>
	[CIImageProcessorInputWrapper_Proxy]
	sealed public class CIImageProcessorInputWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			return new CIImageProcessorInputWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// Mirrors the input proxy above, but the two share no code; each builds only its own wrapper.
	/// </summary>
	[CIImageProcessorOutputWrapper_Proxy]
	sealed public class CIImageProcessorOutputWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			return new CIImageProcessorOutputWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// Follows the same pattern: the handle is cast and the flag forwarded, with nothing added for
	/// this wrapper type.
	/// </summary>
	[CIImageProviderWrapper_Proxy]
	sealed public class CIImageProviderWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			return new CIImageProviderWrapper ((NativeHandle) v, w);
		}
	}

	[CIKaleidoscopeProtocolWrapper_Proxy]
	sealed public class CIKaleidoscopeProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Returns a new instance per call, like every proxy here.
			return new CIKaleidoscopeProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIKeystoneCorrectionCombinedProtocolWrapper_Proxy]
	sealed public class CIKeystoneCorrectionCombinedProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The three keystone proxies are separate copies; a change to one must be repeated in
			// the others by hand.
			return new CIKeystoneCorrectionCombinedProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIKeystoneCorrectionHorizontalProtocolWrapper_Proxy]
	sealed public class CIKeystoneCorrectionHorizontalProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Same arguments and order as the combined variant above.
			return new CIKeystoneCorrectionHorizontalProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIKeystoneCorrectionVerticalProtocolWrapper_Proxy]
	sealed public class CIKeystoneCorrectionVerticalProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// No validation of v occurs before construction.
			return new CIKeystoneCorrectionVerticalProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CIKMeansProtocolWrapper_Proxy]
	sealed public class CIKMeansProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The flag reaches the constructor unchanged.
			return new CIKMeansProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CILabDeltaEProtocolWrapper_Proxy]
	sealed public class CILabDeltaEProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Exceptions from construction are not handled here.
			return new CILabDeltaEProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CILanczosScaleTransformProtocolWrapper_Proxy]
	sealed public class CILanczosScaleTransformProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The cast keeps the full pointer-sized value.
			return new CILanczosScaleTransformProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CILenticularHaloGeneratorProtocolWrapper_Proxy]
	sealed public class CILenticularHaloGeneratorProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// Every call builds a new wrapper object.
			return new CILenticularHaloGeneratorProtocolWrapper ((NativeHandle) v, w);
		}
	}

	[CILightTunnelProtocolWrapper_Proxy]
	sealed public class CILightTunnelProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// The handle and flag pass straight through to the constructor.
			return new CILightTunnelProtocolWrapper ((NativeHandle) v, w);
		}
	}

	/// <summary>
	/// The last proxy in the file follows the same pattern: its attribute and class name match, and
	/// its constructor takes the handle and flag.
	/// </summary>
	[CILinearGradientProtocolWrapper_Proxy]
	sealed public class CILinearGradientProtocolWrapper_Proxy : INativeObjectProxyAttribute {
		public override INativeObject CreateObject (nint v, bool w)
		{
			// A zero handle and either flag value are forwarded as is, exactly as in every earlier
			// proxy.
			return new CILinearGradientProtocolWrapper ((NativeHandle) v, w);
		}
	}
}
