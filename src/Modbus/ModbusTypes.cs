/*
 * Function codes and byte overlays used to build and decode frames. In TwoByteInt, Byte1 is the
 * low byte and Byte2 the high byte of the 16-bit value; in OverLoaded, Byte1 to Byte4 run from the
 * low byte of the float up.
 */
using System;
using System.Runtime.InteropServices;

namespace Modbus
{
    //==========================================
    //[Class: MODBUS]
    //==========================================
    public static class MODBUS
    {
        public const byte MODBUS_READ_HOLDING_REGISTERS = 3;
        public const byte MODBUS_READ_INPUT_REGISTERS = 4;
        public const byte MODBUS_WRITE_SINGLE_REGISTER = 6;
        public const byte MODBUS_WRITE_MULTIPLE_REGISTERS = 16;
    }

    //==========================================
    //[Struct: TwoByteInt]
    //==========================================
    [StructLayout(LayoutKind.Explicit)]
    public struct TwoByteInt
    {
        [FieldOffset(0)] public UInt16 UInteger16;
        [FieldOffset(0)] public Int16 Integer16;
        [FieldOffset(0)] public byte Byte1;
        [FieldOffset(1)] public byte Byte2;
    }

    //==========================================
    //[Struct: OverLoaded]
    //==========================================
    [StructLayout(LayoutKind.Explicit)]
    public struct OverLoaded
    {
        [FieldOffset(0)] public float FloatType;
        [FieldOffset(0)] public byte Byte1;
        [FieldOffset(1)] public byte Byte2;
        [FieldOffset(2)] public byte Byte3;
        [FieldOffset(3)] public byte Byte4;
    }
}
