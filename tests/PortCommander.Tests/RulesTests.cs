/*
 * Tests ParallelPort directly, along with the form's private conversion methods, without the
 * serial device. The port tests read and write LPT3's registers at 0x3BC to 0x3BE through inpout32
 * and zero them afterwards. The conversions are called through reflection with the form's private
 * base enum.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CustomPort;
using Xunit;

namespace Tests
{
    /// <summary>The rules under the jobs: ParallelPort and the four conversions.</summary>
    public class RulesTests
    {
        [Fact]
        public void SettersRejectZeroAndBelowMinusOneAndClampAbove32768()
        {
            var port = new ParallelPort();
            foreach (var set in new Action<int>[] { v => port.WriteDelay = v, v => port.WriteTimeout = v, v => port.ReadTimeout = v })
            {
                // 0 and anything below -1 throw, -1 is allowed, and values over 32768 are stored
                // as 32768.
                Assert.Throws<ArgumentOutOfRangeException>(() => set(0));
                Assert.Throws<ArgumentOutOfRangeException>(() => set(-2));
                set(40000);
            }
            Assert.Equal(new[] { 32768, 32768, 32768 }, new[] { port.WriteDelay, port.WriteTimeout, port.ReadTimeout });
            port.WriteDelay = port.WriteTimeout = port.ReadTimeout = -1;
            Assert.Equal(new[] { -1, -1, -1 }, new[] { port.WriteDelay, port.WriteTimeout, port.ReadTimeout });
        }

        [Fact]
        public void PortNamePicksLptAddressesAndLeavesOthers()
        {
            // Names are matched without regard to case; a name that is not LPT keeps the LPT1
            // address 0x378, and an unknown LPT number leaves the address already set.
            Assert.Equal(0x3BC, Ui.Get<int>(new ParallelPort("lpt3"), "address"));
            Assert.Equal(0x378, Ui.Get<int>(new ParallelPort("COM1"), "address"));
            var port = new ParallelPort { PortName = "LPT2" };
            port.PortName = "LPT9";
            Assert.Equal(0x278, Ui.Get<int>(port, "address"));
        }

        [Fact]
        public void WriteSpacesStepsByTheDelayAndTimesOut()
        {
            var port = new ParallelPort("LPT3") { WriteDelay = 20 };
            // A control value set beforehand must survive the write unchanged.
            Ui.Out32(0x3BE, 0x04);
            var clock = Stopwatch.StartNew();
            port.Write("AB");
            // With a 20 ms delay, two characters take at least 40 ms, so each character costs at
            // least one delay.
            Assert.True(clock.ElapsedMilliseconds >= 40);
            Assert.Equal('B', (char)Ui.Inp32(0x3BC));
            Assert.Equal(0x04, Ui.Inp32(0x3BE));

            // A 5 ms timeout, shorter than the 20 ms delay, makes the same write throw.
            port.WriteTimeout = 5;
            Assert.Throws<TimeoutException>(() => port.Write("AB"));
            Ui.Out32(0x3BC, 0);
            Ui.Out32(0x3BE, 0);
        }

        [Fact]
        public void ReadReturnsWhatCameBeforeNoStrobeFor100ms()
        {
            var port = new ParallelPort("LPT3");
            var clock = Stopwatch.StartNew();
            // With no strobe at all, Read gives up after 100 ms and returns an empty string; 1000
            // ms is the slack allowed above that.
            Assert.Equal("", port.Read());
            Assert.InRange(clock.ElapsedMilliseconds, 100, 1000);
        }

        [Fact]
        public void GetPinMapsRegisterBitsToConnectorPins()
        {
            var port = new ParallelPort("LPT3");
            // Register bits map straight to pins with none inverted: data 0xA5 has bits 0, 2, 5
            // and 7, giving pins 2, 4, 7 and 9; status 0xA8 has bits 3, 5 and 7, giving pins 15,
            // 12 and 11; control 0x05 has bits 0 and 2, giving pins 1 and 16.
            Ui.Out32(0x3BC, 0xA5);
            Ui.Out32(0x3BD, 0xA8);
            Ui.Out32(0x3BE, 0x05);
            var high = Enumerable.Range(0, 26).Where(port.GetPin).ToArray();
            Ui.Out32(0x3BC, 0);
            Ui.Out32(0x3BD, 0);
            Ui.Out32(0x3BE, 0);
            Assert.Equal(new[] { 1, 2, 4, 7, 9, 11, 12, 15, 16 }, high);
        }

        static string Conv(Form form, string method, string text, string convbase)
        {
            // MessageBase is a private enum nested in the form, so the base name is parsed into it
            // before the conversion is called.
            var messageBase = form.GetType().GetNestedType("MessageBase", BindingFlags.NonPublic);
            return (string)Ui.Call(form, method, text, Enum.Parse(messageBase, convbase));
        }

        [Theory]
        [InlineData("Com", "ctbWrite")]
        [InlineData("Lpt", "ltbWrite")]
        public void ConversionsParseAndPrintEachBase(string side, string writeBox)
        {
            using (var form = new PortCommander.PortCommander())
            {
                string write = side + "WriteConv", read = side + "ReadConv";
                // Binary ignores spaces and line breaks, takes the digits in groups of eight and
                // drops the leftover 011.
                Assert.Equal("AB", Conv(form, write, "01000001\r\n0100 0010 011", "Bin"));
                // Hex accepts lower case, so 4a is J, and the single leftover 6 is dropped.
                Assert.Equal("AJ", Conv(form, write, "41 4a6", "Hex"));
                // Decimal takes three digits per byte and keeps the low eight bits: 300 becomes
                // 300 - 256 = 44, a comma, and the leftover 12 is dropped.
                Assert.Equal("AB,", Conv(form, write, "065066 300 12", "Dec"));
                Assert.Equal("a 1", Conv(form, write, "a 1", "Str"));

                // A bad digit makes the conversion return an error text and also overwrites that
                // side's write box with a message.
                foreach (var bad in new[] { "012:Bin:Not binary!", "4G:Hex:Not heximal!", "6a5:Dec:Not decimal!" })
                {
                    var part = bad.Split(':');
                    Assert.Equal("Error: Wrong input", Conv(form, write, part[0], part[1]));
                    Assert.Equal(part[2], Ui.Get<TextBox>(form, writeBox).Text);
                }

                // Read conversions print each character followed by a space, as eight binary
                // digits, two upper-case hex digits or three decimal digits, while Str passes the
                // text through unchanged.
                Assert.Equal("01000001 11111111 ", Conv(form, read, "A\u00ff", "Bin"));
                Assert.Equal("41 FF ", Conv(form, read, "A\u00ff", "Hex"));
                Assert.Equal("007 042 200 ", Conv(form, read, "\u0007*\u00c8", "Dec"));
                Assert.Equal("a 1", Conv(form, read, "a 1", "Str"));
            }
        }
    }
}
