/*
 * Does the work behind the main window: it makes the local folders and the log, reads and checks
 * the programming files as Motorola S-records, lists the IPv4 adapters and talks to the units over
 * a small UDP request and reply protocol. Requests go out through Send and come back through
 * Receive, mostly by way of Exchange with its retries. A packet holds the target MAC (bytes 0-5),
 * a command (6), a status byte in replies (7), a 4-byte big-endian address (8-11), a 2-byte data
 * length (12-13) and then the data. A scan fills NbList in the list box's order, and the
 * configure, preset and update methods pick a unit by that index, so a scan must come first. The
 * folder paths and control handles in F1 are shared state used throughout, and the controls are
 * updated directly on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Altatix
{
    /// <summary>
    /// The work behind the main window and the IP dialog: the local folders and the log, the
    /// programming files (S19), the network adapters, the units (UDP requests to UnitAddress,
    /// port 9750) and the maker's FTP site (FtpSite).
    /// </summary>
    internal static class Module1
    {
        public static Boolean Has_Form1_Shown_Run = false;
        // The units of the last scan, in the order of the list box's lines.
        public static CnbDevice[] NbList = new CnbDevice[0];

        /// <summary>
        /// Units are reached at the address in the UnitAddress setting on this port; the local port
        /// is picked by OpenUdp.
        /// </summary>
        private const int UnitPort = 9750;
        /// <summary>
        /// Command numbers go in packet byte 6, and a reply counts only if it carries the same
        /// number there (see Receive).
        /// </summary>
        private const byte cDiscover = 1;
        private const byte cSetConfig = 2;
        private const byte cReadPresets = 3;
        private const byte cWritePresets = 4;
        private const byte cUpdateBegin = 5;
        private const byte cUpdateData = 6;
        private const byte cUpdateEnd = 7;
        /// <summary>
        /// Sent as the MAC to reach every unit. Receive compares Mac with this array by reference,
        /// so only this very array, not an equal copy, accepts replies from any unit.
        /// </summary>
        private static readonly byte[] AllUnits = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        // Indexed by part, the number that UpdateBegin sends: 0 NB, 1 Main.
        private static readonly string[] PartNames = { "NB", "MAIN" };
        /// <summary>
        /// Group 1 is the part and group 2 the four-digit version, so NB_1826.S19 is NB version
        /// 18.26. The match ignores case, so nb_1826.s19 also counts.
        /// </summary>
        private static readonly Regex ProgrammingFileName = new Regex(@"^(NB|MAIN)_(\d{4})\.S19$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Group 1 is the type digit and group 2 the rest of the line as whole hex bytes; an odd
        /// number of hex digits fails the match.
        /// </summary>
        private static readonly Regex S19Record = new Regex(@"^S([0-9])((?:[0-9A-Fa-f]{2})+)$");
        // Address bytes of each S-record type; 0 for the types that are not used.
        private static readonly int[] S19AddressSizes = { 2, 2, 3, 4, 0, 2, 0, 4, 3, 2 };

        #region Startup and Log
        /// <summary>
        /// 105 gives "1.05": the remainder is padded to two digits.
        /// </summary>
        public static string GetVersionString(int Version)
        {
            return (Version / 100).ToString() + "." + (Version % 100).ToString("00");
        }

        /// <summary>
        /// Makes the local folders under the program's folder; returns true on failure.
        /// </summary>
        public static Boolean CheckDirectories()
        {
            // CreateDirectory also returns folders that already exist. hLogFile is set only after
            // all three succeed, so a failure leaves the log file unset and AddToLog then writes
            // only to the log box.
            try
            {
                F1.hProgrammingFilesDirectory = Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Programming Files")).FullName;
                F1.hDocumentationDirectory = Directory.CreateDirectory(Path.Combine(Application.StartupPath, "Documentation")).FullName;
                F1.hUserDirectory = Directory.CreateDirectory(Path.Combine(Application.StartupPath, "User")).FullName;
                F1.hLogFile = Path.Combine(F1.hUserDirectory, "Log.txt");
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        public static void AddToLog(string Entry)
        {
            // Update repaints the box at once, so lines show up during long loops such as a unit
            // update, before control returns to the window.
            F1.hLogBox.AppendText(Entry + "\r\n");
            F1.hLogBox.Update();
            if (null != F1.hLogFile)
                File.AppendAllText(F1.hLogFile, Entry + Environment.NewLine);
        }

        /// <summary>
        /// Lists the adapters that are not down and have an IPv4 address in Cadapter and logs
        /// each; returns true on failure.
        /// </summary>
        public static Boolean GetNetworkAdapterInfo()
        {
            // The adapters are gathered here and go into Cadapter only when the whole walk
            // succeeds, so an error leaves the previous list and count as they were.
            List<Cadapter> Found = new List<Cadapter>();
            try
            {
                foreach (NetworkInterface Nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (OperationalStatus.Down == Nic.OperationalStatus)
                        continue;
                    // One Cadapter is made per IPv4 address, so an adapter with two IPv4 addresses
                    // appears twice; IPv6 addresses are skipped.
                    foreach (UnicastIPAddressInformation Address in Nic.GetIPProperties().UnicastAddresses)
                    {
                        if (AddressFamily.InterNetwork == Address.Address.AddressFamily)
                        {
                            Cadapter Adapter = new Cadapter();
                            Adapter.hName = Nic.Name;
                            Adapter.hIp = Address.Address.ToString();
                            Adapter.hMask = Address.IPv4Mask.ToString();
                            Found.Add(Adapter);
                            AddToLog(" - " + Adapter.hName + ": IP " + Adapter.hIp + ", Mask " + Adapter.hMask);
                        }
                    }
                }
            }
            catch (Exception E)
            {
                AddToLog(" - " + E.Message);
                return true;
            }
            Cadapter.hAdapterList = Found.ToArray();
            Cadapter.numAdapters = (uint)Found.Count;
            return false;
        }

        public static string GetIpStringWithHex(IPAddress Ip)
        {
            return Ip.ToString() + " (0x" + HostNumber(Ip).ToString("X8") + ")";
        }

        // An IPv4 address as a number: 192.168.1.10 = 0xC0A8010A.
        private static uint HostNumber(IPAddress Ip)
        {
            // The cast keeps the four address bytes. NetworkToHostOrder swaps them on a
            // little-endian host, turning the stored 0x0A01A8C0 into 0xC0A8010A for 192.168.1.10.
            return (uint)IPAddress.NetworkToHostOrder((int)Ip.Address);
        }
        #endregion Startup and Log

        #region Programming Files
        /// <summary>
        /// Reads the one programming file of each part, fills Versions and Records by part and logs
        /// each file; returns what is wrong, or null when both are valid.
        /// </summary>
        public static string ValidateProgrammingFiles(ushort[] Versions, List<KeyValuePair<uint, byte[]>>[] Records)
        {
            // Versions and Records are filled in place, so the caller gets the results through the
            // arrays it passed. NB (part 0) is read before MAIN (part 1); an error in MAIN leaves
            // the NB entries already filled.
            try
            {
                for (byte Part = 0; Part < 2; Part++)
                {
                    List<string> Files = FilesOfPart(Part);
                    // Exactly one file per part is required: NB_1826.S19 next to NB_1900.S19 gives
                    // a count of 2 and this message.
                    if (1 != Files.Count)
                        return "Programming Files must hold one " + PartNames[Part] + "_vvvv.S19 file; it holds " + Files.Count + ".";
                    Versions[Part] = VersionOf(Files[0]);
                    Records[Part] = ReadS19(Files[0]);
                    AddToLog(" - " + Path.GetFileName(Files[0]) + ": version " + GetVersionString(Versions[Part]) + ", " + Records[Part].Count + " records");
                }
            }
            catch (Exception E)
            {
                // Any read, parse or checksum error from ReadS19 comes back as its message rather
                // than as an exception.
                return E.Message;
            }
            return null;
        }

        /// <summary>
        /// Checks the programming files, enables Show Local File Versions when they are valid and
        /// tells the user what is wrong when not; returns true on failure.
        /// </summary>
        public static Boolean ValidateProgrammingFilesUi()
        {
            AddToLog("");
            AddToLog("Checking the local programming files ...");
            // The arrays are thrown away; only whether the files are valid matters here.
            string Problem = ValidateProgrammingFiles(new ushort[2], new List<KeyValuePair<uint, byte[]>>[2]);
            // The Show Local File Versions button stays enabled only while both files pass, so
            // DisplayLocalFileInfo is normally reached with valid files.
            F1.hDisplayFileInfo.Enabled = (null == Problem);
            if (null == Problem)
                return false;
            AddToLog(" - " + Problem);
            MessageBox.Show(Problem + "\r\n\nPress Check for Updates to fetch the programming files."
                          , "Programming File Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return true;
        }

        public static void DisplayLocalFileInfo()
        {
            ushort[] Versions = new ushort[2];
            string Problem = ValidateProgrammingFiles(Versions, new List<KeyValuePair<uint, byte[]>>[2]);
            // ?? binds more loosely than +, so the whole version text is what shows when Problem
            // is null.
            MessageBox.Show(Problem ?? "NB version: " + GetVersionString(Versions[0]) + "\r\nMain version: " + GetVersionString(Versions[1])
                          , "Local File Versions", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static List<string> FilesOfPart(byte Part)
        {
            // Only names that match the pattern count; the part is compared in upper case so that
            // lower-case names are found too.
            return Directory.GetFiles(F1.hProgrammingFilesDirectory).Where(FilePath =>
            {
                Match M = ProgrammingFileName.Match(Path.GetFileName(FilePath));
                return M.Success && PartNames[Part] == M.Groups[1].Value.ToUpperInvariant();
            }).ToList();
        }

        private static ushort VersionOf(string FileName)
        {
            // The pattern allows only four digits, so the value is at most 9999 and fits a ushort;
            // the name must already match, or Groups[2] is empty and Parse throws.
            return ushort.Parse(ProgrammingFileName.Match(Path.GetFileName(FileName)).Groups[2].Value);
        }

        /// <summary>
        /// The data records (S1, S2, S3) of a Motorola S-record file as address and bytes; throws
        /// when a line is no S-record or its checksum is wrong.
        /// </summary>
        public static List<KeyValuePair<uint, byte[]>> ReadS19(string FilePath)
        {
            List<KeyValuePair<uint, byte[]>> Records = new List<KeyValuePair<uint, byte[]>>();
            string[] Lines = File.ReadAllLines(FilePath);
            // LineNumber starts at 1 only for the messages; the array is read at LineNumber - 1.
            for (int LineNumber = 1; LineNumber <= Lines.Length; LineNumber++)
            {
                string Line = Lines[LineNumber - 1].Trim();
                string Where = Path.GetFileName(FilePath) + ", line " + LineNumber;
                if (0 == Line.Length)
                    continue;
                Match M = S19Record.Match(Line);
                // A line that fails the match gets AddressSize 0, so the check below throws before
                // Bytes, left null, is used.
                int Type = M.Success ? M.Groups[1].Value[0] - '0' : 0;
                int AddressSize = M.Success ? S19AddressSizes[Type] : 0;
                byte[] Bytes = M.Success ? Enumerable.Range(0, M.Groups[2].Length / 2).Select(i => Convert.ToByte(M.Groups[2].Value.Substring(2 * i, 2), 16)).ToArray() : null;
                // Bytes[0] is the count of the bytes after it, and a record needs at least the
                // count, the address and the checksum. S4 and S6 have address size 0 and are
                // refused as well.
                if (0 == AddressSize || Bytes.Length != Bytes[0] + 1 || Bytes.Length < AddressSize + 2)
                    throw new InvalidDataException(Where + " is not an S19 record.");
                // The byte sum wraps, and with the checksum included it must come to 0xFF. For
                // S1040010AB40 the bytes 04 00 10 AB add to 0xBF and the checksum 0x40 brings the
                // total to 0xFF.
                byte Sum = 0;
                foreach (byte B in Bytes)
                    Sum += B;
                if (0xFF != Sum)
                    throw new InvalidDataException(Where + " has a bad checksum.");
                // S0, S5 and S7-S9 pass the checks but are not kept. For S1040010AB40 the kept
                // record is address 0x0010 with the one data byte AB: one count byte and two
                // address bytes are skipped, and the checksum is left off.
                if (1 <= Type && Type <= 3)
                    Records.Add(new KeyValuePair<uint, byte[]>(GetNumber(Bytes, 1, AddressSize), Bytes.Skip(1 + AddressSize).Take(Bytes.Length - AddressSize - 2).ToArray()));
            }
            return Records;
        }

        /// <summary>
        /// The reverse of ReadS19: the count byte covers address, data and checksum, and the
        /// checksum is the complement of the sum of every byte before it. Type 1, address 0x0010
        /// and data AB give S1040010AB40.
        /// </summary>
        private static void WriteS19Record(TextWriter Writer, int Type, uint Address, byte[] Data)
        {
            int AddressSize = S19AddressSizes[Type];
            byte[] Bytes = new byte[AddressSize + Data.Length + 2];
            Bytes[0] = (byte)(Bytes.Length - 1);
            PutNumber(Bytes, 1, Address, AddressSize);
            Data.CopyTo(Bytes, 1 + AddressSize);
            byte Sum = 0;
            for (int i = 0; i < Bytes.Length - 1; i++)
                Sum += Bytes[i];
            Bytes[Bytes.Length - 1] = (byte)~Sum;
            Writer.WriteLine("S" + Type + BitConverter.ToString(Bytes).Replace("-", ""));
        }
        #endregion Programming Files

        #region Unit Protocol
        /// <summary>
        /// Writes Value big-endian into Size bytes, with the last byte taking the lowest 8 bits;
        /// 0x1234 in 2 bytes gives 12 34. Bits above Size bytes are dropped.
        /// </summary>
        private static void PutNumber(byte[] Buffer, int Offset, uint Value, int Size)
        {
            for (int i = Size - 1; i >= 0; i--, Value >>= 8)
                Buffer[Offset + i] = (byte)Value;
        }

        /// <summary>
        /// Reads Size bytes big-endian, the inverse of PutNumber: 12 34 gives 0x1234.
        /// </summary>
        private static uint GetNumber(byte[] Buffer, int Offset, int Size)
        {
            uint Value = 0;
            for (int i = 0; i < Size; i++)
                Value = (Value << 8) | Buffer[Offset + i];
            return Value;
        }

        private static UdpClient OpenUdp()
        {
            // Port 0 lets the system pick a free local port; broadcast is enabled so that
            // UnitAddress may be a broadcast address.
            UdpClient Udp = new UdpClient(0);
            Udp.EnableBroadcast = true;
            return Udp;
        }

        private static void Send(UdpClient Udp, byte[] Mac, byte Command, uint Address, byte[] Data)
        {
            // Byte 7 stays zero in a request; in replies the units put their status there, which
            // callers read as Reply[7].
            byte[] Packet = new byte[14 + Data.Length];
            Mac.CopyTo(Packet, 0);
            Packet[6] = Command;
            PutNumber(Packet, 8, Address, 4);
            PutNumber(Packet, 12, (uint)Data.Length, 2);
            Data.CopyTo(Packet, 14);
            Udp.Send(Packet, Packet.Length, ConfigurationManager.AppSettings["UnitAddress"], UnitPort);
        }

        /// <summary>
        /// The next whole reply to Command from the unit with this MAC (from any unit for
        /// AllUnits) that comes before End; null when none does.
        /// </summary>
        private static byte[] Receive(UdpClient Udp, byte[] Mac, byte Command, DateTime End)
        {
            IPEndPoint From = null;
            // The time left is worked out again after each packet, so packets that are dropped do
            // not extend the wait past End. Looping only while Left is above 0 matters because a
            // ReceiveTimeout of 0 would wait forever.
            for (int Left; 0 < (Left = (int)(End - DateTime.Now).TotalMilliseconds); )
            {
                byte[] Reply;
                Udp.Client.ReceiveTimeout = Left;
                try
                {
                    Reply = Udp.Receive(ref From);
                }
                catch (SocketException)
                {
                    // A receive timeout surfaces as a SocketException and is treated as no reply.
                    return null;
                }
                // A reply must hold its full header, echo the command and contain as many data
                // bytes as its length field says; a reply from a unit other than Mac is dropped
                // and the wait goes on.
                if (14 <= Reply.Length && Command == Reply[6] && 14 + GetNumber(Reply, 12, 2) <= Reply.Length
                    && (AllUnits == Mac || Mac.SequenceEqual(Reply.Take(6))))
                    return Reply;
            }
            return null;
        }

        /// <summary>
        /// Sends one request and returns the unit's reply: each try waits WaitMs for it. Null
        /// when no reply came (Failure NbProgrammingTimeout) or the send threw
        /// (UnableToSendUdpPacket).
        /// </summary>
        private static byte[] Exchange(byte[] Mac, byte Command, uint Address, byte[] Data, out UpdateStatus Failure, int WaitMs = 2000, int Tries = 3)
        {
            // Timeout is the result unless a send throws; one socket serves all the tries, so a
            // late answer to an earlier try is still accepted.
            Failure = UpdateStatus.NbProgrammingTimeout;
            using (UdpClient Udp = OpenUdp())
            {
                // Each try sends the request again; with the defaults the wait can reach 3 × 2000
                // ms = 6 seconds.
                for (int Try = 0; Try < Tries; Try++)
                {
                    try
                    {
                        Send(Udp, Mac, Command, Address, Data);
                    }
                    catch (Exception E)
                    {
                        AddToLog(" -- " + E.Message);
                        Failure = UpdateStatus.UnableToSendUdpPacket;
                        return null;
                    }
                    byte[] Reply = Receive(Udp, Mac, Command, DateTime.Now.AddMilliseconds(WaitMs));
                    if (null != Reply)
                        return Reply;
                }
            }
            return null;
        }

        /// <summary>
        /// The reply must hold at least 44 bytes: the MAC from the header, the name at 14-31, then
        /// IP, mask, NB version and Main version as big-endian numbers at 32, 36, 40 and 42.
        /// </summary>
        private static unsafe CnbDevice ToDevice(byte[] Reply)
        {
            CnbDevice Dev = new CnbDevice();
            for (int i = 0; i < 6; i++)
                Dev.Mac[i] = Reply[i];
            for (int i = 0; i < 18; i++)
                Dev.Name[i] = Reply[14 + i];
            Dev.Ip = GetNumber(Reply, 32, 4);
            Dev.Mask = GetNumber(Reply, 36, 4);
            Dev.NbVersion = (ushort)GetNumber(Reply, 40, 2);
            Dev.MainVersion = (ushort)GetNumber(Reply, 42, 2);
            return Dev;
        }

        private static unsafe byte[] MacOf(CnbDevice Dev)
        {
            byte[] Mac = new byte[6];
            for (int i = 0; i < 6; i++)
                Mac[i] = Dev.Mac[i];
            return Mac;
        }

        private static string IpString(uint Ip)
        {
            return new IPAddress((uint)IPAddress.HostToNetworkOrder((int)Ip)).ToString();
        }

        public static unsafe string GetUnitName(CnbDevice* pDev)
        {
            // The name field is read as all 18 bytes and the NUL padding is cut off the end.
            return Encoding.ASCII.GetString(pDev->Name, 18).TrimEnd('\0');
        }

        public static unsafe uint GetUnitIp(CnbDevice* pDev)
        {
            return pDev->Ip;
        }

        public static unsafe uint GetUnitMask(CnbDevice* pDev)
        {
            return pDev->Mask;
        }

        private static void ShowProgress(int Done, int Total)
        {
            // The long product keeps large counts from overflowing: 3000 of 6000 with a Maximum of
            // 100 gives 50. A Total of 0 gives 0 rather than a division by zero.
            F1.hProgBar.Value = (0 == Total) ? 0 : (int)((long)Done * F1.hProgBar.Maximum / Total);
            F1.hProgBar.Update();
        }
        #endregion Unit Protocol

        #region Units
        /// <summary>
        /// Asks every unit to report, lists and logs each one that answers within a second and
        /// warns of a unit outside every adapter's subnet; returns true only when the user
        /// cancelled at that warning.
        /// </summary>
        public static unsafe Boolean FindSystemsAndLogInfo()
        {
            List<CnbDevice> Found = new List<CnbDevice>();
            // The list box is cleared before NbList is replaced below, so its lines are rebuilt in
            // the same order as NbList's entries.
            F1.hNbListBox.Items.Clear();
            try
            {
                using (UdpClient Udp = OpenUdp())
                {
                    // A single Discover goes out, and replies are collected until a second has
                    // passed since it was sent; shorter replies are dropped because ToDevice reads
                    // up to byte 43.
                    Send(Udp, AllUnits, cDiscover, 0, new byte[0]);
                    DateTime End = DateTime.Now.AddSeconds(1);
                    for (byte[] Reply; null != (Reply = Receive(Udp, AllUnits, cDiscover, End)); )
                        if (44 <= Reply.Length)
                            Found.Add(ToDevice(Reply));
                }
            }
            catch (Exception E)
            {
                // A failed send is only logged; NbList is still replaced by whatever was found,
                // possibly nothing.
                AddToLog(" - The search could not be sent: " + E.Message);
            }
            NbList = Found.ToArray();
            if (0 == NbList.Length)
                AddToLog(" - No units answered.");
            foreach (CnbDevice Unit in Found)
            {
                // A local copy is needed because the address of the loop variable cannot be taken
                // for GetUnitName.
                CnbDevice Dev = Unit;
                // Columns are name (18), IP or DHCP (16), mask (16), MAC with dashes, then the NB
                // and Main versions right-aligned in 5.
                string Line = string.Format("{0,-18}{1,-16}{2,-16}{3} {4,5} {5,5}", GetUnitName(&Dev), 0 == Dev.Ip ? "DHCP" : IpString(Dev.Ip)
                                          , IpString(Dev.Mask), BitConverter.ToString(MacOf(Dev)), GetVersionString(Dev.NbVersion), GetVersionString(Dev.MainVersion));
                F1.hNbListBox.Items.Add(Line);
                AddToLog(" - " + Line);
                // DHCP units (IP 0) are not checked. OK moves on to the next unit, while Cancel
                // ends the loop with the later units left off the list box.
                if ((0 != Dev.Ip) && !InAdapterSubnet(Dev.Ip)
                    && (DialogResult.Cancel == MessageBox.Show("The unit " + GetUnitName(&Dev) + " has the IP address " + IpString(Dev.Ip) + ",\r\n"
                                                            + "which lies in the subnet of no network adapter in this computer.\r\n"
                                                            + "Use Configure IP to give it an address in your network.\r\n\n"
                                                            + "Press OK to continue.\r\n"
                                                            + "Press Cancel to end the search."
                                                            , "Network Prefix Mismatch", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation)))
                {
                    AddToLog(" - Search cancelled.");
                    return true;
                }
            }
            return false;
        }

        private static Boolean InAdapterSubnet(uint Ip)
        {
            for (uint i = 0; i < Cadapter.numAdapters; i++)
            {
                uint Adapter = HostNumber(IPAddress.Parse(Cadapter.hAdapterList[i].hIp));
                uint Mask = HostNumber(IPAddress.Parse(Cadapter.hAdapterList[i].hMask));
                if ((Adapter & Mask) == (Ip & Mask))
                    return true;
            }
            return false;
        }

        public static Boolean NbSelectionIsValid(Boolean ShowMessage)
        {
            int Index = F1.hNbListBox.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected, and the upper bound guards a list box
            // that no longer lines up with NbList.
            if ((0 <= Index) && (Index < NbList.Length))
                return true;
            if (ShowMessage)
                MessageBox.Show("Please select a unit in the list first.", "No Unit Selected", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// Gives the unit of the scan list at Index its name, IP and mask (0 and 0 for DHCP);
        /// returns true on failure.
        /// </summary>
        public static Boolean SetUnitConfig(int Index, string Name, uint Ip, uint Mask)
        {
            UpdateStatus Failure;
            // Layout: name in bytes 0-17, the bytes it leaves unused staying zero as NUL padding,
            // then IP at 18 and mask at 22, both big-endian. The name must fit in the 18 name
            // bytes.
            byte[] Data = new byte[26];
            Encoding.ASCII.GetBytes(Name, 0, Name.Length, Data, 0);
            PutNumber(Data, 18, Ip, 4);
            PutNumber(Data, 22, Mask, 4);
            byte[] Reply = Exchange(MacOf(NbList[Index]), cSetConfig, 0, Data, out Failure);
            // A status of 0 in byte 7 means the unit took the settings; any other value is a
            // refusal.
            if (null == Reply)
                AddToLog(" - The unit did not answer: " + Failure);
            else if (0 != Reply[7])
                AddToLog(" - The unit refused the settings.");
            else
                AddToLog(" - Set: " + Name + ", IP " + (0 == Ip ? "DHCP" : IpString(Ip)) + ", Mask " + IpString(Mask));
            return (null == Reply) || (0 != Reply[7]);
        }
        #endregion Units

        #region Presets
        public static unsafe void TransferPresetsFromUnitToHost()
        {
            if (!NbSelectionIsValid(true))
                return;
            CnbDevice Dev = NbList[F1.hNbListBox.SelectedIndex];
            // Only a suggested name for the dialog; the user may pick another.
            F1.hSavePresetsDlg.FileName = GetUnitName(&Dev) + " Presets.S19";
            if (DialogResult.OK != F1.hSavePresetsDlg.ShowDialog(F1.hF1))
                AddToLog(" - No file was chosen; nothing was transferred.");
            else if (GetPresets(F1.hNbListBox.SelectedIndex, F1.hSavePresetsDlg.FileName))
                ShowTransferFailure();
        }

        public static void TransferPresetsFromHostToUnit()
        {
            if (!NbSelectionIsValid(true))
                return;
            if (DialogResult.OK != F1.hOpenPresetsDlg.ShowDialog(F1.hF1))
                AddToLog(" - No file was chosen; nothing was transferred.");
            else if (SetPresets(F1.hNbListBox.SelectedIndex, F1.hOpenPresetsDlg.FileName))
                ShowTransferFailure();
        }

        private static void ShowTransferFailure()
        {
            MessageBox.Show("The preset transfer failed.\r\nSee the log for details.", "Preset Transfer Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Reads the presets of the unit of the scan list at Index until it sends no more and
        /// writes them to FileName as S19; returns true on failure.
        /// </summary>
        public static unsafe Boolean GetPresets(int Index, string FileName)
        {
            CnbDevice Dev = NbList[Index];
            List<byte> Presets = new List<byte>();
            byte[] Count = new byte[2];
            PutNumber(Count, 0, 512, 2);
            // Reply starts null so the first request goes out; the loop ends at the first reply
            // that carries no data bytes.
            for (byte[] Reply = null; null == Reply || 0 != GetNumber(Reply, 12, 2); )
            {
                UpdateStatus Failure;
                // Each request asks for up to 512 bytes at the offset already read, so the reads
                // follow one another: 0, then 512 after a full reply, and so on.
                Reply = Exchange(MacOf(Dev), cReadPresets, (uint)Presets.Count, Count, out Failure);
                if (null == Reply)
                {
                    AddToLog(" - The unit did not answer: " + Failure);
                    // A missing reply ends the read with no file written.
                    return true;
                }
                Presets.AddRange(Reply.Skip(14).Take((int)GetNumber(Reply, 12, 2)));
                // The total is not known in advance, so the bar shows the place within the current
                // 4096-byte block: after 5120 bytes it shows 1024 of 4096.
                ShowProgress(Presets.Count % 4096, 4096);
            }
            using (StreamWriter Writer = new StreamWriter(FileName))
            {
                // The file is an S0 record holding the unit's name, S1 records of up to 32 bytes
                // at their offsets, and a closing S9 with address 0.
                WriteS19Record(Writer, 0, 0, Encoding.ASCII.GetBytes(GetUnitName(&Dev)));
                for (int Offset = 0; Offset < Presets.Count; Offset += 32)
                    WriteS19Record(Writer, 1, (uint)Offset, Presets.Skip(Offset).Take(32).ToArray());
                WriteS19Record(Writer, 9, 0, new byte[0]);
            }
            AddToLog(" - " + Presets.Count + " preset bytes saved to " + FileName);
            return false;
        }

        /// <summary>
        /// Writes the records of the S19 file FileName to the presets of the unit of the scan
        /// list at Index; a damaged file sends nothing. Returns true on failure.
        /// </summary>
        public static Boolean SetPresets(int Index, string FileName)
        {
            List<KeyValuePair<uint, byte[]>> Records;
            try
            {
                // The file is read and checked in full before anything is sent, so a bad line or
                // checksum means no request goes out.
                Records = ReadS19(FileName);
            }
            catch (Exception E)
            {
                AddToLog(" - " + E.Message + " Nothing was sent.");
                return true;
            }
            for (int i = 0; i < Records.Count; i++)
            {
                UpdateStatus Failure;
                // Each record becomes one WritePresets request at the record's address. The loop
                // stops at the first failure, and records sent before it stay on the unit.
                byte[] Reply = Exchange(MacOf(NbList[Index]), cWritePresets, Records[i].Key, Records[i].Value, out Failure);
                if ((null == Reply) || (0 != Reply[7]))
                {
                    AddToLog(" - " + (null == Reply ? "The unit did not answer: " + Failure : "The unit refused the presets at offset " + Records[i].Key + "."));
                    return true;
                }
                ShowProgress(i + 1, Records.Count);
            }
            AddToLog(" - " + Records.Sum(R => R.Value.Length) + " preset bytes sent from " + FileName);
            return false;
        }
        #endregion Presets

        #region Unit Update
        /// <summary>
        /// Sends each part whose programming file is newer than the selected unit's version
        /// (every part when UpdateAll) and logs each status.
        /// </summary>
        public static void UpdateUnit(Boolean UpdateAll)
        {
            ushort[] Versions = new ushort[2];
            List<KeyValuePair<uint, byte[]>>[] Records = new List<KeyValuePair<uint, byte[]>>[2];
            string Problem = ValidateProgrammingFiles(Versions, Records);
            if (null != Problem)
            {
                AddToLog(" - " + Problem + " Nothing was sent.");
                MessageBox.Show(Problem, "Programming File Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The unit's versions come from the last scan, not from a fresh query.
            CnbDevice Dev = NbList[F1.hNbListBox.SelectedIndex];
            ushort[] UnitVersions = { Dev.NbVersion, Dev.MainVersion };
            Boolean Sent = false;
            Boolean Failed = false;
            for (byte Part = 0; Part < 2; Part++)
            {
                // A file version of 1900 against a unit at 1826 is sent; an equal or lower version
                // is skipped unless UpdateAll is set.
                if (UpdateAll || (Versions[Part] > UnitVersions[Part]))
                {
                    AddToLog(" - " + PartNames[Part] + " " + GetVersionString(UnitVersions[Part]) + " to " + GetVersionString(Versions[Part]) + ": " + UpdateStatus.Starting);
                    UpdateStatus Status = UpdatePart(MacOf(Dev), Part, Versions[Part], Records[Part]);
                    AddToLog(" - " + PartNames[Part] + ": " + Status);
                    Sent = true;
                    // Any part that ends in a status other than Complete makes the whole update
                    // count as failed; the other part is still tried.
                    Failed |= (UpdateStatus.Complete != Status);
                }
            }
            if (!Sent)
                AddToLog(" - The unit is up to date.");
            if (Failed)
                MessageBox.Show("The unit update failed.\r\nSee the log for details.", "Unit Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private static UpdateStatus UpdatePart(byte[] Mac, byte Part, ushort Version, List<KeyValuePair<uint, byte[]>> Records)
        {
            UpdateStatus Status;
            // The sum of every data byte wraps at 2^32 and goes to the unit in UpdateEnd.
            uint Sum = 0;
            foreach (KeyValuePair<uint, byte[]> Record in Records)
                foreach (byte B in Record.Value)
                    Sum += B;
            byte[] Begin = new byte[6];
            // Begin carries the version and the total data length; the address field of the
            // request carries the part number.
            PutNumber(Begin, 0, Version, 2);
            PutNumber(Begin, 2, (uint)Records.Sum(R => R.Value.Length), 4);
            byte[] Reply = Exchange(Mac, cUpdateBegin, Part, Begin, out Status);
            // Only SendingData lets the transfer go on; any other status byte from the unit, cast
            // as UpdateStatus, is returned as the result.
            if ((null == Reply) || (UpdateStatus.SendingData != (Status = (UpdateStatus)Reply[7])))
                return Status;
            AddToLog(" - " + PartNames[Part] + ": " + Status);
            for (int i = 0; i < Records.Count; i++)
            {
                Reply = Exchange(Mac, cUpdateData, Records[i].Key, Records[i].Value, out Status);
                if (null == Reply)
                    return Status;
                // The unit echoes the address of the data it took; a different address ends the
                // update as PacketSyncError.
                if (Records[i].Key != GetNumber(Reply, 8, 4))
                    return UpdateStatus.PacketSyncError;
                if (UpdateStatus.SendingData != (Status = (UpdateStatus)Reply[7]))
                    return Status;
                ShowProgress(i + 1, Records.Count);
            }
            byte[] End = new byte[4];
            PutNumber(End, 0, Sum, 4);
            // After the last record the sum is sent, and the unit must answer RebootWait before
            // the restart is awaited.
            Reply = Exchange(Mac, cUpdateEnd, 0, End, out Status);
            if ((null == Reply) || (UpdateStatus.RebootWait != (Status = (UpdateStatus)Reply[7])))
                return Status;
            AddToLog(" - " + PartNames[Part] + ": " + Status);
            // The unit restarts: it is asked to report every half second until it shows the new version.
            for (DateTime Until = DateTime.Now.AddSeconds(15); DateTime.Now < Until; Thread.Sleep(500))
            {
                // One try of 500 ms plus the 500 ms pause paces the polls; only the version of the
                // part just sent is compared, NB at reply byte 40 and Main at 42.
                Reply = Exchange(Mac, cDiscover, 0, new byte[0], out Status, 500, 1);
                if ((null != Reply) && (44 <= Reply.Length) && (Version == GetNumber(Reply, 40 + 2 * Part, 2)))
                    return UpdateStatus.Complete;
            }
            // Fifteen seconds without the new version means the update failed, even though the
            // data was taken.
            return UpdateStatus.NbProgrammingTimeout;
        }
        #endregion Unit Update

        #region File Updates
        /// <summary>
        /// Fetches from the FTP site the programming files newer than the local ones and the
        /// documents that Documentation lacks (every file when UpdateAll), then checks the
        /// programming files again.
        /// </summary>
        public static void CheckForFileUpdates(Boolean UpdateAll)
        {
            Uri Site = new Uri(ConfigurationManager.AppSettings["FtpSite"]);
            AddToLog(" - Site: " + Site);
            try
            {
                // The listing gives one name per line; blank lines are dropped by the split below.
                FtpWebRequest Listing = (FtpWebRequest)WebRequest.Create(Site);
                Listing.Method = WebRequestMethods.Ftp.ListDirectory;
                string[] Names;
                using (WebResponse Response = Listing.GetResponse())
                using (StreamReader Reader = new StreamReader(Response.GetResponseStream()))
                    Names = Reader.ReadToEnd().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                using (WebClient Client = new WebClient())
                {
                    foreach (string Name in Names)
                    {
                        Match M = ProgrammingFileName.Match(Name);
                        // Older holds the local files of the same part; Array.IndexOf gives 0 for
                        // NB and 1 for MAIN. Other names get an empty list, so the removal step
                        // below does nothing for them.
                        List<string> Older = M.Success ? FilesOfPart((byte)Array.IndexOf(PartNames, M.Groups[1].Value.ToUpperInvariant())) : new List<string>();
                        string Folder = M.Success ? F1.hProgrammingFilesDirectory : F1.hDocumentationDirectory;
                        // Only programming files and PDF documents are fetched; any other name is
                        // skipped.
                        if (!M.Success && !Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                            continue;
                        // A programming file is fetched when every local file of its part has a
                        // lower version, which also holds when there is none; a document is
                        // fetched when Documentation lacks it. With a local NB_1826.S19, the
                        // site's NB_1900.S19 is fetched.
                        if (UpdateAll || (M.Success ? Older.TrueForAll(Old => VersionOf(Old) < VersionOf(Name)) : !File.Exists(Path.Combine(Folder, Name))))
                        {
                            Client.DownloadFile(new Uri(Site, Name), Path.Combine(Folder, Name));
                            AddToLog(" - Downloaded " + Name);
                            // After a download, the other local files of that part are deleted,
                            // leaving one file per part as ValidateProgrammingFiles requires. A
                            // file with the same name was overwritten by the download, so it is
                            // kept.
                            foreach (string Old in Older.Where(Old => !Path.GetFileName(Old).Equals(Name, StringComparison.OrdinalIgnoreCase)))
                            {
                                File.Delete(Old);
                                AddToLog(" - Removed " + Path.GetFileName(Old));
                            }
                        }
                        else
                            AddToLog(" - " + Name + " is up to date.");
                    }
                }
            }
            catch (Exception E)
            {
                // Any error ends the run of downloads; files fetched before it stay.
                AddToLog(" - The FTP site could not be reached: " + E.Message);
                MessageBox.Show("The FTP site could not be reached.\r\nSee the log for details.", "File Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Runs on success and on failure alike, so the button state and the warning reflect
            // whatever is now on disk.
            ValidateProgrammingFilesUi();
        }
        #endregion File Updates
    }
}
