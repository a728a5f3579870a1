/*
 * Modbus RTU CRC-16: polynomial 0xA001 (reflected 0x8005), starting from 0xFFFF. The low byte of
 * the result is sent first.
 */
using System;
using System.Collections.Generic;

namespace Modbus
{
    //==========================================
    //[Class: Crc]
    //==========================================
    public class Crc
    {
        //[Public: CalcCrc16()]
        public UInt16 CalcCrc16(List<byte> Frame)
        {
            UInt16 Crc16 = 0xFFFF;
            foreach (byte B in Frame)
            {
                Crc16 ^= B;
                for (int Bit = 0; Bit < 8; Bit++)
                {
                    if ((Crc16 & 1) != 0) Crc16 = (UInt16)((Crc16 >> 1) ^ 0xA001);
                    else Crc16 = (UInt16)(Crc16 >> 1);
                }
            }
            return Crc16;
        }

        //[Public: AddFrameCrc()]
        public void AddFrameCrc(List<byte> Frame)
        {
            TwoByteInt Crc16 = new TwoByteInt();
            Crc16.UInteger16 = CalcCrc16(Frame);
            Frame.Add(Crc16.Byte1);
            Frame.Add(Crc16.Byte2);
        }
    }
}
