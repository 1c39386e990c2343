/*
 * Defines a fixed set of seven device kinds, each with a numeric index, a display name and a short
 * key string, held as shared static instances. List yields them in index order, and ListDeviceName
 * yields their names in that same order, so a position in one matches the other. ParseByIndex and
 * ParseByName scan List linearly and return the first match or null, mapping a stored index or a
 * chosen name back to the shared instance.
 */
using System;
using System.Collections.Generic;

namespace EvbeDex.Bootloader
{
    public class DeviceType
    {
        public int Index { get; private set; }
        public string Name { get; private set; }
        public string HexKey { get; private set; }

        public DeviceType(int index, string name, string hexKey)
        {
            this.Index = index;
            this.Name = name;
            this.HexKey = hexKey;
        }
        /// <summary>
        /// Compares by Index only. This is an overload, not an override of object.Equals, so == and
        /// default collection lookups still compare references. target must not be null.
        /// </summary>
        public bool Equals(DeviceType target)
        {
            return this.Index == target.Index;
        }

        public static DeviceType PIC_CSU = new DeviceType(0, "PIC (CSU)", "CSU");
        public static DeviceType PIC_PSU = new DeviceType(1, "PIC (PSU)", "PSU");
        /// <summary>
        /// Uses the same key string as PIC_PSU, so HexKey alone does not identify a device; Index
        /// does.
        /// </summary>
        public static DeviceType PIC_PFC = new DeviceType(2, "PIC (PFC)", "PSU");
        public static DeviceType PIC_VCU = new DeviceType(3, "PIC (VCU)", "VCU");
        public static DeviceType PIC_SBox = new DeviceType(4, "PIC (SBox)", "SBo");

        public static DeviceType DSP_PSU = new DeviceType(5, "DSP (PSU)", "");
        public static DeviceType DSP_PFC = new DeviceType(6, "DSP (PFC)", "");

        public static IEnumerable<DeviceType> List
        {
            get
            {
                yield return PIC_CSU;
                yield return PIC_PSU;
                yield return PIC_PFC;
                yield return PIC_VCU;
                yield return PIC_SBox;

                yield return DSP_PSU;
                yield return DSP_PFC;
            }
        }

        public static IEnumerable<string> ListDeviceName
        {
            get
            {
                yield return PIC_CSU.Name;
                yield return PIC_PSU.Name;
                yield return PIC_PFC.Name;
                yield return PIC_VCU.Name;
                yield return PIC_SBox.Name;

                yield return DSP_PSU.Name;
                yield return DSP_PFC.Name;
            }
        }

        public static DeviceType ParseByIndex(int index)
        {
            foreach (DeviceType item in DeviceType.List)
            {
                if (item.Index == index)
                {
                    return item;
                }
            }
            return null;
        }
        public static DeviceType ParseByName(string name)
        {
            foreach (DeviceType item in DeviceType.List)
            {
                // The match is exact and case-sensitive: "PIC (PFC)" returns the instance with
                // index 2, and any other spelling falls through to null.
                if (item.Name == name)
                {
                    return item;
                }
            }
            return null;
        }
    }
}
