/*
 * Interop enum with headset at 0 and speaker at 1; values cross COM as integers, so renumbering
 * breaks the mapping.
 */
#pragma warning disable 1591

namespace Interop.Plantronics
{
    using System.Runtime.InteropServices;
    
    
    [Guid("B012B82E-FAC9-4130-83B9-4792C266E39C")]
    [TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.CallAudioRoute")]
    public enum CallAudioRoute
    {
        AudioRoute_ToHeadset = 0,
        AudioRoute_ToSpeaker = 1,
    }
}
#pragma warning restore 1591
