/*
 * Connects the projected QuavoLio.Native capture types to the WinRT interop layer. One class gives
 * the IAsyncOperation helpers function pointers to its put_Completed, get_Completed and GetResults
 * methods. A second class exposes a native-callable completion handler that wraps the incoming
 * operation and forwards it, after forcing that registration. The ABI structs convert
 * CaptureRequest and CaptureResult objects, singly or in arrays, between managed instances and
 * native interface pointers, with dispose methods that release what the create methods hand out.
 * The attribute classes build a projected object around an inspectable's object reference.
 */
#pragma warning disable 1591

namespace WinRT.GenericTypeInstantiations
{
    using global::System;
    using global::WinRT;

    internal static partial class Windows_Foundation_IAsyncOperation_1_QuavoLio_Native_CaptureResult
    {
        /// <summary>
        /// Reading Initialized forces the class's static initialization, so Init has run once
        /// before this returns; callers use it as a cheap guard before relying on the registration.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        /// <summary>
        /// Set from Init's return value during static initialization; Init returns true, so the
        /// value only signals that registration has happened.
        /// </summary>
        private static bool Initialized { get; } = Init();

        unsafe private static bool Init()
        {
            // Takes the addresses of this class's put_Completed, get_Completed and GetResults and
            // hands them to the generic IAsyncOperation helper for CaptureResult, so that helper
            // can call them directly.
            global::ABI.Windows.Foundation.IAsyncOperationMethods<global::QuavoLio.Native.CaptureResult, IntPtr>.InitRcwHelper(&put_Completed, &get_Completed, &GetResults);
            return true;
        }
    }

    internal static partial class Windows_Foundation_AsyncOperationCompletedHandler_1_QuavoLio_Native_CaptureResult
    {
        public static bool EnsureInitialized() => Initialized;

        private static bool Initialized { get; } = Init();

        /// <summary>
        /// Marked UnmanagedCallersOnly with stdcall so native code can call it through a function
        /// pointer; managed code cannot call it directly, and no exception may cross back into
        /// native code, hence the catch-all.
        /// </summary>
        [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        unsafe private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr asyncInfo, global::Windows.Foundation.AsyncStatus asyncStatus)
        {
            // Forces the async operation class to register its helpers before asyncInfo is wrapped
            // as an IAsyncOperation of CaptureResult below.
            Windows_Foundation_IAsyncOperation_1_QuavoLio_Native_CaptureResult.EnsureInitialized();
            try
            {
                // Wraps the native operation pointer as a projected IAsyncOperation and passes it,
                // with thisPtr and the status, to the generic completed-handler logic.
                global::ABI.Windows.Foundation.AsyncOperationCompletedHandlerMethods<global::QuavoLio.Native.CaptureResult, IntPtr>.Abi_Invoke(thisPtr, MarshalInterface<global::Windows.Foundation.IAsyncOperation<global::QuavoLio.Native.CaptureResult>>.FromAbi(asyncInfo), asyncStatus);
            }
            catch (Exception __exception__)
            {
                // Records the exception as error info for the native caller to read, then returns
                // its HRESULT instead of throwing.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            // 0 is S_OK, the success HRESULT.
            return 0;
        }
    }
}

namespace ABI.QuavoLio.Native
{
    using global::System;
    using global::WinRT;

#pragma warning disable CA1416
    /// <summary>
    /// Static ABI helpers for CaptureRequest, hidden from IntelliSense; CA1416
    /// platform-compatibility warnings are suppressed around the struct.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public struct CaptureRequest
    {
        /// <summary>
        /// Returns null for a null object; otherwise it builds an object reference to the object's
        /// interface identified by ICaptureRequestMethods.IID.
        /// </summary>
        public static IObjectReference CreateMarshaler(global::QuavoLio.Native.CaptureRequest obj) => obj is not null ? MarshalInspectable<global::QuavoLio.Native.CaptureRequest>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, ICaptureRequestMethods.IID, true) : null;
        /// <summary>
        /// Has no null check of its own; FromManaged checks for null before it calls this.
        /// </summary>
        public static ObjectReferenceValue CreateMarshaler2(global::QuavoLio.Native.CaptureRequest obj) => MarshalInspectable<object>.CreateMarshaler2(obj, ICaptureRequestMethods.IID, true);

        /// <summary>
        /// A null reference maps to IntPtr.Zero, the ABI form of a null interface.
        /// </summary>
        public static IntPtr GetAbi(IObjectReference value) => value is not null ? MarshalInterfaceHelper<object>.GetAbi(value) : IntPtr.Zero;
        public static global::QuavoLio.Native.CaptureRequest FromAbi(IntPtr thisPtr) => global::QuavoLio.Native.CaptureRequest.FromAbi(thisPtr);
        /// <summary>
        /// Null maps to IntPtr.Zero; otherwise Detach takes the pointer out of the
        /// ObjectReferenceValue, so the caller owns that reference and must free it, for example
        /// with DisposeAbi.
        /// </summary>
        public static IntPtr FromManaged(global::QuavoLio.Native.CaptureRequest obj) => obj is not null ? CreateMarshaler2(obj).Detach() : IntPtr.Zero;
        /// <summary>
        /// The array variants apply the single-object converters to each element through
        /// MarshalInterfaceHelper: FromAbiArray and CopyAbiArray use FromAbi, FromManagedArray uses
        /// FromManaged, and this one uses CreateMarshaler2.
        /// </summary>
        public static unsafe MarshalInterfaceHelper<global::QuavoLio.Native.CaptureRequest>.MarshalerArray CreateMarshalerArray(global::QuavoLio.Native.CaptureRequest[] array) => MarshalInterfaceHelper<global::QuavoLio.Native.CaptureRequest>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));
        public static unsafe (int length, IntPtr data) GetAbiArray(object box) => MarshalInterfaceHelper<global::QuavoLio.Native.CaptureRequest>.GetAbiArray(box);
        public static unsafe global::QuavoLio.Native.CaptureRequest[] FromAbiArray(object box) => MarshalInterfaceHelper<global::QuavoLio.Native.CaptureRequest>.FromAbiArray(box, FromAbi);
        public static unsafe void CopyAbiArray(global::QuavoLio.Native.CaptureRequest[] array, object box) => MarshalInterfaceHelper<global::QuavoLio.Native.CaptureRequest>.CopyAbiArray(array, box, FromAbi);
        public static unsafe (int length, IntPtr data) FromManagedArray(global::QuavoLio.Native.CaptureRequest[] array) => MarshalInterfaceHelper<global::QuavoLio.Native.CaptureRequest>.FromManagedArray(array, (o) => FromManaged(o));

        /// <summary>
        /// Each dispose method releases what its counterpart produced: DisposeMarshaler for object
        /// references, DisposeAbi for a detached pointer, and the array forms for whole arrays.
        /// </summary>
        public static void DisposeMarshaler(IObjectReference value) => MarshalInspectable<object>.DisposeMarshaler(value);
        public static void DisposeMarshalerArray(MarshalInterfaceHelper<global::QuavoLio.Native.CaptureRequest>.MarshalerArray array) => MarshalInterfaceHelper<global::QuavoLio.Native.CaptureRequest>.DisposeMarshalerArray(array);
        public static void DisposeAbi(IntPtr abi) => MarshalInspectable<object>.DisposeAbi(abi);
        public static void DisposeAbiArray(object box) => MarshalInspectable<object>.DisposeAbiArray(box);
    }
#pragma warning restore CA1416

    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal sealed class CaptureRequestRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
    {
        /// <summary>
        /// Builds the projected CaptureRequest around the inspectable's existing object reference.
        /// </summary>
        public override object CreateInstance(global::WinRT.IInspectable inspectable) => new global::QuavoLio.Native.CaptureRequest(inspectable.ObjRef);
    }

#pragma warning disable CA1416
    /// <summary>
    /// Same helpers as CaptureRequest, applied to CaptureResult with ICaptureResultMethods.IID; the
    /// null and ownership rules are identical.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public struct CaptureResult
    {
        public static IObjectReference CreateMarshaler(global::QuavoLio.Native.CaptureResult obj) => obj is not null ? MarshalInspectable<global::QuavoLio.Native.CaptureResult>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, ICaptureResultMethods.IID, true) : null;
        public static ObjectReferenceValue CreateMarshaler2(global::QuavoLio.Native.CaptureResult obj) => MarshalInspectable<object>.CreateMarshaler2(obj, ICaptureResultMethods.IID, true);

        public static IntPtr GetAbi(IObjectReference value) => value is not null ? MarshalInterfaceHelper<object>.GetAbi(value) : IntPtr.Zero;
        public static global::QuavoLio.Native.CaptureResult FromAbi(IntPtr thisPtr) => global::QuavoLio.Native.CaptureResult.FromAbi(thisPtr);
        public static IntPtr FromManaged(global::QuavoLio.Native.CaptureResult obj) => obj is not null ? CreateMarshaler2(obj).Detach() : IntPtr.Zero;
        public static unsafe MarshalInterfaceHelper<global::QuavoLio.Native.CaptureResult>.MarshalerArray CreateMarshalerArray(global::QuavoLio.Native.CaptureResult[] array) => MarshalInterfaceHelper<global::QuavoLio.Native.CaptureResult>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));
        public static unsafe (int length, IntPtr data) GetAbiArray(object box) => MarshalInterfaceHelper<global::QuavoLio.Native.CaptureResult>.GetAbiArray(box);
        public static unsafe global::QuavoLio.Native.CaptureResult[] FromAbiArray(object box) => MarshalInterfaceHelper<global::QuavoLio.Native.CaptureResult>.FromAbiArray(box, FromAbi);
        public static unsafe void CopyAbiArray(global::QuavoLio.Native.CaptureResult[] array, object box) => MarshalInterfaceHelper<global::QuavoLio.Native.CaptureResult>.CopyAbiArray(array, box, FromAbi);
        public static unsafe (int length, IntPtr data) FromManagedArray(global::QuavoLio.Native.CaptureResult[] array) => MarshalInterfaceHelper<global::QuavoLio.Native.CaptureResult>.FromManagedArray(array, (o) => FromManaged(o));

        public static void DisposeMarshaler(IObjectReference value) => MarshalInspectable<object>.DisposeMarshaler(value);
        public static void DisposeMarshalerArray(MarshalInterfaceHelper<global::QuavoLio.Native.CaptureResult>.MarshalerArray array) => MarshalInterfaceHelper<global::QuavoLio.Native.CaptureResult>.DisposeMarshalerArray(array);
        public static void DisposeAbi(IntPtr abi) => MarshalInspectable<object>.DisposeAbi(abi);
        public static void DisposeAbiArray(object box) => MarshalInspectable<object>.DisposeAbiArray(box);
    }
#pragma warning restore CA1416

    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal sealed class CaptureResultRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
    {
        /// <summary>
        /// Wraps the inspectable's object reference in a projected CaptureResult.
        /// </summary>
        public override object CreateInstance(global::WinRT.IInspectable inspectable) => new global::QuavoLio.Native.CaptureResult(inspectable.ObjRef);
    }
}
