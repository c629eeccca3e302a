#pragma warning disable 1591

namespace Interop.Plantronics
{
    using System.Runtime.InteropServices;
    
    
    // CAUTION: Do not directly implement this interface; use the Event Provider classes returned 
    // from ConnectionPoint containers when subscribing to COM events.
    [ComEventInterfaceAttribute(typeof(ICOMCallEvents), typeof(ICOMCallEvents))]
    [TypeIdentifierAttribute("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICO" +
        "MCallEvents_Event")]
    public interface ICOMCallEvents_Event
    {
        
        event ICOMCallEvents_onCallStateChangedEventHandler onCallStateChanged;
    }
}
#pragma warning restore 1591
