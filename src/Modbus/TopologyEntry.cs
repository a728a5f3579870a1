/*
 * Plain data pair describing a connected device: an Index and a count of sub-indices, with no
 * behavior.
 */
using System;

namespace Modbus
{
    //==========================================
    //[Class: TopologyEntry]
    //Defines a connected device and its capabilities.
    //==========================================
    public class TopologyEntry
    {
        public Int16 Index;
        public byte SubIndexQty;
    }
}
