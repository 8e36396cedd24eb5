/*
 * Tests the package download end to end against the phone-info service shared by the "service"
 * collection. The tests drive the manager's Start and Stop and check the event entries recorded in
 * events.Seen, such as "Progress 100" or "Finished SUCCESSFUL". One test drives
 * DownloadFilesManager directly with a wrong MD5 or a bad URL. Deleting the "Resource" folder
 * first forces a fresh download.
 */
using System.IO;
using System.Threading;
using AssistantDataProvider;
using IphoneComponent;
using TaskManagerUtils;
using Tools;
using Xunit;

/// <summary>
/// Tests in the same xUnit collection do not run in parallel, which matters because they share the
/// manager singleton and the working folder.
/// </summary>
[Collection("service")]
public class DownloadTests
{
    private readonly IphoneDriverManager mManager = IphoneDriverManager.GetInstance();
    private readonly Service mService;

    public DownloadTests(Service service)
    {
        mService = service;
    }

    [Fact]
    public void StartDownloadsThePackageOnceWithProgress()
    {
        CommonHelper.DeleteWhaterverOnExist("Resource");
        Assert.False(mManager.CheckIphoneDriverFilesIsExists());
        using (Events events = new Events())
        {
            mManager.Start();
            Assert.True(events.WaitFor("Finished"));
            Assert.Equal("Start", events.Seen[0]);
            Assert.Contains("Progress 100", events.Seen);
            Assert.Equal("Finished SUCCESSFUL", events.Seen[events.Seen.Count - 1]);
        }
        Assert.True(mManager.CheckIphoneDriverFilesIsExists());
        using (Events events = new Events())
        {
            // Once the package is on disk, a second Start reports only "Finished SUCCESSFUL", with
            // no Start or Progress entries, and the reply is already recorded when Start returns.
            mManager.Start();
            Assert.Equal(new[] { "Finished SUCCESSFUL" }, events.Seen);
        }
    }

    [Theory]
    [InlineData("00000000000000000000000000000000", null)]
    [InlineData(null, "http://127.0.0.1:1/Resource/iPhoneDriver.zip")]
    public void DownloadFailsOnMd5MismatchOrUnreachableServer(string md5, string url)
    {
        DriverInfo driver = WebDataProvider.GetInstance().getPhoneInfo("", "iPhone").driverInfo;
        string path = Path.GetFullPath("failed/iPhoneDriver.zip");
        DownloadFilesManager downloader = new DownloadFilesManager();
        string result = null;
        ManualResetEvent done = new ManualResetEvent(false);
        downloader.DownloadSucceeded += (s, e) => { result = "succeeded"; done.Set(); };
        downloader.DownloadFailed += (s, e) => { result = "failed"; done.Set(); };
        downloader.Start();
        downloader.AddTask(new NewTask("t", md5 ?? driver.DRIVER_MD5_VALUE, url ?? driver.DRIVER_DL_ADDR, path, false,
                                       NewTask.DownloadTaskType.DOWNLOAD_IPHONE_COM), true);
        // Waits up to 30 seconds for either event; afterwards the target must not exist, because a
        // failed download never moves its temp file into place.
        Assert.True(done.WaitOne(30000));
        downloader.Stop();
        Assert.Equal("failed", result);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void StartReportsFailedWhenTheServiceIsDown()
    {
        // With the service down, Start must end in "Finished FAILED" with no progress, and a
        // second Start repeats the attempt; finally restarts the service for the other tests.
        mService.Stop();
        try
        {
            using (Events events = new Events())
            {
                mManager.Start();
                Assert.True(events.WaitFor("Finished"));
                Assert.Equal(new[] { "Start", "Finished FAILED" }, events.Seen);
                // a failed start may be tried again
                mManager.Start();
                Assert.Equal(new[] { "Start", "Finished FAILED", "Start", "Finished FAILED" }, events.Seen);
            }
        }
        finally
        {
            mService.Start();
        }
    }

    [Fact]
    public void StopDuringDownloadEndsItWithoutSuccess()
    {
        CommonHelper.DeleteWhaterverOnExist("Resource");
        using (Events events = new Events())
        {
            mManager.Start();
            // Stops after the first progress event; the pause gives the worker time to see the
            // stop, after which no success may be reported and no package may remain.
            Assert.True(events.WaitFor("Progress"));
            mManager.Stop();
            Thread.Sleep(1500);
            Assert.DoesNotContain("Finished SUCCESSFUL", events.Seen);
        }
        Assert.False(mManager.CheckIphoneDriverFilesIsExists());
    }

    [Fact]
    public void UnknownModelIsNotSupported()
    {
        // Assert.Same checks identity with the sentinel, not just a null driverInfo.
        Assert.Same(PhoneInfo.NOT_SUPPORTED_PHONEINFO, WebDataProvider.GetInstance().getPhoneInfo("", "Nokia"));
    }
}
