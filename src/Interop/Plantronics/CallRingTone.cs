/*
 * Interop enum holding only RingTone_Unknown = 0, which is also the default of an unset
 * CallRingTone.
 */
#pragma warning disable 1591

namespace Interop.Plantronics
{
    using System.Runtime.InteropServices;
    
    
    [Guid("7FE9141C-95BC-4C47-A08A-D2A7E71175BF")]
    [TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.CallRingTone")]
    public enum CallRingTone
    {
        RingTone_Unknown = 0,
    }
}
#pragma warning restore 1591
