/*
 * Runs one Windows Forms window that drives a serial port through SerialPort and a parallel port
 * through ParallelPort, on two panels that share the form and are swapped by their Switch buttons.
 * Radio buttons, the baud box and the advanced text boxes push their values straight into the port
 * objects through their event handlers. Write-box text is turned into byte-valued chars by the
 * WriteConv method for the chosen base, and received chars are turned back into Bin, Hex, Dec or
 * Str text by the matching ReadConv method. Each panel has a 100 ms timer that polls line or pin
 * states into a bit field and repaints a connector drawing only when that field changes, and each
 * panel logs its actions into its own 1024-line buffer through ComAddStatus or LptAddStatus. The
 * COM panel starts with its I/O area disabled, and the Open/Close button flips those controls, the
 * settings controls and copend together, so all of them have to stay in step.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Resources;
using System.Text;
using System.Windows.Forms;

using CustomPort;

namespace PortCommander
{
    /// <summary>
    /// Holds the state for both panels. Fields with a c prefix belong to the COM panel and fields
    /// with an l prefix to the LPT panel, and each panel's handlers mostly touch only their own
    /// set. The two Switch handlers are the exception: each one starts and stops the timers of the
    /// other panel.
    /// </summary>
    class PortCommander : Form
    {
        /// <summary>
        /// Created unopened. The constructor copies its defaults into the ciDef fields before any
        /// control can change them. It stays the same object for the life of the form and is opened
        /// and closed by the Open/Close button.
        /// </summary>
        SerialPort ComPort = new SerialPort();
        
        /// <summary>
        /// Both panels sit at (0, 0) on the form and only one is visible at a time. The Switch
        /// buttons hide one panel, resize the form and show the other.
        /// </summary>
        Panel Com, Lpt;
        
        Button
            cbtnOCPort, cbtnSwitch,
            cbtnWrite, cbtnClear,
            cbtnDefault, cbtnSaveStatus, cbtnExit,
            
            lbtnSwitch,
            lbtnWrite, lbtnClear,
            lbtnDefault, lbtnSaveStatus, lbtnExit;

        Label
            clblTitle,
     clblBaud,
            clblWrite, clblRead,
    clblWriteBuf, clblWriteTO, clblReadBuf, clblReadTO,
        clblStatus, clblBytesToWrite,
    
            llblTitle,
            llblWrite, llblRead,
    llblWriteDelay, llblWriteTO, llblReadTO,
            llblStatus, llblBytesToWrite;
        
        GroupBox
            cgbPort, cgbDataBits, cgbStopBits, cgbParity,
            cgbWrite, cgbRead, cgbAdvanced, cgbStatus,
            
            lgbPort, lgbWriteSubAddress, lgbReadSubAddress,
            lgbWrite, lgbRead,
            lgbAdvanced, lgbStatus;
        
        TextBox
            ctbWrite, ctbRead,
            ctbWriteBuf, ctbWriteTO, ctbReadBuf, ctbReadTO, ctbBytesToWrite,
            
            ltbWrite, ltbRead,
            ltbWriteDelay, ltbWriteTO, ltbReadTO, ltbBytesToWrite;

        ComboBox ccmbBaud;
        
        Panel
            cpnlStatus,
            lpnlStatus;
        
        CheckBox
            ccbConvertWriteBase,
            lcbConvertWriteBase;
        
        /// <summary>
        /// Member order matters. The Write Base and Read Base radio buttons take their labels from
        /// (MessageBase)index for index 0 to 3, and the handlers map those labels back by name.
        /// </summary>
        enum MessageBase {Bin, Hex, Dec, Str};
        /// <summary>
        /// The current base of each box. All four start at Str, which is also the button the init
        /// loops leave checked, so the fields and the UI agree before any click.
        /// </summary>
        MessageBase
            cmbWriteBase = MessageBase.Str, cmbReadBase = MessageBase.Str,
            lmbWriteBase = MessageBase.Str, lmbReadBase = MessageBase.Str;

        /// <summary>
        /// copend tracks whether ComPort is open and picks the branch of the Open/Close handler.
        /// cInitialized stays false until every COM control exists. The base-change handlers fire
        /// while the radio buttons are being built, and this flag makes them skip text boxes that
        /// are still null.
        /// </summary>
        bool copend = false, cInitialized = false;
        Timer ctmr;
        /// <summary>
        /// Default buffer sizes and time-outs read from ComPort in the constructor. The Default
        /// button writes them back to both the port and the text boxes.
        /// </summary>
        int ciDefWBufSize, ciDefWTO, ciDefRBufSize, ciDefRTO;
        /// <summary>
        /// Index of the next free slot in castrStatusLines, from 0 to 1024. ComAddStatus and the
        /// save button reset it to 0.
        /// </summary>
        int ciLastLine = 0;
        /// <summary>
        /// In-memory COM log of 1024 slots, filled in order by ComAddStatus. Both save paths write
        /// all 1024 slots, filled or not.
        /// </summary>
        string[] castrStatusLines = new string[1024];
        /// <summary>
        /// Each panel saves its log to a file of its own in the user's documents folder, which a
        /// standard user may write to, so one panel's save does not replace the other's log.
        /// </summary>
        static string cstrLogPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "com_status.log");
        /// <summary>
        /// Bit field built by ComTimerOnTick, with bits 0 to 6 for CTS, RTS, DSR, DTR, bytes to
        /// read, bytes to write and CD. The start value 0xFF has bit 7 set, which the timer never
        /// sets, so the first tick always differs and triggers a repaint.
        /// </summary>
        byte ComPortState = 0xFF;
        /// <summary>
        /// Text drawn at the top of the COM status panel. The open branch appends the port
        /// settings, for example "9600-8-N-1", and the close branch resets the text to this prefix.
        /// </summary>
        string ComPortOpenMode = "Port Mode: ";

        ParallelPort LptPort = new ParallelPort();

        /// <summary>
        /// Plays the role of cInitialized for the LPT panel. The write-base handler skips
        /// converting text until lcbConvertWriteBase and ltbWrite exist.
        /// </summary>
        bool lInitialized = false;
        /// <summary>
        /// ltmr polls the pins and the byte count. LptReadTimer polls pin 1 and reads when that pin
        /// is set. Both timers run only while the LPT panel is shown.
        /// </summary>
        Timer ltmr, LptReadTimer;
        int liDefWDelay, liDefWTO, liDefRTO;
        int liLastLine = 0;
        /// <summary>
        /// LPT log buffer, kept by LptAddStatus under the same rules as castrStatusLines.
        /// </summary>
        string[] lastrStatusLines = new string[1024];
        static string lstrLogPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "lpt_status.log");
        /// <summary>
        /// 17-bit pin field from LptTimerOnTick, with pin p in bit 17 - p. The start value has all
        /// 17 bits set, so the first tick repaints unless every pin reads true.
        /// </summary>
        int LptPortState = 0x1FFFF;

        /// <summary>
        /// Layout grid unit in pixels. Both values equal the font height, and the Switch handlers
        /// also size the form from cx.
        /// </summary>
        int cx, cy;

        public static void Main()
        {
            // Runs the message loop until the form closes. Both Exit buttons end it by calling
            // Close.
            Application.Run(new PortCommander());
        }

        public PortCommander()
        {
            // Looks up the form icon by name in the resources stored for this type.
            ResourceManager resources = new ResourceManager(typeof(PortCommander));

            this.Text = "Port Commander";

            // Font.Style is read from the form's current font before the new font is assigned, so
            // the style carries over. Every size below scales with the height of this font.
            this.Font = new Font("Courier New", 8, Font.Style);
            // Sizes are in half font heights with integer division. With a font height of 12 the
            // form is 83 * 12 / 2 = 498 pixels wide and 99 * 12 / 2 = 594 high, close to the 41 by
            // 49 font-height COM panel.
            this.Width  = 83 * Font.Height / 2;
            this.Height = 99 * Font.Height / 2;
            Icon = (Icon)resources.GetObject("Port_Commander");

            FormBorderStyle = FormBorderStyle.FixedSingle;

            MaximizeBox = false;

            // The defaults are captured before anything below alters the port. The one exception
            // is ReadTimeout, which is set to 100 ms in the same statement, so 100 becomes the
            // read time-out default.
            ciDefWBufSize = ComPort.WriteBufferSize;
            ciDefWTO      = ComPort.WriteTimeout;
            ciDefRBufSize = ComPort.ReadBufferSize;
            ciDefRTO      = ComPort.ReadTimeout = 100;
            
            ComPort.NewLine = '\r'.ToString();

            // RTS and DTR are raised here and never changed anywhere else in this class. Bits 1
            // and 3 of ComPortState therefore stay at 1 and their lamps stay lime.
            ComPort.RtsEnable = true;
            ComPort.DtrEnable = true;

            // Opens and closes COM1 to COM4 in turn and ignores any failure of either step.
            // (char)(index + '0') turns 1 to 4 into '1' to '4'. The loop leaves PortName at COM4;
            // the COM1 radio button checked in InitComComponents sets it back to COM1.
            for(int index = 1; index <= 4; index++)
            {
                ComPort.PortName = "COM" + (char)(index + '0');
                try
                {
                    ComPort.Open();
                }
                catch(Exception e) {}
                try
                {
                    ComPort.Close();
                }
                catch(Exception e) {}
            }

            // As for COM, the LPT defaults are captured first, and the read time-out default is
            // forced to 100 ms.
            liDefWDelay = LptPort.WriteDelay;
            liDefWTO    = LptPort.WriteTimeout;
            liDefRTO    = LptPort.ReadTimeout = 100;

            // Writes a string holding one zero char to the Data, Status and Control sub-addresses
            // in turn. It then leaves WriteSubAddress at Data, which matches the Data button
            // checked in the Write Pins group.
            LptPort.WriteSubAddress = ParallelPort.SubAddress.Data;
            LptPort.Write("\0");
            LptPort.WriteSubAddress = ParallelPort.SubAddress.Status;
            LptPort.Write("\0");
            LptPort.WriteSubAddress = ParallelPort.SubAddress.Control;
            LptPort.Write("\0");   LptPort.WriteSubAddress = ParallelPort.SubAddress.Data;

            // The panels are built after the ports are set up because their advanced text boxes
            // are filled from the default fields read above.
            InitPanels();
        }

        /// <summary>
        /// Creates the COM panel shown and the LPT panel hidden, both at the form's origin. The COM
        /// panel is built first, and InitLptComponents then sets cx and cy again to the same font
        /// height.
        /// </summary>
        void InitPanels()
        {
            Com = new Panel();
            // The COM panel is 49 font heights tall and the LPT panel 38, which is why the Switch
            // handlers change the form height.
            Com.Size = new Size(41 * Font.Height, 49 * Font.Height);
            Com.Parent = this;
            Com.Location = new Point(0, 0);
            InitComComponents();
            Com.Show();

            Lpt = new Panel();
            Lpt.Size = new Size(41 * Font.Height, 38 * Font.Height);
            Lpt.Parent = this;
            Lpt.Location = new Point(0, 0);
            InitLptComponents();
            Lpt.Hide();
            
            return;
        }

        /// <summary>
        /// Builds every COM control on the cx by cy grid and wires its handler. Handlers fire
        /// during construction as radio buttons get checked, so the port takes its settings from
        /// the UI defaults. The method ends by disabling the read/write area and setting
        /// cInitialized, which leaves the controls in the closed-port state that the Open/Close
        /// toggle expects.
        /// </summary>
        void InitComComponents()
        {
            // The timer is only created here. ComOCPortButtonOnClick starts it once the port has
            // opened.
            ctmr = new Timer();
            ctmr.Interval = 100;
            ctmr.Tick += new EventHandler(ComTimerOnTick);

            cx = Font.Height;
            cy = Font.Height;

            clblTitle = new Label();
            clblTitle.Parent = Com;
            clblTitle.Text = "COM Port Controll";
            clblTitle.BorderStyle = BorderStyle.FixedSingle;
            clblTitle.Height = cx + 2;
            clblTitle.Dock = DockStyle.Top;
            clblTitle.TextAlign = ContentAlignment.MiddleCenter;

            cbtnOCPort = new Button();
            cbtnOCPort.Parent = Com;
            cbtnOCPort.Text = "Open/Close Port";
            cbtnOCPort.Location = new Point(cx, 2*cy + 2);
            // The two top buttons split the client width in half, each half less two grid units of
            // margin.
            cbtnOCPort.Size = new Size(ClientSize.Width/2 - 2*cx, cy*2);
            cbtnOCPort.Click += new EventHandler(ComOCPortButtonOnClick);
            
            cbtnSwitch = new Button();
            cbtnSwitch.Parent = Com;
            cbtnSwitch.Text = "Switch to LPT";
            cbtnSwitch.Location = new Point(ClientSize.Width/2 + cx + 3, 2*cy + 2);
            cbtnSwitch.Size = new Size(ClientSize.Width/2 - 2*cx, cy*2);
            cbtnSwitch.Click += new EventHandler(ComSwitchButtonOnClick);
            
            cgbPort = new GroupBox();
            cgbPort.Parent = Com;
            cgbPort.Text = "Port";
            cgbPort.Location = new Point(cx, 5*cy);
            cgbPort.Size = new Size(7*cx + 1, cy*8);
            // Radio rows are 1.5 grid units apart below a 2-unit top margin: with cy = 12,
            // (3*index + 4)*cy/2 gives 24, 42, 60 and 78. Checking COM1 here fires the handler,
            // which sets ComPort.PortName to "COM1".
            for(int index = 0; index < 4; index++)
            {
                RadioButton radioButton = new RadioButton();
                radioButton.Parent = cgbPort;
                radioButton.Text = "COM" + (index + 1).ToString();
                radioButton.Location = new Point(cx, (3*index + 4)*cy/2);
                radioButton.Size = new Size(9*cx/2, cy);
                radioButton.CheckedChanged += new EventHandler(ComPortRadioButtonOnCheckChanged);
                if(index == 0)
                    radioButton.Checked = true;
            }
            
            clblBaud = new Label();
            clblBaud.Parent = Com;
            clblBaud.Text = "Baud Rate";
            clblBaud.Location = new Point(cx, 14*cy);
            clblBaud.Size = new Size(7*cx + 1, 3*cy/2);
            
            ccmbBaud = new ComboBox();
            ccmbBaud.Parent = Com;
            // Text is set before the handlers below are attached. This assignment therefore does
            // not reach the port, which keeps the baud rate it already had.
            ccmbBaud.Text = "9600";
            ccmbBaud.Location = new Point(cx, 31*cy/2);
            ccmbBaud.Size = new Size(7*cx + 1, cy*3);
            ccmbBaud.Items.AddRange(new string[] {"110", "300", "600", "1200", "2400", "4800",
                                                  "9600", "19200", "38400", "57600", "115200"});
            // Both events are wired so that picking a list item and typing a rate each reach the
            // port. Typed text is parsed by StrToNum without validation.
            ccmbBaud.SelectedIndexChanged += new EventHandler(ComBaudComboBoxOnChanged);
            ccmbBaud.TextChanged += new EventHandler(ComBaudComboBoxOnChanged);
            
            cgbDataBits = new GroupBox();
            cgbDataBits.Parent = Com;
            cgbDataBits.Text = "Data Bits";
            cgbDataBits.Location = new Point(cx, 18*cy);
            cgbDataBits.Size = new Size(7*cx + 1, cy*8);
            // Every button in the loop is checked in turn. Checking a radio button in a group
            // unchecks the others, so 8 ends up selected and is the last data-bits value set on
            // the port.
            for(int index = 0; index < 4; index++)
            {
                RadioButton radioButton = new RadioButton();
                radioButton.Parent = cgbDataBits;
                radioButton.Text = (5 + index).ToString();
                radioButton.Location = new Point(cx, (3*index + 4)*cy/2);
                radioButton.Size = new Size(2*cx, cy);
                radioButton.CheckedChanged += new EventHandler(ComDataRadioButtonOnCheckChanged);
                
                radioButton.Checked = true;
            }
            
            cgbStopBits = new GroupBox();
            cgbStopBits.Parent = Com;
            cgbStopBits.Text = "Stop Bits";
            cgbStopBits.Location = new Point(cx, 27*cy);
            cgbStopBits.Size = new Size(7*cx + 1, cy*8);
            // Labels come from astrSB. The "0" entry is shown but disabled and has no case in the
            // stop-bits handler; "1" starts checked.
            for(int index = 0; index < 4; index++)
            {
                RadioButton radioButton = new RadioButton();
                radioButton.Parent = cgbStopBits;
                radioButton.Text = astrSB[index];
                radioButton.Location = new Point(cx, (3*index + 4)*cy/2);
                radioButton.Size = new Size(4*cx, 3*cy/2 - 1);
                radioButton.CheckedChanged += new EventHandler(ComStopRadioButtonOnCheckChanged);
                
                if(index == 0)
                    radioButton.Enabled = false;
                if(index == 1)
                    radioButton.Checked = true;
            }
            
            cgbParity = new GroupBox();
            cgbParity.Parent = Com;
            cgbParity.Text = "Parity";
            cgbParity.Location = new Point(cx, 36*cy);
            cgbParity.Size = new Size(7*cx + 1, cy*10);
            // Labels are the Parity enum names for values 0 to 4, so
            // ComParityRadioButtonOnCheckChanged can match them by name. None starts checked.
            for(int index = 0; index < 5; index++)
            {
                RadioButton radioButton = new RadioButton();
                radioButton.Parent = cgbParity;
                radioButton.Text = ((Parity)index).ToString();
                radioButton.Location = new Point(cx, (3*index + 4)*cy/2);
                radioButton.Size = new Size(5*cx, 3*cy/2 - 1);
                radioButton.CheckedChanged += new EventHandler(ComParityRadioButtonOnCheckChanged);
                if(index == 0)
                    radioButton.Checked = true;
            }
            
            cgbWrite = new GroupBox();
            cgbWrite.Parent = Com;
            cgbWrite.Text = "Write Base";
            cgbWrite.Location = new Point(9*cx, 5*cy);
            cgbWrite.Size = new Size(7*cx + 1, cy*8);
            // As with data bits, each button is checked in turn and Str, the last, stays selected.
            // cInitialized is still false, so the base handler skips the text conversion while
            // ccbConvertWriteBase and ctbWrite do not yet exist.
            for(int index = 0; index < 4; index++)
            {
                RadioButton radioButton = new RadioButton();
                radioButton.Parent = cgbWrite;
                radioButton.Text = ((MessageBase)index).ToString();
                radioButton.Location = new Point(cx, (3*index + 4)*cy/2);
                radioButton.Size = new Size(4*cx, cy);
                radioButton.CheckedChanged += new EventHandler(ComWriteRadioButtonOnCheckChanged);
                radioButton.Checked = true;
            }

            cgbRead = new GroupBox();
            cgbRead.Parent = Com;
            cgbRead.Text = "Read Base";
            cgbRead.Location = new Point(17*cx, 5*cy);
            cgbRead.Size = new Size(7*cx + 1, cy*8);
            // Same pattern for the read base. ctbRead is not created yet, which the cInitialized
            // test in the handler guards against.
            for(int index = 0; index < 4; index++)
            {
                RadioButton radioButton = new RadioButton();
                radioButton.Parent = cgbRead;
                radioButton.Text = ((MessageBase)index).ToString();
                radioButton.Location = new Point(cx, (3*index + 4)*cy/2);
                radioButton.Size = new Size(4*cx, cy);
                radioButton.CheckedChanged += new EventHandler(ComReadRadioButtonOnCheckChanged);
                radioButton.Checked = true;
            }

            clblWrite = new Label();
            clblWrite.Parent = Com;
            clblWrite.Text = "Write Box";
            clblWrite.Location = new Point(9*cx, 14*cy);
            clblWrite.Size = new Size(7*cx + 1, cy);
            
            ctbWrite = new TextBox();
            ctbWrite.Multiline = true;
            ctbWrite.Parent = Com;
            ctbWrite.Location = new Point(9*cx, 16*cy);
            ctbWrite.Size = new Size(15*cx + 1, 13*cy);
            
            cbtnWrite = new Button();
            cbtnWrite.Parent = Com;
            cbtnWrite.Text = "&Write";
            cbtnWrite.Location = new Point(17*cx, 14*cy);
            cbtnWrite.Size = new Size(7*cx + 1, 5*cy/4);
            cbtnWrite.Click += new EventHandler(ComWriteButtonOnClick);

            clblRead = new Label();
            clblRead.Parent = Com;
            clblRead.Text = "Read Box";
            clblRead.Location = new Point(9*cx, 31*cy);
            clblRead.Size = new Size(7*cx + 1, cy);

            ctbRead = new TextBox();
            ctbRead.Multiline = true;
            ctbRead.Parent = Com;
            ctbRead.Text = string.Empty;
            ctbRead.Location = new Point(9*cx, 33*cy);
            ctbRead.Size = new Size(15*cx + 1, 13*cy);
            ctbRead.ReadOnly = true;
            
            cbtnClear = new Button();
            cbtnClear.Parent = Com;
            cbtnClear.Text = "&Clear";
            cbtnClear.Location = new Point(17*cx, 31*cy);
            cbtnClear.Size = new Size(7*cx + 1, 5*cy/4);
            cbtnClear.Click += new EventHandler(ComClearButtonOnClick);
            
            cgbAdvanced = new GroupBox();
            cgbAdvanced.Parent = Com;
            cgbAdvanced.Text = "Advanced Settings";
            cgbAdvanced.Location = new Point(25*cx, 5*cy);
            cgbAdvanced.Size = new Size(15*cx + 1, 16*cy);

            clblWriteBuf = new Label();
            clblWriteBuf.Parent = cgbAdvanced;
            clblWriteBuf.Text = "W Buffer Size";
            clblWriteBuf.TextAlign = ContentAlignment.MiddleLeft;
            clblWriteBuf.Location = new Point(cx, cy);
            clblWriteBuf.Size = new Size(7*cx, 3*cy/2);
            
            ctbWriteBuf = new TextBox();
            ctbWriteBuf.Parent = cgbAdvanced;
            // The advanced boxes are filled from the defaults read in the constructor. Text is
            // assigned before TextChanged is wired, so these assignments do not go back to the
            // port.
            ctbWriteBuf.Text = ciDefWBufSize.ToString();
            ctbWriteBuf.Location = new Point(8*cx, cy);
            ctbWriteBuf.Size = new Size(6*cx, cy);
            ctbWriteBuf.TextChanged += new EventHandler(ComWriteBufferTextBoxOnTextChanged);
            
            clblWriteTO = new Label();
            clblWriteTO.Parent = cgbAdvanced;
            clblWriteTO.Text = "W Time-out ms";
            clblWriteTO.TextAlign = ContentAlignment.MiddleLeft;
            clblWriteTO.Location = new Point(cx, 3*cy);
            clblWriteTO.Size = new Size(7*cx, 3*cy/2);

            ctbWriteTO = new TextBox();
            ctbWriteTO.Parent = cgbAdvanced;
            ctbWriteTO.Text = ciDefWTO.ToString();
            ctbWriteTO.Location = new Point(8*cx, 3*cy);
            ctbWriteTO.Size = new Size(6*cx, cy);
            ctbWriteTO.TextChanged += new EventHandler(ComWriteTimeoutTextBoxOnTextChanged);

            clblReadBuf = new Label();
            clblReadBuf.Parent = cgbAdvanced;
            clblReadBuf.Text = "R Buffer Size";
            clblReadBuf.TextAlign = ContentAlignment.MiddleLeft;
            clblReadBuf.Location = new Point(cx, 5*cy);
            clblReadBuf.Size = new Size(7*cx, 3*cy/2);
            
            ctbReadBuf = new TextBox();
            ctbReadBuf.Parent = cgbAdvanced;
            ctbReadBuf.Text = ciDefRBufSize.ToString();
            ctbReadBuf.Location = new Point(8*cx, 5*cy);
            ctbReadBuf.Size = new Size(6*cx, cy);
            ctbReadBuf.TextChanged += new EventHandler(ComReadBufferTextBoxOnTextChanged);
            
            clblReadTO = new Label();
            clblReadTO.Parent = cgbAdvanced;
            clblReadTO.Text = "R Time-out ms";
            clblReadTO.TextAlign = ContentAlignment.MiddleLeft;
            clblReadTO.Location = new Point(cx, 7*cy);
            clblReadTO.Size = new Size(7*cx, 3*cy/2);

            ctbReadTO = new TextBox();
            ctbReadTO.Parent = cgbAdvanced;
            ctbReadTO.Text = ciDefRTO.ToString();
            ctbReadTO.Location = new Point(8*cx, 7*cy);
            ctbReadTO.Size = new Size(6*cx, cy);
            ctbReadTO.TextChanged += new EventHandler(ComReadTimeoutTextBoxOnTextChanged);
            
            cbtnDefault = new Button();
            cbtnDefault.Parent = cgbAdvanced;
            cbtnDefault.Text = "Default";
            cbtnDefault.Location = new Point(cx, 9*cy);
            cbtnDefault.Size = new Size(13*cx, 5*cy/4);
            cbtnDefault.Click += new EventHandler(ComDefaultButtonOnClick);

            clblBytesToWrite = new Label();
            clblBytesToWrite.Parent = cgbAdvanced;
            clblBytesToWrite.Text = "Bytes to write";
            clblBytesToWrite.Location = new Point(cx, 11*cy);
            clblBytesToWrite.Size = new Size(8*cx, 3*cy/2);
            
            ctbBytesToWrite = new TextBox();
            ctbBytesToWrite.Parent = cgbAdvanced;
            // Read-only counter that ComTimerOnTick keeps equal to the length of the converted
            // write text.
            ctbBytesToWrite.Text = 0.ToString();
            ctbBytesToWrite.Location = new Point(9*cx, 11*cy);
            ctbBytesToWrite.Size = new Size(4*cx, 3*cy/2);
            ctbBytesToWrite.ReadOnly = true;
            
            ccbConvertWriteBase = new CheckBox();
            ccbConvertWriteBase.Parent = cgbAdvanced;
            ccbConvertWriteBase.Text = "Convert write text on write base changed";
            ccbConvertWriteBase.Location = new Point(cx, 13*cy);
            ccbConvertWriteBase.Size = new Size(13*cx, 5*cy/2);
            ccbConvertWriteBase.Checked = false;

            cgbStatus = new GroupBox();
            cgbStatus.Parent = Com;
            cgbStatus.Text = "Status";
            cgbStatus.Location = new Point(25*cx, 22*cy);
            cgbStatus.Size = new Size(15*cx + 1, 43*cy/4 + 1);

            clblStatus = new Label();
            clblStatus.Parent = cgbStatus;
            // Overwritten by the first ComAddStatus call, which rebuilds the whole label from the
            // log buffer.
            clblStatus.Text += "[Init_successful]\n";
            clblStatus.Location = new Point(cx/2, cy);
            clblStatus.Size = new Size(14*cx, 31*cy/4);
            clblStatus.BorderStyle = BorderStyle.Fixed3D;
            
            cbtnSaveStatus = new Button();
            cbtnSaveStatus.Parent = cgbStatus;
            cbtnSaveStatus.Text = "Save status as text file";
            cbtnSaveStatus.Location = new Point(cx/2, 9*cy);
            cbtnSaveStatus.Size = new Size(14*cx, 5*cy/4);
            cbtnSaveStatus.Click += new EventHandler(ComSaveStatusButtonOnClick);

            // The line-state drawing stays hidden until the port opens, because ComPortState is
            // only refreshed while ComTimerOnTick is polling.
            cpnlStatus = new Panel();
            cpnlStatus.Parent = Com;
            cpnlStatus.Location = new Point(25*cx, 33*cy);
            cpnlStatus.Size = new Size(15*cx + 1, 8*cy);
            cpnlStatus.Paint += new PaintEventHandler(ComStatusPanelOnPaint);
            cpnlStatus.Hide();

            cbtnExit = new Button();
            cbtnExit.Parent = Com;
            cbtnExit.Text = "E&xit";
            cbtnExit.Location = new Point(25*cx, 42*cy);
            cbtnExit.Size = new Size(15*cx + 1, 4*cy);
            cbtnExit.Click += new EventHandler(ComExitButtonOnClick);

            // Received data arrives through SerialOnDataRecieved, which moves itself onto the UI
            // thread before touching any control.
            ComPort.DataReceived += new SerialDataReceivedEventHandler(SerialOnDataRecieved);

            // These flips start the read/write area disabled. ComOCPortButtonOnClick flips the
            // same controls again on each successful open and close. The I/O area therefore stays
            // the opposite of the settings controls only as long as both lists are flipped
            // together.
            cgbWrite.Enabled = !cgbWrite.Enabled;
            cgbRead.Enabled  = !cgbRead.Enabled;

            clblWrite.Enabled = !clblWrite.Enabled;
            clblRead .Enabled = !clblRead .Enabled;
            
            cbtnWrite.Enabled =! cbtnWrite.Enabled;
            cbtnClear.Enabled =! cbtnClear.Enabled;
        
            ctbWrite.Enabled = !ctbWrite.Enabled;
            ctbRead .Enabled = !ctbRead .Enabled;

            // Set last, once every control that the base handlers touch exists.
            cInitialized = true;
            
            return;
        }

        /// <summary>
        /// Builds the LPT panel in the same style as the COM panel. The parallel port has no open
        /// step, so its I/O controls start enabled and its status drawing is visible. Its two
        /// timers are started only by ComSwitchButtonOnClick.
        /// </summary>
        void InitLptComponents()
        {
            ltmr = new Timer();
            ltmr.Interval = 100;
            ltmr.Tick += new EventHandler(LptTimerOnTick);

            LptReadTimer = new Timer();
            // The 1 ms interval sets how often LptReadTimerOnTick checks pin 1.
            LptReadTimer.Interval = 1;
            LptReadTimer.Tick += new EventHandler(LptReadTimerOnTick);
            
            cx = Font.Height;
            cy = Font.Height;

            llblTitle = new Label();
            llblTitle.Parent = Lpt;
            llblTitle.Text = "LPT Port Controll";
            llblTitle.BorderStyle = BorderStyle.FixedSingle;
            llblTitle.Height = cx + 2;
            llblTitle.Dock = DockStyle.Top;
            llblTitle.TextAlign = ContentAlignment.MiddleCenter;

            lbtnSwitch = new Button();
            lbtnSwitch.Parent = Lpt;
            lbtnSwitch.Text = "Switch to COM";
            lbtnSwitch.Location = new Point(cx, 2*cy + 2);
            // The LPT panel has a single top button that spans almost the full client width.
            lbtnSwitch.Size = new Size(ClientSize.Width - 2*cx + 2, cy*2);
            lbtnSwitch.Click += new EventHandler(LptSwitchButtonOnClick);

            lgbPort = new GroupBox();
            lgbPort.Parent = Lpt;
            lgbPort.Text = "Port";
            lgbPort.Location = new Point(cx, 5*cy);
            lgbPort.Size = new Size(7*cx + 1, cy*13/2);
            for(int index = 0; index < 3; index++)
            {
                RadioButton radioButton = new RadioButton();
                radioButton.Parent = lgbPort;
                radioButton.Text = "LPT" + (index + 1).ToString();
                radioButton.Location = new Point(cx, (3*index + 4)*cy/2);
                radioButton.Size = new Size(9*cx/2, cy);
                radioButton.CheckedChanged += new EventHandler(LptPortRadioButtonOnCheckChanged);
                if(index == 0)
                    radioButton.Checked = true;
            }
            
            lgbWriteSubAddress = new GroupBox();
            lgbWriteSubAddress.Parent = Lpt;
            lgbWriteSubAddress.Text = "Write Pins";
            lgbWriteSubAddress.Location = new Point(9*cx, 5*cy);
            lgbWriteSubAddress.Size = new Size(7*cx + 1, cy*13/2);
            // Data starts checked and Status is disabled, so only Data and Control can be picked
            // as write targets.
            for(int index = 0; index < 3; index++)
            {
                RadioButton radioButton = new RadioButton();
                radioButton.Parent = lgbWriteSubAddress;
                radioButton.Text = ((ParallelPort.SubAddress)index).ToString();
                radioButton.Location = new Point(cx, (3*index + 4)*cy/2);
                radioButton.Size = new Size(11*cx/2, cy);
                radioButton.CheckedChanged += new EventHandler(LptWriteSubAddressRadioButtonOnCheckChanged);
                if(index == 0)
                    radioButton.Checked = true;
                if(index == 1)
                    radioButton.Enabled = false;
            }
            
            lgbReadSubAddress = new GroupBox();
            lgbReadSubAddress.Parent = Lpt;
            lgbReadSubAddress.Text = "Read Pins";
            lgbReadSubAddress.Location = new Point(17*cx, 5*cy);
            lgbReadSubAddress.Size = new Size(7*cx + 1, cy*13/2);
            for(int index = 0; index < 3; index++)
            {
                RadioButton radioButton = new RadioButton();
                radioButton.Parent = lgbReadSubAddress;
                radioButton.Text = ((ParallelPort.SubAddress)index).ToString();
                radioButton.Location = new Point(cx, (3*index + 4)*cy/2);
                radioButton.Size = new Size(11*cx/2, cy);
                radioButton.CheckedChanged += new EventHandler(LptReadSubAddressRadioButtonOnCheckChanged);
                if(index == 0)
                    radioButton.Checked = true;
            }
            
            lgbWrite = new GroupBox();
            lgbWrite.Parent = Lpt;
            lgbWrite.Text = "Write Base";
            lgbWrite.Location = new Point(cx, 25*cy/2);
            lgbWrite.Size = new Size(7*cx + 1, cy*8);
            for(int index = 0; index < 4; index++)
            {
                RadioButton radioButton = new RadioButton();
                radioButton.Parent = lgbWrite;
                radioButton.Text = ((MessageBase)index).ToString();
                radioButton.Location = new Point(cx, (3*index + 4)*cy/2);
                radioButton.Size = new Size(4*cx, cy);
                radioButton.CheckedChanged += new EventHandler(LptWriteRadioButtonOnCheckChanged);
                radioButton.Checked = true;
            }
            
            lgbRead = new GroupBox();
            lgbRead.Parent = Lpt;
            lgbRead.Text = "Read Base";
            lgbRead.Location = new Point(cx, 43*cy/2);
            lgbRead.Size = new Size(7*cx + 1, cy*8);
            for(int index = 0; index < 4; index++)
            {
                RadioButton radioButton = new RadioButton();
                radioButton.Parent = lgbRead;
                radioButton.Text = ((MessageBase)index).ToString();
                radioButton.Location = new Point(cx, (3*index + 4)*cy/2);
                radioButton.Size = new Size(4*cx, cy);
                radioButton.CheckedChanged += new EventHandler(LptReadRadioButtonOnCheckChanged);
                radioButton.Checked = true;
            }
            
            llblWrite = new Label();
            llblWrite.Parent = Lpt;
            llblWrite.Text = "Write Box";
            llblWrite.Location = new Point(9*cx, 25*cy/2);
            llblWrite.Size = new Size(7*cx + 1, cy);
            
            ltbWrite = new TextBox();
            ltbWrite.Multiline = true;
            ltbWrite.Parent = Lpt;
            ltbWrite.Location = new Point(9*cx, 29*cy/2);
            ltbWrite.Size = new Size(15*cx + 1, 6*cy);
            
            lbtnWrite = new Button();
            lbtnWrite.Parent = Lpt;
            lbtnWrite.Text = "&Write";
            lbtnWrite.Location = new Point(17*cx, 25*cy/2);
            lbtnWrite.Size = new Size(7*cx + 1, 5*cy/4);
            lbtnWrite.Click += new EventHandler(LptWriteButtonOnClick);

            llblRead = new Label();
            llblRead.Parent = Lpt;
            llblRead.Text = "Read Box";
            llblRead.Location = new Point(9*cx, 43*cy/2);
            llblRead.Size = new Size(7*cx + 1, cy);

            ltbRead = new TextBox();
            ltbRead.Multiline = true;
            ltbRead.Parent = Lpt;
            ltbRead.Location = new Point(9*cx, 47*cy/2);
            ltbRead.Size = new Size(15*cx + 1, 6*cy);
            ltbRead.ReadOnly = true;
            
            lbtnClear = new Button();
            lbtnClear.Parent = Lpt;
            lbtnClear.Text = "&Clear";
            lbtnClear.Location = new Point(17*cx, 43*cy/2);
            lbtnClear.Size = new Size(7*cx + 1, 5*cy/4);
            lbtnClear.Click += new EventHandler(LptClearButtonOnClick);
            
            lgbAdvanced = new GroupBox();
            lgbAdvanced.Parent = Lpt;
            lgbAdvanced.Text = "Advanced Settings";
            lgbAdvanced.Location = new Point(25*cx, 5*cy);
            lgbAdvanced.Size = new Size(15*cx + 1, 31*cy/2);

            llblWriteDelay = new Label();
            llblWriteDelay.Parent = lgbAdvanced;
            llblWriteDelay.Text = "W Delay ms";
            llblWriteDelay.TextAlign = ContentAlignment.MiddleLeft;
            llblWriteDelay.Location = new Point(cx, cy);
            llblWriteDelay.Size = new Size(7*cx, 3*cy/2);
            
            ltbWriteDelay = new TextBox();
            ltbWriteDelay.Parent = lgbAdvanced;
            ltbWriteDelay.Text = liDefWDelay.ToString();
            ltbWriteDelay.Location = new Point(8*cx, cy);
            ltbWriteDelay.Size = new Size(6*cx, 3*cy/2);
            ltbWriteDelay.TextChanged += new EventHandler(LptWriteDelayTextBoxOnTextChanged);
            
            llblWriteTO = new Label();
            llblWriteTO.Parent = lgbAdvanced;
            llblWriteTO.Text = "W Time-out ms";
            llblWriteTO.TextAlign = ContentAlignment.MiddleLeft;
            llblWriteTO.Location = new Point(cx, 3*cy);
            llblWriteTO.Size = new Size(7*cx, 3*cy/2);

            ltbWriteTO = new TextBox();
            ltbWriteTO.Parent = lgbAdvanced;
            ltbWriteTO.Text = liDefWTO.ToString();
            ltbWriteTO.Location = new Point(8*cx, 3*cy);
            ltbWriteTO.Size = new Size(6*cx, 3*cy/2);
            ltbWriteTO.TextChanged += new EventHandler(LptWriteTimeoutTextBoxOnTextChanged);
            
            llblReadTO = new Label();
            llblReadTO.Parent = lgbAdvanced;
            llblReadTO.Text = "R Time-out ms";
            llblReadTO.TextAlign = ContentAlignment.MiddleLeft;
            llblReadTO.Location = new Point(cx, 5*cy);
            llblReadTO.Size = new Size(7*cx, 3*cy/2);

            ltbReadTO = new TextBox();
            ltbReadTO.Parent = lgbAdvanced;
            ltbReadTO.Text = liDefRTO.ToString();
            ltbReadTO.Location = new Point(8*cx, 5*cy);
            ltbReadTO.Size = new Size(6*cx, 3*cy/2);
            ltbReadTO.TextChanged += new EventHandler(LptReadTimeoutTextBoxOnTextChanged);

            lbtnDefault = new Button();
            lbtnDefault.Parent = lgbAdvanced;
            lbtnDefault.Text = "Default";
            lbtnDefault.Location = new Point(cx, 15*cy/2);
            lbtnDefault.Size = new Size(13*cx, 5*cy/4);
            lbtnDefault.Click += new EventHandler(LptDefaultButtonOnClick);

            llblBytesToWrite = new Label();
            llblBytesToWrite.Parent = lgbAdvanced;
            llblBytesToWrite.Text = "Bytes to write";
            llblBytesToWrite.Location = new Point(cx, 10*cy);
            llblBytesToWrite.Size = new Size(8*cx, 3*cy/2);
            
            ltbBytesToWrite = new TextBox();
            ltbBytesToWrite.Parent = lgbAdvanced;
            ltbBytesToWrite.Text = 0.ToString();
            ltbBytesToWrite.Location = new Point(9*cx, 10*cy);
            ltbBytesToWrite.Size = new Size(4*cx, 3*cy/2);
            ltbBytesToWrite.ReadOnly = true;
            
            lcbConvertWriteBase = new CheckBox();
            lcbConvertWriteBase.Parent = lgbAdvanced;
            lcbConvertWriteBase.Text = "Convert write text on write base changed";
            lcbConvertWriteBase.Location = new Point(cx, 12*cy);
            lcbConvertWriteBase.Size = new Size(13*cx, 5*cy/2);
            lcbConvertWriteBase.Checked = false;

            lgbStatus = new GroupBox();
            lgbStatus.Parent = Lpt;
            lgbStatus.Text = "Status";
            lgbStatus.Location = new Point(25*cx, 43*cy/2);
            lgbStatus.Size = new Size(15*cx + 1, 8*cy + 1);

            llblStatus = new Label();
            llblStatus.Parent = lgbStatus;
            llblStatus.Text = "[Init_successful]";
            llblStatus.Location = new Point(cx/2, cy);
            llblStatus.Size = new Size(14*cx, 5*cy);
            llblStatus.BorderStyle = BorderStyle.Fixed3D;
            
            lbtnSaveStatus = new Button();
            lbtnSaveStatus.Parent = lgbStatus;
            lbtnSaveStatus.Text = "Save status as text file";
            lbtnSaveStatus.Location = new Point(cx/2, 25*cy/4);
            lbtnSaveStatus.Size = new Size(14*cx, 3*cy/2);
            lbtnSaveStatus.Click += new EventHandler(LptSaveStatusButtonOnClick);

            // Unlike cpnlStatus, this panel is never hidden, since pin polling needs no open port.
            lpnlStatus = new Panel();
            lpnlStatus.Parent = Lpt;
            lpnlStatus.Location = new Point(cx, 30*cy);
            lpnlStatus.Size = new Size(26*cx + 1, 5*cy);
            lpnlStatus.Paint += new PaintEventHandler(LptStatusPanelOnPaint);
            
            lbtnExit = new Button();
            lbtnExit.Parent = Lpt;
            lbtnExit.Text = "E&xit";
            lbtnExit.Location = new Point(30*cx, 30*cy);
            lbtnExit.Size = new Size(10*cx + 1, 5*cy);
            lbtnExit.Click += new EventHandler(LptExitButtonOnClick);

            lInitialized = true;

            return;
        }

        #region COM control events

        /// <summary>
        /// Only the newly checked button changes the port. The button being unchecked also raises
        /// CheckedChanged and is ignored. Its label, such as "COM2", becomes PortName. The group is
        /// disabled while the port is open.
        /// </summary>
        void ComPortRadioButtonOnCheckChanged(object obj, EventArgs ea)
        {
            RadioButton rb = (RadioButton)obj;
            
            if(rb.Checked)
                ComPort.PortName = rb.Text;
        }
        
        void ComDataRadioButtonOnCheckChanged(object obj, EventArgs ea)
        {
            RadioButton rb = (RadioButton)obj;
            
            // Turns the first char of the label, "5" to "8", into the number 5 to 8.
            if(rb.Checked)
                ComPort.DataBits = rb.Text[0] - '0';
        }
        
        void ComStopRadioButtonOnCheckChanged(object obj, EventArgs ea)
        {
            RadioButton rb = (RadioButton)obj;
            
            // A label with no case, here only "0", leaves StopBits unchanged.
            if(rb.Checked)
            switch(rb.Text)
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
        
        void ComParityRadioButtonOnCheckChanged(object obj, EventArgs ea)
        {
            RadioButton rb = (RadioButton)obj;
            
            if(rb.Checked)
            switch(rb.Text)
            {
            case "None":
                ComPort.Parity = Parity.None;
                break;
                
            case "Odd":
                ComPort.Parity = Parity.Odd;
                break;
                
            case "Even":
                ComPort.Parity = Parity.Even;
                break;
                
            case "Mark":
                ComPort.Parity = Parity.Mark;
                break;

            case "Space":
                ComPort.Parity = Parity.Space;
                break;
            }
        }
        
        void ComWriteRadioButtonOnCheckChanged(object obj, EventArgs ea)
        {
            // The old base is kept so the text can be decoded with it before being re-encoded in
            // the new base.
            MessageBase cmbWriteBasePast = cmbWriteBase;
            
            RadioButton rb = (RadioButton)obj;
            
            // The switch runs only for the checked button. The handler still fires for the button
            // being unchecked, and in that call the base stays the same.
            if(rb.Checked)
            switch(rb.Text)
            {
            case "Bin":
                cmbWriteBase = MessageBase.Bin;
                break;
            case "Hex":
                cmbWriteBase = MessageBase.Hex;
                break;
            case "Dec":
                cmbWriteBase = MessageBase.Dec;
                break;
            case "Str":
                cmbWriteBase = MessageBase.Str;
                break;
            }
                
            // Converts the write text through bytes: it is decoded in the old base by ComWriteConv
            // and encoded in the new one by ComReadConv. Hex "41 42" switched to Dec gives "065
            // 066 ". When the base is unchanged the text is only reformatted, so Hex "4142" comes
            // back as "41 42 ". For invalid text, ComWriteConv puts its message in ctbWrite and
            // returns its error string, and that string is then encoded in the new base.
            if(cInitialized && ccbConvertWriteBase.Checked)
                ctbWrite.Text = ComReadConv(ComWriteConv(ctbWrite.Text, cmbWriteBasePast), cmbWriteBase);
            
            return;
        }
        
        void ComReadRadioButtonOnCheckChanged(object obj, EventArgs ea)
        {
            MessageBase cmbReadBasePast = cmbReadBase;
            
            RadioButton rb = (RadioButton)obj;
            
            if(rb.Checked)
            switch(rb.Text)
            {
            case "Bin":
                cmbReadBase = MessageBase.Bin;
                break;
            case "Hex":
                cmbReadBase = MessageBase.Hex;
                break;
            case "Dec":
                cmbReadBase = MessageBase.Dec;
                break;
            case "Str":
                cmbReadBase = MessageBase.Str;
                break;
            }
            
            // The read box is converted on every base change, with no checkbox. It also goes
            // through ComWriteConv, so invalid read text puts that method's message into ctbWrite
            // rather than ctbRead.
            if(cInitialized)
                ctbRead.Text = ComReadConv(ComWriteConv(ctbRead.Text, cmbReadBasePast), cmbReadBase);
            
            return;
        }
        
        void ComWriteBufferTextBoxOnTextChanged(object obj, EventArgs ea)
        {
            // Empty text is skipped because StrToNum reads str[0]. Any other text is parsed char
            // by char and passed to the port.
            if(ctbWriteBuf.Text != string.Empty)
                ComPort.WriteBufferSize = StrToNum(ctbWriteBuf.Text);
        }
        
        void ComWriteTimeoutTextBoxOnTextChanged(object obj, EventArgs ea)
        {
            if(ctbWriteTO.Text != string.Empty)
                try
                {
                    ComPort.WriteTimeout = StrToNum(ctbWriteTO.Text);
                }
                
                catch(ArgumentOutOfRangeException)
                {
                    // A value the setter refuses is replaced by -1 in both the port and the box,
                    // so typing "-5" ends as "-1". A lone "-" parses to 0, and if that is refused
                    // it is left in the box so the user can keep typing a negative number. Setting
                    // Text re-enters this handler with "-1", which is SerialPort's infinite
                    // time-out and is accepted.
                    if(ctbWriteTO.Text != "-")
                    {
                        ComAddStatus("[Timeout_must_be_>0_or_-1]");
                        ctbWriteTO.Text = (ComPort.WriteTimeout = -1).ToString();
                    }
                }
        }
        
        void ComReadBufferTextBoxOnTextChanged(object obj, EventArgs ea)
        {
            if(ctbReadBuf.Text != string.Empty)
                ComPort.ReadBufferSize = StrToNum(ctbReadBuf.Text);
        }
        
        void ComReadTimeoutTextBoxOnTextChanged(object obj, EventArgs ea)
        {
            if(ctbReadTO.Text != string.Empty)
                try
                {
                    ComPort.ReadTimeout = StrToNum(ctbReadTO.Text);
                }

                catch(ArgumentOutOfRangeException)
                {
                    // Same rules as the write time-out: a refused value becomes -1, and a lone "-"
                    // is left alone.
                    if(ctbReadTO.Text != "-")
                    {
                        ComAddStatus("[Timeout_must_be_>0_or_-1]");
                        ctbReadTO.Text = (ComPort.ReadTimeout = -1).ToString();
                    }
                }
        }
        
        void ComWriteButtonOnClick(object obj, EventArgs ea)
        {
            // The text is converted first. An invalid base input comes back as the fixed error
            // string, which is compared here to skip the write.
            string str = ComWriteConv(ctbWrite.Text, cmbWriteBase);
            
            if(str != "Error: Wrong input")
            {
                bool allOK = true;
                bool writeOk = true;
                
                // All three input lines are checked and logged before deciding, so the log shows
                // which of CD, DSR and CTS were missing. Any one of them false stops the write.
                if(!ComPort.CDHolding)
                {
                    ComAddStatus("[Error: CD_is_false]");
                    allOK = false;
                }
                else ComAddStatus("[CD_is_true]");
                
                if(!ComPort.DsrHolding)
                {
                    ComAddStatus("[Error: DSR_is_false]");
                    allOK = false;
                }
                else ComAddStatus("[DSR_is_true]");
                
                if(!ComPort.CtsHolding)
                {
                    ComAddStatus("[Error: CTS_is_false]");
                    allOK = false;
                }
                else ComAddStatus("[CTS_is_true]");
                
                if(!allOK)
                    return;

                ComAddStatus("[Writing_to_output_buffer]");
                
                try
                {
                    // Write sends the converted string through the port's Encoding, which is set
                    // to Latin-1 on open, so each char goes out as one byte.
                    ComPort.Write(str);
                    
                    ComAddStatus("[Writing_finished]");
                }
        
                catch(TimeoutException e)
                {
                    ComAddStatus("[Writing_timed_out]");
                    
                    writeOk = false;
                }
                
                if(writeOk)
                    ComAddStatus("[Sent_" + Math.Min(str.Length, ComPort.WriteBufferSize).ToString() + "_bytes]");
            }
            else ComAddStatus("[Wrong_input]");
        }
        
        /// <summary>
        /// This clears the shown input and also discards any input still waiting in the driver
        /// buffer.
        /// </summary>
        void ComClearButtonOnClick(object obj, EventArgs ea)
        {
            ctbRead.Text = string.Empty;
            ComPort.DiscardInBuffer();
        }
        
        void ComExitButtonOnClick(object obj, EventArgs ea)
        {
            // The line goes only to the in-memory log. It is not saved before Close ends the
            // message loop.
            ComAddStatus("[Exiting]");
            
            Close();
        }
        
        void ComOCPortButtonOnClick(object obj, EventArgs ea)
        {
            if(!copend) {
                // NewLine and Encoding are set again before every open. Latin-1 (code page 28591)
                // maps each char from 0 to 255 to the byte of the same value, so Bin, Hex and Dec
                // values of 128 to 255 go out as typed and come back as they were sent.
                ComPort.NewLine = '\r'.ToString();
                ComPort.Encoding = Encoding.GetEncoding(28591);
                
                try
                {
                    ComAddStatus("[Opening_port]");
                    
                    ComPort.Open();

                    // Bytes left in the driver buffers are dropped right after opening, so the
                    // read box and the lamps start from empty queues.
                    ComPort.DiscardOutBuffer();
                    ComPort.DiscardInBuffer();

                    ComAddStatus("[Opening_port_successful]");

                    // Builds the mode string as baud, data bits, parity initial and stop bits.
                    // 9600, 8 data bits, Parity.None and StopBits.One give "9600-8-N-1".
                    ComPortOpenMode += ComPort.BaudRate.ToString() + '-'
                    +                  ComPort.DataBits.ToString() + '-'
                    +                  ComPort.Parity.ToString()[0] + '-';

                    // StopBits orders None=0, One=1, Two=2 and OnePointFive=3. Values below
                    // OnePointFive are written as their number, and only 1.5 needs text.
                    if(ComPort.StopBits < StopBits.OnePointFive) ComPortOpenMode += ((int)ComPort.StopBits);
                    else                                         ComPortOpenMode += "1.5";
                    
                    cpnlStatus.Show();

                    // Polling starts only now that the port is open, since every tick reads
                    // BytesToRead and the holding properties.
                    ctmr.Start();
                }

                catch(System.IO.IOException e)
                {
                    ComAddStatus("[Opening_port_failed]");
                    
                    // A missing port is told apart by comparing the exception message with that
                    // exact wording for this port name. Any other IOException is reported as
                    // incorrect settings.
                    if(e.Message == "The port '" + ComPort.PortName + "' does not exist.")
                        ComAddStatus("[No_" + ComPort.PortName + "_port_found]");
                    else
                        ComAddStatus("[Incorrect_settings]");
                    
                    return;
                }

                // A port that another program holds is refused with this, not an IOException.
                catch(UnauthorizedAccessException)
                {
                    ComAddStatus("[Opening_port_failed]");
                    ComAddStatus("[Access_to_" + ComPort.PortName + "_denied]");

                    return;
                }
            }
            
            else
            {
                try
                {
                    ComAddStatus("[Closing_port]");
                
                    // Closing resets the mode prefix, hides the lamps and stops polling, which
                    // returns the COM panel to its state before the open.
                    ComPort.Close();

                    ComPortOpenMode = "Port Mode: ";
                    
                    cpnlStatus.Hide();

                    ctmr.Stop();

                    ComAddStatus("[Closing_port_successful]");
                }
        
                catch(Exception e)
                {
                    ComAddStatus("[Closing_port_failed]");

                    // A failure to close is shown in full in a dialog. The early return leaves
                    // copend and the controls as they were.
                    MessageBox.Show(e.ToString());
                    
                    return;
                }
            }
            
            // Each control is flipped rather than set, so it must start in step with copend. While
            // closed, the settings controls are enabled and the I/O area disabled; while open it
            // is the reverse.
            cgbPort.Enabled = !cgbPort.Enabled;
            cgbDataBits.Enabled = !cgbDataBits.Enabled;
            cgbStopBits.Enabled = !cgbStopBits.Enabled;
            cgbParity.Enabled = !cgbParity.Enabled;
            ccmbBaud.Enabled = !ccmbBaud.Enabled;
            
            cgbWrite.Enabled = !cgbWrite.Enabled;
            cgbRead.Enabled = !cgbRead.Enabled;

            clblWrite.Enabled = !clblWrite.Enabled;
            clblRead.Enabled = !clblRead.Enabled;
            
            cbtnWrite.Enabled =! cbtnWrite.Enabled;
            cbtnClear.Enabled =! cbtnClear.Enabled;
        
            ctbWrite.Enabled = !ctbWrite.Enabled;
            ctbRead.Enabled = !ctbRead.Enabled;

            ctbWriteBuf.Enabled = !ctbWriteBuf.Enabled;
            ctbReadBuf.Enabled = !ctbReadBuf.Enabled;
            ctbWriteTO.Enabled = !ctbWriteTO.Enabled;
            ctbReadTO.Enabled = !ctbReadTO.Enabled;
            
            cbtnDefault.Enabled = !cbtnDefault.Enabled;
            
            // Flipped last, and only after the port call above has succeeded.
            copend = !copend;
            
            return;
        }

        void ComSwitchButtonOnClick(object obj, EventArgs ea)
        {
            ComAddStatus("[Switching_to_LPT]");
            
            // The port stays open while the LPT panel is shown; only lamp polling stops.
            // DataReceived keeps appending to the hidden read box.
            if(ctmr.Enabled)
                ctmr.Stop();
            
            Com.Hide();
            // Shrinks the form to fit the 38-row LPT panel. With cx = 12 the height is 153 * 12 /
            // 4 = 459 pixels.
            this.Height = 153 * cx / 4;
            Lpt.Show();
            
            ltmr.Start();
            LptReadTimer.Start();

            ComAddStatus("[Switching_finished]");
        
            return;
        }
        
        void ComDefaultButtonOnClick(object obj, EventArgs ea)
        {
            ComAddStatus("[Setting_default_settings]");
            
            // Each assignment sets the port first and then the box. Changing the box Text fires
            // its TextChanged handler, which sets the same value on the port again.
            ctbWriteBuf.Text = (ComPort.WriteBufferSize = ciDefWBufSize).ToString();
            ctbWriteTO  .Text = (ComPort.WriteTimeout = ciDefWTO).ToString();
            ctbReadBuf  .Text = (ComPort.ReadBufferSize = ciDefRBufSize).ToString();
            ctbReadTO   .Text = (ComPort.ReadTimeout = ciDefRTO).ToString();
            
            ComAddStatus("[Default_settings_set]");
        }

        /// <summary>
        /// The status is written to cstrLogPath, the file that ComAddStatus also saves to, so each
        /// save replaces the COM log written there before.
        /// </summary>
        void ComSaveStatusButtonOnClick(object obj, EventArgs ea)
        {
            // Null slots concatenate as empty strings, so the file always has 1024 lines, blank
            // after the last logged one.
            string savebuf = string.Empty;
            
            for(int ctr = 0; ctr < 1024; ctr++)
                savebuf += castrStatusLines[ctr] + '\n';
            
            System.IO.File.WriteAllText(cstrLogPath, savebuf);
            
            // The array is replaced and ciLastLine starts again at 0, as when a full buffer is
            // saved.
            castrStatusLines = new string[1024];
            ciLastLine = 0;
            
            clblStatus.Text  = "[Log_saved_" + cstrLogPath + "]\n";
            clblStatus.Text += "[Log_buffer_cleared]\n";
        }

        void ComBaudComboBoxOnChanged(object obj, EventArgs ea)
        {
            // Empty text is skipped; StrToNum turns the digits into the baud rate.
            if(ccmbBaud.Text != string.Empty)
                ComPort.BaudRate = StrToNum(ccmbBaud.Text);
        }

        void SerialOnDataRecieved(object obj, EventArgs ea)
        {
            // The port raises this on a worker thread, so it runs again on the form's thread, the
            // only one that may change the read box and the status log. By then the user may have
            // closed the port, and there is nothing left to read.
            if(InvokeRequired)
            {
                BeginInvoke(new EventHandler(SerialOnDataRecieved), obj, ea);
                return;
            }
            if(!ComPort.IsOpen)
                return;

            try
            {
                ComAddStatus("[Reading_the_input_buffer]");
                
                // Reads as many chars as BytesToRead reports at this moment. With the Latin-1
                // encoding set on open, each byte is one char.
                int size = ComPort.BytesToRead;
                
                char[] temp = new char[size];
                ((SerialPort)obj).Read(temp, 0, size);
                // The chars are encoded in the current read base and appended. Text shown earlier
                // keeps the base it was added in until the base is changed.
                ctbRead.Text += ComReadConv(new string(temp), cmbReadBase);

                ComAddStatus("[Reading_finished]");
                // Logs the char count as a bare number.
                ComAddStatus(size.ToString());
            }

            catch(TimeoutException e) {ComAddStatus("[Reading_timed_out]");}
            
            return;
        }

        void ComStatusPanelOnPaint(object obj, EventArgs ea)
        {
            // This draws through a new Graphics on the panel rather than the one passed with the
            // event. It is disposed at the end of the method, with the pen and the path.
            Graphics g = ((Panel)obj).CreateGraphics();

            // Builds a rounded outline from a top line, a right arc, a bottom line back and a left
            // arc, closed into one figure. The y values are offset by 7*cy/2 so the outline sits
            // below the mode text.
            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            
            Pen blackPen = new Pen(Color.DarkSlateGray, 3);
            
            Brush[] customBrush = {Brushes.Red, Brushes.Lime};
            Pen[]   customPen   = {Pens.DarkRed, Pens.DarkGreen};

            path.AddLine          (40,  7*cy/2 +  5, 150, 7*cy/2 +  5);
            path.AddArc(new Rectangle(140, 7*cy/2 +  5,  25, 25), -90, 135);
            path.AddLine          (149, 7*cy/2 + 38,  41, 7*cy/2 + 38);
            path.AddArc(new Rectangle( 25, 7*cy/2 +  5,  25, 25), -225, 135);
            path.CloseAllFigures();

            // Anti-aliasing with a half-pixel offset smooths the arcs and circles.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

            g.DrawPath(blackPen, path);

            // The mode string is drawn one grid unit in from the top left. The panel is hidden
            // while the port is closed, so only the full mode string is ever seen.
            g.DrawString(ComPortOpenMode, Font, Brushes.DarkSlateGray, cx, cy);

            // Top-row labels sit just above their lamps, which are drawn from x = 40 at roughly
            // 24-pixel spacing.
            g.DrawString("CD" , Font, Brushes.DarkSlateGray, 38,       2*cy + 8);
            g.DrawString("RD" , Font, Brushes.DarkSlateGray, 62,       2*cy + 8);
            g.DrawString("TD" , Font, Brushes.DarkSlateGray, 87,       2*cy + 8);
            g.DrawString("DTR", Font, Brushes.DarkSlateGray, 109,      2*cy + 8);
            g.DrawString("GND", Font, Brushes.DarkSlateGray, 133,      2*cy + 8);

            g.DrawString("DSR", Font, Brushes.DarkSlateGray, 46,  38 + 7*cy/2);
            g.DrawString("RTS", Font, Brushes.DarkSlateGray, 71,  38 + 7*cy/2);
            g.DrawString("CTS", Font, Brushes.DarkSlateGray, 97,  38 + 7*cy/2);
            g.DrawString("RI" , Font, Brushes.DarkSlateGray, 124, 38 + 7*cy/2);

          // Each lamp takes the bit from ComTimerOnTick: 0x40 (CD) is at x = 40, 0x10 (bytes to
          // read) under RD at 64, 0x20 (bytes to write) under TD at 89 and 0x08 (DTR) at 114. A bit
          // value of 0 picks red and 1 picks lime.
          g.FillEllipse(customBrush[(ComPortState & 0x40) >> 6],
                        new Rectangle(40,  7*cy/2 +  8, 12, 12));
          g.DrawEllipse(customPen  [(ComPortState & 0x40) >> 6],
                        new Rectangle(40,  7*cy/2 +  8, 12, 12));

          g.FillEllipse(customBrush[(ComPortState & 0x20) >> 5],
                        new Rectangle(89,  7*cy/2 +  8, 12, 12));
          g.DrawEllipse(customPen  [(ComPortState & 0x20) >> 5],
                        new Rectangle(89,  7*cy/2 +  8, 12, 12));

          g.FillEllipse(customBrush[(ComPortState & 0x10) >> 4],
                        new Rectangle(64,  7*cy/2 +  8, 12, 12));
          g.DrawEllipse(customPen  [(ComPortState & 0x10) >> 4],
                        new Rectangle(64,  7*cy/2 +  8, 12, 12));

          g.FillEllipse(customBrush[(ComPortState & 0x08) >> 3],
                        new Rectangle(114, 7*cy/2 +  8, 12, 12));
          g.DrawEllipse(customPen  [(ComPortState & 0x08) >> 3],
                        new Rectangle(114, 7*cy/2 +  8, 12, 12));

        // The GND lamp at x = 138 has no bit and is always black.
        g.FillEllipse(Brushes.Black,
                      new Rectangle(138, 7*cy/2 +  8, 12, 12));
        g.DrawEllipse(Pens.Black,
                      new Rectangle(138, 7*cy/2 +  8, 12, 12));

          // Bottom row: 0x04 (DSR) at x = 52, 0x02 (RTS) at 76 and 0x01 (CTS) at 102, coloured the
          // same way as the top row.
          g.FillEllipse(customBrush[(ComPortState & 0x04) >> 2],
                        new Rectangle(52,  7*cy/2 + 23, 12, 12));
          g.DrawEllipse(customPen  [(ComPortState & 0x04) >> 2],
                        new Rectangle(52,  7*cy/2 + 23, 12, 12));

          g.FillEllipse(customBrush[(ComPortState & 0x02) >> 1],
                        new Rectangle(76,  7*cy/2 + 23, 12, 12));
          g.DrawEllipse(customPen  [(ComPortState & 0x02) >> 1],
                        new Rectangle(76,  7*cy/2 + 23, 12, 12));

          // Bit 0 needs no shift, so the mask alone gives the array index.
          g.FillEllipse(customBrush[ComPortState & 0x01],
                        new Rectangle(102, 7*cy/2 + 23, 12, 12));
          g.DrawEllipse(customPen  [ComPortState & 0x01],
                        new Rectangle(102, 7*cy/2 + 23, 12, 12));

        // The RI lamp is drawn black with no bit, since ComTimerOnTick does not read the ring
        // line.
        g.FillEllipse(Brushes.Black,
                      new Rectangle(126, 7*cy/2 + 23, 12, 12));
        g.DrawEllipse(Pens.Black,
                      new Rectangle(126, 7*cy/2 + 23, 12, 12));

            // Only the Graphics, the pen and the path are disposed. The brushes and pens in the
            // arrays are shared system objects.
            g.Dispose();
            blackPen.Dispose();
            path.Dispose();
        }

        /// <summary>
        /// Runs every 100 ms while the port is open and the COM panel is shown. It refreshes the
        /// byte count, rebuilds the line-state field, and invalidates the panel only when a bit has
        /// changed.
        /// </summary>
        void ComTimerOnTick(object obj, EventArgs ea)
        {
            // The converted write text is computed twice per tick, and the box is assigned only
            // when the count differs. If the text is invalid in the current base, ComWriteConv
            // replaces the write box text with its message, and the count shows 18, the length of
            // its error string.
            if(ctbBytesToWrite.Text != ComWriteConv(ctbWrite.Text, cmbWriteBase).Length.ToString())
                ctbBytesToWrite.Text = ComWriteConv(ctbWrite.Text, cmbWriteBase).Length.ToString();

            // For example, CTS, DSR and CD held, RTS and DTR on and both queues empty give 1 + 2 +
            // 4 + 8 + 64 = 0x4F.
            byte thisComPortState = 0;
            
            thisComPortState |= (byte)((ComPort.CtsHolding ? 1 : 0) << 0);
            thisComPortState |= (byte)((ComPort.RtsEnable ? 1 : 0)  << 1);
            thisComPortState |= (byte)((ComPort.DsrHolding ? 1 : 0) << 2);
            thisComPortState |= (byte)((ComPort.DtrEnable ? 1 : 0)  << 3);
            thisComPortState |= (byte)((ComPort.BytesToRead > 0 ? 1 : 0)  << 4);
            thisComPortState |= (byte)((ComPort.BytesToWrite > 0 ? 1 : 0) << 5);
            thisComPortState |= (byte)((ComPort.CDHolding ? 1 : 0)        << 6);

            // An unchanged state skips the repaint, so the panel redraws only on transitions.
            if(thisComPortState == ComPortState) return;

            ComPortState = thisComPortState;
            cpnlStatus.Invalidate();
        }

        #endregion  //  #region COM control events

        #region LPT control events

        void LptPortRadioButtonOnCheckChanged(object obj, EventArgs ea)
        {
            RadioButton rb = (RadioButton)obj;

            if(rb.Checked)
            {
                // The label, for example "LPT2", is passed as PortName.
                LptPort.PortName = rb.Text;
            }
        }

        void LptWriteSubAddressRadioButtonOnCheckChanged(object obj, EventArgs ea)
        {
            RadioButton rb = (RadioButton)obj;
            
            // Unlike the COM handlers, this switch has no Checked test. It runs for the button
            // being unchecked as well as for the one being checked.
            switch(rb.Text)
            {
            case "Data":
                LptPort.WriteSubAddress = ParallelPort.SubAddress.Data;
                break;
                
            case "Status":
                LptPort.WriteSubAddress = ParallelPort.SubAddress.Status;
                break;
                
            case "Control":
                LptPort.WriteSubAddress = ParallelPort.SubAddress.Control;
                break;
            }
        }

        void LptReadSubAddressRadioButtonOnCheckChanged(object obj, EventArgs ea)
        {
            RadioButton rb = (RadioButton)obj;

            switch(rb.Text)
            {
            case "Data":
                LptPort.ReadSubAddress = ParallelPort.SubAddress.Data;
                break;
                
            case "Status":
                LptPort.ReadSubAddress = ParallelPort.SubAddress.Status;
                break;
                
            case "Control":
                LptPort.ReadSubAddress = ParallelPort.SubAddress.Control;
                break;
            }
        }

        void LptWriteRadioButtonOnCheckChanged(object obj, EventArgs ea)
        {
            MessageBase lmbWriteBasePast = lmbWriteBase;
            
            RadioButton rb = (RadioButton)obj;
            
            switch(rb.Text)
            {
            case "Bin":
                lmbWriteBase = MessageBase.Bin;
                break;
            case "Hex":
                lmbWriteBase = MessageBase.Hex;
                break;
            case "Dec":
                lmbWriteBase = MessageBase.Dec;
                break;
            case "Str":
                lmbWriteBase = MessageBase.Str;
                break;
            }
            
            // Same decode-then-encode as ComWriteRadioButtonOnCheckChanged, using the LPT
            // converters and boxes.
            if(lInitialized && lcbConvertWriteBase.Checked)
                ltbWrite.Text = LptReadConv(LptWriteConv(ltbWrite.Text, lmbWriteBasePast), lmbWriteBase);
        }

        /// <summary>
        /// Changing the read base affects only data appended later. Unlike the COM panel, text
        /// already in ltbRead is not converted.
        /// </summary>
        void LptReadRadioButtonOnCheckChanged(object obj, EventArgs ea)
        {
            RadioButton rb = (RadioButton)obj;
            
            switch(rb.Text)
            {
            case "Bin":
                lmbReadBase = MessageBase.Bin;
                break;
            case "Hex":
                lmbReadBase = MessageBase.Hex;
                break;
            case "Dec":
                lmbReadBase = MessageBase.Dec;
                break;
            case "Str":
                lmbReadBase = MessageBase.Str;
                break;
            }
        }
        
        void LptSwitchButtonOnClick(object obj, EventArgs ea)
        {
            LptAddStatus("[Switching_to_COM]");
            
            Lpt.Hide();
            // Restores the COM height with the same formula the constructor uses.
            this.Height = 99 * cx / 2;
            
            ltmr.Stop();
            LptReadTimer.Stop();
            
            // ctmr runs only for an open port, which matches the open and close branches of
            // ComOCPortButtonOnClick.
            if(ComPort.IsOpen)
                ctmr.Start();
            
            Com.Show();
            
            LptAddStatus("[Switching_finished]");
        }
        
        void LptWriteButtonOnClick(object obj, EventArgs ea)
        {
            // No line states are checked before writing; only the conversion result decides
            // whether the write happens.
            string str = LptWriteConv(ltbWrite.Text, lmbWriteBase);
            
            if(str != "Error: Wrong input")
            {
                bool writeOk = true;

                LptAddStatus("[Writing_to_LPT_port]");
                
                try
                {
                    LptPort.Write(str);

                    LptAddStatus("[Writing_finished]");
                }
        
                catch(TimeoutException e)
                {
                    LptAddStatus("[Writing_timed_out]");

                    writeOk = false;
                }

                if(writeOk)
                    LptAddStatus("[Sent_" + str.Length + "_bytes]");
            }
            else LptAddStatus("[Wrong_input]");
        }
        
        void LptClearButtonOnClick(object obj, EventArgs ea)
        {
            // Only the box is cleared. Unlike ComClearButtonOnClick, no port buffer is discarded
            // here.
            ltbRead.Text = string.Empty;
        }

        void LptDefaultButtonOnClick(object obj, EventArgs ea)
        {
            // As on the COM panel, each Text assignment re-enters its TextChanged handler with the
            // value just set.
            ltbWriteDelay.Text = (LptPort.WriteDelay = liDefWDelay).ToString();
            ltbWriteTO   .Text = (LptPort.WriteTimeout = liDefWTO).ToString();
            ltbReadTO    .Text = (LptPort.ReadTimeout = liDefRTO).ToString();
        }

        void LptSaveStatusButtonOnClick(object obj, EventArgs ea)
        {
            // Same save and reset as ComSaveStatusButtonOnClick, written to lstrLogPath.
            string savebuf = string.Empty;
            
            for(int ctr = 0; ctr < 1024; ctr++)
                savebuf += lastrStatusLines[ctr] + '\n';
            
            System.IO.File.WriteAllText(lstrLogPath, savebuf);
            
            lastrStatusLines = new string[1024];
            liLastLine = 0;
            
            llblStatus.Text  = "[Log_saved_" + lstrLogPath + "]\n";
            llblStatus.Text += "[Log_buffer_cleared]\n";
        }

        void LptExitButtonOnClick(object obj, EventArgs ea)
        {
            Close();
        }

        void LptWriteDelayTextBoxOnTextChanged(object obj, EventArgs ea)
        {
            if(ltbWriteDelay.Text != string.Empty)
                try
                {
                    LptPort.WriteDelay = StrToNum(ltbWriteDelay.Text);
                }
                
                catch(ArgumentOutOfRangeException)
                {
                    // If the setter throws ArgumentOutOfRangeException, the same rules as the COM
                    // time-out boxes apply: -1 goes into the port and the box, except when the
                    // text is a lone "-".
                    if(ltbWriteDelay.Text != "-")
                    {
                        LptAddStatus("[Delay_must_be_>0_or_-1]");
                        ltbWriteDelay.Text = (LptPort.WriteDelay = -1).ToString();
                    }
                }
        }

        void LptWriteTimeoutTextBoxOnTextChanged(object obj, EventArgs ea)
        {
            if(ltbWriteTO.Text != string.Empty)
                try
                {
                    LptPort.WriteTimeout = StrToNum(ltbWriteTO.Text);
                }
                
                catch(ArgumentOutOfRangeException)
                {
                    if(ltbWriteTO.Text != "-")
                    {
                        LptAddStatus("[Timeout_must_be_>0_or_-1]");
                        ltbWriteTO.Text = (LptPort.WriteTimeout = -1).ToString();
                    }
                }
        }

        void LptReadTimeoutTextBoxOnTextChanged(object obj, EventArgs ea)
        {
            if(ltbReadTO.Text != string.Empty)
                try
                {
                    LptPort.ReadTimeout = StrToNum(ltbReadTO.Text);
                }
                
                catch(ArgumentOutOfRangeException)
                {
                    if(ltbReadTO.Text != "-")
                    {
                        LptAddStatus("[Timeout_must_be_>0_or_-1]");
                        ltbReadTO.Text = (LptPort.ReadTimeout = -1).ToString();
                    }
                }
        }

        /// <summary>
        /// Draws a rounded outline with pin numbers, pin labels and one lamp per pin. It uses a new
        /// Graphics the same way as the COM panel and reads the pin field from LptTimerOnTick.
        /// </summary>
        void LptStatusPanelOnPaint(object obj, EventArgs ea)
        {
            Graphics g = ((Panel)obj).CreateGraphics();

            System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            
            Pen blackPen = new Pen(Color.DarkSlateGray, 3);

            Brush[] customBrush = {Brushes.Red, Brushes.Lime};
            Pen[]   customPen   = {Pens.DarkRed, Pens.DarkGreen};

            path.AddLine          ( 20, 3*cy/2, 320, 3*cy/2);
            path.AddArc(new Rectangle(310, 3*cy/2,  25, 25), -90, 135);
            path.AddLine          (319, 3*cy/2 + 33,  21, 3*cy/2 + 33);
            path.AddArc(new Rectangle(  5, 3*cy/2,  25, 25), -225, 135);
            path.CloseAllFigures();

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;

            g.DrawPath(blackPen, path);

            // A bold copy of the form font for the pin numbers, disposed at the end.
            Font tmpFont = new Font(Font, FontStyle.Bold);
            // Corner pin numbers: 13 and 1 at the ends of the top row, 25 and 14 at the ends of
            // the bottom row.
            g.DrawString("13", tmpFont, Brushes.DarkSlateBlue,
                          0,  0);
            g.DrawString(" 1", tmpFont, Brushes.DarkSlateBlue, 
                          323, 0);
            g.DrawString("25", tmpFont, Brushes.DarkSlateBlue, 
                          5,  50);
            g.DrawString("14", tmpFont, Brushes.DarkSlateBlue, 
                          318,  50);


            // From right to left the top labels follow pins 1 to 13: C0 at 306, D0 to D7 in
            // 24-pixel steps from 282 down to 114, then S6, S7, S5 and S4 from 90 down to 18. Each
            // label sits two pixels left of its lamp.
            g.DrawString("C0", Font, Brushes.Green, 
                         306,  3);
            
            for(int index = 0; index < 8; index++) 
                g.DrawString("D" + index.ToString(), Font, Brushes.Red,
                              282 - 24*index,  3);
            for(int index = 6; index < 8; index++) 
                g.DrawString("S" + index.ToString(), Font, Brushes.Blue,
                              90  - 24*(index - 6), 3);
            for(int index = 5; index >= 4; index--) 
                g.DrawString("S" + index.ToString(), Font, Brushes.Blue,
                              42  - 24*(5 - index), 3);
            
            // From right to left the bottom labels follow pins 14 to 25: C1 at 294, S3 at 270, C2
            // and C3 at 246 and 222, then G0 to G7 from 198 down to 30.
            for(int index = 0; index < 8; index++)
                g.DrawString("G" + index.ToString(), Font, Brushes.DarkSlateGray,
                              198 - 24*index,  33 + 3*cy/2);
            for(int index = 2; index < 4; index++)
                g.DrawString("C" + index.ToString(), Font, Brushes.Green,
                              246 - 24*(index - 2), 33 + 3*cy/2);
            
            g.DrawString("C1", Font, Brushes.Green,
                              294, 33 + 3*cy/2);
            g.DrawString("S3", Font, Brushes.Blue,
                              270, 33 + 3*cy/2);
            
            // Top-row lamps for pins 1 to 13. Loop index i reads bit i - 8 (16 down to 4) and
            // draws at x = 20 + (i - 12) * 24, so pin 1 (bit 16) lands at x = 308 and pin 13 (bit
            // 4) at x = 20. Because - binds tighter than >>, the masked bit is shifted down to 0
            // or 1 for the array index.
            for(int index = 24; index >= 12; index--) {
              g.FillEllipse(customBrush[(LptPortState & (1 << (index - 8))) >> index - 8],
                            new Rectangle(20 + (index - 12)*24, 3*cy/2 + 3,  12, 12));
              g.DrawEllipse(customPen  [(LptPortState & (1 << (index - 8))) >> index - 8],
                            new Rectangle(20 + (index - 12)*24, 3*cy/2 + 3,  12, 12));
            }
              
            // Pins 14 to 17 are in bits 3 to 0 and are drawn at x = 32 + i * 24, from 296 for pin
            // 14 down to 224 for pin 17.
            for(int index = 11; index >= 8; index--) {
              g.FillEllipse(customBrush[(LptPortState & (1 << (index - 8))) >> index - 8],
                            new Rectangle(32 + index*24, 3*cy/2 + 18,  12, 12));
              g.DrawEllipse(customPen  [(LptPortState & (1 << (index - 8))) >> index - 8],
                            new Rectangle(32 + index*24, 3*cy/2 + 18,  12, 12));
            }

            // The eight ground positions have no bits and are drawn black, from x = 200 down to
            // 32.
            for(int index = 7; index >= 0; index--) {
              g.FillEllipse(Brushes.Black,
                            new Rectangle(32 + index*24, 3*cy/2 + 18,  12, 12));
              g.DrawEllipse(Pens.Black,
                            new Rectangle(32 + index*24, 3*cy/2 + 18,  12, 12));
            }
            
        g.Dispose();
        tmpFont.Dispose();
        blackPen.Dispose();
        path.Dispose();
        }

        /// <summary>
        /// Runs every 100 ms while the LPT panel is shown. Like the COM tick, it refreshes the byte
        /// count and repaints only when the pin field changes.
        /// </summary>
        void LptTimerOnTick(object obj, EventArgs ea)
        {
            if(ltbBytesToWrite.Text != LptWriteConv(ltbWrite.Text, lmbWriteBase).Length.ToString())
                ltbBytesToWrite.Text = LptWriteConv(ltbWrite.Text, lmbWriteBase).Length.ToString();

            int thisLptPortState = 0;
            
            // Pin p goes to bit 17 - p, so pin 1 is bit 16 and pin 17 is bit 0. Pins 1 and 17
            // alone true give 0x10001.
            for(int index = 1; index <= 17; index++)
                thisLptPortState |= (LptPort.GetPin(index) ? 1 : 0) << (17 - index);

            if(thisLptPortState == LptPortState) return;

            LptPortState = thisLptPortState;
            lpnlStatus.Invalidate();
        }
        
        /// <summary>
        /// Reads only while GetPin(1) is true, so data is pulled on every tick for as long as that
        /// pin stays set.
        /// </summary>
        void LptReadTimerOnTick(object obj, EventArgs ea)
        {
            if(LptPort.GetPin(1))
            {
                string str = string.Empty;
                try
                {
                    str = LptPort.Read();
                }
        
                catch(TimeoutException e) {LptAddStatus("[Reading_timed_out]");}

                // After a time-out, str is still empty and the append adds nothing.
                ltbRead.Text += LptReadConv(str, lmbReadBase);
            }
            return;
        }

        #endregion  //  #region LPT control events

        #region conversions

        /// <summary>
        /// Turns write-box text into a string of byte-valued chars for the chosen base. Spaces, CR
        /// and LF are skipped; Bin takes 8 digits per byte, Hex 2 and Dec 3, and digits left over
        /// after the last full group are dropped. At the first invalid char it puts a message in
        /// ctbWrite and returns "Error: Wrong input", which callers test for. Str passes the text
        /// through unchanged.
        /// </summary>
        string ComWriteConv(string str, MessageBase convbase)
        {
            string result = string.Empty;
            byte tmpByte = 0;
            
            switch(convbase)
            {
            case MessageBase.Bin:
                for(int index = 0, count = 0; index < str.Length; index++)
                {
                    if(str[index] != ' ' && str[index] != '\n' && str[index] != '\r')
                    {
                        if(str[index] != '0' && str[index] != '1')
                        {
                            ctbWrite.Text = "Not binary!";
                            return "Error: Wrong input";
                        }
                    
                        // Shifting a byte yields an int, which the compound assignment narrows
                        // back to a byte. The reset after each group keeps groups apart, so
                        // "01000001" builds 0x41, 'A', and "101" alone gives an empty result.
                        tmpByte <<= 1;
                        tmpByte |= (byte)(str[index] - '0');
                        
                        if((count + 1) % 8 == 0)
                        {
                            result += ((char)tmpByte).ToString();
                            tmpByte = 0;
                        }
                        
                        count++;
                    }
                }
                break;
                
            case MessageBase.Hex:
                for(int index = 0, count = 0; index < str.Length; index++)
                {
                    if(str[index] != ' ' && str[index] != '\n' && str[index] != '\r')
                    {
                        if(!((str[index] >= '0' && str[index] <= '9') ||
                             (str[index] >= 'A' && str[index] <= 'F') ||
                             (str[index] >= 'a' && str[index] <= 'f')))
                        {
                            ctbWrite.Text = "Not heximal!";
                            return "Error: Wrong input";
                        }
                        
                        tmpByte <<= 4;
                        
                        if(str[index] >= '0' && str[index] <= '9')
                            tmpByte |= (byte)(str[index] - '0');
                        if(str[index] >= 'A' && str[index] <= 'F')
                            tmpByte |= (byte)(str[index] - 'A' + 10);
                        if(str[index] >= 'a' && str[index] <= 'f')
                            tmpByte |= (byte)(str[index] - 'a' + 10);
                            
                        // Each pair forms one byte, high nibble first, so "4a" gives 0x4A. A final
                        // odd digit is dropped.
                        if((count + 1) % 2 == 0)
                        {
                            result += ((char)tmpByte).ToString();
                            tmpByte = 0;
                        }
                        
                        count++;
                    }
                }
                break;

            case MessageBase.Dec:
                for(int index = 0, count = 0; index < str.Length; index++)
                {
                    if(str[index] != ' ' && str[index] != '\n' && str[index] != '\r')
                    {
                        if(str[index] < '0' || str[index] > '9')
                        {
                            ctbWrite.Text = "Not decimal!";
                            return "Error: Wrong input";
                        }

                        // Byte arithmetic keeps only the low 8 bits. "065" gives 65, but "300"
                        // reaches 30 * 10 = 300, which is stored as 44.
                        tmpByte *= 10;
                        tmpByte += (byte)(str[index] - '0');
                        
                        if((count + 1) % 3 == 0)
                        {
                            result += ((char)tmpByte).ToString();
                            tmpByte = 0;
                        }
                        
                        count++;
                    }
                }
                break;

            case MessageBase.Str:
                result = str;
                break;
            }
            
            return result;   
        }

        /// <summary>
        /// The inverse of ComWriteConv. Each char becomes 8 bits, 2 hex digits or a 3-digit
        /// decimal, each followed by a space, and Str returns the input unchanged. Bin and Hex show
        /// only the low 8 bits of a char.
        /// </summary>
        string ComReadConv(string str, MessageBase convbase)
        {
            string result = string.Empty;
            
            switch(convbase)
            {
            case MessageBase.Bin:
                for(int index = 0; index < str.Length; index++)
                {
                    for(int ctr = 7; ctr >= 0; ctr--)
                        result += (str[index] & (1 << ctr)) > 0 ? '1' : '0';
                        
                    result += ' ';
                }
                break;

            case MessageBase.Hex:
                for(int index = 0; index < str.Length; index++)
                {
                    // strHex maps a nibble to its digit, so 0x4A gives "4A ".
                    result += strHex[(str[index] & 0xF0) >>  4];
                    result += strHex[(str[index] & 0x0F)];
                    result += ' ';
                }
                break;

            case MessageBase.Dec:
                for(int index = 0; index < str.Length; index++)
                {
                    // Pads to three digits: 7 gives "007 ", 65 gives "065 " and 200 stays "200 ".
                    // Three digits is the group width ComWriteConv reads back in Dec.
                    if (str[index] < 10)
                        result += '0';

                    if (str[index] < 100)
                        result += '0';
                            
                    result += (int)str[index];
                    result += ' ';
                }
                break;

            case MessageBase.Str:
                result = str;
                break;
            }
            
            return result;
        }

        /// <summary>
        /// Same conversion as ComWriteConv, except that its error messages go into ltbWrite.
        /// </summary>
        string LptWriteConv(string str, MessageBase convbase)
        {
            string result = string.Empty;
            byte tmpByte = 0;
            
            switch(convbase)
            {
            case MessageBase.Bin:
                for(int index = 0, count = 0; index < str.Length; index++)
                {
                    if(str[index] != ' ' && str[index] != '\n' && str[index] != '\r')
                    {
                        if(str[index] != '0' && str[index] != '1')
                        {
                            ltbWrite.Text = "Not binary!";
                            return "Error: Wrong input";
                        }
                    
                        tmpByte <<= 1;
                        tmpByte |= (byte)(str[index] - '0');
                        
                        if((count + 1) % 8 == 0)
                        {
                            result += ((char)tmpByte).ToString();
                            tmpByte = 0;
                        }
                        
                        count++;
                    }
                }
                break;
                
            case MessageBase.Hex:
                for(int index = 0, count = 0; index < str.Length; index++)
                {
                    if(str[index] != ' ' && str[index] != '\n' && str[index] != '\r')
                    {
                        if(!((str[index] >= '0' && str[index] <= '9') ||
                             (str[index] >= 'A' && str[index] <= 'F') ||
                             (str[index] >= 'a' && str[index] <= 'f')))
                        {
                            ltbWrite.Text = "Not heximal!";
                            return "Error: Wrong input";
                        }
                        
                        tmpByte <<= 4;
                        
                        if(str[index] >= '0' && str[index] <= '9')
                            tmpByte |= (byte)(str[index] - '0');
                        if(str[index] >= 'A' && str[index] <= 'F')
                            tmpByte |= (byte)(str[index] - 'A' + 10);
                        if(str[index] >= 'a' && str[index] <= 'f')
                            tmpByte |= (byte)(str[index] - 'a' + 10);
                            
                        if((count + 1) % 2 == 0)
                        {
                            result += ((char)tmpByte).ToString();
                            tmpByte = 0;
                        }
                        
                        count++;
                    }
                }
                break;

            case MessageBase.Dec:
                for(int index = 0, count = 0; index < str.Length; index++)
                {
                    if(str[index] != ' ' && str[index] != '\n' && str[index] != '\r')
                    {
                        if(str[index] < '0' || str[index] > '9')
                        {
                            ltbWrite.Text = "Not decimal!";
                            return "Error: Wrong input";
                        }

                        // As in ComWriteConv, only the low 8 bits survive, so "256" goes 2, 25,
                        // then 250 + 6, which is stored as 0.
                        tmpByte *= 10;
                        tmpByte += (byte)(str[index] - '0');
                        
                        if((count + 1) % 3 == 0)
                        {
                            result += ((char)tmpByte).ToString();
                            tmpByte = 0;
                        }
                        
                        count++;
                    }
                }
                break;

            case MessageBase.Str:
                result = str;
                break;
            }
            
            return result;   
        }

        /// <summary>
        /// Same encoding as ComReadConv, kept separate for the LPT panel.
        /// </summary>
        string LptReadConv(string str, MessageBase convbase)
        {
            string result = string.Empty;
            
            switch(convbase)
            {
            case MessageBase.Bin:
                for(int index = 0; index < str.Length; index++)
                {
                    for(int ctr = 7; ctr >= 0; ctr--)
                        result += (str[index] & (1 << ctr)) > 0 ? '1' : '0';
                        
                    result += ' ';
                }
                break;

            case MessageBase.Hex:
                for(int index = 0; index < str.Length; index++)
                {
                    result += strHex[(str[index] & 0xF0) >>  4];
                    result += strHex[(str[index] & 0x0F)];
                    result += ' ';
                }
                break;

            case MessageBase.Dec:
                for(int index = 0; index < str.Length; index++)
                {
                    // Same padding as ComReadConv, so 5 gives "005 ".
                    if (str[index] < 10)
                        result += '0';

                    if (str[index] < 100)
                        result += '0';
                            
                    result += (int)str[index];
                    result += ' ';
                }
                break;

            case MessageBase.Str:
                result = str;
                break;
            }
            
            return result;
        }

        #endregion  //  #region conversions
        
        #region misc

        /// <summary>
        /// The log holds at most 1024 lines. When line 1024 is reached, the user is asked to save
        /// to cstrLogPath or to discard, and ciLastLine goes back to 0 either way before the new
        /// line is stored.
        /// </summary>
        void ComAddStatus(string status)
        {
            // Runs only when all 1024 slots are used. The dialog blocks until it is answered, and
            // both answers empty the buffer.
            if(ciLastLine == 1024)
            switch(MessageBox.Show("The status buffer is full.\nWould you like to save the log?", "Buffer filled",
                                   MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1))
            {
            case DialogResult.Yes:
                string savebuf = string.Empty;
            
                for(int ctr = 0; ctr < 1024; ctr++)
                    savebuf += castrStatusLines[ctr] + '\n';
                
                System.IO.File.WriteAllText(cstrLogPath, savebuf);
                
                castrStatusLines = new string[1024];
                ciLastLine = 0;
                
                clblStatus.Text  = "[Log_saved_" + cstrLogPath + "]\n";
                clblStatus.Text += "[Log_buffer_cleared]\n";
                break;
            
            case DialogResult.No:
                castrStatusLines = new string[1024];
                ciLastLine = 0;
                    
                clblStatus.Text  = "[Log_buffer_cleared]\n";
                break;
            }

            // Stores the line and advances the index. After a full buffer this line goes into slot
            // 0 again.
            castrStatusLines[ciLastLine++] = status;
            
            // Shows the last eight stored lines. With 20 lines, topline is 12 and slots 12 to 19
            // are shown. With 3 lines it is 0, and slots 3 to 7, still null, show as blank lines.
            // ciLastLine is at most 1024, so ctr never passes 1023.
            int topline = Math.Max(0, ciLastLine - 8);
            
            // Clearing here also replaces any text set in the branches above.
            clblStatus.Text = "";
            for(int ctr = topline; ctr < topline + 8; ctr++)
                clblStatus.Text += castrStatusLines[ctr] + '\n';
        }

        /// <summary>
        /// Same buffer rules as ComAddStatus. It saves to lstrLogPath and shows the last five lines
        /// to fit the smaller status label.
        /// </summary>
        void LptAddStatus(string status)
        {
            if(liLastLine == 1024)
            switch(MessageBox.Show("The status buffer is full.\nWould you like to save the log?", "Buffer filled",
                                   MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1))
            {
            case DialogResult.Yes:
                string savebuf = string.Empty;
            
                for(int ctr = 0; ctr < 1024; ctr++)
                    savebuf += lastrStatusLines[ctr] + '\n';
                
                System.IO.File.WriteAllText(lstrLogPath, savebuf);
                
                lastrStatusLines = new string[1024];
                liLastLine = 0;
                
                llblStatus.Text  = "[Log_saved_" + lstrLogPath + "]\n";
                llblStatus.Text += "[Log_buffer_cleared]\n";
                break;
            
            case DialogResult.No:
                lastrStatusLines = new string[1024];
                liLastLine = 0;
                
                llblStatus.Text  = "[Log_buffer_cleared]\n";
                break;
            }

            lastrStatusLines[liLastLine++] = status;
            
            // With 3 lines topline is 0 and slots 0 to 4 are shown; with 9 lines it is 4 and slots
            // 4 to 8 are shown.
            int topline = Math.Max(0, liLastLine - 5);
            
            llblStatus.Text = "";
            for(int ctr = topline; ctr < topline + 5; ctr++)
                llblStatus.Text += lastrStatusLines[ctr] + '\n';
        }

        /// <summary>
        /// Parses an optional leading minus, then treats every char as a digit by subtracting '0',
        /// with no check that it is a digit. Callers must not pass an empty string, since str[0] is
        /// read first. "-" alone gives 0, "-12" gives -12, and "1a" gives 1 * 10 + 49 = 59. Very
        /// long digit strings wrap around in int arithmetic.
        /// </summary>
        int StrToNum(string str)
        {
            int result = 0;
            int counter = 0;
            
            int mul = 1;
            
            if(str[0] == '-')
            {
                counter++;
                mul = -1;
            }
            
            for( ; counter < str.Length; counter++)
            {
                result *= 10;
                result += str[counter] - '0';
            }
            
            result *= mul;
            
            return result;
        }

        #endregion  //  #region misc
        
        /// <summary>
        /// Stop-bit labels for the four radio buttons, indexed by button position; "0" is the
        /// disabled button.
        /// </summary>
        static string[] astrSB = {"0", "1", "1.5", "2"};
        /// <summary>
        /// Nibble-to-digit table used by both ReadConv methods in Hex mode.
        /// </summary>
        static string strHex = "0123456789ABCDEF";
    }
}
