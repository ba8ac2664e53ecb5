/*
 * Drives a PC parallel port through the Inp32 and Out32 entry points of inpout32.dll, reaching
 * each register at the base address plus a SubAddress offset. Write sends a string byte by byte,
 * raising control bit 3 after each byte and lowering it half a delay later. Read does the reverse:
 * it takes one byte per high pulse on that bit and stops after 100 ms of silence. GetPin reads one
 * line from whichever register holds it.
 */
using System;
using System.Runtime.InteropServices;  //for DllImport method

namespace CustomPort
{
    class ParallelPort
    {
        /// <summary>
        /// Base I/O address; every access adds a SubAddress offset to it.
        /// </summary>
        int address;
        SubAddress wsubaddress;
        SubAddress rsubaddress;
        /// <summary>
        /// Milliseconds; the setters keep these three at -1 (no limit) or 1 to 32768.
        /// </summary>
        int wdelay;
        int wtimeout;
        int rtimeout;
        string name;


        //import methods
        [DllImport("inpout32.dll", EntryPoint = "Inp32")]
        private static extern byte Input(int address);

        [DllImport("inpout32.dll", EntryPoint = "Out32")]
        private static extern void Output(int address, byte value);

        public ParallelPort()
        {
            address = 0x378;
            wdelay = -1;
            wtimeout = -1;
            rtimeout = -1;
        }

        public ParallelPort(string strname)
        {
            address = 0x378;
            PortName = strname;
            wdelay = -1;
            wtimeout = -1;
            rtimeout = -1;
        }

        public enum SubAddress { Data = 0, Status = 1, Control = 2 };

        public SubAddress WriteSubAddress
        {
            get { return wsubaddress; }
            set { wsubaddress = value; }
        }

        public SubAddress ReadSubAddress
        {
            get { return rsubaddress; }
            set { rsubaddress = value; }
        }

        public int WriteDelay
        {
            get { return wdelay; }
            set
            {
                // Rejects 0 and anything below -1, and clamps larger values, so 40000 is stored as
                // 32768.
                if (!(value != 0 && value >= -1)) throw new ArgumentOutOfRangeException();
                if (value > 32768) value = 32768;
                wdelay = value;
            }
        }

        public int WriteTimeout
        {
            get { return wtimeout; }
            set
            {
                if (!(value != 0 && value >= -1)) throw new ArgumentOutOfRangeException();
                if (value > 32768) value = 32768;
                wtimeout = value;
            }
        }

        public int ReadTimeout
        {
            get { return rtimeout; }
            set
            {
                if (!(value != 0 && value >= -1)) throw new ArgumentOutOfRangeException();
                if (value > 32768) value = 32768;
                rtimeout = value;
            }
        }

        public string PortName
        {
            get { return name; }
            set 
            {
                name = value;
                // LPT1 to LPT3 are matched in any case. Other names leave the address unchanged,
                // so the string constructor then keeps LPT1's, as the default one does.
                switch (name.ToUpper())
                {
                    case "LPT1": address = 0x378; break;
                    case "LPT2": address = 0x278; break;
                    case "LPT3": address = 0x3BC; break;
                }
            }
        }

        public void Write(string value)
        {
            DateTime start = DateTime.Now; //time event to prepare for timeout
            int i;

            // Sets control bit 0 and keeps the other bits; it stays set until the transfer ends or
            // times out.
            Output(address + (int)SubAddress.Control, (byte)(Input(address + (int)SubAddress.Control) | 0x1));

            // Step i runs once the elapsed milliseconds (ticks times 0.0001) reach i * wdelay / 2.
            // With wdelay 10 and "AB": 'A' goes out at 0 ms, bit 3 drops at 5, 'B' goes at 10, bit
            // 3 drops at 15, and step 4 at 20 ms only ends the loop. With the default -1, every
            // threshold is 0 or less, so the steps run without waiting.
            for (i = 0; i <= 2 * value.Length; )
            {
                if (((DateTime.Now.Ticks - start.Ticks) * 0.0001) >= (i * wdelay / 2))
                {
                    if (i < (2 * value.Length))
                    {
                        if ((i % 2) == 0)
                        {
                            // The char is cast to a byte, so only its low eight bits reach the
                            // port.
                            Output(address + (int)wsubaddress, (byte)value[i / 2]);
                            Output(address + (int)SubAddress.Control, (byte)(Input(address + (int)SubAddress.Control) | 0x8));
                        }
                        else Output(address + (int)SubAddress.Control, (byte)(Input(address + (int)SubAddress.Control) & 0x07));
                    }
                    i++;
                }

                // A timeout of -1 means wait without limit; otherwise the whole string must finish
                // within wtimeout ms of the start. A time-out leaves the port idle, as the end does.
                if (wtimeout != -1)
                    if (!((int)((DateTime.Now.Ticks - start.Ticks) * 0.0001) <= wtimeout))
                    {
                        Console.WriteLine(wtimeout);
                        Output(address + (int)SubAddress.Control, (byte)(Input(address + (int)SubAddress.Control) & 0x06));
                        throw new TimeoutException();
                    }
            }

            // Masking with 0x06 clears bits 0 and 3 and keeps bits 1 and 2.
            Output(address + (int)SubAddress.Control, (byte)(Input(address + (int)SubAddress.Control) & 0x06));
        }

        public string Read()
        {
            string data = string.Empty;

            while (true)
            {
                DateTime start = DateTime.Now; //time event to prepare for timeout

                // Each byte gets a fresh 100 ms window (1,000,000 ticks of 100 ns). If bit 3 stays
                // low that long, the bytes gathered so far are returned, which is an empty string
                // if none came.
                while ((Input(address + (int)SubAddress.Control) & 0x08) == 0)
                    if (!(DateTime.Now.Ticks - start.Ticks <= 1000000L))
                        return data;

                // The byte becomes a char code, so 65 appends 'A'.
                data += Convert.ToChar(Input(address + (int)rsubaddress)).ToString();

                // Spins until bit 3 falls, with no time limit, so one pulse yields one byte.
                do
                {
                } while ((Input(address + (int)SubAddress.Control) & 0x08) == 0x08);
                
            }
        }

        public bool GetPin(int pin)
        {
            byte temp;

            // Control register: pin 1 is bit 0, pin 14 is bit 1, and pins 16 and 17 are bits 2 and
            // 3 via pin - 14.
            if (pin == 1 || pin == 14 || pin == 16 || pin == 17)
            {
                temp = Input(address + (int)SubAddress.Control);

                switch (pin)
                {
                    case 1: return ((temp & 0x01) == 0x01) ? true : false;
                    case 14: return (((temp & 0x02) >> 1) == 0x01) ? true : false;
                    default: return (((temp & (1 << (pin - 14))) >> (pin - 14)) == 0x01) ? true : false; //if the appropriate bit is ON, return true
                }
            }

            // Status register: pins 15, 13, 12, 10 and 11 are bits 3 to 7.
            if ((pin >= 10 && pin <= 13) || pin == 15)
            {
                temp = Input(address + (int)SubAddress.Status);

                switch (pin)
                {
                    case 15: return (((temp & 0x08) >> 3) == 0x01) ? true : false;
                    case 13: return (((temp & 0x10) >> 4) == 0x01) ? true : false;
                    case 12: return (((temp & 0x20) >> 5) == 0x01) ? true : false;
                    case 10: return (((temp & 0x40) >> 6) == 0x01) ? true : false;
                    case 11: return (((temp & 0x80) >> 7) == 0x01) ? true : false;
                }
            }

            if (pin >= 2 && pin <= 9)
            {
                // Data register: pins 2 to 9 are bits 0 to 7, so pin 5 tests bit 3.
                temp = Input(address);

                return (((temp & (1 << (pin - 2))) >> (pin - 2)) == 0x01) ? true : false; //if the appropriate bit is ON, return true
            }

            // Any other number, such as 0 or 18, gives false without reading.
            return false;
        }
    }
}
