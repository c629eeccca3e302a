/*
 * Delegate matching onCallStateChanged and used as the .NET event type for that COM callback; its
 * argument arrives marshaled as an interface.
 */
#pragma warning disable 1591

namespace Interop.Plantronics
{
    using System.Runtime.InteropServices;
    
    
    [TypeIdentifierAttribute("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICO" +
        "MCallEvents_onCallStateChangedEventHandler")]
    public delegate void ICOMCallEvents_onCallStateChangedEventHandler([In()] [MarshalAs(UnmanagedType.Interface)] COMCallEventArgs callEventArgs);
}
#pragma warning restore 1591
