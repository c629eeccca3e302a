#pragma warning disable 1591

namespace Interop.Plantronics
{
    using System.Runtime.InteropServices;
    
    
    // CAUTION: Do not directly implement this interface; use the Event Provider classes returned 
    // from ConnectionPoint containers when subscribing to COM events.
    [ComEventInterfaceAttribute(typeof(ICOMSessionManagerEvents), typeof(ICOMSessionManagerEvents))]
    [TypeIdentifierAttribute("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICO" +
        "MSessionManagerEvents_Event")]
    public interface ICOMSessionManagerEvents_Event
    {
        
        event ICOMSessionManagerEvents_onDeviceStateChangedEventHandler onDeviceStateChanged;
    }
}
#pragma warning restore 1591
