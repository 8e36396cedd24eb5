/*
 * Decides which of two components need installing by reading their keys under HKEY_LOCAL_MACHINE.
 * Both public checks go through getInstalledVersion, which counts a component as installed only
 * when its key exists, its path value names an existing file or folder, and its Version value
 * parses. CheckIphoneComponentSupport reports which components are absent, and
 * CheckIphoneComponentVersion compares the present ones with the minimum versions. The registry is
 * read again on every call, and one shared instance comes from GetInstance.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace IphoneComponent
{
    /// <summary>
    /// 检测苹果组件（Apple Application Support、Apple Mobile Device Support）是否安装、版本是否够新：
    /// 读取它们的安装程序在 HKEY_LOCAL_MACHINE 下写的安装目录或dll路径和版本
    /// </summary>
    public class DetectIphoneComponent
    {
        /// <summary>
        /// Answer of CheckIphoneComponentSupport: APPLICATIONSUPPORT or ITUNESMOBILEDEVICE names
        /// the single missing component, BOTH means both are missing, and NONE means neither is.
        /// </summary>
        public enum INSTALL_PLUGS
        {
            NONE,
            BOTH,
            APPLICATIONSUPPORT,
            ITUNESMOBILEDEVICE
        }

        /// <summary>
        /// Answer of CheckIphoneComponentVersion; INSTALL_NONE means no installed component is
        /// below its minimum, even when one or both are not installed at all.
        /// </summary>
        public enum IPHONE_SUPPORT_VERSION
        {
            OLD,
            INADEQUATE_VERSION,
            INADEQUATE_ITUNESMOBILEDEVICE,
            INSTALL_NONE
        }

        public const string APPLICATION_SUPPORT_KEY = @"SOFTWARE\Apple Inc.\Apple Application Support";
        public const string APPLICATION_SUPPORT_PATH_VALUE = "InstallDir";
        public const string MOBILE_DEVICE_KEY = @"SOFTWARE\Apple Inc.\Apple Mobile Device Support";
        public const string MOBILE_DEVICE_PATH_VALUE = "iTunesMobileDeviceDLL";
        public const string VERSION_VALUE = "Version";
        public static readonly Version MIN_APPLICATION_SUPPORT_VERSION = new Version(5, 0);
        public static readonly Version MIN_MOBILE_DEVICE_VERSION = new Version(10, 0);

        private static object mLock = new object();
        private static DetectIphoneComponent instance = null;

        private DetectIphoneComponent()
        {
        }

        public static DetectIphoneComponent GetInstance()
        {
            // Double-checked locking: the lock is taken only while no instance exists, and the
            // second null test stops two threads that both saw null from each creating one.
            if (DetectIphoneComponent.instance == null)
            {
                lock (DetectIphoneComponent.mLock)
                {
                    if (DetectIphoneComponent.instance == null)
                    {
                        DetectIphoneComponent.instance = new DetectIphoneComponent();
                    }
                }
            }
            return DetectIphoneComponent.instance;
        }

        /// <summary>
        /// 哪些组件没有安装
        /// </summary>
        public INSTALL_PLUGS CheckIphoneComponentSupport()
        {
            // Each call reads the registry again, so components installed since the last call are
            // seen.
            bool hasApplicationSupport = getInstalledVersion(APPLICATION_SUPPORT_KEY, APPLICATION_SUPPORT_PATH_VALUE) != null;
            bool hasMobileDevice = getInstalledVersion(MOBILE_DEVICE_KEY, MOBILE_DEVICE_PATH_VALUE) != null;
            if (!hasApplicationSupport && !hasMobileDevice)
            {
                return INSTALL_PLUGS.BOTH;
            }
            if (!hasApplicationSupport)
            {
                return INSTALL_PLUGS.APPLICATIONSUPPORT;
            }
            return hasMobileDevice ? INSTALL_PLUGS.NONE : INSTALL_PLUGS.ITUNESMOBILEDEVICE;
        }

        /// <summary>
        /// 已安装的组件哪些版本太旧；一个太旧而另一个未安装时两个都要装，答OLD
        /// </summary>
        public IPHONE_SUPPORT_VERSION CheckIphoneComponentVersion()
        {
            Version applicationSupport = getInstalledVersion(APPLICATION_SUPPORT_KEY, APPLICATION_SUPPORT_PATH_VALUE);
            Version mobileDevice = getInstalledVersion(MOBILE_DEVICE_KEY, MOBILE_DEVICE_PATH_VALUE);
            bool oldApplicationSupport = applicationSupport != null && applicationSupport < MIN_APPLICATION_SUPPORT_VERSION;
            bool oldMobileDevice = mobileDevice != null && mobileDevice < MIN_MOBILE_DEVICE_VERSION;
            if (!oldApplicationSupport && !oldMobileDevice)
            {
                return IPHONE_SUPPORT_VERSION.INSTALL_NONE;
            }
            // Here a component needs installing when it is old or absent; for example 4.9 with no
            // Mobile Device entry gives OLD, while 4.9 with 10.0 gives INADEQUATE_VERSION.
            if ((oldApplicationSupport || applicationSupport == null) && (oldMobileDevice || mobileDevice == null))
            {
                return IPHONE_SUPPORT_VERSION.OLD;
            }
            // Reached only when exactly one component is old and the other is installed and new
            // enough.
            return oldApplicationSupport ? IPHONE_SUPPORT_VERSION.INADEQUATE_VERSION : IPHONE_SUPPORT_VERSION.INADEQUATE_ITUNESMOBILEDEVICE;
        }

        /// <summary>
        /// 组件的版本；注册表项、它指向的目录或dll、或版本号不存在时为null（未安装）
        /// </summary>
        private Version getInstalledVersion(string keyName, string pathValueName)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    if (key == null)
                    {
                        return null;
                    }
                    string path = key.GetValue(pathValueName) as string;
                    Version version;
                    // The path value may name a folder (InstallDir) or a file (the dll), so either
                    // kind of existing path is accepted; an empty path, a path that does not
                    // exist, or an unparseable version such as "not a version" makes the component
                    // count as not installed.
                    if (string.IsNullOrEmpty(path) || !(File.Exists(path) || Directory.Exists(path))
                        || !Version.TryParse(key.GetValue(VERSION_VALUE) as string, out version))
                    {
                        return null;
                    }
                    return version;
                }
            }
            catch (Exception e)
            {
                // Errors while reading the key, such as denied access, are logged and treated as
                // not installed instead of reaching the caller.
                Logger.Logger.GetLogger(this).Error("读取苹果组件注册表出错 " + keyName, e);
                return null;
            }
        }
    }
}
