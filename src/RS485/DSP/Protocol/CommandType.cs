/*
 * Two command categories: Check as 0 and Upgrade as 1.
 */
namespace EvbeDex.Bootloader.RS485.DSP.Protocol
{
    public enum CommandType
    {
        Check = 0x00,
        Upgrade
    }
}
