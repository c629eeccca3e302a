/*
 * Event sink interface for the session manager with one callback, onDeviceStateChanged at DispId
 * 1, which passes device state arguments as a COM interface.
 */
#pragma warning disable 1591

namespace Interop.Plantronics
{
    using System;
    using System.Runtime.InteropServices;
    
    
    [ComImport]
    [Guid("EC9236BD-B937-4CB5-B5E6-87A7640E3B99")]
    [TypeIdentifier]
    public interface ICOMSessionManagerEvents
    {
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [DispId(1)]
        void onDeviceStateChanged([In()] [MarshalAs(UnmanagedType.Interface)] COMStateDeviceEventArgs deviceEventArgs);
    }
}
#pragma warning restore 1591
