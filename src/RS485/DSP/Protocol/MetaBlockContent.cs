/*
 * Plain holder for an image's version strings and its start and stop addresses; only the start is
 * also kept as a number.
 */
namespace EvbeDex.Bootloader.RS485.DSP.Protocol
{
    public class MetaBlockContent
    {
        public string MetaBlockVersion { get; set; }
        public string SoftwareVersion { get; set; }
        public string StartAddressText { get; set; }
        public long StartAddress { get; set; }
        public string StopAddressText { get; set; }
    }
}
