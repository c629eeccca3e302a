/*
 * COM interface for a contact record with nine read-write properties: a name and a friendly name,
 * an integer Id, a SIP URI, an email address and four phone fields. Each string is marshaled as a
 * BSTR on both get and set, while Id is a plain integer. Dispatch IDs run from 1 to 9 in
 * declaration order. Because COM binds these accessors by vtable slot as well as by DispId,
 * reordering or renumbering the properties would call the wrong native member.
 */
#pragma warning disable 1591

namespace Interop.Plantronics
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// ComImport marks the interface as defined in COM, so the runtime obtains it from a COM object
    /// by querying with this Guid. A TypeIdentifier with no arguments takes its equivalence
    /// identity from that Guid, which lets separately declared copies count as one type. The In
    /// marker on each setter parameter means the value is passed into the COM object only, with
    /// nothing copied back.
    /// </summary>
    [ComImport]
    [Guid("FD20A049-4197-4C10-9154-C842DB977F57")]
    [TypeIdentifier]
    public interface ICOMContact
    {
        /// <summary>
        /// Property for getter/setter pair #1 ('Name').
        /// </summary>
        [DispId(1)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(1)] [param: In()] [param: MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Property for getter/setter pair #2 ('FriendlyName').
        /// </summary>
        [DispId(2)]
        string FriendlyName { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(2)] [param: In()] [param: MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Property for getter/setter pair #3 ('Id').
        /// </summary>
        [DispId(3)]
        int Id { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(3)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(3)] [param: In()] set; }
        /// <summary>
        /// Property for getter/setter pair #4 ('SipUri').
        /// </summary>
        [DispId(4)]
        string SipUri { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(4)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(4)] [param: In()] [param: MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Property for getter/setter pair #5 ('Phone').
        /// </summary>
        [DispId(5)]
        string Phone { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(5)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(5)] [param: In()] [param: MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Property for getter/setter pair #6 ('Email').
        /// </summary>
        [DispId(6)]
        string Email { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(6)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(6)] [param: In()] [param: MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Property for getter/setter pair #7 ('WorkPhone').
        /// </summary>
        [DispId(7)]
        string WorkPhone { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(7)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(7)] [param: In()] [param: MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Property for getter/setter pair #8 ('MobilePhone').
        /// </summary>
        [DispId(8)]
        string MobilePhone { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(8)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(8)] [param: In()] [param: MarshalAs(UnmanagedType.BStr)] set; }
        /// <summary>
        /// Property for getter/setter pair #9 ('HomePhone').
        /// </summary>
        [DispId(9)]
        string HomePhone { [MethodImpl(MethodImplOptions.InternalCall)] [DispId(9)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall)] [DispId(9)] [param: In()] [param: MarshalAs(UnmanagedType.BStr)] set; }
    }
}
#pragma warning restore 1591
