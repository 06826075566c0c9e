/*
 * Handles stopping a run and part of its output: looking up stored metadata, saving sitemap files
 * with optional external HTML compression and a gzip copy, posting usage totals, and cooperative
 * cancellation. Long-running work calls CheckStop repeatedly, which throws once the window is
 * closed, the shared token source has been cleared, or the task's killswitch is set. Stop clears
 * that token source, sets every mapped task's killswitch, kills tracked child processes, closes
 * the log writer, resets the progress controls and, unless the user stopped, posts usage totals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using Foldersweb.Database.Context;
using Foldersweb.Database.Models;
using Privoza.Helpers;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace Foldersweb
{
    public partial class form1 : Form
    {
        private MetadataHeader GetMetadataHeader(string path, string processingMethod)
        {
            // Worker threads share the database context, so the query runs under a lock on it.
            // FirstOrDefault yields the default value when no header matches both the path and the
            // processing method.
            lock (_db)
            {
                return _db.MetadataHeaders.FirstOrDefault(metadataHeader => metadataHeader.FilePath.Equals(path) && metadataHeader.ProcessingMethod.Equals(processingMethod));
            }
        }

        /// <summary>
        /// When HTML compression is enabled, the file is compressed in place first, so the
        /// comparison with oldData uses the compressed text. The file and its optional .gz copy are
        /// written only when the content differs.
        /// </summary>
        void SaveSitemap(string newData, string oldData, string filename, bool compress, FolderswebTaskStatus taskStatus)
        {
            // The extension picks the compressor mode: "map.xml" gives --type xml, and any other
            // name is treated as html.
            string sitemapType = filename.EndsWith(".xml") ? "--type xml" : "--type html";

            if (_settingValid.CanCompressHtml)
            {
                // The compressor reads from and writes to the same file on disk, so the
                // uncompressed text has to be written there first.
                TrySaveTextFile(filename, newData, taskStatus);

                // Refreshing lastUpdateTime keeps CheckStop's TTL check from killing this task
                // while the external process runs.
                taskStatus.lastUpdateTime = Date.UnixTimestamp;
                taskStatus.lastFileWrite = filename;

                Log($"Running HtmlCompressor and waiting for it to compress HTML in \"{filename}\"", taskStatus);

                // This string is only logged; the process is started below with the same arguments
                // passed separately.
                string javaFullCommand = $@"""{_javaPath}"" -jar {_htmlCompressorCommandLine} {sitemapType} -o ""{filename}"" ""{filename}""";
                Log("Command line: " + javaFullCommand, taskStatus);

                using Process proc = StartProcess(taskStatus, _javaPath, @$"-jar {_htmlCompressorCommandLine} {sitemapType} -o ""{filename}"" ""{filename}""");

                // Waiting in 500 ms slices lets CheckStop run between waits. A stopped task
                // therefore has its tracked children killed, and CheckStop's exception ends the
                // loop.
                while (!proc.HasExited)
                {
                    CheckStop(taskStatus);
                    try
                    {
                        proc.WaitForExit(500);
                    }
                    catch (Exception)
                    {
                    }
                }

                // The process has already exited, so it is dropped from the task's list and a
                // later killswitch won't try to kill it.
                taskStatus.childProcesses.Remove(proc);

                // If compression fails, newData keeps the uncompressed text. If it succeeds, the
                // compressed file content replaces newData for the comparison below.
                if (proc.ExitCode != 0)
                {
                    Log($"Failed to compress HTML for \"{Path.GetFileName(filename)}\"", taskStatus);
                }
                else
                {
                    newData = File.ReadAllText(filename);
                }

                taskStatus.lastUpdateTime = Date.UnixTimestamp;
                taskStatus.lastFileWrite = filename;
                
            }

            if (!newData.Equals(oldData))
            {
                TrySaveTextFile(filename, newData, taskStatus);
                LogFile(filename, null);
                if (compress)
                {
                    using (FileStream gzipFile = new FileStream(filename + ".gz", FileMode.Create))
                    using (GZipStream compressor = new GZipStream(gzipFile, CompressionLevel.Optimal))
                    {
                        // The .gz copy holds newData's UTF-8 bytes, which are the compressed HTML
                        // when compression succeeded.
                        byte[] databytes = Encoding.UTF8.GetBytes(newData);
                        compressor.Write(databytes, 0, databytes.Length);
                        LogFile(filename + ".gz", null);
                    }
                }
            }
        }

        private async Task ReportUsage(FolderswebTaskStatus taskStatus)
        {
            try
            {
                // Times are converted to UTC before they become Unix timestamps, so the values
                // don't depend on the local time zone.
                string usageJson = JsonConvert.SerializeObject(new
                {
                    startTime = DateTimeToUnixTimestamp(_startTime.ToUniversalTime()),
                    endTime = DateTimeToUnixTimestamp(_endTime.ToUniversalTime()),
                    baseURL = txtBaseURL.Text,
                    fileCreatedCount = _fileCreatedCount,
                    fileUpdatedCount = _fileUpdatedCount,
                    folderProcessCount = _folderProcessCount,
                    fileTotalCount = _fileTotalCount,
                    folderTotalCount = _folderTotalCount
                });

                using (HttpClient http = new HttpClient())
                {
                    await http.PostAsync("https://usage.example/foldersweb/usage", new StringContent(usageJson));
                }
            }
            catch (Exception ex)
            {
                // Any exception from serializing or posting is only logged by type name, so it
                // doesn't propagate out of Stop.
                Log(ex.GetType().Name + " - Failed to submit usage statistics", taskStatus);
            }
        }

        async Task Stop(bool userStopped = false, FolderswebTaskStatus taskStatus = null)
        {
            _started = false;
            // Nulling the token source is what makes later CheckStop calls throw. Cancel runs
            // before Dispose because a disposed source can't be cancelled.
            _tokenSource?.Cancel();
            _tokenSource?.Dispose();
            _tokenSource = null;

            if (_taskMap != null)
                lock (_taskMap)
                    foreach (var kvp in _taskMap)
                    {
                        // A set killswitch makes the task's next CheckStop kill its children and
                        // throw.
                        kvp.Value.killswitch = true;
                    }

            lock (_jobLocker)
            {
                foreach (var child in _childProcesses)
                {
                    // Kill failures, for example from a process that has already exited, are
                    // swallowed so the remaining children still get killed.
                    try
                    {
                        child.Kill();
                    }
                    catch (Exception)
                    {
                    }
                }

                _childProcesses.Clear();
            }

            if (_folderswebLogWriter is not null)
            {
                lock (_folderswebLogWriter)
                {
                    _folderswebLogWriter.Close();
                }
            }

            lblProgress.Text = string.Empty;

            progressBar.Visible = false;

            lblProgress.Visible = false;

            _progressTimer?.Dispose();
            
            UpdateProgress();
            

            // A user's stop leaves Start off while the run unwinds; btnGo_Click's finally turns
            // it on when the run has ended.
            btnGo.Enabled = !userStopped;
            btnStop.Enabled = false;

            // _endTime has to be set before ReportUsage, which sends it.
            _endTime = DateTime.Now;

            if (!userStopped)
                await ReportUsage(taskStatus);
        }

        void CheckStop(FolderswebTaskStatus taskStatus, bool throwException = true)
        {
            // With throwException false, none of the checks throw; only the timeout flag and the
            // child-killing side effects apply.
            if (closed)
                if (throwException)
                    throw new Exception("Program window closed");

            // A null token source means Stop has run or no run is active. The message
            // distinguishes a user stop from other stops.
            if (_tokenSource == null)
                if (throwException)
                    throw new Exception((_userStopped ? "Stopped by user" : "Not stopped by user"));

            if (taskStatus != null)
            {
                // Gives a task whose last update is older than the TTL a killswitch; with a TTL of
                // 5 minutes and timestamps in seconds, anything silent for over 300 seconds is
                // stopped. An auto-restart's doubled TTL counts while it is the larger.
                if (taskStatus.lastUpdateTime < Date.UnixTimestamp - Math.Max(_threadAutoKillTTLMinutes, _currentThreadAutoKillTTLMinutes) * 60)
                {
                    _threadHadTimeout = true;
                    taskStatus.killswitch = true;
                }

                if (taskStatus.killswitch)
                    lock (taskStatus.childProcesses)
                    {
                        foreach (var child in taskStatus.childProcesses)
                        {
                            try
                            {
                                child.Kill();
                            }
                            catch (Exception)
                            {
                            }
                        }

                        taskStatus.childProcesses.Clear();
                    }

                if (taskStatus.killswitch)
                    if (throwException)
                        throw new Exception("Stopped by killswitch");
            }
        }

        /// <summary>
        /// Every occurrence of _root is removed, not only a leading one. For example, with root
        /// C:\site, C:\site\a\b.html becomes \a\b.html, then /a/b.html, then a/b.html.
        /// </summary>
        string ToRelativeWebPath(string s)
        {
            // Turn backslashes into slashes and trim starting and ending slash
            return s.Replace(_root, string.Empty).Replace('\\', '/').Trim('/');
        }
    }
}
