/*
 * Result codes grouped by phase in separate ranges: port from 0x00, detection from 0x0A, parsing
 * from 0x14, flash erase from 0x1A, upload from 0x28, and 0x32 on its own. Parsing already fills
 * 0x14 to 0x19, so a new member there would collide with FlashErased.
 */
namespace EvbeDex.Bootloader
{
    #region BootloadResult
    public enum BootloadResult
    {
        #region Bootloader_common
        SerialPortReady = 0x00,
        SerialPortNotReady = 0x01,
        #endregion //Bootloader_common

        #region Detection
        DetectNothing = 0x0a,
        DetectFailed,
        DetectDevice,
        NotCheck,
        Aborted,
        #endregion //Detection

        #region Parsing
        ImageFileReady = 0x14,
        ImageFileNotAppCode,
        ImageFileNotExist,
        ImageFileNotMatch,
        MemoryAllocationReady,
        MemoryAllocationFailed,
        #endregion //Parsing

        #region Upgrade
        FlashErased = 0x1a,
        EraseFlashFailed,
        #endregion //Upgrade

        #region Upload
        Uploaded = 0x28,
        UploadFailed,
        #endregion //Upload

        #region Bootloader common
        HasOthersProcessRunning = 0x32
        #endregion //Bootloader common
    }
    #endregion //BootloadResult
}
