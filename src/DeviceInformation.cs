/*
 * Keeps every DeviceInformation ever constructed in one static list, so ParseBy485ID can find a
 * device again by its RS485 ID. Nothing removes entries, and when several share an ID the first
 * one constructed is returned; null means none matches.
 */
using System.Collections.Generic;

namespace EvbeDex.Bootloader
{
    public class DeviceInformation
    {
        private static List<DeviceInformation> deviceList = new List<DeviceInformation>();

        public DeviceType Type { get; private set; }
        public byte RS485ID { get; private set; }
        public byte CorrespondDspID { get; private set; }

        public DeviceInformation(DeviceType type, byte rs485ID, byte correspondDspID)
        {
            this.Type = type;
            this.RS485ID = rs485ID;
            this.CorrespondDspID = correspondDspID;
            deviceList.Add(this);
        }

        public static DeviceInformation ParseBy485ID(byte rs485ID)
        {
            foreach (DeviceInformation item in deviceList)
            {
                if (item.RS485ID == rs485ID)
                {
                    return item;
                }
            }
            return null;
        }
    }
}
