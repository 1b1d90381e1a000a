// Stand-in for Windows' device console devcon.exe: only "find PATTERN", over USB storage devices.
// The devices are the entries of the folder named by DEVCON_USBSTOR_DIR or, when that is unset,
// the interfaces bound to Linux's usb-storage driver.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Devcon
{
    internal static class Program
    {
        private const string UsbStorageDriverDirectory = "/sys/bus/usb/drivers/usb-storage";

        private static int Main(string[] args)
        {
            if (args.Length != 2 || args[0] != "find")
            {
                Console.Error.WriteLine("usage: devcon find PATTERN");
                return 1;
            }

            string directory = Environment.GetEnvironmentVariable("DEVCON_USBSTOR_DIR");
            string[] entries;
            if (directory != null)
                entries = Directory.GetFileSystemEntries(directory);
            else if (Directory.Exists(UsbStorageDriverDirectory))
                entries = Directory.GetFileSystemEntries(UsbStorageDriverDirectory, "*:*");
            else
                entries = new string[0];

            Regex pattern = new Regex("^" + Regex.Escape(args[1]).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase);
            string[] devices = entries.Select(entry => @"USBSTOR\" + Path.GetFileName(entry)).Where(device => pattern.IsMatch(device)).ToArray();
            if (devices.Length == 0)
            {
                Console.WriteLine("No matching devices found.");
                return 0;
            }
            foreach (string device in devices)
                Console.WriteLine(device);
            Console.WriteLine("{0} matching device(s) found.", devices.Length);
            return 0;
        }
    }
}
