/*
 * Provides native-callable entry points for three TypedEventHandler instantiations whose sender is
 * an InputMonitor and whose arguments are TriggerEventArgs, OverlayInteractionEventArgs or
 * RegionSelectionEventArgs. Each entry point converts the raw sender and args pointers to
 * projected objects with the ABI FromAbi helpers and forwards them, with the handler pointer, to
 * the generic TypedEventHandler logic. It also turns any exception into an HRESULT. Each class
 * offers EnsureInitialized, which forces its one-time Init through a static property initializer.
 */
#pragma warning disable 1591

namespace WinRT.GenericTypeInstantiations
{
    using global::System;
    using global::WinRT;

    internal static partial class Windows_Foundation_TypedEventHandler_2_QuavoLio_Native_InputMonitor__QuavoLio_Native_TriggerEventArgs
    {
        /// <summary>
        /// Touching Initialized runs Init once, during the class's static initialization.
        /// </summary>
        public static bool EnsureInitialized() => Initialized;

        private static bool Initialized { get; } = Init();

        /// <summary>
        /// Native code calls this through a stdcall function pointer; exceptions must not escape
        /// into native code, so every failure comes back as an HRESULT.
        /// </summary>
        [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        unsafe private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr sender, IntPtr args)
        {
            try
            {
                // Both pointers are wrapped inside the try, so a failure in either FromAbi is also
                // caught and reported as an HRESULT.
                global::ABI.Windows.Foundation.TypedEventHandlerMethods<global::QuavoLio.Native.InputMonitor, IntPtr, global::QuavoLio.Native.TriggerEventArgs, IntPtr>.Abi_Invoke(thisPtr, global::ABI.QuavoLio.Native.InputMonitor.FromAbi(sender), global::ABI.QuavoLio.Native.TriggerEventArgs.FromAbi(args));
            }
            catch (Exception __exception__)
            {
                // Stores error info for the native caller before returning the exception's
                // HRESULT.
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            // S_OK, reported when the handler ran without throwing.
            return 0;
        }
    }

    internal static partial class Windows_Foundation_TypedEventHandler_2_QuavoLio_Native_InputMonitor__QuavoLio_Native_OverlayInteractionEventArgs
    {
        public static bool EnsureInitialized() => Initialized;

        private static bool Initialized { get; } = Init();

        [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        unsafe private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr sender, IntPtr args)
        {
            try
            {
                // Same flow as the trigger handler, with OverlayInteractionEventArgs as the args
                // type.
                global::ABI.Windows.Foundation.TypedEventHandlerMethods<global::QuavoLio.Native.InputMonitor, IntPtr, global::QuavoLio.Native.OverlayInteractionEventArgs, IntPtr>.Abi_Invoke(thisPtr, global::ABI.QuavoLio.Native.InputMonitor.FromAbi(sender), global::ABI.QuavoLio.Native.OverlayInteractionEventArgs.FromAbi(args));
            }
            catch (Exception __exception__)
            {
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    }

    internal static partial class Windows_Foundation_TypedEventHandler_2_QuavoLio_Native_InputMonitor__QuavoLio_Native_RegionSelectionEventArgs
    {
        public static bool EnsureInitialized() => Initialized;

        private static bool Initialized { get; } = Init();

        [global::System.Runtime.InteropServices.UnmanagedCallersOnly(CallConvs = new global::System.Type[] { typeof(global::System.Runtime.CompilerServices.CallConvStdcall) })]
        unsafe private static int Do_Abi_Invoke(IntPtr thisPtr, IntPtr sender, IntPtr args)
        {
            try
            {
                // Same flow again, with RegionSelectionEventArgs as the args type.
                global::ABI.Windows.Foundation.TypedEventHandlerMethods<global::QuavoLio.Native.InputMonitor, IntPtr, global::QuavoLio.Native.RegionSelectionEventArgs, IntPtr>.Abi_Invoke(thisPtr, global::ABI.QuavoLio.Native.InputMonitor.FromAbi(sender), global::ABI.QuavoLio.Native.RegionSelectionEventArgs.FromAbi(args));
            }
            catch (Exception __exception__)
            {
                global::WinRT.ExceptionHelpers.SetErrorInfo(__exception__);
                return global::WinRT.ExceptionHelpers.GetHRForException(__exception__);
            }
            return 0;
        }
    }
}
