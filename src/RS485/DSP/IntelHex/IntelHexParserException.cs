/*
 * Exception reporting which kind of Intel HEX parse failure occurred; its message is the kind's
 * enum name.
 */
using System;

namespace EvbeDex.Bootloader.RS485.DSP.IntelHex
{
    public class IntelHexParserException : Exception
    {
        public IntelHexParserExceptionKind Kind { get; internal set; }

        internal IntelHexParserException(IntelHexParserExceptionKind kind)
            : base (kind.ToString())
        {
            Kind = kind;
        }
    }
}
