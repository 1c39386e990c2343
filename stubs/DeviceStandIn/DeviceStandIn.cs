/*
 * A stand-in for one device on the RS485 line, not a device: no hardware can be had here, so this
 * program answers what PicBootloader and DspBootloader send, as the library's code expects it, and
 * prints each message it takes, what it answers and each block it stores.
 *   dotnet run --project stubs/DeviceStandIn -- PORT pic|dsp RS485ID DSPID [noapp]
 * PORT is the device end of a socat pty pair; the IDs are hex. With noapp it holds no application
 * and so stays in its bootloader.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using EvbeDex.Bootloader.RS485.DSP.Protocol;

namespace EvbeDex.Bootloader.Stubs
{
    public class DeviceStandIn
    {
        private const byte BOOT_KEY = 0xC1;
        private const byte ERASE = 0x45;
        private const byte PIC_BLOCK_LENGTH = 0x80;
        private const byte FRAME_HEADER = 0xF0;
        private const byte HOST_ID = 0x10;
        private const byte ACK = 0x4B;
        private const byte NAK = 0x4E;

        // The identity that the DSP answers with, laid out where DspBootloader.CheckProcess reads it.
        private const uint PRODUCT_ID = 0x5A0030A1;
        private const string SERIAL_NUMBER = "SN004217";
        private const string MODEL_NAME = "PSU3000A";
        private static readonly byte[] HW_VERSION = { 0x01, 0x02 };
        private static readonly byte[] SW_VERSION = { 0x02, 0x05, 0x01, 0x03 }; // DSP 02.05, PIC 01.03

        private static readonly byte[] START_PATTERN = { 0x7C, 0x0F, 0x4C, 0xF0, 0x21, 0x4A, 0x55 };
        private static readonly byte[] STOP_PATTERN = { 0x96, 0x5A, 0x8F, 0x30, 0xF0, 0x63, 0xE0 };

        private readonly SerialPort port;
        private readonly bool isDsp;
        private readonly byte rs485ID;
        private readonly byte dspID;
        private bool isInBootloader;
        private long nextAddress;
        private volatile bool isRunning;
        private Thread readThread;

        public DeviceStandIn(string portName, bool isDsp, byte rs485ID, byte dspID, bool hasApplication)
        {
            this.port = new SerialPort(portName, 115200);
            this.port.ReadTimeout = 200;
            this.isDsp = isDsp;
            this.rs485ID = rs485ID;
            this.dspID = dspID;
            this.HasApplication = hasApplication;
            this.Blocks = new SortedDictionary<long, byte[]>();
        }

        public bool HasApplication { get; private set; }

        /// <summary>The stored blocks by address: byte addresses for a PIC, word addresses for a DSP.</summary>
        public SortedDictionary<long, byte[]> Blocks { get; private set; }

        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: DeviceStandIn PORT pic|dsp RS485ID DSPID [noapp]");
                return 2;
            }
            DeviceStandIn standIn = new DeviceStandIn(args[0], args[1] == "dsp", Convert.ToByte(args[2], 16),
                                                      Convert.ToByte(args[3], 16), !args.Contains("noapp"));
            standIn.Start();
            Console.WriteLine("Device stand-in ({0}, RS485 ID {1}, DSP ID {2}) on {3}", args[1], args[2], args[3], args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            this.port.Open();
            this.isRunning = true;
            this.readThread = new Thread(ReadMessages);
            this.readThread.IsBackground = true;
            this.readThread.Start();
        }

        public void Stop()
        {
            this.isRunning = false;
            this.readThread.Join();
            this.port.Close();
        }

        private void ReadMessages()
        {
            while (this.isRunning)
            {
                byte[] first = Read(1);
                if (first == null)
                    continue;

                if (first[0] == BOOT_KEY)
                {
                    bool isAnswered = this.isInBootloader || !this.HasApplication;
                    Log("boot key C1", isAnswered ? Write(0xD6, ACK) : "no answer: running its application");
                }
                else if (first[0] == ERASE && !this.isDsp)
                {
                    this.Blocks.Clear();
                    this.HasApplication = false;
                    Log("erase", Write(4, 1, 2, 3, ACK));
                }
                else if (first[0] == PIC_BLOCK_LENGTH && !this.isDsp)
                {
                    TakePicBlock(Read(PIC_BLOCK_LENGTH + 6));
                }
                else if (first[0] == FRAME_HEADER)
                {
                    TakeFrame(Read(3));
                }
                else
                {
                    Log(string.Format("byte {0:X2}", first[0]), "ignored");
                }
            }
        }

        /// <summary>Option, three address bytes, the data and two checksum bytes, as PicBootloader.WriteBlock forms them.</summary>
        private void TakePicBlock(byte[] block)
        {
            if (block == null)
                return;

            byte[] data = block.Skip(4).Take(PIC_BLOCK_LENGTH).ToArray();
            long address = (block[1] << 16) + (block[2] << 8) + block[3];
            int crc = Utility.CalculateCRC16(data, data.Length);
            byte checksumLow = (byte)(crc + block[1] + block[2] + block[3] + PIC_BLOCK_LENGTH + block[0]);
            string message = string.Format("block {0:X6}", address);
            if ((block[132] != checksumLow) || (block[133] != (byte)(crc >> 8)))
            {
                Log(message, "bad checksum: " + Write(NAK));
                return;
            }
            Store(address, data);
            this.HasApplication = true;
            Log(message, Write(ACK));
        }

        private void TakeFrame(byte[] header)
        {
            if (header == null)
                return;

            // A reset frame carries 3 or 5 where a DSP frame carries its length, which is 7 or more.
            bool isReset = (header[2] == 3) || (header[2] == 5);
            int length = (header[2] == 3) ? 11 : (header[2] == 5) ? 10 : header[2];
            if (length < 7)
            {
                Log("frame F0 " + Hex(header), "ignored");
                return;
            }
            byte[] rest = Read(length - 4);
            if (rest == null)
                return;

            byte[] frame = new byte[] { FRAME_HEADER }.Concat(header).Concat(rest).ToArray();
            int crc = Utility.CalculateCRC16(frame, length - 2);
            if ((frame[length - 2] != (byte)crc) || (frame[length - 1] != (byte)(crc >> 8)))
            {
                Log("frame " + Hex(frame), "bad CRC: ignored");
            }
            else if (isReset)
            {
                bool isOwn = frame[2] == this.rs485ID;
                this.isInBootloader |= isOwn;
                Log(string.Format("reset for {0:X2}", frame[2]), isOwn ? "restarted into its bootloader" : "not for this device: ignored");
            }
            else if (this.isDsp && (frame[2] == this.dspID))
            {
                TakeDspFrame(frame[4], frame.Skip(5).Take(length - 7).ToArray());
            }
            else
            {
                Log("frame " + Hex(frame), "not for this device: ignored");
            }
        }

        private void TakeDspFrame(byte code, byte[] payload)
        {
            Command command = Command.Parse(code);
            string message = (command == null) ? string.Format("command {0:X2}", code) : command.Text;
            byte[] answer = null;

            switch ((command == null) ? ScriptType.Idle : command.ScriptType)
            {
                case ScriptType.ProductID:
                    answer = BitConverter.GetBytes(PRODUCT_ID);
                    break;
                case ScriptType.SerialNumber:
                    answer = SwapPairs(SERIAL_NUMBER);
                    break;
                case ScriptType.ModelName:
                    answer = new byte[8].Concat(SwapPairs(MODEL_NAME)).ToArray();
                    break;
                case ScriptType.HwVer:
                    answer = HW_VERSION;
                    break;
                case ScriptType.SwVer:
                    answer = SW_VERSION;
                    break;
                case ScriptType.CheckPassword1:
                    answer = payload.SequenceEqual(START_PATTERN) ? new byte[0] : null;
                    break;
                case ScriptType.CheckPassword2:
                    if (payload.SequenceEqual(STOP_PATTERN))
                    {
                        this.Blocks.Clear();
                        this.HasApplication = false;
                        answer = new byte[0];
                    }
                    break;
                case ScriptType.AsignCanAgent:
                case ScriptType.Investigate:
                case ScriptType.CloseBank:
                    answer = new byte[0];
                    break;
                case ScriptType.SelectBank:
                    this.nextAddress = BitConverter.ToUInt32(payload, 1);
                    answer = payload;
                    break;
                case ScriptType.DataLoading:
                    long address = BitConverter.ToUInt32(payload, 0);
                    message += string.Format(" {0:X8}", address);
                    if (address != this.nextAddress)
                    {
                        // Asks for a resend from the address it expects.
                        Log(message, WriteFrame(Command.ReplayDataLoading.Code, Command.DataLoading.ResponsePacketLength,
                                                BitConverter.GetBytes((uint)this.nextAddress)));
                        return;
                    }
                    Store(address, payload.Skip(4).ToArray());
                    this.nextAddress += (payload.Length - 4) / 2; // sixteen-bit words
                    break;
                case ScriptType.UpgradeDone:
                    this.HasApplication = true;
                    answer = new byte[1];
                    break;
                case ScriptType.CanAgentSummary:
                    answer = new byte[] { 2, (byte)(this.dspID + 1), (byte)(this.dspID + 2) };
                    break;
            }

            Log(message, (answer == null) ? "no answer" : WriteFrame(code, command.ResponsePacketLength, answer));
        }

        private void Store(long address, byte[] data)
        {
            this.Blocks[address] = data;
            Console.WriteLine("    stored {0:X8}: {1}", address, Hex(data));
        }

        /// <summary>A reply frame of the given whole length; the payload is padded with zeros.</summary>
        private string WriteFrame(byte code, int length, byte[] payload)
        {
            byte[] frame = new byte[length];
            frame[0] = FRAME_HEADER;
            frame[1] = this.dspID;
            frame[2] = HOST_ID;
            frame[3] = (byte)length;
            frame[4] = code;
            Array.Copy(payload, 0, frame, 5, Math.Min(payload.Length, length - 7));
            int crc = Utility.CalculateCRC16(frame, length - 2);
            frame[length - 2] = (byte)crc;
            frame[length - 1] = (byte)(crc >> 8);
            return Write(frame);
        }

        private string Write(params byte[] bytes)
        {
            this.port.Write(bytes, 0, bytes.Length);
            return "answer " + Hex(bytes);
        }

        /// <summary>Reads count bytes, or returns null when they do not come whole.</summary>
        private byte[] Read(int count)
        {
            byte[] buffer = new byte[count];
            int received = 0;
            while (received < count)
            {
                try
                {
                    received += this.port.Read(buffer, received, count - received);
                }
                catch (TimeoutException)
                {
                    if (received > 0)
                        Log(Hex(buffer.Take(received).ToArray()), "incomplete: dropped");
                    return null;
                }
            }
            return buffer;
        }

        private static byte[] SwapPairs(string text)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
            for (int i = 0; i + 1 < bytes.Length; i += 2)
            {
                (bytes[i], bytes[i + 1]) = (bytes[i + 1], bytes[i]);
            }
            return bytes;
        }

        private static string Hex(byte[] bytes)
        {
            return string.Join(" ", bytes.Select(item => item.ToString("X2")));
        }

        private static void Log(string message, string answer)
        {
            Console.WriteLine("{0:HH:mm:ss.fff} {1} -> {2}", DateTime.Now, message, answer);
        }
    }
}
