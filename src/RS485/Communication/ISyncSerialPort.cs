/*
 * Serial-port contract that a bootloader receives through AssignComPort. The Send overloads with
 * expectLength return received bytes through an out buffer plus a bool result, the plain Send only
 * writes, and StateChanged reports readiness.
 */
namespace EvbeDex.Bootloader.RS485.Communication
{
    public delegate void StateChangedEventHandler(bool isReady);

    public interface ISyncSerialPort
    {
        bool IsOpen { get; }

        bool TxSilenceEnable { get; set; }

        bool Close();

        void Open(string portName, int baudRate);

        byte ReadByte();

        bool Send(byte[] sendBuffer, int length, int expectLength, out byte[] receivedBuffer);

        bool Send(byte[] sendBuffer, int length, int expectLength, out byte[] receivedBuffer, bool isAlwaysGet);

        void Send(byte[] sendBuffer, int length);

        void SetTimeout(int timeout);

        event StateChangedEventHandler StateChanged;
    }
}
