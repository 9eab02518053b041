/*
 * Runs EspToolExecutor against stubs/esptool.py, or against a small shell script, with the port
 * set to the path of a 0x10000-byte flash image file. Each test checks the image bytes, the
 * collected log events and the progress percentages. xUnit builds a new instance for each test, so
 * each test gets its own temp directory and a fresh image, and Dispose deletes that directory. The
 * Executor helper attaches both event handlers before any call, so every report is captured in
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ESP32P4Upgrader.Tests
{
    /// <summary>
    /// 通过 stubs/esptool.py（esptool 与开发板的替身）测试烧录与擦除
    /// </summary>
    public class EspToolExecutorTests : IDisposable
    {
        /// <summary>
        /// 0x10000 is 65536 bytes, the image size every test starts from; the erase tests compare
        /// whole arrays of this length.
        /// </summary>
        private const int FlashSize = 0x10000;
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        private readonly string _flash;
        private readonly List<LogEventArgs> _logs = new();
        private readonly List<int> _progress = new();

        public EspToolExecutorTests()
        {
            _flash = Path.Combine(_dir, "flash.bin");
            // 0xFF everywhere is the erased state, so any byte a flash does not write stays 0xFF
            // and can be checked.
            File.WriteAllBytes(_flash, Filled(FlashSize, 0xFF));
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public async Task FlashFirmware_WritesBytesAtAddressAndReportsProgress()
        {
            var firmware = new byte[0x9000];
            // Seed 1 gives the same firmware bytes on every run.
            new Random(1).NextBytes(firmware);
            var firmwarePath = Path.Combine(_dir, "firmware.bin");
            File.WriteAllBytes(firmwarePath, firmware);

            // 0x9000 bytes written at 0x1000 should fill 0x1000 up to 0xA000, since 0x1000 +
            // 0x9000 = 0xA000.
            Assert.True(await Executor(_flash).FlashFirmwareAsync(firmwarePath, 0x1000));

            var flash = File.ReadAllBytes(_flash);
            Assert.Equal(firmware, flash[0x1000..0xA000]);
            Assert.All(flash[..0x1000].Concat(flash[0xA000..]), b => Assert.Equal(0xFF, b));
            // Exactly these three progress reports, in this order, are expected for this image.
            Assert.Equal(new[] { 33, 66, 100 }, _progress);
        }

        [Fact]
        public async Task FlashFirmware_NoBoardOnPort_FailsAfterThreeTries()
        {
            var firmwarePath = Path.Combine(_dir, "firmware.bin");
            File.WriteAllBytes(firmwarePath, new byte[16]);

            // The port is the path of a file named COM9 that is never created, so it cannot be
            // opened. Three log lines starting with 开始烧录 show three attempts before the final
            // Error.
            Assert.False(await Executor(Path.Combine(_dir, "COM9")).FlashFirmwareAsync(firmwarePath, 0x1000));

            Assert.Equal(3, _logs.Count(l => l.Message.StartsWith("开始烧录")));
            Assert.Contains(_logs, l => l.Level == LogLevel.Warning && l.Message.Contains("Could not open"));
            Assert.Equal(LogLevel.Error, _logs.Last().Level);
        }

        [Fact]
        public async Task FlashFirmware_CancelledWhileFlashing_StopsWithoutRetrying()
        {
            // The token cancels after 500 ms, well before the script's 30-second sleep ends.
            using var cancellation = new CancellationTokenSource(500);

            // exec makes sleep replace the shell, so the started process is the one that sleeps. A
            // single 开始烧录 line shows that the cancelled flash was not retried.
            Assert.False(await Executor(_flash, Script("exec sleep 30")).FlashFirmwareAsync(_flash, 0x1000, cancellation.Token));

            Assert.Single(_logs, l => l.Message.StartsWith("开始烧录"));
            Assert.Equal("烧录已取消", _logs.Last().Message);
        }

        [Fact]
        public async Task EraseFlash_SetsEveryByteToFF()
        {
            // The image starts as zeros, so a working erase shows as every byte turning to 0xFF.
            File.WriteAllBytes(_flash, Filled(FlashSize, 0x00));

            Assert.True(await Executor(_flash).EraseFlashAsync());

            Assert.Equal(Filled(FlashSize, 0xFF), File.ReadAllBytes(_flash));
        }

        [Fact]
        public async Task EraseRegion_ErasesOnlyThatRegion_AndRefusesUnalignedAddress()
        {
            File.WriteAllBytes(_flash, Filled(FlashSize, 0x00));
            var executor = Executor(_flash);

            // Only bytes 0x2000 to 0x2FFF should become 0xFF; the rest of the image stays 0x00.
            Assert.True(await executor.EraseRegionAsync(0x2000, 0x1000));
            var expected = Filled(FlashSize, 0x00);
            Array.Fill(expected, (byte)0xFF, 0x2000, 0x1000);
            Assert.Equal(expected, File.ReadAllBytes(_flash));

            // 0x4001 is odd, so it is unaligned at any boundary above one byte. The call must
            // fail, leave the image unchanged and log an Error last.
            Assert.False(await executor.EraseRegionAsync(0x4001, 0x1000));
            Assert.Equal(expected, File.ReadAllBytes(_flash));
            Assert.Equal(LogLevel.Error, _logs.Last().Level);
        }

        [Fact]
        public async Task Progress_ReadsParenthesisAndPercentForms()
        {
            // The script prints one parenthesised number and one percentage. 12.5% is expected to
            // be reported as 12.
            var script = Script("echo 'Compressed 100 bytes to 50... (42)'\necho 'Erasing 12.5%'");
            Assert.True(await Executor(_flash, script).EraseFlashAsync());

            Assert.Equal(new[] { 42, 12 }, _progress);
        }

        private EspToolExecutor Executor(string port, string? esptool = null)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output folder until it finds a directory holding
            // stubs/esptool.py, whatever build folder the tests run from.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "esptool.py")))
            {
                dir = dir.Parent!;
            }
            var executor = new EspToolExecutor(esptool ?? Path.Combine(dir.FullName, "stubs", "esptool.py"));
            executor.SetPort(port);
            executor.SetBaudrate(921600);
            // The handlers lock their lists, which keeps each list whole if events are raised on
            // other threads.
            executor.LogMessage += (_, e) => { lock (_logs) _logs.Add(e); };
            executor.DataTransferProgress += (_, e) => { lock (_progress) _progress.Add(e.ProgressPercentage); };
            return executor;
        }

        private string Script(string body)
        {
            var script = Path.Combine(_dir, "esptool.sh");
            File.WriteAllText(script, $"#!/bin/sh\n{body}\n");
            // SetUnixFileMode is not supported on Windows, so tests that call Script run only on
            // Unix-like systems.
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return script;
        }

        private static byte[] Filled(int size, byte value)
        {
            var bytes = new byte[size];
            Array.Fill(bytes, value);
            return bytes;
        }
    }
}
