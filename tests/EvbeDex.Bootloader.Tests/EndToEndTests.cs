using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using EvbeDex.Bootloader.RS485;
using EvbeDex.Bootloader.RS485.Communication;
using Xunit;

namespace EvbeDex.Bootloader.Tests
{
    /// <summary>
    /// Each job through RS485Bootloader and a SyncSerialPort on the host end of a socat pair, with
    /// the device stand-in on the other end.
    /// </summary>
    public class EndToEndTests
    {
        /// <summary>
        /// 160 bytes is two and a half 64-byte DSP blocks, so the device is expected to get 32
        /// bytes of 0xFF after the image. That makes three blocks at word addresses 0x80010,
        /// 0x80030 and 0x80050, each 0x20 sixteen-bit words apart.
        /// </summary>
        private static readonly byte[] DSP_APPLICATION = HexImage.Bytes(160, 1);
        /// <summary>
        /// 480 bytes is three and three quarter 128-byte PIC blocks. With 32 bytes of 0xFF after
        /// it, the image fills four blocks at byte addresses 0x7000, 0x7080, 0x7100 and 0x7180.
        /// </summary>
        private static readonly byte[] PIC_APPLICATION = HexImage.Bytes(480, 3);

        [Fact]
        public void SyncSerialPortExchangesBytesAndReportsItsState()
        {
            using (Line line = new Line("pic", false))
            {
                SyncSerialPort port = new SyncSerialPort(Session.SYNC_TIME);
                List<bool> states = new List<bool>();
                port.StateChanged += isReady => states.Add(isReady);
                port.Open(line.HostPort, 115200);

                byte[] received;
                Assert.True(port.Send(new byte[] { 0xC1 }, 1, 2, out received));
                Assert.Equal(new byte[] { 0xD6, 0x4B }, received);

                Stopwatch watch = Stopwatch.StartNew();
                Assert.False(port.Send(new byte[] { 0x00 }, 1, 1, out received));
                Assert.True(watch.ElapsedMilliseconds >= Session.SYNC_TIME);

                // Open and Close each raise StateChanged once, first with true and then with
                // false.
                Assert.True(port.Close());
                Assert.Equal(new[] { true, false }, states);
            }

            // A reply longer than the port's 512-byte buffer comes back cut to the buffer.
            using (Line line = new Line())
            {
                byte[] reply = HexImage.Bytes(600, 0);
                line.AnswerEach(reply);
                SyncSerialPort port = new SyncSerialPort(Session.SYNC_TIME);
                port.Open(line.HostPort, 115200);
                byte[] received;
                Assert.True(port.Send(new byte[] { 0xC1 }, 1, reply.Length, out received));
                Assert.Equal(reply.Take(512), received);
                port.Close();
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(5)]
        public void CheckDeviceReportsAnUnopenedPort(int deviceTypeIndex)
        {
            DeviceType deviceType = DeviceType.ParseByIndex(deviceTypeIndex);
            Session session = new Session(deviceType);
            // A Session made without a Line has no open port, so CheckDevice returns false. The
            // result comes through CheckCommunication as SerialPortNotReady.
            Assert.False(session.Bootloader.CheckDevice(new DeviceInformation(deviceType, 0x05, 0x21)));
            Assert.Equal(BootloadResult.SerialPortNotReady, session.WaitFor(ProcedureType.CheckCommunication, 0));
        }

        [Fact]
        public void PicCheckDeviceFindsOnlyTheDeviceWithItsID()
        {
            using (Line line = new Line("pic"))
            {
                Session session = line.Join(DeviceType.PIC_CSU);
                Assert.True(session.Bootloader.CheckDevice(new DeviceInformation(DeviceType.PIC_CSU, 0x06, 0x21)));
                Assert.Equal(BootloadResult.NotCheck, session.WaitFor(ProcedureType.CheckDevice));
                Assert.DoesNotContain("MCU:", session.Messages);

                Assert.True(session.Bootloader.CheckDevice(new DeviceInformation(DeviceType.PIC_CSU, 0x05, 0x21)));
                Assert.Equal(BootloadResult.DetectDevice, session.WaitFor(ProcedureType.CheckDevice));
                Assert.Contains("MCU:  PIC32MX7xx", session.Messages);
                Assert.Equal("PIC32", session.Bootloader.Name);
            }
        }

        [Theory]
        [InlineData("pic", 0, true)]
        [InlineData("pic", 0, false)]
        [InlineData("dsp", 5, true)]
        [InlineData("dsp", 5, false)]
        public void CheckAppCodeTellsWhetherTheDeviceHoldsAnApplication(string mode, int deviceTypeIndex, bool hasApplication)
        {
            using (Line line = new Line(mode, hasApplication))
            {
                DeviceType deviceType = DeviceType.ParseByIndex(deviceTypeIndex);
                Session session = line.Join(deviceType);
                // CheckAppCode returns its answer directly rather than through ProcedureCompleted,
                // so this test waits for no result.
                Assert.Equal(hasApplication, session.Bootloader.CheckAppCode(new DeviceInformation(deviceType, 0x05, 0x21)));
            }
        }

        [Fact]
        public void PicUploadWritesTheImageIntoTheDevice()
        {
            DeviceInformation device = new DeviceInformation(DeviceType.PIC_CSU, 0x05, 0x21);
            // The name matters, because PIC parsing takes only an image named for the device type;
            // ParsingTests checks this with a VCU name.
            string image = HexImage.WritePic(HexImage.NewDirectory(), "CSU_app.hex", PIC_APPLICATION);
            using (Line line = new Line("pic"))
            {
                Session session = line.Join(DeviceType.PIC_CSU);
                session.Bootloader.ParseHexToMemory(device, image);
                Assert.True(session.Bootloader.Upload(device));
                Assert.Equal(BootloadResult.Uploaded, session.WaitFor(ProcedureType.Upload));

                byte[] padded = PIC_APPLICATION.Concat(Enumerable.Repeat((byte)0xFF, 32)).ToArray();
                Assert.Equal(new long[] { 0x7000, 0x7080, 0x7100, 0x7180 }, line.Device.Blocks.Keys);
                Assert.Equal(padded, line.Device.Blocks.Values.SelectMany(block => block));
            }

            // A device that answers the boot key with a family byte out of range is not taken.
            using (Line line = new Line())
            {
                // D6 is the usual first reply byte, but 20 takes the place of the ACK 4B.
                line.AnswerEach(new byte[] { 0xD6, 0x20 });
                Session session = line.Join(DeviceType.PIC_CSU);
                session.Bootloader.ParseHexToMemory(device, image);
                // Upload still starts and returns true. The refusal shows only as the
                // DetectNothing result of UploadCheckDevice.
                Assert.True(session.Bootloader.Upload(device));
                Assert.Equal(BootloadResult.DetectNothing, session.WaitFor(ProcedureType.UploadCheckDevice));
            }
        }

        [Fact]
        public void DspCheckDeviceReadsTheDeviceIdentity()
        {
            using (Line line = new Line("dsp"))
            {
                Session session = line.Join(DeviceType.DSP_PSU);
                Assert.True(session.Bootloader.CheckDevice(new DeviceInformation(DeviceType.DSP_PSU, 0x05, 0x21)));
                Assert.Equal(BootloadResult.DetectDevice, session.WaitFor(ProcedureType.CheckDevice));
                foreach (string identity in new[] { "5A0030A1", "SN004217", "PSU3000A", "01.02", "PIC(01.03) DSP(02.05)" })
                {
                    Assert.Contains(identity, session.Messages);
                }
                Assert.Equal("DSP", session.Bootloader.Name);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DspUploadWritesTheImageIntoTheDevice(bool isCanAgent)
        {
            using (Line line = new Line("dsp"))
            {
                Session session = StartDspUpload(line, isCanAgent);
                Assert.Equal(BootloadResult.Uploaded, session.WaitFor(ProcedureType.Upload));

                byte[] padded = DSP_APPLICATION.Concat(Enumerable.Repeat((byte)0xFF, 32)).ToArray();
                Assert.Equal(new long[] { 0x80010, 0x80030, 0x80050 }, line.Device.Blocks.Keys);
                Assert.Equal(padded, line.Device.Blocks.Values.SelectMany(block => block));
                Assert.Equal(isCanAgent, session.Messages.Contains("Total client # = 2 (22 23)"));
            }
        }

        [Theory]
        [InlineData("Data Loading...")]
        [InlineData("Data Loading...OK!!")] // the data is sent, the bank not yet closed
        public void AbortEndsADspUploadAsFailed(string abortAfter)
        {
            using (Line line = new Line("dsp"))
            {
                Session session = StartDspUpload(line, false);
                // Polls every 50 ms for at most 300 rounds, about 15 seconds, and aborts even if
                // the message never appears.
                for (int i = 0; i < 300 && !session.Messages.Contains(abortAfter); i++)
                {
                    Thread.Sleep(50);
                }
                session.Bootloader.Abort();
                // Both abort points must end the Upload procedure with UploadFailed and print the
                // abort message.
                Assert.Equal(BootloadResult.UploadFailed, session.WaitFor(ProcedureType.Upload));
                Assert.Contains("Transferring program memory has been aborted!!", session.Messages);
            }
        }

        [Fact]
        public void DspUploadEndsAsFailedWhenNoDeviceAnswers()
        {
            using (Line line = new Line())
            {
                Session session = StartDspUpload(line, false);
                Assert.Equal(BootloadResult.UploadFailed, session.WaitFor(ProcedureType.Upload, 30));
                // Once the failure is reported, the bootloader must no longer count a procedure as
                // running.
                Assert.False(session.Bootloader.IsProcedureRunning);
            }
        }

        /// <summary>
        /// Parses a fresh DSP image and starts the upload without waiting for it, so each caller
        /// waits for it or aborts it itself. IsCanAgent has to be set before Upload is called.
        /// </summary>
        private static Session StartDspUpload(Line line, bool isCanAgent)
        {
            Session session = line.Join(DeviceType.DSP_PSU);
            session.Bootloader.IsCanAgent = isCanAgent;
            DeviceInformation device = new DeviceInformation(DeviceType.DSP_PSU, 0x05, 0x21);
            session.Bootloader.ParseHexToMemory(device, HexImage.WriteDsp(HexImage.NewDirectory(), DSP_APPLICATION));
            Assert.True(session.Bootloader.Upload(device));
            return session;
        }
    }
}
