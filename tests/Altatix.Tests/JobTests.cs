using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Altatix.Tests
{
    /// <summary>
    /// Each test gets the main window as the program builds it, empty local folders and the
    /// adapters logged; the unit stand-in and the FTP site replacement start on demand.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// The build output folder. It is the working directory of every started process, so the
        /// relative names AmpUnit.exe and ftp-site resolve there, and it is also the source of the
        /// site files copied by CopySiteFile.
        /// </summary>
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Every process started by Start goes here, so Dispose, or a test that wants the units to
        /// go silent, can kill them all.
        /// </summary>
        readonly List<Process> Started = new List<Process>();
        readonly Form1 Form;

        /// <summary>
        /// The order matters. The settings are checked before anything talks to the network, the
        /// window is built before its folder paths are used, and the adapter scan runs last, so its
        /// log lines are in place for the startup test.
        /// </summary>
        public JobTests()
        {
            // Nothing may leave this machine: the settings must be the test's own.
            Assert.Equal("127.0.0.1", ConfigurationManager.AppSettings["UnitAddress"]);
            Assert.Equal("ftp://127.0.0.1:2121/", ConfigurationManager.AppSettings["FtpSite"]);
            Form = new Form1();
            foreach (string Folder in new[] { F1.hProgrammingFilesDirectory, F1.hDocumentationDirectory })
                foreach (string FilePath in Directory.GetFiles(Folder))
                    File.Delete(FilePath);
            // The adapter scan has to run here, because the startup test looks for its log line
            // and its loopback entry.
            Assert.False(Module1.GetNetworkAdapterInfo());
        }

        public void Dispose()
        {
            StopStarted();
            Form.Dispose();
        }

        void StopStarted()
        {
            // Kill is followed by WaitForExit so the UDP port or FTP port is free again before the
            // next test binds it.
            foreach (Process P in Started)
            {
                P.Kill();
                P.WaitForExit();
            }
            Started.Clear();
        }

        // Starts a stand-in and waits until it prints Ready.
        void Start(string Program, string Arguments, string Ready)
        {
            ManualResetEventSlim Seen = new ManualResetEventSlim();
            // Both output streams are watched, since the ready text may come on either one. Lines
            // can arrive as null when a stream closes, so the check skips them.
            DataReceivedEventHandler Watch = (Sender, E) => { if (null != E.Data && E.Data.Contains(Ready)) Seen.Set(); };
            Process P = new Process { StartInfo = new ProcessStartInfo(Program, Arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Here } };
            P.OutputDataReceived += Watch;
            P.ErrorDataReceived += Watch;
            P.Start();
            Started.Add(P);
            // Asynchronous reading can only begin after Start. Until then the handlers never run,
            // and Seen would not be set.
            P.BeginOutputReadLine();
            P.BeginErrorReadLine();
            // The test fails if the ready line has not appeared within 10 seconds, rather than
            // running on against a process that is not listening.
            Assert.True(Seen.Wait(10000));
        }

        void StartUnits()
        {
            // The ready text matches the line AmpUnit prints after binding its socket, with the
            // count 2.
            Start("mono", "AmpUnit.exe 2", "AmpUnit: 2 units");
        }

        void StartFtpSite()
        {
            Start("/usr/bin/python3", "-m pyftpdlib -i 127.0.0.1 -p 2121 -d ftp-site", "starting FTP server");
        }

        static void CopySiteFile(string Name, string Folder)
        {
            File.Copy(Path.Combine(Here, "ftp-site", Name), Path.Combine(Folder, Name));
        }

        // A data digit of an S-record changed, its checksum left as it was.
        static string ChangeOneDigit(string Record)
        {
            // Index 12 lies past the type, count and address fields of a data record. Turning that
            // hex digit from 0 to 1, or from any other digit to 0, changes one byte by a multiple
            // of 1 or 16 below 256. The byte sum changes, so the record's last two digits no
            // longer match it.
            return Record.Substring(0, 12) + ('0' == Record[12] ? '1' : '0') + Record.Substring(13);
        }

        static object Call(object Target, string Method, params object[] Arguments)
        {
            // Reflection reaches private event handlers such as bReadMe_Click, which the window
            // otherwise only calls from its buttons.
            return Target.GetType().GetMethod(Method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Target, Arguments);
        }

        static T Field<T>(object Target, string Name)
        {
            return (T)Target.GetType().GetField(Name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Target);
        }

        List<string> Units()
        {
            // Runs a full discovery scan and returns the list box rows, one per answering unit, in
            // the order they are listed.
            Assert.False(Module1.FindSystemsAndLogInfo());
            return F1.hNbListBox.Items.Cast<string>().ToList();
        }

        [Fact]
        public void StartupTitlesTheWindowAndLogsTheAdapters()
        {
            Assert.Equal("Ralvoria AMP2-16V Update Manager Version: 18.26", Form.Text);
            // Only the first numAdapters entries of hAdapterList are searched, as the rest of the
            // array is not counted as filled.
            Assert.Contains(Cadapter.hAdapterList.Take((int)Cadapter.numAdapters), A => "127.0.0.1" == A.hIp && "255.0.0.0" == A.hMask);
            Assert.Contains(" - lo: IP 127.0.0.1, Mask 255.0.0.0", F1.hLogBox.Text);
            Assert.Contains(" - lo: IP 127.0.0.1, Mask 255.0.0.0", File.ReadAllText(F1.hLogFile));
        }

        [Fact]
        public void ValidProgrammingFilesEnableShowLocalFileVersions()
        {
            CopySiteFile("NB_0200.S19", F1.hProgrammingFilesDirectory);
            CopySiteFile("MAIN_0310.S19", F1.hProgrammingFilesDirectory);
            Assert.False(Module1.ValidateProgrammingFilesUi());
            Assert.True(F1.hDisplayFileInfo.Enabled);
            Assert.Contains("NB_0200.S19: version 2.00, 4 records", F1.hLogBox.Text);
            Assert.Contains("MAIN_0310.S19: version 3.10, 4 records", F1.hLogBox.Text);
        }

        [Theory]
        [InlineData("missing", "one MAIN_vvvv.S19 file; it holds 0")]
        [InlineData("two", "one NB_vvvv.S19 file; it holds 2")]
        [InlineData("checksum", "MAIN_0310.S19, line 3 has a bad checksum")]
        [InlineData("record", "MAIN_0310.S19, line 2 is not an S19 record")]
        public void DamagedProgrammingFilesAreRefused(string Damage, string Expected)
        {
            // The file is read before any damage is done, so the changed lines are written back
            // over an intact copy. The missing case deletes the file and skips the write.
            string Main = Path.Combine(F1.hProgrammingFilesDirectory, "MAIN_0310.S19");
            CopySiteFile("NB_0200.S19", F1.hProgrammingFilesDirectory);
            CopySiteFile("MAIN_0310.S19", F1.hProgrammingFilesDirectory);
            string[] Lines = File.ReadAllLines(Main);
            if ("missing" == Damage)
                File.Delete(Main);
            if ("two" == Damage)
                File.Copy(Path.Combine(F1.hProgrammingFilesDirectory, "NB_0200.S19"), Path.Combine(F1.hProgrammingFilesDirectory, "NB_0100.S19"));
            if ("checksum" == Damage)
                Lines[2] = ChangeOneDigit(Lines[2]);
            if ("record" == Damage)
                Lines[1] = Lines[1].Substring(0, Lines[1].Length - 2);
            if (File.Exists(Main))
                File.WriteAllLines(Main, Lines);
            Assert.Contains(Expected, Module1.ValidateProgrammingFiles(new ushort[2], new List<KeyValuePair<uint, byte[]>>[2]));
        }

        [Fact]
        public void ReadmeOpensItsDocumentWithTheDesktop()
        {
            // The desktop's opener is replaced by one that records what it was asked to open.
            string Bin = Directory.CreateDirectory(Path.Combine(Here, "fake-bin")).FullName;
            string Opened = Path.Combine(Bin, "opened.txt");
            File.Delete(Opened);
            // The script writes its first argument to opened.txt. Putting its folder first on PATH
            // makes the window's open call find this xdg-open before the system one.
            File.WriteAllText(Path.Combine(Bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + Opened + "'\n");
            Process.Start("chmod", "+x " + Path.Combine(Bin, "xdg-open")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", Bin + ":" + Environment.GetEnvironmentVariable("PATH"));
            CopySiteFile("AMP2-16V ReadMe.pdf", F1.hDocumentationDirectory);
            CopySiteFile("AMP2-16V Manual.pdf", F1.hDocumentationDirectory);
            Call(Form, "bReadMe_Click", null, EventArgs.Empty);
            // Waits up to 50 times 100 ms, 5 seconds, because the opener runs as a separate
            // process and may finish after the click handler returns.
            for (int Try = 0; Try < 50 && !File.Exists(Opened); Try++)
                Thread.Sleep(100);
            Assert.Equal(Path.Combine(F1.hDocumentationDirectory, "AMP2-16V ReadMe.pdf"), File.ReadAllText(Opened).Trim());
        }

        [Fact]
        public void ScanListsEveryUnitAndNoneWhenTheyAreOff()
        {
            StartUnits();
            List<string> Found = Units();
            Assert.Equal(2, Found.Count);
            Assert.Matches(@"^AMP2-16V 1 +127\.0\.0\.11 +255\.0\.0\.0 +02-00-00-00-00-01 +1\.00 +1\.00$", Found[0]);
            Assert.Matches(@"^AMP2-16V 2 +127\.0\.0\.12 +255\.0\.0\.0 +02-00-00-00-00-02 +1\.00 +1\.00$", Found[1]);
            Assert.Contains(" - " + Found[1], F1.hLogBox.Text);
            F1.hNbListBox.SelectedIndex = 1;
            Assert.True(Module1.NbSelectionIsValid(false));

            // Killing AmpUnit leaves nothing to answer, so a new scan must clear the list. A
            // selection that was valid before must then be refused.
            StopStarted();
            Assert.Empty(Units());
            Assert.Contains(" - No units answered.", F1.hLogBox.Text);
            Assert.False(Module1.NbSelectionIsValid(false));
        }

        [Fact]
        public unsafe void IpDialogShowsTheUnitAndMarksAnAddressItRefuses()
        {
            StartUnits();
            Units();
            // fixed pins the NbList element, so the pointer handed to IpSetup stays valid for as
            // long as the dialog exists.
            fixed (CnbDevice* pSelDev = &Module1.NbList[1])
            {
                using (IpSetup Dialog = new IpSetup(pSelDev))
                {
                    TextBox Ip = Field<TextBox>(Dialog, "IpAddress");
                    Assert.Equal("127.0.0.12", Ip.Text);
                    Assert.Equal("255.0.0.0", Field<TextBox>(Dialog, "IpMask").Text);
                    Assert.Equal("AMP2-16V 2", Field<TextBox>(Dialog, "UnitName").Text);
                    // An empty address is marked Tomato, and a well-formed one turns GreenYellow
                    // as the text changes.
                    Ip.Text = "";
                    Assert.Equal(System.Drawing.Color.Tomato, Ip.BackColor);
                    Ip.Text = "127.0.0.77";
                    Assert.Equal(System.Drawing.Color.GreenYellow, Ip.BackColor);
                }
            }
        }

        [Fact]
        public void SetConfigChangesTheUnitAndDhcpClearsItsAddress()
        {
            StartUnits();
            Units();
            // 0x7F00004D is 127.0.0.77. AmpUnit stores the name, address and mask from the config
            // command, and the rescan shows them back.
            Assert.False(Module1.SetUnitConfig(1, "Stage Left", 0x7F00004D, 0xFF000000));
            Assert.Matches(@"^Stage Left +127\.0\.0\.77 +255\.0\.0\.0 +02-00-00-00-00-02 ", Units()[1]);
            Assert.False(Module1.SetUnitConfig(1, "Stage Left", 0, 0));
            Assert.Matches(@"^Stage Left +DHCP +0\.0\.0\.0 +02-00-00-00-00-02 ", Units()[1]);
        }

        [Fact]
        public void PresetsCopiedFromOneUnitToAnother()
        {
            StartUnits();
            Units();
            string First = Path.Combine(F1.hUserDirectory, "First Presets.S19");
            string Second = Path.Combine(F1.hUserDirectory, "Second Presets.S19");
            Assert.False(Module1.GetPresets(0, First));
            Assert.StartsWith("S0", File.ReadLines(First).First());
            // Unit 0 is AmpUnit's k = 1, whose 4096 preset bytes hold (offset + 1) & 0xFF. The S0
            // header is skipped when the records are compared.
            Assert.Equal(Enumerable.Range(0, 4096).Select(i => (byte)(i + 1)), Module1.ReadS19(First).SelectMany(R => R.Value));
            Assert.False(Module1.SetPresets(1, First));
            Assert.False(Module1.GetPresets(1, Second));
            // Skipping the S0 header line compares only the data records, as the header may differ
            // between the two files.
            Assert.Equal(File.ReadLines(First).Skip(1), File.ReadLines(Second).Skip(1));
        }

        [Fact]
        public void DamagedPresetFileSendsNothing()
        {
            StartUnits();
            Units();
            string Good = Path.Combine(F1.hUserDirectory, "Good Presets.S19");
            string Bad = Path.Combine(F1.hUserDirectory, "Bad Presets.S19");
            string After = Path.Combine(F1.hUserDirectory, "After Presets.S19");
            Assert.False(Module1.GetPresets(0, Good));
            string[] Lines = File.ReadAllLines(Good);
            Lines[5] = ChangeOneDigit(Lines[5]);
            File.WriteAllLines(Bad, Lines);
            Assert.True(Module1.SetPresets(1, Bad));
            Assert.Contains("Bad Presets.S19, line 6 has a bad checksum. Nothing was sent.", F1.hLogBox.Text);
            Assert.False(Module1.GetPresets(1, After));
            // Unit 1 still holds its own pattern, offset + 2, which proves the refused file sent
            // no record at all.
            Assert.Equal(Enumerable.Range(0, 4096).Select(i => (byte)(i + 2)), Module1.ReadS19(After).SelectMany(R => R.Value));
        }

        [Fact]
        public void UpdateSendsOnlyWhatIsNewerUnlessAllIsAsked()
        {
            StartUnits();
            CopySiteFile("NB_0200.S19", F1.hProgrammingFilesDirectory);
            CopySiteFile("MAIN_0310.S19", F1.hProgrammingFilesDirectory);
            Units();
            F1.hNbListBox.SelectedIndex = 0;
            // The unit reports 1.00 for both parts, so both NB 2.00 and MAIN 3.10 are newer and
            // both are sent. AmpUnit takes the new versions from the update-begin data.
            Module1.UpdateUnit(false);
            Assert.Contains(" - NB: Complete", F1.hLogBox.Text);
            Assert.Contains(" - MAIN: Complete", F1.hLogBox.Text);
            Assert.EndsWith("2.00  3.10", Units()[0]);

            F1.hLogBox.Clear();
            F1.hNbListBox.SelectedIndex = 0;
            // With both versions equal to the files, nothing is sent, and no Starting line is
            // logged.
            Module1.UpdateUnit(false);
            Assert.Contains(" - The unit is up to date.", F1.hLogBox.Text);
            Assert.DoesNotContain("Starting", F1.hLogBox.Text);

            // Passing true forces both parts to be sent even at equal versions, hence the NB 2.00
            // to 2.00 line.
            Module1.UpdateUnit(true);
            Assert.Contains(" - NB 2.00 to 2.00: Starting", F1.hLogBox.Text);
            Assert.Contains(" - MAIN: Complete", F1.hLogBox.Text);
        }

        [Fact]
        public void CheckForUpdatesFetchesWhatIsNewOrMissing()
        {
            StartFtpSite();
            string Old = Path.Combine(F1.hProgrammingFilesDirectory, "NB_0100.S19");
            // The current NB file is placed under an older version name, NB_0100. After the check,
            // only the site's NB_0200 and MAIN_0310 remain, so the older name must have been
            // removed and the newer one fetched.
            File.Copy(Path.Combine(Here, "ftp-site", "NB_0200.S19"), Old);
            Module1.CheckForFileUpdates(false);
            Assert.False(File.Exists(Old));
            Assert.Equal(new[] { "MAIN_0310.S19", "NB_0200.S19" }, Directory.GetFiles(F1.hProgrammingFilesDirectory).Select(Path.GetFileName).OrderBy(N => N));
            Assert.Equal(3, Directory.GetFiles(F1.hDocumentationDirectory, "*.pdf").Length);
            Assert.True(F1.hDisplayFileInfo.Enabled);

            F1.hLogBox.Clear();
            // The second check finds every file current and downloads nothing.
            Module1.CheckForFileUpdates(false);
            Assert.DoesNotContain("Downloaded", F1.hLogBox.Text);
            Assert.Contains(" - NB_0200.S19 is up to date.", F1.hLogBox.Text);
        }
    }
}
