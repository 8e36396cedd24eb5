// Stand-in for Apple's "Apple Mobile Device Support" installer, which can't be had here: it writes an empty
// iTunesMobileDevice.dll and the registry values that DetectIphoneComponent reads; it accepts /passive.
using System;
using System.IO;
using Microsoft.Win32;

class Program
{
    static void Main(string[] args)
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Apple", "Mobile Device Support");
        string dll = Path.Combine(Directory.CreateDirectory(dir).FullName, "iTunesMobileDevice.dll");
        File.WriteAllBytes(dll, new byte[0]);
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Apple Inc.\Apple Mobile Device Support"))
        {
            key.SetValue("iTunesMobileDeviceDLL", dll);
            key.SetValue("Version", "10.0.0.0");
        }
        Console.WriteLine("Apple Mobile Device Support stand-in installed " + dll + " " + string.Join(" ", args));
    }
}
