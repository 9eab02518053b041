/*
 * Writes a JSON set of Win32_PnPEntity and Win32_SerialPort instances to a temp file and points
 * WMI_STUB_DATA at it, so the WMI classes in stubs/Wmi.cs answer UsbDeviceDetector's queries from
 * that file. The tests check which COM ports are found, how IDs are read from DeviceID, which
 * ports count as ESP boards and which board without a COM port is reported. Dispose clears the
 * variable and deletes the file.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ESP32P4Upgrader.Tests
{
    /// <summary>
    /// 通过 stubs/Wmi.cs（WMI替身）和 WMI_STUB_DATA 指向的数据测试设备检测
    /// </summary>
    public class UsbDeviceDetectorTests : IDisposable
    {
        /// <summary>
        /// The raw string keeps \\ as written, and JSON decoding turns it into one backslash, so
        /// the DeviceIDs match the verbatim string in the last test. COM1 appears in both classes
        /// but is expected only once. The COM8 entry has a different ClassGuid and is not expected.
        /// </summary>
        private const string Data = """
            {
              "Win32_PnPEntity": [
                { "DeviceID": "USB\\VID_10C4&PID_EA60\\0001", "Name": "Silicon Labs CP210x USB to UART Bridge (COM3)",
                  "Description": "Silicon Labs CP210x USB to UART Bridge", "Manufacturer": "Silicon Labs",
                  "ClassGuid": "{4d36e978-e325-11ce-bfc1-08002be10318}" },
                { "DeviceID": "USB\\VID_303A&PID_1001&MI_00\\6&1A2B&0&0000", "Name": "USB Serial Device (COM5)",
                  "Description": "USB Serial Device", "Manufacturer": "Microsoft",
                  "ClassGuid": "{4D36E978-E325-11CE-BFC1-08002BE10318}" },
                { "DeviceID": "ACPI\\PNP0501\\1", "Name": "Communications Port (COM1)",
                  "Description": "Communications Port", "Manufacturer": "(Standard port types)",
                  "ClassGuid": "{4d36e978-e325-11ce-bfc1-08002be10318}" },
                { "DeviceID": "USB\\VID_1A86&PID_7523\\5&2C3D", "Name": "USB-SERIAL CH340",
                  "Description": "USB-SERIAL CH340", "ClassGuid": "{4d36e978-e325-11ce-bfc1-08002be10318}" },
                { "DeviceID": "USB\\VID_0403&PID_6001\\A1", "Name": "USB Serial Converter (COM8)",
                  "Description": "USB Serial Converter", "ClassGuid": "{36fc9e60-c465-11cf-8056-444553540000}" },
                { "DeviceID": "USB\\VID_303A&PID_1001&MI_00\\7&3D4E&0&0000", "Name": "MT512",
                  "Description": "MT512", "ClassGuid": "{c166523c-fe0c-4a94-a586-f1a80cfbbf3e}" },
                { "DeviceID": "USB\\VID_303A&PID_1001&MI_02\\7&3D4E&0&0002", "Name": "MT512 JTAG",
                  "Description": "MT512 JTAG" }
              ],
              "Win32_SerialPort": [
                { "DeviceID": "COM7", "Description": "USB-SERIAL CH340", "Manufacturer": "wch.cn" },
                { "DeviceID": "COM1", "Description": "Communications Port" }
              ]
            }
            """;

        private readonly string _path = Path.GetTempFileName();

        public UsbDeviceDetectorTests()
        {
            File.WriteAllText(_path, Data);
            // The variable is process-wide, and the stub reads it on every Get.
            Environment.SetEnvironmentVariable("WMI_STUB_DATA", _path);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WMI_STUB_DATA", null);
            File.Delete(_path);
        }

        [Fact]
        public void ScanUsbDevices_ListsSerialPortsWithTheirDetails()
        {
            var devices = UsbDeviceDetector.ScanUsbDevices();

            Assert.Equal(new[] { "COM1", "COM3", "COM5", "COM7" }, devices.Select(d => d.PortName));
            var cp210x = devices[1];
            // From DeviceID USB\VID_10C4&PID_EA60\0001, the expected Vid is 10C4, the Pid is EA60
            // and the serial number is the last segment, 0001.
            Assert.Equal(("10C4", "EA60", "0001", true, "MT512 + CP210x"),
                (cp210x.Vid, cp210x.Pid, cp210x.SerialNumber, cp210x.IsEspDevice, cp210x.DeviceType));
            Assert.Equal("MT512 Native USB", devices[2].DeviceType);
            Assert.Equal("COM5 - MT512 Native USB", devices[2].GetDisplayName());
            Assert.False(devices[0].IsEspDevice);
            Assert.Equal("COM1 - Communications Port", devices[0].GetDisplayName());
            // COM7 exists only in Win32_SerialPort, so it has no IDs (Vid is empty and the type is
            // Unknown), yet it still counts as an ESP board.
            Assert.Equal((true, "Unknown", ""), (devices[3].IsEspDevice, devices[3].DeviceType, devices[3].Vid));
        }

        [Fact]
        public void DetectEsp32Devices_GivesOnlyTheEspBoards()
        {
            Assert.Equal(new[] { "COM3", "COM5", "COM7" }, UsbDeviceDetector.DetectEsp32Devices().Select(d => d.PortName));
        }

        [Fact]
        public void GetDeviceInfo_FindsPortWhateverTheCase()
        {
            // Lower-case com5 still finds COM5; an unknown port gives null.
            Assert.Equal("COM5", UsbDeviceDetector.GetDeviceInfo("com5")?.PortName);
            Assert.True(UsbDeviceDetector.IsEsp32Device("COM3"));
            Assert.False(UsbDeviceDetector.IsEsp32Device("COM1"));
            Assert.Null(UsbDeviceDetector.GetDeviceInfo("COM42"));
        }

        [Fact]
        public void ScanMt512DevicesWithoutCom_GivesOnlyTheUnboundBoard()
        {
            // Only the MI_00 entry with no COM name is expected; the MI_02 JTAG entry and the
            // MI_00 entry bound to COM5 are left out.
            Assert.Equal(new[] { @"USB\VID_303A&PID_1001&MI_00\7&3D4E&0&0000" }, UsbDeviceDetector.ScanMt512DevicesWithoutCom());
        }
    }
}
