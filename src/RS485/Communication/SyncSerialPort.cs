/*
 * Wraps a System.IO.Ports.SerialPort for request/reply exchanges. Send writes a frame, waits until
 * it has left the output buffer, then polls for a given number of reply bytes until a timeout.
 * Receive timeouts in a row are counted. After RECEIVE_TIMEOUT_COUNT_MAX of them, if
 * TxSilenceEnable is set, the port enters a silence period: Send transmits nothing and only drains
 * incoming bytes until TX_SILENCE_TIME has passed. Open, Close and the reply-waiting Send lock on
 * the SerialPort object, while ReadByte and the two-argument Send do not. Opening and closing
 * raise StateChanged with the new open state.
 */
namespace EvbeDex.Bootloader.RS485.Communication
{
    using System;
    using System.Diagnostics;
    using System.IO.Ports;
    using System.Threading;

    public class SyncSerialPort : ISyncSerialPort
    {
        private const string NO_SPECIFY_COM_NAME_TXT = "OFF";
        /// <summary>
        /// Default reply wait in milliseconds (0x14 = 20 ms) used by ExpectedReceived; SetTimeout
        /// replaces it.
        /// </summary>
        private const int SYNC_TIME = 0x14;
        /// <summary>
        /// Number of receive timeouts in a row, with no successful copy between them, that starts a
        /// silence period when TxSilenceEnable is true.
        /// </summary>
        private const int RECEIVE_TIMEOUT_COUNT_MAX = 50;
        /// <summary>
        /// Size of rxBuffer; a single copy takes at most 512 bytes from the port.
        /// </summary>
        private const int RX_BUFFER_LENGTH = 0x200;
        /// <summary>
        /// Length in milliseconds of the silence period, measured by txSilencePeriodWatchdog.
        /// </summary>
        private const int TX_SILENCE_TIME = 1000;

        private int syncTime = 0;
        /// <summary>
        /// Counts receive timeouts in a row; CopyBuffer and Open(portName, baudRate) reset it to
        /// zero.
        /// </summary>
        private int timeoutCount = 0;
        /// <summary>
        /// While true, the five-argument Send skips transmission and calls TxSilenceProcess
        /// instead.
        /// </summary>
        private bool isTxSilence = false;
        private SerialPort serialPort;
        private byte[] rxBuffer;
        private Stopwatch rxWaitingPeriodWatchdog;
        private Stopwatch txSilencePeriodWatchdog;

        public SyncSerialPort()
        {
            Initialize(SYNC_TIME);
        }

        public SyncSerialPort(int syncSilenceTime)
        {
            Initialize(syncSilenceTime);
        }

        public event StateChangedEventHandler StateChanged;

        public bool IsOpen { get { return this.serialPort.IsOpen; } }

        public bool TxSilenceEnable { get; set; }

        /// <summary>
        /// Returns true only when the port was open and this call closed it, raising
        /// StateChanged(false); Open(portName, baudRate) depends on this return value.
        /// </summary>
        public bool Close()
        {
            lock (this.serialPort)
            {
                if (this.serialPort.IsOpen)
                {
                    this.serialPort.Close();
                    ChangeStateCallback(false);
                    return true;
                }
            }
            return false;
        }

        public byte ReadByte()
        {
            // Waits for one byte as SerialPort.ReadByte does, without the lock, buffer clearing,
            // timeout counting or silence handling of the five-argument Send.
            return (byte)this.serialPort.ReadByte();
        }

        public bool Send(byte[] txBuffer, int txLength, int expectLength, out byte[] receivedBuffer)
        {
            return Send(txBuffer, txLength, expectLength, out receivedBuffer, false);
        }

        /// <summary>
        /// Returns true only if the frame was written and a full reply arrived within syncTime, or
        /// with isAlwaysGet, if any partial reply arrived; otherwise receivedBuffer stays null.
        /// During a silence period it sends nothing and returns false. With the port closed it also
        /// returns false, after a 5 ms pause.
        /// </summary>
        public bool Send(byte[] txBuffer, int txLength, int expectLength, out byte[] receivedBuffer, bool isAlwaysGet)
        {
            bool isSend = false;
            receivedBuffer = null;

            lock (this.serialPort)
            {
                if (this.serialPort.IsOpen)
                {
                    if (!this.isTxSilence)
                    {
                        // Both buffers are emptied so stale bytes from an earlier exchange are not
                        // counted as part of this reply.
                        this.serialPort.DiscardInBuffer();
                        this.serialPort.DiscardOutBuffer();
                        this.serialPort.Write(txBuffer, 0, txLength);
                        // Write only hands bytes to the driver; waiting in 1 ms Join steps until
                        // BytesToWrite is zero makes the reply timer start after the frame has
                        // left the output buffer.
                        while (this.serialPort.BytesToWrite > 0)
                        {
                            Thread.CurrentThread.Join(1);
                        }
                        isSend = ExpectedReceived(expectLength, txLength, out receivedBuffer, isAlwaysGet);
                    }
                    else
                    {
                        TxSilenceProcess();
                    }
                }
                else
                {
                    Thread.CurrentThread.Join(5);
                }
            }
            return isSend;
        }

        /// <summary>
        /// Writes without locking, clearing buffers or waiting for a reply; callers read the answer
        /// themselves with ReadByte. It does nothing when the port is closed.
        /// </summary>
        public void Send(byte[] txBuffer, int txLength)
        {
            if (this.serialPort.IsOpen)
            {
                this.serialPort.Write(txBuffer, 0, txLength);
            }
        }

        /// <summary>
        /// Sets the reply wait in milliseconds used by every later ExpectedReceived call.
        /// </summary>
        public void SetTimeout(int timeout)
        {
            this.syncTime = timeout;
        }

        /// <summary>
        /// Works as a toggle. If the port is already open, Close shuts it and raises
        /// StateChanged(false), and the method returns without reopening. Otherwise it applies the
        /// name and baud rate and opens the port. Any exception, such as one for an unknown or busy
        /// port, is swallowed, which leaves the port closed and raises no event.
        /// </summary>
        public void Open(string portName, int baudRate)
        {
            try
            {
                if (Close())
                {
                    return;
                }
                this.timeoutCount = 0;
                this.serialPort.PortName = portName;
                this.serialPort.BaudRate = baudRate;
                this.serialPort.Open();

                if (this.serialPort.IsOpen)
                {
                    ChangeStateCallback(true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens again with the name and baud rate already stored on the SerialPort, unless the
        /// name equals "OFF".
        /// </summary>
        public void Open()
        {
            if (ValidateComName())
            {
                Open(this.serialPort.PortName, this.serialPort.BaudRate);
            }
        }

        private bool ValidateComName()
        {
            return !string.Equals(this.serialPort.PortName, NO_SPECIFY_COM_NAME_TXT);
        }

        private void Initialize(int syncTime)
        {
            // Framing is fixed at 8 data bits, no parity and one stop bit; port name and baud rate
            // keep the SerialPort defaults until Open(portName, baudRate) sets them.
            this.serialPort = new SerialPort();
            this.serialPort.DataBits = 8;
            this.serialPort.Parity = Parity.None;
            this.serialPort.StopBits = StopBits.One;
            this.syncTime = syncTime;
            this.rxBuffer = new byte[RX_BUFFER_LENGTH];
            this.rxWaitingPeriodWatchdog = new Stopwatch();
            this.txSilencePeriodWatchdog = new Stopwatch();
        }

        private void ChangeStateCallback(bool isOpen)
        {
            StateChangedEventHandler handler = this.StateChanged;
            if (handler != null)
            {
                handler(isOpen);
            }
        }

        /// <summary>
        /// Polls BytesToRead in a tight loop, without sleeping, until at least expectLength bytes
        /// are queued or syncTime ms have passed. Example with syncTime 20 and expectLength 2: a
        /// two-byte reply at 8 ms is copied and the result is true. If nothing arrives by 20 ms,
        /// one timeout is counted and the result is false, unless isAlwaysGet is set and some bytes
        /// did arrive; those are then returned with true.
        /// </summary>
        private bool ExpectedReceived(int expectLength, int txLength, out byte[] receivedBuffer, bool isAlwaysGet)
        {
            bool isGet = false;
            receivedBuffer = null;

            rxWaitingPeriodWatchdog.Reset();
            rxWaitingPeriodWatchdog.Start();

            while (true)
            {
                if (this.rxWaitingPeriodWatchdog.ElapsedMilliseconds >= syncTime)
                {
                    // The fiftieth timeout in a row resets the counter and, only if
                    // TxSilenceEnable is on, starts the 1000 ms silence timer.
                    timeoutCount++;
                    if (timeoutCount >= RECEIVE_TIMEOUT_COUNT_MAX)
                    {
                        timeoutCount = 0;
                        isTxSilence = TxSilenceEnable;
                        if (isTxSilence)
                        {
                            txSilencePeriodWatchdog.Reset();
                            txSilencePeriodWatchdog.Start();
                        }
                    }
                    break;
                }

                if (this.serialPort.BytesToRead >= expectLength)
                {
                    CopyBuffer(out receivedBuffer);
                    isGet = true;
                    break;
                }
            }
            rxWaitingPeriodWatchdog.Stop();

            if (!isGet && isAlwaysGet)
            {
                if (this.serialPort.BytesToRead > 0)
                {
                    CopyBuffer(out receivedBuffer);
                    isGet = true;
                }
            }
            return isGet;
        }

        private void CopyBuffer(out byte[] receivedBuffer)
        {
            Array.Clear(rxBuffer, 0, RX_BUFFER_LENGTH);
            // Copies min(BytesToRead, 512) bytes. For example, with 600 bytes queued, 512 are
            // returned and 88 stay in the driver buffer until the next Send discards them.
            int length = (this.serialPort.BytesToRead < RX_BUFFER_LENGTH) ? this.serialPort.BytesToRead : RX_BUFFER_LENGTH;
            int rlen = this.serialPort.Read(rxBuffer, 0, length);

            receivedBuffer = new byte[rlen];
            Array.Copy(rxBuffer, 0, receivedBuffer, 0, rlen);
            // Any successful receive ends the current run of timeouts.
            this.timeoutCount = 0;
        }

        private void TxSilenceProcess()
        {
            // Incoming bytes are read into rxBuffer and dropped so they cannot be taken as a reply
            // once the silence ends.
            if (this.serialPort.BytesToRead > 0)
            {
                int length = (this.serialPort.BytesToRead < RX_BUFFER_LENGTH) ? this.serialPort.BytesToRead : RX_BUFFER_LENGTH;
                Array.Clear(rxBuffer, 0, RX_BUFFER_LENGTH);
                this.serialPort.Read(rxBuffer, 0, length);
            }

            // The silence ends only inside a Send call made after 1000 ms; no timer ends it on its
            // own.
            if (this.txSilencePeriodWatchdog.ElapsedMilliseconds >= TX_SILENCE_TIME)
            {
                this.isTxSilence = false;
                this.txSilencePeriodWatchdog.Stop();
            }
        }
    }
}
