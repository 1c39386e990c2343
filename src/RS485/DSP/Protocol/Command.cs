/*
 * Fixed set of protocol commands, each tying a command byte to a ScriptType, a display text and
 * the full request and response frame sizes that PacketFactory builds and validates against. The
 * constructor is private, so these static instances are the only commands. GetList fills a shared
 * list once, and both Parse overloads scan it for the first match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvbeDex.Bootloader.RS485.DSP.Protocol
{
    public class Command
    {
        /// <summary>
        /// Added to a request code to form its reply code, so DataLoading's 0x10 gives 0x90.
        /// </summary>
        static byte REPLY_OFFSET = 0x80;
        private static List<Command> cmdGroup = new List<Command>();

        /// <summary>
        /// The lengths count the whole frame, including the seven framing bytes: ProductID's
        /// request of 7 carries no payload, and its response of 11 carries four payload bytes.
        /// </summary>
        public static Command ProductID = new Command(0x00, ScriptType.ProductID, "Product ID", 7, 11);
        public static Command SerialNumber = new Command(0x01, ScriptType.SerialNumber, "Serial Number", 7, 15);
        public static Command ModelName = new Command(0x02, ScriptType.ModelName, "Model Name", 7, 23);
        public static Command HwVer = new Command(0x03, ScriptType.HwVer, "Hardware Version", 7, 9);
        public static Command SwVer = new Command(0x04, ScriptType.SwVer, "Software Version", 7, 11);
        public static Command CheckPassword1 = new Command(0x05, ScriptType.CheckPassword1, "Password1 Check", 14, 7);
        public static Command CheckPassword2 = new Command(0x06, ScriptType.CheckPassword2, "Password2 Check", 14, 7);
        public static Command AsignCanAgent = new Command(0x07, ScriptType.AsignCanAgent, "CAN Agent", 7, 7);
        public static Command CanAgentSummary = new Command(0x08, ScriptType.CanAgentSummary, "CAN Summary", 7, 40);
        public static Command DataLoading = new Command(0x10, ScriptType.DataLoading, "Data Loading", 75, 11);
        public static Command SelectBank = new Command(0x12, ScriptType.SelectBank, "Bank Select", 11, 12);
        public static Command CloseBank = new Command(0x13, ScriptType.CloseBank, "Bank Close", 12, 10);
        public static Command UpgradeDone = new Command(0x14, ScriptType.UpgradeDone, "Upgrade Done", 8, 8);
        public static Command Investigate = new Command(0x15, ScriptType.Investigate, "Investigate", 7, 9);
        /// <summary>
        /// Static initializers run in declaration order, so DataLoading is already set when this
        /// line reads its Code. This command shares ScriptType.DataLoading, yet
        /// Parse(ScriptType.DataLoading) returns DataLoading because DataLoading is listed first.
        /// </summary>
        public static Command ReplayDataLoading = new Command((byte)(DataLoading.Code + REPLY_OFFSET), ScriptType.DataLoading, "Reply Data Loading", 0, 11);

        public byte Code
        {
            get;
            internal set;
        }

        public ScriptType ScriptType
        {
            get;
            internal set;
        }

        public string Text
        {
            get;
            internal set;
        }

        public UInt16 RequestPacketLength
        {
            get;
            internal set;
        }

        public UInt16 ResponsePacketLength
        {
            get;
            internal set;
        }

        private Command(byte code, ScriptType scriptType, string text, UInt16 requestLen, UInt16 responseLen)
        {
            this.Code = code;
            this.ScriptType = scriptType;
            this.Text = text;
            this.RequestPacketLength = requestLen;
            this.ResponsePacketLength = responseLen;
        }

        /// <summary>
        /// Compares only the command byte, so ReplayDataLoading never equals DataLoading. cmd must
        /// not be null, and this method overloads object.Equals rather than overriding it.
        /// </summary>
        public bool Equals(Command cmd)
        {
            return (this.Code == cmd.Code);
        }

        /// <summary>
        /// Builds the list only while it is empty, so later calls reuse it; ToArray returns a new
        /// array each time, so callers cannot alter the shared list.
        /// </summary>
        public static Command[] GetList()
        {
            if (cmdGroup.Count <= 0)
            {
                cmdGroup.Add(ProductID);
                cmdGroup.Add(SerialNumber);
                cmdGroup.Add(ModelName);
                cmdGroup.Add(HwVer);
                cmdGroup.Add(SwVer);
                cmdGroup.Add(CheckPassword1);
                cmdGroup.Add(CheckPassword2);
                cmdGroup.Add(AsignCanAgent);
                cmdGroup.Add(CanAgentSummary);
                cmdGroup.Add(DataLoading);
                cmdGroup.Add(SelectBank);
                cmdGroup.Add(CloseBank);
                cmdGroup.Add(UpgradeDone);
                cmdGroup.Add(Investigate);
                cmdGroup.Add(ReplayDataLoading);
            }

            return cmdGroup.ToArray();
        }

        /// <summary>
        /// Returns null for any byte not in the list, which makes PacketFactory.Parse fail.
        /// </summary>
        public static Command Parse(byte code)
        {
            foreach (Command item in GetList())
            {
                if (item.Code == code)
                    return item;
            }

            return null;
        }

        public static Command Parse(ScriptType scriptType)
        {
            foreach (Command item in GetList())
            {
                if (item.ScriptType == scriptType)
                    return item;
            }

            return null;
        }
    }
}
