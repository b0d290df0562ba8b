// Stand-in for the AMP2-16V units (hardware), for runs and tests on this machine: it listens on
// 127.0.0.1:9750 and plays [count] units (default 2), answering every command of the unit protocol
// from its own state in memory and printing a line for each. Unit k has the MAC 02-00-00-00-00-0k,
// the name "AMP2-16V k", IP 127.0.0.(10+k), mask 255.0.0.0, NB and Main version 1.00 and 4096 preset
// bytes holding (offset + k) & 0xFF.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

class Unit
{
    public byte[] Mac;
    public byte[] Name = new byte[18];
    public uint Ip, Mask = 0xFF000000;
    public ushort[] Versions = { 100, 100 };
    public byte[] Presets = new byte[4096];
    public int UpdatingPart = -1;
    public ushort NewVersion;
    public uint Total, Received, Sum;
    public DateTime SilentUntil;
}

static class Program
{
    static readonly uint[] Capacity = { 65536, 262144 };

    static uint Get(byte[] b, int o, int n)
    {
        uint v = 0;
        for (int i = 0; i < n; i++)
            v = (v << 8) | b[o + i];
        return v;
    }

    static void Put(byte[] b, int o, uint v, int n)
    {
        for (int i = n - 1; i >= 0; i--, v >>= 8)
            b[o + i] = (byte)v;
    }

    static void Main(string[] args)
    {
        int count = args.Length > 0 ? int.Parse(args[0]) : 2;
        var units = new List<Unit>();
        for (int k = 1; k <= count; k++)
        {
            var u = new Unit { Mac = new byte[] { 2, 0, 0, 0, 0, (byte)k }, Ip = 0x7F00000Au + (uint)k };
            Encoding.ASCII.GetBytes("AMP2-16V " + k).CopyTo(u.Name, 0);
            for (int i = 0; i < u.Presets.Length; i++)
                u.Presets[i] = (byte)(i + k);
            units.Add(u);
        }
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9750));
        Console.WriteLine("AmpUnit: {0} units on 127.0.0.1:9750", count);
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] req = udp.Receive(ref from);
            if (req.Length < 14 || req.Length < 14 + Get(req, 12, 2))
                continue;
            byte[] data = req.Skip(14).Take((int)Get(req, 12, 2)).ToArray();
            foreach (var u in units.Where(u => req.Take(6).All(b => b == 0xFF) || req.Take(6).SequenceEqual(u.Mac)))
            {
                if (DateTime.Now < u.SilentUntil)
                    continue;
                byte[] reply = Answer(u, req[6], Get(req, 8, 4), data, out byte status, out string said);
                byte[] packet = new byte[14 + reply.Length];
                u.Mac.CopyTo(packet, 0);
                packet[6] = req[6];
                packet[7] = status;
                Put(packet, 8, req[6] == 3 || req[6] == 6 ? Get(req, 8, 4) : 0, 4);
                Put(packet, 12, (uint)reply.Length, 2);
                reply.CopyTo(packet, 14);
                udp.Send(packet, packet.Length, from);
                Console.WriteLine("{0}: command {1}: {2}", BitConverter.ToString(u.Mac), req[6], said);
            }
        }
    }

    // Carries out one command on unit u and gives the reply's data, its status and a line to print.
    static byte[] Answer(Unit u, byte command, uint address, byte[] data, out byte status, out string said)
    {
        status = 0;
        switch (command)
        {
            case 1:
                byte[] info = new byte[30];
                u.Name.CopyTo(info, 0);
                Put(info, 18, u.Ip, 4);
                Put(info, 22, u.Mask, 4);
                Put(info, 26, u.Versions[0], 2);
                Put(info, 28, u.Versions[1], 2);
                said = "discover";
                return info;
            case 2:
                if (data.Length < 26)
                {
                    status = 1;
                    said = "config refused";
                    return new byte[0];
                }
                Array.Copy(data, u.Name, 18);
                u.Ip = Get(data, 18, 4);
                u.Mask = Get(data, 22, 4);
                said = string.Format("config {0} {1:X8} {2:X8}", Encoding.ASCII.GetString(u.Name).TrimEnd('\0'), u.Ip, u.Mask);
                return new byte[0];
            case 3:
                int n = data.Length < 2 ? 0 : (int)Math.Min(Get(data, 0, 2), 512);
                n = (int)Math.Max(0, Math.Min(n, u.Presets.Length - (long)address));
                said = string.Format("read {0} preset bytes at {1}", n, address);
                return u.Presets.Skip((int)Math.Min(address, (uint)u.Presets.Length)).Take(n).ToArray();
            case 4:
                if (address + (long)data.Length > u.Presets.Length)
                    status = 1;
                else
                    data.CopyTo(u.Presets, address);
                said = string.Format("write {0} preset bytes at {1}: {2}", data.Length, address, status == 0 ? "done" : "refused");
                return new byte[0];
            case 5:
                u.UpdatingPart = -1;
                if (address > 1 || data.Length < 6)
                    status = (byte)UpdateStatus.InvalidState;
                else if (Get(data, 2, 4) > Capacity[address])
                    status = (byte)UpdateStatus.InsufficientMemoryInMainProcessor;
                else
                {
                    u.UpdatingPart = (int)address;
                    u.NewVersion = (ushort)Get(data, 0, 2);
                    u.Total = Get(data, 2, 4);
                    u.Received = u.Sum = 0;
                    status = (byte)UpdateStatus.SendingData;
                }
                said = "update begin: " + (UpdateStatus)status;
                return new byte[0];
            case 6:
                if (u.UpdatingPart < 0 || u.Received + data.Length > u.Total)
                    status = (byte)UpdateStatus.InvalidState;
                else
                {
                    u.Received += (uint)data.Length;
                    foreach (byte b in data)
                        u.Sum += b;
                    status = (byte)UpdateStatus.SendingData;
                }
                said = string.Format("update data at {0:X}: {1}", address, (UpdateStatus)status);
                return new byte[0];
            case 7:
                if (u.UpdatingPart < 0 || data.Length < 4)
                    status = (byte)UpdateStatus.InvalidState;
                else if (Get(data, 0, 4) != u.Sum || u.Received != u.Total)
                    status = (byte)UpdateStatus.ChecksumFailed;
                else
                {
                    u.Versions[u.UpdatingPart] = u.NewVersion;
                    u.SilentUntil = DateTime.Now.AddSeconds(2);
                    status = (byte)UpdateStatus.RebootWait;
                }
                u.UpdatingPart = -1;
                said = "update end: " + (UpdateStatus)status;
                return new byte[0];
        }
        said = "unknown command";
        return new byte[0];
    }
}
