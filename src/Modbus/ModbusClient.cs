/*
 * The caller's side of the link: requests are built as Transaction objects and added to the tail
 * of TxQueue, and the ModbusLink created here, with this client as its Parent, returns each one on
 * RxQueue with its State and ReadValues filled in.
 */
using System;
using System.Collections.Generic;

namespace Modbus
{
    //==========================================
    //[Class: ModbusClient]
    //==========================================
    public class ModbusClient
    {
        public List<Transaction> TxQueue;
        public List<Transaction> RxQueue;
        public ModbusLink Link;

        //[Public: ModbusClient()]
        public ModbusClient()
        {
            TxQueue = new List<Transaction>();
            RxQueue = new List<Transaction>();
            Link = new ModbusLink();
            Link.Parent = this;
        }

        //[Public: ReadHolding()]
        public void ReadHolding(byte Address, UInt16 StartRegister, UInt16 NumberOfRegisters, string IdString, bool AddToTail)
        {
            Transaction Trans = new Transaction();
            Trans.Command = "ReadHolding";
            Trans.Address = Address;
            Trans.StartRegister = StartRegister;
            Trans.NumberOfRegisters = NumberOfRegisters;
            Trans.IdString = IdString;
            Queue(Trans);
        }

        //[Public: WriteSingle()]
        public void WriteSingle(byte Address, UInt16 Register, Int16 Value, string IdString, bool AddToTail)
        {
            Transaction Trans = new Transaction();
            Trans.Command = "WriteSingle";
            Trans.Address = Address;
            Trans.StartRegister = Register;
            Trans.WriteValue = Value;
            Trans.IdString = IdString;
            Queue(Trans);
        }

        //[Private: Queue()]
        void Queue(Transaction Trans)
        {
            Trans.PutInQueueTime = DateTime.Now;
            lock (TxQueue)
            {
                TxQueue.Add(Trans);
            }
        }
    }
}
