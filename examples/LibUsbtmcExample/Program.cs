/*
 * Checks that the native library can be loaded and prints its status and version, stopping if it
 * is absent. It then sends one command to every instrument that FindDevices lists and prints each
 * trimmed field of the reply. The command is the first argument, or "*IDN?" when none is given.
 */
using System;

namespace Calrerel.LibUSBTMC
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var dll = LibUsbtmc.CheckDll();
            Console.WriteLine("CheckDll: " + dll);
            Console.WriteLine("Version: " + LibUsbtmc.Version());
            if (dll == LibUsbtmc.ErrorCode.NO_DLL_FOUND)
            {
                Console.WriteLine("libusbtmc_x64.dll was not found.");
                return;
            }

            var command = args.Length > 0 ? args[0] : "*IDN?";
            var devices = LibUsbtmc.FindDevices();
            // An empty list only prints a note, and the loop below then does nothing.
            if (devices.Length == 0)
            {
                Console.WriteLine("No instrument was found.");
            }
            foreach (var descriptor in devices)
            {
                // The using block disposes each instrument before the next one is opened.
                using (var instrument = new LibUsbtmc(descriptor))
                {
                    Console.WriteLine(descriptor + ":");
                    foreach (var field in instrument.Query(command))
                    {
                        Console.WriteLine("  " + field.Trim());
                    }
                }
            }
        }
    }
}
