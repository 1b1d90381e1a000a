/*
 * Runs a USBRestartController over a CipController until a line is read from standard input, then
 * disposes it.
 */
using System;
using Torrimex.Cip;

namespace Torrimex.USBRestart
{
    internal static class Program
    {
        private static void Main()
        {
            using (USBRestartController controller = new USBRestartController(new CipController()))
            {
                controller.Start();
                Console.ReadLine();
            }
        }
    }
}
