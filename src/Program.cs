using System;
using System.Threading;

namespace Nebula.Launcher {
    // Runs one mapping capture and prints the first new input the pad gives.
    internal sealed class Program {
        internal static int Main(string[] args) {
            int scheme;
            if (args.Length < 1 || !int.TryParse(args[0], out scheme)) {
                Console.WriteLine("usage: Nebula.Launcher SCHEME (1 XInput, 2 Pro Controller, 3 Pro2)");
                return 2;
            }
            using (PadCaptureReader reader = new PadCaptureReader(scheme != 1)) {
                PadCaptureReader.Sample baseline = reader.Read(scheme);
                InputSource source;
                // Polls until a new input shows; Ctrl+C ends a capture that gets none.
                while (!PadCaptureReader.Detect(baseline, reader.Read(scheme), out source)) {
                    Thread.Sleep(10);
                }
                Console.WriteLine(source.Kind + " " + source.Index);
            }
            return 0;
        }
    }
}
