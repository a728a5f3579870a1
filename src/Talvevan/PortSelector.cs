/*
 * Tracks which serial ports exist and which can be opened, and keeps the chosen port, baud rate
 * and maximum bus address in Port.txt as three lines in that order. The constructor scans ports
 * first. On first run it can then create the file with the first openable port, 9600 baud and
 * address 16, and it reads all three values back afterwards. Each Change method updates one value
 * and rewrites the whole file with all three. The class also enumerates its own Ports list as
 * IEnumerable.
 */
using System.IO.Ports;
using System;
using System.IO;
using System.Collections.Generic;
namespace Talvevan
{
    //==============================================
    // class PortInfo: holds information about ports.
    //==============================================
    public class PortInfo
    {
        /// <summary>
        /// Port name exactly as returned by SerialPort.GetPortNames.
        /// </summary>
        public string ComName;
        /// <summary>
        /// True only if TestComPort could open the port during the last Rescan.
        /// </summary>
        public bool Available;
    }




    //#################################################################
    //#####[ class PortSelector: IEnumerable, IEnumerator #############
    //#################################################################
    public class PortSelector: System.Collections.IEnumerable, System.Collections.IEnumerator
    {
        // FileName: the name of the comport files
        public const string FileName = "Port.txt";

        // Ports: Collection of PortInfo
        public List<PortInfo> Ports;

        //=============[Public: CurrentPort()]==============
        public string CurrentPort;

        //=============[Public: CurrentBaud()]================
        public string CurrentBaud;

        /// <summary>
        /// Kept as text, just as read from the file; callers convert it.
        /// </summary>
        public string CurrentMaxAddress;

        /// <summary>
        /// Empty when no listed port could be opened.
        /// </summary>
        public string FirstAvailablePort;

        /// <summary>
        /// Enumerator cursor. -1 places it before the first port, so the first MoveNext selects
        /// index 0.
        /// </summary>
        private int position = -1;

        //=============================================
        //[method: PortSelector()]
        //=============================================
        public PortSelector()
        {
            Ports = new System.Collections.Generic.List<PortInfo>();
            // Must run before the file check, so FirstAvailablePort is known when a default file
            // is written.
            Rescan();

            // if the text file doesn't exist, then create it.
            if (!File.Exists(FileName))
            {
                CurrentBaud = "9600";
                CurrentMaxAddress = "16";
                StreamWriter nf;
                nf = File.CreateText(FileName);
                nf.WriteLine(FirstAvailablePort);
                nf.WriteLine(CurrentBaud);
                nf.WriteLine(CurrentMaxAddress);
                nf.Close();
            }

            StreamReader f;
            // the file must exist at this point, so read it and load the current port
            f = File.OpenText(FileName);
            // The saved port is loaded as is and is not checked against the scan, so it may name a
            // port that is missing or busy.
            CurrentPort = f.ReadLine();
            CurrentBaud = f.ReadLine();
            CurrentMaxAddress = f.ReadLine();
            f.Close();
 
           // fix any corruption in the data file
           if(CurrentMaxAddress == "") ChangeMaxAddress(16);
           // Each repair call also rewrites Port.txt, so the default persists for later runs.
           if(CurrentBaud == "") ChangeBaud(9600);
        }

        //==========================================
        //[method: Rescan()]
        //Rescans the available COM ports
        //==========================================
        public void Rescan()
        {
            PortInfo pi;
            bool first = false;
            FirstAvailablePort = "";

            // These are names only. Whether each port can actually be opened is tested below, with
            // one open and close per port.
            string[] AvailableComPortNames = System.IO.Ports.SerialPort.GetPortNames();

            // empty the list
            Ports.Clear();
            
            foreach (string ComPort in AvailableComPortNames)
            {
                pi = new PortInfo();
                pi.ComName = ComPort;
                pi.Available = TestComPort(ComPort);
                // first keeps the earliest openable port in GetPortNames order.
                if (pi.Available && !first)
                {
                    FirstAvailablePort = ComPort;
                    first = true;
                }
                Ports.Add(pi);
            }
        }
        //=========================================
        //[method: Port ChangePort()]
        //=========================================
        public bool ChangePort(string NewPort)
        {
            // if we can open it, then save it.
            if (TestComPort(NewPort))
            {
                // The file is written only after the port opens, so a failed change leaves both
                // the field and Port.txt untouched.
                CurrentPort=NewPort;

                // save port file
                StreamWriter f;
                f = File.CreateText(FileName);
                f.WriteLine(CurrentPort);
                f.WriteLine(CurrentBaud);
                f.WriteLine(CurrentMaxAddress);
                f.Close();
                
                return true;
            }
            else
            {
                // failed to change, report back.
                return false;
            }
        }
        //=========================================
        //[method: Port ChangeBaud()]
        //=========================================
        public bool ChangeBaud(int NewBaud)
        {
            // No range check is made: any integer is stored and saved, and the method always
            // returns true.
            CurrentBaud=NewBaud.ToString();
            
            // save port file
            StreamWriter f;
            f = File.CreateText(FileName);
            f.WriteLine(CurrentPort);
            f.WriteLine(CurrentBaud);
            f.WriteLine(CurrentMaxAddress);
            f.Close();
            
            return true;
        }

        //=========================================
        //[method: Port ChangeMaxAddress()]
        //=========================================
        public bool ChangeMaxAddress(int NewMaxAddress)
        {
            CurrentMaxAddress = NewMaxAddress.ToString();

            // save port file
            StreamWriter f;
            // Uses the same three-line order the constructor reads, so the order of these writes
            // must not change.
            f = File.CreateText(FileName);
            f.WriteLine(CurrentPort);
            f.WriteLine(CurrentBaud);
            f.WriteLine(CurrentMaxAddress);
            f.Close();

            return true;
        }
        //=========================================
        //[method: TestComPort()]
        //=========================================
        private bool TestComPort(string ComName)
        {
            // Only the name is set and the other settings keep SerialPort defaults. A port already
            // held by another program fails to open and counts as unavailable.
            SerialPort Ser = new SerialPort();
            Ser.PortName = ComName;
            try
            {
                Ser.Open();
            }
            catch
            {
                return false;
            }
            Ser.Close();
            return true;
        }



        #region stuff that needs to be there becuase my class implements IEnuerable and IEnumerator
        public System.Collections.IEnumerator GetEnumerator()
        {
            // The class is its own enumerator, so every foreach over one instance shares the same
            // cursor, which each foreach starts again before the first port.
            Reset();
            return this;
        }

        public bool MoveNext()
        {
            position++;
            // Returns false once the cursor passes the last port.
            return (position < Ports.Count);
        }


        public void Reset()
        {
            position = -1;
        }

        public object Current
        {
            get
            {
                return Ports[position];
            }
        }
        #endregion

    }
}
