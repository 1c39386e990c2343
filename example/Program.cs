// Upgrades one device through RS485Bootloader and prints every event:
//   dotnet run --project example -- PORT "DEVICE TYPE NAME" RS485ID DSPID HEXFILE [can]
// The IDs are hex. The exit code is 0 when the upload reports Uploaded.
using System;
using System.Threading;
using EvbeDex.Bootloader;
using EvbeDex.Bootloader.RS485;
using EvbeDex.Bootloader.RS485.Communication;

DeviceType deviceType = (args.Length >= 5) ? DeviceType.ParseByName(args[1]) : null;
if (deviceType == null)
{
    Console.WriteLine("usage: example PORT \"DEVICE TYPE NAME\" RS485ID DSPID HEXFILE [can]");
    Console.WriteLine("device type names: " + string.Join(", ", DeviceType.ListDeviceName));
    return 2;
}

// 100 ms for an answer rather than the default 20 ms: a pty pair with the device stand-in on its
// far end answers more slowly than a device on an RS485 line.
SyncSerialPort port = new SyncSerialPort(100);
port.Open(args[0], 115200);
RS485Bootloader bootloader = new RS485Bootloader();
bootloader.AssignComPort(port);
bootloader.SetBootloaderType(deviceType);
bootloader.IsCanAgent = (args.Length > 5) && (args[5] == "can");
DeviceInformation device = new DeviceInformation(deviceType, Convert.ToByte(args[2], 16), Convert.ToByte(args[3], 16));

AutoResetEvent ended = new AutoResetEvent(false);
ProcedureType awaited = ProcedureType.CheckDevice;
BootloadResult lastResult = BootloadResult.UploadFailed;
bootloader.MessageShown += (sender, message) => Console.Write(message);
bootloader.HexParsed += (sender, records) => Console.WriteLine("[hex: {0} lines]", records.Length);
bootloader.ProcedureProgressChanged += (sender, procType, percentage) => Console.WriteLine("[{0}: {1}%]", procType, percentage);
bootloader.UploadInformationChanged += (sender, current, total) => Console.WriteLine("[upload: {0} of {1}]", current, total);
bootloader.ProcedureCompleted += (sender, procType, result) =>
{
    Console.WriteLine("[{0}: {1}]", procType, result);
    // PicBootloader ends an upload early with these results.
    bool isUploadEnd = (awaited == ProcedureType.Upload) && (result == BootloadResult.DetectNothing ||
        result == BootloadResult.MemoryAllocationFailed || result == BootloadResult.EraseFlashFailed);
    if (procType == awaited || isUploadEnd)
    {
        lastResult = result;
        ended.Set();
    }
};
Console.CancelKeyPress += (sender, e) =>
{
    e.Cancel = true;
    bootloader.Abort();
};

Console.WriteLine("[{0} bootloader; application code found: {1}]", bootloader.Name, bootloader.CheckAppCode(device));
RunToEnd(ProcedureType.CheckDevice, () => bootloader.CheckDevice(device));
bootloader.ParseHexToMemory(device, args[4]);
bool isUploaded = RunToEnd(ProcedureType.Upload, () => bootloader.Upload(device));
port.Close();
return isUploaded ? 0 : 1;

// Starts a procedure and waits for its end; true when it ends with Uploaded.
bool RunToEnd(ProcedureType procType, Func<bool> start)
{
    awaited = procType;
    ended.Reset();
    return start() && ended.WaitOne() && (lastResult == BootloadResult.Uploaded);
}
