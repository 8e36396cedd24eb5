/*
 * Test fixtures for the iPhone component. Service empties a temp folder and makes it the current
 * directory, starts PhoneInfoService.exe on the port of the WebServiceUrl setting, and polls until
 * WebDataProvider stops returning EXCEPTION_PHONEINFO; xUnit shares one Service per "service"
 * collection and kills the process on disposal. Events records each of six IphoneDriverManager
 * events as a string under a lock, and WaitFor blocks until a matching record arrives.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AssistantDataProvider;
using IphoneComponent;
using Xunit;

/// <summary>
/// Starts the stand-in web service on the port of App.config and works in a fresh folder.
/// </summary>
public class Service : IDisposable
{
    private Process mProcess;

    public Service()
    {
        string folder = Path.Combine(Path.GetTempPath(), "IphoneComponent.Tests");
        Tools.CommonHelper.DeleteWhaterverOnExist(folder);
        // Relative paths used later in a run resolve into this emptied folder, so earlier runs
        // leave nothing behind in it.
        Directory.SetCurrentDirectory(Directory.CreateDirectory(folder).FullName);
        Start();
    }

    /// <summary>
    /// Starts the stand-in and waits until it answers.
    /// </summary>
    public void Start()
    {
        // Only the port of the configured URL is passed as the process argument; a URL ending in
        // :8080 passes "8080".
        string port = new Uri(ConfigurationManager.AppSettings["WebServiceUrl"]).Port.ToString();
        mProcess = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PhoneInfoService.exe"), port) { UseShellExecute = false });
        // Polls at most 100 times with 100 ms sleeps, about 10 seconds; if the service never
        // answers, the loop just ends and Start returns anyway.
        for (int i = 0; i < 100 && WebDataProvider.GetInstance().getPhoneInfo("", "iPhone") == PhoneInfo.EXCEPTION_PHONEINFO; i++)
        {
            Thread.Sleep(100);
        }
    }

    public void Stop()
    {
        mProcess.Kill();
        // Waiting for exit means the process has ended by the time Stop returns.
        mProcess.WaitForExit();
    }

    public void Dispose()
    {
        Stop();
    }
}

/// <summary>
/// Test classes marked Collection("service") share the single Service instance created for this
/// collection.
/// </summary>
[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<Service>
{
}

/// <summary>
/// Records the events of IphoneDriverManager as "Start", "Progress N", "Finished R", "User R", "Begin", "End R".
/// </summary>
public class Events : IDisposable
{
    public readonly List<string> Seen = new List<string>();
    private readonly IphoneDriverManager mManager = IphoneDriverManager.GetInstance();

    public Events()
    {
        mManager.DownloadIphoneComponentStart += start;
        mManager.DownloadIphoneComponentProgress += progress;
        mManager.DownloadIphoneComponentFinished += finished;
        mManager.UserConfirmInstallIphoneDriver += user;
        mManager.BeginInstallingIphoneDriver += begin;
        mManager.EndInstallingIphoneDriver += end;
    }

    void start(object s, DownloadIphoneComponentArgs e) { add("Start"); }
    void progress(object s, DownloadIphoneComponentArgs e) { add("Progress " + e.Progress); }
    void finished(object s, DownloadIphoneComponentArgs e) { add("Finished " + e.DownloadIphoneDriverResult); }
    void user(object s, UserConfirmInstallIphoneDriverArgs e) { add("User " + e.UserConfirmInstallIphoneDriverResult); }
    void begin(object s, InstallingIphoneDriverArgs e) { add("Begin"); }
    void end(object s, InstallingIphoneDriverArgs e) { add("End " + e.InstallingPhoneDriverResult); }

    private void add(string name)
    {
        // Handlers may run on other threads; the lock guards the list, and PulseAll wakes any
        // thread blocked in WaitFor so it rechecks.
        lock (Seen)
        {
            Seen.Add(name);
            Monitor.PulseAll(Seen);
        }
    }

    /// <summary>
    /// Waits up to 30 seconds for an event whose record starts with prefix.
    /// </summary>
    public bool WaitFor(string prefix)
    {
        DateTime until = DateTime.Now.AddSeconds(30);
        lock (Seen)
        {
            while (!Seen.Exists(x => x.StartsWith(prefix)) && DateTime.Now < until)
            {
                // Monitor.Wait releases the lock while waiting; the 500 ms timeout makes the loop
                // recheck the deadline even when no event arrives.
                Monitor.Wait(Seen, 500);
            }
            // Checked again so a match that arrives right at the deadline still counts; false
            // means 30 seconds passed with no match.
            return Seen.Exists(x => x.StartsWith(prefix));
        }
    }

    public void Dispose()
    {
        mManager.DownloadIphoneComponentStart -= start;
        mManager.DownloadIphoneComponentProgress -= progress;
        mManager.DownloadIphoneComponentFinished -= finished;
        mManager.UserConfirmInstallIphoneDriver -= user;
        mManager.BeginInstallingIphoneDriver -= begin;
        mManager.EndInstallingIphoneDriver -= end;
        // Stop runs after the handlers are removed, so events raised while stopping are not
        // recorded.
        mManager.Stop();
    }
}
