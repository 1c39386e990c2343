/*
 * Holds one DspBootloader and one PicBootloader for the whole process, created once by a lazily
 * built singleton, and hands out the matching one for each device type. Create returns the DSP
 * instance only for DSP_PSU and DSP_PFC and the PIC instance for every other type. Before
 * returning, it aborts a procedure already running on that instance; the other instance is left as
 * it is.
 */
namespace EvbeDex.Bootloader.RS485
{
    using EvbeDex.Bootloader;
    using EvbeDex.Bootloader.RS485.DSP;
    using EvbeDex.Bootloader.RS485.PIC32;
    using System;

    internal class RS485BootloaderFactory
    {
        private static RS485BootloaderFactory instance;
        private DspBootloader dspBootloader;
        private PicBootloader picBootloader;

        private static readonly object thisLock = new object();

        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the instance exists, and the
        /// inner one keeps two threads that both saw null from each building an instance.
        /// </summary>
        public static RS485BootloaderFactory GetInstance()
        {
            if (instance == null)
            {
                lock (thisLock)
                {
                    if (instance == null)
                    {
                        instance = new RS485BootloaderFactory();
                    }
                }
            }
            return instance;
        }

        private RS485BootloaderFactory()
        {
            this.dspBootloader = new DspBootloader();
            this.picBootloader = new PicBootloader();
        }

        public IBootloader Create(DeviceType deviceType)
        {
            if (deviceType.Equals(DeviceType.DSP_PSU) || deviceType.Equals(DeviceType.DSP_PFC))
            {
                if (this.dspBootloader.IsProcedureRunning)
                {
                    this.dspBootloader.Abort();
                }
                return this.dspBootloader;
            }
            if (this.picBootloader.IsProcedureRunning)
            {
                this.picBootloader.Abort();
            }
            return this.picBootloader;
        }
    }
}
