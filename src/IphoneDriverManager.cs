/*
 * Downloads, verifies, unpacks and runs the iPhone driver installers, and reports each stage
 * through events. A caller gets the singleton and calls Start. Start asks WebDataProvider for the
 * driver description and checks the local copy against its MD5. It then either reports the
 * download finished at once or queues a download with DownloadFilesManager, whose callbacks raise
 * the progress and finished events. The caller then passes the user's answer to InstallPlatform;
 * on yes, the Apple Mobile Device service is stopped, the archive is decrypted and extracted, and
 * the installers matching the detected state run one after another. Start must come first, because
 * mPhoneInfo and mDownloadedPath are filled only during its file check, and the isWorking flag
 * keeps a second Start from running while one is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AssistantDataProvider;
using Tools;
using TaskManagerUtils;
using System.Diagnostics;
using System.IO;
using ResourceHelperUtil;
using System.ServiceProcess;
using EnciphermentUtils;

namespace IphoneComponent
{
    /// <summary>
    /// Event data carrying the user's install answer. The one-argument constructor leaves
    /// UserConfirmInstallIphoneDriverResult at its default, which is OK, the enum's first member.
    /// </summary>
    public class UserConfirmInstallIphoneDriverArgs : EventArgs
    {
        public string Message { get; private set; }
        public UserConfirmInstallIphoneDriverResult UserConfirmInstallIphoneDriverResult { get; private set; }
        public UserConfirmInstallIphoneDriverArgs(string message)
        {
            this.Message = message;
        }
        public UserConfirmInstallIphoneDriverArgs(string message, UserConfirmInstallIphoneDriverResult userConfirmInstallIphoneDriverResult)
        {
            this.Message = message;
            this.UserConfirmInstallIphoneDriverResult = userConfirmInstallIphoneDriverResult;
        }
    }

    /// <summary>
    /// Event data for the begin and end of installation. When it is built with only a message,
    /// InstallingPhoneDriverResult reads SUCCESSFUL because that is the enum's zero value, so on
    /// the begin event it carries no real outcome.
    /// </summary>
    public class InstallingIphoneDriverArgs : EventArgs
    {
        public string Message { get; private set; }
        public InstallingIphoneDriverResult InstallingPhoneDriverResult { get; private set; }
        public InstallingIphoneDriverArgs(string message)
        {
            this.Message = message;
        }
        public InstallingIphoneDriverArgs(string message, InstallingIphoneDriverResult installingPhoneDriverResult)
        {
            this.Message = message;
            this.InstallingPhoneDriverResult = installingPhoneDriverResult;
        }
    }

    /// <summary>
    /// Event data for download stages. Each constructor sets only some fields: the (message,
    /// result) form leaves Progress at 0, and the (message, progress) form leaves
    /// DownloadIphoneDriverResult at SUCCESSFUL, the zero value.
    /// </summary>
    public class DownloadIphoneComponentArgs : EventArgs
    {
        public string Message { get; private set; }
        public DownloadIphoneDriverResult DownloadIphoneDriverResult { get; private set; }
        public int Progress { get; private set; }
        public DownloadIphoneComponentArgs(string message)
        {
            this.Message = message;
        }
        public DownloadIphoneComponentArgs(string message, DownloadIphoneDriverResult downloadIphoneDriverResult)
        {
            this.Message = message;
            this.DownloadIphoneDriverResult = downloadIphoneDriverResult;
        }
        public DownloadIphoneComponentArgs(string message, int progress)
        {
            this.Message = message;
            this.Progress = progress;
        }
    }

    public enum InstallingIphoneDriverResult
    {
        SUCCESSFUL,
        FAILED
    }

    public enum DownloadIphoneDriverResult
    {
        SUCCESSFUL,
        FAILED
    }

    public enum UserConfirmInstallIphoneDriverResult
    {
        OK,
        NO
    }

    public class IphoneDriverManager
    {
        /// <summary>
        /// Guards lazy creation of the single instance in GetInstance.
        /// </summary>
        private static object mLock = new object();
        private static IphoneDriverManager instance = null;
        private const string IPHONE_MODELNAME = "iPhone";
        private const string DLLName = "iTunesMobileDevice.dll";

        /// <summary>
        /// GUID of the current download task, used to pick this task out of the task list that the
        /// Downloading event reports.
        /// </summary>
        private string mTaskId;
        /// <summary>
        /// Full local path of the driver file, built from the resource folder and the server's
        /// relative path. Only CheckIphoneDriverFilesIsExists sets it, and only when the server
        /// returns usable driver info.
        /// </summary>
        private string mDownloadedPath;
        /// <summary>
        /// Set by Start. It is cleared by Stop, by an exception in Start or
        /// downloadIphoneComponent, or when installIphoneDriver begins. A finished download alone,
        /// successful or failed, does not clear it, so Start stays a no-op until one of those
        /// happens.
        /// </summary>
        private bool isWorking = false;
        /// <summary>
        /// Driver description from WebDataProvider; its driverInfo supplies the MD5, download
        /// address, relative path and installer file name.
        /// </summary>
        private PhoneInfo mPhoneInfo;
        /// <summary>
        /// Null until a download is started, and null again after Stop.
        /// </summary>
        internal DownloadFilesManager mDownloadFilesManager;
        /// <summary>
        /// Paths of decrypted files and the extraction folder, gathered by installAction and
        /// deleted by cleanTempFiles. The list is never cleared, so paths from earlier installs are
        /// processed again.
        /// </summary>
        private List<string> mDecryptedFiles = new List<string>();

        /// <summary>
        /// When true, each installer is launched with the /passive argument.
        /// </summary>
        public bool IsSilentInstallDriver { get; set; }

        /// <summary>
        /// Private so that instances come only from GetInstance.
        /// </summary>
        private IphoneDriverManager()
        {
        }

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the instance exists, and the
        /// inner test stops two threads that both passed the outer test from creating two
        /// instances.
        /// </summary>
        public static IphoneDriverManager GetInstance()
        {
            if (IphoneDriverManager.instance == null)
            {
                lock (IphoneDriverManager.mLock)
                {
                    if (IphoneDriverManager.instance == null)
                    {
                        IphoneDriverManager.instance = new IphoneDriverManager();
                    }
                }
            }
            return IphoneDriverManager.instance;
        }

        /// <summary>
        /// 开始
        /// </summary>
        public void Start()
        {
            // Does nothing while isWorking is true. When the verified driver file is already on
            // disk, it raises the finished event with SUCCESSFUL and skips the download. Otherwise
            // it raises the start event and hands off to downloadIphoneComponent, whose outcome is
            // reported from DownloadFilesManager callbacks.
            try
            {
                if (!isWorking)
                {                    
                    Logger.Logger.GetLogger(this).Info("begin IphoneComponent");
                    isWorking = true;
                    //检查下载组件的文件是否存在，文件不存在的时候才去下载
                    if (CheckIphoneDriverFilesIsExists())
                    {
                         // This event is raised directly, before Start returns, so subscribers
                         // have to be attached before Start is called to see it.
                         OnDownloadIphoneComponentFinished(DownloadIphoneDriverResult.SUCCESSFUL);
                    } else
                    {
                        OnDownloadIphoneComponentStart();
                        downloadIphoneComponent();
                    }
                    Logger.Logger.GetLogger(this).Info("end IphoneComponent");
                }
            }
            catch (Exception ex)
            {
                // Clearing the flag lets a later Start try again after a failure.
                this.isWorking = false;
                Logger.Logger.GetLogger(this).Error("启动下载、安装苹果组件", ex);
            }
        }

        /// <summary>
        /// 停止
        /// </summary>
        public void Stop()
        {
            // Cancels a running download through DownloadFilesManager and drops the manager, so
            // the next Start builds a new one. When isWorking is already false nothing happens,
            // even if a manager still exists.
            try
            {
                if (isWorking)
                {
                    this.isWorking = false;
                    if (this.mDownloadFilesManager != null)
                    {
                        Logger.Logger.GetLogger(this).Info("begin Stop IphoneComponent");
                        this.mDownloadFilesManager.Stop();
                        this.mDownloadFilesManager = null;
                        Logger.Logger.GetLogger(this).Info("end Stop IphoneComponent");
                    }
                }
            }
            catch (Exception ex)
            {
                this.isWorking = false;
                Logger.Logger.GetLogger(this).Error("停止下载、安装苹果组件", ex);
            }
        }

        /// <summary>
        /// 检查组件文件是否存在，并且是否完整
        /// </summary>
        /// <returns></returns>
        public bool CheckIphoneDriverFilesIsExists()
        {
            // Fetches the iPhone driver description, stores it in mPhoneInfo and derives
            // mDownloadedPath. It returns true only if ResourceHelper confirms the local file
            // against the expected MD5. Null, NOT_SUPPORTED_PHONEINFO or EXCEPTION_PHONEINFO, a
            // failed check, or any exception all give false; in those first three cases
            // mDownloadedPath keeps whatever value it had before.
            try
            {
                this.mPhoneInfo = WebDataProvider.GetInstance().getPhoneInfo("", IPHONE_MODELNAME);
                if (null != this.mPhoneInfo && mPhoneInfo != PhoneInfo.NOT_SUPPORTED_PHONEINFO && mPhoneInfo != PhoneInfo.EXCEPTION_PHONEINFO)
                {
                    string resourceRelativePath = this.mPhoneInfo.driverInfo.DRIVER_RELATIVE_PATH;
                    // Leading separators are removed so that Path.Combine treats the value as
                    // relative; a rooted second argument would make Path.Combine drop the resource
                    // folder. For example, "\drivers\iphone.zip" becomes "drivers\iphone.zip".
                    resourceRelativePath = resourceRelativePath.TrimStart(new char[] { '\\' });
                    resourceRelativePath = resourceRelativePath.TrimStart(new char[] { '/' });
                    this.mDownloadedPath = Path.Combine(ResourceHelper.getResourcePath(), resourceRelativePath);
                    Logger.Logger.GetLogger(this).Info("resourceRelativePath = " + resourceRelativePath + " mDownloadedPath = " + mDownloadedPath);
                    if (ResourceHelper.validateLocalResource(Directory.GetCurrentDirectory(), resourceRelativePath, this.mPhoneInfo.driverInfo.DRIVER_MD5_VALUE))
                    {
                        return true;
                    }
                } else
                {
                     Logger.Logger.GetLogger(this).Info("读取网络返回来的苹果组件信息mPhoneInfo = null");
                     return false;
                }
            }
            catch (Exception e)
            {
                Logger.Logger.GetLogger(this).Error("检查苹果驱动文件出错", e);
            }
            return false;
        }

        #region event

        /// <summary>
        /// Download events: start, progress for each update, and finished with SUCCESSFUL or
        /// FAILED. Start raises the finished event itself when the file is already valid.
        /// </summary>
        public event EventHandler<DownloadIphoneComponentArgs> DownloadIphoneComponentStart;
        public event EventHandler<DownloadIphoneComponentArgs> DownloadIphoneComponentProgress;
        public event EventHandler<DownloadIphoneComponentArgs> DownloadIphoneComponentFinished;
        /// <summary>
        /// Raised by installIphoneDriver around the install; the end event carries a result taken
        /// from component detection.
        /// </summary>
        public event EventHandler<InstallingIphoneDriverArgs> BeginInstallingIphoneDriver;
        public event EventHandler<InstallingIphoneDriverArgs> EndInstallingIphoneDriver;
        /// <summary>
        /// Raised from InstallPlatform with the caller's answer, before any install work starts.
        /// </summary>
        public event EventHandler<UserConfirmInstallIphoneDriverArgs> UserConfirmInstallIphoneDriver;

        /// <summary>
        /// 开始安装苹果组件事件
        /// </summary>
        protected void OnBeginInstallingIphoneDriver()
        {
            // Copying the delegate to a local makes the null test and the call use the same
            // subscriber list.
            EventHandler<InstallingIphoneDriverArgs> handler = BeginInstallingIphoneDriver;
            if (handler != null)
            {
                handler(this, new InstallingIphoneDriverArgs("开始安装苹果组件"));
            }
        }
        /// <summary>
        /// 安装苹果组件完成事件
        /// </summary>
        /// <param name="result"></param>
        protected void OnEndInstallingIphoneDriver(InstallingIphoneDriverResult result)
        {
            if (EndInstallingIphoneDriver != null)
            {
                EndInstallingIphoneDriver(this, new InstallingIphoneDriverArgs("苹果组件安装完成", result));
            }
        }
        /// <summary>
        /// 开始下载苹果组件事件
        /// </summary>
        protected void OnDownloadIphoneComponentStart()
        {
            if (DownloadIphoneComponentStart != null)
            {
                DownloadIphoneComponentStart(this, new DownloadIphoneComponentArgs("开始下载苹果组件"));
            }
        }

        /// <summary>
        /// 进度汇报事件
        /// </summary>
        /// <param name="task"></param>
        internal void OnDownloadIphoneComponentProgress(NewTask task)
        {
            // Builds a message from the task ID and DownloadProgres and also passes the raw value
            // as Progress. For a task at 42, the handler gets Progress 42 and text ending in
            // "=42%".
            if (DownloadIphoneComponentProgress != null)
            {
                DownloadIphoneComponentProgress(this,
                                                new DownloadIphoneComponentArgs(
                                                    string.Format("当前任务{0}下载进度={1}%", task.ID, task.DownloadProgres),
                                                    task.DownloadProgres));
            }
        }

        /// <summary>
        /// 下载苹果组件结束事件
        /// </summary>
        protected void OnDownloadIphoneComponentFinished(DownloadIphoneDriverResult downloadIphoneDriverResult)
        {
            if (DownloadIphoneComponentFinished != null)
            {
                // The message text is picked from the result, and the result itself is passed
                // alongside it in DownloadIphoneDriverResult.
                string msg = downloadIphoneDriverResult == DownloadIphoneDriverResult.SUCCESSFUL
                                 ? "下载苹果组件成功"
                                 : "下载苹果组件失败";
                DownloadIphoneComponentFinished(this,
                                                new DownloadIphoneComponentArgs(msg, downloadIphoneDriverResult));
            }
        }

        #endregion

        #region action

        /// <summary>
        /// 开始安装苹果驱动
        /// </summary>
        /// <param name="isInstall"></param>
        public void InstallPlatform(bool isInstall)
        {
            // Relies on mPhoneInfo and mDownloadedPath from an earlier Start. Both answers raise
            // UserConfirmInstallIphoneDriver first. Only true goes on to stop the Apple service
            // and run the whole install on the calling thread, which blocks until every installer
            // exits. Any exception is logged and not rethrown.
            try
            {
                if (isInstall)
                {
                    onUserConfirmInstallIphoneDriver(UserConfirmInstallIphoneDriverResult.OK);
                    stopAppleMobileService();
                    installIphoneDriver();
                }
                else
                {
                    onUserConfirmInstallIphoneDriver(UserConfirmInstallIphoneDriverResult.NO);
                }
            }
            catch (Exception ex)
            {
                Logger.Logger.GetLogger(this).Error("用户选择是否安装苹果驱动的结果", ex);
            }
        }

        /// <summary>
        /// Stops the Windows service named "Apple Mobile Device" if it is running, then waits with
        /// no time limit until it reports Stopped. A missing service makes ServiceController throw
        /// InvalidOperationException, which is logged, and the install goes on; other errors are
        /// logged the same way.
        /// </summary>
        private void stopAppleMobileService()
        {
            try
            {                
                using (ServiceController appleMobileDeviceService = new ServiceController("Apple Mobile Device"))
                {                    
                    if (appleMobileDeviceService.Status == ServiceControllerStatus.Running)
                    {
                        //新苹果驱动close之后马上重启导致无法正常提供服务，所以close驱动前需要先stop服务
                        appleMobileDeviceService.Stop();
                        appleMobileDeviceService.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                Logger.Logger.GetLogger(this).Error("未找到Apple Mobile Device服务", ex);
                return;
            }
            catch (Exception ex)
            {
                Logger.Logger.GetLogger(this).Error("停止apple 服务出错", ex);
            }
        }

        /// <summary>
        /// 用户确定是否安装苹果驱动事件
        /// </summary>
        /// <param name="result"></param>
        private void onUserConfirmInstallIphoneDriver(UserConfirmInstallIphoneDriverResult result)
        {
            if (UserConfirmInstallIphoneDriver != null)
            {
                UserConfirmInstallIphoneDriver(this,
                                               new UserConfirmInstallIphoneDriverArgs("用户选择是否安装苹果驱动的结果",
                                                                                      result));
            }
        }
        
        /// <summary>
        /// 下载苹果组件
        /// </summary>
        private void downloadIphoneComponent()
        {
            // Creates a task with a fresh GUID for the driver URL, using the lowercased MD5 and
            // mDownloadedPath as the target, on a new DownloadFilesManager. The handlers are
            // attached before Start and AddTask, so callbacks raised after those calls reach them.
            // If mPhoneInfo is missing, the exception path reports FAILED.
            Logger.Logger.GetLogger(this).Info("begin downloadIphoneComponent");
            try
            {
                this.mTaskId = Guid.NewGuid().ToString();
                NewTask task = new NewTask(this.mTaskId, this.mPhoneInfo.driverInfo.DRIVER_MD5_VALUE.ToLower(),
                                              this.mPhoneInfo.driverInfo.DRIVER_DL_ADDR, this.mDownloadedPath, false,
                                              NewTask.DownloadTaskType.DOWNLOAD_IPHONE_COM);
                Logger.Logger.GetLogger(this).DebugFormat(
                    "downloadIphoneComponent driverInfo:mTaskId={0},md5={1},url={2},filepath={3}", mTaskId,
                    this.mPhoneInfo.driverInfo.DRIVER_MD5_VALUE.ToLower(), this.mPhoneInfo.driverInfo.DRIVER_DL_ADDR,
                    this.mDownloadedPath);
                this.mDownloadFilesManager = new DownloadFilesManager();
                this.mDownloadFilesManager.DownloadSucceeded += (s, e) =>
                                                                    {
                                                                        //install 的时候再进行解压缩等处理
                                                                        OnDownloadIphoneComponentFinished(
                                                                           DownloadIphoneDriverResult.SUCCESSFUL);
                                                                    };
                this.mDownloadFilesManager.DownloadFailed += (s, e) =>
                                             {
                                                 OnDownloadIphoneComponentFinished(DownloadIphoneDriverResult.FAILED);
                                             };
                this.mDownloadFilesManager.Downloading += (s, e) =>
                                                              {
                                                                  // The event reports a list of tasks, so only the
                                                                  // entry whose ID equals mTaskId raises a progress
                                                                  // event; updates without it are ignored.
                                                                  NewTask t = e.Tasks.Find(c => c.ID == this.mTaskId);
                                                                  if (t != null)
                                                                  {
                                                                      OnDownloadIphoneComponentProgress(t);
                                                                  }
                                                              };
                this.mDownloadFilesManager.Start();
                this.mDownloadFilesManager.AddTask(task, true);
            }
            catch (Exception e)
            {
                // Any setup failure clears isWorking and raises finished with FAILED, so listeners
                // get an outcome even though no download started.
                this.isWorking = false;
                Logger.Logger.GetLogger(this).Error("下载苹果组件出错", e);
                OnDownloadIphoneComponentFinished(DownloadIphoneDriverResult.FAILED);
            }
            Logger.Logger.GetLogger(this).Info("end downloadIphoneComponent");
        }

        /// <summary>
        /// 解压和执行苹果驱动
        /// </summary>
        private void installAction()
        {
            // Works out two paths from mDownloadedPath. The extraction folder is everything before
            // the last ".zip", and for an encrypted ".lx" file the archive is the path without
            // ".lx". For "D:\res\driver.zip.lx" that gives the folder "D:\res\driver" and the
            // archive "D:\res\driver.zip". A path with no ".zip" ends the method with nothing
            // done.
            int zipIndex = mDownloadedPath.LastIndexOf(".zip");
            if (zipIndex < 0)
            {
                return;
            }

            string unzipPath = mDownloadedPath.Substring(0, zipIndex);
            Logger.Logger.GetLogger(this).Info("苹果组件解压目录:" + unzipPath);
            string zipPath = string.Empty;
            if (mDownloadedPath.EndsWith(".lx"))
            {
                zipPath = mDownloadedPath.Substring(0, mDownloadedPath.LastIndexOf(".lx"));
                // Both the decrypted archive and the extraction folder are recorded for removal by
                // cleanTempFiles. Decryption is skipped when the archive is already present.
                mDecryptedFiles.Add(zipPath);
                mDecryptedFiles.Add(unzipPath);
                if (!File.Exists(zipPath))
                {
                    EnciphermentUtils.EnciphermentUtils.DecryptData(mDownloadedPath, zipPath);
                }
            }
            else
            {
                zipPath = mDownloadedPath;
            }

            // 删除解压目录
            if (Directory.Exists(unzipPath))
            {
                try
                {
                    Directory.Delete(unzipPath, true);
                }
                catch (Exception ex)
                {
                    Logger.Logger.GetLogger(this).Error("删除苹果组件解压目录", ex);
                }
            }
            // If the old folder could not be deleted, it is reused as it stands and extraction is
            // skipped. A failed extraction ends the method without running anything.
            if (!Directory.Exists(unzipPath))
            {
                if (!CommonHelper.unzipAsDir(zipPath, unzipPath))
                {
                    return;
                }
            }            

            //根据操作系统获得可执行文件的路径
            string exePath = getExcutePath(unzipPath);
            if (!string.IsNullOrEmpty(exePath))
            {
                // The installer named by DRIVER_EXE_NAME may arrive encrypted as that name plus
                // ".lx". It is decrypted beside the encrypted copy only if no plain copy exists
                // yet, and recorded for cleanup. Without a plain copy, the method stops before
                // running anything.
                string execFileNameorg = Path.Combine(exePath, mPhoneInfo.driverInfo.DRIVER_EXE_NAME);
                string execFileName = execFileNameorg + ".lx";
                if (File.Exists(execFileName))
                {
                    mDecryptedFiles.Add(execFileNameorg);
                    if (!File.Exists(execFileNameorg))
                    {
                        EnciphermentUtils.EnciphermentUtils.DecryptData(execFileName, execFileNameorg);
                    }
                }
                if (!File.Exists(execFileNameorg))
                {
                    return;
                }
                // excuteCommand receives the folder, not the file, and decides which of its files
                // to run.
                excuteCommand(exePath);
            }
        }

        /// <summary>
        /// 安装苹果驱动
        /// </summary>
        /// <param name="unzipPath"></param>
        private void excuteCommand(string unzipPath)
        {
            // Chooses which installers to run from the folder's top-level files, using two
            // detections from DetectIphoneComponent. BOTH or OLD runs every file, in the order
            // GetFiles returns them. Otherwise, APPLICATIONSUPPORT or INADEQUATE_VERSION runs
            // every file except the one named DRIVER_EXE_NAME, and ITUNESMOBILEDEVICE or
            // INADEQUATE_ITUNESMOBILEDEVICE runs only that file; names are compared without case,
            // and the first branch wins when both match. Any other pair of values runs nothing. An
            // exception from one installer is logged and skips the remaining files.
            try
            {
                DirectoryInfo directory = new DirectoryInfo(unzipPath + "//");
                FileInfo[] files = directory.GetFiles();
                // 优化新版苹果驱动安装逻辑，优先安装磐石modle
                // 1.如果现在都没有安装，则安装磐石model和支持库（包括两个exe安装程序）
                // 2.如果仅只安装了磐石model or 支持库，则安装另外一个
                // 3.如果两个都安装了，就什么都不干了！
                DetectIphoneComponent.INSTALL_PLUGS plugs = DetectIphoneComponent.GetInstance().CheckIphoneComponentSupport();
                DetectIphoneComponent.IPHONE_SUPPORT_VERSION version = DetectIphoneComponent.GetInstance().CheckIphoneComponentVersion();


                if (plugs == DetectIphoneComponent.INSTALL_PLUGS.BOTH || version == DetectIphoneComponent.IPHONE_SUPPORT_VERSION.OLD) // 1.如果现在都没有安装，则安装磐石model和支持库（包括两个exe安装程序）
                {
                    for (int i = 0; i < files.Length; i++)
                    {
                        Logger.Logger.GetLogger(this).Debug("INSTALL_PLUGS.BOTH install " + files[i].Name);
                        startExcuteFile(files[i]);
                    }

                    return;
                }

                foreach (FileInfo file in files)
                {
                    // 2.如果磐石modle没安装，则只安装modle插件
                    if (plugs == DetectIphoneComponent.INSTALL_PLUGS.APPLICATIONSUPPORT || version == DetectIphoneComponent.IPHONE_SUPPORT_VERSION.INADEQUATE_VERSION ) 
                    {
                        if (string.Compare(file.Name, this.mPhoneInfo.driverInfo.DRIVER_EXE_NAME, true)!=0)
                        {
                            Logger.Logger.GetLogger(this).Debug("INSTALL_PLUGS.APPLICATIONSUPPORT install " + file.Name);
                            startExcuteFile(file);
                        }
                    }
                    // 3.如果modle安装，但是支持库没有安装，则只安装支持库插件
                    else if (plugs == DetectIphoneComponent.INSTALL_PLUGS.ITUNESMOBILEDEVICE || version == DetectIphoneComponent.IPHONE_SUPPORT_VERSION.INADEQUATE_ITUNESMOBILEDEVICE) 
                    {
                        if (string.Compare(file.Name,mPhoneInfo.driverInfo.DRIVER_EXE_NAME, true)==0)
                        {
                            Logger.Logger.GetLogger(this).Debug("INSTALL_PLUGS.ITUNESMOBILEDEVICE install " + file.Name);
                            startExcuteFile(file);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Logger.GetLogger(this).Error("安装苹果驱动出错", ex);
            }
        }

        private void startExcuteFile(FileInfo file)
        {            
            // Each installer is copied to the user's temp folder under its own name, replacing any
            // earlier copy, and started from there.
            string copyToPathFileInfo = Path.Combine(Path.GetTempPath(), file.Name);
            string path = file.DirectoryName + "//" + file.Name;
            Logger.Logger.GetLogger(this).Info("苹果组件从" + path + " copy 到 " + copyToPathFileInfo);
            if (File.Exists(copyToPathFileInfo))
            {
                File.Delete(copyToPathFileInfo);
            }
            File.Copy(path, copyToPathFileInfo, true);
            ProcessStartInfo psi = new ProcessStartInfo(copyToPathFileInfo);
            if(IsSilentInstallDriver)
            {
                psi.Arguments = "/passive";
            }

            // Blocks the calling thread, checking every 500 ms, until the installer process exits;
            // its exit code is not read.
            using (Process pro = Process.Start(psi))
            {
                // 等待Exe，结束
                while (!pro.HasExited)
                {
                    Thread.Sleep(500);
                }
            }

        }
        /// <summary>
        /// 根据操作系统获得EXE的正确路径
        /// </summary>
        /// <param name="unzipPath"></param>
        /// <returns></returns>
        private string getExcutePath(string unzipPath)
        {
            // Turns the choice from getPreferredPath into a folder path. With unzipPath
            // "C:\r\driver" and a matching subfolder "sub", the result is "C:\r\driver\sub". When
            // the choice is unzipPath itself it is used directly, and an empty choice also yields
            // unzipPath because Path.Combine ignores an empty second part.
            string execPath = string.Empty;
            string osInfo = CheckWinVersion.getOSInfo();
            string childPath = getPreferredPath(osInfo, unzipPath);
            if (childPath != null)
            {
                if (childPath.Equals(unzipPath))
                {
                    execPath = unzipPath;
                }
                else
                {
                    execPath = Path.Combine(unzipPath, childPath);
                }
            }
            return execPath;
        }

        /// <summary>
        /// 根据操作系统获得目录下文子目录或者可执行文件名
        /// </summary>
        /// <param name="osInfo"></param>
        /// <param name="unzipPath"></param>
        /// <returns></returns>
        private string getPreferredPath(string osInfo, string unzipPath)
        {
            // Subfolders take priority: the first one returned whose name contains osInfo,
            // compared case-sensitively, wins, and later ones are not checked. Only when there are
            // no subfolders and at least one file does the folder itself count; otherwise the
            // result stays empty.
            string childPath = string.Empty;
            DirectoryInfo dict = new DirectoryInfo(unzipPath + "/");
            DirectoryInfo[] directories = dict.GetDirectories();
            if (directories != null && directories.Length > 0)
            {
                foreach (DirectoryInfo d in directories)
                {
                    if (d.Name.Contains(osInfo))
                    {
                        childPath = d.Name;
                        break;
                    }
                }
            }
            else
            {
                FileInfo[] execFile = dict.GetFiles();
                if (execFile != null && execFile.Length > 0)
                {
                    childPath = unzipPath;
                }
            }
            return childPath;
        }

        /// <summary>
        /// 安装苹果驱动
        /// </summary>
        private void installIphoneDriver()
        {
            // Raises the begin event, clears isWorking so Start can run again, and logs failures
            // from installAction instead of passing them on. The outcome comes from a fresh
            // DetectIphoneComponent check, not from installAction. It is SUCCESSFUL only when
            // support is NONE and version is INSTALL_NONE; decrypted leftovers are removed after
            // the end event.
            OnBeginInstallingIphoneDriver();
            isWorking = false;

            try
            {
                installAction();
            }
            catch (Exception ex)
            {
                Logger.Logger.GetLogger(this).Error("解压和执行苹果驱动出错", ex);
            }

            // 安装之后判断是否安装成功
            if (DetectIphoneComponent.GetInstance().CheckIphoneComponentSupport() == DetectIphoneComponent.INSTALL_PLUGS.NONE && DetectIphoneComponent.GetInstance().CheckIphoneComponentVersion() == DetectIphoneComponent.IPHONE_SUPPORT_VERSION.INSTALL_NONE)
            {
                OnEndInstallingIphoneDriver(InstallingIphoneDriverResult.SUCCESSFUL);
            }
            else
            {
                OnEndInstallingIphoneDriver(InstallingIphoneDriverResult.FAILED);
            }
            cleanTempFiles();
        }

        private void cleanTempFiles()
        {
            Logger.Logger.GetLogger(this).Debug("begin cleanTempFiles");
            // Each recorded path, including the extraction folder, is passed to
            // CommonHelper.DeleteWhaterverOnExist.
            mDecryptedFiles.ForEach((string fileName) =>
            {
                CommonHelper.DeleteWhaterverOnExist(fileName);
            });
            Logger.Logger.GetLogger(this).Debug("end cleanTempFiles");
        }
        #endregion
    }
}
