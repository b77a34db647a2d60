/*
 * Declares the native functions the program calls and starts the program. Module1 binds Win32
 * (KERNEL32.DLL), C runtime (msvcrt.dll) and HID library (hidapi) exports as static externs. MCAP
 * gets a hid_device_ pointer from hid_open, passes it to the other HID calls, and stops using it
 * after hid_close. Module1 also holds the two static read-mode flags that MCAP.read_packet reads
 * and sets, so their values are shared by all MCAP instances for the life of the process. Main
 * runs the Windows Forms message loop on an UpdateForm.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;


internal partial class Module1
{
    /// <summary>
    /// The read mode that MCAP.read_packet settles on, kept for every later read: use_read_int
    /// becomes 1 once hid_read_int has to be used, read_confirmed once hid_read is seen to give
    /// the data.
    /// </summary>
    internal static int use_read_int;
    /// <summary>
    /// Both flags start at 0, being static fields, so the first read_packet call in the process is
    /// the one that probes which read works.
    /// </summary>
    internal static int read_confirmed;
    /// <summary>
    /// Win32 Sleep blocks the calling thread for the given number of milliseconds.
    /// SuppressUnmanagedCodeSecurity skips the security stack walk on each call.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("KERNEL32.DLL", EntryPoint = "Sleep", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged), System.Security.SuppressUnmanagedCodeSecurity]
    unsafe public static extern void Sleep(uint milliseconds);
    /// <summary>
    /// The export is bound by the EntryPoint name, so the C# name delete is only what callers use.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("msvcrt.dll", EntryPoint = "??3@YAXPAX@Z", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged), System.Security.SuppressUnmanagedCodeSecurity]
    unsafe public static extern void delete(void* block);
    /// <summary>
    /// The @ lets the keyword new be used as the method name.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("msvcrt.dll", EntryPoint = "??2@YAPAXI@Z", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged), System.Security.SuppressUnmanagedCodeSecurity]
    unsafe public static extern void* @new(uint size);
    /// <summary>
    /// Takes a zero-terminated UTF-16 path. It returns INVALID_FILE_ATTRIBUTES (0xFFFFFFFF) when
    /// the file is absent or cannot be read.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("KERNEL32.DLL", EntryPoint = "GetFileAttributesW", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged), System.Security.SuppressUnmanagedCodeSecurity]
    unsafe public static extern uint GetFileAttributesW(char* fileName);
    /// <summary>
    /// size is the capacity of destination, counting the terminator. It returns 0 on success and an
    /// error code otherwise.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("msvcrt.dll", EntryPoint = "strcpy_s", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged), System.Security.SuppressUnmanagedCodeSecurity]
    unsafe public static extern int strcpy_s(SByte* destination, uint size, SByte* source);
    /// <summary>
    /// Counts the bytes before the first zero byte, so str must be zero-terminated.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("msvcrt.dll", EntryPoint = "strlen", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged), System.Security.SuppressUnmanagedCodeSecurity]
    unsafe public static extern uint strlen(SByte* str);
    /// <summary>
    /// "hidapi" has no extension, so the Windows loader looks for hidapi.dll.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("hidapi", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged), System.Security.SuppressUnmanagedCodeSecurity]
    public static extern int FindDevice(int vid, int pid, int p2);
    /// <summary>
    /// maxlen counts wide characters, not bytes. GetManufacturer passes 128 to match its
    /// stackalloc'd char buffer. A negative result means failure.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("hidapi", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged), System.Security.SuppressUnmanagedCodeSecurity]
    unsafe public static extern int hid_get_product_string(hid_device_* device, char* str, uint maxlen);
    /// <summary>
    /// Byte 0 of the buffer is the HID report ID, which is why Send clears it to 0 and puts the
    /// command in byte 1, writing 65 bytes in total.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("hidapi", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged), System.Security.SuppressUnmanagedCodeSecurity]
    unsafe public static extern int hid_write(hid_device_* device, byte* data, uint length);
    [System.Runtime.InteropServices.DllImport("hidapi", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged), System.Security.SuppressUnmanagedCodeSecurity]
    unsafe public static extern int hid_read_int(hid_device_* device, byte* data, uint length);
    /// <summary>
    /// Returns the number of bytes read, 0 when nothing is queued in non-blocking mode, or -1 on
    /// error. read_packet's loop tells these apart.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("hidapi", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged), System.Security.SuppressUnmanagedCodeSecurity]
    unsafe public static extern int hid_read(hid_device_* device, byte* data, uint length);
    /// <summary>
    /// count is in bytes. Send and read_packet clear their 65-byte buffers with it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("msvcrt.dll", EntryPoint = "memset", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Unmanaged), System.Security.SuppressUnmanagedCodeSecurity]
    unsafe public static extern void* memset(void* dest, int value, uint count);
    /// <summary>
    /// The handle must not be used afterwards; MCAP.Close nulls its field so that Open calls
    /// hid_open again.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("hidapi", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged), System.Security.SuppressUnmanagedCodeSecurity]
    unsafe public static extern void hid_close(hid_device_* device);
    /// <summary>
    /// A nonzero nonblock makes hid_read return 0 at once when no report is waiting, which
    /// read_packet's timed polling loop relies on.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("hidapi", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged), System.Security.SuppressUnmanagedCodeSecurity]
    unsafe public static extern int hid_set_nonblocking(hid_device_* device, int nonblock, int p2);
    /// <summary>
    /// A null serial matches the first device with this vid and pid. A null result means none was
    /// found, and Open and CheckForFpgaProg test for it.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("hidapi", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl), System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig | System.Runtime.CompilerServices.MethodImplOptions.Unmanaged), System.Security.SuppressUnmanagedCodeSecurity]
    unsafe public static extern hid_device_* hid_open(ushort vid, ushort pid, char* serial, int p3);
    /// <summary>
    /// Windows Forms needs a single-threaded apartment for COM-based features such as the clipboard
    /// and common dialogs.
    /// </summary>
    [System.STAThread]
    internal static int Main(string[] args)
    {
        MCAPUtil.UpdateForm UpdateApp = null;
        // Both settings must be made before any window is created, or
        // SetCompatibleTextRenderingDefault throws InvalidOperationException.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        UpdateApp = new MCAPUtil.UpdateForm();
        // Blocks until the form closes, after which Main returns 0.
        Application.Run(UpdateApp);
        return 0;
    }
}

/// <summary>
/// The HID library's device handle; it is only ever passed back to the library.
/// </summary>
internal struct hid_device_
{
}

/// <summary>
/// Mirrors the Win32 SYSTEM_INFO layout, so field order and sizes must stay as they are. IntPtr and
/// UIntPtr make the pointer-sized fields 4 or 8 bytes, depending on the process.
/// </summary>
public struct _SYSTEM_INFO
{
    public ushort wProcessorArchitecture;
    public ushort wReserved;
    public uint dwPageSize;
    public IntPtr lpMinimumApplicationAddress;
    public IntPtr lpMaximumApplicationAddress;
    public UIntPtr dwActiveProcessorMask;
    public uint dwNumberOfProcessors;
    public uint dwProcessorType;
    public uint dwAllocationGranularity;
    public ushort wProcessorLevel;
    public ushort wProcessorRevision;
}

internal enum mcap_type_
{
    /// <summary>
    /// Being the first member, MCAP_NONE has the value 0.
    /// </summary>
    MCAP_NONE
}

internal enum upgradeMode_
{
    /// <summary>
    /// AUTO has the value 0, which is also the default of any field of this type.
    /// </summary>
    AUTO
}
