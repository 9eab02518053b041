/*
 * Lists detected ESP32 boards, then flashes the firmware file at the given hex address on the port
 * from the fourth argument, or else on the first board found, and exits 0 only on success.
 */
using System;
using ESP32P4Upgrader;

// 用法: dotnet run --project example -- ESPTOOL FIRMWARE ADDRESS [PORT]
if (args.Length < 3)
{
    Console.Error.WriteLine("用法: ESPTOOL FIRMWARE ADDRESS [PORT]");
    return 1;
}

// 列出找到的ESP32设备
var boards = UsbDeviceDetector.DetectEsp32Devices();
foreach (var board in boards)
{
    Console.WriteLine($"找到设备: {board.GetDisplayName()}");
}

var port = args.Length > 3 ? args[3] : boards.Count > 0 ? boards[0].PortName : null;
if (port == null)
{
    Console.Error.WriteLine("未找到ESP32设备");
    return 1;
}

var executor = new EspToolExecutor(args[0]);
executor.SetPort(port);
executor.LogMessage += (_, e) => Console.WriteLine($"[{e.Level}] {e.Message}");
executor.DataTransferProgress += (_, e) => Console.WriteLine(e.Status);

// Base-16 parsing turns "10000" into 65536; an address that is not hex throws.
var ok = await executor.FlashFirmwareAsync(args[1], Convert.ToUInt32(args[2], 16));
return ok ? 0 : 1;
