/*
 * Console entry point that copies the target device's processing-object registrations from HKLM
 * into HKEY_CLASSES_ROOT: on Windows 11 or later it first asks for confirmation, then reads the
 * device ID from an ini file, has RegistryHelper collect the registrations and writes them back
 * under the classes root.
 */
using AutoRegistryUpdate;
using System;
using Helper;
using Microsoft.Win32;

namespace CmAutoRegistryUpdate
{
    class Program
    {
        static void Main(string[] args)
        {
            if (Tools.IsWin11OrAbove())
            {
                Console.WriteLine("Auto Registry Update (HKCR APO Registration) is only required for Win10.");
                Console.WriteLine("Current Windows version is W11. Don't need to run Auto Registry Update!");
                Console.WriteLine("Click 'Y' to continue Registry Update (HKCR APO Registration). Other keys to exit program.");
                // Any key other than Y, upper or lower case, ends the program before anything is
                // read or written.
                if (Console.ReadKey().Key != ConsoleKey.Y)
                {
                    return;
                }
            }

            // iniHelper to read "CmAutoRegistryUpdate.ini"
            IniFile ini = new IniFile("CmAutoRegistryUpdate.ini");

            // Read target device ID.
            var targetDeviceID = ini.Read("TargetDeviceID", "Settings");
            var autoRegistry = new RegistryHelper("CmAutoRegistryUpdate.log", targetDeviceID);
            var systemRegistryItems = autoRegistry.ReadRegistryHKR(targetDeviceID);
            if (autoRegistry.WriteRegistry(Microsoft.Win32.RegistryHive.ClassesRoot, systemRegistryItems))
                Console.WriteLine("Write registries done!");
            else
                Console.WriteLine("Error: Write registries.");
        }
    }
}
