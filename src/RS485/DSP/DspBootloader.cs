/*
 * Drives a device firmware check and upgrade over an RS485 serial link, and reports every message,
 * progress change and result through events. ParseHexToMemory reads an Intel HEX file and finds a
 * metadata block that follows a fixed start pattern. It takes the start address from that block
 * and repacks the data records into 64-byte blocks keyed by address in memoryDictionary. Upload
 * then starts a background thread that walks a step machine (passwords, investigate, bank select,
 * data loading, close bank, done) and sends each block through RequestFunction. CheckDevice runs a
 * similar threaded machine that reads identity fields. currScriptType and prevScriptType drive
 * both machines and also serve as the busy flag, while isAbort is polled once per loop pass.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using EvbeDex.Bootloader.RS485.DSP.Protocol;
using EvbeDex.Bootloader.RS485.DSP.IntelHex;
using EvbeDex.Bootloader.RS485.Communication;

namespace EvbeDex.Bootloader.RS485.DSP
{
    public class DspBootloader : IBootloader
    {
        #region Constants

        /* Serial port communication */
        private const ushort COMM_TIMEOUT = 220;
        /* Check process constants */
        private const ushort CHECK_RETRY_COUNT = 5;
        /// <summary>
        /// Each pass of the check loop ends with SpinUntil on a predicate that never holds, so this
        /// value is simply a pause in milliseconds between requests.
        /// </summary>
        private const ushort CHECK_COMMAND_INTERVAL = 10;
        /* Upgrade process constants */
        private const ushort UPGRADE_RETRY_COUNT = 10;
        /// <summary>
        /// SelectBank switches delayTime to this value once the bank echo matches. It replaces the
        /// 200 ms pause used during the handshake steps.
        /// </summary>
        private const ushort UPGRADE_COMMAND_INTERVAL = 10;
        /// <summary>
        /// Bytes per memory block. The image is padded to a multiple of it, and because block
        /// addresses advance by i / 2, each block spans 32 device addresses.
        /// </summary>
        public const ushort WRITE_MEMORY_BLOCK_LENGTH = 64;


        /// <summary>
        /// Used as the sleep after a reset frame is sent, and as the loop delay once an upload has
        /// moved on to CloseBank.
        /// </summary>
        private const int RESET_DEVICE_DELAY = 500;

        #endregion


        #region Private Fields

        /// <summary>
        /// Stays null after the parameterless constructor until AssignComPort supplies a port.
        /// Every frame, handshake or data, goes through its Send.
        /// </summary>
        private ISyncSerialPort commPort;
        /// <summary>
        /// Snapshot of IsOpen taken when a port is assigned and not refreshed afterwards, so
        /// CheckSerialPort reflects the port state at assignment time.
        /// </summary>
        private bool isComReady;

        private IntelHexParser intelHexParser;
        /// <summary>
        /// Taken from the metadata block by ParseHexToMemory, then read by the upload thread to
        /// build block addresses and to restart from the first block.
        /// </summary>
        private long startAddress;
        /// <summary>
        /// Set by Abort from the caller's thread and read once per loop pass by the worker.
        /// CheckDevice and Upload clear it before starting a worker.
        /// </summary>
        private bool isAbort;

        private PacketFactory packetFactory;
        /// <summary>
        /// The step the running machine will execute next. CheckDevice and Upload refuse to start
        /// unless it is Idle, and each worker sets it back to Idle when it ends.
        /// </summary>
        private ScriptType currScriptType;
        /// <summary>
        /// The step seen on the previous pass. When it equals currScriptType after a pass, the step
        /// did not advance and the pass counts as a retry.
        /// </summary>
        private ScriptType prevScriptType;
        /// <summary>
        /// Set when a procedure starts and again when an upload falls into WaitPowerRestore. The
        /// one-minute limit of that step is measured from it.
        /// </summary>
        private DateTime upgradeTime;


        /// <summary>
        /// Searched for in the hex data to locate the metadata block. It is also the payload of
        /// AsignCanAgent, CheckPassword1 and the WaitPowerRestore probe.
        /// </summary>
        private byte[] startPatternArray;
        /// <summary>
        /// Payload of the CheckPassword2 request.
        /// </summary>
        private byte[] stopPatternArray;
        /// <summary>
        /// Start address in little-endian order, filled by ConvertToStartAddressArray.
        /// </summary>
        private byte[] startAddressArray;
        /// <summary>
        /// A zero byte followed by the four start address bytes. SelectBank sends it and expects
        /// the device to echo it back.
        /// </summary>
        private byte[] bankAddressArray;
        /// <summary>
        /// A zero byte followed by the little-endian byte count of the padded image. It is sent
        /// with CloseBank and with CanAgentSummary.
        /// </summary>
        private byte[] dataCountArray;

        /// <summary>
        /// Total padded image size in bytes, set by ConvertToDataCountArray and reported as the
        /// total in UploadInformationChanged.
        /// </summary>
        private long totalMemorySize;
        /// <summary>
        /// Bytes counted as done so far: blocks passed times 64, recomputed after each failed
        /// data-loading request.
        /// </summary>
        private long sumMemorySize;

        /// <summary>
        /// A fixed ten-byte frame. ResetDevice overwrites byte 2 with the target ID and bytes 8 and
        /// 9 with a CRC16 before each send.
        /// </summary>
        private byte[] psuResetCmdArray;
        /// <summary>
        /// The single byte SendBootKey sends after a reset.
        /// </summary>
        private byte[] checkCmdArray;

        #endregion


        #region Public Properties

        public string Name { get; set; }
        /// <summary>
        /// True while ParseHexToMemory or either worker procedure runs. It is a flag for callers
        /// only and does not itself block a new call.
        /// </summary>
        public bool IsProcedureRunning { get; private set; }
        /// <summary>
        /// When true, an upload starts with AsignCanAgent and finishes with CanAgentSummary instead
        /// of ending at UpgradeDone.
        /// </summary>
        public bool IsCanAgent { get; set; }

        #endregion


        #region Private Variables

        /// <summary>
        /// Null means no image is prepared: CheckDevice and ParseHexToMemory clear it, and Upload
        /// refuses to run while it is null. RegulateHexRecord adds blocks in ascending address
        /// order. The upload code finds positions through Keys.ToList() and ToList(), so it depends
        /// on enumeration following that insertion order.
        /// </summary>
        private Dictionary<long, MemoryBlockContent> memoryDictionary = null;

        #endregion



        #region Constructor

        /// <summary>
        /// Leaves commPort null and isComReady false, so every procedure stops at CheckSerialPort
        /// until AssignComPort is given an open port.
        /// </summary>
        public DspBootloader()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Applies the timeout and records whether the port is already open before the shared state
        /// is set up.
        /// </summary>
        public DspBootloader(ISyncSerialPort syncSerialPort)
        {
            commPort = syncSerialPort;
            commPort.SetTimeout(COMM_TIMEOUT);

            isComReady = commPort.IsOpen;

            InitializeComponent();
        }

        #endregion


        #region Public Methods

        /// <summary>
        /// Only raises the flag. A running worker stops at the end of its current pass, after any
        /// pending send and delay. If nothing is running, the flag stays set until the next
        /// CheckDevice or Upload clears it.
        /// </summary>
        public void Abort()
        {
            isAbort = true;
        }

        /// <summary>
        /// Replaces the port used by later procedures and returns whether it was open at this
        /// moment.
        /// </summary>
        public bool AssignComPort(ISyncSerialPort syncSerialPort)
        {
            commPort = syncSerialPort;
            commPort.SetTimeout(COMM_TIMEOUT);
            isComReady = commPort.IsOpen;

            return isComReady;
        }

        /// <summary>
        /// Returns true only when the check thread was started. The actual outcome arrives later
        /// through ProcedureCompleted as DetectDevice or DetectNothing. Because it clears
        /// memoryDictionary first, an image parsed earlier must be parsed again before Upload.
        /// </summary>
        public bool CheckDevice(DeviceInformation device)
        {
            memoryDictionary = null;

            if (!CheckSerialPort())
                return false;

            if (currScriptType != ScriptType.Idle)
            {
                CompleteRunWorkCallback(ProcedureType.CheckDevice, BootloadResult.HasOthersProcessRunning);
                return false;
            }

            isAbort = false;
            upgradeTime = DateTime.Now;

            Thread checkThread = new Thread(() => CheckProcess(device));
            checkThread.IsBackground = true;
            checkThread.Name = "CheckDeviceProcess";
            checkThread.Start();

            return true;
        }

        /// <summary>
        /// Runs synchronously on the caller's thread, with no step machine and no completion event
        /// apart from the serial port result.
        /// </summary>
        public bool CheckAppCode(DeviceInformation device)
        {
            if (!CheckSerialPort())
                return false;

            //Searching available ID for device
            byte devID = 0xFF;
            // Counts down from 0xFF to the first ID that ParseBy485ID does not resolve, stopping
            // at 0. For example, if 0xFF and 0xFE resolve and 0xFD does not, 0xFD is used.
            while ((DeviceInformation.ParseBy485ID(devID) != null) && (devID != 0))
            {
                devID--;
            }

            // The result is inverted: true means the boot key sent after the reset got no reply.
            return !ImplementCheckDevice(devID);
        }

        /// <summary>
        /// Runs synchronously on the caller's thread. Each outcome is raised as a HexToMemory
        /// result, with a matching text through MessageShown, and memoryDictionary is left non-null
        /// only on success.
        /// </summary>
        public void ParseHexToMemory(DeviceInformation device, string filePath)
        {
            memoryDictionary = null;
            totalMemorySize = 0;

            ShowMessageCallback("\r\nParse image file...\r\n");
            IsProcedureRunning = true;

            if (File.Exists(filePath))
            {
                // VerifyFileName rejects names whose first three characters match any of the three
                // PIC hex keys.
                if (VerifyFileName(filePath))
                {
                    IntelHexRecord[] hexRecordArray;
                    MetaBlockContent metaBlockContent;

                    if (LoadHexFile(filePath, out hexRecordArray, out metaBlockContent))
                    {
                        ParseMetaBlockCallback(metaBlockContent);
                        ParseHexRecordCallback(hexRecordArray);

                        // The start address must be in place before Upload, because
                        // ConvertToStartAddressArray also fills bankAddressArray for the
                        // SelectBank step.
                        startAddress = metaBlockContent.StartAddress;
                        ConvertToStartAddressArray(startAddress);

                        //===20201006 copy new IntelHexRecord list===//
                        List<IntelHexRecord> newHexRecordList = new List<IntelHexRecord>();
                        // RegulateHexRecord rewrites Address, Data and DataLength of the records
                        // it receives. It is therefore given new IntelHexRecord objects filled by
                        // Copy, not the array already passed to ParseHexRecordCallback.
                        foreach (var hexRecord in hexRecordArray)
                        {
                            var newHexRecord = new IntelHexRecord();
                            newHexRecord.Copy(hexRecord);
                            newHexRecordList.Add(newHexRecord);
                        }
                        //===20201006 copy new IntelHexRecord list===//                        

                        if (RegulateHexRecord(newHexRecordList.ToArray(), startAddress, out memoryDictionary))
                        {
                            // Total size is block count times 64; for 10 blocks that is 640 bytes.
                            // The value becomes both dataCountArray and totalMemorySize.
                            ConvertToDataCountArray(memoryDictionary.Count * WRITE_MEMORY_BLOCK_LENGTH);
                            ShowMessageCallback("Image file is ready!!\r\n");
                            CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.MemoryAllocationReady);
                        }
                        else
                        {
                            ShowMessageCallback("           Err: Regulate hex record failed!!\r\n");
                            CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.MemoryAllocationFailed);
                        }
                    }
                    else
                    {
                        // LoadHexFile has already raised its own ImageFileNotMatch or
                        // MemoryAllocationFailed result, so listeners receive a second completion
                        // here.
                        ShowMessageCallback("           Err: Regulate hex record failed!!\r\n");
                        CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.MemoryAllocationFailed);
                    }
                }
                else
                {
                    ShowMessageCallback("           Err: Image file is not match!!\r\n");
                    CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.ImageFileNotMatch);
                }
            }
            else
            {
                ShowMessageCallback("           Err: Image file dose not exist!!\r\n");
                CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.ImageFileNotExist);
            }

            IsProcedureRunning = false;
        }

        /// <summary>
        /// Needs an open port, a parsed image and no running procedure. It returns true once the
        /// thread starts, and the outcome later arrives as Uploaded or UploadFailed.
        /// </summary>
        public bool Upload(DeviceInformation device)
        {
            if (!CheckSerialPort())
                return false;

            if (memoryDictionary == null)
            {
                CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.ImageFileNotExist);
                return false;
            }

            if (currScriptType != ScriptType.Idle)
            {
                CompleteRunWorkCallback(ProcedureType.Upload, BootloadResult.HasOthersProcessRunning);
                return false;
            }

            isAbort = false;
            upgradeTime = DateTime.Now;

            // The lambda reads the startAddress and memoryDictionary fields when the new thread
            // runs, not when Upload is called.
            Thread uploadThread = new Thread(() => UploadImageProcedure(device, startAddress, memoryDictionary));
            uploadThread.IsBackground = true;
            uploadThread.Name = "UploadImageProcess_DSP";
            uploadThread.Start();

            return true;
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Requests ProductID, SerialNumber, ModelName, HwVer and SwVer in turn, one request per
        /// pass, printing each reply. Only a successful SwVer reply sets isPass.
        /// </summary>
        private void CheckProcess(DeviceInformation device)
        {
            currScriptType = ScriptType.ProductID;
            prevScriptType = ScriptType.ProductID;
            bool isDone = false;
            bool isPass = false;
            int retry = 0;

            Command currCommand = Command.ProductID;
            ReceivedPacketContent receivedPacket;

            string msgString;

            ShowMessageCallback("\r\nCheck device...");
            IsProcedureRunning = true;

            while (true)
            {
                switch (currScriptType)
                {
                    case ScriptType.ProductID:
                        currCommand = Command.Parse(currScriptType);

                        if (RequestFunction(device, currCommand, null, 0, out receivedPacket))
                        {
                            currScriptType = ScriptType.SerialNumber;
                            // Payload bytes 0 to 3 print most significant first: a payload of 78
                            // 56 34 12 shows as 12345678.
                            msgString = string.Format("{0:X2}{1:X2}{2:X2}{3:X2}",
                                                      receivedPacket.Payload[3], receivedPacket.Payload[2], receivedPacket.Payload[1], receivedPacket.Payload[0]);
                            ShowMessageCallback(msgString);
                        }
                        break;

                    case ScriptType.SerialNumber:
                        currCommand = Command.Parse(currScriptType);

                        if (RequestFunction(device, currCommand, null, 0, out receivedPacket))
                        {
                            currScriptType = ScriptType.ModelName;
                            // Eight characters taken in swapped byte pairs (1,0,3,2,...): a
                            // payload reading BADCFEHG prints ABCDEFGH, and trailing NUL
                            // characters are trimmed.
                            msgString = string.Format("{0}{1}{2}{3}{4}{5}{6}{7}",
                                                      (Char)receivedPacket.Payload[1], (Char)receivedPacket.Payload[0],
                                                      (Char)receivedPacket.Payload[3], (Char)receivedPacket.Payload[2],
                                                      (Char)receivedPacket.Payload[5], (Char)receivedPacket.Payload[4],
                                                      (Char)receivedPacket.Payload[7], (Char)receivedPacket.Payload[6]);

                            ShowMessageCallback(msgString.TrimEnd('\0'));
                        }
                        break;

                    case ScriptType.ModelName:
                        currCommand = Command.Parse(currScriptType);

                        if (RequestFunction(device, currCommand, null, 0, out receivedPacket))
                        {
                            currScriptType = ScriptType.HwVer;
                            // Same pair swap as the serial number, but over payload bytes 8 to 15,
                            // and trailing NUL characters are not trimmed.
                            msgString = string.Format("{0}{1}{2}{3}{4}{5}{6}{7}",
                                                      (Char)receivedPacket.Payload[9], (Char)receivedPacket.Payload[8],
                                                      (Char)receivedPacket.Payload[11], (Char)receivedPacket.Payload[10],
                                                      (Char)receivedPacket.Payload[13], (Char)receivedPacket.Payload[12],
                                                      (Char)receivedPacket.Payload[15], (Char)receivedPacket.Payload[14]);

                            ShowMessageCallback(msgString);
                        }
                        break;

                    case ScriptType.HwVer:
                        currCommand = Command.Parse(currScriptType);

                        if (RequestFunction(device, currCommand, null, 0, out receivedPacket))
                        {
                            currScriptType = ScriptType.SwVer;
                            // Prints payload bytes 0 and 1 as two-digit hex joined by a dot, such
                            // as 01.02.
                            msgString = string.Format("{0:X2}.{1:X2}",
                                                      receivedPacket.Payload[0], receivedPacket.Payload[1]);

                            ShowMessageCallback(msgString);
                        }
                        break;

                    case ScriptType.SwVer:
                        currCommand = Command.Parse(currScriptType);

                        if (RequestFunction(device, currCommand, null, 0, out receivedPacket))
                        {
                            currScriptType = ScriptType.Idle;

                            // The reply carries two versions: bytes 2 and 3 are shown as PIC, and
                            // bytes 0 and 1 as DSP.
                            msgString = string.Format("PIC({0:X2}.{1:X2}) DSP({2:X2}.{3:X2})\r\n",
                                                      receivedPacket.Payload[2], receivedPacket.Payload[3],
                                                      receivedPacket.Payload[0], receivedPacket.Payload[1]);

                            ShowMessageCallback(msgString);
                            isPass = true;
                            isDone = true;
                        }
                        break;

                    case ScriptType.Idle:
                    default:
                        break;
                }


                // A pass where the step did not change counts as a retry. After CHECK_RETRY_COUNT
                // (5) such passes the step is reported as failed and skipped by taking the next
                // ScriptType value, so later steps still run.
                if (!isDone)
                {
                    if (currScriptType == prevScriptType)
                    {
                        ShowMessageCallback("Retry!!");
                        if (++retry >= CHECK_RETRY_COUNT)
                        {
                            ShowMessageCallback("\r\n           Fail!!\r\n");
                            retry = 0;
                            currScriptType = (ScriptType)((int)currScriptType + 1);
                            // Once the next value is no longer below CheckPassword1, the loop ends
                            // as a timeout with isPass still false.
                            if (currScriptType < ScriptType.CheckPassword1)
                            {
                                prevScriptType = currScriptType;
                            }
                            else
                            {
                                isDone = true; //timeout
                            }
                        }
                    }
                    else
                    {
                        // The step advanced, so the retry count starts again for the new step.
                        retry = 0;
                        prevScriptType = currScriptType;
                    }

                    SpinWait.SpinUntil(() => false, CHECK_COMMAND_INTERVAL);
                }
                else
                    break;


                // The abort flag is checked only after the pause, so an abort waits for the
                // current request and interval to finish.
                if (isAbort)
                {
                    isAbort = false;
                    break;
                }
            }

            IsProcedureRunning = false;
            // Returning to Idle is what lets CheckDevice or Upload start again.
            currScriptType = ScriptType.Idle;

            CompleteRunWorkCallback(ProcedureType.CheckDevice, isPass ? BootloadResult.DetectDevice : BootloadResult.DetectNothing);
        }

        /// <summary>
        /// Accepts a path only when the first three characters of its file name differ, ignoring
        /// case, from the first three characters of each PIC key. An empty or null path is
        /// rejected.
        /// </summary>
        private bool VerifyFileName(string filePath)
        {
            if (!String.IsNullOrEmpty(filePath))
            {
                string fileName = Path.GetFileName(filePath);
                string fileKeyword = fileName.Substring(0, 3);
                return ((string.Compare(fileKeyword, DeviceType.PIC_CSU.HexKey.Substring(0, 3), StringComparison.OrdinalIgnoreCase) != 0) &&
                        (string.Compare(fileKeyword, DeviceType.PIC_PSU.HexKey.Substring(0, 3), StringComparison.OrdinalIgnoreCase) != 0) &&
                        (string.Compare(fileKeyword, DeviceType.PIC_SBox.HexKey.Substring(0, 3), StringComparison.OrdinalIgnoreCase) != 0));
            }

            return false;
        }

        /// <summary>
        /// Raises ImageFileReady as soon as the parser yields records, before the metadata block
        /// has been found. A missing block then raises MemoryAllocationFailed, and a null parse
        /// raises ImageFileNotMatch.
        /// </summary>
        private bool LoadHexFile(string filePath, out IntelHexRecord[] intelHexRecords, out MetaBlockContent metaBlockContent)
        {
            intelHexRecords = null;
            metaBlockContent = null;

            intelHexParser.Parse(filePath, out intelHexRecords);
            if (intelHexRecords != null)
            {
                CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.ImageFileReady);

                if (ParseMetaBlock(intelHexRecords, out metaBlockContent))
                {
                    return true;
                }
                else
                {
                    CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.MemoryAllocationFailed);
                    return false;
                }
            }
            else
            {
                CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.ImageFileNotMatch);
                return false;
            }
        }

        /// <summary>
        /// Scans the data bytes of all records in order, across record boundaries, for
        /// startPatternArray. The 27 bytes after the full pattern form the metadata block. If the
        /// data ends first, or any step throws, the method returns false with outcome null.
        /// </summary>
        private bool ParseMetaBlock(IntelHexRecord[] records, out MetaBlockContent outcome)
        {
            bool isBlockReady = false;
            bool isDone = false;
            int metaDataIndex = 0;

            byte[] metaDataArray = new byte[27];
            outcome = null;


            try
            {
                int index = 0;
                foreach (var dataString in records)
                {
                    for (int j = 0; j < dataString.DataLength; j++)
                    {
                        if (isBlockReady)
                        {
                            metaDataArray[metaDataIndex++] = dataString.Data[j];
                            if (metaDataIndex >= 27)
                            {
                                isDone = true;
                                break;
                            }
                        }
                        else if (dataString.Data[j] == startPatternArray[index])
                        {
                            index++;
                            if (index >= startPatternArray.Length)
                            {
                                isBlockReady = true;
                            }
                        }
                        else
                        {
                            index = 0; //Reset index
                        }
                    }

                    if (isDone)
                        break;
                }

                if (!isDone)
                    return false;

                outcome = new MetaBlockContent();
                // Two-byte fields are read high byte second. Bytes 0 and 1 holding 02 01 give
                // V01.02.
                outcome.MetaBlockVersion = string.Format("V{0:X2}.{1:X2}", metaDataArray[1], metaDataArray[0]);
                outcome.SoftwareVersion = string.Format("V{0:X2}.{1:X2}", metaDataArray[10], metaDataArray[9]);
                outcome.StartAddressText = String.Format("0x{0:X2}{1:X2}{2:X2}{3:X2}",
                                                         metaDataArray[16], metaDataArray[15], metaDataArray[14], metaDataArray[13]);
                outcome.StopAddressText = String.Format("0x{0:X2}{1:X2}{2:X2}{3:X2}",
                                                        metaDataArray[20], metaDataArray[19], metaDataArray[18], metaDataArray[17]);
                // Bytes 13 to 16 are a little-endian address: 00 00 02 00 gives the text
                // 0x00020000 and a StartAddress of 0x20000.
                outcome.StartAddress = Convert.ToInt64(String.Format("{0:X}{1:X2}{2:X2}{3:X2}",
                                                       metaDataArray[16], metaDataArray[15], metaDataArray[14], metaDataArray[13]), 16);
                
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds one contiguous byte image from the data records that lie at or above
        /// startAddress, then cuts it into 64-byte blocks. Any exception leaves memoryBank null and
        /// returns false. An empty input yields an empty dictionary and true.
        /// </summary>
        private bool RegulateHexRecord(IntelHexRecord[] records, long startAddress, out Dictionary<long, MemoryBlockContent> memoryBank)
        {
            List<IntelHexRecord> fillHexRecordList = new List<IntelHexRecord>();
            List<byte> dataByteList = new List<byte>();
            long offsetAddress = 0;

            //Addresses start from 0, and filled records
            try
            {
                for (int i = 0; i < records.Length; i++)
                {
                    //Get offset address
                    if (records[i].Type == IntelHexRecordType.ExtendedLinearAddressRecord)
                    {
                        // An extended linear address record supplies the upper 16 bits: data bytes
                        // 00 02 set the offset to 0x00020000 for the data records that follow.
                        // Records of any other type are ignored.
                        offsetAddress = records[i].Data[0] << 8;
                        offsetAddress += records[i].Data[1];
                        offsetAddress = (offsetAddress << 16);
                        continue;
                    }

                    //Add offset address to filled record
                    if (records[i].Type == IntelHexRecordType.DataRecord)
                    {
                        // This rewrites the record's own Address, which is why ParseHexToMemory
                        // passes copies.
                        records[i].Address += offsetAddress;
                        if (records[i].Address < startAddress)
                            continue;

                        //Filling blank records
                        if (fillHexRecordList.Count > 0)
                        {
                            var previous = fillHexRecordList[fillHexRecordList.Count - 1];
                            // Each address step counts as two bytes. With the previous record at
                            // 0x100 holding 16 bytes and the next at 0x110, offset is 32 and size
                            // is 16, so the previous record grows to 32 bytes padded with 0xFF.
                            // Contiguous or overlapping records leave size at zero or below, and
                            // nothing changes.
                            var offset = (records[i].Address - previous.Address) * 2;
                            var size = (int)(offset - previous.DataLength);

                            if (size > 0)
                            {
                                var newLength = previous.DataLength + size;
                                byte[] array = new byte[newLength];
                                for (int k = 0; k < array.Length; k++)
                                    array[k] = 0xFF;
                                Array.Copy(previous.Data, 0, array, 0, previous.DataLength);

                                fillHexRecordList[fillHexRecordList.Count - 1].Data = array;
                                fillHexRecordList[fillHexRecordList.Count - 1].DataLength = newLength;
                            }
                        }

                        fillHexRecordList.Add(records[i]);
                    }
                }

                dataByteList.Clear();
                foreach (var hexRecord in fillHexRecordList)
                {
                    dataByteList.AddRange(hexRecord.Data);
                }

                // Pads the tail so the image splits evenly, for example 100 bytes becomes 128
                // bytes and two blocks.
                while ((dataByteList.Count % WRITE_MEMORY_BLOCK_LENGTH) != 0)
                {
                    dataByteList.Add(0xFF);
                }


                memoryBank = null;
                GC.Collect();

                memoryBank = new Dictionary<long, MemoryBlockContent>();
                byte[] dataArray = dataByteList.ToArray();
                for (int i = 0; i < dataByteList.Count; i = (i + WRITE_MEMORY_BLOCK_LENGTH))
                {
                    MemoryBlockContent memoryBlock = new MemoryBlockContent(WRITE_MEMORY_BLOCK_LENGTH);
                    // Block address is startAddress plus half the byte offset, so the block
                    // starting at image byte 64 sits at startAddress + 32.
                    memoryBlock.Address = startAddress + i / 2;
                    Array.Copy(dataArray, i, memoryBlock.DataArray, 0, WRITE_MEMORY_BLOCK_LENGTH);

                    memoryBank.Add(memoryBlock.Address, memoryBlock);
                }

                return true;
            }
            catch
            {
                memoryBank = null;
                return false;
            }
        }

        /// <summary>
        /// Each pass runs one step and then waits delayTime: 200 ms during the handshake,
        /// UPGRADE_COMMAND_INTERVAL during data loading, and RESET_DEVICE_DELAY from CloseBank on.
        /// isPass is set only when data loading reaches its last block, and the result is Uploaded
        /// only if a final step also sets isDone.
        /// </summary>
        private void UploadImageProcedure(DeviceInformation device, long startAddress, Dictionary<long, MemoryBlockContent> memDict)
        {
            currScriptType = IsCanAgent ? ScriptType.AsignCanAgent : ScriptType.CheckPassword1;
            prevScriptType = IsCanAgent ? ScriptType.AsignCanAgent : ScriptType.CheckPassword1;
            bool isDone = false;
            bool isPass = false;
            int retry = 0;
            int resend = -1;

            Command currCommand = Command.CheckPassword1;
            ReceivedPacketContent receivedPacket;

            int dictIndex = 0;
            long address = startAddress;
            int delayTime = 200;

            ShowMessageCallback("\r\nTransferring program memory...");
            IsProcedureRunning = true;

            while (true)
            {
                switch (currScriptType)
                {
                    case ScriptType.AsignCanAgent:
                        currCommand = Command.Parse(currScriptType);

                        if (RequestFunction(device, currCommand, startPatternArray, startPatternArray.Length, out receivedPacket))
                        {
                            currScriptType = ScriptType.CheckPassword1;
                            ShowMessageCallback("Running...");
                        }
                        break;

                    case ScriptType.CheckPassword1:
                        currCommand = Command.Parse(currScriptType);
                        // Resets the block position each time this step runs, so a restarted
                        // handshake sends the image from its first block.
                        dictIndex = 0;
                        address = startAddress;

                        if (RequestFunction(device, currCommand, startPatternArray, startPatternArray.Length, out receivedPacket))
                        {
                            currScriptType = ScriptType.CheckPassword2;
                            ShowMessageCallback("Pass!!");
                        }
                        break;

                    case ScriptType.CheckPassword2:
                        currCommand = Command.Parse(currScriptType);

                        if (RequestFunction(device, currCommand, stopPatternArray, stopPatternArray.Length, out receivedPacket))
                        {
                            currScriptType = ScriptType.Investigate;
                            ShowMessageCallback("Pass!!");
                        }
                        break;

                    case ScriptType.Investigate:
                        currCommand = Command.Parse(currScriptType);

                        if (RequestFunction(device, currCommand, null, 0, out receivedPacket))
                        {
                            currScriptType = ScriptType.SelectBank;
                            ShowMessageCallback("OK!!");
                        }
                        break;

                    case ScriptType.SelectBank:
                        currCommand = Command.Parse(currScriptType);

                        if (RequestFunction(device, currCommand, bankAddressArray, bankAddressArray.Length, out receivedPacket))
                        {
                            // The step advances only if the reply payload starts with the same
                            // five bytes that were sent; otherwise it stays and is retried.
                            if (CompareArray(receivedPacket.Payload.ToArray(), bankAddressArray, bankAddressArray.Length))
                            {
                                currScriptType = ScriptType.DataLoading;
                                sumMemorySize = 0;
                                delayTime = UPGRADE_COMMAND_INTERVAL;
                                ShowMessageCallback("OK!!");
                                ShowMessageCallback(String.Format("\r\n           {0}...", Command.DataLoading.Text));
                            }
                        }
                        break;

                    case ScriptType.DataLoading:
                        currCommand = Command.Parse(currScriptType);

                        MemoryBlockContent currMemoryBlock;
                        // address is the block the device asked for next. If no block has that
                        // address, the next block in dictionary order is used, and when none is
                        // left the upload moves to CloseBank. With an empty dictionary the first
                        // pass goes straight to CloseBank with isPass false.
                        if (!SerachMemoryBlock(memDict, address, ref dictIndex, out currMemoryBlock))
                        {
                            if (ProcessNextddress(memDict, ref dictIndex, ref address))
                            {
                                currScriptType = ScriptType.CloseBank;
                                delayTime = RESET_DEVICE_DELAY;
                                break;
                            }
                            SerachMemoryBlock(memDict, address, ref dictIndex, out currMemoryBlock);
                        }

                        byte[] dataArray = currMemoryBlock.Merge();
                        // On an accepted reply, payload bytes 0 to 3 are the little-endian address
                        // the device wants next: 20 00 02 00 means 0x00020020, which the next pass
                        // looks up.
                        if (RequestFunction(device, currCommand, Command.ReplayDataLoading, dataArray, dataArray.Length, out receivedPacket))
                        {
                            address = receivedPacket.Payload[0] +
                                      (receivedPacket.Payload[1] << 8) +
                                      (receivedPacket.Payload[2] << 16) +
                                      (receivedPacket.Payload[3] << 24);
                            // resend starts at -1 and rises with every accepted reply, so the
                            // Resend message appears from the second accepted reply onward.
                            resend++;

                            if (resend > 0)
                            {
                                ShowMessageCallback(string.Format(" Resend#{0}... ", resend));
                            }

                            //Wait for PSU store data to memory, Improve upgrading speed
                            Thread.CurrentThread.Join(600);
                        }
                        else
                        {
                            // A request that gets no valid ReplayDataLoading reply is the path
                            // that advances to the next block. Once past the last block the upload
                            // moves to CloseBank and isPass is set.
                            if (ProcessNextddress(memDict, ref dictIndex, ref address))
                            {
                                currScriptType = ScriptType.CloseBank;
                                ShowMessageCallback("OK!!");
                                delayTime = RESET_DEVICE_DELAY;
                                isPass = true;
                            }

                            // dictIndex counts blocks passed: 5 of 20 gives 25% and 320 bytes.
                            // After the last block, dictIndex equals Count, so progress reads
                            // 100%.
                            float percent = (float)dictIndex / memDict.Count;
                            sumMemorySize = dictIndex * WRITE_MEMORY_BLOCK_LENGTH;
                            ChangeProcedureProgressCallback(ProcedureType.Upload, (int)(percent * 100));
                            ChangeUploadInformationCallback(sumMemorySize, totalMemorySize);
                        }
                        break;

                    case ScriptType.CloseBank:
                        currCommand = Command.Parse(currScriptType);

                        if (RequestFunction(device, currCommand, dataCountArray, dataCountArray.Length, out receivedPacket))
                        {
                            currScriptType = ScriptType.UpgradeDone;
                            ShowMessageCallback("OK!!");
                        }
                        break;

                    case ScriptType.UpgradeDone:
                        currCommand = Command.Parse(currScriptType);

                        // UpgradeDone sends a one-byte payload of zero.
                        if (RequestFunction(device, currCommand, new byte[] { 0x00 }, 1, out receivedPacket))
                        {
                            if (IsCanAgent)
                            {
                                ShowMessageCallback("OK!!");
                                currScriptType = ScriptType.CanAgentSummary;
                            }
                            else
                            {
                                ShowMessageCallback("OK!!");
                                ShowMessageCallback("\r\nTransferred program memory successfully ★★★★★\r\n");
                                currScriptType = ScriptType.Idle;
                                isDone = true;
                            }
                        }
                        break;

                    // Reached only after CloseBank fails UPGRADE_RETRY_COUNT times. It probes with
                    // CheckPassword1 every 200 ms; on success it rewinds to the first block and
                    // resumes at CheckPassword2, so the whole image is sent again.
                    case ScriptType.WaitPowerRestore:
                        delayTime = 200;
                        currCommand = Command.CheckPassword1;
                        ShowMessageCallback("\r\n           Wait power restore...\r\n");

                        if (RequestFunction(device, currCommand, startPatternArray, startPatternArray.Length, out receivedPacket))
                        {
                            ShowMessageCallback("Pass!!");
                            dictIndex = 0;
                            address = startAddress;
                            currScriptType = ScriptType.CheckPassword2;
                        }
                        break;

                    case ScriptType.CanAgentSummary:
                        currCommand = Command.Parse(currScriptType);

                        if (RequestFunction(device, currCommand, dataCountArray, dataCountArray.Length, out receivedPacket))
                        {
                            // Only the CAN agent path reaches here, and it prints the client
                            // summary before finishing.
                            ParseCanAgentSummary(currCommand, receivedPacket.Payload.ToArray());
                            ShowMessageCallback("\r\nTransferred program memory successfully ★★★★★\r\n");
                            currScriptType = ScriptType.Idle;
                            isDone = true;
                        }
                        break;

                    case ScriptType.Idle:
                    default:
                        break;
                }


                if (!isDone)
                {
                    // WaitPowerRestore has no retry count, only a one-minute limit from
                    // upgradeTime. DataLoading never counts retries, because its progress is
                    // tracked by block addresses rather than step changes. Every other step gets
                    // UPGRADE_RETRY_COUNT (10) unchanged passes.
                    if (currScriptType == prevScriptType)
                    {
                        if (currScriptType == ScriptType.WaitPowerRestore)
                        {
                            if ((DateTime.Now - upgradeTime).TotalMinutes >= 1)
                            {
                                ShowMessageCallback("\r\n           Retry more than 1 mins,\nupgrade stop!!\r\n");
                                break;
                            }
                        }
                        else if (currScriptType == ScriptType.DataLoading)
                        {
                            //Not to show message right now
                        }
                        else
                        {
                            ShowMessageCallback("Retry...");
                            if (++retry >= UPGRADE_RETRY_COUNT)
                            {
                                ShowMessageCallback("\r\n           Fail!!\r\n");
                                // A failing CloseBank falls back to WaitPowerRestore; any other
                                // failing step ends the upload. Setting prevScriptType here makes
                                // the very next pass count as unchanged.
                                currScriptType = (currScriptType == ScriptType.CloseBank) ? ScriptType.WaitPowerRestore : ScriptType.Idle;
                                upgradeTime = DateTime.Now;
                                retry = 0;
                                prevScriptType = currScriptType;
                                if (currScriptType == ScriptType.Idle)
                                    break;
                            }
                        }
                    }
                    else
                    {
                        retry = 0;
                        prevScriptType = currScriptType;
                    }

                    Thread.CurrentThread.Join(delayTime);
                }
                else
                    break;


                if (isAbort)
                {
                    break;
                }
            }


            // The abort notice is printed after the loop so it follows the last step's messages.
            // The flag is cleared so the next procedure starts clean.
            if (isAbort)
            {
                isAbort = false;
                ShowMessageCallback("\r\nTransferring program memory has been aborted!!\r\n");
            }


            IsProcedureRunning = false;
            currScriptType = ScriptType.Idle;

            // Progress and byte counters are reset to zero before the final result is raised.
            ChangeProcedureProgressCallback(ProcedureType.Upload, 0);
            ChangeUploadInformationCallback(0, 0);
            CompleteRunWorkCallback(ProcedureType.Upload, (isPass && isDone) ? BootloadResult.Uploaded : BootloadResult.UploadFailed);
        }

        /// <summary>
        /// On a hit it also moves dictIndex to the key's position, found by a linear scan over a
        /// fresh key list, so each call costs time in proportion to the block count. On a miss
        /// dictIndex stays unchanged.
        /// </summary>
        private bool SerachMemoryBlock(Dictionary<long, MemoryBlockContent> memDict, long address, ref int dictIndex, out MemoryBlockContent memBlock)
        {
            if (memDict.ContainsKey(address))
            {
                memBlock = memDict[address];
                dictIndex = memDict.Keys.ToList().IndexOf(address);
                return true;
            }
            else
            {
                memBlock = null;
                return false;
            }
        }

        /// <summary>
        /// Returns true when no block follows, leaving address unchanged but dictIndex equal to
        /// Count. With three blocks and dictIndex 2, the increment gives 3, which is at least 3, so
        /// the result is true.
        /// </summary>
        private bool ProcessNextddress(Dictionary<long, MemoryBlockContent> memDict, ref int dictIndex, ref long address)
        {
            if (++dictIndex >= memDict.Count)
            {
                return true;
            }
            else
            {
                address = memDict.ToList()[dictIndex].Value.Address;
                return false;
            }
        }

        /// <summary>
        /// Byte 0 is printed as the client count, and the remaining nonzero bytes are listed as hex
        /// IDs. For example, 02 11 00 13 prints a count of 2 followed by (11 13).
        /// </summary>
        private void ParseCanAgentSummary(Command cmd, byte[] dataArray)
        {
            ShowMessageCallback(String.Format("Total client # = {0}", dataArray[0]));

            string msg = " (";
            for (int i = 1; i < dataArray.Length; i++)
            {
                if (dataArray[i] != 0) //0x00 means this client is not exist
                {
                    msg += String.Format("{0:X2} ", dataArray[i]);
                }
            }
            ShowMessageCallback(msg.TrimEnd(' ') + ")");
        }

        /// <summary>
        /// Called by both constructors. It puts the machine in Idle and allocates the pattern,
        /// address and command arrays that the procedures later fill or send.
        /// </summary>
        private void InitializeComponent()
        {
            startAddress = 0;
            intelHexParser = new IntelHexParser();
            packetFactory = PacketFactory.GetInstance();

            currScriptType = ScriptType.Idle;
            prevScriptType = ScriptType.Idle;
            Name = "DSP";


            startPatternArray = new byte[] { 0x7C, 0x0F, 0x4C, 0xF0, 0x21, 0x4A, 0x55 };
            stopPatternArray = new byte[] { 0x96, 0x5A, 0x8F, 0x30, 0xF0, 0x63, 0xE0 };
            startAddressArray = new byte[4];
            bankAddressArray = new byte[1 + 4];
            dataCountArray = new byte[1 + 4];

            psuResetCmdArray = new byte[] { 0xF0, 0x10, 0xFE, 0x05, 0x01, 0x8A, 0xFF, 0x00, 0x00, 0x00 };
            checkCmdArray = new byte[] { 0xc1 };
        }

        /// <summary>
        /// Raises a CheckCommunication result either way, so every public procedure first reports
        /// port readiness.
        /// </summary>
        private bool CheckSerialPort()
        {
            if (!isComReady)
            {
                CompleteRunWorkCallback(ProcedureType.CheckCommunication, BootloadResult.SerialPortNotReady);
                ShowMessageCallback("           Err: Serial port is not ready yet!!\r\n");
                return false;
            }

            //success
            CompleteRunWorkCallback(ProcedureType.CheckCommunication, BootloadResult.SerialPortReady);
            return true;
        }

        private bool ImplementCheckDevice(byte devID)
        {
            ResetDevice(devID);

            // The boot key's reply status is the whole result; the reset itself reports nothing.
            return SendBootKey();
        }

        private bool SendBootKey()
        {
            byte[] tempPacket;
            // Sends the one-byte key and waits for a two-byte reply. The returned bytes are
            // discarded and only the success flag is kept.
            return commPort.Send(checkCmdArray, 1, 1 + 1, out tempPacket);
        }

        private void ResetDevice(byte devID)
        {
            // The CRC covers the first eight bytes and is stored low byte first in bytes 8 and 9,
            // so the frame must be rebuilt on every call because the ID byte changes.
            psuResetCmdArray[2] = devID;
            var crc16 = Utility.CalculateCRC16(psuResetCmdArray, psuResetCmdArray.Length - 2);
            psuResetCmdArray[8] = (byte)(crc16 & 0x00FF);
            psuResetCmdArray[9] = (byte)((crc16 & 0xFF00) >> 8);

            byte[] tempPacket;
            commPort.Send(psuResetCmdArray, 10, 10, out tempPacket, true);

            // Gives the device RESET_DEVICE_DELAY milliseconds after the reset before the boot key
            // is sent.
            Thread.CurrentThread.Join(RESET_DEVICE_DELAY);
        }

        /// <summary>
        /// Prints the step label before each request. Idle, WaitPowerRestore and DataLoading are
        /// skipped, so data loading, which repeats once per block, prints no label per request.
        /// </summary>
        private void ShowRequest(ScriptType type)
        {
            if ((type == ScriptType.Idle) ||
                (type == ScriptType.WaitPowerRestore) ||
                (type == ScriptType.DataLoading))
            {
                return;
            }

            Command command = Command.Parse(type);
            ShowMessageCallback(String.Format("\r\n           {0}: ", command.Text));
        }

        /// <summary>
        /// Splits the address into little-endian bytes: 0x00020000 gives 00 00 02 00, and the bank
        /// array becomes 00 00 00 02 00.
        /// </summary>
        private void ConvertToStartAddressArray(long startAddress)
        {
            startAddressArray[0] = (byte)(startAddress & 0xFF);
            startAddressArray[1] = (byte)(startAddress >> 8 & 0xFF);
            startAddressArray[2] = (byte)(startAddress >> 16 & 0xFF);
            startAddressArray[3] = (byte)(startAddress >> 24 & 0xFF);

            bankAddressArray[0] = 0x00;
            bankAddressArray[1] = startAddressArray[0];
            bankAddressArray[2] = startAddressArray[1];
            bankAddressArray[3] = startAddressArray[2];
            bankAddressArray[4] = startAddressArray[3];
        }

        /// <summary>
        /// For 640 bytes (0x280) the array becomes 00 80 02 00 00.
        /// </summary>
        private void ConvertToDataCountArray(long dataCount)
        {
            dataCountArray[0] = 0;
            dataCountArray[1] = (byte)(dataCount & 0xFF);
            dataCountArray[2] = (byte)(dataCount >> 8 & 0xFF);
            dataCountArray[3] = (byte)(dataCount >> 16 & 0xFF);
            dataCountArray[4] = (byte)(dataCount >> 24 & 0xFF);
            totalMemorySize = dataCount;
        }

        private bool RequestFunction(DeviceInformation device, Command cmd, byte[] dataArray, int length, out ReceivedPacketContent packetContent)
        {
            // Overload for steps whose reply must carry the same command that was sent.
            return RequestFunction(device, cmd, cmd, dataArray, length, out packetContent);
        }

        /// <summary>
        /// Builds the frame through PacketFactory, then requires three stages: Send gets a reply of
        /// cmd.ResponsePacketLength bytes, Parse accepts it, and ValidateResponsePacket matches it
        /// against replyCmd. Callers read packetContent.Payload only after true.
        /// </summary>
        private bool RequestFunction(DeviceInformation device, Command cmd, Command replyCmd, byte[] dataArray, int length, out ReceivedPacketContent packetContent)
        {
            ShowRequest(cmd.ScriptType);
            packetContent = null;

            byte[] tempPacket = packetFactory.Create(device, cmd, dataArray, length);

            byte[] received;
            bool isReceived = commPort.Send(tempPacket, tempPacket.Length, cmd.ResponsePacketLength, out received);
            if (!isReceived)
                return false;

            bool returnPacketParsed = packetFactory.Parse(received, received.Length, out packetContent);
            if (!returnPacketParsed)
                return false;

            bool commandTheSame = packetFactory.ValidateResponsePacket(device, cmd, replyCmd, packetContent);

            // By this point the first two flags are already true, so the result equals
            // commandTheSame.
            return (isReceived & returnPacketParsed & commandTheSame);
        }

        private bool CompareArray(byte[] array1, byte[] array2, int len)
        {
            // Either array being shorter than len gives false; a len of zero gives true.
            if ((array1.Length < len) || (array2.Length < len))
                return false;

            for (int i = 0; i < len; i++)
            {
                if (array1[i] != array2[i])
                    return false;
            }
            return true;
        }

        #endregion


        #region Events

        /// <summary>
        /// Raises HexParsed with raw record strings.
        /// </summary>
        private void ParseHexCallback(string[] records)
        {
            //Update UI
            if (HexParsed != null)
                HexParsed(this, records);
        }

        // 訊息都靠這一條路線來通報
        private void ShowMessageCallback(string message)
        {
            if (MessageShown != null)
                MessageShown(this, message);
        }
        // 完成工序後，執行結果都靠這一條路線來通報
        private void CompleteRunWorkCallback(ProcedureType procType, BootloadResult result)
        {
            //Update UI
            if (ProcedureCompleted != null)
                ProcedureCompleted(this, procType, result);
        }
        /// <summary>
        /// Clamps the percentage to 0 through 100 before raising ProcedureProgressChanged.
        /// </summary>
        private void ChangeProcedureProgressCallback(ProcedureType procType, int progressPercentage)
        {
            //Update UI
            if (progressPercentage < 0)
                progressPercentage = 0;
            else if (progressPercentage > 100)
                progressPercentage = 100;

            if (ProcedureProgressChanged != null)
                ProcedureProgressChanged(this, procType, progressPercentage);
        }
        /// <summary>
        /// Passes the done and total byte counts; both are zero after an upload ends.
        /// </summary>
        private void ChangeUploadInformationCallback(long current, long total)
        {
            if (UploadInformationChanged != null)
                UploadInformationChanged(this, current, total);
        }

        private void ParseMetaBlockCallback(MetaBlockContent metaBlockContent)
        {
            //Update UI
            if (MetaBlockParsed != null)
                MetaBlockParsed(this, metaBlockContent);
        }

        private void ParseHexRecordCallback(IntelHexRecord[] hexRecords)
        {
            //Update UI
            if (HexRecordParsed != null)
                HexRecordParsed(this, hexRecords);
        }


        /// <summary>
        /// Handlers run on whichever thread raises them, which for CheckDevice and Upload is the
        /// background worker. UI handlers must therefore marshal to their own thread.
        /// </summary>
        public event HexParsedEventHandler HexParsed;
        public event MessageShownEventHandler MessageShown;
        public event ProcedureCompletedEventHandler ProcedureCompleted;
        public event ProcedureProgressChangedEventHandler ProcedureProgressChanged;
        public event UploadInformationChangedEventHandler UploadInformationChanged;

        /// <summary>
        /// Carries the parsed metadata block, raised once per successful ParseHexToMemory before
        /// the records are regulated.
        /// </summary>
        public delegate void MetaBlockParsedEventHandler(object sender, MetaBlockContent metaBlockContent);
        public event MetaBlockParsedEventHandler MetaBlockParsed;

        /// <summary>
        /// Carries the parsed hex records as loaded, before any address offset or gap fill is
        /// applied.
        /// </summary>
        public delegate void IntelHexRecordParsedEventHandler(object sender, IntelHexRecord[] hexRecords);
        public event IntelHexRecordParsedEventHandler HexRecordParsed;

        #endregion
    }
}
