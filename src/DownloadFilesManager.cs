/*
 * Downloads queued tasks one at a time on a worker thread. AddTask inserts into mTasks under its
 * lock and pulses the worker that Start created, which takes tasks from the front. Each download
 * streams into a ".download" file beside the target, raises Downloading when the whole-number
 * percentage changes, and moves the file over the target only when its MD5 matches. The worker
 * raises DownloadSucceeded or DownloadFailed itself. Stop sets a flag that the worker loop and the
 * read loop test, and it aborts the request in flight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using ResourceHelperUtil;

namespace TaskManagerUtils
{
    /// <summary>
    /// 下载任务
    /// </summary>
    public class NewTask
    {
        public enum DownloadTaskType
        {
            DOWNLOAD_IPHONE_COM
        }

        public string ID { get; private set; }
        public string MD5 { get; private set; }
        public string Url { get; private set; }
        /// <summary>
        /// Target path; its folder is created before downloading, and a file already there is
        /// replaced only by a download whose MD5 matches.
        /// </summary>
        public string FilePath { get; private set; }
        /// <summary>
        /// 下载进度 0 到 100
        /// </summary>
        public int DownloadProgres { get; internal set; }

        /// <param name="isUnzip">下载后是否解压（苹果组件在安装时才解压）</param>
        public NewTask(string id, string md5, string url, string filePath, bool isUnzip, DownloadTaskType taskType)
        {
            this.ID = id;
            this.MD5 = md5;
            this.Url = url;
            this.FilePath = filePath;
        }
    }

    public class DownloadTaskEventArgs : EventArgs
    {
        /// <summary>
        /// Holds exactly the one task that the event is about.
        /// </summary>
        public List<NewTask> Tasks { get; private set; }
        public DownloadTaskEventArgs(NewTask task)
        {
            this.Tasks = new List<NewTask> { task };
        }
    }

    /// <summary>
    /// 在工作线程里依次下载任务，下载完成后校验MD5
    /// </summary>
    public class DownloadFilesManager
    {
        private readonly List<NewTask> mTasks = new List<NewTask>();
        /// <summary>
        /// volatile so the worker thread sees a Stop made on another thread without taking the
        /// lock.
        /// </summary>
        private volatile bool isStopped = false;
        /// <summary>
        /// The request in flight, kept so that Stop can abort it from another thread and end a
        /// blocked read; it is null between downloads.
        /// </summary>
        private HttpWebRequest mRequest;

        public event EventHandler<DownloadTaskEventArgs> DownloadSucceeded;
        public event EventHandler<DownloadTaskEventArgs> DownloadFailed;
        public event EventHandler<DownloadTaskEventArgs> Downloading;

        public void Start()
        {
            // A background thread, so it does not keep the process alive; each call starts another
            // worker on the same queue.
            new Thread(work) { IsBackground = true }.Start();
        }

        public void AddTask(NewTask task, bool isFirst)
        {
            lock (mTasks)
            {
                // With isFirst the task goes to the front and is downloaded next, ahead of tasks
                // already queued; Pulse wakes a worker waiting on an empty queue.
                mTasks.Insert(isFirst ? 0 : mTasks.Count, task);
                Monitor.Pulse(mTasks);
            }
        }

        public void Stop()
        {
            isStopped = true;
            lock (mTasks)
            {
                // Pulsing under the lock wakes a worker blocked in Monitor.Wait, so it sees
                // isStopped and returns.
                Monitor.Pulse(mTasks);
            }
            // Copied to a local because the worker sets mRequest to null when a download ends, and
            // that can happen between the null test and Abort.
            HttpWebRequest request = mRequest;
            if (request != null)
            {
                request.Abort();
            }
        }

        private void work()
        {
            while (!isStopped)
            {
                NewTask task;
                lock (mTasks)
                {
                    // The condition is tested again after each wake-up, because a Pulse can arrive
                    // while the queue is still empty.
                    while (mTasks.Count == 0 && !isStopped)
                    {
                        Monitor.Wait(mTasks);
                    }
                    if (isStopped)
                    {
                        return;
                    }
                    task = mTasks[0];
                    // The task leaves the queue before it is downloaded, so a failed task is not
                    // retried unless it is added again.
                    mTasks.RemoveAt(0);
                }
                bool succeeded = download(task);
                // Once stopped, neither success nor failure is reported for the interrupted task.
                if (!isStopped)
                {
                    raise(succeeded ? DownloadSucceeded : DownloadFailed, task);
                }
            }
        }

        private bool download(NewTask task)
        {
            // Writing to a side file keeps an interrupted or corrupt download from ever sitting at
            // FilePath.
            string tempPath = task.FilePath + ".download";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(task.FilePath));
                mRequest = (HttpWebRequest)WebRequest.Create(task.Url);
                using (WebResponse response = mRequest.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(tempPath))
                {
                    byte[] buffer = new byte[8192];
                    long done = 0;
                    int count;
                    // isStopped is tested after each read, so a Stop ends the copy after at most
                    // one more buffer.
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0 && !isStopped)
                    {
                        output.Write(buffer, 0, count);
                        done += count;
                        // Whole percent of ContentLength: 4096 of 8192 bytes gives 50. With no
                        // length reported it stays 0, and Downloading is raised only when the
                        // value changes.
                        int progress = response.ContentLength > 0 ? (int)(done * 100 / response.ContentLength) : 0;
                        if (progress != task.DownloadProgres)
                        {
                            task.DownloadProgres = progress;
                            raise(Downloading, task);
                        }
                    }
                }
                // A stopped download fails even if all bytes arrived; the MD5 check hashes the
                // temp file and compares it with task.MD5.
                if (isStopped || !ResourceHelper.validateLocalResource(Path.GetDirectoryName(tempPath), Path.GetFileName(tempPath), task.MD5))
                {
                    Logger.Logger.GetLogger(this).Info("下载未完成或MD5不一致 " + task.Url);
                    return false;
                }
                // File.Move fails when the destination exists, so the old target is deleted first;
                // File.Delete does nothing when the target is absent.
                File.Delete(task.FilePath);
                File.Move(tempPath, task.FilePath);
                return true;
            }
            catch (Exception e)
            {
                Logger.Logger.GetLogger(this).Error("下载出错 " + task.Url, e);
                return false;
            }
            finally
            {
                // Runs after success, failure and exceptions alike: it clears the request so Stop
                // has nothing to abort and deletes any temp file that was not moved into place.
                mRequest = null;
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        /// <summary>
        /// Handlers run synchronously on the worker thread, so a handler that blocks holds up the
        /// rest of the download and the next task.
        /// </summary>
        private void raise(EventHandler<DownloadTaskEventArgs> handler, NewTask task)
        {
            if (handler != null)
            {
                handler(this, new DownloadTaskEventArgs(task));
            }
        }
    }
}
