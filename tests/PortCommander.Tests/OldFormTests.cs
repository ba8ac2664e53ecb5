/*
 * Runs the older form, loaded from a separate assembly through the extern alias old, against the
 * same socat device as ComTests and in the same "COM" collection, so the two are never on COM1 at
 * once. That form reports problems with message boxes instead of a status log, and Ui.Answering
 * closes these and collects their texts. Its read is started with a button rather than by an
 * event.
 */
extern alias old;

using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>The older form, a program of its own, on the serial device.</summary>
    [Collection("COM")]
    public class OldFormTests : OnSerialDevice
    {
        public OldFormTests(SerialDevice device) : base(device, new old::PortCommander()) { }

        [Fact]
        public void SettingsReachThePortAndTheBaudBoxShowsThem()
        {
            Ui.Radio(form, "cgbPort", "COM4").Checked = true;
            Ui.Radio(form, "cgbDataBits", "7").Checked = true;
            Ui.Radio(form, "cgbStopBits", "2").Checked = true;
            Assert.Equal(new object[] { "COM4", 7, StopBits.Two }, new object[] { Port.PortName, Port.DataBits, Port.StopBits });

            var baud = Ui.Get<TextBox>(form, "ctbBaud");
            // Changing the baud text opens a message box that lists every setting with the new
            // rate last, and Answering returns each box's text.
            var boxes = Ui.Answering(DialogResult.OK, () => baud.Text = "19200");
            Assert.Equal(new[] { "Port name:COM4\nData Bits:7\nStop Bits:Two\nBaud Rate:19200" }, boxes);
            // An empty text and 0 each raise a box, two in all, and neither of them replaces the
            // 19200 already on the port.
            Assert.Equal(2, Ui.Answering(DialogResult.OK, () => { baud.Text = ""; baud.Text = "0"; }).Count);
            Assert.Equal(19200, Port.BaudRate);
        }

        [Fact]
        public void OpenAndCloseFlipTheControls()
        {
            Ui.Click(form, "cbtnSwitch");
            Assert.True(Port.IsOpen);
            // Opening locks both the port group and the baud box and enables both Write and Read;
            // closing unlocks the group and disables Write.
            Assert.False(Ui.Get<GroupBox>(form, "cgbPort").Enabled || Ui.Get<TextBox>(form, "ctbBaud").Enabled);
            Assert.True(Ui.Get<Button>(form, "cbtnWrite").Enabled && Ui.Get<Button>(form, "cbtnRead").Enabled);

            Ui.Click(form, "cbtnSwitch");
            Assert.False(Port.IsOpen);
            Assert.True(Ui.Get<GroupBox>(form, "cgbPort").Enabled);
            Assert.False(Ui.Get<Button>(form, "cbtnWrite").Enabled);
        }

        [Fact]
        public void OpenFailureShowsItsMessageAndLeavesTheControls()
        {
            Ui.Radio(form, "cgbPort", "COM2").Checked = true;
            // COM2 has no device, so the open fails with exactly one message box.
            Assert.Single(Ui.Answering(DialogResult.OK, () => Ui.Click(form, "cbtnSwitch")));
            Assert.True(Ui.Get<GroupBox>(form, "cgbPort").Enabled);
            Assert.False(Ui.Get<Button>(form, "cbtnWrite").Enabled);
        }

        [Fact]
        public void WriteConvertsAndSendsOrRefusesBadInput()
        {
            Ui.Click(form, "cbtnSwitch");
            var write = Ui.Get<TextBox>(form, "ctbWrite");
            Ui.Radio(form, "cgbWrite", "Hex").Checked = true;
            write.Text = "41 C8";
            Ui.Click(form, "cbtnWrite");
            // Hex pairs become bytes, and the far port's Latin-1 decoding reads 0xC8 as È.
            Assert.Equal("A\u00c8", device.Read(2));

            write.Text = "4G";
            Ui.Click(form, "cbtnWrite");
            // G is not a hex digit, so the box shows the message and nothing reaches the far end
            // within the 200 ms wait.
            Assert.Equal("Not heximal!", write.Text);
            Thread.Sleep(200);
            Assert.Equal(0, device.Far.BytesToRead);
        }

        [Fact]
        public void ReadShowsWhatTheFarEndSentInTheReadBase()
        {
            Ui.Click(form, "cbtnSwitch");
            Ui.Radio(form, "cgbRead", "Hex").Checked = true;
            // Mono's SerialPort.Read(char[], ...) waits for the whole count, here 1024, where .NET returns what has come.
            device.Far.Write(new string('A', 1023) + "\u00c8");
            // The far end sends 1024 bytes in total, which meets the read's count, so the read
            // returns on both runtimes.
            Ui.Click(form, "cbtnRead");
            // This form prints hex with no separating spaces.
            var shown = string.Concat(Enumerable.Repeat("41", 1023)) + "C8";
            Assert.Equal(shown, Ui.Get<TextBox>(form, "ctbRead").Text);

            // With nothing left to read, a second Read raises one message box and keeps the
            // previous text.
            Assert.Single(Ui.Answering(DialogResult.OK, () => Ui.Click(form, "cbtnRead")));
            Assert.Equal(shown, Ui.Get<TextBox>(form, "ctbRead").Text);
        }

        [Fact]
        public void ExitCloses()
        {
            Ui.Click(form, "cbtnExit");
            Assert.True(form.IsDisposed);
        }
    }
}
