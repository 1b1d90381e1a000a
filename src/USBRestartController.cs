/*
 * Wraps a USBRestarter in a remotable controller that other code can start and stop. One lock
 * serializes Start, Stop and reads of the running flag. Repeated Start or Stop calls return
 * without touching the restarter. Exceptions from the restarter leave only after passing through
 * SerializableException.ConvertException. Dispose just stops the controller.
 */
using System;
using System.Diagnostics;
using Torrimex.RemotingCommon;
using Torrimex.Cip;
using Torrimex.LoggingUtils;
using TraceFilter = Torrimex.LoggingUtils.TraceFilter;
using Torrimex.Cip.RemotingInterfaces;

namespace Torrimex.USBRestart
{
    public class USBRestartController : LiveForeverMarshalByRefObject, IController, IDisposable
    {
        internal static TraceFilter TraceFilter = new TraceFilter("USBRestartController", "");

        /// <summary>
        /// Guards _IsRunning and the calls into the restarter, so a Start and a Stop that race from
        /// different callers run one after the other.
        /// </summary>
        private object _StartupLock = new object();

        private USBRestarter _USBRestarter;
        private bool _IsRunning;

        public USBRestartController(CipController cipController)
        {
            // The restarter reads and parses its settings in its own constructor, so a missing or
            // non-numeric setting makes this constructor throw rather than Start.
            _USBRestarter = new USBRestarter(cipController);
        }

        #region IController Members

        public bool IsRunning
        {
            get
            {
                lock (_StartupLock)
                {
                    return _IsRunning;
                }
            }
        }

        public void Start()
        {
            try
            {
                lock (_StartupLock)
                {
                    if (_IsRunning)
                    {
                        /* Controller already started. */
                        return;
                    }

                    /* Start the controller. */
                    TraceFilter.WriteLine(TraceLevel.Info, "Starting USBRestartController.");
                    _USBRestarter.Start();
                    TraceFilter.WriteLine(TraceLevel.Info, "Started USBRestartController.");
                    // The flag is set only after the restarter has started, so if Start throws,
                    // the controller stays stopped and a later Start tries again.
                    _IsRunning = true;
                }
            }
            catch (Exception ex)
            {
                // Every failure is rethrown as whatever ConvertException returns, never as the
                // original exception.
                throw SerializableException.ConvertException(ex);
            }
        }

        public void Stop()
        {
            try
            {
                lock (_StartupLock)
                {
                    if (!_IsRunning)
                    {
                        /* Controller already stopped. */
                        return;
                    }

                    /* Stop the controller. */
                    TraceFilter.WriteLine(TraceLevel.Info, "Stopping USBRestartController.");
                    _USBRestarter.Stop();
                    TraceFilter.WriteLine(TraceLevel.Info, "Stopped USBRestartController.");
                    // If the restarter's Stop throws, the flag stays true and a later Stop tries
                    // again.
                    _IsRunning = false;
                }
            }
            catch (Exception ex)
            {
                throw SerializableException.ConvertException(ex);
            }
        }

        #endregion
        #region IDisposable Members

        public void Dispose()
        {
            Stop();
        }

        #endregion
    }
}
