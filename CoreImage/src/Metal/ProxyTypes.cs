/*
 * Turns a raw pointer-sized native value into a managed object, with one factory class per target
 * type across the Metal, MetalFX, MetalKit, MetalPerformanceShaders, MetricKit and ModelIO
 * namespaces. Every class is sealed, derives from INativeObjectProxyAttribute, is applied to
 * itself as an attribute, has an empty parameterless constructor and overrides CreateObject.
 * CreateObject casts the incoming nint to NativeHandle and passes it, with the unchanged bool, to
 * the constructor of its one target type, returning the result as INativeObject. The classes share
 * no state and need no call order, and each call builds a new instance.
 */
namespace Metal
{
	/// <summary>
	/// The class carries itself as an attribute, so reflection over this type finds an
	/// INativeObjectProxyAttribute instance of the same type. The empty constructor below is what
	/// lets the argument-free bracket form compile.
	/// </summary>
	[global::Metal.MTLDrawableWrapper_Proxy]
	public sealed class MTLDrawableWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		/// <summary>
		/// Takes no arguments and sets no fields, so all instances behave alike and one instance
		/// can serve any number of CreateObject calls.
		/// </summary>
		public MTLDrawableWrapper_Proxy ()
		{
		}

		/// <summary>
		/// Overrides the base factory. v is the raw pointer-sized value, and w is forwarded
		/// untouched as the second constructor argument, so whatever it selects happens inside the
		/// MTLDrawableWrapper constructor.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// This method adds no check before the cast, so a zero v reaches the constructor as
			// is. The constructed type must convert to INativeObject for this return to compile.
			return new global::Metal.MTLDrawableWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLDynamicLibraryWrapper_Proxy]
	public sealed class MTLDynamicLibraryWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLDynamicLibraryWrapper_Proxy ()
		{
		}

		/// <summary>
		/// Nothing is cached, so two calls with the same v yield two separate
		/// MTLDynamicLibraryWrapper objects.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLDynamicLibraryWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLEventWrapper_Proxy]
	public sealed class MTLEventWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLEventWrapper_Proxy ()
		{
		}

		/// <summary>
		/// MTLEventWrapper here and MTLSharedEventWrapper further down have separate proxies, and
		/// neither derives from the other. The proxy that is consulted decides which of the two
		/// types a handle becomes.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLEventWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLFenceWrapper_Proxy]
	public sealed class MTLFenceWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLFenceWrapper_Proxy ()
		{
		}

		/// <summary>
		/// The MTLFenceWrapper comes back typed as INativeObject, so a caller must cast it to reach
		/// fence-specific members.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLFenceWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLFunctionHandleWrapper_Proxy]
	public sealed class MTLFunctionHandleWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLFunctionHandleWrapper_Proxy ()
		{
		}

		/// <summary>
		/// The bool w is only handed on and never examined here, so its effect lives entirely in
		/// the MTLFunctionHandleWrapper constructor.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLFunctionHandleWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLFunctionLogDebugLocationWrapper_Proxy]
	public sealed class MTLFunctionLogDebugLocationWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLFunctionLogDebugLocationWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This factory does no validation of its own, so any error for a bad handle can come only
		/// from the constructor it calls.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLFunctionLogDebugLocationWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLFunctionLogWrapper_Proxy]
	public sealed class MTLFunctionLogWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLFunctionLogWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This proxy is separate from the debug-location proxy above: a handle passed here always
		/// becomes an MTLFunctionLogWrapper.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLFunctionLogWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLFunctionStitchingAttributeWrapper_Proxy]
	public sealed class MTLFunctionStitchingAttributeWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLFunctionStitchingAttributeWrapper_Proxy ()
		{
		}

		/// <summary>
		/// The override has no branches, so the output type is fixed no matter what v or w hold.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLFunctionStitchingAttributeWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLFunctionStitchingNodeWrapper_Proxy]
	public sealed class MTLFunctionStitchingNodeWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLFunctionStitchingNodeWrapper_Proxy ()
		{
		}

		/// <summary>
		/// Because the class holds no state, concurrent calls on one proxy instance share nothing
		/// but the arguments each call passes.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLFunctionStitchingNodeWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLFunctionWrapper_Proxy]
	public sealed class MTLFunctionWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLFunctionWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This proxy builds MTLFunctionWrapper directly. The MTLFunctionHandleWrapper proxy is a
		/// distinct class and is not reached from here.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLFunctionWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLHeapWrapper_Proxy]
	public sealed class MTLHeapWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLHeapWrapper_Proxy ()
		{
		}

		/// <summary>
		/// A zero or otherwise unusual v is passed through, because this method adds no range test
		/// of its own.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLHeapWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLIndirectCommandBufferWrapper_Proxy]
	public sealed class MTLIndirectCommandBufferWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLIndirectCommandBufferWrapper_Proxy ()
		{
		}

		/// <summary>
		/// The class adds no fields, so two instances of this proxy differ only in identity.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLIndirectCommandBufferWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLIndirectComputeCommandWrapper_Proxy]
	public sealed class MTLIndirectComputeCommandWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLIndirectComputeCommandWrapper_Proxy ()
		{
		}

		/// <summary>
		/// Indirect compute and indirect render commands each have their own proxy, and this one
		/// always yields the compute type.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLIndirectComputeCommandWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLIndirectRenderCommandWrapper_Proxy]
	public sealed class MTLIndirectRenderCommandWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLIndirectRenderCommandWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This is the counterpart of the compute proxy above and performs the same
		/// cast-and-forward step for the render type.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLIndirectRenderCommandWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLIntersectionFunctionTableWrapper_Proxy]
	public sealed class MTLIntersectionFunctionTableWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLIntersectionFunctionTableWrapper_Proxy ()
		{
		}

		/// <summary>
		/// Because the class is sealed, no subclass can override this method to redirect
		/// construction to another type.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLIntersectionFunctionTableWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLIOCompressionContext_Proxy]
	public sealed class MTLIOCompressionContext_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLIOCompressionContext_Proxy ()
		{
		}

		/// <summary>
		/// The target name lacks the Wrapper suffix its neighbours share, but the call has the
		/// identical cast-and-forward shape.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLIOCompressionContext ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLLibraryWrapper_Proxy]
	public sealed class MTLLibraryWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLLibraryWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This proxy is independent of the dynamic-library proxy earlier, and which of the two is
		/// used decides the resulting type.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLLibraryWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLLogContainerWrapper_Proxy]
	public sealed class MTLLogContainerWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLLogContainerWrapper_Proxy ()
		{
		}

		/// <summary>
		/// The log container and the log state below use separate proxies with no shared code path.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLLogContainerWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLLogStateWrapper_Proxy]
	public sealed class MTLLogStateWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLLogStateWrapper_Proxy ()
		{
		}

		/// <summary>
		/// As in every factory here, the handle goes in the first position and w in the second.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLLogStateWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLObjectPayloadBindingWrapper_Proxy]
	public sealed class MTLObjectPayloadBindingWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLObjectPayloadBindingWrapper_Proxy ()
		{
		}

		/// <summary>
		/// The binding proxies for object payload, tensor, texture and threadgroup each build only
		/// their own type.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLObjectPayloadBindingWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLParallelRenderCommandEncoderWrapper_Proxy]
	public sealed class MTLParallelRenderCommandEncoderWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLParallelRenderCommandEncoderWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This target differs from the render command encoder proxy further down, although the two
		/// bodies have the same form.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLParallelRenderCommandEncoderWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLRasterizationRateMapWrapper_Proxy]
	public sealed class MTLRasterizationRateMapWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLRasterizationRateMapWrapper_Proxy ()
		{
		}

		/// <summary>
		/// Each call makes a fresh instance, so reference comparison between the results of two
		/// calls is false even for equal v.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLRasterizationRateMapWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLRenderCommandEncoderWrapper_Proxy]
	public sealed class MTLRenderCommandEncoderWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLRenderCommandEncoderWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This proxy is not related by inheritance to the parallel encoder proxy, though both
		/// follow the same two-step body.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLRenderCommandEncoderWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLRenderPipelineStateWrapper_Proxy]
	public sealed class MTLRenderPipelineStateWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLRenderPipelineStateWrapper_Proxy ()
		{
		}

		/// <summary>
		/// The cast is evaluated as a constructor argument, so it completes before the
		/// MTLRenderPipelineStateWrapper constructor runs.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLRenderPipelineStateWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLResidencySetWrapper_Proxy]
	public sealed class MTLResidencySetWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLResidencySetWrapper_Proxy ()
		{
		}

		/// <summary>
		/// Neither v nor w is inspected before the MTLResidencySetWrapper constructor is called.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLResidencySetWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLResourceStateCommandEncoderWrapper_Proxy]
	public sealed class MTLResourceStateCommandEncoderWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLResourceStateCommandEncoderWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This is a third encoder target, alongside the render and parallel render encoder
		/// proxies.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLResourceStateCommandEncoderWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLResourceViewPoolWrapper_Proxy]
	public sealed class MTLResourceViewPoolWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLResourceViewPoolWrapper_Proxy ()
		{
		}

		/// <summary>
		/// Resource view pools and texture view pools have separate proxies, and this one is the
		/// resource variant.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLResourceViewPoolWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLResourceWrapper_Proxy]
	public sealed class MTLResourceWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLResourceWrapper_Proxy ()
		{
		}

		/// <summary>
		/// The proxy never inspects the object behind v, so any handle passed here becomes an
		/// MTLResourceWrapper regardless of what it points to.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLResourceWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLSamplerStateWrapper_Proxy]
	public sealed class MTLSamplerStateWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLSamplerStateWrapper_Proxy ()
		{
		}

		/// <summary>
		/// As a state-free class, one instance can build wrappers for every sampler handle it is
		/// given.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLSamplerStateWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLSharedEventWrapper_Proxy]
	public sealed class MTLSharedEventWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLSharedEventWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This proxy is separate from the MTLEventWrapper proxy near the top of the Metal group,
		/// so the same v yields a different type here.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLSharedEventWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLTensorAuxiliaryPlaneWrapper_Proxy]
	public sealed class MTLTensorAuxiliaryPlaneWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLTensorAuxiliaryPlaneWrapper_Proxy ()
		{
		}

		/// <summary>
		/// The tensor, tensor binding and auxiliary plane types each get their own proxy.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLTensorAuxiliaryPlaneWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLTensorBindingWrapper_Proxy]
	public sealed class MTLTensorBindingWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLTensorBindingWrapper_Proxy ()
		{
		}

		/// <summary>
		/// The cast handle and the forwarded flag go straight into the MTLTensorBindingWrapper
		/// constructor.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLTensorBindingWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLTensorWrapper_Proxy]
	public sealed class MTLTensorWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLTensorWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This factory does not involve the tensor binding proxy above.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLTensorWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLTextureBindingWrapper_Proxy]
	public sealed class MTLTextureBindingWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLTextureBindingWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This is one of several binding targets handled by sibling proxies that share this exact
		/// body.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLTextureBindingWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLTextureViewPoolWrapper_Proxy]
	public sealed class MTLTextureViewPoolWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLTextureViewPoolWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This is the counterpart of the resource view pool proxy and performs the same single
		/// construction for the texture pool.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLTextureViewPoolWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLTextureWrapper_Proxy]
	public sealed class MTLTextureWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLTextureWrapper_Proxy ()
		{
		}

		/// <summary>
		/// No class check is made on v, so the caller must pick the matching proxy for the handle
		/// it holds.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLTextureWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLThreadgroupBindingWrapper_Proxy]
	public sealed class MTLThreadgroupBindingWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLThreadgroupBindingWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This factory follows the same cast-and-forward body as the other binding proxies.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLThreadgroupBindingWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace Metal
{
	[global::Metal.MTLVisibleFunctionTableWrapper_Proxy]
	public sealed class MTLVisibleFunctionTableWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLVisibleFunctionTableWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This is the last Metal factory, and it stays separate from the intersection function
		/// table proxy.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::Metal.MTLVisibleFunctionTableWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalFX
{
	[global::MetalFX.MTL4FXFrameInterpolatorWrapper_Proxy]
	public sealed class MTL4FXFrameInterpolatorWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTL4FXFrameInterpolatorWrapper_Proxy ()
		{
		}

		/// <summary>
		/// The MetalFX factories start here with the same shape. MTL4FXFrameInterpolatorWrapper is
		/// a distinct target from MTLFXFrameInterpolatorWrapper below.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalFX.MTL4FXFrameInterpolatorWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalFX
{
	[global::MetalFX.MTL4FXSpatialScalerWrapper_Proxy]
	public sealed class MTL4FXSpatialScalerWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTL4FXSpatialScalerWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This proxy is separate from both MTLFX-prefixed spatial scaler proxies further down.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalFX.MTL4FXSpatialScalerWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalFX
{
	[global::MetalFX.MTL4FXTemporalDenoisedScalerWrapper_Proxy]
	public sealed class MTL4FXTemporalDenoisedScalerWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTL4FXTemporalDenoisedScalerWrapper_Proxy ()
		{
		}

		/// <summary>
		/// Its MTLFX-prefixed temporal denoised scaler counterparts have their own proxies.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalFX.MTL4FXTemporalDenoisedScalerWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalFX
{
	[global::MetalFX.MTL4FXTemporalScalerWrapper_Proxy]
	public sealed class MTL4FXTemporalScalerWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTL4FXTemporalScalerWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This factory builds the MTL4FX temporal scaler from the cast handle and the forwarded
		/// flag.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalFX.MTL4FXTemporalScalerWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalFX
{
	[global::MetalFX.MTLFXFrameInterpolatableScalerWrapper_Proxy]
	public sealed class MTLFXFrameInterpolatableScalerWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLFXFrameInterpolatableScalerWrapper_Proxy ()
		{
		}

		/// <summary>
		/// No base or derived proxy links this class to the scaler proxies around it.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalFX.MTLFXFrameInterpolatableScalerWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalFX
{
	[global::MetalFX.MTLFXFrameInterpolatorBaseWrapper_Proxy]
	public sealed class MTLFXFrameInterpolatorBaseWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLFXFrameInterpolatorBaseWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This proxy builds the Base variant, so the same v passed to the next proxy becomes a
		/// different type.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalFX.MTLFXFrameInterpolatorBaseWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalFX
{
	[global::MetalFX.MTLFXFrameInterpolatorWrapper_Proxy]
	public sealed class MTLFXFrameInterpolatorWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLFXFrameInterpolatorWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This is the non-Base counterpart of the previous proxy.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalFX.MTLFXFrameInterpolatorWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalFX
{
	[global::MetalFX.MTLFXSpatialScalerBaseWrapper_Proxy]
	public sealed class MTLFXSpatialScalerBaseWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLFXSpatialScalerBaseWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This factory builds the Base variant of the spatial scaler.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalFX.MTLFXSpatialScalerBaseWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalFX
{
	[global::MetalFX.MTLFXSpatialScalerWrapper_Proxy]
	public sealed class MTLFXSpatialScalerWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLFXSpatialScalerWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This non-Base spatial scaler type is produced only when this proxy is the one consulted.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalFX.MTLFXSpatialScalerWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalFX
{
	[global::MetalFX.MTLFXTemporalDenoisedScalerBaseWrapper_Proxy]
	public sealed class MTLFXTemporalDenoisedScalerBaseWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLFXTemporalDenoisedScalerBaseWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This factory builds the Base variant of the temporal denoised scaler.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalFX.MTLFXTemporalDenoisedScalerBaseWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalFX
{
	[global::MetalFX.MTLFXTemporalDenoisedScalerWrapper_Proxy]
	public sealed class MTLFXTemporalDenoisedScalerWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLFXTemporalDenoisedScalerWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This factory builds the non-Base temporal denoised scaler, separate from the Base proxy
		/// just above.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalFX.MTLFXTemporalDenoisedScalerWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalFX
{
	[global::MetalFX.MTLFXTemporalScalerBaseWrapper_Proxy]
	public sealed class MTLFXTemporalScalerBaseWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLFXTemporalScalerBaseWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This factory builds the Base variant of the temporal scaler.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalFX.MTLFXTemporalScalerBaseWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalFX
{
	[global::MetalFX.MTLFXTemporalScalerWrapper_Proxy]
	public sealed class MTLFXTemporalScalerWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTLFXTemporalScalerWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This is the last MetalFX factory and builds the non-Base temporal scaler.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalFX.MTLFXTemporalScalerWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalKit
{
	[global::MetalKit.MTKViewDelegateWrapper_Proxy]
	public sealed class MTKViewDelegateWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MTKViewDelegateWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This is the only MetalKit factory here, and it builds MTKViewDelegateWrapper with the
		/// same cast-and-forward step.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalKit.MTKViewDelegateWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalPerformanceShaders
{
	[global::MetalPerformanceShaders.MPSCnnBatchNormalizationDataSourceWrapper_Proxy]
	public sealed class MPSCnnBatchNormalizationDataSourceWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MPSCnnBatchNormalizationDataSourceWrapper_Proxy ()
		{
		}

		/// <summary>
		/// The MetalPerformanceShaders factories begin here. Batch, group and instance
		/// normalization data sources each have a proxy of their own.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalPerformanceShaders.MPSCnnBatchNormalizationDataSourceWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalPerformanceShaders
{
	[global::MetalPerformanceShaders.MPSCnnConvolutionDataSourceWrapper_Proxy]
	public sealed class MPSCnnConvolutionDataSourceWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MPSCnnConvolutionDataSourceWrapper_Proxy ()
		{
		}

		/// <summary>
		/// The convolution data source type is built without any check on v or w.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalPerformanceShaders.MPSCnnConvolutionDataSourceWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalPerformanceShaders
{
	[global::MetalPerformanceShaders.MPSCnnGroupNormalizationDataSourceWrapper_Proxy]
	public sealed class MPSCnnGroupNormalizationDataSourceWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MPSCnnGroupNormalizationDataSourceWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This proxy builds the group normalization data source.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalPerformanceShaders.MPSCnnGroupNormalizationDataSourceWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalPerformanceShaders
{
	[global::MetalPerformanceShaders.MPSCnnInstanceNormalizationDataSourceWrapper_Proxy]
	public sealed class MPSCnnInstanceNormalizationDataSourceWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MPSCnnInstanceNormalizationDataSourceWrapper_Proxy ()
		{
		}

		/// <summary>
		/// This proxy builds the instance normalization data source, which is independent of the
		/// batch and group proxies above.
		/// </summary>
		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			return new global::MetalPerformanceShaders.MPSCnnInstanceNormalizationDataSourceWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalPerformanceShaders
{
	[global::MetalPerformanceShaders.MPSDeviceProviderWrapper_Proxy]
	public sealed class MPSDeviceProviderWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MPSDeviceProviderWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// Like every factory here, it returns a new MPSDeviceProviderWrapper on each call and
			// keeps no reference to it.
			return new global::MetalPerformanceShaders.MPSDeviceProviderWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalPerformanceShaders
{
	[global::MetalPerformanceShaders.MPSHandleWrapper_Proxy]
	public sealed class MPSHandleWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MPSHandleWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// The constructor receives the handle and w in the same order as in all sibling
			// factories.
			return new global::MetalPerformanceShaders.MPSHandleWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalPerformanceShaders
{
	[global::MetalPerformanceShaders.MPSHeapProviderWrapper_Proxy]
	public sealed class MPSHeapProviderWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MPSHeapProviderWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// The heap provider type is built here, separate from the device provider proxy above.
			return new global::MetalPerformanceShaders.MPSHeapProviderWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalPerformanceShaders
{
	[global::MetalPerformanceShaders.MPSImageAllocatorWrapper_Proxy]
	public sealed class MPSImageAllocatorWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MPSImageAllocatorWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// The image allocator and NDArray allocator have separate proxies.
			return new global::MetalPerformanceShaders.MPSImageAllocatorWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalPerformanceShaders
{
	[global::MetalPerformanceShaders.MPSImageSizeEncodingStateWrapper_Proxy]
	public sealed class MPSImageSizeEncodingStateWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MPSImageSizeEncodingStateWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// No state from earlier calls affects the MPSImageSizeEncodingStateWrapper this
			// produces.
			return new global::MetalPerformanceShaders.MPSImageSizeEncodingStateWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalPerformanceShaders
{
	[global::MetalPerformanceShaders.MPSImageTransformProviderWrapper_Proxy]
	public sealed class MPSImageTransformProviderWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MPSImageTransformProviderWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// The image transform provider is built by a direct cast and forward.
			return new global::MetalPerformanceShaders.MPSImageTransformProviderWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalPerformanceShaders
{
	[global::MetalPerformanceShaders.MPSNDArrayAllocatorWrapper_Proxy]
	public sealed class MPSNDArrayAllocatorWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MPSNDArrayAllocatorWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// This is the NDArray counterpart of the image allocator proxy.
			return new global::MetalPerformanceShaders.MPSNDArrayAllocatorWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalPerformanceShaders
{
	[global::MetalPerformanceShaders.MPSnnGramMatrixCallbackWrapper_Proxy]
	public sealed class MPSnnGramMatrixCallbackWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MPSnnGramMatrixCallbackWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// The Gram matrix and loss callback types have separate proxies.
			return new global::MetalPerformanceShaders.MPSnnGramMatrixCallbackWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalPerformanceShaders
{
	[global::MetalPerformanceShaders.MPSNNLossCallbackWrapper_Proxy]
	public sealed class MPSNNLossCallbackWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MPSNNLossCallbackWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// This factory builds the loss callback type with the same body.
			return new global::MetalPerformanceShaders.MPSNNLossCallbackWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalPerformanceShaders
{
	[global::MetalPerformanceShaders.MPSNNPaddingWrapper_Proxy]
	public sealed class MPSNNPaddingWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MPSNNPaddingWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// The padding type is built here, and w passes through unchanged.
			return new global::MetalPerformanceShaders.MPSNNPaddingWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalPerformanceShaders
{
	[global::MetalPerformanceShaders.MPSNNTrainableNodeWrapper_Proxy]
	public sealed class MPSNNTrainableNodeWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MPSNNTrainableNodeWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// The trainable node type is built here, and the proxy adds no checks.
			return new global::MetalPerformanceShaders.MPSNNTrainableNodeWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetalPerformanceShaders
{
	[global::MetalPerformanceShaders.MPSSvgfTextureAllocatorWrapper_Proxy]
	public sealed class MPSSvgfTextureAllocatorWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MPSSvgfTextureAllocatorWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// This is the last MetalPerformanceShaders factory, for the SVGF texture allocator.
			return new global::MetalPerformanceShaders.MPSSvgfTextureAllocatorWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace MetricKit
{
	[global::MetricKit.MXMetricManagerSubscriberWrapper_Proxy]
	public sealed class MXMetricManagerSubscriberWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MXMetricManagerSubscriberWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// This is the only MetricKit factory here, and it builds the subscriber type the same
			// way.
			return new global::MetricKit.MXMetricManagerSubscriberWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace ModelIO
{
	[global::ModelIO.MDLAssetResolverWrapper_Proxy]
	public sealed class MDLAssetResolverWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MDLAssetResolverWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// The ModelIO factories begin here, and this one builds the asset resolver type.
			return new global::ModelIO.MDLAssetResolverWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace ModelIO
{
	[global::ModelIO.MDLComponentWrapper_Proxy]
	public sealed class MDLComponentWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MDLComponentWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// This component factory keeps no state between calls.
			return new global::ModelIO.MDLComponentWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace ModelIO
{
	[global::ModelIO.MDLJointAnimationWrapper_Proxy]
	public sealed class MDLJointAnimationWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MDLJointAnimationWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// The joint animation type is built by the same single expression.
			return new global::ModelIO.MDLJointAnimationWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace ModelIO
{
	[global::ModelIO.MDLLightProbeIrradianceDataSourceWrapper_Proxy]
	public sealed class MDLLightProbeIrradianceDataSourceWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MDLLightProbeIrradianceDataSourceWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// This proxy builds the light probe irradiance data source.
			return new global::ModelIO.MDLLightProbeIrradianceDataSourceWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace ModelIO
{
	[global::ModelIO.MDLMeshBufferAllocatorWrapper_Proxy]
	public sealed class MDLMeshBufferAllocatorWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MDLMeshBufferAllocatorWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// The mesh buffer allocator and the mesh buffer have separate proxies.
			return new global::ModelIO.MDLMeshBufferAllocatorWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
namespace ModelIO
{
	[global::ModelIO.MDLMeshBufferWrapper_Proxy]
	public sealed class MDLMeshBufferWrapper_Proxy : global::ObjCRuntime.INativeObjectProxyAttribute {
		public MDLMeshBufferWrapper_Proxy ()
		{
		}

		public override global::ObjCRuntime.INativeObject CreateObject (nint v, bool w)
		{
			// This is the last factory, and each of its calls builds a new MDLMeshBufferWrapper
			// from v and w.
			return new global::ModelIO.MDLMeshBufferWrapper ((global::ObjCRuntime.NativeHandle) v, w);
		}
	}
}
