/*
 * Builds a window for setting up a serial port and for sending and receiving raw bytes over it.
 * The constructor sizes the form from its font and sets the port's encoding and read time-out. It
 * then stacks two panels at the same spot, shows the COM panel and hides the LPT one. Radio
 * buttons and the baud box write straight into the one shared SerialPort, and the Open/Close
 * button opens or closes it and flips which controls are enabled. Write turns the write box into
 * characters through WriteConv in the chosen base, and Read pulls up to 1024 characters and
 * formats them through ReadConv.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Ports;

/// <summary>
/// Form that keeps the serial port, its open flag and the two message bases as state shared by the
/// event handlers.
/// </summary>
internal class PortCommander : Form
{
    /// <summary>
    /// Order matters here. The font is set before the size because the size is derived from it, and
    /// the size is set before InitPanels because panels and buttons take their widths from
    /// ClientSize.
    /// </summary>
    public PortCommander()
    {
        this.Text = "Port Commander";
        // Keeps the current style but uses a fixed-width face, so every character in the read and
        // write boxes takes the same width.
        this.Font = new Font("Courier New", 8, base.Font.Style);
        // Width and height scale with the font's line height. With a height of 14 pixels, width is
        // 51 * 14 / 2 = 357 and height is 79 * 14 / 2 = 553, and integer division drops any half
        // pixel.
        this.Width = 51 * this.Font.Height / 2;
        this.Height = 79 * this.Font.Height / 2;
        // Latin-1 (code page 28591) maps each char from 0 to 255 to the byte of the same value, so
        // Bin, Hex and Dec values of 128 to 255 go out as typed.
        ComPort.Encoding = System.Text.Encoding.GetEncoding(28591);
        // A Read that gets nothing gives up after 100 ms rather than hold the window.
        ComPort.ReadTimeout = 100;
        InitPanels();
    }

    private void InitPanels()
    {
        // Both panels fill the client area from the origin, so they overlap exactly, and only Show
        // and Hide decide which one is seen.
        Com = new Panel();

        Com.Size = ClientSize;
        Com.Parent = this;
        Com.Location = new Point(0, 0);

        InitComComponents();

        Com.Show();

        Lpt = new Panel();

        Lpt.Size = ClientSize;
        Lpt.Parent = this;
        Lpt.Location = new Point(0, 0);

        InitLptComponents();

        // The LPT panel starts hidden, which leaves the COM panel visible.
        Lpt.Hide();
    }

    private void InitComComponents()
    {
        // cx and cy both equal the font height and serve as the layout unit for every position and
        // size below.
        cx = Font.Height;
        cy = Font.Height;

        cbtnSwitch = new Button();

        cbtnSwitch.Parent = Com;
        cbtnSwitch.Text = "Open/Close Port";
        // Full-width button two units down, below the title, with one unit of margin on each side.
        cbtnSwitch.Location = new Point(cx, cy * 2 + 2);
        cbtnSwitch.Size = new Size(ClientSize.Width - 2 * cx, (cy * 5) / 4);
        cbtnSwitch.Click += new EventHandler(ComSwitchButtonOnClick);

        clblTitle = new Label();

        clblTitle.Parent = Com;
        clblTitle.Text = "COM Port Controll";
        clblTitle.BorderStyle = BorderStyle.FixedSingle;
        clblTitle.Height = cx + 2;
        // Docking to the top makes the label span the panel width, whatever its Location.
        clblTitle.Dock = DockStyle.Top;

        cgbPort = new GroupBox();

        cgbPort.Parent = Com;
        cgbPort.Text = "Port";
        cgbPort.Location = new Point(cx, cy * 5);
        cgbPort.Size = new Size(7 * cx + 1, cy * 8);

        // Checking COM1 here already fires ComPortRadioButtonOnCheckChanged, so the port is named
        // COM1 before the user picks anything.
        for (int i = 0; i < 4; i++)
        {
            RadioButton rb = new RadioButton();

            rb.Parent = cgbPort;
            rb.Text = "COM" + (i + 1);
            // Buttons sit 1.5 units apart, starting 2 units into the group. With cy of 14, the
            // second button (i = 1) lands at 21 + 28 = 49.
            rb.Location = new Point(cx, 3 * i * cy / 2 + 2 * cy);
            rb.Size = new Size((9 * cx) / 2, cy);
            rb.CheckedChanged += new EventHandler(ComPortRadioButtonOnCheckChanged);
            if (i == 0)
                rb.Checked = true;
        }
            
        cgbDataBits = new GroupBox();

        cgbDataBits.Parent = Com;
        cgbDataBits.Text = "Data Bits";
        cgbDataBits.Location = new Point(cx, cy * 14);
        cgbDataBits.Size = new Size(7 * cx + 1, cy * 8);

        // Each button is checked as it is added, and checking one unchecks its siblings in the
        // same group. As a result "8" ends up selected, and the handler sets DataBits to 5, 6, 7
        // and then 8.
        for (int i = 0; i < 4; i++)
        {
            RadioButton rb = new RadioButton();

            rb.Parent = cgbDataBits;
            rb.Text = (i + 5).ToString();
            rb.Location = new Point(cx, 3 * i * cy / 2 + 2 * cy);
            rb.Size = new Size(2 * cx, cy);
            rb.CheckedChanged += new EventHandler(ComDataRadioButtonOnCheckChanged);
            rb.Checked = true;
        }

        cgbStopBits = new GroupBox();

        cgbStopBits.Parent = Com;
        cgbStopBits.Text = "Stop Bits";
        cgbStopBits.Location = new Point(cx, cy * 23);
        cgbStopBits.Size = new Size(7 * cx + 1, cy * 8);

        // "0" is shown but disabled. "1" is checked, which sets StopBits.One through the handler.
        for (int i = 0; i < 4; i++)
        {
            RadioButton rb = new RadioButton();

            rb.Parent = cgbStopBits;
            rb.Text = astrSB[i];
            rb.Location = new Point(cx, 3 * i * cy / 2 + 2 * cy);
            rb.Size = new Size(4 * cx, cy);
            rb.CheckedChanged += new EventHandler(ComStopRadioButtonOnCheckChanged);
            if (i == 0)
                rb.Enabled = false;
            if (i == 1)
                rb.Checked = true;
        }

        clblBaud = new Label();

        clblBaud.Parent = Com;
        clblBaud.Text = "Baud Rate";
        clblBaud.Location = new Point(cx, cy * 32);
        clblBaud.Size = new Size(5 * cx, cy + 2);

        ctbBaud = new TextBox();

        ctbBaud.Parent = Com;
        // Starts from the port's current rate. The TextChanged handler is attached after this
        // line, so setting the text does not pop up the settings message box at startup.
        ctbBaud.Text = ComPort.BaudRate.ToString();
        ctbBaud.Location = new Point(cx, cy * 34);
        ctbBaud.Size = clblBaud.Size;
        ctbBaud.TextChanged += new EventHandler(ComBaudTextBoxOnTextChanged);

        cgbWrite = new GroupBox();

        cgbWrite.Parent = Com;
        cgbWrite.Text = "Write Base";
        cgbWrite.Location = new Point(cx * 9, cy * 5);
        cgbWrite.Size = new Size(7 * cx + 1, cy * 8);

        // As with data bits, checking each button in turn leaves the last one, "Str", selected.
        // Both write and read bases therefore become Str, replacing the Dec values set on the
        // fields.
        for (int i = 0; i < 4; i++)
        {
            RadioButton rb = new RadioButton();

            rb.Parent = cgbWrite;
            rb.Text = astrBS[i];
            rb.Location = new Point(cx, 3 * i * cy / 2 + 2 * cy);
            rb.Size = new Size(4 * cx, cy);
            rb.CheckedChanged += new EventHandler(ComWriteRadioButtonOnCheckChanged);
            rb.Checked = true;
        }

        cgbRead = new GroupBox();

        cgbRead.Parent = Com;
        cgbRead.Text = "Read Base";
        cgbRead.Location = new Point(cx * 17, cy * 5);
        cgbRead.Size = new Size(7 * cx + 1, cy * 8);

        // Same sequence as the write group, so Str ends up as the read base.
        for (int i = 0; i < 4; i++)
        {
            RadioButton rb = new RadioButton();

            rb.Parent = cgbRead;
            rb.Text = astrBS[i];
            rb.Location = new Point(cx, 3 * i * cy / 2 + 2 * cy);
            rb.Size = new Size(4 * cx, cy);
            rb.CheckedChanged += new EventHandler(ComReadRadioButtonOnCheckChanged);
            rb.Checked = true; 
        }

        clblWrite = new Label();

        clblWrite.Parent = Com;
        clblWrite.Text = "Write Box";
        clblWrite.Location = new Point(cx * 9, cy * 14);
        clblWrite.Size = new Size(7 * cx + 1, cy);

        ctbWrite = new TextBox();

        ctbWrite.Multiline = true;
        ctbWrite.Parent = Com;
        ctbWrite.Location = new Point(cx * 9, cy * 16);
        ctbWrite.Size = new Size(15 * cx + 1, 6 * cy);

        cbtnWrite = new Button();

        cbtnWrite.Parent = Com;
        cbtnWrite.Text = "&Write";
        cbtnWrite.Location = new Point(cx * 17, cy * 14);
        cbtnWrite.Size = new Size(7 * cx + 1, (5 * cy) / 4);
        cbtnWrite.Click += new EventHandler(ComWriteButtonOnClick);

        clblRead = new Label();

        clblRead.Parent = Com;
        clblRead.Text = "Read Box";
        clblRead.Location = new Point(cx * 9, cy * 23);
        clblRead.Size = new Size(7 * cx + 1, cy);

        ctbRead = new TextBox();

        ctbRead.Multiline = true;
        ctbRead.Parent = Com;
        ctbRead.Location = new Point(cx * 9, cy * 25);
        ctbRead.Size = new Size(15 * cx + 1, 6 * cy);

        cbtnRead = new Button();

        cbtnRead.Parent = Com;
        cbtnRead.Text = "&Read";
        cbtnRead.Location = new Point(cx * 17, cy * 23);
        cbtnRead.Size = new Size(7 * cx + 1, (5 * cy) / 4);
        cbtnRead.Click += new EventHandler(ComReadButtonOnClick);

        cbtnExit = new Button();

        cbtnExit.Parent = Com;
        cbtnExit.Text = "E&xit";
        cbtnExit.Location = new Point(cx * 9, cy * 32);
        cbtnExit.Size = new Size(15 * cx + 1, 3 * cy + 8);
        cbtnExit.Click += new EventHandler(ComExitButtonOnClick);

        // The port is closed at start, so the write and read controls are turned off.
        // ComSwitchButtonOnClick flips these same controls together with the settings ones, so the
        // two sets stay in opposite states.
        cgbWrite.Enabled = !cgbWrite.Enabled;
        cgbRead.Enabled = !cgbRead.Enabled;
        clblWrite.Enabled = !clblWrite.Enabled;
        clblRead.Enabled = !clblRead.Enabled;
        cbtnWrite.Enabled = !cbtnWrite.Enabled;
        cbtnRead.Enabled = !cbtnRead.Enabled;
        ctbWrite.Enabled = !ctbWrite.Enabled;
        ctbRead.Enabled = !ctbRead.Enabled;
    }

    private void InitLptComponents()
    {
        // Uses the same font-height unit as the COM panel.
        cx = Font.Height;
        cy = Font.Height;

        lbtnSwitch = new Button();

        lbtnSwitch.Parent = Lpt;
        lbtnSwitch.Text = "Switch to LPT";
        lbtnSwitch.Location = new Point(cx * 2 + 2, cy);
        lbtnSwitch.Size = new Size(ClientSize.Width - 2 * cx, (cy * 3) / 2);

        llblTitle = new Label();

        llblTitle.Parent = Lpt;
        llblTitle.Text = "LPT Port Controll";
        llblTitle.BorderStyle = BorderStyle.FixedSingle;
        llblTitle.Height = cx + 2;
        llblTitle.Dock = DockStyle.Top;
    }

    /// <summary>
    /// Fires both for the button that lost the check and the one that gained it, so only the
    /// checked one's text, such as "COM3", becomes the port name.
    /// </summary>
    private void ComPortRadioButtonOnCheckChanged(object obj, EventArgs ea)
    {
        RadioButton rb = (RadioButton)obj;

        if (rb.Checked)
        {
            ComPort.PortName = rb.Text;
        }
    }

    private void ComDataRadioButtonOnCheckChanged(object obj, EventArgs ea)
    {
        RadioButton rb = (RadioButton)obj;

        if (rb.Checked)
        {
            // Each label is one digit, so its first character minus '0' gives the count; "7" gives
            // 7.
            ComPort.DataBits = rb.Text[0] - '0';
        }
    }

    private void ComStopRadioButtonOnCheckChanged(object obj, EventArgs ea)
    {
        RadioButton rb = (RadioButton)obj;

        if (rb.Checked)
        {
            // "0" matches no case, so picking it would leave StopBits as it was; its button is
            // disabled in any case.
            switch (rb.Text)
            {
                case "1":
                    ComPort.StopBits = StopBits.One;
                    break;
                case "1.5":
                    ComPort.StopBits = StopBits.OnePointFive;
                    break;
                case "2":
                    ComPort.StopBits = StopBits.Two;
                    break;
            }
        }
    }

    private void ComWriteRadioButtonOnCheckChanged(object obj, EventArgs ea)
    {
        RadioButton rb = (RadioButton)obj;

        if (rb.Checked)
        {
            // Maps the label to a base. The labels come from astrBS, so each one has a case.
            switch (rb.Text)
            {
                case "Bin":
                    mbWriteBase = MessageBase.Bin;
                    break;
                case "Hex":
                    mbWriteBase = MessageBase.Hex;
                    break;
                case "Dec":
                    mbWriteBase = MessageBase.Dec;
                    break;
                case "Str":
                    mbWriteBase = MessageBase.Str;
                    break;
            }
        }
    }

    private void ComReadRadioButtonOnCheckChanged(object obj, EventArgs ea)
    {
        RadioButton rb = (RadioButton)obj;

        if (rb.Checked)
        {
            // Same mapping as the write handler, but it sets the base that ReadConv uses.
            switch (rb.Text)
            {
                case "Bin":
                    mbReadBase = MessageBase.Bin;
                    break;
                case "Hex":
                    mbReadBase = MessageBase.Hex;
                    break;
                case "Dec":
                    mbReadBase = MessageBase.Dec;
                    break;
                case "Str":
                    mbReadBase = MessageBase.Str;
                    break;
            }
        }
    }

    private void ComBaudTextBoxOnTextChanged(object obj, EventArgs ea)
    {
        TextBox tb = (TextBox)obj;

        // A zero result, which an empty box or a stray character gives, is not applied, so the
        // port keeps its last rate.
        int baud = StrToNum(tb.Text);

        if (baud > 0)
            ComPort.BaudRate = baud;

        // Shows the current settings after every change to the box, each keystroke included, even
        // when the typed rate was not applied.
        MessageBox.Show("Port name:" + ComPort.PortName +
                        "\nData Bits:" + ComPort.DataBits +
                        "\nStop Bits:" + ComPort.StopBits +
                        "\nBaud Rate:" + ComPort.BaudRate);
    }

    private void ComWriteButtonOnClick(object obj, EventArgs ea)
    {
        string str = WriteConv(ctbWrite.Text);

        // WriteConv returns this exact text on invalid input, after putting a message in the write
        // box, so nothing is sent in that case. The string goes out through ComPort.Encoding, so
        // each Latin-1 char becomes one byte.
        if (str != "Error: Wrong input")
            ComPort.Write(str);
    }

    private void ComReadButtonOnClick(object obj, EventArgs ea)
    {
        char[] chs = new char[1024];
        int count;

        // This call waits at most ReadTimeout for the first character, then returns up to 1024
        // characters, and count says how many were read. A time-out is shown in a message box,
        // and the read box is left as it was.
        try
        {
            count = ComPort.Read(chs, 0, 1024);
        }
        catch (TimeoutException e)
        {
            MessageBox.Show(e.Message);

            return;
        }

        // Only the first count characters are kept, so the unused end of the 1024-char buffer is
        // not shown.
        ctbRead.Text = ReadConv(new string(chs, 0, count));
    }

    private void ComExitButtonOnClick(object obj, EventArgs ea)
    {
        // Closing the form ends Application.Run in Main.
        Close();
    }

    private void ComSwitchButtonOnClick(object obj, EventArgs ea)
    {
        // opend mirrors whether the port was opened here. A failed Open or Close returns early, so
        // neither the flag nor the controls change.
        if (!opend)
        {
            try
            {
                ComPort.Open();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());

                return;
            }        
        }
        else
        {
            try
            {
                ComPort.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());

                return;
            }
        }

        // After an Open this disables the settings controls and enables writing and reading; after
        // a Close it does the reverse.
        cgbPort.Enabled = !cgbPort.Enabled;
        cgbDataBits.Enabled = !cgbDataBits.Enabled;
        cgbStopBits.Enabled = !cgbStopBits.Enabled;
        ctbBaud.Enabled = !ctbBaud.Enabled;
        cgbWrite.Enabled = !cgbWrite.Enabled; 
        cgbRead.Enabled = !cgbRead.Enabled; 
        clblWrite.Enabled = !clblWrite.Enabled; 
        clblRead.Enabled = !clblRead.Enabled;
        cbtnWrite.Enabled = !cbtnWrite.Enabled;
        cbtnRead.Enabled = !cbtnRead.Enabled;
        ctbWrite.Enabled = !ctbWrite.Enabled;
        ctbRead.Enabled = !ctbRead.Enabled;

        // Flipped last, and only after Open or Close succeeded.
        opend = !opend;
    }

    /// <summary>
    /// Turns the write box text into one char per byte according to mbWriteBase, skipping spaces
    /// and newlines between digits. On a bad digit it replaces the write box text with a message
    /// and returns the error string that ComWriteButtonOnClick checks for.
    /// </summary>
    private string WriteConv(string str)
    {
        string s = String.Empty;
        byte ch = 0x00;

        switch (mbWriteBase)
        {
            case MessageBase.Bin:
                // j counts only the kept digits, so spaces may fall anywhere. Every 8 bits shifted
                // into ch make one char: "0100 0001" gives 0x41, 'A'. Digits left over after the
                // last full group of 8 are never added to s.
                for (int i = 0, j = 0; i < str.Length; i++)
                {
                    if (str[i] != ' ' && str[i] != '\n')
                    {
                        if (str[i] != '0' && str[i] != '1')
                        {
                            ctbWrite.Text = "Not binary!";

                            return "Error: Wrong input";
                        }

                        ch <<= 1;
                        ch |= (byte)(str[i] - '0');

                        if ((j + 1) % 8 == 0)
                        {
                            s += ((char)ch).ToString();

                            ch = 0x00;
                        }

                        j++;
                    }
                }
                break;
            case MessageBase.Hex:
                // Two hex digits per byte, in upper or lower case: "4f" gives 4, then 0x4F. A lone
                // last digit is dropped.
                for (int i = 0, j = 0; i < str.Length; i++)
                {
                    if (str[i] != ' ' && str[i] != '\n')
                    {
                        if ((str[i] < '0' || '9' < str[i]) &&
                                        (str[i] < 'A' || 'F' < str[i]) &&
                                        (str[i] < 'a' || 'f' < str[i]))
                        {
                            ctbWrite.Text = "Not heximal!";

                            return "Error: Wrong input";
                        }

                        ch <<= 4;

                        if ('0' <= str[i] && str[i] <= '9')
                            ch |= (byte)(str[i] - '0');
                        if ('A' <= str[i] && str[i] <= 'F')
                            ch |= (byte)(str[i] - 'A' + 10);
                        if ('a' <= str[i] && str[i] <= 'f')
                            ch |= (byte)(str[i] - 'a' + 10);

                        if ((j + 1) % 2 == 0)
                        {
                            s += ((char)ch).ToString();

                            ch = 0x00;
                        }

                        j++;
                    }
                }
                break;
            case MessageBase.Dec:
                // Three decimal digits per byte, so values below 100 need leading zeros: "065"
                // gives 65, 'A'. Byte arithmetic wraps, so "300" becomes 44 (300 - 256). Leftover
                // digits are dropped.
                for (int i = 0, j = 0; i < str.Length; i++)
                {
                    if (str[i] != ' ' && str[i] != '\n')
                    {
                        if (str[i] < '0' || '9' < str[i])
                        {
                            ctbWrite.Text = "Not decimal!";

                            return "Error: Wrong input";
                        }

                        ch *= 10;
                        ch += (byte)(str[i] - '0');

                        if ((j + 1) % 3 == 0)
                        {
                            s += ((char)ch).ToString();

                            ch = 0x00;
                        }

                        j++;
                    }
                }
                break;
            case MessageBase.Str:
                // Str passes the text through unchanged, newlines included.
                s = str;
                break;
        }

        return s;
    }

    /// <summary>
    /// Formats the received characters in mbReadBase. With Latin-1, each char holds one byte value
    /// from 0 to 255.
    /// </summary>
    private string ReadConv(string str)
    {
        string s = String.Empty;

        switch (mbReadBase)
        {
            case MessageBase.Bin:
                // Eight bits per char, most significant first, then a space: 'A' (65) gives
                // "01000001 ".
                for (int i = 0; i < str.Length; i++)
                {
                    for (int j = 7; j >= 0; j--)                    
                        s += ((str[i] & (1 << j)) > 0) ? '1' : '0';                                        

                    s += ' ';
                }
                break;
            case MessageBase.Hex:
                // Two uppercase hex digits per char, high nibble first, with no separator: "AB"
                // gives "4142".
                for (int i = 0; i < str.Length; i++)
                {
                    s += strHex[(str[i] & 0xF0) >> 4];
                    s += strHex[(str[i] & 0x0F)];
                }
                break;
            case MessageBase.Dec:
                // Decimal code followed by a space: "AB" gives "65 66 ".
                for (int i = 0; i < str.Length; i++)
                {
                    s += (int)str[i];
                    s += ' ';
                }
                break;
            case MessageBase.Str:
                // Str shows the received text as it is.
                s = str;
                break;
        }

        return s;
    }

    /// <summary>
    /// Builds the number digit by digit, so "9600" gives 9600. Any other character, such as a
    /// trailing space, gives 0, and very long input wraps around int.
    /// </summary>
    private int StrToNum(string str)
    {
        int n = 0;

        for (int i = 0; i < str.Length; i++)
        {
            if (str[i] < '0' || '9' < str[i])
                return 0;

            n *= 10;
            n += str[i] - '0';
        } 

        return n;
    }

    /// <summary>
    /// The settings handlers write into this port directly, and the settings controls are disabled
    /// while it is open.
    /// </summary>
    private SerialPort ComPort = new SerialPort();
    /// <summary>
    /// True only between a successful Open by the switch button and the next successful Close.
    /// </summary>
    private bool opend = false;

    private enum MessageBase {Bin, Hex, Dec, Str};

    /// <summary>
    /// Setup replaces these starting values, because the last radio button checked in each base
    /// group sets Str.
    /// </summary>
    private MessageBase mbReadBase = MessageBase.Dec;
    private MessageBase mbWriteBase = MessageBase.Dec;

    // UI

    private Panel Com;
    private Panel Lpt;
    private Button cbtnSwitch;
    private Button lbtnSwitch;
    private Label clblTitle;
    private Label clblBaud;
    private Label llblTitle;
    private GroupBox cgbPort;
    private GroupBox cgbDataBits;
    private GroupBox cgbStopBits;
    private TextBox ctbBaud;
    private GroupBox cgbWrite;
    private GroupBox cgbRead;
    private Label clblWrite;
    private Label clblRead;
    private Button cbtnWrite;
    private Button cbtnRead;
    private TextBox ctbWrite;
    private TextBox ctbRead;
    private Button cbtnExit;

    /// <summary>
    /// Layout unit, set to Font.Height in both panel setup methods.
    /// </summary>
    private int cx;
    private int cy;

    /// <summary>
    /// Order matches the stop-bit buttons; index 0, "0", is the disabled one.
    /// </summary>
    private static string[] astrSB = new string[] {"0", "1", "1.5", "2"};
    /// <summary>
    /// Labels shared by the write and read groups and matched by string in their handlers.
    /// </summary>
    private static string[] astrBS = new string[] {"Bin", "Hex", "Dec", "Str"};
    /// <summary>
    /// Indexed by a nibble from 0 to 15 in ReadConv.
    /// </summary>
    private static string strHex = "0123456789ABCDEF";

    /// <summary>
    /// Runs the message loop on this form until the form closes.
    /// </summary>
    public static void Main()
    {
        Application.Run(new PortCommander());
    }            
}
