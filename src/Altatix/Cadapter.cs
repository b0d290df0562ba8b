namespace Altatix
{
    /// <summary>
    /// One network adapter of this computer with its IPv4 address and mask, dotted. The list is
    /// filled by Module1.GetNetworkAdapterInfo.
    /// </summary>
    internal class Cadapter
    {
        public static uint numAdapters;
        public static Cadapter[] hAdapterList;

        public string hName;
        public string hIp;
        public string hMask;
    }
}
