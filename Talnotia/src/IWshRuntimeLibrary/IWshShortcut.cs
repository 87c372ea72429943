/*
 * Declares the COM interface through which managed code reads a Windows Script Host shortcut's
 * file name, reads or sets the path it points to, and saves it; the runtime forwards each member
 * to the underlying COM object by its dispatch ID and marshals strings as BSTRs.
 */
namespace IWshRuntimeLibrary
{
    /// <summary>
    /// TypeIdentifier lets the runtime treat this locally declared interface as equivalent to other
    /// embedded copies with the same GUID, and FullName is the default member.
    /// </summary>
    [System.Reflection.DefaultMember("FullName")]
    [System.Runtime.InteropServices.TypeIdentifier]
    [System.Runtime.InteropServices.ComImport]
    [System.Runtime.InteropServices.Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    public interface IWshShortcut
    {
        [System.Runtime.InteropServices.DispId(0)]
        string FullName
        {
            [System.Runtime.InteropServices.DispId(0)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Setting TargetPath changes only the in-memory shortcut, and the change reaches disk only
        /// when Save is called.
        /// </summary>
        [System.Runtime.InteropServices.DispId(1005)]
        string TargetPath
        {
            [System.Runtime.InteropServices.DispId(1005)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            get;
            [System.Runtime.InteropServices.DispId(1005)]
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
            [param: System.Runtime.InteropServices.In]
            [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Save writes the shortcut to the file named by FullName, so TargetPath must be set before
        /// this call.
        /// </summary>
        [System.Runtime.InteropServices.DispId(2001)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        void Save();
    }
}
