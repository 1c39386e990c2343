/*
 * Checks hex parsing without a serial line: ParseHexToMemory for DSP and PIC device types,
 * IntelHexParser directly on small files, and the request frame that PacketFactory builds. Results
 * of ParseHexToMemory are read from Sessions that are never joined to a Line.
 */
using System.IO;
using System.Linq;
using EvbeDex.Bootloader.RS485;
using EvbeDex.Bootloader.RS485.DSP;
using EvbeDex.Bootloader.RS485.DSP.IntelHex;
using EvbeDex.Bootloader.RS485.DSP.Protocol;
using Xunit;

namespace EvbeDex.Bootloader.Tests
{
    public class ParsingTests
    {
        [Fact]
        public void DspParseHexToMemoryReadsTheMetaBlockAndRejectsABadChecksum()
        {
            string path = HexImage.WriteDsp(HexImage.NewDirectory(), HexImage.Bytes(160, 1));
            Session session = new Session(DeviceType.DSP_PSU);
            // The assertion on meta below passes only if the session's parse raises
            // MetaBlockParsed on this instance that the factory returns.
            DspBootloader dsp = (DspBootloader)RS485BootloaderFactory.GetInstance().Create(DeviceType.DSP_PSU);
            MetaBlockContent meta = null;
            DspBootloader.MetaBlockParsedEventHandler handler = (sender, content) => meta = content;
            dsp.MetaBlockParsed += handler;
            session.Bootloader.ParseHexToMemory(new DeviceInformation(DeviceType.DSP_PSU, 0x05, 0x21), path);
            // Detached before the broken and unmarked parses, so those parses cannot change meta.
            dsp.MetaBlockParsed -= handler;

            Assert.Equal(0x00080010, meta.StartAddress);
            Assert.Contains((ProcedureType.HexToMemory, BootloadResult.MemoryAllocationReady), session.Results);

            string[] lines = File.ReadAllLines(path);
            // Sets the third line's checksum byte, its last two hex digits, to 00; the whole file
            // is then refused as ImageFileNotMatch.
            lines[2] = lines[2].Substring(0, lines[2].Length - 2) + "00";
            File.WriteAllLines(path, lines);
            Session broken = new Session(DeviceType.DSP_PSU);
            broken.Bootloader.ParseHexToMemory(new DeviceInformation(DeviceType.DSP_PSU, 0x05, 0x21), path);
            Assert.Equal(BootloadResult.ImageFileNotMatch, broken.WaitFor(ProcedureType.HexToMemory, 0));
            Assert.False(broken.Bootloader.IsProcedureRunning);

            // One data record at address 0 and an end-of-file record make a file that parses but
            // gives MemoryAllocationFailed.
            File.WriteAllLines(path, new[] { HexImage.Line(0, 0, HexImage.Bytes(32, 1)), ":00000001FF" });
            Session unmarked = new Session(DeviceType.DSP_PSU);
            unmarked.Bootloader.ParseHexToMemory(new DeviceInformation(DeviceType.DSP_PSU, 0x05, 0x21), path);
            Assert.Contains((ProcedureType.HexToMemory, BootloadResult.MemoryAllocationFailed), unmarked.Results);
        }

        [Fact]
        public void PicParseHexToMemoryTakesOnlyAnImageNamedForTheDevice()
        {
            string directory = HexImage.NewDirectory();
            string path = HexImage.WritePic(directory, "CSU_app.hex", HexImage.Bytes(480, 3));
            Session session = new Session(DeviceType.PIC_CSU);
            session.Bootloader.ParseHexToMemory(new DeviceInformation(DeviceType.PIC_CSU, 0x05, 0x21), path);
            Assert.Equal(BootloadResult.ImageFileReady, session.WaitFor(ProcedureType.HexToMemory, 0));
            // PIC parsing hands HexParsed the file's lines as they stand, exactly once.
            Assert.Equal(File.ReadAllLines(path), Assert.Single(session.ParsedHex));

            // The same content under another name is refused, so the name alone decides.
            string other = HexImage.WritePic(directory, "VCU_app.hex", HexImage.Bytes(480, 3));
            Session mismatch = new Session(DeviceType.PIC_CSU);
            mismatch.Bootloader.ParseHexToMemory(new DeviceInformation(DeviceType.PIC_CSU, 0x05, 0x21), other);
            Assert.Equal(BootloadResult.ImageFileNotMatch, mismatch.WaitFor(ProcedureType.HexToMemory, 0));
        }

        [Fact]
        public void ParserReadsRecordsAndSkipsBlankLines()
        {
            string path = Path.Combine(HexImage.NewDirectory(), "DSP_app.hex");
            // Type 4 with data 00 08 gives an extended linear address record. The empty line is
            // skipped, which leaves three records.
            File.WriteAllLines(path, new[] { HexImage.Line(4, 0, 0x00, 0x08), "", HexImage.Line(0, 0x1234, 0xAA, 0xBB), ":00000001FF" });
            IntelHexRecord[] records;
            new IntelHexParser().Parse(path, out records);

            Assert.Equal(new[] { IntelHexRecordType.ExtendedLinearAddressRecord, IntelHexRecordType.DataRecord, IntelHexRecordType.EndOfFileRecord }, records.Select(record => record.Type));
            Assert.Equal(0x1234, records[1].Address);
            Assert.Equal(new byte[] { 0xAA, 0xBB }, records[1].Data.Take(records[1].DataLength));
        }

        [Theory]
        [InlineData("020000040008F2")]       // no start code
        [InlineData(":020000040008F")]       // odd length
        [InlineData(":0200000400G8F2")]      // not a hex digit
        [InlineData(":030000040008F2")]      // byte count longer than the line
        [InlineData(":00000006FA")]          // record type above 5
        public void ParserLeavesRecordsNullOnALineThatBreaksTheFormat(string line)
        {
            string path = Path.Combine(HexImage.NewDirectory(), "DSP_app.hex");
            // The first line is valid, so the null comes from the bad second line: one failing
            // line drops every record. For example, byte count 03 with two data bytes fails the
            // length check, and type 06 is above StartLinearAddressRecord.
            File.WriteAllLines(path, new[] { HexImage.Line(0, 0, 0x01), line });
            IntelHexRecord[] records;
            new IntelHexParser().Parse(path, out records);
            Assert.Null(records);
        }

        [Fact]
        public void PacketFactoryEndsAFrameWithItsCrc16LowByteFirst()
        {
            byte[] frame = PacketFactory.GetInstance().Create(new DeviceInformation(DeviceType.DSP_PSU, 0x05, 0x21), Command.ProductID, null, 0);
            // Header F0, host ID 10, DSP ID 21, whole length 7 and the ProductID code 00 are
            // followed by the CRC-16 of those five bytes, 0xEF32, sent as 32 then EF. The RS485 ID
            // 05 is not in the frame.
            Assert.Equal(new byte[] { 0xF0, 0x10, 0x21, 0x07, 0x00, 0x32, 0xEF }, frame);
        }
    }
}
