/*
 * Runs an external esptool executable as a child process to write, fully erase or erase a region
 * of an ESP32-P4's flash over a serial port. The port and baud rate are set on the instance first
 * and go into every command line. Each public operation builds its argument string and passes it
 * to RunEspToolAsync. That method streams each stdout and stderr line to LogMessage and to
 * ParseProgress, which raises DataTransferProgress from numbers found in the line. Public
 * operations log failures and return false rather than throwing.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ESP32P4Upgrader
{
    /// <summary>
    /// esptool执行器
    /// 通过调用esptool.exe实现固件烧录
    /// </summary>
    public class EspToolExecutor
    {
        private string _esptoolPath;
        /// <summary>
        /// Stays null until SetPort is called, and is read each time a command is built.
        /// </summary>
        private string _port;
        /// <summary>
        /// Starts at 115200 and is passed as --baud unless SetBaudrate changes it.
        /// </summary>
        private int _baudrate = 115200;
        
        /// <summary>
        /// 日志事件
        /// </summary>
        public event EventHandler<LogEventArgs>? LogMessage;
        
        /// <summary>
        /// 传输进度事件
        /// </summary>
        public event EventHandler<DataTransferEventArgs>? DataTransferProgress;
        
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="esptoolPath">esptool.exe路径</param>
        public EspToolExecutor(string esptoolPath)
        {
            _esptoolPath = esptoolPath;
        }
        
        /// <summary>
        /// 设置串口
        /// </summary>
        public void SetPort(string port)
        {
            _port = port;
        }
        
        /// <summary>
        /// 设置波特率
        /// </summary>
        public void SetBaudrate(int baudrate)
        {
            _baudrate = baudrate;
        }
        
        /// <summary>
        /// 烧录固件
        /// </summary>
        /// <param name="firmwarePath">固件文件路径</param>
        /// <param name="address">烧录地址</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>烧录结果</returns>
        public async Task<bool> FlashFirmwareAsync(
            string firmwarePath, 
            uint address,
            CancellationToken cancellationToken = default)
        {
            try
            {
                OnLogMessage("使用esptool烧录固件...", LogLevel.Info);
                OnLogMessage($"esptool路径: {_esptoolPath}", LogLevel.Debug);
                OnLogMessage($"串口: {_port}", LogLevel.Debug);
                OnLogMessage($"波特率: {_baudrate}", LogLevel.Debug);
                OnLogMessage($"固件文件: {firmwarePath}", LogLevel.Debug);
                OnLogMessage($"烧录地址: 0x{address:X8}", LogLevel.Debug);

                // 构建esptool命令参数
                var arguments = new StringBuilder();
                // The argument string is built once and reused unchanged for every retry below.
                arguments.Append($"--chip esp32p4 ");
                arguments.Append($"--port {_port} ");
                arguments.Append($"--baud {_baudrate} ");
                arguments.Append($"--before default_reset ");
                arguments.Append($"--after hard_reset ");
                arguments.Append($"--no-stub ");  // 不使用存根加载器，直接烧录
                arguments.Append($"write_flash ");
                arguments.Append($"--force ");  // 强制烧录
                arguments.Append($"-fm dio ");  // Flash模式: DIO
                arguments.Append($"-ff 40m ");  // Flash频率: 40MHz
                // The address is written as eight hex digits, so 0x10000 becomes 0x00010000.
                arguments.Append($"0x{address:X8} ");
                // The path is quoted so that spaces in it do not split it into separate arguments.
                arguments.Append($"\"{firmwarePath}\"");

                OnLogMessage($"执行命令: esptool.exe {arguments}", LogLevel.Debug);

                // 执行烧录命令（支持重试）
                int maxRetries = 3;
                // Allows up to three attempts, with a 3-second pause before attempts 2 and 3.
                // Cancellation during either delay throws OperationCanceledException, which ends
                // up in the catch that returns false.
                for (int retry = 1; retry <= maxRetries; retry++)
                {
                    if (retry > 1)
                    {
                        OnLogMessage($"烧录失败，3秒后重试 ({retry}/{maxRetries})...", LogLevel.Warning);
                        await Task.Delay(3000, cancellationToken);
                    }

                    OnLogMessage($"开始烧录 (尝试 {retry}/{maxRetries})...", LogLevel.Info);

                    var result = await RunEspToolAsync(arguments.ToString(), cancellationToken);
                    
                    if (result.Success)
                    {
                        OnLogMessage("固件烧录成功!", LogLevel.Info);
                        return true;
                    }

                    OnLogMessage($"烧录失败: {result.Error}", LogLevel.Warning);
                    // RunEspToolAsync turns cancellation into an ordinary failed result. This
                    // throw is what stops the retry loop and routes to the cancelled handler
                    // instead of retrying.
                    cancellationToken.ThrowIfCancellationRequested();
                    
                    // 如果是串口被占用，等待更长时间
                    if (result.Error.Contains("PermissionError") || result.Error.Contains("Could not open"))
                    {
                        // Port-busy detection only sees stderr text or the exit-code message. This
                        // 5-second wait adds to the 3-second one at the top of the next attempt,
                        // so a busy port waits 8 seconds between attempts. After the last attempt
                        // the method still waits 5 seconds before giving up.
                        OnLogMessage("端口被占用，等待5秒后重试...", LogLevel.Warning);
                        await Task.Delay(5000, cancellationToken);
                    }
                }

                // Reached only after all three attempts returned a failed result.
                OnLogMessage($"固件烧录失败，已重试{maxRetries}次", LogLevel.Error);
                return false;
            }
            catch (OperationCanceledException)
            {
                OnLogMessage("烧录已取消", LogLevel.Warning);
                return false;
            }
            catch (Exception ex)
            {
                OnLogMessage($"烧录异常: {ex.Message}", LogLevel.Error);
                return false;
            }
        }
        
        /// <summary>
        /// 擦除Flash
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>擦除结果</returns>
        public async Task<bool> EraseFlashAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                OnLogMessage("擦除Flash...", LogLevel.Info);

                var arguments = new StringBuilder();
                arguments.Append($"--chip esp32p4 ");
                arguments.Append($"--port {_port} ");
                arguments.Append($"--baud {_baudrate} ");
                arguments.Append($"--no-stub ");  // 不使用存根加载器
                arguments.Append($"erase_flash");

                // A single attempt with no retry and no --before or --after options. A cancelled
                // run comes back here as a failed result and is logged as an erase failure.
                var result = await RunEspToolAsync(arguments.ToString(), cancellationToken);

                if (result.Success)
                {
                    OnLogMessage("Flash擦除成功!", LogLevel.Info);
                    return true;
                }

                OnLogMessage($"Flash擦除失败: {result.Error}", LogLevel.Error);
                return false;
            }
            catch (Exception ex)
            {
                OnLogMessage($"擦除异常: {ex.Message}", LogLevel.Error);
                return false;
            }
        }
        
        /// <summary>
        /// 擦除指定区域
        /// </summary>
        public async Task<bool> EraseRegionAsync(uint address, uint size, CancellationToken cancellationToken = default)
        {
            try
            {
                OnLogMessage($"擦除区域: 0x{address:X8}, 大小: 0x{size:X8}", LogLevel.Info);

                var arguments = new StringBuilder();
                arguments.Append($"--chip esp32p4 ");
                arguments.Append($"--port {_port} ");
                arguments.Append($"--baud {_baudrate} ");
                arguments.Append($"--no-stub ");  // 不使用存根加载器
                arguments.Append($"erase_region ");
                arguments.Append($"0x{address:X8} ");
                // The size is formatted like the address, so 4096 becomes 0x00001000.
                arguments.Append($"0x{size:X8}");

                var result = await RunEspToolAsync(arguments.ToString(), cancellationToken);

                if (result.Success)
                {
                    OnLogMessage("区域擦除成功!", LogLevel.Info);
                    return true;
                }

                OnLogMessage($"区域擦除失败: {result.Error}", LogLevel.Error);
                return false;
            }
            catch (Exception ex)
            {
                OnLogMessage($"擦除异常: {ex.Message}", LogLevel.Error);
                return false;
            }
        }
        
        /// <summary>
        /// 运行esptool命令
        /// </summary>
        private async Task<(bool Success, string Output, string Error)> RunEspToolAsync(
            string arguments, 
            CancellationToken cancellationToken)
        {
            // These builders are appended to from the process event handlers, which run on threads
            // other than the caller's.
            var outputBuilder = new StringBuilder();
            var errorBuilder = new StringBuilder();

            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = _esptoolPath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };

                // Disposing the process at the end of the method releases its handle; it does not
                // stop a still-running esptool.
                using var process = new Process { StartInfo = startInfo };
                
                // 异步读取输出
                process.OutputDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        outputBuilder.AppendLine(e.Data);
                        // Stdout lines go to the log as Info. Empty or null lines, including the
                        // null that signals end of stream, are skipped.
                        OnLogMessage(e.Data, LogLevel.Info);
                        
                        // 解析进度信息
                        ParseProgress(e.Data);
                    }
                };

                process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        errorBuilder.AppendLine(e.Data);
                        // Stderr lines are logged as Warning but are still parsed for progress,
                        // just like stdout.
                        OnLogMessage(e.Data, LogLevel.Warning);
                        
                        // 解析进度信息
                        ParseProgress(e.Data);
                    }
                };

                // The handlers must be attached before Start, and BeginOutputReadLine and
                // BeginErrorReadLine must come after it. Otherwise no line events are raised.
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // 等待完成或取消
                using var registration = cancellationToken.Register(() =>
                {
                    try
                    {
                        // On cancellation the child process is killed. Exceptions from Kill are
                        // ignored, for example when the process exits between the HasExited check
                        // and the kill.
                        if (!process.HasExited)
                        {
                            process.Kill();
                        }
                    }
                    catch { }
                });

                // Cancelling the token makes this await throw OperationCanceledException, which
                // the catch below turns into a failed tuple.
                await process.WaitForExitAsync(cancellationToken);

                var output = outputBuilder.ToString();
                var error = errorBuilder.ToString();

                // Success depends only on a zero exit code. Any stderr text collected during a
                // successful run is discarded.
                if (process.ExitCode == 0)
                {
                    return (true, output, string.Empty);
                }

                // When the exit code is nonzero and stderr was empty, the error becomes an
                // exit-code message. A caller's text checks then match only against that message.
                return (false, output, string.IsNullOrEmpty(error) ? $"退出码: {process.ExitCode}" : error);
            }
            catch (OperationCanceledException)
            {
                return (false, string.Empty, "操作被取消");
            }
            catch (Exception ex)
            {
                return (false, string.Empty, ex.Message);
            }
        }
        
        /// <summary>
        /// 输出日志事件
        /// </summary>
        private void OnLogMessage(string message, LogLevel level)
        {
            // The timestamp is local time, taken when the event is raised, not when esptool
            // printed the line.
            var args = new LogEventArgs
            {
                Message = message,
                Level = level,
                Timestamp = DateTime.Now
            };
            // With no subscribers nothing happens. Handlers run synchronously on whichever thread
            // called this, including the process output threads.
            LogMessage?.Invoke(this, args);
        }
        
        /// <summary>
        /// 触发进度事件
        /// </summary>
        private void OnProgress(DataTransferEventArgs e)
        {
            DataTransferProgress?.Invoke(this, e);
        }

        /// <summary>
        /// 解析esptool输出中的进度信息
        /// </summary>
        private void ParseProgress(string line)
        {
            // 匹配格式: "Compressed 5245528 bytes to 5046347... (0)"
            // 或 "Writing at 0x00000000 ... (0 %)"
            int progressValue = -1;

            // 尝试匹配括号中的progress值（如 "(0)" 或 "(100)"）
            var progressMatch = Regex.Match(line, @"\((\d+(?:\.\d+)?)\)");
            // Only the first parenthesized number in the line is used, and any fractional part is
            // dropped by splitting on the dot: "(42.7)" gives 42. On a match the percent pattern
            // is not tried. A line like "(0 %)" does not match here, because the space and percent
            // sign sit inside the parentheses.
            if (progressMatch.Success && int.TryParse(progressMatch.Groups[1].Value.Split('.')[0], out progressValue))
            {
                OnProgress(new DataTransferEventArgs
                {
                    ProgressPercentage = progressValue,
                    Status = $"烧录中... {progressValue}%"
                });
                return;
            }

            // 尝试匹配百分比格式（如 "0.0%" 或 "100.0%"）
            var percentMatch = Regex.Match(line, @"(\d+(?:\.\d+)?)\s*%");
            // Catches lines the first pattern missed: "Writing at 0x00010000... (37 %)" matches
            // "37 %" and reports 37. Values are not clamped, and a number too large for int fails
            // TryParse, so no event is raised for it.
            if (percentMatch.Success && int.TryParse(percentMatch.Groups[1].Value.Split('.')[0], out progressValue))
            {
                OnProgress(new DataTransferEventArgs
                {
                    ProgressPercentage = progressValue,
                    Status = $"烧录中... {progressValue}%"
                });
            }
        }
    }
}
