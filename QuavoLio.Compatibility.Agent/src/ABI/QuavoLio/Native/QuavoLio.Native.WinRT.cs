/*
 * Connects the managed QuavoLio.Native types InputMonitor and NativePlatformService to their
 * Windows Runtime objects. For the five InputMonitor events, lazily created static weak tables map
 * each managed wrapper object to one event source. Each source is built from an add and a remove
 * function pointer read out of the native object's vtable, so handlers attached through it reach
 * the native event registration. The two structs convert between managed instances and raw ABI
 * pointers, singly and in arrays, and dispose what those conversions produce. The two attribute
 * classes wrap an inspectable's object reference in a new managed instance.
 */
namespace ABI.QuavoLio.Native
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Concurrent;
    using global::System.Collections.Generic;
    using global::System.Collections.Specialized;
    using global::System.Linq;
    using global::System.Runtime;
    using global::System.Runtime.InteropServices;
    using global::System.Runtime.InteropServices.WindowsRuntime;
    using global::System.Runtime.InteropServices.Marshalling;
    using global::System.Threading;
    using global::WinRT;
    using global::WinRT.Interop;
    using global::System.Runtime.CompilerServices;
    using global::System.ComponentModel;


    internal static partial class IInputMonitorMethods
    {
        /// <summary>
        /// Publishes a table into the backing field at most once even when several threads race.
        /// CompareExchange stores the new table only if the field is still null, and its result can
        /// be discarded because the field is read back afterwards, so every caller gets whichever
        /// table won.
        /// </summary>
        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::Windows.Foundation.TypedEventHandler<global::QuavoLio.Native.InputMonitor, global::QuavoLio.Native.TriggerEventArgs>>> MakeF6RequestedTable()
        {
            _ = global::System.Threading.Interlocked.CompareExchange(ref _F6Requested_, new(), null);
            return _F6Requested_;
        }
        /// <summary>
        /// Fast path: once the field is set, no allocation or interlocked call happens.
        /// </summary>
        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::Windows.Foundation.TypedEventHandler<global::QuavoLio.Native.InputMonitor, global::QuavoLio.Native.TriggerEventArgs>>> _F6Requested => _F6Requested_ ?? MakeF6RequestedTable();
        /// <summary>
        /// Returns the F6Requested event source tied to the managed object _thisObj, creating it on
        /// first use; later calls with the same object get the stored source. Because the table
        /// holds its keys weakly, the entry goes away once that object is collected. The factory
        /// uses vtable slot 20 as the add method, which takes a handler pointer and writes a
        /// registration token, and slot 21 as the remove method, which takes that token back; both
        /// return an HRESULT.
        /// </summary>
        internal static unsafe global::ABI.WinRT.Interop.EventSource<global::Windows.Foundation.TypedEventHandler<global::QuavoLio.Native.InputMonitor, global::QuavoLio.Native.TriggerEventArgs>> Get_F6Requested2(global::WinRT.IObjectReference _obj, object _thisObj)
        {
            return _F6Requested.GetValue(_thisObj, (key) =>
            {
                // ThisPtr points at the COM object, whose first field is the vtable pointer, so
                // one dereference yields the function table indexed below. Slots 0–5 belong to
                // IUnknown and IInspectable, so slot 20 is the fifteenth method of the interface
                // itself.
                var thisPtr = _obj.ThisPtr;
                // The last argument is a distinct integer per event, 0 through 4 across this
                // class; it follows the event names' alphabetical order, not the vtable order. The
                // slot numbers must match the native interface's method order exactly, or adding
                // and removing a handler calls the wrong methods.
                return new global::WinRT._EventSource_global__Windows_Foundation_TypedEventHandler_global__QuavoLio_Native_InputMonitor__global__QuavoLio_Native_TriggerEventArgs_(_obj, (*(delegate* unmanaged[Stdcall]<nint, nint, global::WinRT.EventRegistrationToken*, int>**)thisPtr)[20], (*(delegate* unmanaged[Stdcall]<nint, global::WinRT.EventRegistrationToken, int>**)thisPtr)[21], 0);
            });
        }
        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::Windows.Foundation.TypedEventHandler<global::QuavoLio.Native.InputMonitor, global::QuavoLio.Native.OverlayInteractionEventArgs>>> MakeOverlayInteractionRequestedTable()
        {
            _ = global::System.Threading.Interlocked.CompareExchange(ref _OverlayInteractionRequested_, new(), null);
            return _OverlayInteractionRequested_;
        }
        /// <summary>
        /// Same lazy fast path as the F6Requested table, for a separate table keyed the same way.
        /// </summary>
        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::Windows.Foundation.TypedEventHandler<global::QuavoLio.Native.InputMonitor, global::QuavoLio.Native.OverlayInteractionEventArgs>>> _OverlayInteractionRequested => _OverlayInteractionRequested_ ?? MakeOverlayInteractionRequestedTable();
        /// <summary>
        /// Same scheme as Get_F6Requested2, using slots 22 and 23 for add and remove and event
        /// number 1.
        /// </summary>
        internal static unsafe global::ABI.WinRT.Interop.EventSource<global::Windows.Foundation.TypedEventHandler<global::QuavoLio.Native.InputMonitor, global::QuavoLio.Native.OverlayInteractionEventArgs>> Get_OverlayInteractionRequested2(global::WinRT.IObjectReference _obj, object _thisObj)
        {
            return _OverlayInteractionRequested.GetValue(_thisObj, (key) =>
            {
                var thisPtr = _obj.ThisPtr;
                return new global::WinRT._EventSource_global__Windows_Foundation_TypedEventHandler_global__QuavoLio_Native_InputMonitor__global__QuavoLio_Native_OverlayInteractionEventArgs_(_obj, (*(delegate* unmanaged[Stdcall]<nint, nint, global::WinRT.EventRegistrationToken*, int>**)thisPtr)[22], (*(delegate* unmanaged[Stdcall]<nint, global::WinRT.EventRegistrationToken, int>**)thisPtr)[23], 1);
            });
        }
        /// <summary>
        /// Same race-safe single publication as MakeF6RequestedTable, for the region selection
        /// table.
        /// </summary>
        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::Windows.Foundation.TypedEventHandler<global::QuavoLio.Native.InputMonitor, global::QuavoLio.Native.RegionSelectionEventArgs>>> MakeRegionSelectionRequestedTable()
        {
            _ = global::System.Threading.Interlocked.CompareExchange(ref _RegionSelectionRequested_, new(), null);
            return _RegionSelectionRequested_;
        }
        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::Windows.Foundation.TypedEventHandler<global::QuavoLio.Native.InputMonitor, global::QuavoLio.Native.RegionSelectionEventArgs>>> _RegionSelectionRequested => _RegionSelectionRequested_ ?? MakeRegionSelectionRequestedTable();
        /// <summary>
        /// Same scheme with slots 24 and 25 and event number 2; its handlers receive
        /// RegionSelectionEventArgs rather than TriggerEventArgs.
        /// </summary>
        internal static unsafe global::ABI.WinRT.Interop.EventSource<global::Windows.Foundation.TypedEventHandler<global::QuavoLio.Native.InputMonitor, global::QuavoLio.Native.RegionSelectionEventArgs>> Get_RegionSelectionRequested2(global::WinRT.IObjectReference _obj, object _thisObj)
        {
            return _RegionSelectionRequested.GetValue(_thisObj, (key) =>
            {
                var thisPtr = _obj.ThisPtr;
                return new global::WinRT._EventSource_global__Windows_Foundation_TypedEventHandler_global__QuavoLio_Native_InputMonitor__global__QuavoLio_Native_RegionSelectionEventArgs_(_obj, (*(delegate* unmanaged[Stdcall]<nint, nint, global::WinRT.EventRegistrationToken*, int>**)thisPtr)[24], (*(delegate* unmanaged[Stdcall]<nint, global::WinRT.EventRegistrationToken, int>**)thisPtr)[25], 2);
            });
        }
        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::Windows.Foundation.TypedEventHandler<global::QuavoLio.Native.InputMonitor, global::QuavoLio.Native.TriggerEventArgs>>> MakeRegionTriggeredTable()
        {
            _ = global::System.Threading.Interlocked.CompareExchange(ref _RegionTriggered_, new(), null);
            return _RegionTriggered_;
        }
        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::Windows.Foundation.TypedEventHandler<global::QuavoLio.Native.InputMonitor, global::QuavoLio.Native.TriggerEventArgs>>> _RegionTriggered => _RegionTriggered_ ?? MakeRegionTriggeredTable();
        /// <summary>
        /// Same scheme with slots 18 and 19 and event number 3. It shares the TriggerEventArgs
        /// handler type with Triggered and F6Requested, but each of the three has its own table, so
        /// their sources never mix.
        /// </summary>
        internal static unsafe global::ABI.WinRT.Interop.EventSource<global::Windows.Foundation.TypedEventHandler<global::QuavoLio.Native.InputMonitor, global::QuavoLio.Native.TriggerEventArgs>> Get_RegionTriggered2(global::WinRT.IObjectReference _obj, object _thisObj)
        {
            return _RegionTriggered.GetValue(_thisObj, (key) =>
            {
                var thisPtr = _obj.ThisPtr;
                return new global::WinRT._EventSource_global__Windows_Foundation_TypedEventHandler_global__QuavoLio_Native_InputMonitor__global__QuavoLio_Native_TriggerEventArgs_(_obj, (*(delegate* unmanaged[Stdcall]<nint, nint, global::WinRT.EventRegistrationToken*, int>**)thisPtr)[18], (*(delegate* unmanaged[Stdcall]<nint, global::WinRT.EventRegistrationToken, int>**)thisPtr)[19], 3);
            });
        }
        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::Windows.Foundation.TypedEventHandler<global::QuavoLio.Native.InputMonitor, global::QuavoLio.Native.TriggerEventArgs>>> MakeTriggeredTable()
        {
            _ = global::System.Threading.Interlocked.CompareExchange(ref _Triggered_, new(), null);
            return _Triggered_;
        }
        private static global::System.Runtime.CompilerServices.ConditionalWeakTable<object, ABI.WinRT.Interop.EventSource<global::Windows.Foundation.TypedEventHandler<global::QuavoLio.Native.InputMonitor, global::QuavoLio.Native.TriggerEventArgs>>> _Triggered => _Triggered_ ?? MakeTriggeredTable();
        /// <summary>
        /// Same scheme with slots 16 and 17, the lowest pair, and event number 4. Across the five
        /// events the add/remove pairs occupy the contiguous slots 16 through 25.
        /// </summary>
        internal static unsafe global::ABI.WinRT.Interop.EventSource<global::Windows.Foundation.TypedEventHandler<global::QuavoLio.Native.InputMonitor, global::QuavoLio.Native.TriggerEventArgs>> Get_Triggered2(global::WinRT.IObjectReference _obj, object _thisObj)
        {
            return _Triggered.GetValue(_thisObj, (key) =>
            {
                var thisPtr = _obj.ThisPtr;
                return new global::WinRT._EventSource_global__Windows_Foundation_TypedEventHandler_global__QuavoLio_Native_InputMonitor__global__QuavoLio_Native_TriggerEventArgs_(_obj, (*(delegate* unmanaged[Stdcall]<nint, nint, global::WinRT.EventRegistrationToken*, int>**)thisPtr)[16], (*(delegate* unmanaged[Stdcall]<nint, global::WinRT.EventRegistrationToken, int>**)thisPtr)[17], 4);
            });
        }
    }

  
    /// <summary>
    /// Static conversion helpers between the managed InputMonitor and its ABI pointer. They are
    /// hidden from IntelliSense by the attribute.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public struct InputMonitor
    {
        /// <summary>
        /// Null maps to a null reference. Otherwise obj is wrapped as an object reference for the
        /// interface ID held by IInputMonitorMethods, which the caller must later pass to
        /// DisposeMarshaler.
        /// </summary>
        public static unsafe global::WinRT.IObjectReference CreateMarshaler(global::QuavoLio.Native.InputMonitor obj) => obj is not null ? global::WinRT.MarshalInspectable<global::QuavoLio.Native.InputMonitor>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, global::ABI.QuavoLio.Native.IInputMonitorMethods.IID, true) : null;
        /// <summary>
        /// Unlike CreateMarshaler, this does no null check of its own and leaves null handling to
        /// the library helper.
        /// </summary>
        public static unsafe global::WinRT.ObjectReferenceValue CreateMarshaler2(global::QuavoLio.Native.InputMonitor obj) => global::WinRT.MarshalInspectable<object>.CreateMarshaler2(obj, global::ABI.QuavoLio.Native.IInputMonitorMethods.IID, true);
        /// <summary>
        /// A null reference yields a zero pointer instead of throwing.
        /// </summary>
        public static unsafe nint GetAbi(global::WinRT.IObjectReference value) => value is not null ? global::WinRT.MarshalInterfaceHelper<object>.GetAbi(value) : default;
        public static unsafe global::QuavoLio.Native.InputMonitor FromAbi(nint thisPtr) => global::QuavoLio.Native.InputMonitor.FromAbi(thisPtr);
        /// <summary>
        /// Null gives a zero pointer. Otherwise Detach hands the pointer out without releasing it
        /// here, so the receiver owns that reference and must release it, for example through
        /// DisposeAbi.
        /// </summary>
        public static unsafe nint FromManaged(global::QuavoLio.Native.InputMonitor obj) => obj is not null ? CreateMarshaler2(obj).Detach() : default;
        /// <summary>
        /// Builds one marshaler per element through CreateMarshaler2. The result must be freed with
        /// DisposeMarshalerArray.
        /// </summary>
        public static unsafe global::WinRT.MarshalInterfaceHelper<global::QuavoLio.Native.InputMonitor>.MarshalerArray CreateMarshalerArray(global::QuavoLio.Native.InputMonitor[] array) => global::WinRT.MarshalInterfaceHelper<global::QuavoLio.Native.InputMonitor>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));
        public static unsafe (global::System.Int32 length, nint data) GetAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::QuavoLio.Native.InputMonitor>.GetAbiArray(box);
        /// <summary>
        /// Converts every element of the boxed native array through FromAbi.
        /// </summary>
        public static unsafe global::QuavoLio.Native.InputMonitor[] FromAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::QuavoLio.Native.InputMonitor>.FromAbiArray(box, FromAbi);
        /// <summary>
        /// Fills the existing managed array from the box, element by element through FromAbi,
        /// instead of allocating a new array.
        /// </summary>
        public static unsafe void CopyAbiArray(global::QuavoLio.Native.InputMonitor[] array, object box) => global::WinRT.MarshalInterfaceHelper<global::QuavoLio.Native.InputMonitor>.CopyAbiArray(array, box, FromAbi);
        /// <summary>
        /// Each element goes through FromManaged, so every slot of the native array owns a detached
        /// reference that DisposeAbiArray must later release.
        /// </summary>
        public static unsafe (global::System.Int32 length, nint data) FromManagedArray(global::QuavoLio.Native.InputMonitor[] array) => global::WinRT.MarshalInterfaceHelper<global::QuavoLio.Native.InputMonitor>.FromManagedArray(array, (o) => FromManaged(o));
        public static unsafe void DisposeMarshaler(global::WinRT.IObjectReference value) => global::WinRT.MarshalInspectable<object>.DisposeMarshaler(value);
        public static unsafe void DisposeMarshalerArray(global::WinRT.MarshalInterfaceHelper<global::QuavoLio.Native.InputMonitor>.MarshalerArray array) => global::WinRT.MarshalInterfaceHelper<global::QuavoLio.Native.InputMonitor>.DisposeMarshalerArray(array);
        /// <summary>
        /// Releases a pointer obtained from FromManaged. A pointer that was never detached must not
        /// be passed here.
        /// </summary>
        public static unsafe void DisposeAbi(nint abi) => global::WinRT.MarshalInspectable<object>.DisposeAbi(abi);
        public static unsafe void DisposeAbiArray(object box) => global::WinRT.MarshalInspectable<object>.DisposeAbiArray(box);
    }
    /// <summary>
    /// Lets the runtime create a managed InputMonitor for a native object that arrives without an
    /// existing managed wrapper.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal sealed class InputMonitorRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
    {
        /// <summary>
        /// The new InputMonitor wraps the inspectable's existing object reference rather than
        /// querying for a new interface here.
        /// </summary>
        public override object CreateInstance(global::WinRT.IInspectable inspectable) => new global::QuavoLio.Native.InputMonitor(inspectable.ObjRef);
    }
    /// <summary>
    /// Mirrors the InputMonitor helpers for NativePlatformService, with the same null and ownership
    /// rules. It takes its interface ID from INativePlatformServiceMethods.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public struct NativePlatformService
    {
        /// <summary>
        /// Null maps to null; any other object becomes a reference for the interface ID held by
        /// INativePlatformServiceMethods.
        /// </summary>
        public static unsafe global::WinRT.IObjectReference CreateMarshaler(global::QuavoLio.Native.NativePlatformService obj) => obj is not null ? global::WinRT.MarshalInspectable<global::QuavoLio.Native.NativePlatformService>.CreateMarshaler<global::WinRT.Interop.IUnknownVftbl>(obj, global::ABI.QuavoLio.Native.INativePlatformServiceMethods.IID, true) : null;
        public static unsafe global::WinRT.ObjectReferenceValue CreateMarshaler2(global::QuavoLio.Native.NativePlatformService obj) => global::WinRT.MarshalInspectable<object>.CreateMarshaler2(obj, global::ABI.QuavoLio.Native.INativePlatformServiceMethods.IID, true);
        public static unsafe nint GetAbi(global::WinRT.IObjectReference value) => value is not null ? global::WinRT.MarshalInterfaceHelper<object>.GetAbi(value) : default;
        public static unsafe global::QuavoLio.Native.NativePlatformService FromAbi(nint thisPtr) => global::QuavoLio.Native.NativePlatformService.FromAbi(thisPtr);
        /// <summary>
        /// As with InputMonitor, the detached pointer carries a reference that the receiver must
        /// release.
        /// </summary>
        public static unsafe nint FromManaged(global::QuavoLio.Native.NativePlatformService obj) => obj is not null ? CreateMarshaler2(obj).Detach() : default;
        public static unsafe global::WinRT.MarshalInterfaceHelper<global::QuavoLio.Native.NativePlatformService>.MarshalerArray CreateMarshalerArray(global::QuavoLio.Native.NativePlatformService[] array) => global::WinRT.MarshalInterfaceHelper<global::QuavoLio.Native.NativePlatformService>.CreateMarshalerArray2(array, (o) => CreateMarshaler2(o));
        public static unsafe (global::System.Int32 length, nint data) GetAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::QuavoLio.Native.NativePlatformService>.GetAbiArray(box);
        public static unsafe global::QuavoLio.Native.NativePlatformService[] FromAbiArray(object box) => global::WinRT.MarshalInterfaceHelper<global::QuavoLio.Native.NativePlatformService>.FromAbiArray(box, FromAbi);
        public static unsafe void CopyAbiArray(global::QuavoLio.Native.NativePlatformService[] array, object box) => global::WinRT.MarshalInterfaceHelper<global::QuavoLio.Native.NativePlatformService>.CopyAbiArray(array, box, FromAbi);
        /// <summary>
        /// Each element is converted through FromManaged, so each slot needs a matching release
        /// through DisposeAbiArray.
        /// </summary>
        public static unsafe (global::System.Int32 length, nint data) FromManagedArray(global::QuavoLio.Native.NativePlatformService[] array) => global::WinRT.MarshalInterfaceHelper<global::QuavoLio.Native.NativePlatformService>.FromManagedArray(array, (o) => FromManaged(o));
        public static unsafe void DisposeMarshaler(global::WinRT.IObjectReference value) => global::WinRT.MarshalInspectable<object>.DisposeMarshaler(value);
        public static unsafe void DisposeMarshalerArray(global::WinRT.MarshalInterfaceHelper<global::QuavoLio.Native.NativePlatformService>.MarshalerArray array) => global::WinRT.MarshalInterfaceHelper<global::QuavoLio.Native.NativePlatformService>.DisposeMarshalerArray(array);
        public static unsafe void DisposeAbi(nint abi) => global::WinRT.MarshalInspectable<object>.DisposeAbi(abi);
        public static unsafe void DisposeAbiArray(object box) => global::WinRT.MarshalInspectable<object>.DisposeAbiArray(box);
    }
    /// <summary>
    /// Runtime factory that gives a native object a NativePlatformService wrapper when none exists
    /// yet.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    internal sealed class NativePlatformServiceRcwFactoryAttribute : global::WinRT.WinRTImplementationTypeRcwFactoryAttribute
    {
        /// <summary>
        /// Reuses the inspectable's object reference for the new managed NativePlatformService.
        /// </summary>
        public override object CreateInstance(global::WinRT.IInspectable inspectable) => new global::QuavoLio.Native.NativePlatformService(inspectable.ObjRef);
    }
}
