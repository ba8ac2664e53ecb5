/*
 * Checks the program's own form without the serial device: panel switching, the LPT side and the
 * status logs of both sides. Each test gets its own shown form, since xUnit builds a new instance
 * per test, and Dispose stops the form's timers before disposing it. LPT checks go through
 * inpout32's Inp32 and Out32 on the standard parallel port registers: data at the base address,
 * status at base+1 and control at base+2. Several tests zero the registers they set. Saved logs go
 * to the user's Documents folder and are deleted by the tests that create them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using CustomPort;
using Xunit;

namespace Tests
{
    /// <summary>The program's start, panels, LPT side and status log, through its form.</summary>
    public class ProgramTests : IDisposable
    {
        readonly PortCommander.PortCommander form = Ui.Shown(new PortCommander.PortCommander());

        public void Dispose() => Ui.Dispose(form);

        /// <summary>
        /// The two sides keep separate status arrays and counts, and each helper returns only the
        /// filled part.
        /// </summary>
        static string[] LptLog(object form) => Ui.Log(form, "lastrStatusLines", "liLastLine");

        static string[] ComLog(object form) => Ui.Log(form, "castrStatusLines", "ciLastLine");

        /// <summary>
        /// Saved logs are named com_status.log or lpt_status.log in the Documents folder.
        /// </summary>
        static string LogFile(string panel) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), panel + "_status.log");

        [Fact]
        public void StartsWithIconComPanelAndInitStatus()
        {
            // At start a 16 pixel wide icon is set, the COM panel shows first, and the COM status
            // label holds the single init line.
            Assert.Equal(16, form.Icon.Width);
            Assert.True(Ui.Get<Panel>(form, "Com").Visible);
            Assert.False(Ui.Get<Panel>(form, "Lpt").Visible);
            Assert.Equal("[Init_successful]\n", Ui.Get<Label>(form, "clblStatus").Text);
        }

        [Fact]
        public void SwitchSwapsPanelsHeightAndLptTimers()
        {
            // Form height is set in font-height units: with a 16 pixel font the LPT panel gives
            // 153*16/4 = 612 and the COM panel gives 99*16/2 = 792, and the LPT timers run only
            // while the LPT panel shows.
            int cx = form.Font.Height;
            Ui.Click(form, "cbtnSwitch");
            Assert.True(Ui.Get<Panel>(form, "Lpt").Visible);
            Assert.False(Ui.Get<Panel>(form, "Com").Visible);
            Assert.Equal(153 * cx / 4, form.Height);
            Assert.True(Ui.Get<Timer>(form, "ltmr").Enabled && Ui.Get<Timer>(form, "LptReadTimer").Enabled);

            Ui.Click(form, "lbtnSwitch");
            Assert.True(Ui.Get<Panel>(form, "Com").Visible);
            Assert.False(Ui.Get<Panel>(form, "Lpt").Visible);
            Assert.Equal(99 * cx / 2, form.Height);
            Assert.False(Ui.Get<Timer>(form, "ltmr").Enabled || Ui.Get<Timer>(form, "LptReadTimer").Enabled);
        }

        [Fact]
        public void LptWritePutsCharactersIntoChosenRegister()
        {
            Ui.Click(form, "cbtnSwitch");
            var port = Ui.Get<ParallelPort>(form, "LptPort");
            // Each LPT name selects its base address: LPT1 0x378, LPT2 0x278 and LPT3 0x3BC.
            Assert.Equal(new[] { 0x378, 0x278, 0x3BC }, new[] { "LPT1", "LPT2", "LPT3" }.Select(name =>
            {
                Ui.Radio(form, "lgbPort", name).Checked = true;
                return Ui.Get<int>(port, "address");
            }));

            Ui.Radio(form, "lgbPort", "LPT2").Checked = true;
            Ui.Radio(form, "lgbWrite", "Hex").Checked = true;
            // Two hex bytes go to the data register one after the other, so it ends holding 0x42,
            // B; the control register at base+2 stays zero and the log counts both bytes.
            Ui.Get<TextBox>(form, "ltbWrite").Text = "41 42";
            Ui.Click(form, "lbtnWrite");
            Assert.Equal('B', (char)Ui.Inp32(0x278));
            Assert.Equal(0, Ui.Inp32(0x27A));
            Assert.Equal("[Sent_2_bytes]", LptLog(form).Last());

            // Choosing Control sends the write to the control register at 0x27A instead, and that
            // register is zeroed afterwards so no control bits stay set.
            Ui.Radio(form, "lgbWriteSubAddress", "Control").Checked = true;
            Ui.Get<TextBox>(form, "ltbWrite").Text = "06";
            Ui.Click(form, "lbtnWrite");
            Assert.Equal(ParallelPort.SubAddress.Control, port.WriteSubAddress);
            Assert.Equal(0x06, Ui.Inp32(0x27A));
            Ui.Out32(0x27A, 0);
        }

        [Fact]
        public void LptWriteLogsWrongInputAndTimeOut()
        {
            Ui.Click(form, "cbtnSwitch");
            var write = Ui.Get<TextBox>(form, "ltbWrite");
            Ui.Radio(form, "lgbWrite", "Bin").Checked = true;
            // Invalid binary input is rejected as on the COM side: the box is overwritten and the
            // error is logged.
            write.Text = "12";
            Ui.Click(form, "lbtnWrite");
            Assert.Equal("Not binary!", write.Text);
            Assert.Equal("[Wrong_input]", LptLog(form).Last());

            Ui.Radio(form, "lgbWrite", "Str").Checked = true;
            // A 10 ms delay per step against a 1 ms write timeout makes the write time out, and
            // afterwards control bits 0 and 3 must both be low.
            Ui.Get<TextBox>(form, "ltbWriteDelay").Text = "10";
            Ui.Get<TextBox>(form, "ltbWriteTO").Text = "1";
            write.Text = "AB";
            Ui.Click(form, "lbtnWrite");
            Assert.Equal("[Writing_timed_out]", LptLog(form).Last());
            Assert.Equal(0, Ui.Inp32(0x37A) & 0x09);
        }

        [Fact]
        public void LptReadTakesStrobedCharactersWhilePinOneIsHigh()
        {
            Ui.Click(form, "cbtnSwitch");
            Ui.Radio(form, "lgbReadSubAddress", "Status").Checked = true;
            Ui.Radio(form, "lgbRead", "Hex").Checked = true;
            // Control bit 0 is held high so reading is allowed; the thread then plays the far end,
            // putting each character on the status register and pulsing control bit 3 for 10 ms as
            // its strobe.
            Ui.Out32(0x37A, 0x01);
            var far = new Thread(() =>
            {
                // The 30 ms head start gives the tick, run on this thread, time to start reading
                // before the first character.
                Thread.Sleep(30);
                foreach (char c in "Hi")
                {
                    Ui.Out32(0x379, (byte)c);
                    Ui.Out32(0x37A, 0x09);
                    Thread.Sleep(10);
                    Ui.Out32(0x37A, 0x01);
                    Thread.Sleep(10);
                }
            });
            far.Start();
            // The tick blocks while it reads and stops once strobes cease, so both characters are
            // collected before it returns.
            Ui.Call(form, "LptReadTimerOnTick", null, EventArgs.Empty);
            far.Join();
            // The registers are zeroed before the assertions so a failure does not leave them set.
            Ui.Out32(0x37A, 0);
            Ui.Out32(0x379, 0);
            Assert.Equal("48 69 ", Ui.Get<TextBox>(form, "ltbRead").Text);

            // With pin 1 now low, the next tick adds nothing; Clear then empties the read box.
            Ui.Call(form, "LptReadTimerOnTick", null, EventArgs.Empty);
            Assert.Equal("48 69 ", Ui.Get<TextBox>(form, "ltbRead").Text);
            Ui.Click(form, "lbtnClear");
            Assert.Equal("", Ui.Get<TextBox>(form, "ltbRead").Text);
        }

        [Fact]
        public void LptLampsFollowThePinsAndBytesToWriteFollowsTheWriteBox()
        {
            Ui.Click(form, "cbtnSwitch");
            int painted = 0;
            // Counting Paint events shows that the tick caused the status panel to be redrawn.
            Ui.Get<Panel>(form, "lpnlStatus").Paint += (s, e) => painted++;
            Ui.Out32(0x378, 0x01);
            Ui.Out32(0x379, 0x08);
            Ui.Out32(0x37A, 0x02);
            Ui.Get<TextBox>(form, "ltbWrite").Text = "ABC";
            Ui.Call(form, "LptTimerOnTick", null, EventArgs.Empty);
            Application.DoEvents();
            // The registers are cleared straight after the tick, before any assertion, so none
            // stay set if a check fails.
            Ui.Out32(0x378, 0);
            Ui.Out32(0x379, 0);
            Ui.Out32(0x37A, 0);
            Assert.Equal(1 << 15 | 1 << 3 | 1 << 2, Ui.Get<int>(form, "LptPortState"));
            Assert.True(painted > 0);
            Assert.Equal("3", Ui.Get<TextBox>(form, "ltbBytesToWrite").Text);
        }

        [Fact]
        public void LptAdvancedSettingsResetBadValuesAndRestoreDefaults()
        {
            Ui.Click(form, "cbtnSwitch");
            var port = Ui.Get<ParallelPort>(form, "LptPort");
            var delay = Ui.Get<TextBox>(form, "ltbWriteDelay");
            var writeTimeout = Ui.Get<TextBox>(form, "ltbWriteTO");
            var readTimeout = Ui.Get<TextBox>(form, "ltbReadTO");
            // A delay of 0 and a read timeout of -5 are both rejected and logged, and each box is
            // reset to -1, which reaches the port.
            delay.Text = "0";
            Assert.Equal("[Delay_must_be_>0_or_-1]", LptLog(form).Last());
            readTimeout.Text = "-5";
            Assert.Equal("[Timeout_must_be_>0_or_-1]", LptLog(form).Last());
            Assert.Equal(new[] { "-1", "-1" }, new[] { delay.Text, readTimeout.Text });
            Assert.Equal(-1, port.ReadTimeout);
            writeTimeout.Text = "250";
            delay.Text = "7";
            Assert.Equal(new[] { 7, 250 }, new[] { port.WriteDelay, port.WriteTimeout });

            // Default puts the delay and write timeout at -1 and the read timeout at 100, both on
            // the port and in the boxes.
            Ui.Click(form, "lbtnDefault");
            Assert.Equal(new[] { -1, -1, 100 }, new[] { port.WriteDelay, port.WriteTimeout, port.ReadTimeout });
            Assert.Equal(new[] { "-1", "-1", "100" }, new[] { delay.Text, writeTimeout.Text, readTimeout.Text });
        }

        [Fact]
        public void LptWriteBaseChangeConvertsTheWriteBoxWhenChecked()
        {
            Ui.Click(form, "cbtnSwitch");
            var write = Ui.Get<TextBox>(form, "ltbWrite");
            write.Text = "AB";
            // Without lcbConvertWriteBase checked, a base change keeps AB as typed; once it is
            // checked, Str to Hex gives 41 42, and Hex to Bin converts those same bytes.
            Ui.Radio(form, "lgbWrite", "Dec").Checked = true;
            Assert.Equal("AB", write.Text);
            Ui.Radio(form, "lgbWrite", "Str").Checked = true;
            Ui.Get<CheckBox>(form, "lcbConvertWriteBase").Checked = true;
            Ui.Radio(form, "lgbWrite", "Hex").Checked = true;
            Assert.Equal("41 42 ", write.Text);
            Ui.Radio(form, "lgbWrite", "Bin").Checked = true;
            Assert.Equal("01000001 01000010 ", write.Text);
        }

        [Fact]
        public void StatusLogShowsLastLinesAndSavesToTheNamedPath()
        {
            // Ten lines go to each side: the COM label shows the last eight and the LPT label the
            // last five, while the buffers keep all ten.
            for (int n = 0; n < 10; n++)
            {
                Ui.Call(form, "ComAddStatus", "c" + n);
                Ui.Call(form, "LptAddStatus", "l" + n);
            }
            Assert.Equal("c2\nc3\nc4\nc5\nc6\nc7\nc8\nc9\n", Ui.Get<Label>(form, "clblStatus").Text);
            Assert.Equal("l5\nl6\nl7\nl8\nl9\n", Ui.Get<Label>(form, "llblStatus").Text);

            // Saving writes the whole buffer, not just the lines shown, then empties it, so the
            // label holds only the two save lines.
            Ui.Click(form, "cbtnSaveStatus");
            Assert.StartsWith("c0\nc1\n", File.ReadAllText(LogFile("com")));
            Assert.Equal("[Log_saved_" + LogFile("com") + "]\n[Log_buffer_cleared]\n", Ui.Get<Label>(form, "clblStatus").Text);
            Ui.Click(form, "cbtnSwitch");
            Ui.Click(form, "lbtnSaveStatus");
            Assert.StartsWith("l0\nl1\n", File.ReadAllText(LogFile("lpt")));
            // Saving the LPT log leaves the COM file untouched.
            Assert.StartsWith("c0\nc1\n", File.ReadAllText(LogFile("com")));
            File.Delete(LogFile("com"));
            File.Delete(LogFile("lpt"));
        }

        [Fact]
        public void FullStatusBufferAsksToSaveOrDiscard()
        {
            // 1024 lines fill the buffer, so the next add asks whether to save; No discards the
            // lines, writes no file, and the buffer restarts with the new line.
            for (int n = 0; n < 1024; n++)
                Ui.Call(form, "ComAddStatus", "c" + n);
            Assert.Single(Ui.Answering(DialogResult.No, () => Ui.Call(form, "ComAddStatus", "after no")));
            Assert.Equal(new[] { "after no" }, ComLog(form));
            Assert.False(File.Exists(LogFile("com")));

            for (int n = 0; n < 1024; n++)
                Ui.Call(form, "LptAddStatus", "l" + n);
            // Yes saves the 1024 earlier lines to the LPT file first, then the buffer restarts the
            // same way.
            Assert.Single(Ui.Answering(DialogResult.Yes, () => Ui.Call(form, "LptAddStatus", "after yes")));
            Assert.Equal(new[] { "after yes" }, LptLog(form));
            Assert.StartsWith("l0\nl1\n", File.ReadAllText(LogFile("lpt")));
            File.Delete(LogFile("lpt"));
        }

        [Fact]
        public void ExitClosesTheProgram()
        {
            // The LPT panel's Exit also closes and disposes the form.
            Ui.Click(form, "cbtnSwitch");
            Ui.Click(form, "lbtnExit");
            Assert.True(form.IsDisposed);
        }
    }
}
