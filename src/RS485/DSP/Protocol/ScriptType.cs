/*
 * Step identifiers that Command maps to command codes. No Command uses Idle or WaitPowerRestore,
 * so Command.Parse returns null for them.
 */
namespace EvbeDex.Bootloader.RS485.DSP.Protocol
{
    public enum ScriptType
    {
        Idle = 0,
        ProductID,
        SerialNumber,
        ModelName,
        HwVer,
        SwVer,
        CheckPassword1,
        CheckPassword2,
        AsignCanAgent,
        CanAgentSummary,
        DataLoading = 10,
        SelectBank = 11,
        CloseBank = 12,
        UpgradeDone = 13,
        Investigate = 14,
        WaitPowerRestore = 15,
    }
}
