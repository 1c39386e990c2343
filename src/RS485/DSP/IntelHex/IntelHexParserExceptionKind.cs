/*
 * Failure categories of IntelHexParserException, whose message is the member name.
 */
namespace EvbeDex.Bootloader.RS485.DSP.IntelHex
{
    public enum IntelHexParserExceptionKind
    {
        INVALID_LINE,
        MISSING_START_CODE,
        UNSUPPORTED_RECORD_TYPE,
        INVALID_CHECKSUM,
        UNKNOWN
    }
}
