/*
 * Delegate matching onDeviceStateChanged and serving as the .NET event type for that callback; its
 * arguments arrive as a marshaled COM interface.
 */
#pragma warning disable 1591

namespace Interop.Plantronics
{
    using System.Runtime.InteropServices;
    
    
    [TypeIdentifierAttribute("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICO" +
        "MSessionManagerEvents_onDeviceStateChangedEventHandler")]
    public delegate void ICOMSessionManagerEvents_onDeviceStateChangedEventHandler([In()] [MarshalAs(UnmanagedType.Interface)] COMStateDeviceEventArgs deviceEventArgs);
}
#pragma warning restore 1591
