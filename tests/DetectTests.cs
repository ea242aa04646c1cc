/*
 * Checks how Detect picks the first new input between a baseline sample and a later one, using
 * samples built by hand. Each case compares text from Found, so an expectation reads like the
 * capture's printed line.
 */
using System;
using Xunit;

namespace Nebula.Launcher {
    public sealed class DetectTests {
        /// <summary>
        /// Copies the given axes into the leading slots; slots not given keep the value a new
        /// Sample starts with.
        /// </summary>
        private static PadCaptureReader.Sample Pad(bool connected, int buttons, params float[] axes) {
            PadCaptureReader.Sample sample = new PadCaptureReader.Sample { Connected = connected, Buttons = buttons };
            Array.Copy(axes, sample.Axes, axes.Length);
            return sample;
        }

        // What Detect reports, as the start prints it.
        internal static string Found(PadCaptureReader.Sample baseline, PadCaptureReader.Sample now) {
            InputSource source;
            // PadCaptureReaderTests also calls this to check samples it reads from pad files.
            return PadCaptureReader.Detect(baseline, now, out source) ? source.Kind + " " + source.Index : "nothing";
        }

        [Fact]
        public void NewPressIsFoundWhileAHeldPressIsMaskedOut() {
            // Bit 12 (0x1000) is held in both samples, so only bit 13 of 0x3000 is new.
            Assert.Equal("Button 13", Found(Pad(true, 0x1000), Pad(true, 0x3000)));
            Assert.Equal("nothing", Found(Pad(true, 0x1000), Pad(true, 0x1000)));
        }

        [Fact]
        public void DisconnectedNowReportsNothing() {
            Assert.Equal("nothing", Found(Pad(true, 0), Pad(false, 0x1000, 1f)));
        }

        [Fact]
        public void DisconnectedBaselineCountsAsNothingHeld() {
            Assert.Equal("Button 12", Found(Pad(false, 0x1000), Pad(true, 0x1000)));
            Assert.Equal("AxisPositive 0", Found(Pad(false, 0, 1f), Pad(true, 0, 1f)));
        }

        [Fact]
        public void ExtraBitsUpToBit18Count() {
            // 0x40000 is bit 18.
            Assert.Equal("Button 18", Found(Pad(true, 0), Pad(true, 0x40000)));
        }

        [Fact]
        public void TriggersFireAtHalfAndOnlyUpwards() {
            Assert.Equal("AxisPositive 4", Found(Pad(true, 0), Pad(true, 0, 0f, 0f, 0f, 0f, 0.5f)));
            Assert.Equal("AxisPositive 5", Found(Pad(true, 0), Pad(true, 0, 0f, 0f, 0f, 0f, 0f, 0.5f)));
            // 0.49 stays below the half mark, and the -1 on axis 5 points away from it.
            Assert.Equal("nothing", Found(Pad(true, 0), Pad(true, 0, 0f, 0f, 0f, 0f, 0.49f, -1f)));
        }

        [Fact]
        public void SticksFireAtSixTenthsOnlyWhenTheyCrossIt() {
            Assert.Equal("AxisPositive 0", Found(Pad(true, 0), Pad(true, 0, 0.6f)));
            Assert.Equal("AxisNegative 1", Found(Pad(true, 0), Pad(true, 0, 0f, -0.6f)));
            Assert.Equal("nothing", Found(Pad(true, 0), Pad(true, 0, 0.59f, -0.59f, 0.59f, -0.59f)));
            // Both sticks were already past 0.6 in the baseline, so moving on to full is no
            // crossing.
            Assert.Equal("nothing", Found(Pad(true, 0, 0.7f, -0.7f), Pad(true, 0, 1f, -1f)));
        }

        [Fact]
        public void NewButtonIsReportedBeforeAnAxis() {
            // Bit 0 and axes 0 and 4 all pass their marks in the same sample.
            Assert.Equal("Button 0", Found(Pad(true, 0), Pad(true, 0x1, 1f, 0f, 0f, 0f, 1f)));
        }
    }
}
