/*
 * Finds serial devices on Windows through WMI and flags those that look like ESP32-family boards
 * from their USB vendor and product IDs and description keywords. ScanUsbDevices queries PnP
 * entities of one device setup class and turns each one that carries a COM port into a
 * UsbDeviceInfo via ParseDeviceInfo. It then adds ports listed under Win32_SerialPort that the
 * first pass did not produce. DetectEsp32Devices, GetDeviceInfo and IsEsp32Device each run a fresh
 * full scan and filter it, so nothing is cached between calls. ScanMt512DevicesWithoutCom instead
 * returns raw PnP device IDs of native-USB interfaces that have no COM port yet. WMI failures are
 * caught and written to debug output, so callers get an empty or partial list rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace ESP32P4Upgrader
{
    /// <summary>
    /// USB设备检测器，用于扫描和识别ESP32设备
    /// </summary>
    public class UsbDeviceDetector
    {
        /// <summary>
        /// USB设备信息
        /// </summary>
        public class UsbDeviceInfo
        {
            public string PortName { get; set; } = "";
            public string DeviceId { get; set; } = "";
            public string Description { get; set; } = "";
            public string Manufacturer { get; set; } = "";
            public string Vid { get; set; } = "";
            public string Pid { get; set; } = "";
            public string SerialNumber { get; set; } = "";
            public bool IsEspDevice { get; set; } = false;
            /// <summary>
            /// Set for every parsed device whether or not it is an ESP device; GetDisplayName only
            /// shows it when IsEspDevice is true.
            /// </summary>
            public string DeviceType { get; set; } = "";  // 检测到的设备类型
            
            /// <summary>
            /// 端口号（兼容属性）
            /// </summary>
            public string Port => PortName;
            
            /// <summary>
            /// 获取显示名称
            /// </summary>
            public string GetDisplayName()
            {
                // For example, "COM5 - MT512 + CP210x" for a flagged device, otherwise "COM5 - "
                // followed by the WMI description.
                if (IsEspDevice && !string.IsNullOrEmpty(DeviceType))
                {
                    return $"{PortName} - {DeviceType}";
                }
                return $"{PortName} - {Description}";
            }
            
            /// <summary>
            /// 转换为字符串显示
            /// </summary>
            public override string ToString()
            {
                return GetDisplayName();
            }
        }
        
        // ESP32相关的VID列表
        private const string SILICON_LABS_VID = "10C4";  // Silicon Labs (CP210x芯片)
        private const string QINHENG_VID = "1A86"; // QinHeng (CH340芯片)
        private const string FTDI_VID = "0403"; // FTDI (FT232芯片)
        private const string ESPRESSIF_VID = "303A"; // Espressif (原生USB)
        
        // 已知的ESP32 PID列表
        private static readonly string[] KnownEspPids = new[]
        {
            "EA60", "EA70", "EA71", "7523", "6001", "6010", "6011",
            "1001", "0002", "0003", "0004", "0005"
        };
        
        /// <summary>
        /// 扫描所有USB设备
        /// </summary>
        public static List<UsbDeviceInfo> ScanUsbDevices()
        {
            var devices = new List<UsbDeviceInfo>();
            
            try
            {
                // 使用WMI查询USB设备
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT * FROM Win32_PnPEntity WHERE ClassGuid='{4d36e978-e325-11ce-bfc1-08002be10318}'"))
                {
                    // Entries whose name and device ID show no COM port come back as null from
                    // ParseDeviceInfo and are dropped here.
                    foreach (ManagementObject device in searcher.Get())
                    {
                        var deviceInfo = ParseDeviceInfo(device);
                        if (deviceInfo != null)
                        {
                            devices.Add(deviceInfo);
                        }
                    }
                }
                
                // 同时扫描COM端口
                devices = MergeWithComPorts(devices);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"扫描USB设备失败: {ex.Message}");
            }
            
            // Sorts by plain string order, so "COM10" sorts before "COM3".
            return devices.OrderBy(d => d.PortName).ToList();
        }
        
        /// <summary>
        /// 检测ESP32设备
        /// </summary>
        public static List<UsbDeviceInfo> DetectEsp32Devices()
        {
            var allDevices = ScanUsbDevices();
            return allDevices.Where(d => d.IsEspDevice).ToList();
        }
        
        /// <summary>
        /// 获取设备信息
        /// </summary>
        public static UsbDeviceInfo? GetDeviceInfo(string portName)
        {
            var devices = ScanUsbDevices();
            // Port names are compared case-insensitively; null means no scanned device has that
            // port.
            return devices.FirstOrDefault(d => d.PortName.Equals(portName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 扫描尚未绑定COM端口的MT512设备（DeviceID仍包含VID_303A&PID_1001）。
        /// </summary>
        public static List<string> ScanMt512DevicesWithoutCom()
        {
            var candidates = new List<string>();

            try
            {
                // The backslash is doubled because WQL string literals escape it. The pattern
                // targets interface MI_00 of the native USB vendor/product pair.
                using var searcher = new ManagementObjectSearcher(
                    @"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\VID_303A&PID_1001&MI_00%'");

                foreach (ManagementObject device in searcher.Get())
                {
                    var deviceId = device["DeviceID"]?.ToString() ?? "";
                    var name = device["Name"]?.ToString() ?? "";
                    var description = device["Description"]?.ToString() ?? "";

                    // Any of the three fields naming a COM port means the interface is already
                    // bound, so it is not a candidate.
                    if (HasComPort(name) || HasComPort(description) || HasComPort(deviceId))
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(deviceId))
                    {
                        candidates.Add(deviceId);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"扫描未绑定COM的MT512设备失败: {ex.Message}");
            }

            // The same device ID can come back more than once; duplicates are removed ignoring
            // case.
            return candidates.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        
        /// <summary>
        /// 检查端口是否是ESP32设备
        /// </summary>
        public static bool IsEsp32Device(string portName)
        {
            var device = GetDeviceInfo(portName);
            // False both for a port that is not flagged and for a port the scan does not find.
            return device?.IsEspDevice ?? false;
        }
        
        /// <summary>
        /// 解析设备信息
        /// </summary>
        private static UsbDeviceInfo? ParseDeviceInfo(ManagementObject device)
        {
            try
            {
                var deviceId = device["DeviceID"]?.ToString() ?? "";
                var description = device["Description"]?.ToString() ?? "";
                var name = device["Name"]?.ToString() ?? "";
                var manufacturer = device["Manufacturer"]?.ToString() ?? "";
                
                // 提取COM端口
                var portName = ExtractPortName(name, deviceId);
                // A PnP entity without a recognisable COM port is not returned as a device at all.
                if (string.IsNullOrEmpty(portName))
                    return null;
                
                // 提取VID/PID
                var (vid, pid) = ExtractVidPid(deviceId);
                
                // 提取序列号
                var serialNumber = ExtractSerialNumber(deviceId);
                
                // 判断是否为ESP32设备
                var isEsp = IsEspDevice(vid, pid, description, manufacturer);
                
                // 获取设备类型
                var deviceType = GetDeviceType(vid, pid, description);
                
                return new UsbDeviceInfo
                {
                    PortName = portName,
                    DeviceId = deviceId,
                    Description = description,
                    Manufacturer = manufacturer,
                    Vid = vid,
                    Pid = pid,
                    SerialNumber = serialNumber,
                    IsEspDevice = isEsp,
                    DeviceType = deviceType
                };
            }
            catch
            {
                // Any failure while reading or parsing WMI properties skips this device instead of
                // aborting the scan.
                return null;
            }
        }
        
        /// <summary>
        /// 提取端口名
        /// </summary>
        private static string ExtractPortName(string name, string deviceId)
        {
            // 从名称中提取COM端口
            var match = Regex.Match(name, @"\(COM(\d+)\)");
            // For example, a name of "USB Serial Device (COM5)" yields "COM5".
            if (match.Success)
            {
                return $"COM{match.Groups[1].Value}";
            }
            
            // 从DeviceID中提取
            match = Regex.Match(deviceId, @"COM(\d+)");
            if (match.Success)
            {
                return $"COM{match.Groups[1].Value}";
            }
            
            return "";
        }

        /// <summary>
        /// Returns true for text holding "(COM3)" or a standalone word such as "COM12". "COMPORT"
        /// has no digits and "XCOM3" has no word boundary, so neither counts. Matching ignores
        /// case.
        /// </summary>
        private static bool HasComPort(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            return Regex.IsMatch(text, @"\(COM\d+\)", RegexOptions.IgnoreCase)
                   || Regex.IsMatch(text, @"\bCOM\d+\b", RegexOptions.IgnoreCase);
        }
        
        /// <summary>
        /// 提取VID和PID
        /// </summary>
        private static (string vid, string pid) ExtractVidPid(string deviceId)
        {
            // Takes the first four hex digits after each prefix and upper-cases them, so
            // "USB\VID_303a&PID_1001\..." gives ("303A", "1001"). A missing prefix gives an empty
            // string.
            var vidMatch = Regex.Match(deviceId, @"VID_([0-9A-Fa-f]{4})");
            var pidMatch = Regex.Match(deviceId, @"PID_([0-9A-Fa-f]{4})");
            
            var vid = vidMatch.Success ? vidMatch.Groups[1].Value.ToUpper() : "";
            var pid = pidMatch.Success ? pidMatch.Groups[1].Value.ToUpper() : "";
            
            return (vid, pid);
        }
        
        /// <summary>
        /// 提取序列号
        /// </summary>
        private static string ExtractSerialNumber(string deviceId)
        {
            // The serial number is the third backslash-separated segment:
            // "USB\VID_10C4&PID_EA60\0001" gives "0001". IDs with fewer segments give "".
            var parts = deviceId.Split('\\');
            if (parts.Length >= 3)
            {
                return parts[2];
            }
            return "";
        }
        
        /// <summary>
        /// 判断是否为ESP32设备
        /// </summary>
        private static bool IsEspDevice(string vid, string pid, string description, string manufacturer)
        {
            // 检查VID
            if (!new[] { SILICON_LABS_VID, QINHENG_VID, FTDI_VID, ESPRESSIF_VID }.Contains(vid, StringComparer.OrdinalIgnoreCase))
            {
                // An empty or unlisted VID rejects the device before the PID and description are
                // looked at.
                return false;
            }
            
            // 检查已知PID
            if (KnownEspPids.Contains(pid, StringComparer.OrdinalIgnoreCase))
            {
                // For example, VID 1A86 with PID 7523 is accepted here.
                return true;
            }
            
            // 检查描述中包含ESP相关关键词
            var espKeywords = new[] { "CP210", "CH340", "FT232", "FT2232", "MT512", "Silicon Labs", "QinHeng" };
            // Second route in for a listed VID: VID 10C4 with an unlisted PID still passes if the
            // description contains "CP210".
            if (espKeywords.Any(k => description.Contains(k, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// 获取设备类型
        /// </summary>
        private static string GetDeviceType(string vid, string pid, string description)
        {
            // Exact comparison is enough because ExtractVidPid upper-cases the VID. The Espressif
            // VID wins even when the description names a bridge chip.
            if (vid == ESPRESSIF_VID)
            {
                return "MT512 Native USB";
            }
            else if (description.Contains("CP210", StringComparison.OrdinalIgnoreCase))
            {
                return "MT512 + CP210x";
            }
            else if (description.Contains("CH340", StringComparison.OrdinalIgnoreCase))
            {
                return "MT512 + CH340";
            }
            else if (description.Contains("FT232", StringComparison.OrdinalIgnoreCase))
            {
                return "MT512 + FT232";
            }
            else if (description.Contains("FT2232", StringComparison.OrdinalIgnoreCase))
            {
                return "MT512 + FT2232";
            }
            
            // Returned for any device matching no earlier branch, including devices that are not
            // flagged as ESP.
            return "MT512 USB CDC";
        }
        
        /// <summary>
        /// 合并COM端口信息
        /// </summary>
        private static List<UsbDeviceInfo> MergeWithComPorts(List<UsbDeviceInfo> usbDevices)
        {
            // Copies the list and keeps the ports it already holds, upper-cased, so a serial port
            // found in the PnP pass is not added twice.
            var merged = new List<UsbDeviceInfo>(usbDevices);
            var existingPorts = usbDevices.Select(d => d.PortName.ToUpper()).ToHashSet();
            
            // 扫描所有COM端口
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort");
                foreach (ManagementObject port in searcher.Get())
                {
                    // For Win32_SerialPort the DeviceID is the port name itself, such as "COM3".
                    var portName = port["DeviceID"]?.ToString() ?? "";
                    var description = port["Description"]?.ToString() ?? "";
                    var manufacturer = port["Manufacturer"]?.ToString() ?? "";
                    
                    if (!existingPorts.Contains(portName.ToUpper()) && !string.IsNullOrEmpty(portName))
                    {
                        // 查找对应的PnP设备
                        var pnpDevice = FindPnpDeviceInfo(portName);
                        
                        // These entries never set DeviceId, so it stays empty.
                        merged.Add(new UsbDeviceInfo
                        {
                            PortName = portName,
                            Description = description,
                            Manufacturer = manufacturer,
                            Vid = pnpDevice?.Vid ?? "",
                            Pid = pnpDevice?.Pid ?? "",
                            SerialNumber = pnpDevice?.SerialNumber ?? "",
                            IsEspDevice = pnpDevice?.IsEspDevice ?? IsLikelyEspDevice(description, manufacturer),
                            DeviceType = pnpDevice?.DeviceType ?? "Unknown"
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"合并COM端口信息失败: {ex.Message}");
            }
            
            return merged;
        }
        
        /// <summary>
        /// 查找PnP设备信息
        /// </summary>
        private static UsbDeviceInfo? FindPnpDeviceInfo(string portName)
        {
            try
            {
                // Escapes the port name for a WQL LIKE literal: backslash and quote get a
                // backslash, and the LIKE wildcards and '[' are wrapped in brackets.
                var escapedPort = portName
                    .Replace("\\", "\\\\")
                    .Replace("'", "\\'")
                    .Replace("[", "[[]")
                    .Replace("%", "[%]")
                    .Replace("_", "[_]");
                using var searcher = new ManagementObjectSearcher(
                    $"SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '%{escapedPort}%'");
                foreach (ManagementObject device in searcher.Get())
                {
                    // Only the first match is used. It can still yield null if ParseDeviceInfo
                    // finds no COM port in it.
                    return ParseDeviceInfo(device);
                }
            }
            catch { }
            
            return null;
        }
        
        /// <summary>
        /// 判断是否可能为ESP32设备
        /// </summary>
        private static bool IsLikelyEspDevice(string description, string manufacturer)
        {
            // Unlike the list in IsEspDevice, this one includes "FTDI", because the manufacturer
            // field is searched too.
            var keywords = new[] { "CP210", "CH340", "FT232", "FT2232", "MT512", "Silicon Labs", "QinHeng", "FTDI" };
            // Description and manufacturer are joined with a space, so a manufacturer of "FTDI"
            // alone is enough to return true.
            var text = description + " " + manufacturer;
            return keywords.Any(k => text.Contains(k, StringComparison.OrdinalIgnoreCase));
        }
    }
}
