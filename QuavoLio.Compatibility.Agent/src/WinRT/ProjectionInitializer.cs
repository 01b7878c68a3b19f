/*
 * Registers this assembly with the WinRT ComWrappers support as soon as the module loads, using a
 * module initializer.
 */
#pragma warning disable 1591

namespace WinRT
{
    internal static class ProjectionInitializer
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        public static void InitalizeProjection()
        {
            global::WinRT.ComWrappersSupport.RegisterProjectionAssembly(typeof(global::WinRT.ProjectionInitializer).Assembly);
        }
    }
}
