/*
 * COM interface for registering a named plugin, which yields a session object, and for
 * unregistering that session.
 */
#pragma warning disable 1591

namespace Interop.Plantronics
{
    using System;
    using System.Runtime.InteropServices;
    
    
    [ComImport]
    [Guid("F6DAE359-7E61-4729-B5A7-47C56220794B")]
    [TypeIdentifier]
    public interface ICOMSessionManager
    {
        /// <summary>
        /// Register returns the session through an out parameter marshaled as an interface;
        /// Unregister takes that same session back.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [DispId(1)]
        void Register([MarshalAs(UnmanagedType.BStr)] string PluginName, [MarshalAs(UnmanagedType.Interface)] out COMSession pSession);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [DispId(2)]
        void Unregister([MarshalAs(UnmanagedType.Interface)] COMSession pSession);
    }
}
#pragma warning restore 1591
