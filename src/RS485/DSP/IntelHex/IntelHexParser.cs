/*
 * Reads an Intel HEX file into one IntelHexRecord per line, skipping blank lines. A line that
 * breaks the format throws an IntelHexParserException of its kind, which Parse catches and reports
 * by leaving the records null.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EvbeDex.Bootloader.RS485.DSP.IntelHex
{
    public class IntelHexParser
    {
        public void Parse(string filePath, out IntelHexRecord[] records)
        {
            records = null;
            try
            {
                records = ReadRecords(filePath);
            }
            catch (IntelHexParserException)
            {
                // records stays null
            }
        }

        private IntelHexRecord[] ReadRecords(string filePath)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(filePath);
            }
            catch (Exception)
            {
                throw new IntelHexParserException(IntelHexParserExceptionKind.UNKNOWN);
            }

            List<IntelHexRecord> recordList = new List<IntelHexRecord>();
            foreach (string line in lines)
            {
                if (line.Trim().Length > 0)
                {
                    recordList.Add(ParseLine(line.Trim()));
                }
            }
            return recordList.ToArray();
        }

        /// <summary>
        /// A line is ':' followed by the byte count, a 16-bit address, the type, the data and a
        /// checksum, all as pairs of hex digits.
        /// </summary>
        private IntelHexRecord ParseLine(string line)
        {
            if (line[0] != ':')
                throw new IntelHexParserException(IntelHexParserExceptionKind.MISSING_START_CODE);

            byte[] lineBytes;
            try
            {
                lineBytes = Convert.FromHexString(line.Substring(1));
            }
            catch (FormatException)
            {
                throw new IntelHexParserException(IntelHexParserExceptionKind.INVALID_LINE);
            }

            if ((lineBytes.Length < 5) || (lineBytes[0] != lineBytes.Length - 5))
                throw new IntelHexParserException(IntelHexParserExceptionKind.INVALID_LINE);

            if (lineBytes[3] > (byte)IntelHexRecordType.StartLinearAddressRecord)
                throw new IntelHexParserException(IntelHexParserExceptionKind.UNSUPPORTED_RECORD_TYPE);

            IntelHexRecord record = new IntelHexRecord();
            record.DataLength = lineBytes[0];
            record.Address = (lineBytes[1] << 8) + lineBytes[2];
            record.Type = (IntelHexRecordType)lineBytes[3];
            record.Data = new byte[record.DataLength];
            Array.Copy(lineBytes, 4, record.Data, 0, record.DataLength);

            if (lineBytes[lineBytes.Length - 1] != record.Checksum)
                throw new IntelHexParserException(IntelHexParserExceptionKind.INVALID_CHECKSUM);

            return record;
        }
    }
}
