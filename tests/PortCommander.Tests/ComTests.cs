/*
 * Drives the program's COM side through its private controls, fields and handlers, reached by
 * reflection in Ui, while the test plays the far end of a socat pty pair shared by the whole "COM"
 * collection. Each test gets a freshly shown form from OnSerialDevice, which empties the far end's
 * input first and afterwards stops the form's timers and closes its port, so no test sees
 * another's bytes. Most checks read back the form's SerialPort field, the status lines it has
 * logged, or bytes arriving at the far end. The lamp checks instead sample screen pixels of the
 * status panel.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    /// <summary>The program's COM side on the serial device, the far end played through COM1-far.</summary>
    [Collection("COM")]
    public class ComTests : OnSerialDevice
    {
        /// <summary>
        /// xUnit hands in the collection's single SerialDevice and builds a new instance for each
        /// test, so each test gets its own shown form.
        /// </summary>
        public ComTests(SerialDevice device) : base(device, new PortCommander.PortCommander()) { }

        /// <summary>
        /// Only the first ciLastLine entries of the status array are logged lines and the rest is
        /// spare capacity, so comparisons see just what has been added.
        /// </summary>
        static string[] Log(object form) => Ui.Log(form, "castrStatusLines", "ciLastLine");

        static void AwaitBytes(SerialPort port, int count)
        {
            // Polls every 20 ms for at most 100 rounds, about two seconds, and returns quietly if
            // the bytes never come, which leaves the following assertions to fail.
            for (int n = 0; n < 100 && port.BytesToRead < count; n++)
                Thread.Sleep(20);
        }

        [Fact]
        public void PortSettingsReachThePort()
        {
            // Holding one reference means every assertion below also checks that the form changes
            // this SerialPort in place rather than replacing it.
            var port = Port;
            Ui.Radio(form, "cgbPort", "COM3").Checked = true;
            Assert.Equal("COM3", port.PortName);
            var baud = Ui.Get<ComboBox>(form, "ccmbBaud");
            // Index 10 of the baud list must be 115200, and a typed value that is not in the list,
            // as on the next lines, is taken as the rate too.
            baud.SelectedIndex = 10;
            Assert.Equal(115200, port.BaudRate);
            baud.Text = "1234";
            Assert.Equal(1234, port.BaudRate);
            foreach (var bits in new[] { 5, 6, 7, 8 })
            {
                Ui.Radio(form, "cgbDataBits", bits.ToString()).Checked = true;
                Assert.Equal(bits, port.DataBits);
            }
            // Each entry pairs the radio label with the StopBits name it must produce, so "1.5"
            // has to become OnePointFive.
            foreach (var stop in new[] { "1.5:OnePointFive", "2:Two", "1:One" })
            {
                Ui.Radio(form, "cgbStopBits", stop.Split(':')[0]).Checked = true;
                Assert.Equal(stop.Split(':')[1], port.StopBits.ToString());
            }
            // The radio labels must read exactly as the Parity enum names, so each name serves as
            // both the label to check and the expected value.
            foreach (var parity in Enum.GetNames(typeof(Parity)).Reverse())
            {
                Ui.Radio(form, "cgbParity", parity).Checked = true;
                Assert.Equal(parity, port.Parity.ToString());
            }
        }

        [Fact]
        public void OpenAndCloseFlipTheControlsAndShowTheLamps()
        {
            // Non-default stop bits and parity show up in the mode line below, 9600-8-M-1.5: 9600
            // baud and 8 data bits are what the form starts with, and M stands for Mark.
            Ui.Radio(form, "cgbStopBits", "1.5").Checked = true;
            Ui.Radio(form, "cgbParity", "Mark").Checked = true;
            Ui.Click(form, "cbtnOCPort");
            Assert.Equal(new[] { "[Opening_port]", "[Opening_port_successful]" }, Log(form));
            Assert.True(Port.IsOpen && Ui.Get<Panel>(form, "cpnlStatus").Visible);
            Assert.Equal("Port Mode: 9600-8-M-1.5", Ui.Get<string>(form, "ComPortOpenMode"));
            // While the port is open the settings group is locked and Write is enabled; the second
            // click reverses both and cuts the mode text back to its prefix.
            Assert.False(Ui.Get<GroupBox>(form, "cgbPort").Enabled);
            Assert.True(Ui.Get<Button>(form, "cbtnWrite").Enabled);

            Ui.Click(form, "cbtnOCPort");
            Assert.Equal("[Closing_port_successful]", Log(form).Last());
            Assert.False(Port.IsOpen || Ui.Get<Panel>(form, "cpnlStatus").Visible);
            Assert.Equal("Port Mode: ", Ui.Get<string>(form, "ComPortOpenMode"));
            Assert.True(Ui.Get<GroupBox>(form, "cgbPort").Enabled);
            Assert.False(Ui.Get<Button>(form, "cbtnWrite").Enabled);
        }

        [Fact]
        public void OpenWithNoDeviceLogsFailureAndLeavesTheControls()
        {
            // Only COM1 and COM1-far exist as socat links, so COM2 cannot open; the failure adds a
            // hint about the settings and must leave the controls in their closed state.
            Ui.Radio(form, "cgbPort", "COM2").Checked = true;
            Ui.Click(form, "cbtnOCPort");
            Assert.Equal(new[] { "[Opening_port]", "[Opening_port_failed]", "[Incorrect_settings]" }, Log(form));
            Assert.True(Ui.Get<GroupBox>(form, "cgbPort").Enabled);
            Assert.False(Ui.Get<Button>(form, "cbtnWrite").Enabled);
        }

        [Fact]
        public void WriteConvertsAndSendsToTheFarEnd()
        {
            Ui.Get<TextBox>(form, "ctbWriteBuf").Text = "";
            Ui.Click(form, "cbtnOCPort");
            var write = Ui.Get<TextBox>(form, "ctbWrite");
            write.Text = "AB";
            Ui.Click(form, "cbtnWrite");
            // device.Read blocks until both characters arrive, with each underlying read limited
            // by the far port's 3000 ms timeout.
            Assert.Equal("AB", device.Read(2));
            // Skip(2) drops the two opening lines; before a write the form logs its check of CD,
            // DSR and CTS, then the write steps and the byte count.
            Assert.Equal(new[] { "[CD_is_true]", "[DSR_is_true]", "[CTS_is_true]", "[Writing_to_output_buffer]", "[Writing_finished]", "[Sent_2_bytes]" },
                         Log(form).Skip(2));

            Ui.Radio(form, "cgbWrite", "Hex").Checked = true;
            write.Text = "43 C8";
            Ui.Click(form, "cbtnWrite");
            // The far port decodes with code page 28591, Latin-1, where each byte becomes the
            // character of the same code, so 0xC8 reads back as È.
            Assert.Equal("C\u00c8", device.Read(2));

            Ui.Radio(form, "cgbWrite", "Bin").Checked = true;
            write.Text = "12";
            Ui.Click(form, "cbtnWrite");
            // Binary input with a digit other than 0 or 1 is refused: the box is overwritten with
            // the message and nothing is sent.
            Assert.Equal("Not binary!", write.Text);
            Assert.Equal("[Wrong_input]", Log(form).Last());
            // The pause gives any stray byte time to reach the far end before the check that none
            // came.
            Thread.Sleep(200);
            Assert.Equal(0, device.Far.BytesToRead);
        }

        [Fact]
        public void WriteIsRefusedWhileTheHandshakeLinesAreDown()
        {
            Ui.Click(form, "cbtnOCPort");
            // With DTR dropped on the program's port, the form sees CD and DSR false while CTS
            // stays true, and the write is refused even though CTS is up.
            Port.DtrEnable = false;
            Ui.Get<TextBox>(form, "ctbWrite").Text = "AB";
            Ui.Click(form, "cbtnWrite");
            Assert.Equal(new[] { "[Error: CD_is_false]", "[Error: DSR_is_false]", "[CTS_is_true]" }, Log(form).Skip(2));
            Thread.Sleep(200);
            Assert.Equal(0, device.Far.BytesToRead);
        }

        [Fact]
        public void ReceiveAppendsWaitingBytesInTheReadBase()
        {
            Ui.Click(form, "cbtnOCPort");
            var port = Port;
            Ui.Radio(form, "cgbRead", "Hex").Checked = true;
            // The far end sends 0x48 and 0xFF, and once they are waiting the handler is called by
            // hand instead of through the port's own event.
            device.Far.Write("H\u00ff");
            AwaitBytes(port, 2);
            // The port raises the event on a worker thread; the form's controls are its own thread's.
            Control.CheckForIllegalCrossThreadCalls = true;
            Exception error = null;
            // An exception on the worker is stored and asserted null, because left unhandled it
            // would end the test process; with the check on, any direct touch of a control from
            // this thread throws.
            var worker = new Thread(() => { try { Ui.Call(form, "SerialOnDataRecieved", port, EventArgs.Empty); } catch (Exception e) { error = e; } });
            worker.Start();
            worker.Join();
            // DoEvents runs any updates the handler posted to the form's thread, so the read box
            // is filled before it is checked.
            Application.DoEvents();
            Control.CheckForIllegalCrossThreadCalls = false;
            Assert.Null(error);
            // Each byte is shown in the chosen base followed by a space, 0x48 as 48 and 0xFF as
            // FF, and the last logged line is the count of bytes read.
            Assert.Equal("48 FF ", Ui.Get<TextBox>(form, "ctbRead").Text);
            Assert.Equal(new[] { "[Reading_the_input_buffer]", "[Reading_finished]", "2" }, Log(form).Skip(2));
        }

        [Fact]
        public void BaseChangesConvertTheBoxesAndClearEmptiesTheReadBox()
        {
            Ui.Click(form, "cbtnOCPort");
            var read = Ui.Get<TextBox>(form, "ctbRead");
            var write = Ui.Get<TextBox>(form, "ctbWrite");
            read.Text = "Hi";
            // A read-base change converts the text already in the box: "Hi" becomes its codes 72
            // and 105 as three-digit decimals, then the same bytes as eight binary digits each.
            Ui.Radio(form, "cgbRead", "Dec").Checked = true;
            Assert.Equal("072 105 ", read.Text);
            Ui.Radio(form, "cgbRead", "Bin").Checked = true;
            Assert.Equal("01001000 01101001 ", read.Text);

            write.Text = "AB";
            // Without ccbConvertWriteBase checked, a base change leaves the write box as typed;
            // once it is checked, the Str text AB becomes hex 41 42.
            Ui.Radio(form, "cgbWrite", "Hex").Checked = true;
            Assert.Equal("AB", write.Text);
            Ui.Radio(form, "cgbWrite", "Str").Checked = true;
            Ui.Get<CheckBox>(form, "ccbConvertWriteBase").Checked = true;
            Ui.Radio(form, "cgbWrite", "Hex").Checked = true;
            Assert.Equal("41 42 ", write.Text);

            Ui.Click(form, "cbtnClear");
            Assert.Equal("", read.Text);
        }

        [Fact]
        public void AdvancedSettingsReachThePortAndDefaultRestores()
        {
            var port = Port;
            // The boxes are, in order, write buffer, write timeout, read buffer and read timeout,
            // and their starting texts are kept for comparison after Default.
            var boxes = new[] { "ctbWriteBuf", "ctbWriteTO", "ctbReadBuf", "ctbReadTO" }.Select(name => Ui.Get<TextBox>(form, name)).ToArray();
            var defaults = boxes.Select(box => box.Text).ToArray();
            boxes[0].Text = "4096";
            boxes[1].Text = "500";
            boxes[2].Text = "8192";
            Assert.Equal(new[] { 4096, 500, 8192 }, new[] { port.WriteBufferSize, port.WriteTimeout, port.ReadBufferSize });
            // A read timeout of -5 is neither positive nor -1, so it is logged, the box is reset
            // to -1, and -1 reaches the port.
            boxes[3].Text = "-5";
            Assert.Equal("[Timeout_must_be_>0_or_-1]", Log(form).Last());
            Assert.Equal("-1", boxes[3].Text);
            Assert.Equal(-1, port.ReadTimeout);

            // Default restores every box's starting text and puts a write timeout of -1 and a read
            // timeout of 100 back on the port.
            Ui.Click(form, "cbtnDefault");
            Assert.Equal(defaults, boxes.Select(box => box.Text));
            Assert.Equal(new[] { -1, 100 }, new[] { port.WriteTimeout, port.ReadTimeout });
        }

        /// <summary>
        /// Lamp colours are held as ARGB ints so they compare directly with screen pixels: lime for
        /// a raised line, red for a lowered one.
        /// </summary>
        static readonly int On = Color.Lime.ToArgb(), Off = Color.Red.ToArgb();

        /// <summary>The colour on screen of the lamp drawn at (x, 7 * cy / 2 + y), RTS at (76, 23), RD at (64, 8), TD at (89, 8).</summary>
        int Lamp(int x, int y)
        {
            var panel = Ui.Get<Panel>(form, "cpnlStatus");
            // DoEvents lets the panel repaint after the last change first, since the lamp is read
            // from the screen and not from form state.
            Application.DoEvents();
            using (var shot = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(shot))
            {
                // Samples one pixel 6 pixels right of and below the lamp's drawn position; with a
                // 13 pixel font, for example, RTS is read at (82, 45 + 23 + 6 = 74) in panel
                // coordinates.
                g.CopyFromScreen(panel.PointToScreen(new Point(x + 6, 7 * form.Font.Height / 2 + y + 6)), Point.Empty, shot.Size);
                return shot.GetPixel(0, 0).ToArgb();
            }
        }

        [Fact]
        public void LampsFollowTheLinesAndBytesToWriteFollowsTheWriteBox()
        {
            Ui.Click(form, "cbtnOCPort");
            var port = Port;
            // Running the timer handler once by hand refreshes the state byte and the lamps
            // without waiting for the timer.
            Ui.Call(form, "ComTimerOnTick", null, EventArgs.Empty);
            Assert.Equal(0x4F, Ui.Get<byte>(form, "ComPortState"));
            Assert.Equal(new[] { On, Off, Off }, new[] { Lamp(76, 23), Lamp(64, 8), Lamp(89, 8) });

            // A byte waiting from the far end and a dropped RTS must turn the RTS lamp off and the
            // RD lamp on, and the state byte changes with them.
            device.Far.Write("x");
            AwaitBytes(port, 1);
            port.RtsEnable = false;
            Ui.Get<TextBox>(form, "ctbWrite").Text = "ABC";
            Ui.Call(form, "ComTimerOnTick", null, EventArgs.Empty);
            Assert.Equal(0x5C, Ui.Get<byte>(form, "ComPortState"));
            Assert.Equal(new[] { Off, On, Off }, new[] { Lamp(76, 23), Lamp(64, 8), Lamp(89, 8) });
            // The bytes-to-write box counts the characters in the write box, here three.
            Assert.Equal("3", Ui.Get<TextBox>(form, "ctbBytesToWrite").Text);
        }

        [Fact]
        public void ExitLogsAndCloses()
        {
            // Exit logs a line before closing, and closing disposes the form.
            Ui.Click(form, "cbtnExit");
            Assert.Equal("[Exiting]", Log(form).Last());
            Assert.True(form.IsDisposed);
        }
    }
}
