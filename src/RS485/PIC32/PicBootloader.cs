/*
 * Drives a PIC32 bootloader over the RS485 port. It first checks an Intel HEX file. Then, on a
 * background thread, it resets the target with an addressed command frame and probes it with a
 * one-byte key. It builds a flash image in memory, erases flash and writes the image in
 * CRC-checked blocks. CheckDevice and Upload start worker threads and return at once, so results
 * arrive only through the five events. The progress fields, isAbort and picInfo are instance state
 * shared by every procedure.
 */
namespace EvbeDex.Bootloader.RS485.PIC32
{
    using EvbeDex.Bootloader;
    using EvbeDex.Bootloader.RS485.Communication;
    using System;
    using System.IO;
    using System.Threading;

    public class PicBootloader : IBootloader
    {
        /// <summary>
        /// Pause in ms after each failed try in CheckDeviceProcedure.
        /// </summary>
        private const int CHECK_DEVICE_DELAY = 800;
        /// <summary>
        /// Pause in ms after each reset frame, before the boot key is sent.
        /// </summary>
        private const int RESET_DEVICE_DELAY = 500;

        /// <summary>
        /// Values compared with picInfo.EepromFlag; while it is not EEP_FILE_EXISTS, program bytes
        /// are stored and sent.
        /// </summary>
        private const byte EEP_FILE_NONE = 0;
        private const byte EEP_FILE_EXISTS = 0x0b;

        private ISyncSerialPort comPort;
        /// <summary>
        /// Snapshot of comPort.IsOpen taken in AssignComPort; later opening or closing of the port
        /// does not update it.
        /// </summary>
        private bool isComReady;
        /// <summary>
        /// Lines of the last file read by VerifyAppImage; Upload passes them to the worker as the
        /// image source.
        /// </summary>
        private string[] hexMemory;
        /// <summary>
        /// Command frames are sent as built in the constructor; ResetDevice overwrites the ID and
        /// CRC bytes of the two reset frames in place on every call.
        /// </summary>
        private byte[] checkCmdArray;
        private byte[] csuResetCmdArray;
        private byte[] psuResetCmdArray;
        private byte[] earseCmdArray;
        /// <summary>
        /// Progress state shared by CheckDeviceProcedure, EraseFlash and LoadImage; each resets it
        /// before use.
        /// </summary>
        private float progressPercentage;
        private float progressStep;
        private PicInformation picInfo;
        /// <summary>
        /// Set by Abort, polled by CheckDeviceProcedure and PrepareAndWriteBlock, and cleared when
        /// a check or upload procedure ends.
        /// </summary>
        private bool isAbort;
        /// <summary>
        /// Bytes reported as written so far, capped at TotalByteInFile.
        /// </summary>
        private long sumMemorySize;

        public PicBootloader()
        {
            this.Name = "PIC32";
            this.hexMemory = null;
            this.checkCmdArray = new byte[] { 0xc1 };
            this.csuResetCmdArray = new byte[] { 0xf0, 0x10, 0xfe, 3, 0x00, 0x11, 13, 0, 170, 0, 0 };
            this.psuResetCmdArray = new byte[] { 0xf0, 0x10, 0xfe, 5, 1, 0x8a, 0xff, 0, 0, 0 };
            this.earseCmdArray = new byte[] { 0x45 };

            // Fixed target description: 0x80000 = 524288 bytes of flash, of which the top 0x1000 =
            // 4096 bytes are left to the bootloader, written in blocks of 0x80 = 128 bytes.
            // SendBootKey overwrites Family.
            this.picInfo = new PicInformation();
            this.picInfo.CodeID = 0xd6;
            this.picInfo.Family = "F";
            this.picInfo.Description = "PIC32MX7xx w/512KB flash";
            this.picInfo.FlashMem = 0x80000;
            this.picInfo.BootloaderSize = 0x1000;
            this.picInfo.BlockSize = 0x80;
            this.picInfo.EepromFlag = EEP_FILE_NONE;
        }

        /// <summary>
        /// Stores the port and reports whether it is open now; CheckSerialPort later relies on that
        /// stored answer.
        /// </summary>
        public bool AssignComPort(ISyncSerialPort comPort)
        {
            this.comPort = comPort;
            this.isComReady = this.comPort.IsOpen;
            return this.isComReady;
        }

        public void Abort()
        {
            this.isAbort = true;
        }

        public event HexParsedEventHandler HexParsed;

        public event MessageShownEventHandler MessageShown;

        public event ProcedureCompletedEventHandler ProcedureCompleted;

        public event ProcedureProgressChangedEventHandler ProcedureProgressChanged;

        public event UploadInformationChangedEventHandler UploadInformationChanged;

        public string Name { get; set; }

        public bool IsProcedureRunning { get; private set; }

        public bool IsCanAgent { get; set; }

        /// <summary>
        /// Runs synchronously on the caller's thread. Counting down from 0xFF, it picks the first
        /// byte ID for which DeviceInformation.ParseBy485ID returns null, stopping at 0. It resets
        /// that ID without messages and returns true when the boot key gets no valid answer.
        /// Example: if 0xFF and 0xFE parse to devices and 0xFD does not, 0xFD is used.
        /// </summary>
        public bool CheckAppCode(DeviceInformation device)
        {
            if (!CheckSerialPort())
            {
                return false;
            }
            byte findID = 0xff;
            while (DeviceInformation.ParseBy485ID(findID) != null && findID > 0)
                findID--;

            return !ImplementCheckDevice(device.Type, findID, false);
        }

        /// <summary>
        /// Returns true as soon as the worker thread starts; the detection result comes later
        /// through ProcedureCompleted with ProcedureType.CheckDevice.
        /// </summary>
        public bool CheckDevice(DeviceInformation device)
        {
            if (!CheckSerialPort())
            {
                return false;
            }
            var task = new Thread(() => CheckDeviceProcedure(device.Type, device.RS485ID, 5));
            task.IsBackground = true;
            task.Start();
            return true;
        }

        /// <summary>
        /// Runs synchronously and checks, in order, the three-character name prefix, that the file
        /// exists and that it holds an application record. Each outcome is reported once through
        /// ProcedureCompleted. hexMemory is cleared first and stays null if the name or existence
        /// check fails.
        /// </summary>
        public void ParseHexToMemory(DeviceInformation device, string filePath)
        {
            this.hexMemory = null;
            this.IsProcedureRunning = true;
            ShowMessageCallback(Environment.NewLine + "Parse image file..." + Environment.NewLine);

            if (this.VerifyFileName(filePath, device))
            {
                if (File.Exists(filePath))
                {
                    if (this.VerifyAppImage(filePath, out this.hexMemory))
                    {
                        ShowMessageCallback(string.Format("Image file is ready!!{0}", Environment.NewLine));
                        this.ParseHexCallback(this.hexMemory);
                        this.CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.ImageFileReady);
                    }
                    else
                    {
                        ShowMessageCallback(string.Format("           Err: Image file is not an application code!!{0}", Environment.NewLine));
                        this.CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.ImageFileNotAppCode);
                    }
                }
                else
                {
                    ShowMessageCallback(string.Format("           Err: Image file dose not exist!!{0}", Environment.NewLine));
                    this.CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.ImageFileNotExist);
                }
            }
            else
            {
                ShowMessageCallback(string.Format("           Err: Image file is not match!!{0}", Environment.NewLine));
                this.CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.ImageFileNotMatch);
            }

            this.IsProcedureRunning = false;
        }

        /// <summary>
        /// Needs lines stored by an earlier ParseHexToMemory; without them it reports
        /// ImageFileNotExist and returns false. The lambda reads hexMemory when the thread runs,
        /// not at this check.
        /// </summary>
        public bool Upload(DeviceInformation device)
        {
            if (!CheckSerialPort())
            {
                return false;
            }

            if (this.hexMemory != null)
            {
                this.sumMemorySize = 0L;
                var task = new Thread(() => LoadImageProcedure(device.Type, device.RS485ID, this.hexMemory));
                task.IsBackground = true;
                task.Name = "UploadImageProcess_PIC";
                task.Start();
                return true;
            }
            this.CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.ImageFileNotExist);
            return false;
        }

        /// <summary>
        /// Besides returning the stored readiness, it always raises ProcedureCompleted with
        /// CheckCommunication, so every public entry that calls it emits that event before any of
        /// its own.
        /// </summary>
        private bool CheckSerialPort()
        {
            if (!this.isComReady)
            {
                this.CompleteRunWorkCallback(ProcedureType.CheckCommunication, BootloadResult.SerialPortNotReady);
                ShowMessageCallback(string.Format("           Err: Serial port is not ready yet!!{0}", Environment.NewLine));
            }
            else
            {
                this.CompleteRunWorkCallback(ProcedureType.CheckCommunication, BootloadResult.SerialPortReady);
            }
            return this.isComReady;
        }

        /// <summary>
        /// progressStep comes from integer division: 0x64 / 5 = 20 percent per failed try, and 3
        /// tries would give 33. The loop stops at the first successful probe or on abort; otherwise
        /// each failure advances progress and waits 800 ms. Leaving with checkCount 0 means every
        /// try failed (NotCheck); otherwise isAbort chooses between Aborted and DetectDevice. Each
        /// try also spends the 500 ms reset pause and the port's reply wait.
        /// </summary>
        private void CheckDeviceProcedure(DeviceType devType, byte devID, int retryCount)
        {
            this.progressStep = 0x64 / retryCount;
            this.progressPercentage = 0f;
            int checkCount = retryCount;
            this.IsProcedureRunning = true;
            while (checkCount > 0)
            {
                if (this.isAbort || ImplementCheckDevice(devType, devID, true))
                {
                    break;
                }
                checkCount--;
                this.progressPercentage += this.progressStep;
                ChangeProcedureProgressCallback(ProcedureType.CheckDevice, (int)this.progressPercentage);
                Thread.CurrentThread.Join(CHECK_DEVICE_DELAY);
            }
            ChangeProcedureProgressCallback(ProcedureType.CheckDevice, 0);

            if (checkCount == 0)
            {
                ShowMessageCallback(
                    "           Err: No device detected!!" + Environment.NewLine +
                    "                  Verify - COM number" + Environment.NewLine +
                    "                            - baud rate" + Environment.NewLine +
                    "                            - if Device was reseted less than 1sec ago" + Environment.NewLine +
                    "                              (do you need to check \"RST Reset\"?)" + Environment.NewLine +
                    "                            - if Bootloader firmware is correctly" + Environment.NewLine +
                    "                              programmed into Device" + Environment.NewLine);
            }
            else if (this.isAbort)
            {
                ShowMessageCallback(string.Format("           Abort: No device detected!!{0}", Environment.NewLine));
            }
            BootloadResult result = (checkCount == 0) ? BootloadResult.NotCheck : (this.isAbort ? BootloadResult.Aborted : BootloadResult.DetectDevice);
            this.IsProcedureRunning = false;
            // Cleared here so the next procedure does not start already aborted.
            this.isAbort = false;
            CompleteRunWorkCallback(ProcedureType.CheckDevice, result);
        }

        /// <summary>
        /// A probe is always a reset followed by the key; the reply to the reset is ignored and
        /// only SendBootKey decides the result.
        /// </summary>
        private bool ImplementCheckDevice(DeviceType devType, byte devID, bool isShowMsg)
        {
            // Reset MCU
            ResetDevice(devType, devID, isShowMsg);

            // Test connection with Device
            return SendBootKey(isShowMsg);
        }

        /// <summary>
        /// CSU, VCU and SBox types get the 11-byte frame, and PSU and PFC the 10-byte one; any
        /// other type sends nothing but still waits RESET_DEVICE_DELAY.
        /// </summary>
        private void ResetDevice(DeviceType devType, byte devID, bool isShowMsg)
        {
            // Reset MCU
            if (devType.Equals(DeviceType.PIC_CSU) || devType.Equals(DeviceType.PIC_VCU) || devType.Equals(DeviceType.PIC_SBox))
            {
                // Byte 2 carries the target's RS485 ID. A CRC16 over the first nine bytes then
                // goes into bytes 9 and 10, low byte first; for example, a CRC of 0x1234 stores
                // 0x34 then 0x12.
                this.csuResetCmdArray[2] = devID;

                int crcValue = Utility.CalculateCRC16(this.csuResetCmdArray, 9);
                this.csuResetCmdArray[9] = (byte)(crcValue & 0xFF);
                this.csuResetCmdArray[10] = (byte)((crcValue & 0xFF00) >> 8);
                byte[] rxBuffer;
                // With isAlwaysGet, any partial reply counts as received and resets the port's
                // timeout run; the reply content itself is not used.
                this.comPort.Send(this.csuResetCmdArray, 0x0b, 10, out rxBuffer, true);
            }
            else if (devType.Equals(DeviceType.PIC_PSU) || devType.Equals(DeviceType.PIC_PFC))
            {
                // Same layout, one byte shorter: the CRC covers the first eight bytes and goes
                // into bytes 8 and 9.
                this.psuResetCmdArray[2] = devID;

                int crcValue = Utility.CalculateCRC16(this.psuResetCmdArray, 8);
                this.psuResetCmdArray[8] = (byte)(crcValue & 0xFF);
                this.psuResetCmdArray[9] = (byte)((crcValue & 0xFF00) >> 8);
                byte[] rxBuffer;
                this.comPort.Send(this.psuResetCmdArray, 10, 10, out rxBuffer, true);
            }
            if (isShowMsg)
            {
                ShowMessageCallback("\r\nWait MCU Reset...\r\n");
            }
            Thread.CurrentThread.Join(RESET_DEVICE_DELAY);
        }

        /// <summary>
        /// Sends 0xC1 and waits for at least two bytes. rxBuffer may hold more, but only the first
        /// two are used, and the second gives the CPU family.
        /// </summary>
        private bool SendBootKey(bool isShowMsg)
        {
            if (isShowMsg)
            {
                ShowMessageCallback("Check Device..." + Environment.NewLine);
                ShowMessageCallback("           Send: 0xC1" + Environment.NewLine);
            }
            byte[] rxBuffer;
            if (this.comPort.Send(this.checkCmdArray, 1, 2, out rxBuffer))
            {
                byte cpuFamily = rxBuffer[1];

                if (isShowMsg)
                {
                    ShowMessageCallback(string.Format("           Receive: 0x{0}, 0x{1}" + Environment.NewLine, rxBuffer[0].ToString("X2"), rxBuffer[1].ToString("X2")));
                }

                // Accepts only ASCII digits 0x30..0x39 and capital letters 0x41..0x5A; for
                // example, 0x2F or 0x61 fails the probe.
                if ((cpuFamily < 0x30) || (cpuFamily > 0x39 && cpuFamily < 0x41) || (cpuFamily > 0x5a))
                {
                    if (isShowMsg)
                    {
                        ShowMessageCallback(string.Format("           Err: Wrong answer from device!!" + Environment.NewLine));
                    }
                    return false;
                }

                // 0x4B ('K') maps to "F", and any other accepted byte becomes its own character,
                // so 0x46 gives "F" and 0x41 gives "A". Erasing, writing and memory setup act only
                // on family "F", so another family makes the upload fail at EraseFlash.
                this.picInfo.Family = ((cpuFamily == 0x4b) || (cpuFamily == 0x6d)) ? "F" : char.ConvertFromUtf32(cpuFamily);

                if (isShowMsg)
                {
                    if (this.picInfo.CodeID == 0)
                    {
                        ShowMessageCallback(string.Format("           Err: Unknown device ID code and/or family" + Environment.NewLine));
                    }
                    else
                    {
                        ShowMessageCallback(string.Format("           MCU:  {0}" + Environment.NewLine, this.picInfo.Description));
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Compares the first three characters of the file name, ignoring case, with the first
        /// three of the device type's HexKey; a null or empty path fails.
        /// </summary>
        private bool VerifyFileName(string filePath, DeviceInformation deviceInfo)
        {
            if (!string.IsNullOrEmpty(filePath))
            {
                string fileName = Path.GetFileName(filePath).Substring(0, 3);
                string keyMatch = deviceInfo.Type.HexKey.Substring(0, 3);

                return string.Compare(fileName, keyMatch, StringComparison.OrdinalIgnoreCase) == 0;
            }
            return false;
        }

        /// <summary>
        /// Intel HEX check: among the first 30 lines there must be one that is 43 characters long
        /// and starts with ":107000". That is a 16-byte data record at offset 0x7000 (1 + 2 + 4 + 2
        /// + 32 + 2 characters). Files under 30 lines fail. The lines are returned through the out
        /// parameter whether or not the check passes.
        /// </summary>
        private bool VerifyAppImage(string filePath, out string[] lines)
        {
            bool isAppCode = false;
            lines = File.ReadAllLines(filePath);

            if ((lines != null) && (lines.Length >= 30))
            {
                for (int i = 0; i < 30; i++)
                {
                    if (lines[i].Length == 0x2b)
                    {
                        isAppCode = string.Equals(lines[i].Substring(0, 7), ":107000");
                        if (isAppCode)
                        {
                            break;
                        }
                    }
                }
            }
            return isAppCode;
        }

        /// <summary>
        /// Runs on the upload thread, and the order of steps matters. The probe sets
        /// picInfo.Family, which the parse, ConfigureMemoryParameter, EraseFlash and WriteBlock
        /// depend on. MemPosMax must be set before it is reported and used as the write limit. Each
        /// stage reports its own ProcedureCompleted result, and the first failure skips the
        /// remaining stages.
        /// </summary>
        private void LoadImageProcedure(DeviceType devType, byte devID, string[] lines)
        {
            this.IsProcedureRunning = true;

            if (ImplementCheckDevice(devType, devID, true))
            {
                CompleteRunWorkCallback(ProcedureType.UploadCheckDevice, BootloadResult.DetectDevice);
                byte[] memArray;

                if (this.ParseImageToMemoryByte(lines, out memArray))
                {
                    CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.MemoryAllocationReady);
                    this.ConfigureMemoryParameter();

                    if (EraseFlash())
                    {
                        CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.FlashErased);
                        ChangeUploadInformationCallback(0L, picInfo.MemPosMax);

                        if (LoadImage(devType, devID, memArray))
                        {
                            CompleteRunWorkCallback(ProcedureType.Upload, BootloadResult.Uploaded);
                            ShowMessageCallback(string.Format("Transferred program memory successfully ★★★★★" + Environment.NewLine));
                        }
                        else
                        {
                            CompleteRunWorkCallback(ProcedureType.Upload, BootloadResult.UploadFailed);
                            ShowMessageCallback((isAbort) ? string.Format("           Abort: No device detected!!" + Environment.NewLine) : string.Format("           Err: Problem in writing flash memory!!" + Environment.NewLine));
                        }
                    }
                    else
                    {
                        CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.EraseFlashFailed);
                        ShowMessageCallback((isAbort) ? string.Format("           Abort: No device detected!!" + Environment.NewLine) : string.Format("           Err: Erasing flash memory failed!!" + Environment.NewLine));
                    }
                }
                else
                {
                    CompleteRunWorkCallback(ProcedureType.HexToMemory, BootloadResult.MemoryAllocationFailed);
                    ShowMessageCallback(string.Format("           Err: Parse image failed!!" + Environment.NewLine));
                }
            }
            else
            {
                CompleteRunWorkCallback(ProcedureType.UploadCheckDevice, BootloadResult.DetectNothing);
                ShowMessageCallback(string.Format("           Err: No device detected!!" + Environment.NewLine));
            }
            this.IsProcedureRunning = false;
            this.isAbort = false;
        }

        /// <summary>
        /// Builds a flash image from Intel HEX lines. memArray starts as FlashMem bytes of 0xFF, so
        /// untouched addresses read as erased. hdrh is the upper address from the last type-04
        /// record, and loader is the record's 16-bit offset plus the bytes consumed so far. Any
        /// parse error, or an address past the end of memArray, throws and returns false. Otherwise
        /// the result is true only if a data record was seen in program or EEPROM mode.
        /// </summary>
        private bool ParseImageToMemoryByte(string[] lines, out byte[] memArray)
        {
            memArray = new byte[this.picInfo.FlashMem];

            int i = 0;
            for (; i < this.picInfo.FlashMem; i++)
            {
                memArray[i] = 0xff;
            }

            int loader = 0;
            int hdrh = 0;
            int bytesInRecord = 0;
            int recType = 0;
            bool progMemory = true;
            bool eepromMemory = false;
            bool dataInProg = false;
            bool imageIn3_eepFile = false;

            try
            {
                this.picInfo.TotalByteInFile = 0;

                foreach (string line in lines)
                {
                    // Lines not starting with ':' are skipped; fields sit at the Intel HEX
                    // positions: count at 1, address at 3, type at 7 and data from 9.
                    if (line.Substring(0, 1).Trim() != ":") continue;
                    loader = Convert.ToInt32(line.Substring(3, 4).Trim(), 0x10);
                    recType = Convert.ToInt32(line.Substring(7, 2).Trim(), 0x10);

                    if ((recType == 0) && (progMemory || eepromMemory))
                    {
                        bytesInRecord = Convert.ToInt32(line.Substring(1, 2).Trim(), 0x10);
                        // Two hex characters per data byte; for example, a count of 0x10 reads
                        // characters 9 through 40.
                        for (int j = 9; j < (9 + (2 * bytesInRecord)); j += 2)
                        {
                            if (progMemory)
                            {
                                // In family "F", bytes at 0x6000..0x600F are also copied to offset
                                // FlashMem − (BootloaderSize + 0x10) = 0x80000 − 0x1010 = 0x7EFF0.
                                // So 0x6000 lands at 0x7EFF0 and 0x600F at 0x7EFFF, the last 16
                                // bytes below MemPosMax.
                                if (((hdrh + loader) >= 0x6000) && ((hdrh + loader) < 0x6010) && (this.picInfo.Family == "F") && !imageIn3_eepFile)
                                {
                                    memArray[((hdrh + loader) - 0x6000) + this.picInfo.FlashMem - (this.picInfo.BootloaderSize + 0x10)] = Convert.ToByte(line.Substring(j, 2).Trim(), 0x10);
                                }

                                if (this.picInfo.EepromFlag != EEP_FILE_EXISTS)
                                {
                                    memArray[hdrh + loader] = Convert.ToByte(line.Substring(j, 2).Trim(), 0x10);
                                }
                                // Counts every program data byte in the file, 0xFF ones included,
                                // and serves as the total for upload progress.
                                this.picInfo.TotalByteInFile++;
                            }
                            // The offset also advances in EEPROM mode, even though those bytes are
                            // not stored.
                            loader++;
                        }
                        dataInProg = true;
                        continue;
                    }
                    if (recType != 4) continue;
                    hdrh = Convert.ToInt32(line.Substring(9, 4).Trim(), 0x10);

                    // An upper address of 0x1D00..0x1DFF selects program memory and keeps only its
                    // low byte as bits 16..23. 0x1D00 gives 0 and 0x1D07 gives 0x70000, so record
                    // address 0x1D071234 lands at index 0x71234.
                    if ((hdrh >= 0x1d00) && (hdrh < 0x1e00))
                    {
                        progMemory = true;
                        eepromMemory = false;
                        hdrh = (hdrh & 0xff) << 0x10;
                    }

                    // An upper address of 0x1FC0 switches to EEPROM mode: later data records are
                    // read but not stored until a 0x1Dxx record arrives. Other type-04 values keep
                    // the current mode and use the raw value as the upper offset.
                    if (hdrh != 0x1fc0) continue;
                    progMemory = false;
                    eepromMemory = true;
                    hdrh = 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return dataInProg;
        }

        /// <summary>
        /// For family "F", addresses map one to one (divider 1), and writing covers 0 up to
        /// FlashMem − BootloaderSize = 0x7F000, which leaves out the bootloader area. Other
        /// families leave these fields unchanged.
        /// </summary>
        private void ConfigureMemoryParameter()
        {
            if (this.picInfo.Family == "F")
            {
                this.picInfo.DividerHexToMemory = 1;
                this.picInfo.MemPosMax = this.picInfo.FlashMem - this.picInfo.BootloaderSize;
                this.picInfo.MemPosMin = 0;
            }
        }

        /// <summary>
        /// Writes 0x45 and then reads reply bytes directly. The first byte is the number of erase
        /// steps; each later byte other than 0x4B counts one step, and 0x4B ends with success.
        /// Example: 4 steps gives 25 percent each, so four progress bytes followed by 0x4B succeed,
        /// while a fifth non-0x4B byte fails. A read exception or a family other than "F" also
        /// returns false.
        /// </summary>
        private bool EraseFlash()
        {
            byte totEraseIter = 0;
            byte waitCount = 0;
            try
            {
                if (this.picInfo.Family.Equals("F"))
                {
                    ShowMessageCallback(Environment.NewLine + "Erasing memory..." + Environment.NewLine);
                    this.comPort.Send(this.earseCmdArray, 1);
                    totEraseIter = this.comPort.ReadByte();
                    this.progressStep = ((float)100) / totEraseIter;
                    this.progressPercentage = 0f;

                    while (true)//等待收到 0x4B 結束
                    {
                        if (this.comPort.ReadByte() == 0x4b)
                        {
                            break;
                        }
                        this.progressPercentage += this.progressStep;
                        ChangeProcedureProgressCallback(ProcedureType.HexToMemory, (int)this.progressPercentage);
                        waitCount++;
                        if (waitCount > totEraseIter)
                        {
                            ChangeProcedureProgressCallback(ProcedureType.HexToMemory, 0);
                            return false;
                        }
                    }
                    ChangeProcedureProgressCallback(ProcedureType.HexToMemory, 0);
                    ShowMessageCallback("Erased memory successfully!!" + Environment.NewLine);

                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// With BlockSize 128 and TotalByteInFile 12800, each sent block adds 128 × 100 / 12800 = 1
        /// percent. The loop covers 0x7F000 / 0x80 = 4064 block positions and stops at the first
        /// block that cannot be written. Progress and upload information return to zero on both
        /// outcomes.
        /// </summary>
        private bool LoadImage(DeviceType devType, byte deviceID, byte[] memArray)
        {
            if (this.picInfo.EepromFlag != EEP_FILE_EXISTS)
            {
                ShowMessageCallback(Environment.NewLine + "Transferring program memory..." + Environment.NewLine);
                this.progressStep = (((float)this.picInfo.BlockSize) * 100) / this.picInfo.TotalByteInFile;
                this.progressPercentage = 0f;
                this.sumMemorySize = 0L;

                for (int memPos = this.picInfo.MemPosMin; memPos < this.picInfo.MemPosMax; memPos += this.picInfo.BlockSize)
                {
                    if (!PrepareAndWriteBlock(memPos, memArray))
                    {
                        ChangeProcedureProgressCallback(ProcedureType.Upload, 0);
                        ChangeUploadInformationCallback(0L, 0L);
                        return false;
                    }
                }
            }
            ChangeProcedureProgressCallback(ProcedureType.Upload, 0);
            ChangeUploadInformationCallback(0L, 0L);

            return true;
        }

        /// <summary>
        /// Blocks whose bytes are all 0xFF are skipped with no sending and no progress. Other
        /// blocks get up to five WriteBlock attempts, and retriesCount also serves as the byte loop
        /// index before that. Trace: success on the first attempt leaves 5 and returns true, five
        /// failures leave 0 and return false, and an abort stops retrying and returns false.
        /// </summary>
        private bool PrepareAndWriteBlock(int memPos, byte[] memArray)
        {
            try
            {
                int memBlockLength = this.picInfo.BlockSize;
                int emptyMemBlockCount = 0;
                int retriesCount = 0;
                byte[] memBlock = new byte[memBlockLength];

                for (retriesCount = 0; retriesCount < memBlockLength; retriesCount++)
                {
                    memBlock[retriesCount] = 0xff;
                }

                // Check internal flash image into block and fill missing if any - 0xFF
                for (retriesCount = 0; retriesCount < memBlockLength; retriesCount++)
                {
                    if (memArray[memPos + retriesCount] == 0xff)
                    {
                        emptyMemBlockCount++;
                    }
                    else
                    {
                        memBlock[retriesCount] = memArray[memPos + retriesCount];
                    }
                }

                // If memory block in memArray are all 0xFF skip - do not send empty memory again
                if (emptyMemBlockCount < memBlockLength)
                {
                    retriesCount = 5;
                    while (!this.isAbort && (retriesCount > 0) && !WriteBlock(memPos, memBlock, 0))
                    {
                        retriesCount--;
                    }
                    this.progressPercentage += this.progressStep;
                    ChangeProcedureProgressCallback(ProcedureType.Upload, (int)this.progressPercentage);
                    this.sumMemorySize += memBlockLength;
                    // A sent block counts all 128 bytes even when some of them were 0xFF, so the
                    // running total can pass the file's byte count and is capped.
                    if (this.sumMemorySize > this.picInfo.TotalByteInFile)
                    {
                        this.sumMemorySize = this.picInfo.TotalByteInFile;
                    }
                    ChangeUploadInformationCallback(this.sumMemorySize, this.picInfo.TotalByteInFile);

                    return !this.isAbort && (retriesCount > 0);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The family "F" frame is the length, the option, three address bytes (bits 16..23, 8..15
        /// and 0..7 of memPos / DividerHexToMemory), the data and a two-byte checksum. Other
        /// families send only the data and checksum. Example: memPos 0x7EF80 gives 0x07, 0xEF,
        /// 0x80, and a 128-byte block makes a 135-byte frame.
        /// </summary>
        private bool WriteBlock(int memPos, byte[] memBlock, byte option)
        {
            byte memBlockLength = (byte)memBlock.Length;
            byte[] txCsArray = new byte[2];
            byte[] blockHeader = new byte[5];

            byte hByteAddress = (byte)((memPos / this.picInfo.DividerHexToMemory >> 0x10) & 0xFF);
            byte mhByteAddress = (byte)((memPos / this.picInfo.DividerHexToMemory >> 8) & 0xFF);
            byte mlByteAddress = (byte)((memPos / this.picInfo.DividerHexToMemory) & 0xFF);

            // The checksum's low byte is the CRC16 low byte plus the three address bytes, the
            // length and the option, modulo 256; the high byte is the CRC16 high byte unchanged.
            int crcValue = Utility.CalculateCRC16(memBlock, memBlockLength);

            txCsArray[0] = (byte)(crcValue & 0xFF);
            txCsArray[1] = (byte)((crcValue & 0xFF00) >> 8);
            txCsArray[0] = (byte)(txCsArray[0] + hByteAddress + mhByteAddress + mlByteAddress + memBlockLength + option);

            int tx_bytes = (this.picInfo.Family == "F") ? (blockHeader.Length + memBlockLength + txCsArray.Length) : (memBlockLength + txCsArray.Length);
            byte[] txDataArray = new byte[tx_bytes];

            if (this.picInfo.Family == "F")
            {
                blockHeader[0] = memBlockLength;
                blockHeader[1] = option;
                blockHeader[2] = hByteAddress;
                blockHeader[3] = mhByteAddress;
                blockHeader[4] = mlByteAddress;

                Array.Copy(blockHeader, 0, txDataArray, 0, blockHeader.Length);
                Array.Copy(memBlock, 0, txDataArray, blockHeader.Length, memBlock.Length);
                Array.Copy(txCsArray, 0, txDataArray, blockHeader.Length + memBlock.Length, txCsArray.Length);
            }
            else
            {
                Array.Copy(memBlock, 0, txDataArray, 0, memBlock.Length);
                Array.Copy(txCsArray, 0, txDataArray, memBlock.Length, txCsArray.Length);
            }

            try
            {
                // Only a 0x4B reply byte counts as written. Any other byte returns false so
                // PrepareAndWriteBlock retries, and a read exception also adds a message.
                this.comPort.Send(txDataArray, txDataArray.Length);
                byte techo = this.comPort.ReadByte();
                if (techo == 0x4b) //收到 0x4B
                {
                    txCsArray[0] = 0;
                    return true;
                }
                return false;
            }
            catch
            {
                ShowMessageCallback(string.Format("           Err: No answer while Transferring block data!!" + Environment.NewLine));
                return false;
            }
        }

        /// <summary>
        /// 使用指派的 event handler 執行所需工作.
        /// 即時影響使用者介面.
        /// </summary>
        /// <param name="records"></param>
        private void ParseHexCallback(string[] records)
        {
            if (this.HexParsed != null)
            {
                this.HexParsed(this, records);
            }
        }

        /// <summary>
        /// 使用指派的 event handler 執行所需工作.
        /// 即時影響使用者介面.
        /// </summary>
        private void ShowMessageCallback(string message)
        {
            // Like the other callbacks, this runs the handlers on whatever thread calls it, which
            // during checks and uploads is the worker thread.
            if (this.MessageShown != null)
            {
                this.MessageShown(this, message);
            }
        }

        /// <summary>
        /// 使用指派的 event handler 執行所需工作.
        /// 即時影響使用者介面.
        /// </summary>
        private void CompleteRunWorkCallback(ProcedureType procType, BootloadResult result)
        {
            if (this.ProcedureCompleted != null)
            {
                this.ProcedureCompleted(this, procType, result);
            }
        }

        /// <summary>
        /// 使用指派的 event handler 執行所需工作.
        /// 即時影響使用者介面.
        /// </summary>
        private void ChangeProcedureProgressCallback(ProcedureType procType, int progressPercentage)
        {
            // The float progress is cast to int by callers and clamped here to 0..100 before it
            // reaches handlers.
            if (progressPercentage < 0)
            {
                progressPercentage = 0;
            }
            else if (progressPercentage > 100)
            {
                progressPercentage = 100;
            }
            if (this.ProcedureProgressChanged != null)
            {
                this.ProcedureProgressChanged(this, procType, progressPercentage);
            }
        }

        /// <summary>
        /// 使用指派的 event handler 執行所需工作.
        /// 即時影響使用者介面.
        /// </summary>
        private void ChangeUploadInformationCallback(long current, long total)
        {
            if (this.UploadInformationChanged != null)
            {
                this.UploadInformationChanged(this, current, total);
            }
        }
    }

    /// <summary>
    /// Plain data holder for the target's memory layout and parse results, filled by the
    /// constructor, SendBootKey, ParseImageToMemoryByte and ConfigureMemoryParameter.
    /// </summary>
    internal class PicInformation
    {
        public byte CodeID;
        public string Family;
        public string Description;
        public int FlashMem;
        public int EepromFlag;
        public int MemPosMax;
        public int MemPosMin;
        public int BlockSize;
        public int BootloaderSize;
        /// <summary>
        /// memPos is divided by this before it is split into address bytes; it is 1 for family "F".
        /// </summary>
        public int DividerHexToMemory;
        public int TotalByteInFile;
    }
}
