/*
 * COM interface, matched to the native type by its GUID, that exposes a call's integer Id,
 * conference Id and in-conference flag as read-write properties. Each accessor is an InternalCall
 * carried out by the runtime through COM. COM binds these members by vtable order as well as by
 * the DispIds 1 to 3, so their order and numbers must stay as they are.
 */
#pragma warning disable 1591

namespace Interop.Plantronics
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    
    [ComImport]
    [Guid("BA07181A-80C9-4844-A0AF-0CAB8CD70D1D")]
    [TypeIdentifier]
    public interface ICOMCall
    {
        /// <summary>
        /// Property for getter/setter pair #1 ('Id').
        /// </summary>
        [DispId(1)]
        int Id { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1)] [param: In] set; }
        /// <summary>
        /// Property for getter/setter pair #2 ('ConferenceId').
        /// </summary>
        [DispId(2)]
        int ConferenceId { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2)] [param: In] set; }
        /// <summary>
        /// Property for getter/setter pair #3 ('InConference').
        /// </summary>
        [DispId(3)]
        bool InConference { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(3)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(3)] [param: In] set; }
    }
}
#pragma warning restore 1591
