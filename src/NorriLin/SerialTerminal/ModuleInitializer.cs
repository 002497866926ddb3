namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// net48 lacks this attribute; the compiler only needs it by name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace NorriLin.SerialTerminal
{
    internal static class ModuleInitializer
    {
        /// <summary>
        /// Attaches the embedded-reference resolver when the assembly loads, before Main's types
        /// (which need NorriLin.DeviceManagement) are loaded.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            Costura.AssemblyLoader.Attach();
        }
    }
}
