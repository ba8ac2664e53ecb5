using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Reaches the forms' private controls, fields and handlers, and answers message boxes.</summary>
    static class Ui
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static T Get<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);

        public static object Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, Any).Invoke(o, args);

        /// <summary>The status lines logged so far, from the form's array and count of them.</summary>
        public static string[] Log(object form, string lines, string count) =>
            Get<string[]>(form, lines).Take(Get<int>(form, count)).ToArray();

        public static RadioButton Radio(object form, string group, string text) =>
            Get<GroupBox>(form, group).Controls.OfType<RadioButton>().Single(rb => rb.Text == text);

        public static void Click(object form, string button) => Get<Button>(form, button).PerformClick();

        public static T Shown<T>(T form) where T : Form
        {
            form.Show();
            return form;
        }

        /// <summary>Stops the form's timers and closes its serial port, which outlive the form, leaving no
        /// bytes behind for the next test, then disposes it.</summary>
        public static void Dispose(Form form)
        {
            foreach (var field in form.GetType().GetFields(Any))
            {
                (field.GetValue(form) as System.Windows.Forms.Timer)?.Stop();
                if (field.GetValue(form) is SerialPort port && port.IsOpen)
                {
                    port.DiscardInBuffer();
                    port.Close();
                }
            }
            form.Dispose();
        }

        /// <summary>Runs the action while each message box it opens is answered; returns their texts.</summary>
        public static List<string> Answering(DialogResult answer, Action action)
        {
            var texts = new List<string>();
            var timer = new System.Windows.Forms.Timer { Interval = 20 };
            timer.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.DialogResult == DialogResult.None).ToList())
                {
                    texts.Add(Get<string>(box, "msgbox_text"));
                    box.DialogResult = answer;
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Dispose(); }
            return texts;
        }

        [DllImport("inpout32.dll")]
        public static extern byte Inp32(int address);

        [DllImport("inpout32.dll")]
        public static extern void Out32(int address, byte value);
    }

    /// <summary>The serial device: socat's pty pair, COM1 for the program and COM1-far played by the tests.</summary>
    public class SerialDevice : IDisposable
    {
        readonly Process socat;
        public readonly SerialPort Far = new SerialPort("COM1-far") { ReadTimeout = 3000, Encoding = System.Text.Encoding.GetEncoding(28591) };

        public SerialDevice()
        {
            File.Delete("COM1");
            File.Delete("COM1-far");
            socat = Process.Start("socat", "pty,raw,echo=0,link=COM1 pty,raw,echo=0,link=COM1-far");
            while (!File.Exists("COM1") || !File.Exists("COM1-far"))
                Thread.Sleep(50);
            Far.Open();
        }

        public string Read(int count)
        {
            var chars = new char[count];
            for (int n = 0; n < count; )
                n += Far.Read(chars, n, count - n);
            return new string(chars);
        }

        public void Dispose()
        {
            Far.Close();
            socat.Kill();
        }
    }

    /// <summary>A test on the serial device through a shown form, which it disposes after.</summary>
    public abstract class OnSerialDevice : IDisposable
    {
        protected readonly SerialDevice device;
        protected readonly Form form;

        protected OnSerialDevice(SerialDevice device, Form form)
        {
            this.device = device;
            this.form = Ui.Shown(form);
            device.Far.DiscardInBuffer();
        }

        protected SerialPort Port => Ui.Get<SerialPort>(form, "ComPort");

        public void Dispose() => Ui.Dispose(form);
    }

    [CollectionDefinition("COM")]
    public class ComCollection : ICollectionFixture<SerialDevice> { }
}
