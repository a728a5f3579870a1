/*
 * Runs a serial bus master on its own thread. A polling loop takes Transaction objects from
 * Parent.TxQueue one at a time, builds and transmits a request frame with CRC, and collects reply
 * bytes until the expected length arrives. It then checks the CRC, decodes register values and
 * places the transaction on Parent.RxQueue. Only one transaction is in flight at a time, held in
 * CurrentTrans, and State decides whether the loop sends or waits. If the line stays silent longer
 * than the transaction's TimeoutTime, the same request is resent up to MaxRetries times before it
 * is returned as TimedOut. Timing and fault counts are kept per transaction and link-wide in
 * Metrics, and an optional MonitorQueue receives text logs of the traffic.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Linq;
using System.Windows.Forms;  //to allow for messageBox
namespace Modbus
{
    //Communications link element - A software modbus master node
    public class ModbusLink
    {

        /// <summary>
        /// Values for State. The switch in Execute_Tick acts on them, and any other value,
        /// including the default 0, matches no case and does nothing.
        /// </summary>
        private const byte eSTATE_READY_TO_SEND = 1;
        private const byte eSTATE_WAITING_FOR_RESPONSE = 2;
        private const byte eSTATE_WAITING_AFTER_BROADCAST = 3;
        private const byte eSTATE_COLLECTING_MANY_RESPONSES = 4;
        private const byte eRX_STATE_WAIT_FOR_55 = 0x55;
        private const byte eRX_STATE_WAIT_FOR_FF = 0xFF;
        private const byte eRX_STATE_RECEIVING = 0x11;
        private const byte BROADCAST = 255;

        /// <summary>
        /// Set to waiting by ReadyToRx after each transmit, or by Send when sending fails. Set back
        /// to ready when a reply is parsed or when retries run out.
        /// </summary>
        private byte State;

        public System.IO.Ports.SerialPort CommPort;
        public byte MyAddress;
        

        public Crc CrcCalculator;
        public ModbusClient Parent;
        public byte MaxDevices;
        public List<byte> RxBuffer;
        
        /// <summary>
        /// The single request in flight. SendNext sets it, it is reused unchanged across retries,
        /// and ParseFrame sets it to null once a reply is decoded.
        /// </summary>
        public Transaction CurrentTrans;
        /// <summary>
        /// Reply bytes for CurrentTrans. Send clears it before every transmit, including retries,
        /// so a partial reply from an earlier try is dropped.
        /// </summary>
        public List<byte> RxFrame;
        /// <summary>
        /// Optional text log. While it is null, LogTx, LogRx and LogMessage return at once.
        /// </summary>
        public List<string> MonitorQueue;

        public Thread CommsThread;
        public Boolean Running;

        /// <summary>
        /// Link-wide counters and worst-case times. Each transaction also carries its own Metrics,
        /// whose flags are set to 1 when an event happens to it.
        /// </summary>
        public cMetrics Metrics;

        /// <summary>
        /// Defaults to 9600 baud, 8 data bits, no parity and one stop bit on COM1; change these
        /// before calling Open. The polling thread starts here, before Parent is assigned and
        /// before State is set.
        /// </summary>
        public ModbusLink()
        {
            CommPort = new System.IO.Ports.SerialPort();
            CommPort.BaudRate = 9600;
            CommPort.Parity = Parity.None;
            CommPort.DataBits = 8;
            CommPort.StopBits = StopBits.One;
            CommPort.PortName = "COM1";

            CrcCalculator = new Crc();
            RxBuffer = new List<byte>();
            RxFrame = new List<byte>();
            Metrics = new cMetrics();

            CurrentTrans = null;
            MyAddress = 0;
            Running = true;
            // Until Parent is set, every pass that reads Parent.TxQueue throws and the empty catch
            // absorbs it, so nothing is sent. Until State is set below, its default 0 matches no
            // case.
            Thread thread = new Thread(new ThreadStart(Execute_Tick));
            thread.Priority = ThreadPriority.AboveNormal;
            thread.Start();

            MaxDevices = 100;
            
            State = eSTATE_READY_TO_SEND;

            
        }

        /// <summary>
        /// Any exception from opening is swallowed. The port then stays closed, TxFrame skips the
        /// write, and each request ends by timeout after its retries.
        /// </summary>
        public void Open()
        {
            try
            {
                if (CommPort.IsOpen == false)
                {
                    CommPort.Open();
                }
            }
            catch
            {
            }
        }

        //State machine
        private void Execute_Tick()
        {
            // Each pass does at most one step and then sleeps 2 ms. Exceptions are swallowed so
            // the loop keeps running.
            while (Running == true)
            {
                try
                {
                    switch (State)
                    {
                        case eSTATE_READY_TO_SEND:
                            if (Parent.TxQueue.Count > 0)
                            {   
                                SendNext();
                            }
                            break;
                        case eSTATE_COLLECTING_MANY_RESPONSES:

                            break;
                        case eSTATE_WAITING_AFTER_BROADCAST:
                            State = eSTATE_READY_TO_SEND;
                            Thread.Sleep(5); // a little time between broadcasts
                            break;

                        // The timeout is checked before new bytes are read, so ActivityTime is
                        // judged as of the previous pass.
                        case eSTATE_WAITING_FOR_RESPONSE:
                            WatchForTimeout(  CurrentTrans);
                            //Get data out of the rx buffer
                            ReceiveBytes();// put the recived bytes into the frame. 
                            break;
                    }


                }
                catch { }
                Thread.Sleep(2);
            }
            // Once Stop clears Running, pending requests are discarded and never returned on
            // RxQueue.
            lock (Parent.TxQueue) Parent.TxQueue.Clear();
            LogMessage("End");
        }

        /// <summary>
        /// Only clears the flag. The thread ends after its current pass, and the port is not
        /// closed.
        /// </summary>
        public void Stop() {
            Running = false;
        }

        private void SendNext()
        {
            // The head is read and removed together under a lock on TxQueue, so requests leave in
            // first-in, first-out order.
            lock (Parent.TxQueue) { 
                 CurrentTrans = Parent.TxQueue.First();
                 Parent.TxQueue.RemoveAt(0);
            }
            CurrentTrans.State = "Sent";
            Send();
        }
        
        /// <summary>
        /// Transmits CurrentTrans and, for reads and writes, records how many reply bytes complete
        /// the frame. Used for both first sends and retries; resetting ActivityTime restarts the
        /// timeout window each time.
        /// </summary>
        private void Send()
        {

            
            try
            {
                RxFrame.Clear();

        
                CurrentTrans.ActivityTime = DateTime.Now;
            

                switch (CurrentTrans.Command)
                {
                    // No reply is awaited here. State is ready-to-send, also after a retry, so the
                    // loop moves straight to the next queued request, and LongValue is taken as the
                    // new baud rate.
                    case "ChangeBaud":
                        CommPort.Close();
                        CommPort.BaudRate = CurrentTrans.LongValue;
                        CommPort.Open();
                        State = eSTATE_READY_TO_SEND;
                        break;
               

                    case "ReadHolding":
                        ReadHolding(CurrentTrans.Address, CurrentTrans.StartRegister, CurrentTrans.NumberOfRegisters);
                        // A reply holds address, function code, byte count, two bytes per register
                        // and a two-byte CRC: 3 registers give 3*2+5 = 11 bytes.
                        CurrentTrans.ExpectedResponseSize = (UInt16)(CurrentTrans.NumberOfRegisters * 2 + 5);
                        break;

                    case "ReadInput":
                        ReadInput(CurrentTrans.Address, CurrentTrans.StartRegister, CurrentTrans.NumberOfRegisters);
                        CurrentTrans.ExpectedResponseSize = (UInt16)(CurrentTrans.NumberOfRegisters * 2 + 5);
                        break;

                    case "WriteMultiple":
                        WriteMultiple(CurrentTrans.Address, CurrentTrans.StartRegister, CurrentTrans.NumberOfRegisters, CurrentTrans.WriteValues);
                        // A write reply holds address, function code, two register bytes, two
                        // value or count bytes and the CRC: 1+1+2+2+2 = 8 bytes.
                        CurrentTrans.ExpectedResponseSize = 8;
                        break;

                    case "WriteSingle":
                        WriteSingle(CurrentTrans.Address, CurrentTrans.StartRegister, CurrentTrans.WriteValue);
                        CurrentTrans.ExpectedResponseSize = 8;
                        break;
                }
            }
            // A send that fails, such as a write or a reopen that throws, is left to the timeout,
            // which resends it and at last returns it TimedOut.
            catch { State = eSTATE_WAITING_FOR_RESPONSE; }
        }

        /// <summary>
        /// Builds a six-byte request: address, function code, start register and register count,
        /// with each 16-bit field placed Byte2 first, then Byte1. TxFrame appends the CRC.
        /// </summary>
        private void ReadHolding(byte Address, UInt16 StartRegister, ushort NumberOfRegisters)
        {
            TwoByteInt Register= new TwoByteInt();
            Register.Byte1 = 0;
            Register.Byte2 = 0;
            Register.UInteger16 = StartRegister;

            TwoByteInt NumOfRegs = new TwoByteInt();
            NumOfRegs.Byte1 = 0;
            NumOfRegs.Byte2 = 0;
            NumOfRegs.UInteger16 = NumberOfRegisters;

            List<byte> Frame = new List<byte> {
                Address, //0
                MODBUS.MODBUS_READ_HOLDING_REGISTERS, //1
                Register.Byte2, //2
                Register.Byte1, //3
                NumOfRegs.Byte2, //4
                NumOfRegs.Byte1 //5
            };

            TxFrame(   Frame);
            ReadyToRx();
        }
        
        /// <summary>
        /// Same layout as ReadHolding, but with the input-register function code.
        /// </summary>
        private void ReadInput(byte Address, UInt16 StartRegister, ushort NumberOfRegisters)
        {
            TwoByteInt Register = new TwoByteInt();
            Register.Byte1 = 0;
            Register.Byte2 = 0;
            Register.UInteger16 = StartRegister;

            TwoByteInt NumOfRegs = new TwoByteInt();
            NumOfRegs.Byte1 = 0;
            NumOfRegs.Byte2 = 0;
            NumOfRegs.UInteger16 = NumberOfRegisters;

            List<byte> Frame = new List<byte> {
                Address, //0
                MODBUS.MODBUS_READ_INPUT_REGISTERS, //1
                Register.Byte2, //2
                Register.Byte1, //3
                NumOfRegs.Byte2, //4
                NumOfRegs.Byte1 //5
            };

            TxFrame(   Frame);
            ReadyToRx();
        }

        /// <summary>
        /// The value is set through the signed Integer16 field. The frame has the same six-byte
        /// shape as a read request.
        /// </summary>
        private void WriteSingle(byte Address, UInt16 Register, Int16 Value)
        {
            TwoByteInt _Register = new TwoByteInt();
            _Register.Byte1 = 0;
            _Register.Byte2 = 0;
            _Register.UInteger16 = Register;

            TwoByteInt _Value = new TwoByteInt();
            _Value.Byte1 = 0;
            _Value.Byte2 = 0;
            _Value.Integer16 = Value;

            List<byte> Frame = new List<byte> {
                Address, //0
                MODBUS.MODBUS_WRITE_SINGLE_REGISTER, //1
                _Register.Byte2, //2
                _Register.Byte1, //3
                _Value.Byte2, //4
                _Value.Byte1 //5
            };

            TxFrame(   Frame);
            ReadyToRx();
        }

        /// <summary>
        /// The frame is a seven-byte header, two bytes per entry in Values, then the CRC: two
        /// values give 7 + 4 + 2 = 13 bytes.
        /// </summary>
        private void WriteMultiple(byte Address, UInt16 StartRegister, ushort NumberOfRegisters, List<Int16> Values)
        {
            TwoByteInt _StartRegister = new TwoByteInt();
            TwoByteInt _NumOfRegs = new TwoByteInt();
            TwoByteInt _Value = new TwoByteInt();

            byte NumOfBytes = (byte)(NumberOfRegisters * 2);

            _StartRegister.Byte1 = 0;
            _StartRegister.Byte2 = 0;
            _StartRegister.UInteger16 = StartRegister;

            _NumOfRegs.Byte1 = 0;
            _NumOfRegs.Byte2 = 0;
            _NumOfRegs.UInteger16 = NumberOfRegisters;

            List<byte> Frame = new List<byte> {
                Address, //0
                MODBUS.MODBUS_WRITE_MULTIPLE_REGISTERS, //1
                _StartRegister.Byte2, //2
                _StartRegister.Byte1, //3
                _NumOfRegs.Byte2, //4
                _NumOfRegs.Byte1, //5
                NumOfBytes //6
            };

            foreach (Int16 Val in Values)
            {
                _Value.Byte1 = 0;
                _Value.Byte2 = 0;
                _Value.Integer16 = Val;
                Frame.Add(_Value.Byte2);
                Frame.Add(_Value.Byte1);
            } TxFrame(   Frame);
            ReadyToRx();
        }

        /// <summary>
        /// Appends the CRC to Frame in place, waits 20 ms as a gap before every transmit, discards
        /// whatever bytes the port holds, so stale bytes are not counted toward the new reply,
        /// stamps SentTime and writes the bytes.
        /// </summary>
        private void TxFrame(List<byte> Frame)
        {
            //Add the crc
            CrcCalculator.AddFrameCrc(Frame);

            //Pause here to give the slave time to process the read request and prepare the reply
            //but do it on departures.  Its a polled bus.
            Thread.Sleep(20);

            //Clear the buffer of any trash due to early detection of good message
            while (CommPort.IsOpen && CommPort.BytesToRead > 0)
            {
                CommPort.ReadByte();
            }
            
            // SentTime is restamped on every retry. TimeOnWire therefore covers only the last try,
            // while TimeInQueue in QueueResponse includes the earlier tries.
            CurrentTrans.SentTime = DateTime.Now;  //get the time on the same CPU as the RX

            //Send it
            if(CommPort.IsOpen==true)   CommPort.Write(Frame.ToArray(), 0, Frame.Count);

            // Logged even when the port is closed and nothing was written.
            LogTx(Frame); //dump the data to the log if it exists
        }

        /// <summary>
        /// Switches to waiting at once, so a reply that starts right after the request is kept.
        /// </summary>
        private void ReadyToRx()
        {
            State = eSTATE_WAITING_FOR_RESPONSE;
        }

        private void ReadyToRxMany()
        {

            State = eSTATE_WAITING_FOR_RESPONSE;
        }

        private void RxEvent(object sender, SerialDataReceivedEventArgs e)
        {
            //Put all of the data out of the buffer
            SerialPort port = (System.IO.Ports.SerialPort)sender;
            while (port.BytesToRead>0)
            {
                byte Value;
                Value = (byte)port.ReadByte();
                lock (RxBuffer)
                {
                    RxBuffer.Add(Value);
                }
            }
        }
        
        /// <summary>
        /// Moves every available byte into RxFrame and refreshes ActivityTime for each byte, so the
        /// timeout measures silence since the last byte, not time since sending. Parsing starts
        /// once the count reaches ExpectedResponseSize. A reply that stops short, such as a
        /// five-byte exception reply to a read, is never parsed, and the transaction runs on to its
        /// timeout.
        /// </summary>
        private void ReceiveBytes() {
        
                while (CommPort.BytesToRead > 0)
                {
                    byte Value;
                    Value = (byte)CommPort.ReadByte();
                    // ParseFrame sets CurrentTrans to null partway through this loop. These checks
                    // let the remaining bytes be stored with no transaction; they stay in RxFrame
                    // until the next Send clears it.
                    if (CurrentTrans != null) CurrentTrans.ActivityTime = DateTime.Now;
                    RxFrame.Add(Value);
                    if (CurrentTrans != null)
                    {
                        if (RxFrame.Count >= CurrentTrans.ExpectedResponseSize)
                        {
                            ParseFrame();
                        }
                    }
                }       
        }

        void Reset() {
            State = eSTATE_READY_TO_SEND;
        }

        /// <summary>
        /// Checks the CRC, rejects frames shorter than three bytes, then dispatches on the function
        /// code in RxFrame[1]. The handlers put CurrentTrans on RxQueue before it is released and
        /// the loop returns to ready.
        /// </summary>
        private void ParseFrame()
        {

            try
            {
                CurrentTrans.RxTime = DateTime.Now;
                CurrentTrans.TimeOnWire = CurrentTrans.RxTime - CurrentTrans.SentTime;
                LogRx(RxFrame);
                // Milliseconds is only the millisecond component of the TimeSpan, so 1.25 s logs
                // 250.
                LogMessage("Time: " + CurrentTrans.TimeOnWire.Milliseconds);

                //take off the Crc and check it
                UInt16 RxCrc;
                TwoByteInt RxCrcInt = new TwoByteInt();
                RxCrcInt.UInteger16 = 0;
                // The second-to-last byte goes into Byte1 and the last into Byte2. They are then
                // compared as one 16-bit value with CalcCrc16 of the rest of the frame.
                RxCrcInt.Byte1 = RxFrame[RxFrame.Count - 2];
                RxCrcInt.Byte2 = RxFrame[RxFrame.Count - 1];
                
                //remove the crc
                RxFrame.RemoveRange(RxFrame.Count - 2, 2);
                
                //make our own crc and check it.
                RxCrc = CrcCalculator.CalcCrc16(RxFrame);
                if (RxCrcInt.UInteger16 != RxCrc)
                {
                    LogMessage("Checksum Error");
                    Metrics.BadCrc ++;
                    CurrentTrans.Metrics.BadCrc = 1;
                    CurrentTrans.State = "Fault";
                    QueueResponse(CurrentTrans);
                    CurrentTrans = null;
                    State = eSTATE_READY_TO_SEND;
                    return;
                }

                //Catch a short frame
                if (RxFrame.Count < 3)
                {
                    LogMessage("ShortFrame");
                    Metrics.FrameLengthError++;
                    CurrentTrans.Metrics.FrameLengthError = 1;
                    CurrentTrans.State = "Fault";
                    QueueResponse(CurrentTrans);
                    CurrentTrans = null;
                    State = eSTATE_READY_TO_SEND;
                    return;
                }

                switch (RxFrame[1])
                {
                    case MODBUS.MODBUS_READ_HOLDING_REGISTERS:
                        ReadHoldingRegistersResponseHandler();
                        break;
                    case MODBUS.MODBUS_READ_INPUT_REGISTERS:
                        ReadInputRegistersResponseHandler();
                        break;
                    case MODBUS.MODBUS_WRITE_SINGLE_REGISTER:
                        WriteSingleRegisterResponseHandler();
                        break;
                    case MODBUS.MODBUS_WRITE_MULTIPLE_REGISTERS:
                        WriteMultipleRegistersResponseHandler();
                        break;
                    case 5:
                        break;
                    default:

                        break;
                }

                CurrentTrans = null;
                State = eSTATE_READY_TO_SEND;
            }
            catch (Exception e)
            {
                // Shows a modal box from the comms thread. The loop blocks until it is dismissed,
                // and State stays as it was.
                MessageBox.Show("Error in ParseFrame() \r\n" + e.Message, "Exception", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
            }
        }

        
        /// <summary>
        /// Decodes RxFrame[2] data bytes, starting at index 3, into 16-bit values, putting the
        /// first byte of each pair into Byte2 and the second into Byte1. A byte count of 4 reads
        /// indices 3 to 6 into two values.
        /// </summary>
        private void ReadHoldingRegistersResponseHandler()
        {
            //Get all of the data read.
            CurrentTrans.ReadValues.Clear();
            byte numOfBytes = RxFrame[2];

    
            TwoByteInt RegVal = new TwoByteInt();
            int i = 3;
            while (i < (3 + numOfBytes))
            {
                RegVal.Integer16 = 0;
                RegVal.Byte2 = RxFrame[i++];
                RegVal.Byte1 = RxFrame[i++];
                
                CurrentTrans.ReadValues.Add(RegVal.Integer16);
            }

            //Send it back to the caller.
            CurrentTrans.State = "Success";
            
            QueueResponse(CurrentTrans);

        }

        /// <summary>
        /// Decodes the reply exactly as ReadHoldingRegistersResponseHandler does.
        /// </summary>
        private void ReadInputRegistersResponseHandler()
        {
            CurrentTrans.ReadValues.Clear();
            byte numOfBytes = RxFrame[2];

            TwoByteInt RegVal = new TwoByteInt();
            int i = 3;
            while (i < (3 + numOfBytes))
            {
                RegVal.Integer16 = 0;
                RegVal.Byte2 = RxFrame[i++];
                RegVal.Byte1 = RxFrame[i++];
                
                CurrentTrans.ReadValues.Add(RegVal.Integer16);
            }

            //Send it back to the caller.
            CurrentTrans.State = "Success";
            
            QueueResponse(CurrentTrans);
        }

        /// <summary>
        /// Any write reply that passed the CRC and length checks is marked Success; its contents
        /// are not compared with the request.
        /// </summary>
        private void WriteSingleRegisterResponseHandler()
        {
            //the only thing worth checking in the return frame of a write operation is the address and function code.
            //Its the same as the ones we sent
         
            //Send it back to the caller.
            CurrentTrans.State = "Success";
           
            QueueResponse(CurrentTrans);
        }

        /// <summary>
        /// Marks the write Success for any reply that reaches this point, as a single write does.
        /// </summary>
        private void WriteMultipleRegistersResponseHandler()
        {
          //Yet again just echoing the old data so we dont bother to look at it.
         CurrentTrans.State = "Success";

            QueueResponse(CurrentTrans);
        }

        /// <summary>
        /// Fills TotalTime and TimeInQueue from PutInQueueTime, raises the link-wide worst-case
        /// times and adds the transaction to RxQueue, all under the RxQueue lock. It is used for
        /// successes and for CRC or length faults. Timed-out transactions bypass it, so their times
        /// never enter the worst cases.
        /// </summary>
        private void  QueueResponse(Transaction Response) {
            lock (Parent.RxQueue)
            {
                //Calculate how slow it was
                Response.TotalTime = Response.RxTime - Response.PutInQueueTime;
                Response.TimeInQueue = Response.SentTime - Response.PutInQueueTime;

                //Capture the worst case times
                if (Response.TotalTime > Metrics.WorstCaseTotalTime) Metrics.WorstCaseTotalTime = Response.TotalTime;
                if(Response.TimeOnWire > Metrics.WorstCaseWireTime) Metrics.WorstCaseWireTime = Response.TimeOnWire;
                if (Response.TimeInQueue > Metrics.WorstCaseQueueTime) Metrics.WorstCaseQueueTime = Response.TimeInQueue;
           
                Parent.RxQueue.Add(Response);
            }
        }

        /// <summary>
        /// Acts only when the time since ActivityTime exceeds TimeoutTime. If RetryNumber starts at
        /// 0 and MaxRetries is 2, the request is sent up to three times: retries at RetryNumber 1
        /// and 2, and a third timeout returns it as TimedOut.
        /// </summary>
        private void WatchForTimeout(Transaction Trans)
        {
            if (State == eSTATE_WAITING_FOR_RESPONSE)
            {
                //Check to see if it timed out
                if ((DateTime.Now - Trans.ActivityTime) > Trans.TimeoutTime)
                {
                    if (Trans.RetryNumber < Trans.MaxRetries)
                    {
                        Trans.RetryNumber++;

                        if (Trans.RetryNumber == 1)
                        {
                            Metrics.FirstRetries++;
                            Trans.Metrics.FirstRetries = 1;
                        }

                        if (Trans.RetryNumber == 2)
                        {
                            Metrics.SecondRetries++;
                            Trans.Metrics.SecondRetries = 1;
                        }
                      
                        // Resends directly rather than requeueing, so the retry goes out ahead of
                        // everything in TxQueue. Send restamps ActivityTime and clears RxFrame.
                        Send();
                    }
                    else
                    {
                        Trans.State = "TimedOut";
                        Trans.LongValue = 0;
                        Trans.FloatValue = 0;
                        Trans.DataType = "None";
                        Metrics.TimeOuts++;
                        Trans.Metrics.TimeOuts = 1;
          
                        lock (Parent.RxQueue)
                        {
                            //timed out
                            Parent.RxQueue.Add(Trans);
                        }
                        // CurrentTrans still points at this transaction until SendNext replaces
                        // it.
                        State = eSTATE_READY_TO_SEND;
                    }
                }
            }   
        }

        private void LogTx(List<byte> Frame)
        {
            // Checked before the lock because locking on a null reference throws.
            if (MonitorQueue == null) return;

            lock (MonitorQueue)
            {
                if (MonitorQueue != null)
                {
                    // BitConverter.ToString gives hyphen-separated hex, so bytes 01 and 03 become
                    // "01-03".
                    MonitorQueue.Add("TX: " + BitConverter.ToString(Frame.ToArray()));
                }
            }
        }

        private void LogRx(List<byte> Frame)
        {
            if (MonitorQueue == null) return;

            lock (MonitorQueue)
            {
                if (MonitorQueue != null)
                {
                    MonitorQueue.Add("RX: " + BitConverter.ToString(Frame.ToArray()));
                }
            }
        }

        private void LogMessage(string Msg) {
            if (MonitorQueue == null) return;

            lock (MonitorQueue)
            {
                if (MonitorQueue != null) MonitorQueue.Add(Msg);
            }
        }

       
        private void FloatToBytes(float FloatValue, ref OverLoaded Value)
        {
            Value.Byte1 = 0;
            Value.Byte2 = 0;
            Value.Byte3 = 0;
            Value.Byte4 = 0;
            Value.FloatType = FloatValue;
        }

    }

    
}
