using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using EvbeDex.Bootloader;
using EvbeDex.Bootloader.RS485;
using EvbeDex.Bootloader.RS485.Communication;
using EvbeDex.Bootloader.Stubs;
using Xunit;

// The bootloaders are shared by every RS485Bootloader, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvbeDex.Bootloader.Tests
{
    /// <summary>An RS485Bootloader joined as a caller joins it, with everything it reports.</summary>
    internal sealed class Session
    {
        /// <summary>
        /// A pty pair with the stand-in on its far end answers more slowly than a device on an RS485
        /// line, so the port waits 100 ms for an answer rather than its default 20 ms.
        /// </summary>
        public const int SYNC_TIME = 100;

        public readonly RS485Bootloader Bootloader = new RS485Bootloader();
        public readonly SyncSerialPort Port = new SyncSerialPort(SYNC_TIME);
        public readonly List<string[]> ParsedHex = new List<string[]>();
        private readonly List<(ProcedureType Type, BootloadResult Result)> results = new List<(ProcedureType, BootloadResult)>();
        private readonly StringBuilder messages = new StringBuilder();

        public Session(DeviceType deviceType, string portName = null)
        {
            if (portName != null)
                this.Port.Open(portName, 115200);
            this.Bootloader.AssignComPort(this.Port);
            this.Bootloader.SetBootloaderType(deviceType);
            this.Bootloader.IsCanAgent = false;
            this.Bootloader.MessageShown += (sender, message) => { lock (this.messages) this.messages.Append(message); };
            this.Bootloader.HexParsed += (sender, records) => this.ParsedHex.Add(records);
            this.Bootloader.ProcedureCompleted += (sender, procType, result) =>
            {
                lock (this.results)
                {
                    this.results.Add((procType, result));
                    Monitor.PulseAll(this.results);
                }
            };
        }

        public string Messages { get { lock (this.messages) return this.messages.ToString(); } }

        public List<(ProcedureType Type, BootloadResult Result)> Results { get { lock (this.results) return this.results.ToList(); } }

        /// <summary>Waits for the first result of procType not taken yet and takes it.</summary>
        public BootloadResult WaitFor(ProcedureType procType, int timeoutSeconds = 120)
        {
            DateTime end = DateTime.Now.AddSeconds(timeoutSeconds);
            lock (this.results)
            {
                while (!this.results.Any(item => item.Type == procType))
                {
                    Assert.True(DateTime.Now < end, "no " + procType + " result; messages: " + this.Messages);
                    Monitor.Wait(this.results, 200);
                }
                (ProcedureType Type, BootloadResult Result) taken = this.results.First(item => item.Type == procType);
                this.results.Remove(taken);
                return taken.Result;
            }
        }
    }

    /// <summary>
    /// A line made of a socat pty pair: the host end for the library, the device end for the
    /// device stand-in when one is started.
    /// </summary>
    internal sealed class Line : IDisposable
    {
        public readonly string HostPort;
        public readonly string DevicePort;
        public readonly DeviceStandIn Device;
        private readonly Process socat;
        private Session session;
        private SerialPort rawDevice;

        public Line(string standInMode = null, bool hasApplication = true)
        {
            string directory = HexImage.NewDirectory();
            this.HostPort = Path.Combine(directory, "host");
            this.DevicePort = Path.Combine(directory, "device");
            this.socat = Process.Start("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", this.HostPort, this.DevicePort));
            for (int i = 0; i < 100 && !(File.Exists(this.HostPort) && File.Exists(this.DevicePort)); i++)
            {
                Thread.Sleep(50);
            }
            if (standInMode != null)
            {
                this.Device = new DeviceStandIn(this.DevicePort, standInMode == "dsp", 0x05, 0x21, hasApplication);
                this.Device.Start();
            }
        }

        public Session Join(DeviceType deviceType)
        {
            this.session = new Session(deviceType, this.HostPort);
            return this.session;
        }

        /// <summary>Answers each read on the device end with reply, where no stand-in runs.</summary>
        public void AnswerEach(byte[] reply)
        {
            this.rawDevice = new SerialPort(this.DevicePort, 115200);
            this.rawDevice.Open();
            Thread answering = new Thread(() =>
            {
                byte[] buffer = new byte[64];
                try
                {
                    while (this.rawDevice.Read(buffer, 0, buffer.Length) > 0)
                        this.rawDevice.Write(reply, 0, reply.Length);
                }
                catch (Exception)
                {
                    // The port was closed.
                }
            });
            answering.IsBackground = true;
            answering.Start();
        }

        public void Dispose()
        {
            this.session?.Port.Close();
            this.rawDevice?.Close();
            this.Device?.Stop();
            this.socat.Kill();
            this.socat.WaitForExit();
        }
    }

    internal static class HexImage
    {
        /// <summary>One Intel HEX line with its checksum.</summary>
        public static string Line(int type, int address, params byte[] data)
        {
            byte[] bytes = new byte[] { (byte)data.Length, (byte)(address >> 8), (byte)address, (byte)type }.Concat(data).ToArray();
            byte checksum = (byte)(-bytes.Sum(item => (int)item));
            return ":" + Convert.ToHexString(bytes) + checksum.ToString("X2");
        }

        public static byte[] Bytes(int count, int seed)
        {
            return Enumerable.Range(0, count).Select(i => (byte)(i * 7 + seed)).ToArray();
        }

        /// <summary>
        /// A DSP image under extended linear address 0x0008: the start pattern and meta block at word
        /// 0x0000, whose start address is 0x00080010, then the application from word 0x0010.
        /// </summary>
        public static string WriteDsp(string directory, byte[] application)
        {
            byte[] meta = new byte[27];
            meta[13] = 0x10;
            meta[15] = 0x08;
            byte[] head = new byte[] { 0x7C, 0x0F, 0x4C, 0xF0, 0x21, 0x4A, 0x55 }.Concat(meta).ToArray();
            List<string> lines = new List<string> { Line(4, 0, 0x00, 0x08) };
            lines.Add(Line(0, 0x0000, head.Take(16).ToArray()));
            lines.Add(Line(0, 0x0008, head.Skip(16).Take(16).ToArray()));
            for (int i = 0; i < application.Length; i += 16)
            {
                lines.Add(Line(0, 0x0010 + i / 2, application.Skip(i).Take(16).ToArray()));
            }
            lines.Add(":00000001FF");
            string path = Path.Combine(directory, "DSP_app.hex");
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>A PIC32 image of 30 records under extended linear address 0x1D00 from 0x7000.</summary>
        public static string WritePic(string directory, string fileName, byte[] application)
        {
            List<string> lines = new List<string> { Line(4, 0, 0x1D, 0x00) };
            for (int i = 0; i < application.Length; i += 16)
            {
                lines.Add(Line(0, 0x7000 + i, application.Skip(i).Take(16).ToArray()));
            }
            lines.Add(":00000001FF");
            string path = Path.Combine(directory, fileName);
            File.WriteAllLines(path, lines);
            return path;
        }

        public static string NewDirectory()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evbedex-" + Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}
