/*
 * Describes one Modbus request and its response, with retry, timeout and timing fields and a
 * cMetrics record of error counts and worst-case times. The constructor gives each transaction a
 * 200 ms timeout, two retries, the "New" state and the "None" command.
 */
using System;
using System.Collections.Generic;

namespace Modbus
{

    //==========================================
    //[Class: Transaction]
    //==========================================
    public class Transaction
    {

        public Byte Address;
        public string Command;
        public string State;
        public string IdString;
        public UInt16 StartRegister;
        public UInt16 NumberOfRegisters;
        public string DataType;
        public float FloatValue;
        public Int32 LongValue;
        public Int16 ReadValue;
        public Int16 WriteValue;
        /// <summary>
        /// The constructor leaves this null, unlike ReadValues, so it must be assigned before
        /// anything reads it.
        /// </summary>
        public List<Int16> WriteValues;
        public List<Int16> ReadValues;
        public UInt16 ExpectedResponseSize;
        public DateTime ActivityTime;
        public TimeSpan TimeoutTime;
        public byte RetryNumber;
        public byte MaxRetries;
        public DateTime PutInQueueTime;
        public DateTime SentTime;
        public DateTime RxTime;
        public TimeSpan TotalTime;
        public TimeSpan TimeInQueue;
        public TimeSpan TimeOnWire;
        public cMetrics Metrics;

        //[Public: Transaction()]
        public Transaction()
        {
            MaxRetries = 2;
            RetryNumber = 0;
            // Arguments are days, hours, minutes, seconds and milliseconds, giving 200 ms.
            TimeoutTime = new TimeSpan(0, 0, 0, 0, 200);
            State = "New";
            IdString = "";
            Address = 0;
            Command = "None";
            DataType = "";
            StartRegister = 0;
            NumberOfRegisters = 0;
            ReadValue = 0;
            ReadValues = new List<Int16>();
            Metrics = new cMetrics();
        }
    }

    /// <summary>
    /// All counters start at zero, and the worst-case TimeSpan fields default to zero too.
    /// </summary>
    public class cMetrics
    {
        public UInt32 TimeOuts;
        public UInt32 BadCrc;
        public UInt32 FrameLengthError;
        public UInt32 FirstRetries;
        public UInt32 SecondRetries;
        public TimeSpan WorstCaseTotalTime;
        public TimeSpan WorstCaseWireTime;
        public TimeSpan WorstCaseQueueTime;
        public cMetrics()
        {
            TimeOuts = 0;
            BadCrc = 0;
            FrameLengthError = 0;
            FirstRetries = 0;
            SecondRetries = 0;
        }
    }

}
