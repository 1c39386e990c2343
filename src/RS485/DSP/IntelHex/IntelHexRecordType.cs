/*
 * Standard Intel HEX record type codes; the byte value is printed and summed into the record
 * checksum.
 */
namespace EvbeDex.Bootloader.RS485.DSP.IntelHex
{
    public enum IntelHexRecordType : byte
    {
        DataRecord = 0x00,
        EndOfFileRecord = 0x01,
        ExtendedSegmentAddressRecord = 0x02,
        StartSegmentAddressRecord = 0x03,
        ExtendedLinearAddressRecord = 0x04,
        StartLinearAddressRecord = 0x05
    }
}
