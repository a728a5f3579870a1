using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Modbus;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Runs against the controller stand-in on /dev/ttyUSB0 (stubs/run.sh): zones 1 to 3.
    public class ModbusLinkTests : IDisposable
    {
        /// <summary>
        /// A fresh client per test, opened by Open or WithDevice and stopped by Dispose once the
        /// test ends, whether it passed or failed.
        /// </summary>
        ModbusClient Client = new ModbusClient();

        void Open(string PortName = "/dev/ttyUSB0")
        {
            Client.Link.CommPort.PortName = PortName;
            Client.Link.Open();
            Assert.True(Client.Link.CommPort.IsOpen);
        }

        /// <summary>
        /// Polls RxQueue every 10 ms under its lock, removing and returning the oldest transaction,
        /// and throws TimeoutException if none arrives within Seconds. It is static so that
        /// ProgramTests can use it with a client of its own.
        /// </summary>
        public static Transaction Response(ModbusClient Client, int Seconds = 3)
        {
            DateTime End = DateTime.Now.AddSeconds(Seconds);
            while (DateTime.Now < End)
            {
                lock (Client.RxQueue)
                {
                    if (Client.RxQueue.Count > 0)
                    {
                        Transaction T = Client.RxQueue[0];
                        Client.RxQueue.RemoveAt(0);
                        return T;
                    }
                }
                Thread.Sleep(10);
            }
            throw new TimeoutException("no response");
        }

        /// <summary>
        /// Queues a transaction directly, for commands that have no helper call here, such as
        /// ChangeBaud, WriteMultiple and ReadInput.
        /// </summary>
        void Put(Transaction T)
        {
            lock (Client.TxQueue) Client.TxQueue.Add(T);
        }

        // Ends the link's thread, then closes its port, so that the next link has the line alone.
        public static void Stop(ModbusClient Client)
        {
            Client.Link.Stop();
            Thread.Sleep(50);
            Client.Link.CommPort.Close();
        }

        public void Dispose()
        {
            Stop(Client);
        }

        [Fact]
        public void ReadHoldingReturnsTheZonesRegisters()
        {
            Open();
            Client.ReadHolding(2, 32, 2, "Read", true);
            Transaction T = Response(Client);
            Assert.Equal("Success", T.State);
            Assert.Equal("Read", T.IdString);
            Assert.Equal(2, T.Address);
            Assert.Equal(2, T.ReadValues.Count);
            Assert.InRange(T.ReadValues[0], 20, 400); // PV, moving from 20 toward SP
            Assert.Equal(400, T.ReadValues[1]);       // SP range high
        }

        [Fact]
        public void WriteSingleThenReadBack()
        {
            Open();
            // Registers hold shorts, so writing a negative value checks that the sign survives the
            // trip through two bytes.
            Client.WriteSingle(3, 36, -77, "Write", true);
            Assert.Equal("Success", Response(Client).State);
            Client.ReadHolding(3, 36, 1, "Read", true);
            Assert.Equal(new List<short> { -77 }, Response(Client).ReadValues);
        }

        [Fact]
        public void ReadInputAndWriteMultipleFromTheQueue()
        {
            Open();
            Put(new Transaction { Command = "WriteMultiple", Address = 3, StartRegister = 10, NumberOfRegisters = 2, WriteValues = new List<short> { 5, -6 } });
            Assert.Equal("Success", Response(Client).State);
            Put(new Transaction { Command = "ReadInput", Address = 3, StartRegister = 10, NumberOfRegisters = 2 });
            Transaction T = Response(Client);
            Assert.Equal("Success", T.State);
            Assert.Equal(new List<short> { 5, -6 }, T.ReadValues);
        }

        [Fact]
        public void ChangeBaudKeepsTheLinkWorking()
        {
            Open();
            // Queued ahead of the read. The test then expects the port at 19200 and zone 1 still
            // answering 400 from register 33.
            Put(new Transaction { Command = "ChangeBaud", LongValue = 19200 });
            Client.ReadHolding(1, 33, 1, "Read", true);
            Transaction T = Response(Client);
            Assert.Equal(19200, Client.Link.CommPort.BaudRate);
            Assert.Equal("Success", T.State);
            Assert.Equal(400, T.ReadValues[0]);
        }

        [Fact]
        public void AbsentAddressTimesOutAfterTwoRetries()
        {
            Open();
            Client.ReadHolding(9, 33, 1, "Read", true);
            Transaction T = Response(Client);
            Assert.Equal("TimedOut", T.State);
            Assert.Equal(2, T.RetryNumber);
            Assert.Equal(1u, T.Metrics.FirstRetries);
            Assert.Equal(1u, T.Metrics.SecondRetries);
            Assert.Equal(1u, T.Metrics.TimeOuts);
            Assert.Equal(1u, Client.Link.Metrics.TimeOuts);
            Assert.Equal(1u, Client.Link.Metrics.SecondRetries);
        }

        // Runs Job with the link on one end of a pty pair of its own and the test as the device on
        // the other end.
        void WithDevice(Action<SerialPort, Process> Job)
        {
            string Master = Path.GetTempPath() + "link-master", Slave = Path.GetTempPath() + "link-slave";
            // Stale links are deleted first, so the wait loop below ends only once this socat has
            // made both links.
            File.Delete(Master);
            File.Delete(Slave);
            // Joins two raw pseudo-terminals without echo and links them at these two paths. The
            // link opens one end and the test's Device opens the other.
            Process Socat = Process.Start("socat", "pty,raw,echo=0,link=" + Master + " pty,raw,echo=0,link=" + Slave);
            try
            {
                while (!File.Exists(Master) || !File.Exists(Slave)) Thread.Sleep(20);
                SerialPort Device = new SerialPort(Slave);
                Device.Open();
                Open(Master);
                Job(Device, Socat);
            }
            finally
            {
                // Killed here even when Job throws, so the next test can reuse the same paths.
                if (!Socat.HasExited) Socat.Kill();
            }
        }

        static void ReadRequest(SerialPort Device)
        {
            // A function 3 request is eight bytes: address, function, a two-byte start, a two-byte
            // count and a two-byte CRC. Read may return fewer bytes than asked for, hence the
            // loop.
            byte[] Request = new byte[8];
            for (int n = 0; n < 8; ) n += Device.Read(Request, n, 8 - n);
        }

        [Fact]
        public void ReplyWithBadCrcIsAFaultAndNotSentAgain()
        {
            WithDevice((Device, Socat) =>
            {
                Client.ReadHolding(1, 33, 1, "Read", true);
                ReadRequest(Device);
                Thread.Sleep(40);
                // A reply for address 1 carrying 0x0190 (400), with 0x12 0x34 standing where its
                // CRC belongs.
                Device.Write(new byte[] { 1, 3, 2, 1, 0x90, 0x12, 0x34 }, 0, 7);
                Transaction T = Response(Client);
                Assert.Equal("Fault", T.State);
                Assert.Equal(1u, T.Metrics.BadCrc);
                Assert.Equal(1u, Client.Link.Metrics.BadCrc);
                Thread.Sleep(500); // past the request's 200 ms timeout
                // The test expects no retried request to reach the device: a bad CRC ends the
                // transaction instead of leading to a resend.
                Assert.Equal(0, Device.BytesToRead);
            });
        }

        [Fact]
        public void ReplyRightAfterTheRequestIsKept()
        {
            WithDevice((Device, Socat) =>
            {
                Client.ReadHolding(1, 33, 1, "Read", true);
                ReadRequest(Device);
                List<byte> Reply = new List<byte> { 1, 3, 2, 1, 0x90 };
                // Appends the CRC the link checks, so this reply is valid and goes out with no
                // pause after the request.
                new Crc().AddFrameCrc(Reply);
                Device.Write(Reply.ToArray(), 0, Reply.Count);
                Transaction T = Response(Client);
                Assert.Equal("Success", T.State);
                // Zero retries shows that the reply written at once was kept on the first try.
                Assert.Equal(0, T.RetryNumber);
            });
        }

        [Fact]
        public void RequestOnALostLineTimesOut()
        {
            WithDevice((Device, Socat) =>
            {
                // Ends socat so both pty ends are gone before the request is sent; the request
                // must still come back, marked TimedOut.
                Socat.Kill();
                Socat.WaitForExit();
                Client.ReadHolding(1, 33, 1, "Read", true);
                Assert.Equal("TimedOut", Response(Client).State);
            });
        }

        [Fact]
        public void MonitorQueueReceivesTheTraffic()
        {
            // Set before Open so that the link has a list to write traffic into from the first
            // frame.
            Client.Link.MonitorQueue = new List<string>();
            Open();
            Client.ReadHolding(2, 33, 1, "Read", true);
            Response(Client);
            lock (Client.Link.MonitorQueue)
            {
                // The request 02-03-00-21-00-01 is address 2, function 3, start 33, one register.
                // The reply 02-03-02-01-90 carries two bytes, 0x0190 = 400. CRC bytes follow each
                // frame, so only the starts are compared.
                Assert.StartsWith("TX: 02-03-00-21-00-01-", Client.Link.MonitorQueue[0]);
                Assert.StartsWith("RX: 02-03-02-01-90-", Client.Link.MonitorQueue[1]);
            }
        }
    }
}
