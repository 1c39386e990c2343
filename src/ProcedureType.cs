/*
 * Tells event handlers which bootloader procedure a progress or completion report belongs to.
 */
namespace EvbeDex.Bootloader
{
    #region ProcedureType
    /// <summary>
    /// 動作型態
    /// </summary>
    public enum ProcedureType
    {
        CheckCommunication = 0x00,
        CheckDevice,
        HexToMemory,
        UploadCheckDevice,
        Upload
    }
    #endregion //ProcedureType

}
