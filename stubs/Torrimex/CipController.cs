// Stand-in for CipController from the maker's Torrimex.Cip library, which drives the controller
// board. There is no board here: each call only traces the port's new power state.
using System;
using System.Diagnostics;

namespace Torrimex.Cip
{
    public class CipController
    {
        public void SetUSBPort0Power(bool on)
        {
            TracePortPower(0, on);
        }

        public void SetUSBPort1Power(bool on)
        {
            TracePortPower(1, on);
        }

        private static void TracePortPower(int port, bool on)
        {
            Trace.WriteLine(String.Format("USB port {0} power {1}", port, on ? "on" : "off"));
        }
    }
}
