/*
 * Builds outgoing DSP frames and decodes and checks incoming ones, all through one lazily created
 * shared instance. A frame is header 0xF0, source, destination, total length, command code and
 * payload, followed by a CRC-16 over all earlier bytes stored low byte first. Parse only splits a
 * buffer into a ReceivedPacketContent; ValidateResponsePacket then decides whether it is the
 * expected reply.
 */
using System;
using System.Collections.Generic;

namespace EvbeDex.Bootloader.RS485.DSP.Protocol
{
    internal class PacketFactory
    {
        #region Packet Index Definition
        //Packet byte index
        private const int PACKET_HEADER_BYTE = 0;
        private const int PACKET_SOURCE_BYTE = 1;
        private const int PACKET_DESTINATION_BYTE = 2;
        private const int PACKET_DATA_LENGTH_BYTE = 3;
        private const int PACKET_COMMAND_BYTE = 4;
        private const int PACKET_PAYLOAD_BYTE = 5;

        //Packet information
        private const byte PACKET_HEADER = 0xf0;
        private const byte PACKET_INFO_SIZE = 7;

        //PACKET_SOURCE (TX)
        private const byte TX_PACKET_SOURCE = 0x10;

        //RX Buffer
        private const UInt32 RX_BUFFER_SIZE = 24;
        #endregion

        private static PacketFactory singleton = null;

        private readonly byte[] rxBuffer = null;

        private PacketFactory()
        {
            rxBuffer = new byte[RX_BUFFER_SIZE];
        }

        public static PacketFactory GetInstance()
        {
            if (singleton == null)
                singleton = new PacketFactory();

            return singleton;
        }

        public byte[] Create(DeviceInformation deviceInfo, Command cmd, byte[] dataArray, int length)
        {
            // For example, ProductID with no payload gives seven bytes: F0, 10, the device's
            // CorrespondDspID, 07, 00 and two CRC bytes. packetSize is a byte, so a length above
            // 248 makes it wrap.
            byte packetSize = (byte)(PACKET_INFO_SIZE + length);

            byte[] packetArray = new byte[packetSize];
            packetArray[PACKET_HEADER_BYTE] = PACKET_HEADER;
            packetArray[PACKET_SOURCE_BYTE] = TX_PACKET_SOURCE;
            packetArray[PACKET_DESTINATION_BYTE] = deviceInfo.CorrespondDspID;
            packetArray[PACKET_DATA_LENGTH_BYTE] = packetSize;
            packetArray[PACKET_COMMAND_BYTE] = cmd.Code;

            // When length is zero, dataArray is never read; otherwise it must hold at least length
            // bytes.
            if (length > 0)
            {
                System.Array.Copy(dataArray, 0, packetArray, PACKET_PAYLOAD_BYTE, length);
            }

            int crc16 = Utility.CalculateCRC16(packetArray, packetSize - 2);
            packetArray[packetSize - 2] = (byte)(crc16 & 0xff);
            packetArray[packetSize - 1] = (byte)(crc16 >> 8);

            return packetArray;
        }

        public bool Parse(byte[] packetArray, int length, out ReceivedPacketContent content)
        {
            bool isParsed = false;
            content = null;

            // A buffer under seven bytes returns false with content left null; an unknown command
            // code also returns false, but with content partly filled.
            if (length >= PACKET_INFO_SIZE)
            {
                content = new ReceivedPacketContent();
                content.Header = packetArray[PACKET_HEADER_BYTE];
                content.Source = packetArray[PACKET_SOURCE_BYTE];
                content.Destination = packetArray[PACKET_DESTINATION_BYTE];
                content.DataLength = packetArray[PACKET_DATA_LENGTH_BYTE];

                content.Command = Command.Parse(packetArray[PACKET_COMMAND_BYTE]);

                if (content.Command == null)
                    return false;

                // The payload size comes from the length argument, not from the received
                // DataLength byte, which is only compared during validation.
                int payloadSize = length - PACKET_INFO_SIZE;
                if (payloadSize > 0)
                {
                    byte[] payloadArray = new byte[payloadSize];
                    System.Array.Copy(packetArray, PACKET_PAYLOAD_BYTE, payloadArray, 0, payloadSize);
                    content.Payload.AddRange(payloadArray);
                }

                // Reads the CRC in the same low-then-high layout that Create writes; the two CRCs
                // are only stored here, not compared.
                content.ReceivedCRC = packetArray[length - 1] << 8;
                content.ReceivedCRC += packetArray[length - 2];
                content.CalculatedCRC = Utility.CalculateCRC16(packetArray, length - 2);

                isParsed = true;
            }

            return isParsed;
        }

        /// <summary>
        /// Accepts only a reply from the target device to host 0x10 that has the target command's
        /// response length and code and a matching CRC. content.Command must be non-null, so pass
        /// only content for which Parse returned true.
        /// </summary>
        public bool ValidateResponsePacket(DeviceInformation targetPSU, Command targetCmd, ReceivedPacketContent content)
        {
            bool isValid = false;

            if (content.Header == PACKET_HEADER &&
                content.Source == targetPSU.CorrespondDspID &&
                content.Destination == TX_PACKET_SOURCE &&
                content.DataLength == targetCmd.ResponsePacketLength &&
                content.Command.Equals(targetCmd) &&
                content.CalculatedCRC == content.ReceivedCRC)
            {
                isValid = true;
            }

            return isValid;
        }

        /// <summary>
        /// Runs the same checks, but matches the code against replyCmd while the length still comes
        /// from targetCmd, which allows a reply code such as ReplayDataLoading's 0x90.
        /// </summary>
        public bool ValidateResponsePacket(DeviceInformation targetPSU, Command targetCmd, Command replyCmd, ReceivedPacketContent content)
        {
            bool isValid = false;

            if (content.Header == PACKET_HEADER &&
                content.Source == targetPSU.CorrespondDspID &&
                content.Destination == TX_PACKET_SOURCE &&
                content.DataLength == targetCmd.ResponsePacketLength &&
                content.Command.Equals(replyCmd) &&
                content.CalculatedCRC == content.ReceivedCRC)
            {
                isValid = true;
            }

            return isValid;
        }
    }
}
