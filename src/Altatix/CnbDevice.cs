using System.Runtime.InteropServices;

namespace Altatix
{
    /// <summary>
    /// One unit found by a scan, as its Discover reply gives it. Ip and Mask are numbers
    /// (192.168.1.10 = 0xC0A8010A); 0 means the unit uses DHCP. Versions are numbers such as
    /// 1826 for 18.26.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct CnbDevice
    {
        public fixed byte Mac[6];
        // ASCII, NUL-padded: at most 17 characters.
        public fixed byte Name[18];
        public uint Ip;
        public uint Mask;
        public ushort NbVersion;
        public ushort MainVersion;
    }
}
