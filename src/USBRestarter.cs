/*
 * Runs a background thread that waits a configured time and then runs devcon.exe from this
 * assembly's folder to look for USB storage devices. When none are listed, the thread cuts power
 * on both CipController USB ports for a configured period and then restores it. Start and Stop
 * toggle a running flag that the loop reads between cycles. Stop also aborts the thread. The
 * thread powers the ports on when it begins and again on its way out.
 */
using System;
using System.Configuration;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Torrimex.Cip;
using Torrimex.LoggingUtils;
using TraceFilter = Torrimex.LoggingUtils.TraceFilter;

namespace Torrimex.USBRestart
{
    /// <summary>
    /// Checks for an attached USB storage drive at a fixed interval and power-cycles both USB ports
    /// when none is found. A thread object can be started only once, so Stop makes a new one for
    /// a further Start.
    /// </summary>
    internal class USBRestarter
    {
        internal static TraceFilter TraceFilter = new TraceFilter("USBRestarter", "");

        private Thread _RestarterThread;
        private CipController _CipController;
        /// <summary>
        /// Milliseconds to sleep before each device check. Commas are stripped before parsing, so a
        /// setting of 30,000 reads as 30000.
        /// </summary>
        private int _WaitBeforeCheckingForUSBDevice;
        /// <summary>
        /// Milliseconds the ports stay unpowered once no drive is found, parsed the same
        /// comma-tolerant way.
        /// </summary>
        private int _PeriodToDisableUSBPorts;
        /// <summary>
        /// Set by Start and Stop and polled by the loop; clearing it alone would end the loop only
        /// after its current sleep.
        /// </summary>
        private Boolean _Running;

        internal USBRestarter(CipController cipController)
        {
            _CipController = cipController;
            _WaitBeforeCheckingForUSBDevice = int.Parse(ConfigurationManager.AppSettings["USBRestarter.WaitBeforeCheckingForUSBDevice"].Replace(",", ""));
            _PeriodToDisableUSBPorts = int.Parse(ConfigurationManager.AppSettings["USBRestarter.PeriodToDisableUSBPorts"].Replace(",", ""));
            // The thread is created but not started here; Start launches it.
            _RestarterThread = new Thread(new ThreadStart(USBRestarterThread));
            _RestarterThread.Name = "USBRestarterThread";
            _RestarterThread.IsBackground = true;
        }

        public void Start()
        {
            // Keeps the same Thread object from being started twice, which would throw.
            if (!_Running)
            {
                _Running = true;
                _RestarterThread.Start();
            }
        }

        public void Stop()
        {
            if (_Running)
            {
                _Running = false;
                // Abort wakes the thread if it is blocked in Thread.Sleep and also covers the case
                // where it is running devcon or a port call. An Interrupt before it could land the
                // abort inside the interrupt handler, before the ports are powered on again. Join
                // waits until the thread has restored power.
                _RestarterThread.Abort();
                _RestarterThread.Join();
                _RestarterThread = new Thread(new ThreadStart(USBRestarterThread));
                _RestarterThread.Name = "USBRestarterThread";
                _RestarterThread.IsBackground = true;
            }
        }

        public Boolean Running
        {
            get { return _Running; }
        }

        private void USBRestarterThread()
        {
            try
            {
                // Ports are powered on first, so each run begins with both ports on regardless of
                // how they were left.
                EnableUSBPorts();
                
                while (_Running)
                {
                    // The wait comes before the first check, so with a 30000 ms setting the first
                    // devcon run happens about 30 seconds after Start.
                    Thread.Sleep(_WaitBeforeCheckingForUSBDevice);
                    
                    Boolean found = UsbDriveFound();
                    if (!found)
                    {
                        // No drive listed: both ports go off, stay off for the configured period,
                        // come back on, and the loop then waits again before the next check.
                        DisableUSBPorts();
                        Thread.Sleep(_PeriodToDisableUSBPorts);
                        EnableUSBPorts();
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Reached when Stop aborts the thread. The runtime re-raises the abort when this
                // handler ends, so restoring power here is what counts.
                EnableUSBPorts();
                return;
            }
            catch (ThreadInterruptedException)
            {
                EnableUSBPorts();
                return;
            }
            catch (Exception exception)
            {
                // Any other failure, such as devcon.exe failing to start, is logged with its type,
                // message and stack trace and ends the loop; the ports are then powered on below.
                string message = String.Format("{0}: {1}\r\n{2}", exception.GetType().Name, exception.Message, exception.StackTrace);
                TraceFilter.WriteLine(TraceLevel.Error, message);
            }
            // Reached after a normal loop exit or a logged failure.
            EnableUSBPorts();
        }

        private void EnableUSBPorts()
        {
            try
            {
                // If port 0 throws, port 1 is not attempted; the error is only logged and the
                // caller carries on.
                _CipController.SetUSBPort0Power(true);
                _CipController.SetUSBPort1Power(true);
            }
            catch (ThreadAbortException)
            {
                // Abort and interrupt are rethrown rather than logged, so the thread method's own
                // handlers still see them and the thread ends.
                throw;
            }
            catch (ThreadInterruptedException)
            {
                throw;
            }
            catch (Exception exception)
            {
                string message = String.Format("{0}: {1}\r\n{2}", exception.GetType().Name, exception.Message, exception.StackTrace);
                TraceFilter.WriteLine(TraceLevel.Error, message);
            }
        }

        private void DisableUSBPorts()
        {
            try
            {
                // A failure on port 0 leaves port 1 powered and is only logged, so the loop still
                // sleeps and then powers both ports on.
                _CipController.SetUSBPort0Power(false);
                _CipController.SetUSBPort1Power(false);
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (ThreadInterruptedException)
            {
                throw;
            }
            catch (Exception exception)
            {
                string message = String.Format("{0}: {1}\r\n{2}", exception.GetType().Name, exception.Message, exception.StackTrace);
                TraceFilter.WriteLine(TraceLevel.Error, message);
            }
        }

        private bool UsbDriveFound()
        {
            String directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // devcon.exe is looked for beside this assembly, not on the PATH.
            String path = Path.Combine(directory, "devcon.exe");
            
            ProcessStartInfo procStartInfo = new ProcessStartInfo();
            procStartInfo.FileName = path;
            // devcon prints the matching devices, or a no-match message when there are none.
            procStartInfo.Arguments = "find usbstor*";
            procStartInfo.CreateNoWindow = true;
            procStartInfo.UseShellExecute = false;
            procStartInfo.RedirectStandardOutput = true;
            procStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            Process proc = new System.Diagnostics.Process();
            proc.StartInfo = procStartInfo;
            proc.Start();

            // Output is read to the end before WaitForExit so that a full redirected pipe cannot
            // leave the child blocked while this thread waits.
            string result = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            proc.Dispose();
            // Empty output or devcon's no-match text means no drive. Any other output counts as
            // found, including an error message.
            if (String.IsNullOrEmpty(result))
                return false;
            if (result.Contains("No matching devices found."))
                return false;
            return true;
        }
    }
}
