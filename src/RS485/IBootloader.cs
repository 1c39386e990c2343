/*
 * Contract that each bootloader implements, with regions that follow the phases of an upgrade:
 * assigning a serial port, checking a device, checking and parsing a HEX image, and uploading.
 * Results and progress also arrive through events; ProcedureCompleted pairs a ProcedureType with a
 * BootloadResult, so one handler can tell which phase finished and how.
 */
namespace EvbeDex.Bootloader.RS485
{
    #region Interface IBootloader
    /// <summary>
    /// IBootloader
    /// </summary>
    public interface IBootloader
    {
        #region Interface Properties
        /// <summary>
        /// 取得Bootloader名稱
        /// </summary>
        string Name { get; }

        /// <summary>
        /// 當前動作是否正在執行
        /// </summary>
        bool IsProcedureRunning { get; }

        /// <summary>
        /// 定義串列埠介接至此Bootloader設備的角色
        /// </summary>
        bool IsCanAgent { get; set; }
        #endregion //Interface Properties

        #region Interface Methods
        /// <summary>
        /// 提前中止當前的動作
        /// </summary>
        void Abort();

        /// <summary>
        /// 指派串列埠物件以供Bootloader使用
        /// </summary>
        /// <param name="comPort">串列埠物件</param>
        /// <returns>指派的成功或失敗</returns>
        #region Serial Port
        bool AssignComPort(EvbeDex.Bootloader.RS485.Communication.ISyncSerialPort comPort);
        #endregion

        #region Detection
        /// <summary>
        /// 檢查串列埠上的設備，以確認其狀態與Bootloader預設值是否相符
        /// </summary>
        /// <returns>檢查的成功或失敗</returns>
        bool CheckDevice(DeviceInformation device);
        #endregion

        #region Parsing
        /// <summary>
        /// 檢查Intel Hex檔是否有包含App code
        /// </summary>
        /// <returns>檢查成功代表存在有效的App code</returns>
        bool CheckAppCode(DeviceInformation device);

        /// <summary>
        /// 解析Intel Hex檔
        /// </summary>
        /// <param name="filePath">Hex檔路徑</param>
        void ParseHexToMemory(DeviceInformation device, string filePath);
        #endregion

        #region Upgrade
        /// <summary>
        /// Takes the same DeviceInformation as the detection and parsing methods, so one device
        /// object is passed through every phase.
        /// </summary>
        bool Upload(DeviceInformation device);
        #endregion
        #endregion //Interface Methods

        #region Interface Events
        /// <summary>
        /// HexParsed hands over record lines as strings, and UploadInformationChanged hands over a
        /// current and a total count; the delegate types live in this same namespace.
        /// </summary>
        event HexParsedEventHandler HexParsed;
        event MessageShownEventHandler MessageShown;
        event ProcedureCompletedEventHandler ProcedureCompleted;
        event ProcedureProgressChangedEventHandler ProcedureProgressChanged;
        event UploadInformationChangedEventHandler UploadInformationChanged;
        #endregion //Interface Events
    }
    #endregion //IBootloader
}
