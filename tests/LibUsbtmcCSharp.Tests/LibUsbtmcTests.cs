/*
 * xUnit tests for the LibUsbtmc wrapper: each test writes a payload and checks how Read, Query,
 * ReadFloats and the block readers parse what comes back. Other tests cover discovery, opening an
 * unlisted address, the read timeout and use after Dispose. Each test opens its own instrument, so
 * no queued data carries over between tests.
 */
using System;
using System.Diagnostics;
using System.Text;
using Xunit;

namespace Calrerel.LibUSBTMC
{
    // Runs against the stand-in in stubs/: the instruments named in test.runsettings echo what is written to them.
    public class LibUsbtmcTests
    {
        /// <summary>
        /// Both addresses must appear in this order, because FindDevicesListsEveryInstrument
        /// compares the whole array.
        /// </summary>
        private const string Scope = "USB0::0x1AB1::0x04CE::DS1ZA170000001::INSTR";
        private const string Meter = "USB0::0x0957::0x1796::MY57000001::INSTR";

        // Big-endian 2.0f and 10.0f
        private const string TwoFloats = "\u0040\0\0\0\u0041\u0020\0\0";

        [Fact]
        public void CheckDllFindsTheLibraryAndVersionReportsIt()
        {
            Assert.Equal(LibUsbtmc.ErrorCode.SUCCES, LibUsbtmc.CheckDll());
            Assert.Equal("0.1-stub", LibUsbtmc.Version());
        }

        [Fact]
        public void FindDevicesListsEveryInstrument()
        {
            Assert.Equal(new[] { Scope, Meter }, LibUsbtmc.FindDevices());
        }

        [Fact]
        public void OpensAListedInstrumentOnly()
        {
            using (var meter = new LibUsbtmc(Meter))
            {
                // The written command gains a newline, so the single field that comes back ends
                // with it.
                Assert.Equal(new[] { "1\n" }, meter.Query("1"));
            }
            // The constructor throws for an address that is not listed, and the message carries
            // the library's error name.
            var error = Assert.Throws<InvalidOperationException>(() => new LibUsbtmc("USB0::0x0000::0x0000::NONE::INSTR"));
            Assert.Contains("LIBUSB_DEVICE_NOT_PRESENT", error.Message);
        }

        [Fact]
        public void WriteEndsWithOneNewlineAndReadReturnsBytesOrFields()
        {
            using (var scope = new LibUsbtmc(Scope))
            {
                // Write adds a newline only when one is missing, so the reply is ":RUN\n:STOP\n",
                // which is 11 bytes and within the 64 requested.
                scope.Write(":RUN");
                scope.Write(":STOP\n");
                Assert.Equal(Encoding.ASCII.GetBytes(":RUN\n:STOP\n"), scope.Read(64));
                scope.Write("1.5,2,OK");
                // Read with no count splits on commas and leaves the newline on the last field.
                Assert.Equal(new[] { "1.5", "2", "OK\n" }, scope.Read());
            }
        }

        [Fact]
        public void QueryWritesTheCommandAndSplitsTheReply()
        {
            using (var scope = new LibUsbtmc(Scope))
            {
                Assert.Equal(new[] { "RIGOL", "DS1054Z\n" }, scope.Query("RIGOL,DS1054Z"));
            }
        }

        [Fact]
        public void ReadFloatsConvertsBigEndianValues()
        {
            using (var scope = new LibUsbtmc(Scope))
            {
                // ReadFloats takes a count of values, not of bytes.
                scope.Write(TwoFloats);
                Assert.Equal(new[] { 2.0f, 10.0f }, scope.ReadFloats(2));
            }
        }

        [Fact]
        public void ReadArbitratyBlockReturnsTheDataWithoutItsHeaderAndNewline()
        {
            using (var scope = new LibUsbtmc(Scope))
            {
                // In "#212", the first digit gives the width of the length field, so the length is
                // 12, the size of "WAVEFORM,123". The result drops this header and the trailing
                // newline.
                scope.Write("#212" + "WAVEFORM,123");
                Assert.Equal(Encoding.ASCII.GetBytes("WAVEFORM,123"), scope.ReadArbitratyBlock());
                // Without a leading '#', the reply is not a block, so the reader throws.
                scope.Write("12" + TwoFloats);
                Assert.Throws<InvalidOperationException>(() => scope.ReadArbitratyBlock());
            }
        }

        [Fact]
        public void ReadArbitratyBlockFloatConvertsTheBlock()
        {
            using (var scope = new LibUsbtmc(Scope))
            {
                // "#18" declares a length of 8 bytes, the size of TwoFloats.
                scope.Write("#18" + TwoFloats);
                Assert.Equal(new[] { 2.0f, 10.0f }, scope.ReadArbitratyBlockFloat());
            }
        }

        [Fact]
        public void SetTimeoutBoundsAReadWithNothingQueued()
        {
            using (var meter = new LibUsbtmc(Meter))
            {
                meter.SetTimeout(200);
                var watch = Stopwatch.StartNew();
                var error = Assert.Throws<InvalidOperationException>(() => meter.Read(16));
                Assert.Contains("LIBUSB_PROTOCOL_ERROR", error.Message);
                // The lower bound allows 10 ms of timer slack below the 200 ms timeout, and the
                // upper bound is generous.
                Assert.InRange(watch.ElapsedMilliseconds, 190, 3000);
            }
        }

        [Fact]
        public void DisposeClosesTheInstrument()
        {
            var meter = new LibUsbtmc(Meter);
            meter.Dispose();
            // Once the instrument is closed, Write fails with an invalid-parameter error.
            var error = Assert.Throws<InvalidOperationException>(() => meter.Write("*RST"));
            Assert.Contains("ERROR_INVALID_PARAM", error.Message);
        }
    }
}
