/*
 * Part of the main form: it saves per-site and global settings to a JSON file, checks at load for
 * a newer release, buffers log text and the updated-file list for the UI, refreshes the progress
 * bar and thread grid, and wraps child-process starts and retried file deletes and writes. Worker
 * code can call Log and LogFile from any thread. Log only appends to _newLogText under the
 * _logTimer lock, while LogFile, UpdateProgress and UpdateThreads move onto the UI thread with
 * Invoke. Shared state includes the task lists _tasks and _taskMap, the _childProcesses list
 * guarded by _jobLocker, and the created and updated counters, which are incremented with
 * Interlocked. PopulateSite sets _siteName before it calls LoadJsonSettings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using Privoza.Helpers;
using Foldersweb.Database.Context;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Foldersweb
{
    public partial class form1 : Form
	{
		#region "  Globals,Constructors  "

		/// <summary>
		/// Writes the current site's fields back into _sites and then saves the whole settings
		/// object. When no site is named or the root box is empty, _sites is left unchanged and
		/// only the global values are saved.
		/// </summary>
		private void SaveJsonSettings(bool showErrorMessage = true, FolderswebTaskStatus taskStatus = null)
		{
			if (!string.IsNullOrWhiteSpace(_siteName) && !string.IsNullOrWhiteSpace(txtRoot.Text))
			{
				foreach (var site in _sites)
				{
					// A root folder already used by another site stops the save. The exception is
					// thrown whether or not the message box is shown, so callers passing false
					// still have to catch it.
					if (!site.Key.Equals(_siteName) && site.Value["root_folder"]!.Value<string>().Equals(txtRoot.Text))
					{
                        if (showErrorMessage)
						{
                            ErrorMessage("Duplicate Starting Path (Root) folder detected." +
                                "\n\nCurrent site: " + _siteName +
                                "\nDuplicate site: " + site.Key +
                                "\n\nFolder: " + txtRoot.Text, "Starting Path (Root) folder");
                        }
                        throw new Exception("Duplicate Starting Path (Root) folder detected");
					}
				}

				// Replaces the site's entry as a whole, so any other keys stored under it are
				// dropped.
				_sites[_siteName] = new JObject(
					new JProperty("root_folder", txtRoot.Text),
					new JProperty("base_url", txtBaseURL.Text),
					new JProperty("ignore_files", _ignoreFiles));
            }

            // The names are the ones LoadJsonSettings reads.
            SaveJson("Foldersweb.json", new
			{
				sites = _sites,
				filetype_priority = _fileTypePriority,
				libreoffice_portable_path = _libreOfficePortablePath,
				libreoffice_single_instance = _libreOfficeSingleInstance,
				ffmpeg_path = _ffmpegPath,
                pdftohtml_path = _pdftohtmlPath,
                aitopng_path = _aiToPngPath,
                java_path = _javaPath,
                html_compressor = _htmlCompressorCommandLine,
				python_path = _pythonPath,
				max_sitemap_size_mb = _maxSitemapSizeMb,
				max_urls_per_sitemap = _maxUrlsPerSitemap,
				max_sitemaps_per_site = _maxSitemapsPerSite,
                max_threads = _maxThreads,
				thread_ttl = _threadAutoKillTTLMinutes,
				thread_noreport_ttl = _threadNoReportTTLMinutes,
				auto_restart = _autoRestart,
				fast_index_mode = _fastIndexMode,
				two_pass_mode = _twoPassMode,
				debug_mode = _debugMode,
				log_length = _logLength
			}, taskStatus
			);
		}

		#endregion

		#region "  Form  "

		private async void form1_Load(object sender, EventArgs e)
		{
            lblVersion.Text = "Current version: " + form1.Version + ", checking if there is new version available.";

            var latestVersion = string.Empty;

            var latestVersionText = string.Empty;

			// Any failure of the request, the read or the number parsing falls into the empty
			// catch. That leaves latestVersionText empty, so the fallback text at the end is
			// shown.
			try
			{
				using (var http = new HttpClient())
				{
					var resp = await http.GetAsync("https://downloads.example/foldersweb/version");
					var content = await resp.Content.ReadAsStringAsync();

					latestVersion = content.Trim();

					if (form1.Version.Equals(latestVersion))
					{
						latestVersionText = "You have the latest version of Folder's Web.";
					}
					else
					{
						if (!string.IsNullOrWhiteSpace(latestVersion))
						{
							// Versions are compared by removing the dots and parsing the result as
							// integers; for example, 2.1.5 becomes 215 and 2.1.4 becomes 214. A
							// remote number lower than the running one is reported as a beta
							// build.
							if (int.Parse(latestVersion.Replace(".", string.Empty)) < int.Parse(form1.Version.Replace(".", string.Empty)))
							{
								latestVersionText = "You are running a beta version of Folder's Web.";
							}
							else
							{
								latestVersionText = "New version " + latestVersion + " available, please click here or visit www.downloads.example to download.";
								lblVersion.BackColor = Color.FromArgb(240, 239, 106);
								// The click handler opens the download through the shell, and
								// TryCodeBlock swallows any failure to start it.
								lblVersion.Click += (o, p) =>
								{
									TryCodeBlock(() => Process.Start(new ProcessStartInfo("https://downloads.example/foldersweb/Foldersweb.zip") { UseShellExecute = true }));
								};
							}
						}
					}
				}
			}
			catch
			{
			}

			latestVersionText = string.IsNullOrWhiteSpace(latestVersionText) ? "Unable to find latest version, visit www.downloads.example to check for newer version than v" + form1.Version + "." : latestVersionText;

			lblVersion.Text = latestVersionText;
		}

		#endregion

		#region "  Functions for Logging  "

		/// <summary>
		/// Joins the message of the exception and of each inner exception, one per line, outermost
		/// first.
		/// </summary>
		private static string ExpandInnerException(Exception e)
		{
			var sb = new StringBuilder();

			for (var exception = e; exception != null; exception = exception.InnerException)
			{
				sb.AppendLine(exception.Message);
			}

			return sb.ToString();
		}

		private void Log(string message = "", FolderswebTaskStatus taskStatus = null)
		{
			// While a run is in progress, every log call first goes through CheckStop.
			if (_started)
			{
				CheckStop(null, true);
			}

			message = message.Trim();

			// An empty message is skipped when the previous message was also empty.
			if ("".Equals(message) && "".Equals(_previousLogMessage))
			{
				return;
			}

			// The task status is stamped even after the user stops, so UpdateThreads does not
			// prune the task as silent.
			if (taskStatus != null)
			{
				taskStatus.lastUpdateTime = Date.UnixTimestamp;
				taskStatus.lastMessage = message;
			}

			if (_userStopped)
			{
				return;
			}

			// Keeps only the last _logLength characters. With _logLength 10 and a 14-character
			// buffer, Substring(4, 10) keeps the tail, which may begin mid-line; the text is then
			// trimmed and given a single trailing CRLF.
			lock (_logTimer)
			{
				var log = _newLogText + message + "\r\n";

				_newLogText = log.Substring(Math.Max(0, log.Length - _logLength), Math.Min(_logLength, log.Length)).Trim() + "\r\n";

				_previousLogMessage = message;
			}
		}

		private void LogFile(string file, FolderswebTaskStatus taskStatus)
		{
			if (_started)
			{
				CheckStop(null, true);
			}

			if (taskStatus != null)
			{
				taskStatus.lastUpdateTime = Date.UnixTimestamp;
				taskStatus.lastFileWrite = file;
			}

			// Leading slashes are removed so the path combines under _root as a relative path.
			file = file.Trim().TrimStart('/');

			if (string.IsNullOrWhiteSpace(file))
			{
				return;
			}

			// A path that already exists under _root, or a deletion, is counted as updated, and any
			// other path as created.
			if (file.EndsWith(" - Deleted") || System.IO.File.Exists(Path.Combine(_root, file.Replace("/", "\\"))))
			{
				Interlocked.Increment(ref _fileUpdatedCount);
			}
			else
			{
				Interlocked.Increment(ref _fileCreatedCount);
			}

			// Invoke blocks the worker until the append is done on the UI thread. A trailing
			// index.html is cut, so docs/index.html is listed as docs/.
			Invoke(new System.Action(() =>
			{
				if (txtUpdated.Text.Length > 0)
				{
					txtUpdated.AppendText("\r\n");
				}

				var filename = Regex.Replace(file, "index\\.html$", string.Empty) ?? "";
				txtUpdated.AppendText(filename);
			}));
		}

		private void UpdateProgress()
		{
			try
			{
				Invoke(new System.Action(() =>
				{
					// Any exception here, such as a progress value outside the bar's range, is
					// swallowed so the calling thread is not interrupted.
					try
					{
						progressBar.Maximum = _progressTotalCount;
						progressBar.Value = _progressProcessCount;

						// Remaining time is projected linearly as elapsed × total / processed,
						// minus elapsed. For example, 25 of 100 items done in 60 s gives 240 − 60
						// = 180 s left; with nothing processed yet it is 0.
						var estimateSecondsLeft = _progressProcessCount > 0 ? (int)((double)_progressTotalCount / _progressProcessCount * (DateTime.Now - _startTime).TotalSeconds) - (int)(DateTime.Now - _startTime).TotalSeconds : 0;

						var timeUsed = (DateTime.Now - _startTime);

						string eta = $"{(int)((double)_progressProcessCount / _progressTotalCount * 100)}% ({timeUsed:hh\\:mm\\:ss} / {new TimeSpan(0, 0, 0, estimateSecondsLeft):hh\\:mm\\:ss})";

						tabPageUpdated.Text = $"Updated ({_fileCreatedCount + _fileUpdatedCount})";
						lblProgress.Text = eta;
					}
					catch { }
				}));
			}
			catch { }
		}

		private void UpdateThreads()
		{
			try
			{
				List<object> dgRows = new List<object>();

				if (_tasks != null)
				{
					lock (_tasks)
					{
						// Drops tasks whose last update is at least _threadNoReportTTLMinutes old.
						// With a TTL of 5, a task silent for 300 seconds is removed.
						_tasks.RemoveAll((taskStatus) => Date.UnixTimestamp - taskStatus.lastUpdateTime >= _threadNoReportTTLMinutes * 60);
					}
				}

				if (_taskMap != null)
				{
					lock (_taskMap)
					{
						foreach (var taskStatus in _taskMap.Values)
						{
							lock (taskStatus.childTasks)
							{
								taskStatus.childTasks.RemoveAll((taskStatus) => Date.UnixTimestamp - taskStatus.lastUpdateTime >= _threadNoReportTTLMinutes * 60);
							}
						}

						// Rows are built only while running, ordered by most recent update and
						// numbered from 1. When stopped, the grid is bound to an empty list.
						if (_started)
						{
							dgRows = _taskMap.Values.OrderByDescending((taskStatus) => taskStatus.lastUpdateTime).Select((taskStatus, i) => new
							{
								N = i + 1,
								taskStatus.path,
								LastUpdated = DateTimeOffset.FromUnixTimeSeconds(taskStatus.lastUpdateTime).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
								taskStatus.currentActivity,
								taskStatus.currentIndexingFile,
								taskStatus.lastMessage,
								taskStatus.lastFileWrite,
								Done = taskStatus.indexingTaskDone,
							}).ToList<object>();
						}
					}
				}

				lock (_jobLocker)
				{
					// The index steps back after RemoveAt so the element shifted into this slot is
					// not skipped. A process whose HasExited throws is dropped as well.
					for (var i = 0; i < _childProcesses.Count; i++)
					{
						try
						{
							if (_childProcesses[i].HasExited)
							{
								_childProcesses.RemoveAt(i--);
							}
						}
						catch (Exception)
						{
							_childProcesses.RemoveAt(i--);
						}
					}
				}

				// Uses dynamic because the rows are anonymous objects; Done is true for tasks
				// whose indexing is finished.
				var busyCount = dgRows.Count((dynamic row) => !row.Done);

				Invoke(new System.Action(() =>
				{
					try
					{
						// The scroll position is captured before rebinding and restored
						// afterwards. The row index is restored only if that row still exists and
						// is visible.
						var horizontalScrollingOffset = dgThreads.HorizontalScrollingOffset;
						var firstDisplayedScrollingRowIndex = dgThreads.FirstDisplayedScrollingRowIndex;

						dgThreads.DataSource = dgRows;

						dgThreads.HorizontalScrollingOffset = horizontalScrollingOffset;

						if (firstDisplayedScrollingRowIndex >= 0 && firstDisplayedScrollingRowIndex < dgThreads.RowCount && dgThreads.Rows[firstDisplayedScrollingRowIndex].Visible)
						{
							dgThreads.FirstDisplayedScrollingRowIndex = firstDisplayedScrollingRowIndex;
						}

						tabThreads.Text = $"Threads ({busyCount})";
					}
					catch { }
				}));
			}
			catch { }
		}

		private void ErrorMessage(string message, string title)
		{
			MessageBox.Show(message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}

		private void PopulateSites()
		{
			// _isPopulating stays set while the combo box is rebuilt and a site is loaded.
			_isPopulating = true;

			cbSite.Items.Clear();

			foreach (var site in _sites)
			{
				cbSite.Items.Add(site.Key);
			}

			// The "Add new site..." entry is added after all sites, so it is always the last item.
			cbSite.Items.Add("Add new site...");

			// Selects the first site only when nothing is selected and at least one site exists,
			// and loads that site through PopulateSite.
			if (cbSite.SelectedIndex == -1 && _sites.Properties().Count() > 0)
			{
				cbSite.SelectedIndex = 0;
				PopulateSite();
			}

			// _siteName becomes null if nothing ends up selected.
			_siteName = cbSite.SelectedItem?.ToString();

			_isPopulating = false;
		}

		private void PopulateSite()
		{
			// Needs a selected item; otherwise ToString on a null SelectedItem throws.
			_siteName = cbSite.SelectedItem.ToString();

			_isPopulating = true;

			LoadJsonSettings(false);

			_isPopulating = false;

			try
			{
				// The first Logs row supplies both the log text and the updated list. Any database
				// failure clears both boxes and the buffer instead.
				using (var ctx = new DBContext())
				{
					txtLog.Text = ctx.Logs.FirstOrDefault()?.Text ?? string.Empty;
					// Seeding _newLogText from the stored log makes later Log calls append to it.
					_newLogText = txtLog.Text;

					txtUpdated.Text = ctx.Logs.FirstOrDefault()?.Updated ?? string.Empty;
				}
			}
			catch
			{
				txtLog.Text = string.Empty;
				_newLogText = string.Empty;

				txtUpdated.Text = string.Empty;
			}
		}

		private void mnuOptionsClearDatabase_Click(object sender, EventArgs e)
		{
			if (Interaction.MsgBox("Clear database for current site?\n\nThis will remove all the processing history for the current site, and cause all files to be re-processed.", MsgBoxStyle.OkCancel | MsgBoxStyle.Critical | MsgBoxStyle.Question, "Clear database") == MsgBoxResult.Ok)
			{
				using DBContext context = new DBContext();
				// Deletes the whole database that DBContext connects to.
				context.Database.EnsureDeleted();
			}
		}

		private void mnuOptionsClearThreads_Click(object sender, EventArgs e)
		{
			if (!_started)
			{
				MessageBox.Show("Folder's Web process is not running, so there are no threads to clear.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else
			{
				if (Interaction.MsgBox("Clear threads?", MsgBoxStyle.OkCancel | MsgBoxStyle.Critical | MsgBoxStyle.Question, "Clear threads") == MsgBoxResult.Ok)
				{
					if (_tasks != null)
					{
						lock (_tasks)
						{
							_tasks.Clear();
						}
					}

					if (_taskMap != null)
					{
						lock (_taskMap)
						{
							foreach (var taskStatus in _taskMap.Values)
							{
								lock (taskStatus.childTasks)
								{
									taskStatus.childTasks.Clear();
								}
							}
						}
					}
				}
			}

			// Runs in every branch, so the grid is refreshed even when nothing was cleared.
			UpdateThreads();
		}

		#endregion

		#region "  Functions for Processing  "

		private Process StartProcess(FolderswebTaskStatus taskStatus, string filename, string arguments)
		{
			// Starting and registering happen under _jobLocker, so UpdateThreads never sees the
			// list half-updated. Each process is added to _childJobs and _childProcesses, and also
			// to the task's own list when a task is given.
			lock (_jobLocker)
			{
				var process = Process.Start(new ProcessStartInfo { FileName = filename, Arguments = arguments, CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });

				_childJobs.AddProcess(process);

				_childProcesses.Add(process);

				if (taskStatus != null)
				{
					taskStatus.childProcesses.Add(process);
				}

				return process;
			}
		}

		/// <summary>
		/// Runs the program to its end and gives what it wrote to standard output.
		/// </summary>
		private string ExecuteCommandLine(string filename, string arguments)
		{
			using var process = StartProcess(null, filename, arguments);
			// Standard output is read to the end before WaitForExit, and the process is disposed
			// when the method returns.
			var output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return output;
		}

		#endregion

		#region "  Functions for General Purpose  "

		/// <summary>
		/// Returns default(T) on any exception, for example null when the delegate returns a
		/// Process.
		/// </summary>
		private static T TryCodeBlock<T>(Func<T> func)
		{
			try
			{
				return func();
			}
			catch
			{
				return default;
			}
		}
		
		private void TryDelete(string filename, FolderswebTaskStatus taskStatus)
		{
			// Retries once a second with no limit until the delete succeeds. A missing file counts
			// as success, because File.Delete does not throw for it.
			while (true)
			{
				try
				{
					System.IO.File.Delete(filename);

					// .tmp files are deleted silently. Other files are reported with a " -
					// Deleted" suffix, which LogFile counts as updated.
					if (!filename.EndsWith(".tmp"))
					{
						LogFile(filename + " - Deleted", taskStatus);
					}

					break;
				}
				catch
				{
					Log("Failed to delete \"" + filename + "\", retrying", taskStatus);
					Thread.Sleep(1000);
				}
			}
		}

		public void TrySaveTextFile(string filename, string data, FolderswebTaskStatus taskStatus)
		{
			// Makes up to 10 attempts, one second apart. After the last failure it only logs and
			// returns, so callers cannot tell from the method itself whether the file was written.
			for (var i = 1; i <= 10; i++)
			{
				try
				{
					System.IO.File.WriteAllText(filename, data);

					return;
				}
				catch (Exception e)
				{
					Thread.Sleep(1000);

					Log($"{e.GetType().Name} - Failed to save \"{filename}\", try {i}/10 - {ExpandInnerException(e)}", taskStatus);
				}
			}

			Log("TrySaveTextFile() - Could not save \"" + filename + "\"", taskStatus);
		}
		#endregion

	}
}
