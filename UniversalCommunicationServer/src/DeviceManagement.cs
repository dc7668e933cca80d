/*
 * Enumerates the present device interfaces of a class GUID through SetupAPI and fills a
 * caller-supplied array with their device paths. It also registers or unregisters a window handle
 * for device-interface broadcasts. FindDeviceFromGuid opens a device information set and walks it
 * by index until enumeration fails. For each interface it sizes, allocates, reads and frees an
 * unmanaged detail buffer, then it destroys the set. RegisterForDeviceNotifications returns a
 * handle that the caller keeps for StopReceivingDeviceNotifications.
 */
using System;
using System.Runtime.InteropServices;

namespace UniversalCommunicationServer
{
    class DeviceManagement
    {
        /// <summary>
        /// Slot i of devicePathName receives the path of the i-th interface, or an empty string if
        /// its detail query fails, so the array needs a slot for every present interface.
        /// </summary>
        internal bool FindDeviceFromGuid(Guid myGuid, ref String[] devicePathName)
        {
            bool deviceFound = false;
            IntPtr deviceInfoSet;
            bool lastDevice = false;
            int listIndex = 0;
            int cbSize = 0;
            DeviceManagementApiDeclarations.SP_DEVICE_INTERFACE_DETAIL_DATA detailData = new DeviceManagementApiDeclarations.SP_DEVICE_INTERFACE_DETAIL_DATA();

            DeviceManagementApiDeclarations.SP_DEVICE_INTERFACE_DATA deviceInfoData = new DeviceManagementApiDeclarations.SP_DEVICE_INTERFACE_DATA();
            int result = 0;
            bool success = false;

            // DIGCF_PRESENT limits the set to attached devices, and DIGCF_DEVICEINTERFACE treats
            // myGuid as an interface class.
            deviceInfoSet = DeviceManagementApiDeclarations.SetupDiGetClassDevs(ref myGuid,
                                          null, IntPtr.Zero, (int)(DeviceManagementApiDeclarations.DIGCF.DIGCF_PRESENT | DeviceManagementApiDeclarations.DIGCF.DIGCF_DEVICEINTERFACE));
            deviceFound = false;
            listIndex = 0;
            do
            {
                deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);
                result = DeviceManagementApiDeclarations.SetupDiEnumDeviceInterfaces(deviceInfoSet, 0, ref myGuid, listIndex, ref deviceInfoData);
                // A zero result means there is no interface at listIndex, which ends the loop.
                if (result == 0)
                {
                    lastDevice = true;
                }
                else
                {
                    //    ' Get the buffer size for this device detail instance (returned in the size parameter).

                    success = DeviceManagementApiDeclarations.SetupDiGetDeviceInterfaceDetail(deviceInfoSet,
                         ref deviceInfoData, IntPtr.Zero, 0, ref cbSize, IntPtr.Zero);

                    detailData.cbSize = Marshal.SizeOf(detailData);


                    // The first detail call passes no buffer, only to learn cbSize, the bytes
                    // needed for the header plus the path.
                    IntPtr detailDataBuffer = Marshal.AllocHGlobal(cbSize);
                    // The header's cbSize must be the fixed structure size, not the buffer size.
                    // That is 8 on 64-bit because of padding, and 4 plus one character on 32-bit
                    // (6 for Unicode).
                    if (IntPtr.Size == 8)
                    {
                        Marshal.WriteInt32(detailDataBuffer, 8);
                    }
                    else
                    {
                        Marshal.WriteInt32(detailDataBuffer, 4 + Marshal.SystemDefaultCharSize);
                    }
                    success = DeviceManagementApiDeclarations.SetupDiGetDeviceInterfaceDetail(deviceInfoSet,
                                 ref deviceInfoData, detailDataBuffer, cbSize, ref cbSize, IntPtr.Zero);


                    if (success)
                    {
                        // Find the DevicePathName from the detail data returned (starts at offset 4).
                        IntPtr pDevicePathName = new IntPtr(detailDataBuffer.ToInt64() + 4);
                        // The path follows the 4-byte cbSize field and is read as a
                        // null-terminated string in the platform's default character set.
                        devicePathName[listIndex] = Marshal.PtrToStringAuto(pDevicePathName);
                        deviceFound = true;

                    }
                    else
                    {
                        devicePathName[listIndex] = "";
                    }

                    Marshal.FreeHGlobal(detailDataBuffer);

                    deviceFound = true;
                }

                listIndex = listIndex + 1;
            } while (!(lastDevice == true));
            // Releases the device information set once enumeration ends.
            result = DeviceManagementApiDeclarations.SetupDiDestroyDeviceInfoList(deviceInfoSet);

            return deviceFound;

        }

        /// <summary>
        /// Copies a DEV_BROADCAST_DEVICEINTERFACE filter for classGuid into unmanaged memory and
        /// registers formHandle for that interface class. devicePathName is not used. A zero handle
        /// returns false.
        /// </summary>
        internal bool RegisterForDeviceNotifications(string devicePathName, IntPtr formHandle, Guid classGuid, ref IntPtr deviceNotificationHandle)
        {
            DeviceManagementApiDeclarations.DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new DeviceManagementApiDeclarations.DEV_BROADCAST_DEVICEINTERFACE();
            IntPtr devBroadcastDeviceInterfaceBuffer;
            int size = Marshal.SizeOf(devBroadcastDeviceInterface);
            devBroadcastDeviceInterface.dbcc_size = size;
            devBroadcastDeviceInterface.dbcc_devicetype = DeviceManagementApiDeclarations.DBT_DEVTYP_DEVICEINTERFACE;
            devBroadcastDeviceInterface.dbcc_reserved = 0;
            devBroadcastDeviceInterface.dbcc_classguid = classGuid;
            devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

            // Flag 0 means the recipient is a window handle.
            deviceNotificationHandle = DeviceManagementApiDeclarations.RegisterDeviceNotification(formHandle, devBroadcastDeviceInterfaceBuffer, 0);
            Marshal.PtrToStructure(devBroadcastDeviceInterfaceBuffer, devBroadcastDeviceInterface);
            Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
            if (deviceNotificationHandle == IntPtr.Zero)
            {
                return false;
            }
            return true;
        }

        internal void StopReceivingDeviceNotifications(IntPtr deviceNotificationHandle)
        {
            DeviceManagementApiDeclarations.UnregisterDeviceNotification(deviceNotificationHandle);
        }
    }
}
