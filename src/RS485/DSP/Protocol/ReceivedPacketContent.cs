/*
 * Fields decoded from one received frame by PacketFactory.Parse. Payload starts as an empty list
 * so Parse can append to it, and the two CRC fields are compared during validation.
 */
using System.Collections.Generic;

namespace EvbeDex.Bootloader.RS485.DSP.Protocol
{
    internal class ReceivedPacketContent
    {
        public byte Header { get; set; }

        public byte Source { get; set; }

        public byte Destination { get; set; }

        public byte DataLength { get; set; }

        public Command Command { get; set; }

        public List<byte> Payload { get; set; }

        public int CalculatedCRC { get; set; }

        public int ReceivedCRC { get; set; }

        public ReceivedPacketContent()
        {
            Payload = new List<byte>();
        }
    }
}
