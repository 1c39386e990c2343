/*
 * Forwards bootloader operations to one IBootloader, picked by device type from the shared
 * factory, and re-raises that bootloader's five events to its own subscribers with the original
 * sender. The port given to AssignComPort is kept so SetBootloaderType can pass it to each newly
 * chosen bootloader. SetBootloaderType must run before ParseHexToMemory, IsProcedureRunning or
 * IsCanAgent, which use the bootloader without a null check. The other calls return false or do
 * nothing while no bootloader is chosen.
 */
namespace EvbeDex.Bootloader.RS485
{
    using EvbeDex.Bootloader;
    using EvbeDex.Bootloader.RS485.Communication;

    public class RS485Bootloader
    {
        private RS485BootloaderFactory bootloaderFactory;
        private IBootloader bootloader;
        private RS485.Communication.ISyncSerialPort comPort;

        public event HexParsedEventHandler HexParsed;

        public event MessageShownEventHandler MessageShown;

        public event ProcedureCompletedEventHandler ProcedureCompleted;

        public event ProcedureProgressChangedEventHandler ProcedureProgressChanged;

        public event UploadInformationChangedEventHandler UploadInformationChanged;

        public RS485Bootloader()
        {
            // The factory is a process-wide singleton, so every RS485Bootloader shares the same
            // DSP and PIC bootloader instances.
            this.bootloaderFactory = RS485BootloaderFactory.GetInstance();
            this.bootloader = null;
        }

        /// <summary>
        /// Forwards the abort only while the chosen bootloader reports a running procedure.
        /// </summary>
        public void Abort()
        {
            if ((this.bootloader != null) && this.bootloader.IsProcedureRunning)
            {
                this.bootloader.Abort();
            }
        }

        /// <summary>
        /// Returns false when no bootloader is chosen yet, but still stores the port for
        /// SetBootloaderType.
        /// </summary>
        public bool AssignComPort(RS485.Communication.ISyncSerialPort comPort)
        {
            this.comPort = comPort;
            if (this.bootloader != null)
            {
                return this.bootloader.AssignComPort(comPort);
            }
            return false;
        }

        public bool CheckAppCode(DeviceInformation device)
        {
            if (this.bootloader != null)
            {
                return this.bootloader.CheckAppCode(device);
            }
            return false;
        }

        public bool CheckDevice(DeviceInformation device)
        {
            if (this.bootloader != null)
            {
                return this.bootloader.CheckDevice(device);
            }
            return false;
        }

        public void ParseHexToMemory(DeviceInformation device, string filePath)
        {
            this.bootloader.ParseHexToMemory(device, filePath);
        }

        /// <summary>
        /// Handlers are detached first because the factory returns the same instances. Re-attaching
        /// to a bootloader that is chosen again would otherwise add a second handler and forward
        /// every event twice. Create also aborts a procedure running on the chosen instance, and
        /// the result of AssignComPort is ignored here.
        /// </summary>
        public void SetBootloaderType(DeviceType deviceType)
        {
            if (this.bootloader != null)
            {
                this.bootloader.HexParsed -= new HexParsedEventHandler(this.Bootloader_HexParsed);
                this.bootloader.MessageShown -= new MessageShownEventHandler(this.Bootloader_MessageShown);
                this.bootloader.ProcedureCompleted -= new ProcedureCompletedEventHandler(this.Bootloader_ProcedureCompleted);
                this.bootloader.ProcedureProgressChanged -= new ProcedureProgressChangedEventHandler(this.Bootloader_ProcedureProgressChanged);
                this.bootloader.UploadInformationChanged -= new UploadInformationChangedEventHandler(this.Bootloader_UploadInformationChanged);
            }
            this.bootloader = this.bootloaderFactory.Create(deviceType);
            this.bootloader.AssignComPort(this.comPort);
            this.bootloader.HexParsed += new HexParsedEventHandler(this.Bootloader_HexParsed);
            this.bootloader.MessageShown += new MessageShownEventHandler(this.Bootloader_MessageShown);
            this.bootloader.ProcedureCompleted += new ProcedureCompletedEventHandler(this.Bootloader_ProcedureCompleted);
            this.bootloader.ProcedureProgressChanged += new ProcedureProgressChangedEventHandler(this.Bootloader_ProcedureProgressChanged);
            this.bootloader.UploadInformationChanged += new UploadInformationChangedEventHandler(this.Bootloader_UploadInformationChanged);
            // Name mirrors the inner bootloader's, for example "PIC32" for PIC types.
            this.Name = this.bootloader.Name;
        }

        public bool Upload(DeviceInformation device)
        {
            if (this.bootloader != null)
            {
                return this.bootloader.Upload(device);
            }
            return false;
        }

        /// <summary>
        /// Forwarding keeps the inner bootloader as the sender, not this wrapper.
        /// </summary>
        private void Bootloader_HexParsed(object sender, string[] records)
        {
            if (this.HexParsed != null)
            {
                this.HexParsed(sender, records);
            }
        }

        private void Bootloader_MessageShown(object sender, string message)
        {
            if (this.MessageShown != null)
            {
                this.MessageShown(sender, message);
            }
        }

        private void Bootloader_ProcedureCompleted(object sender, ProcedureType procType, BootloadResult result)
        {
            if (this.ProcedureCompleted != null)
            {
                this.ProcedureCompleted(sender, procType, result);
            }
        }

        private void Bootloader_ProcedureProgressChanged(object sender, ProcedureType procType, int progressPercentage)
        {
            if (this.ProcedureProgressChanged != null)
            {
                this.ProcedureProgressChanged(sender, procType, progressPercentage);
            }
        }

        private void Bootloader_UploadInformationChanged(object sender, long current, long total)
        {
            if (this.UploadInformationChanged != null)
            {
                this.UploadInformationChanged(sender, current, total);
            }
        }

        public string Name { get; private set; }

        public bool IsProcedureRunning
        {
            get
            {
                return this.bootloader.IsProcedureRunning;
            }
        }

        public bool IsCanAgent
        {
            get
            {
                return this.bootloader.IsCanAgent;
            }
            set
            {
                this.bootloader.IsCanAgent = value;
            }
        }
    }
}
