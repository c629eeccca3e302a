/*
 * Event sink interface with one callback, onCallStateChanged at DispId 2, which receives the call
 * event arguments as a COM interface pointer.
 */
#pragma warning disable 1591

namespace Interop.Plantronics
{
    using System;
    using System.Runtime.InteropServices;
    
    
    [ComImport]
    [Guid("2E7842AE-253A-40B7-9DBF-1247CC292EF8")]
    [TypeIdentifier]
    public interface ICOMCallEvents
    {
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [DispId(2)]
        void onCallStateChanged([In()] [MarshalAs(UnmanagedType.Interface)] COMCallEventArgs callEventArgs);
    }
}
#pragma warning restore 1591
