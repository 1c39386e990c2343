/*
 * Delegate signatures for IBootloader's events: parsed HEX lines, text messages, procedure
 * completion with a BootloadResult, percentage progress, and upload position against a total.
 */
using EvbeDex.Bootloader.RS485.Communication;
namespace EvbeDex.Bootloader.RS485
{
    #region Bootloader Delegates
    public delegate void HexParsedEventHandler(object sender, string[] records);
    public delegate void MessageShownEventHandler(object sender, string message);
    public delegate void ProcedureCompletedEventHandler(object sender, ProcedureType procType, BootloadResult result);
    public delegate void ProcedureProgressChangedEventHandler(object sender, ProcedureType procType, int progressPercentage);
    public delegate void UploadInformationChangedEventHandler(object sender, long current, long total);
    #endregion //Bootloader Delegates
}
