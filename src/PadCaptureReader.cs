/*
 * Captures raw controller state so a mapping screen can tell which button or axis the user just
 * moved. XInput pads are polled on demand. Compatible HID pads are found once, when the
 * constructor is given true, and each gets a background thread that keeps decoding reports into
 * that pad's Sample under the lock on the pad list. Read copies that state out under the same
 * lock. Detect compares two samples to report a newly pressed input. Dispose stops the threads by
 * setting a flag and cancelling their blocking reads.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Nebula.Launcher {
    // Reads raw pad state for the mapping capture: XInput pads are polled,
    // Nintendo pads (Pro Controller and its successor) are opened through HID
    // and read on a background thread each.
    internal sealed class PadCaptureReader : IDisposable {
        /// <summary>
        /// Written by Dispose and read by every reader thread between reports; volatile makes each
        /// loop see the change without any other synchronisation.
        /// </summary>
        private volatile bool stopping;

        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        private static extern int XInputGetState(int index, out XInputState state);

        [DllImport("hid.dll", EntryPoint = "HidD_GetHidGuid")]
        private static extern void HidD_GetHidGuid(out Guid guid);

        [DllImport("hid.dll", EntryPoint = "HidD_GetAttributes")]
        private static extern bool HidD_GetAttributes(SafeFileHandle device, ref HiddAttributes attributes);

        [DllImport("hid.dll", EntryPoint = "HidD_GetPreparsedData")]
        private static extern bool HidD_GetPreparsedData(SafeFileHandle device, out IntPtr data);

        [DllImport("hid.dll", EntryPoint = "HidD_FreePreparsedData")]
        private static extern bool HidD_FreePreparsedData(IntPtr data);

        [DllImport("hid.dll", EntryPoint = "HidP_GetCaps")]
        private static extern int HidP_GetCaps(IntPtr data, ref HidpCaps caps);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode)]
        private static extern IntPtr SetupDiGetClassDevsW(ref Guid guid, IntPtr enumerator, IntPtr parent, int flags);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiEnumDeviceInterfaces")]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr set, IntPtr info, ref Guid guid, int index, ref SpDeviceInterfaceData data);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode)]
        private static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr set, ref SpDeviceInterfaceData data, IntPtr detail, int size, out int required, IntPtr info);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiDestroyDeviceInfoList")]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
        private static extern bool ReadFile(SafeFileHandle file, byte[] buffer, int size, out int read, IntPtr overlapped);

        [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
        private static extern bool WriteFile(SafeFileHandle file, byte[] buffer, int size, out int written, IntPtr overlapped);

        [DllImport("kernel32.dll", EntryPoint = "CancelIoEx")]
        private static extern bool CancelIoEx(SafeFileHandle file, IntPtr overlapped);

        /// <summary>
        /// Shared between the reader threads, Read and Dispose; every access takes a lock on this
        /// list, which also guards each pad's State.
        /// </summary>
        private readonly List<HidPad> pads = new List<HidPad>();

        /// <summary>
        /// When switchPads is false, no HID device is opened and Read only returns data for scheme
        /// 1.
        /// </summary>
        public PadCaptureReader(bool switchPads) {
            if (switchPads) {
                OpenSwitchPads();
            }
        }

        // scheme 1 polls XInput; otherwise the first connected HID pad of the
        // matching kind (scheme 3 = Pro2) is reported.
        public Sample Read(int scheme) {
            // A fresh object is returned on every call, so a caller can keep one result as a
            // baseline while reading later samples.
            Sample sample = new Sample();
            if (scheme == 1) {
                // XInput exposes four user slots; the first slot whose call returns 0 (success)
                // wins, and empty slots are skipped.
                for (int index = 0; index < 4; index++) {
                    XInputState state;
                    try {
                        if (XInputGetState(index, out state) != 0) {
                            continue;
                        }
                    } catch (DllNotFoundException) {
                        // Without the XInput library, the remaining slots are not tried and the
                        // sample comes back with Connected false.
                        break;
                    }
                    sample.Connected = true;
                    sample.Buttons = state.Buttons;
                    sample.Axes[0] = Norm(state.LX);
                    sample.Axes[1] = Norm(state.LY);
                    sample.Axes[2] = Norm(state.RX);
                    sample.Axes[3] = Norm(state.RY);
                    // Trigger bytes run 0 to 255, so they become 0..1 while the sticks become
                    // -1..1.
                    sample.Axes[4] = state.LeftTrigger / 255f;
                    sample.Axes[5] = state.RightTrigger / 255f;
                    return sample;
                }
                return sample;
            }
            // Holding the lock means a reader thread cannot be partway through Decode while the
            // six axes and buttons are copied.
            lock (pads) {
                foreach (HidPad pad in pads) {
                    // Scheme 3 selects pads flagged Pro2, and any scheme other than 1 or 3 selects
                    // the others; if no match is connected, the empty sample is returned.
                    if (pad.Pro2 == (scheme == 3) && pad.State.Connected) {
                        sample.Connected = true;
                        sample.Buttons = pad.State.Buttons;
                        Array.Copy(pad.State.Axes, sample.Axes, 6);
                        return sample;
                    }
                }
            }
            return sample;
        }

        private static float Norm(short value) {
            // Dividing by 32767 maps short.MaxValue to exactly 1. The clamp stops -32768 from
            // giving a value slightly below -1.
            return Math.Max(-1f, value / 32767f);
        }

        // Finds the first button or axis that is active now but was not in
        // the baseline sample.
        public static bool Detect(Sample baseline, Sample now, out InputSource source) {
            // Returns false without touching baseline when now has no pad; a disconnected baseline
            // counts as all released and centred.
            source = default(InputSource);
            if (!now.Connected) {
                return false;
            }
            // Only bits set now but not in the baseline count, so buttons already held at capture
            // start are ignored. For example, a baseline of 0x1000 and now of 0x1010 leave 0x10,
            // and bit 4 is reported.
            int pressed = now.Buttons & ~(baseline.Connected ? baseline.Buttons : 0);
            // 19 bits cover the extra 0x10000, 0x20000 and 0x40000 bits that Decode sets for Pro2
            // reports; lower bits take priority when several are new.
            for (int bit = 0; bit < 19; bit++) {
                if ((pressed & 1 << bit) != 0) {
                    source = new InputSource(SourceKind.Button, bit);
                    return true;
                }
            }
            for (int axis = 0; axis < 6; axis++) {
                float before = baseline.Connected ? baseline.Axes[axis] : 0f;
                float value = now.Axes[axis];
                // Axes 4 and 5 are triggers (0..1) and only fire positive at a 0.5 crossing.
                // Sticks need a crossing of ±0.6, so an axis already past the threshold in the
                // baseline is not reported again.
                if (axis >= 4) {
                    if (value >= 0.5f && before < 0.5f) {
                        source = new InputSource(SourceKind.AxisPositive, axis);
                        return true;
                    }
                } else {
                    if (value >= 0.6f && before < 0.6f) {
                        source = new InputSource(SourceKind.AxisPositive, axis);
                        return true;
                    }
                    if (value <= -0.6f && before > -0.6f) {
                        source = new InputSource(SourceKind.AxisNegative, axis);
                        return true;
                    }
                }
            }
            return false;
        }

        private void OpenSwitchPads() {
            Guid hidGuid;
            HidD_GetHidGuid(out hidGuid);
            // DIGCF_PRESENT | DIGCF_DEVICEINTERFACE
            IntPtr set = SetupDiGetClassDevsW(ref hidGuid, IntPtr.Zero, IntPtr.Zero, 0x12);
            // INVALID_HANDLE_VALUE is -1; on failure no pad is opened and Read simply finds none.
            if (set == new IntPtr(-1)) {
                return;
            }
            try {
                SpDeviceInterfaceData data = new SpDeviceInterfaceData { Size = Marshal.SizeOf(typeof(SpDeviceInterfaceData)) };
                // Enumeration ends when the call returns false for an index past the last
                // interface.
                for (int index = 0; SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref hidGuid, index, ref data); index++) {
                    int required;
                    // This first call passes no buffer only to learn the needed size in required.
                    // A zero size means the interface is skipped.
                    SetupDiGetDeviceInterfaceDetailW(set, ref data, IntPtr.Zero, 0, out required, IntPtr.Zero);
                    if (required <= 0) {
                        continue;
                    }
                    IntPtr detail = Marshal.AllocHGlobal(required);
                    string path;
                    try {
                        // cbSize of the detail structure is its fixed header size, not the buffer
                        // size: 8 on 64-bit and 6 on 32-bit due to packing. The device path string
                        // starts at offset 4, right after that field.
                        Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                        if (!SetupDiGetDeviceInterfaceDetailW(set, ref data, detail, required, out required, IntPtr.Zero)) {
                            continue;
                        }
                        path = Marshal.PtrToStringUni(detail + 4);
                    } finally {
                        // The finally also runs on the continue above, so the buffer is freed on
                        // both paths.
                        Marshal.FreeHGlobal(detail);
                    }
                    // A cheap filter on the path text before opening anything. TryOpen then checks
                    // the exact vendor and product IDs from the device itself.
                    if (path != null && path.IndexOf("057e", StringComparison.OrdinalIgnoreCase) >= 0) {
                        TryOpen(path);
                    }
                }
            } finally {
                SetupDiDestroyDeviceInfoList(set);
            }
        }

        private void TryOpen(string path) {
            // GENERIC_READ | GENERIC_WRITE, shared read/write, OPEN_EXISTING
            SafeFileHandle handle = CreateFileW(path, 0xC0000000u, 3u, IntPtr.Zero, 3u, 0u, IntPtr.Zero);
            if (handle.IsInvalid) {
                return;
            }
            HiddAttributes attributes = new HiddAttributes { Size = Marshal.SizeOf(typeof(HiddAttributes)) };
            // Any device that is not one of the two accepted product IDs under that vendor has its
            // handle closed and is dropped.
            if (!HidD_GetAttributes(handle, ref attributes) || attributes.Vendor != 0x057E ||
                attributes.Product != 0x2009 && attributes.Product != 0x2069) {
                handle.Dispose();
                return;
            }
            // Report lengths default to 64 in case the capability query fails.
            HidPad pad = new HidPad { Handle = handle, Pro2 = attributes.Product == 0x2069, InputLength = 64, OutputLength = 64 };
            IntPtr preparsed;
            if (HidD_GetPreparsedData(handle, out preparsed)) {
                HidpCaps caps = new HidpCaps { Reserved = new ushort[17] };
                HidP_GetCaps(preparsed, ref caps);
                HidD_FreePreparsedData(preparsed);
                // Reads use at least 64 bytes, which the Pro2 branch of Decode requires. Writes
                // are padded to the device's output report length.
                pad.InputLength = Math.Max(64, (int)caps.InputLength);
                pad.OutputLength = Math.Max(2, (int)caps.OutputLength);
            }
            if (!pad.Pro2) {
                // A path containing this GUID is treated as a Bluetooth connection, which skips
                // the two USB-only writes.
                bool bluetooth = path.IndexOf("{00001124-0000-1000-8000-00805f9b34fb}", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!bluetooth) {
                    // USB handshake, then force the USB connection.
                    Write(pad, new byte[] { 0x80, 0x02 });
                    Write(pad, new byte[] { 0x80, 0x04 });
                }
                // Switch the pad to full input report mode.
                Write(pad, new byte[] { 0x01, 0x00, 0x00, 0x01, 0x40, 0x40, 0x00, 0x01, 0x40, 0x40, 0x03, 0x30 });
            }
            // The pad is added to the list before its thread starts, so Dispose can always reach a
            // running reader's handle.
            pad.Reader = new Thread(() => ReadLoop(pad)) { IsBackground = true };
            lock (pads) {
                pads.Add(pad);
            }
            pad.Reader.Start();
        }

        private static void Write(HidPad pad, byte[] data) {
            // Writes always send a full output report, padding with zeros or truncating data to
            // fit.
            byte[] buffer = new byte[pad.OutputLength];
            Array.Copy(data, buffer, Math.Min(data.Length, buffer.Length));
            int written;
            WriteFile(pad.Handle, buffer, buffer.Length, out written, IntPtr.Zero);
            // The pause spaces out consecutive initialisation reports sent by TryOpen.
            Thread.Sleep(20);
        }

        private void ReadLoop(HidPad pad) {
            byte[] buffer = new byte[pad.InputLength];
            while (!stopping) {
                int read;
                // ReadFile blocks until a report arrives. It fails once Dispose cancels the I/O or
                // closes the handle, which ends the thread.
                if (!ReadFile(pad.Handle, buffer, buffer.Length, out read, IntPtr.Zero)) {
                    return;
                }
                // The lock is taken only around Decode, not the blocking read, so Dispose and Read
                // can acquire it while this thread waits.
                lock (pads) {
                    Decode(buffer, read, pad.State);
                }
            }
        }

        private static int U12Low(byte[] data, int index) {
            // Unpacks a 12-bit value from the low byte plus the low nibble of the next byte. For
            // example, 0x34 then 0x12 gives 0x234.
            return data[index] | (data[index + 1] & 15) << 8;
        }

        private static int U12High(byte[] data, int index) {
            // Unpacks the 12-bit value sharing that middle byte: its high nibble plus the whole
            // next byte. For example, 0x12 then 0xAB gives 0xAB1.
            return data[index] >> 4 | data[index + 1] << 4;
        }

        private static float Stick(int raw) {
            // Centres a 12-bit reading on 2048 and scales by 1200. For example, 2648 gives 0.5,
            // and 3248 or more clamps to 1.
            return Math.Max(-1f, Math.Min(1f, (raw - 2048) / 1200f));
        }

        // Decodes full (0x30/0x21), simple HID (0x3F) and Pro2 (0x05) reports
        // into XInput-style button bits.
        private static void Decode(byte[] report, int size, Sample state) {
            int buttons = 0;
            // Each branch checks the report ID and a minimum size before indexing. Unknown or
            // short reports return early and leave the previous state unchanged.
            if (size >= 13 && (report[0] == 0x30 || report[0] == 0x21)) {
                byte right = report[3];
                byte shared = report[4];
                byte left = report[5];
                if ((right & 1) != 0) {
                    buttons |= 0x4000;
                }
                if ((right & 2) != 0) {
                    buttons |= 0x8000;
                }
                if ((right & 4) != 0) {
                    buttons |= 0x1000;
                }
                if ((right & 8) != 0) {
                    buttons |= 0x2000;
                }
                if ((right & 64) != 0) {
                    buttons |= 0x200;
                }
                if ((shared & 1) != 0) {
                    buttons |= 0x20;
                }
                if ((shared & 2) != 0) {
                    buttons |= 0x10;
                }
                if ((shared & 4) != 0) {
                    buttons |= 0x80;
                }
                if ((shared & 8) != 0) {
                    buttons |= 0x40;
                }
                if ((shared & 16) != 0) {
                    buttons |= 0x400;
                }
                if ((shared & 32) != 0) {
                    buttons |= 0x800;
                }
                if ((left & 1) != 0) {
                    buttons |= 0x2;
                }
                if ((left & 2) != 0) {
                    buttons |= 0x1;
                }
                if ((left & 4) != 0) {
                    buttons |= 0x8;
                }
                if ((left & 8) != 0) {
                    buttons |= 0x4;
                }
                if ((left & 64) != 0) {
                    buttons |= 0x100;
                }
                state.Axes[0] = Stick(U12Low(report, 6));
                state.Axes[1] = Stick(U12High(report, 7));
                state.Axes[2] = Stick(U12Low(report, 9));
                state.Axes[3] = Stick(U12High(report, 10));
                // In this format the triggers are digital, so axes 4 and 5 are only ever 0 or 1.
                state.Axes[4] = (left & 128) != 0 ? 1f : 0f;
                state.Axes[5] = (right & 128) != 0 ? 1f : 0f;
            } else if (size >= 12 && report[0] == 0x3F) {
                byte low = report[1];
                byte high = report[2];
                // Bits 0 to 5 of the first button byte map to these XInput bit positions, so bit 0
                // becomes 1<<12 (0x1000).
                int[] lowBits = { 12, 13, 14, 15, 8, 9 };
                for (int bit = 0; bit < 6; bit++) {
                    if ((low & 1 << bit) != 0) {
                        buttons |= 1 << lowBits[bit];
                    }
                }
                int[] highBits = { 5, 4, 6, 7, 10, 11 };
                for (int bit = 0; bit < 6; bit++) {
                    if ((high & 1 << bit) != 0) {
                        buttons |= 1 << highBits[bit];
                    }
                }
                // Hat values 0 to 7 are the eight directions, with diagonals combining two d-pad
                // bits; for example, 1 gives 9 (0x1 | 0x8). Values of 8 or more mean no direction
                // is held.
                int[] hat = { 1, 9, 8, 10, 2, 6, 4, 5 };
                if (report[3] < 8) {
                    buttons |= hat[report[3]];
                }
                for (int axis = 0; axis < 4; axis++) {
                    // Sticks here are 16-bit little-endian values centred on 32768 and scaled by
                    // 20000. Odd axes are negated, so a raw 0 on axis 1 gives +1.
                    float value = Math.Max(-1f, Math.Min(1f, ((report[4 + axis * 2] | report[5 + axis * 2] << 8) - 32768) / 20000f));
                    state.Axes[axis] = axis % 2 == 1 ? -value : value;
                }
                state.Axes[4] = (low & 64) != 0 ? 1f : 0f;
                state.Axes[5] = (low & 128) != 0 ? 1f : 0f;
            } else if (size >= 64 && report[0] == 0x05) {
                byte right = report[5];
                byte shared = report[6];
                byte left = report[7];
                byte extra = report[8];
                if ((right & 1) != 0) {
                    buttons |= 0x4000;
                }
                if ((right & 2) != 0) {
                    buttons |= 0x8000;
                }
                if ((right & 4) != 0) {
                    buttons |= 0x1000;
                }
                if ((right & 8) != 0) {
                    buttons |= 0x2000;
                }
                if ((right & 64) != 0) {
                    buttons |= 0x200;
                }
                if ((shared & 1) != 0) {
                    buttons |= 0x20;
                }
                if ((shared & 2) != 0) {
                    buttons |= 0x10;
                }
                if ((shared & 4) != 0) {
                    buttons |= 0x80;
                }
                if ((shared & 8) != 0) {
                    buttons |= 0x40;
                }
                if ((shared & 16) != 0) {
                    buttons |= 0x400;
                }
                if ((shared & 32) != 0) {
                    buttons |= 0x800;
                }
                // Bits 0x10000 to 0x40000 exist only in this report and lie outside the 16-bit
                // XInput range.
                if ((shared & 64) != 0) {
                    buttons |= 0x40000;
                }
                if ((left & 1) != 0) {
                    buttons |= 0x2;
                }
                if ((left & 2) != 0) {
                    buttons |= 0x1;
                }
                if ((left & 4) != 0) {
                    buttons |= 0x8;
                }
                if ((left & 8) != 0) {
                    buttons |= 0x4;
                }
                if ((left & 64) != 0) {
                    buttons |= 0x100;
                }
                if ((extra & 1) != 0) {
                    buttons |= 0x20000;
                }
                if ((extra & 2) != 0) {
                    buttons |= 0x10000;
                }
                state.Axes[0] = Stick(U12Low(report, 11));
                state.Axes[1] = Stick(U12High(report, 12));
                state.Axes[2] = Stick(U12Low(report, 14));
                state.Axes[3] = Stick(U12High(report, 15));
                state.Axes[4] = (left & 128) != 0 ? 1f : 0f;
                state.Axes[5] = (right & 128) != 0 ? 1f : 0f;
            } else {
                return;
            }
            // Buttons are rebuilt from scratch on each decoded report, so released buttons clear.
            state.Buttons = buttons;
            state.Connected = true;
        }

        public void Dispose() {
            // The flag is set first so that a reader woken by the cancellation exits instead of
            // reading again.
            stopping = true;
            lock (pads) {
                foreach (HidPad pad in pads) {
                    // CancelIoEx wakes a reader blocked in ReadFile on this handle.
                    CancelIoEx(pad.Handle, IntPtr.Zero);
                    pad.Handle.Dispose();
                }
                pads.Clear();
            }
        }

        /// <summary>
        /// Buttons uses XInput bit positions plus the higher bits described above. Axes 0 to 3 are
        /// sticks in -1..1, and 4 and 5 are triggers in 0..1.
        /// </summary>
        public sealed class Sample {
            public bool Connected;
            public int Buttons;
            public readonly float[] Axes = new float[6];
        }

        private sealed class HidPad {
            public SafeFileHandle Handle;
            public bool Pro2;
            public int InputLength;
            public int OutputLength;
            public Thread Reader;
            /// <summary>
            /// Written only by this pad's reader thread and read by Read, both under the lock on
            /// the pad list.
            /// </summary>
            public readonly Sample State = new Sample();
        }

        private struct HiddAttributes {
            /// <summary>
            /// The caller must set Size to the structure size before calling HidD_GetAttributes.
            /// </summary>
            public int Size;
            public ushort Vendor;
            public ushort Product;
            public ushort Version;
        }

        private struct HidpCaps {
            public ushort Usage;
            public ushort UsagePage;
            public ushort InputLength;
            public ushort OutputLength;
            public ushort FeatureLength;
            /// <summary>
            /// The native structure has 17 reserved ushorts inline. The array must be allocated
            /// with exactly that length before HidP_GetCaps so the fields after it line up.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public ushort[] Reserved;
            public ushort NumberLinkCollectionNodes;
            public ushort NumberInputButtonCaps;
            public ushort NumberInputValueCaps;
            public ushort NumberInputDataIndices;
            public ushort NumberOutputButtonCaps;
            public ushort NumberOutputValueCaps;
            public ushort NumberOutputDataIndices;
            public ushort NumberFeatureButtonCaps;
            public ushort NumberFeatureValueCaps;
            public ushort NumberFeatureDataIndices;
        }

        private struct SpDeviceInterfaceData {
            /// <summary>
            /// The caller must set Size before enumeration starts; the same instance is reused for
            /// every index.
            /// </summary>
            public int Size;
            public Guid Class;
            public int Flags;
            public IntPtr Reserved;
        }

        private struct XInputState {
            /// <summary>
            /// Packet changes whenever the state changes. The fields after it follow the native
            /// gamepad layout, which Read consumes directly.
            /// </summary>
            public uint Packet;
            public ushort Buttons;
            public byte LeftTrigger;
            public byte RightTrigger;
            public short LX;
            public short LY;
            public short RX;
            public short RY;
        }
    }
}
