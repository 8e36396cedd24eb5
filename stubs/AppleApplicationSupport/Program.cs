// Stand-in for Apple's "Apple Application Support" installer, which can't be had here: it makes the
// install folder and writes the registry values that DetectIphoneComponent reads; it accepts /passive.
using System;
using System.IO;
using Microsoft.Win32;

class Program
{
    static void Main(string[] args)
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Apple", "Apple Application Support");
        Directory.CreateDirectory(dir);
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Apple Inc.\Apple Application Support"))
        {
            key.SetValue("InstallDir", dir);
            key.SetValue("Version", "5.0.0.0");
        }
        Console.WriteLine("Apple Application Support stand-in installed in " + dir + " " + string.Join(" ", args));
    }
}
