// Example: downloads the iPhone driver package and, when the user answers yes, installs it.
// Usage: mono Example.exe yes|no [/passive]
using System;
using System.Linq;
using System.Threading;
using IphoneComponent;

class Program
{
    static void Main(string[] args)
    {
        // The download runs on another thread and reports through these events, so every handler
        // is attached before Start, and the main thread blocks on finished until the Finished
        // handler or Ctrl+C sets it.
        IphoneDriverManager manager = IphoneDriverManager.GetInstance();
        ManualResetEvent finished = new ManualResetEvent(false);
        bool downloaded = false;
        manager.DownloadIphoneComponentStart += (s, e) => Console.WriteLine("Start: " + e.Message);
        manager.DownloadIphoneComponentProgress += (s, e) => Console.WriteLine("Progress: " + e.Progress + "% " + e.Message);
        manager.DownloadIphoneComponentFinished += (s, e) =>
        {
            Console.WriteLine("Finished: " + e.DownloadIphoneDriverResult + " " + e.Message);
            // Only a SUCCESSFUL result lets Main go on to install; the flag is written before Set,
            // so the main thread sees it once WaitOne returns.
            downloaded = e.DownloadIphoneDriverResult == DownloadIphoneDriverResult.SUCCESSFUL;
            finished.Set();
        };
        manager.UserConfirmInstallIphoneDriver += (s, e) => Console.WriteLine("User: " + e.UserConfirmInstallIphoneDriverResult + " " + e.Message);
        manager.BeginInstallingIphoneDriver += (s, e) => Console.WriteLine("Begin: " + e.Message);
        manager.EndInstallingIphoneDriver += (s, e) => Console.WriteLine("End: " + e.InstallingPhoneDriverResult + " " + e.Message);
        Console.CancelKeyPress += (s, e) =>
        {
            // Cancel = true keeps the process from ending at Ctrl+C, so Main can stop the download
            // and return by its own path.
            e.Cancel = true;
            manager.Stop();
            finished.Set();
        };

        manager.IsSilentInstallDriver = args.Contains("/passive");
        manager.Start();
        finished.WaitOne();
        if (downloaded)
        {
            // A first argument of "yes" answers the install question yes; any other first
            // argument, or none, answers no.
            manager.InstallPlatform(args.FirstOrDefault() == "yes");
        }
    }
}
