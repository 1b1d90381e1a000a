using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Torrimex.Cip;
using Xunit;

namespace Torrimex.USBRestart.Tests
{
    /// <summary>
    /// Runs USBRestartController on the CipController and devcon stand-ins, and reads the trace
    /// lines that they write. The settings in App.config wait 500 ms between checks and keep the
    /// ports off for "1,000" ms.
    /// </summary>
    public class USBRestartControllerTests : IDisposable
    {
        /// <summary>
        /// Expected texts for one step that sets both ports, in the order the tests require.
        /// </summary>
        private static readonly string[] PortsOn = { "USB port 0 power on", "USB port 1 power on" };
        private static readonly string[] PortsOff = { "USB port 0 power off", "USB port 1 power off" };

        private readonly LineListener _Listener = new LineListener();
        private readonly string _UsbStorageDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public USBRestartControllerTests()
        {
            Directory.CreateDirectory(_UsbStorageDirectory);
            // A devcon started from this process inherits the variable and lists this folder
            // instead of the driver folder.
            Environment.SetEnvironmentVariable("DEVCON_USBSTOR_DIR", _UsbStorageDirectory);
            Trace.Listeners.Add(_Listener);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(_Listener);
            Environment.SetEnvironmentVariable("DEVCON_USBSTOR_DIR", null);
            Directory.Delete(_UsbStorageDirectory, true);
        }

        [Fact]
        public void WithoutDrivePowerCyclesBothPortsAtConfiguredTimings()
        {
            using (USBRestartController controller = new USBRestartController(new CipController()))
            {
                controller.Start();
                Assert.True(controller.IsRunning);
                _Listener.WaitFor(seen => PortLines(seen).Count >= 6);
            }

            // Read after Dispose, so lines from stopping are present too, but only the first six
            // port lines are compared.
            List<Line> lines = _Listener.Lines();
            Assert.Contains("Starting USBRestartController.", lines.Select(line => line.Text));
            List<Line> ports = PortLines(lines);
            Assert.Equal(PortsOn.Concat(PortsOff).Concat(PortsOn), ports.Take(6).Select(line => line.Text));
            // ports[1] is the last on line and ports[2] the first off line, so this gap is the
            // wait before the first check, with 10 ms of slack below the 500 ms setting.
            Assert.True(ports[2].Time - ports[1].Time >= TimeSpan.FromMilliseconds(490));
            // ports[3] is the last off line and ports[4] the first on line, so this gap is the off
            // time, with the same slack.
            Assert.True(ports[4].Time - ports[3].Time >= TimeSpan.FromMilliseconds(990));
        }

        [Fact]
        public void WithDriveLeavesPortsOnAcrossChecks()
        {
            // One entry makes devcon list one USBSTOR device, which the test expects to count as a
            // drive.
            File.WriteAllText(Path.Combine(_UsbStorageDirectory, "Disk&Ven_Test"), "");
            using (USBRestartController controller = new USBRestartController(new CipController()))
            {
                controller.Start();
                // 1600 ms spans up to three checks 500 ms apart, yet only the first power-on may
                // appear.
                Thread.Sleep(1600);
                Assert.Equal(PortsOn, PortLines(_Listener.Lines()).Select(line => line.Text));
            }
        }

        [Fact]
        public void StopPowersPortsOnOnceAndStartAfterStopRunsAgain()
        {
            USBRestartController controller = new USBRestartController(new CipController());
            controller.Start();
            // If this second Start launched another run, its power-on lines would break the
            // Skip(2) comparison below.
            controller.Start();
            _Listener.WaitFor(seen => PortLines(seen).Count >= 4);

            // Stop lands during the off time, so it must add exactly one on pair after the off
            // pair, six lines in all.
            controller.Stop();
            Assert.False(controller.IsRunning);
            Assert.Equal(PortsOff.Concat(PortsOn), PortLines(_Listener.Lines()).Skip(2).Select(line => line.Text));

            // A second Stop and a Dispose after Stop must add no port lines.
            controller.Stop();
            controller.Dispose();
            Assert.Equal(6, PortLines(_Listener.Lines()).Count);

            // Start after Dispose must run again; its power-on makes eight lines.
            controller.Start();
            Assert.True(controller.IsRunning);
            _Listener.WaitFor(seen => PortLines(seen).Count >= 8);
            controller.Dispose();
            Assert.False(controller.IsRunning);
        }

        [Fact]
        public void MissingDevconTracesErrorAndPowersPortsOn()
        {
            string devcon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devcon.exe");
            File.Move(devcon, devcon + ".hidden");
            try
            {
                using (USBRestartController controller = new USBRestartController(new CipController()))
                {
                    controller.Start();
                    _Listener.WaitFor(seen => PortLines(seen).Count >= 4);
                    Assert.True(controller.IsRunning);
                }
            }
            finally
            {
                // Restores devcon even when an assertion fails, so later tests still find it.
                File.Move(devcon + ".hidden", devcon);
            }

            List<Line> lines = _Listener.Lines();
            // The wait saw four lines before Dispose, so the second on pair follows the failed
            // check, and no off line may appear.
            Assert.Equal(PortsOn.Concat(PortsOn), PortLines(lines).Select(line => line.Text));
            Assert.Single(lines, line => line.Text.StartsWith("Win32Exception: "));
        }

        private static List<Line> PortLines(IEnumerable<Line> lines)
        {
            return lines.Where(line => line.Text.StartsWith("USB port ")).ToList();
        }

        private class Line
        {
            public string Text;
            public DateTime Time;
        }

        private class LineListener : TraceListener
        {
            private readonly List<Line> _Lines = new List<Line>();

            /// <summary>
            /// Partial writes become lines of their own, each with its own time.
            /// </summary>
            public override void Write(string message)
            {
                WriteLine(message);
            }

            public override void WriteLine(string message)
            {
                // Lines arrive from other threads while the test polls, so both sides lock the
                // list.
                lock (_Lines)
                {
                    _Lines.Add(new Line { Text = message, Time = DateTime.UtcNow });
                }
            }

            public List<Line> Lines()
            {
                lock (_Lines)
                {
                    // A copy lets callers enumerate while new lines keep arriving.
                    return _Lines.ToList();
                }
            }

            /// <summary>
            /// Polls a fresh copy every 20 ms until the condition holds, failing the test after 10
            /// seconds.
            /// </summary>
            public void WaitFor(Func<List<Line>, bool> condition)
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                while (!condition(Lines()))
                {
                    Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(10), "Timed out waiting for trace lines.");
                    Thread.Sleep(20);
                }
            }
        }
    }
}
