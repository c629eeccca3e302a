/*
 * Interop enum for device change kinds: unknown 0, added 1 and removed 2. The explicit values must
 * match the COM definition.
 */
#pragma warning disable 1591

namespace Interop.Plantronics
{
    using System.Runtime.InteropServices;
    
    
    [Guid("F7AC38CD-CF2C-41B9-A22E-B8EF9E73EF8B")]
    [TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.DeviceChangeState")]
    public enum DeviceChangeState
    {
        DeviceState_Unknown = 0,
        DeviceState_Added = 1,
        DeviceState_Removed = 2,
    }
}
#pragma warning restore 1591
