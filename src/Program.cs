using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace QuameTro
{
    internal static class NativeSdk
    {
        /// <summary>
        /// Must run before the first call below, because ZK_RFID108.dll is loaded on that first
        /// call. SetLastError lets Marshal.GetLastWin32Error report why it failed.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// The handle returned here is passed to every later call and released with
        /// CloseSpecComPort.
        /// </summary>
        [DllImport("ZK_RFID108.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int OpenComPort(int port, ref byte comAdr, byte baud, out int handle);

        [DllImport("ZK_RFID108.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int CloseSpecComPort(int handle);

        [DllImport("ZK_RFID108.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetReaderInformation(ref byte comAdr, [Out] byte[] versionInfo, out byte readerType,
            [Out] byte[] trType, out byte dmaxfre, out byte dminfre, out byte powerDbm, out byte scanTime, int handle);

        /// <summary>
        /// No buffer length is passed, so the caller must allocate the [Out] arrays large enough
        /// for everything the reader writes.
        /// </summary>
        [DllImport("ZK_RFID108.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int Inventory_G2(ref byte comAdr, byte adrTid, byte lenTid, byte tidFlag,
            [Out] byte[] epcLenAndEpc, out int totalLen, out int cardNum, int handle);

        [DllImport("ZK_RFID108.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetPowerDbm(ref byte comAdr, byte powerDbm, int handle);
    }
}
