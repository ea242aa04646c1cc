/*
 * Drives PadCaptureReader against pad files in a fresh temporary folder named by PAD_STUB_DIR,
 * where each line of a file is one report or state. The tests check how reads turn that text into
 * samples, which files the reader takes up, what it writes back (read from the file's .written
 * twin), and that Dispose lets go of every handle. WaitFor polls because reports reach the reader
 * over time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

// The stand-in pads read one folder, named in the process environment, so these tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nebula.Launcher {
    public sealed class PadCaptureReaderTests {
        /// <summary>
        /// The vendor and product numbers inside these names are what the tests expect the reader
        /// to match on; a name that holds Bluetooth marks a pad reached that way.
        /// </summary>
        private const string ProController = "hid_vid_057e_pid_2009.txt";
        private const string Pro2 = "hid_vid_057e_pid_2069.txt";
        private const string Bluetooth = "{00001124-0000-1000-8000-00805f9b34fb}";

        // A report's leading bytes in hex, filled with zero bytes up to its length.
        private static string Report(int length, string bytes) {
            // Splitting on single spaces keeps every given byte, so a string already longer than
            // length is not cut; Report(13, "30") gives "30" and then twelve "00".
            List<string> all = new List<string>(bytes.Split(' '));
            while (all.Count < length) {
                all.Add("00");
            }
            return string.Join(" ", all);
        }

        private static PadCaptureReader.Sample WaitFor(PadCaptureReader reader, int scheme, Func<PadCaptureReader.Sample, bool> done) {
            PadCaptureReader.Sample sample = reader.Read(scheme);
            // At most 500 reads about 10 ms apart, roughly five seconds; the last sample is
            // returned even if done never held, so the caller's assertions fail rather than the
            // test hanging.
            for (int tries = 0; tries < 500 && !done(sample); tries++) {
                Thread.Sleep(10);
                sample = reader.Read(scheme);
            }
            return sample;
        }

        [Fact]
        public void XInputReadScalesSticksAndTriggers() {
            using (PadFolder folder = new PadFolder()) {
                folder.Write("xinput0.txt", "0 0 0 0 0 0 0", "0x1000 255 51 32767 -32768 0 0");
                using (PadCaptureReader reader = new PadCaptureReader(false)) {
                    // Each Read takes the next line, so this one gets the all-zero line and the
                    // next one's 0x1000 is new.
                    PadCaptureReader.Sample baseline = reader.Read(1);
                    PadCaptureReader.Sample now = reader.Read(1);
                    Assert.True(now.Connected);
                    // Traced from the line: 32767 gives 1 and -32768 gives -1 on the first stick,
                    // while 255 gives 1 and 51 gives 0.2 (51/255) on axes 4 and 5.
                    Assert.Equal(new float[] { 1f, -1f, 0f, 0f, 1f, 0.2f }, now.Axes);
                    Assert.Equal("Button 12", DetectTests.Found(baseline, now));
                }
            }
        }

        [Fact]
        public void ProControllerFullReportIsCaptured() {
            using (PadFolder folder = new PadFolder()) {
                // A and ZR, the left stick at raw 3248 and 1448, the right one centred.
                folder.Write(ProController, Report(13, "30"), "30 00 91 88 00 00 b0 8c 5a 00 08 80 00");
                using (PadCaptureReader reader = new PadCaptureReader(true)) {
                    PadCaptureReader.Sample baseline = reader.Read(2);
                    PadCaptureReader.Sample now = WaitFor(reader, 2, sample => sample.Buttons != 0);
                    Assert.Equal(0x2000, now.Buttons);
                    Assert.Equal(new float[] { 1f, -0.5f, 0f, 0f, 0f, 1f }, now.Axes);
                    Assert.Equal("Button 13", DetectTests.Found(baseline, now));
                }
            }
        }

        [Fact]
        public void Pro2ReportIsCapturedWithItsExtraButtons() {
            using (PadFolder folder = new PadFolder()) {
                folder.Write(Pro2, Report(64, "05"), Report(64, "05 00 00 00 00 00 40 80 03 00 00 b0 8c 5a 00 08 80"));
                using (PadCaptureReader reader = new PadCaptureReader(true)) {
                    PadCaptureReader.Sample baseline = reader.Read(3);
                    PadCaptureReader.Sample now = WaitFor(reader, 3, sample => sample.Buttons != 0);
                    // 0x70000 sets bits 16, 17 and 18, and the expected result is the lowest of
                    // them, 16.
                    Assert.Equal(0x70000, now.Buttons);
                    Assert.Equal(new float[] { 1f, -0.5f, 0f, 0f, 1f, 0f }, now.Axes);
                    Assert.Equal("Button 16", DetectTests.Found(baseline, now));
                }
                // This pad gets no writes at all: neither the handshake nor the report mode.
                Assert.Empty(folder.Written(Pro2));
            }
        }

        [Theory]
        [InlineData(ProController, 2, 3)]
        [InlineData(Pro2, 3, 2)]
        public void EachSchemeReadsOnlyItsOwnKindOfPad(string pad, int ownScheme, int otherScheme) {
            using (PadFolder folder = new PadFolder()) {
                folder.Write(pad, Report(13, "30 00 00 08"));
                using (PadCaptureReader reader = new PadCaptureReader(true)) {
                    Assert.True(WaitFor(reader, ownScheme, sample => sample.Connected).Connected);
                    // The other scheme must see a disconnected pad even though a report is there.
                    Assert.False(reader.Read(otherScheme).Connected);
                }
            }
        }

        [Fact]
        public void SimpleReportDecodesHatDiagonalsNegatedOddAxesAndDigitalTriggers() {
            using (PadFolder folder = new PadFolder()) {
                // B and ZL, plus, the hat at 7 (up and left), the left stick right and half up.
                folder.Write(ProController, "3f 41 02 07 20 ce 10 a7 00 80 00 80");
                using (PadCaptureReader reader = new PadCaptureReader(true)) {
                    PadCaptureReader.Sample now = WaitFor(reader, 2, sample => sample.Connected);
                    Assert.Equal(0x1000 | 0x10 | 0x5, now.Buttons);
                    Assert.Equal(new float[] { 1f, -0.5f, 0f, 0f, 1f, 0f }, now.Axes);
                }
            }
        }

        [Fact]
        public void ShortAndUnknownReportsLeaveTheLastState() {
            using (PadFolder folder = new PadFolder()) {
                // Only the first line of each file is a full report with a known leading byte; the
                // rest are too short, one byte short of the 64-byte report before them, or lead
                // with 0x99.
                folder.Write(ProController, Report(13, "30 00 00 08"), "30 00 00 04", "3f 00 00", Report(13, "99 00 00 04"));
                folder.Write(Pro2, Report(64, "05 00 00 00 00 00 00 00 02"), Report(63, "05 00 00 00 00 00 00 00 01"));
                using (PadCaptureReader reader = new PadCaptureReader(true)) {
                    WaitFor(reader, 2, sample => sample.Connected);
                    WaitFor(reader, 3, sample => sample.Connected);
                    // The later reports come one report interval apart; this leaves them time to arrive.
                    Thread.Sleep(300);
                    // 0x2000 and 0x10000 come from the first lines, so every later line must have
                    // been dropped.
                    Assert.Equal(0x2000, reader.Read(2).Buttons);
                    Assert.Equal(0x10000, reader.Read(3).Buttons);
                }
            }
        }

        [Fact]
        public void OnlyVendor057EWithAKnownProductIsOpened() {
            using (PadFolder folder = new PadFolder()) {
                // Another product of the vendor, and another vendor whose path still holds 057e.
                folder.Write("hid_vid_057e_pid_2007.txt", Report(13, "30 00 00 08"));
                folder.Write("hid_vid_045e_pid_2009_057e.txt", Report(13, "30 00 00 08"));
                using (PadCaptureReader reader = new PadCaptureReader(true)) {
                    // No .written file appears, so the reader wrote to neither file.
                    Assert.Empty(Directory.GetFiles(folder.Path, "*.written"));
                    // The pause gives any read of these files time to land before the samples are
                    // checked.
                    Thread.Sleep(100);
                    Assert.False(reader.Read(2).Connected);
                    Assert.False(reader.Read(3).Connected);
                }
            }
        }

        [Fact]
        public void UsbProControllerGetsTheHandshakeAndBluetoothOnlyTheReportMode() {
            using (PadFolder folder = new PadFolder()) {
                string bluetooth = "hid_" + Bluetooth + "_vid_057e_pid_2009.txt";
                folder.Write(ProController);
                folder.Write(bluetooth);
                using (PadCaptureReader reader = new PadCaptureReader(true)) {
                    string reportMode = "01 00 00 01 40 40 00 01 40 40 03 30";
                    // The writes are checked as soon as the constructor returns, so they must be
                    // finished inside it, in this order, each padded to 64 bytes.
                    Assert.Equal(new string[] { Report(64, "80 02"), Report(64, "80 04"), Report(64, reportMode) }, folder.Written(ProController));
                    Assert.Equal(new string[] { Report(64, reportMode) }, folder.Written(bluetooth));
                }
            }
        }

        [Fact]
        public void DisposeEndsEveryBlockedRead() {
            using (PadFolder folder = new PadFolder()) {
                folder.Write(ProController, Report(13, "30"));
                folder.Write(Pro2, Report(64, "05"));
                // There is no using block here because Dispose itself is under test and is called
                // by hand below.
                PadCaptureReader reader = new PadCaptureReader(true);
                WaitFor(reader, 2, sample => sample.Connected);
                WaitFor(reader, 3, sample => sample.Connected);
                // Each pad file has a single line, so after it each pad's read is left waiting and
                // holds one handle.
                Assert.Equal(2, folder.OpenPads());
                reader.Dispose();
                // A pad file is closed only once the read that holds its handle has returned.
                for (int tries = 0; tries < 500 && folder.OpenPads() > 0; tries++) {
                    Thread.Sleep(10);
                }
                Assert.Equal(0, folder.OpenPads());
                // A Read after Dispose reports a disconnected pad.
                Assert.False(reader.Read(2).Connected);
            }
        }

        // A folder of pad files for the stand-in, named to it through the native environment.
        private sealed class PadFolder : IDisposable {
            /// <summary>
            /// setenv changes the C library's environment, which native code reads; on Unix,
            /// Environment.SetEnvironmentVariable keeps a managed copy that native code does not
            /// see.
            /// </summary>
            [DllImport("libc", EntryPoint = "setenv")]
            private static extern int SetEnv(string name, string value, int overwrite);

            [DllImport("libc", EntryPoint = "unsetenv")]
            private static extern int UnsetEnv(string name);

            /// <summary>
            /// Each PadFolder gets a new, uniquely named directory under the temporary folder, so
            /// tests never see each other's files.
            /// </summary>
            public readonly string Path = Directory.CreateTempSubdirectory("pads").FullName;

            public PadFolder() {
                SetEnv("PAD_STUB_DIR", Path, 1);
            }

            public void Write(string name, params string[] lines) {
                File.WriteAllLines(System.IO.Path.Combine(Path, name), lines);
            }

            public string[] Written(string name) {
                string path = System.IO.Path.Combine(Path, name + ".written");
                // A missing file and an empty one both give an empty array, so "never written" and
                // "never opened" look the same.
                return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            }

            // Counts this process's open handles on pad files in the folder.
            public int OpenPads() {
                int count = 0;
                // Each entry in /proc/self/fd, a Linux path, is a link to what that handle has
                // open.
                foreach (string handle in Directory.GetFiles("/proc/self/fd")) {
                    try {
                        string target = new FileInfo(handle).LinkTarget;
                        // The trailing slash keeps a sibling directory whose name starts with the
                        // same path from being counted.
                        if (target != null && target.StartsWith(Path + "/")) {
                            count++;
                        }
                    } catch (IOException) {
                        // The handle was closed while the list was read.
                    }
                }
                return count;
            }

            public void Dispose() {
                // The variable is cleared before the folder goes, and the recursive delete also
                // removes any .written files.
                UnsetEnv("PAD_STUB_DIR");
                Directory.Delete(Path, true);
            }
        }
    }
}
