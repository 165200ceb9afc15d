/*
 * Win32 imports for walking the device tree: CM_Locate_DevNodeW turns an instance ID into a node
 * handle that the other CM calls take, and each CM call returns 0 on success; GetFirmwareType
 * reports the firmware type.
 */
using System;
using System.Runtime.InteropServices;

namespace Edith
{
    static class Cfg
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct DEVPROPKEY { public Guid fmtid; public uint pid; }

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        public static extern int CM_Locate_DevNodeW(out uint devInst, [MarshalAs(UnmanagedType.LPWStr)] string deviceId, uint flags);
        [DllImport("cfgmgr32.dll")]
        public static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        public static extern int CM_Get_Device_IDW(uint devInst, System.Text.StringBuilder buffer, int len, uint flags);
        /// <summary>
        /// tam is both input and output: the buffer size in bytes goes in, and the required or
        /// written size comes back. DEVPROPKEY uses sequential layout so it matches the native
        /// GUID-plus-uint key.
        /// </summary>
        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        public static extern int CM_Get_DevNode_PropertyW(uint devInst, ref DEVPROPKEY key, out uint tipo, byte[] buffer, ref uint tam, uint flags);
        [DllImport("kernel32.dll")]
        public static extern bool GetFirmwareType(out int tipo);
    }
}
