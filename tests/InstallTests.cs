/*
 * Tests installing the two components and detecting them through the registry. unregister and
 * register write or remove the keys that DetectIphoneComponent reads. downloadAndInstall fetches
 * the package through the manager when needed, answers the install question, and returns the
 * events from the "User" entry on. Copies of the installers in the temp folder show which
 * installers were run.
 */
using System.IO;
using System.Linq;
using IphoneComponent;
using Microsoft.Win32;
using Xunit;
using Plugs = IphoneComponent.DetectIphoneComponent.INSTALL_PLUGS;
using Versions = IphoneComponent.DetectIphoneComponent.IPHONE_SUPPORT_VERSION;

[Collection("service")]
public class InstallTests
{
    private readonly IphoneDriverManager mManager = IphoneDriverManager.GetInstance();
    private readonly DetectIphoneComponent mDetect = DetectIphoneComponent.GetInstance();
    /// <summary>
    /// An install leaves a copy here for each installer it runs, so these files show which ones
    /// ran; unregister deletes them so each test starts with neither.
    /// </summary>
    private static readonly string ApplicationSupportCopy = Path.Combine(Path.GetTempPath(), "AppleApplicationSupport.exe");
    private static readonly string MobileDeviceCopy = Path.Combine(Path.GetTempPath(), "AppleMobileDeviceSupport.exe");

    /// <summary>
    /// Removes both components' registry keys and the installers' copies in the temp folder.
    /// </summary>
    private static void unregister()
    {
        // With throwOnMissingSubKey set to false, removing a key that is absent is not an error,
        // and File.Delete likewise ignores missing files.
        Registry.LocalMachine.DeleteSubKeyTree(DetectIphoneComponent.APPLICATION_SUPPORT_KEY, false);
        Registry.LocalMachine.DeleteSubKeyTree(DetectIphoneComponent.MOBILE_DEVICE_KEY, false);
        File.Delete(ApplicationSupportCopy);
        File.Delete(MobileDeviceCopy);
    }

    private static void register(string keyName, string pathValueName, string path, string version)
    {
        // CreateSubKey also opens a key that already exists, so a repeated call overwrites both
        // values.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyName))
        {
            key.SetValue(pathValueName, path);
            key.SetValue(DetectIphoneComponent.VERSION_VALUE, version);
        }
    }

    /// <summary>
    /// Downloads the package if needed, answers the install question, and gives the events from the answer on.
    /// </summary>
    private string[] downloadAndInstall(bool isInstall)
    {
        using (Events events = new Events())
        {
            mManager.Start();
            // Waits for a successful download specifically, so a failed download stops the test
            // here, before any install is tried.
            Assert.True(events.WaitFor("Finished SUCCESSFUL"));
            mManager.InstallPlatform(isInstall);
            // Entries before the "User" one, the download's Start, Progress and Finished, are
            // dropped, so callers compare only the install sequence.
            return events.Seen.SkipWhile(x => !x.StartsWith("User")).ToArray();
        }
    }

    [Fact]
    public void InstallRunsBothInstallersWhenNothingIsRegistered()
    {
        unregister();
        // Expects User OK, then Begin, then End SUCCESSFUL; afterwards both copies exist and
        // detection finds nothing missing or old, so both installers wrote their registry values.
        Assert.Equal(new[] { "User OK", "Begin", "End SUCCESSFUL" }, downloadAndInstall(true));
        Assert.True(File.Exists(ApplicationSupportCopy));
        Assert.True(File.Exists(MobileDeviceCopy));
        Assert.Equal(Plugs.NONE, mDetect.CheckIphoneComponentSupport());
        Assert.Equal(Versions.INSTALL_NONE, mDetect.CheckIphoneComponentVersion());
        unregister();
    }

    [Fact]
    public void InstallRunsOnlyTheMissingMobileDeviceSupport()
    {
        unregister();
        // The current folder exists, so Application Support counts as installed at exactly the
        // minimum 5.0 and only the Mobile Device installer should run.
        register(DetectIphoneComponent.APPLICATION_SUPPORT_KEY, DetectIphoneComponent.APPLICATION_SUPPORT_PATH_VALUE, Directory.GetCurrentDirectory(), "5.0");
        Assert.Equal(new[] { "User OK", "Begin", "End SUCCESSFUL" }, downloadAndInstall(true));
        Assert.False(File.Exists(ApplicationSupportCopy));
        Assert.True(File.Exists(MobileDeviceCopy));
        unregister();
    }

    [Fact]
    public void AnswerNoInstallsNothing()
    {
        unregister();
        // Answering no ends after "User NO", with no Begin or End, and both components stay
        // unregistered.
        Assert.Equal(new[] { "User NO" }, downloadAndInstall(false));
        Assert.False(File.Exists(ApplicationSupportCopy));
        Assert.False(File.Exists(MobileDeviceCopy));
        Assert.Equal(Plugs.BOTH, mDetect.CheckIphoneComponentSupport());
    }

    /// <summary>
    /// Rows give the Application Support version, the Mobile Device version (null means not
    /// registered) and both expected answers; for example "4.9" with nothing else gives
    /// ITUNESMOBILEDEVICE and OLD, because the old component and the absent one both need
    /// installing.
    /// </summary>
    [Theory]
    [InlineData(null, null, Plugs.BOTH, Versions.INSTALL_NONE)]
    [InlineData("5.0", null, Plugs.ITUNESMOBILEDEVICE, Versions.INSTALL_NONE)]
    [InlineData(null, "10.0", Plugs.APPLICATIONSUPPORT, Versions.INSTALL_NONE)]
    [InlineData("4.9", null, Plugs.ITUNESMOBILEDEVICE, Versions.OLD)]
    [InlineData("4.9", "9.9", Plugs.NONE, Versions.OLD)]
    [InlineData("4.9", "10.0", Plugs.NONE, Versions.INADEQUATE_VERSION)]
    [InlineData("5.0", "9.9", Plugs.NONE, Versions.INADEQUATE_ITUNESMOBILEDEVICE)]
    [InlineData("5.0", "not a version", Plugs.ITUNESMOBILEDEVICE, Versions.INSTALL_NONE)]
    public void DetectionAnswersWhatIsMissingOrTooOld(string applicationSupport, string mobileDevice, Plugs plugs, Versions version)
    {
        unregister();
        // An empty file is enough, since detection only tests that the dll path exists.
        string dll = Path.GetFullPath("iTunesMobileDevice.dll");
        File.WriteAllBytes(dll, new byte[0]);
        if (applicationSupport != null)
        {
            // The current directory exists, so only the version value decides this component's
            // answers.
            register(DetectIphoneComponent.APPLICATION_SUPPORT_KEY, DetectIphoneComponent.APPLICATION_SUPPORT_PATH_VALUE, Directory.GetCurrentDirectory(), applicationSupport);
        }
        if (mobileDevice != null)
        {
            register(DetectIphoneComponent.MOBILE_DEVICE_KEY, DetectIphoneComponent.MOBILE_DEVICE_PATH_VALUE, dll, mobileDevice);
        }
        Assert.Equal(plugs, mDetect.CheckIphoneComponentSupport());
        Assert.Equal(version, mDetect.CheckIphoneComponentVersion());
        unregister();
    }
}
