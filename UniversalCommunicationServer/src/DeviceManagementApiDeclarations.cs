using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace UniversalCommunicationServer
{
    /// <summary>
    /// The setupapi, user32 and kernel32 calls of DeviceManagement and UsmViaUsb.
    /// </summary>
    class DeviceManagementApiDeclarations
    {
        /// <summary>
        /// Written to dbcc_devicetype so the filter selects device interface notices.
        /// </summary>
        internal const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        /// <summary>
        /// Access, share and disposition values for CreateFile; the two access flags and the two
        /// share flags can be combined with OR.
        /// </summary>
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const uint FILE_SHARE_READ = 1;
        internal const uint FILE_SHARE_WRITE = 2;
        internal const uint OPEN_EXISTING = 3;

        [Flags]
        internal enum DIGCF
        {
            /// <summary>
            /// Combined as 0x12: present devices only, with the GUID taken as an interface class.
            /// </summary>
            DIGCF_PRESENT = 0x02,
            DIGCF_DEVICEINTERFACE = 0x10
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVICE_INTERFACE_DATA
        {
            internal int cbSize;
            internal Guid InterfaceClassGuid;
            internal int Flags;
            /// <summary>
            /// Pointer-sized, so Marshal.SizeOf gives 28 on 32-bit (4 + 16 + 4 + 4) and 32 on
            /// 64-bit (4 + 16 + 4 + 8).
            /// </summary>
            internal IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            /// <summary>
            /// FindDeviceFromGuid never passes this struct to the call; it reads the path from the
            /// raw buffer at offset 4.
            /// </summary>
            internal int cbSize;
            internal string DevicePath;
        }

        /// <summary>
        /// A class rather than a struct, so Marshal.PtrToStructure can fill an existing instance.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class DEV_BROADCAST_DEVICEINTERFACE
        {
            internal int dbcc_size;
            internal int dbcc_devicetype;
            internal int dbcc_reserved;
            internal Guid dbcc_classguid;
            /// <summary>
            /// Marks the start of the variable-length name; Marshal.SizeOf counts only the fixed
            /// part.
            /// </summary>
            internal short dbcc_name;
        }

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, string Enumerator, IntPtr hwndParent, int Flags);

        /// <summary>
        /// Nonzero on success; zero once MemberIndex passes the last interface.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern int SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, int DeviceInfoData, ref Guid InterfaceClassGuid, int MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData, IntPtr DeviceInterfaceDetailData, int DeviceInterfaceDetailDataSize, ref int RequiredSize, IntPtr DeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern int SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, int Flags);

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool UnregisterDeviceNotification(IntPtr Handle);

        /// <summary>
        /// The SafeFileHandle closes the native handle when disposed or finalized; IsInvalid shows
        /// a failed open.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
    }
}
