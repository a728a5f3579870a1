/*
 * Stand-in for the temperature controllers, not part of the program: a device is not rebuilt. A
 * small Modbus RTU slave that answers, on the serial line named by its first argument, for one
 * zone at each address given after it (default 1 2 3). Function codes 3 and 4 read and 6 and 16
 * write one register table per zone; a frame for another address, with a bad CRC or with another
 * function code gets no reply. Replies wait 40 ms, as the master drops what arrives within 10 ms
 * of its request. Once a second each zone's PV (register 32, whole degrees) moves: in mode 2
 * (on-off) the heater is on below SP minus hysteresis and off above SP plus hysteresis, and the
 * heat lags the heater, so PV overshoots and oscillates about SP; in mode 3 (PID) PV settles
 * toward SP.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;

class ControllerSim
{
    const int PV = 32, SP_RANGE_HIGH = 33, SP = 34, ALARM_HIGH = 35, ALARM_LOW = 36, PB = 37, IT = 38, DE = 39,
              CYCLE_TIME = 40, HYSTERESIS = 41, MODE = 42, LIMIT_HIGH_SP = 43, LIMIT_COMPARE = 68;

    class Zone
    {
        public short[] Registers = new short[128];
        public double Pv = 20, Rate;
        public bool HeaterOn;
    }

    static Dictionary<int, Zone> Zones = new Dictionary<int, Zone>();

    static void Main(string[] args)
    {
        List<string> addresses = new List<string>(args.Length > 1 ? args : new[] { "", "1", "2", "3" });
        foreach (string a in addresses.GetRange(1, addresses.Count - 1))
        {
            int address = int.Parse(a);
            Zone zone = new Zone();
            short sp = (short)(50 + 50 * address);
            zone.Registers[SP_RANGE_HIGH] = 400;
            zone.Registers[SP] = sp;
            zone.Registers[ALARM_HIGH] = (short)(sp + 20);
            zone.Registers[ALARM_LOW] = (short)(sp - 20);
            zone.Registers[PB] = 10;
            zone.Registers[IT] = 60;
            zone.Registers[DE] = 15;
            zone.Registers[CYCLE_TIME] = 2;
            zone.Registers[HYSTERESIS] = 2;
            zone.Registers[MODE] = 3;
            zone.Registers[LIMIT_HIGH_SP] = 450;
            zone.Registers[LIMIT_COMPARE] = 1;
            zone.Registers[PV] = (short)zone.Pv;
            Zones[address] = zone;
        }

        SerialPort port = new SerialPort(args[0], 9600);
        port.ReadTimeout = 50;
        port.Open();
        List<byte> frame = new List<byte>();
        Stopwatch clock = Stopwatch.StartNew();
        long nextStep = 1000;
        while (true)
        {
            if (clock.ElapsedMilliseconds >= nextStep)
            {
                nextStep += 1000;
                foreach (Zone zone in Zones.Values) Step(zone);
            }
            try
            {
                frame.Add((byte)port.ReadByte());
            }
            catch (TimeoutException)
            {
                frame.Clear(); // a silent gap ends any partial frame
                continue;
            }
            int length = frame.Count < 2 ? 0 : frame[1] == 16 ? (frame.Count < 7 ? 0 : 9 + frame[6]) : frame[1] <= 6 ? 8 : 0;
            if (length > 0 && frame.Count >= length)
            {
                Answer(port, frame);
                frame.Clear();
            }
        }
    }

    static void Step(Zone zone)
    {
        short sp = zone.Registers[SP], hysteresis = zone.Registers[HYSTERESIS];
        if (zone.Registers[MODE] == 2)
        {
            if (zone.Pv < sp - hysteresis) zone.HeaterOn = true;
            else if (zone.Pv > sp + hysteresis) zone.HeaterOn = false;
            zone.Rate += ((zone.HeaterOn ? 0.8 : -0.5) - zone.Rate) * 0.25;
            zone.Pv += zone.Rate;
        }
        else if (zone.Registers[MODE] == 3)
        {
            zone.Rate = 0;
            zone.Pv += (sp - zone.Pv) * 0.2;
        }
        zone.Registers[PV] = (short)Math.Round(zone.Pv);
    }

    static void Answer(SerialPort port, List<byte> frame)
    {
        int n = frame.Count;
        Zone zone;
        if (Crc(frame, n - 2) != (frame[n - 2] | frame[n - 1] << 8)) return;
        if (!Zones.TryGetValue(frame[0], out zone)) return;
        int function = frame[1], start = frame[2] << 8 | frame[3], value = frame[4] << 8 | frame[5];
        List<byte> reply = new List<byte> { frame[0], frame[1] };
        if (function == 3 || function == 4)
        {
            if (start + value > zone.Registers.Length) return;
            reply.Add((byte)(value * 2));
            for (int r = start; r < start + value; r++)
            {
                reply.Add((byte)(zone.Registers[r] >> 8));
                reply.Add((byte)zone.Registers[r]);
            }
        }
        else if (function == 6 || function == 16)
        {
            int count = function == 6 ? 1 : value;
            if (start + count > zone.Registers.Length) return;
            if (function == 6) zone.Registers[start] = (short)value;
            for (int i = 0; function == 16 && i < count; i++)
                zone.Registers[start + i] = (short)(frame[7 + 2 * i] << 8 | frame[8 + 2 * i]);
            reply.AddRange(frame.GetRange(2, 4));
        }
        else return;
        int crc = Crc(reply, reply.Count);
        reply.Add((byte)crc);
        reply.Add((byte)(crc >> 8));
        Thread.Sleep(40);
        port.Write(reply.ToArray(), 0, reply.Count);
    }

    static int Crc(List<byte> bytes, int count)
    {
        int crc = 0xFFFF;
        for (int i = 0; i < count; i++)
        {
            crc ^= bytes[i];
            for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
        }
        return crc;
    }
}
