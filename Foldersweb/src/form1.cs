/*
 * Drives the main window of a generator that turns a root folder tree into a web site. The
 * constructor loads JSON settings, starts a background thread that keeps a local Python helper
 * server alive, and starts a one-second timer that copies pending log text into the log box.
 * btnGo_Click validates the path and URL fields, saves and reloads settings, resets counters and
 * creates the database, then on the thread pool removes metadata headers whose files are gone and
 * calls GenerateIndex on the root once, or twice in fast two-pass mode. Afterwards it calls Stop,
 * stores the log in the database and may restart itself after a thread timeout. Fields such as
 * _db, _tokenSource and the counters are shared with background threads, and _db is locked around
 * each use.
 */
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Privoza.Helpers.Classes;
using Foldersweb.Database.Context;
using Foldersweb.Database.Models;
using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static Privoza.Helpers.Date;

namespace Foldersweb;

[SupportedOSPlatform("Windows")]
public partial class form1 : Form
{
	/// <summary>
	/// Shown in the window title by the constructor.
	/// </summary>
	private const string Version = "2.4.2";
	/// <summary>
	/// Site presets keyed by site name; a new entry gets root_folder, base_url and ignore_files
	/// keys, and the whole object is re-sorted by name in cbSite_SelectedValueChanged.
	/// </summary>
	private JObject _sites;
	private string[] _ignoreFiles = Array.Empty<string>();
	/// <summary>
	/// Extensions in preference order; GetRegularFiles moves files with earlier-listed extensions
	/// ahead of later-listed ones, so this must be loaded before that runs, since Array.IndexOf
	/// throws on a null array.
	/// </summary>
	private string[] _fileTypePriority;
	private string _libreOfficePortablePath;
	private bool _libreOfficeSingleInstance;
	private string _ffmpegPath;
	private string _pdftohtmlPath;
	private string _aiToPngPath;
	private string _javaPath;
	private string _htmlCompressorCommandLine;
	/// <summary>
	/// Interpreter that the constructor's helper thread uses to run the extracted server script.
	/// </summary>
	private string _pythonPath;
	private int _maxSitemapSizeMb;
	private int _maxUrlsPerSitemap;
	private int _maxSitemapsPerSite;
	private int _maxThreads;
	private int _threadAutoKillTTLMinutes;
	private int _threadNoReportTTLMinutes;
	private bool _autoRestart;
	private bool _fastIndexMode;
	private bool _twoPassMode;
	private bool _debugMode;
	private int _logLength;
	// What may not appear in the site log: control characters other than tab, CR and LF, which are escaped after it.
	private static readonly string _forbiddenRegex = "[\\x00-\\x08\\x0B\\x0C\\x0E-\\x1F\\x7F]";
	private dynamic _settingValid;
	/// <summary>
	/// Static, so it is shared by every form instance; set only in form1_FormClosed, and polled by
	/// the helper-server loop and by each run's UpdateThreads loop to end them.
	/// </summary>
	private static bool closed;
	private string[] _effectiveIgnoreFiles;
	private string _siteName;
	private string _root;
	private string _baseUrl;
	private string _template;
	/// <summary>
	/// Set around LoadJsonSettings calls so that cbSite_SelectedValueChanged ignores selection
	/// changes raised while the combo box is being refilled.
	/// </summary>
	private bool _isPopulating;
	/// <summary>
	/// True after the Stop button; it suppresses log-box refreshes in the timer and blocks the
	/// automatic restart in btnGo_Click's finally block.
	/// </summary>
	private bool _userStopped;
	/// <summary>
	/// Cleared at the start of each run; together with _autoRestart it decides whether btnGo_Click
	/// restarts itself.
	/// </summary>
	private bool _threadHadTimeout;
	private bool _started;
	/// <summary>
	/// Counts consecutive automatic restarts; capped at 2 and reset to 0 whenever a run ends
	/// without restarting.
	/// </summary>
	private int _autoRestartCount;
	/// <summary>
	/// Reset to _threadAutoKillTTLMinutes only while _autoRestartCount is 0 and doubled on each
	/// automatic restart, e.g. 30 becomes 60 and then 120 over two restarts.
	/// </summary>
	private int _currentThreadAutoKillTTLMinutes;
	/// <summary>
	/// Goes from 1 to 2 in fast two-pass mode, otherwise stays at 1; it also names the per-pass log
	/// file, Foldersweb-1.log or Foldersweb-2.log.
	/// </summary>
	private int _passCount;
	/// <summary>
	/// Replaced by each run; the UpdateThreads polling thread keeps the instance it started with
	/// and exits once this field points elsewhere. btnStop_Click does nothing while it is null.
	/// </summary>
	private CancellationTokenSource _tokenSource;
	private DBContext _db;
	private System.Windows.Forms.Timer _logTimer;
	private System.Threading.Timer _progressTimer;
	private DateTime _startTime;
	private DateTime _endTime;
	/// <summary>
	/// The timer copies _newLogText into txtLog only when these two differ, so an unchanged last
	/// message causes no redraw.
	/// </summary>
	private string _previousLogMessage = "";
	private string _previousLogMessageDisplayed = "";
	/// <summary>
	/// Full log text, built up outside the UI thread and copied to txtLog by the timer.
	/// </summary>
	private string _newLogText;
	/// <summary>
	/// Per-pass log file; it is closed under its own lock before the next pass opens a new one.
	/// </summary>
	private TextWriter _folderswebLogWriter;
	private bool _customFoldersEnabled;
	private bool _customFoldersProcessSubfoldersEnabled;
	private List<string> _customFolders = new List<string>();
	/// <summary>
	/// Guards _childJobs, to which the helper thread adds the server process once it has started.
	/// </summary>
	private object _jobLocker = new object();
	private JobObject _childJobs = new JobObject();
	private List<Process> _childProcesses = new List<Process>();
	private List<FolderswebTaskStatus> _tasks;
	/// <summary>
	/// Task status keyed by folder path, recreated per run with the root's entry added first.
	/// </summary>
	private Dictionary<string, FolderswebTaskStatus> _taskMap;
	private int _fileCreatedCount;
	private int _fileUpdatedCount;
	private int _folderProcessCount;
	private int _fileTotalCount;
	private int _folderTotalCount;
	/// <summary>
	/// Progress numerator and denominator; each pass sets the denominator to the folder count,
	/// which includes the root.
	/// </summary>
	private int _progressProcessCount;
	private int _progressTotalCount;
	/// <summary>
	/// URL lists gathered during a pass, one per kind of content, reset at the start of each pass.
	/// </summary>
	private List<string> _sitemapDocs;
	private List<string> _sitemapPdfPages;
	private List<string> _sitemapPics;
	private List<string> _sitemapVids;
	/// <summary>
	/// Mirrors txtRoot on every keystroke through txtRoot_TextChanged, so it can differ from _root,
	/// which is trimmed only when a run starts.
	/// </summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public static string RootPath { get; private set; }
	/// <summary>
	/// Converts to UTC first, then integer-divides the ticks since the Unix epoch by ticks per
	/// second, so fractions are dropped: one and nine-tenths seconds past the epoch gives 1.
	/// </summary>
	public static long DateTimeToUnixTimestamp(DateTime dateTime) => (dateTime.ToUniversalTime().Ticks - UnixEpochTicks) / TicksPerSecond;
	/// <summary>
	/// UrlPathEncode escapes the path, HtmlEncode then turns markup characters into entities, and
	/// the ampersand entity is swapped back to %26 so the result is usable inside an HTML
	/// attribute.
	/// </summary>
	private string FullUrlEncode(string s)
	{
		string encoded = HttpUtility.UrlPathEncode(s);
		// Ampersands come out percent-encoded rather than as an entity, e.g. "a&b c" becomes
		// "a&b%20c", then "a&amp;b%20c", then "a%26b%20c".
		return HtmlEncode(encoded).Replace("&amp;", "%26");
	}
	private string HtmlEncode(string s) => WebUtility.HtmlEncode(s);
	/// <summary>
	/// Returns default(T), which is null for reference types, when the file is missing; a present
	/// but malformed file throws from the deserializer.
	/// </summary>
	private T GetJson<T>(string filename)
	{
		if (File.Exists(filename))
		{
			return JsonConvert.DeserializeObject<T>(File.ReadAllText(filename));
		}
		return default;
	}
	/// <summary>
	/// Writes indented JSON through TrySaveTextFile; when a task status is given, it is stamped
	/// with the current Unix time and the file name.
	/// </summary>
	private void SaveJson(string filename, object data, FolderswebTaskStatus taskStatus)
	{
		TrySaveTextFile(filename, JsonConvert.SerializeObject(data, Formatting.Indented), taskStatus);
		if (taskStatus != null)
		{
			taskStatus.lastUpdateTime = Privoza.Helpers.Date.UnixTimestamp;
			taskStatus.lastFileWrite = filename;
		}
	}
	/// <summary>
	/// Lower-case hex, two characters per byte, so 32 characters for MD5 and 40 for the SHA1
	/// helpers below.
	/// </summary>
	private string Md5Bytes(byte[] input) => string.Concat(MD5.HashData(input).Select(x => x.ToString("x2")));
	private string Md5File(string filename)
	{
		using FileStream stream = File.OpenRead(filename);
		return string.Concat(MD5.HashData(stream).Select(x => x.ToString("x2")));
	}
	/// <summary>
	/// Hashes the UTF-8 bytes; if TryCodeBlock yields null for that conversion, the ASCII bytes are
	/// hashed instead.
	/// </summary>
	private string Md5String(string input) => string.Concat(MD5.HashData(TryCodeBlock(() => Encoding.UTF8.GetBytes(input)) ?? Encoding.ASCII.GetBytes(input)).Select(x => x.ToString("x2")));
	private string Sha1Bytes(byte[] input) => string.Concat(SHA1.HashData(input).Select(x => x.ToString("x2")));
	private string Sha1String(string input) => string.Concat(SHA1.HashData(TryCodeBlock(() => Encoding.UTF8.GetBytes(input)) ?? Encoding.ASCII.GetBytes(input)).Select(x => x.ToString("x2")));
	/// <summary>
	/// Escapes every reserved character, then restores slashes so path separators survive, e.g. "a
	/// b/c&amp;d" becomes "a%20b/c%26d", which HtmlEncode leaves unchanged.
	/// </summary>
	private string UriEncode(string s)
	{
		return HtmlEncode(Uri.EscapeDataString(s)).Replace("%2F", "/");
	}
	/// <summary>
	/// Settings are loaded before the helper thread starts because that thread reads _pythonPath.
	/// </summary>
	public form1()
	{
		InitializeComponent();
		Text = "Folder's Web " + Version + " (Create Website from Folders)";
		LoadJsonSettings(false);
		// Run "Reset WOFF Metadata Timestamps" process...
		new Thread(async () =>
		{
			bool success = false;
			Process process = null;
		
			// Extracts the embedded script to the temp folder on every start, overwriting any
			// earlier copy, and launches it without a window; it throws if the resource or the
			// process cannot be obtained.
			Func<Process> runServer = () =>
			{
				using StreamReader reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Foldersweb.reset_woff_server.py") ?? throw new InvalidOperationException("Embedded resource \"Foldersweb.reset_woff_server.py\" not found."));
				string scriptSource = reader.ReadToEnd();
				string scriptFilename = Path.Combine(Path.GetTempPath(), "foldersweb_reset_woff_server.py");
				File.WriteAllText(scriptFilename, scriptSource);
				ProcessStartInfo startInfo = new ProcessStartInfo();
				startInfo.FileName = _pythonPath;
				startInfo.Arguments = $"\"{scriptFilename}\"";
				startInfo.CreateNoWindow = true;
				return Process.Start(startInfo) ?? throw new InvalidOperationException($"Could not start \"Reset WOFF Metadata Timestamps\" process: \"{_pythonPath}\" \"{scriptFilename}\"");
			};
		
			// Checks about every three seconds until the form closes; a failed check shows a
			// blocking message box on this thread, and dismissing it starts the next attempt.
			while (!closed)
			{
				try
				{
					bool finishedStarting = false;
					
					// Starts a new server when none exists yet or the last one has exited.
					if (process == null || process.HasExited)
					{
						process = runServer();
						finishedStarting = true;
					}
		
					Thread.Sleep(3000);
					
					// An exited process may mean another instance already holds the port, so the
					// server's /monitor endpoint is asked for its script name, and success depends
					// on that reply.
					if (process?.HasExited ?? true)
					{
						success = false;
						try
						{
							using HttpClient client = new HttpClient();
							success = "foldersweb_reset_woff_server.py".Equals(await (await client.GetAsync("http://127.0.0.1:53254/monitor")).Content.ReadAsStringAsync());
						}
						catch
						{
							// The app might still be initializing or other problem occurred, so fall through.
						}
					}
					else if (finishedStarting)
					{
						lock (_jobLocker)
						{
							_childJobs.AddProcess(process);
						}
						success = true;
					}
				}
				catch
				{
					// If "Reset WOFF Metadata Timestamps" program was already running,
					// HasExited might have given a false positive.  Fall through
					// and monitor server anyway.
				}
		
				if (!success)
				{
					MessageBox.Show("Failed to run sub-process \"Reset WOFF Python Server\".\n\n1. Check \"python_path\" in Foldersweb.json.\n2. Check Python dependencies (python -m pip install brotli flask fonttools).\n3. Check other programs using port 53254.\n\nPress OK to retry running the sub-process.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
		}).Start();
		// Show log text...
		_logTimer = new System.Windows.Forms.Timer();
		// Runs on the UI thread, so it may set txtLog directly; it replaces the whole text and
		// scrolls to the end only when the last logged message has changed.
		_logTimer.Tick += (sender, e) =>
		{
			if (_userStopped)
			{
				return;
			}
			if (!_previousLogMessageDisplayed.Equals(_previousLogMessage))
			{
				lock (txtLog)
				{
					txtLog.Text = _newLogText;
					_previousLogMessageDisplayed = _previousLogMessage;
					// Move cursor to the end of the text.
					txtLog.SelectionStart = txtLog.TextLength;
					// Scroll to the caret.
					txtLog.ScrollToCaret();
				}
			}
		};
		_logTimer.Interval = 1000;
		_logTimer.Start();
	}
#pragma warning disable CA1001
	/// <summary>
	/// Checks inputs, resets run state and awaits the generation passes on the pool so the form
	/// stays responsive. The finally block re-enables Start and disables Stop on every exit,
	/// including the early returns for missing settings.
	/// </summary>
	private async void btnGo_Click(object sender, EventArgs e)
	{
		try
		{
			btnGo.Enabled = false;
			btnStop.Enabled = true;

			if (string.IsNullOrWhiteSpace(txtRoot.Text) || string.IsNullOrWhiteSpace(txtBaseURL.Text))
			{
				ErrorMessage("Please fill in Starting Path (Root) folder and Base URL settings.", "Missing settings");
				return;
			}
			if (!Directory.Exists(txtRoot.Text))
			{
				ErrorMessage("The specified Starting Path (Root) folder does not exist.", "Missing settings");
				return;
			}
			// Saving and then reloading makes the run use the values just typed; a failure in
			// either ends the click without a message.
			try
			{
				SaveJsonSettings(true, null);
				LoadJsonSettings(true);
			}
			catch
			{
				return;
			}
			_folderProcessCount = 0;
			_folderTotalCount = 0;
			_progressProcessCount = 0;
			_progressTotalCount = 0;
			_userStopped = false;
			_tokenSource = new CancellationTokenSource();
			_threadHadTimeout = false;
			txtLog.Text = string.Empty;
			_newLogText = string.Empty;
			txtUpdated.Text = string.Empty;
			tabPageUpdated.Text = "Updated (0)";
			progressBar.Visible = true;
			progressBar.Value = 0;
			lblProgress.Visible = true;
			lblProgress.Text = string.Empty;
			tabControl.SelectedTab = tabPageLog;
			_taskMap = new Dictionary<string, FolderswebTaskStatus>();
			// Top-level log lines of this run are attached to the root's status entry.
			FolderswebTaskStatus taskStatus = _taskMap[_root] = new FolderswebTaskStatus(_root);
			_started = true;
			// Exceptions are swallowed so that one failed UpdateThreads does not end the 10-second
			// polling, which ends with this run, when _tokenSource is cleared or replaced.
			CancellationTokenSource runTokenSource = _tokenSource;
			new Thread(() =>
			{
				while (!closed && _tokenSource == runTokenSource)
				{
					try
					{
						Thread.Sleep(10000);
						UpdateThreads();
					}
					catch
					{
					}
				}
			}).Start();
			try
			{
				// A new context is created on every run, and later uses lock on this instance.
				_db = new DBContext();
				// EF Core 3.1's async transaction shim fails under Mono (two ValueTask types), so the synchronous call runs on the pool.
				await Task.Run(() => _db.Database.EnsureCreated());
			}
			catch (Exception)
			{
				ErrorMessage("Cannot create internal database file, please confirm that the required DLL files for Folder's Web are present, and the Starting Path (Root) folder is accessible and writeable.", "Invalid");
				return;
			}
			Log("Begin generate", taskStatus);
			try
			{
				await Task.Run(() =>
				{
					try
					{
						// Removing the trailing slash if applicable...
						_root = ((string)Invoke(() => txtRoot.Text)).TrimEnd('\\').Trim();
						// Only backslashes are trimmed, so a trailing slash stays on the URL;
						// CanonicalURL trims slashes itself.
						_baseUrl = ((string)Invoke(() => txtBaseURL.Text)).TrimEnd('\\').Trim();
						Log("Ignore files: " + (_effectiveIgnoreFiles.Length > 0 ? string.Join(" ", _effectiveIgnoreFiles) : "<None>"), taskStatus);
						// A missing _template.html in the root throws here and ends the run
						// through the general catch below, which logs it.
						_template = File.ReadAllText(_root + @"\_template.html");
						// Update progress bar...
						_progressTimer = new(_ =>
						{
							UpdateProgress();
						}, null, 0, 1000);
						// Generate index files...
						_passCount = 1;
						// Two passes only when fast index mode and two-pass mode are both on; fast
						// mode alone gives one pass.
						while (_passCount <= ((_fastIndexMode && _twoPassMode) ? 2 : 1))
						{
							List<MetadataHeader> headers;
							// A list snapshot, so entries can be removed from the set while this
							// copy is iterated.
							lock (_db)
							{
								headers = _db.MetadataHeaders.ToList();
							}
							_folderProcessCount = 0;
							_fileTotalCount = CountFiles(_root, taskStatus);
							// The plus one counts the root itself; a root with three subfolders in
							// total gives 4.
							_folderTotalCount = CountSubFolders(_root, taskStatus) + 1;
							_progressProcessCount = 0;
                            _progressTotalCount = _folderTotalCount;
							// Clean up removed folders/files...
							foreach (MetadataHeader header in headers)
							{
                                // Header paths are stored relative to the root with forward
                                // slashes and converted to backslashes for the existence test.
                                if (!File.Exists(_root + @"\" + header.FilePath.Replace("/", "\\")))
                                {
									// Removing orphaned header entries...
                                    lock (_db)
                                    {
                                        _db.MetadataHeaders.Remove(header);
                                    }
                                }
                            }
                            lock (_db)
                            {
								// Save header deletions...
	                            _db.SaveChanges();
                            }
                            _startTime = DateTime.Now;
							_fileCreatedCount = 0;
							_fileUpdatedCount = 0;
							_sitemapDocs = new List<string>();
							_sitemapPdfPages = new List<string>();
							_sitemapPics = new List<string>();
							_sitemapVids = new List<string>();
							_tasks = new List<FolderswebTaskStatus>();
							// A normal run resets the kill timeout; an automatic restart keeps the
							// doubled value set in the finally block.
							if (_autoRestartCount == 0)
							{
								_currentThreadAutoKillTTLMinutes = _threadAutoKillTTLMinutes;
							}
							if (_folderswebLogWriter is not null)
							{
								lock (_folderswebLogWriter)
								{
									_folderswebLogWriter.Close();
								}
							}
							// Opened relative to the current working directory, not the root
							// folder.
							_folderswebLogWriter = new StreamWriter($"Foldersweb-{_passCount}.log");
							if (_twoPassMode)
							{
								// The bar colour shows which pass is running: blue for the first,
								// green for the second.
								Invoke(() => progressBar.ForeColor = progressBar.BackColor = _passCount == 1 ? System.Drawing.Color.Blue : System.Drawing.Color.Green);
							}
							// Generate index files recursively starting with root folder...
							GenerateIndex(_root, false);
							_passCount++;
						}
					}
					catch (SqliteException ex)
					{
						// Result: 1 - SQL logic error (table already exists)
						new DBContext().Database.EnsureDeleted();
						// The database has just been deleted, so the next run's EnsureCreated
						// builds it again from scratch.
						Log("Old database version or other database error occurred. Please try again, or manually delete Foldersweb.db: " + ex.GetType().Name + " " + ExpandInnerException(ex), taskStatus);
					}
					catch (Exception ex)
					{
						Log($"Processing ended: {ex.GetType().Name} - {ex.StackTrace} - {ExpandInnerException(ex)}", taskStatus);
					}
				}, _tokenSource.Token);
			}
			catch (Exception ex)
			{
				Log($"Exception occurred: {ex.GetType().Name} - {ex.StackTrace} - {ExpandInnerException(ex)}", taskStatus);
			}
			// Runs whether generation finished, failed or was cancelled.
			await Stop(false, taskStatus);
			Log("End generate", taskStatus);
			try
			{
				// Only the latest run is kept: all earlier Logs rows are removed before the single
				// new row is added.
				lock (_db)
				{
					new DBContext().Database.EnsureCreated();
					_db.Logs.RemoveRange(_db.Logs.ToList());
					_db.Logs.Add(new Log
					{
						Text = txtLog.Text,
						Updated = txtUpdated.Text
					});
					_db.SaveChanges();
				}
			}
			catch (Exception ex)
			{
				Log("Database error: " + ex.GetType().Name + " - " + ExpandInnerException(ex));
			}
		}
		finally
		{
			btnGo.Enabled = true;
			btnStop.Enabled = false;
			// At most two automatic restarts follow one click: counts 0 and 1 restart, and count 2
			// stops; a user stop or no thread timeout also prevents a restart.
			if (!_userStopped && _threadHadTimeout && _autoRestart && _autoRestartCount < 2)
			{
				_autoRestartCount++;
				_currentThreadAutoKillTTLMinutes *= 2;
				// Called directly and not awaited, so this finally block continues to
				// UpdateThreads while the new run proceeds.
				btnGo_Click(sender, e);
			}
			else
			{
				_autoRestartCount = 0;
			}
			UpdateThreads();
		}
	}
	/// <summary>
	/// Opens the link; if starting it throws, the address is shown in a message box instead.
	/// </summary>
	private void lblFulfillment_Click(object sender, EventArgs e)
	{
		try
		{
			Process.Start("https://www.vendor-home.example");
		}
		catch
		{
			MessageBox.Show("Please visit our website at https://www.vendor-home.example/", "Message");
		}
	}
	/// <summary>
	/// Same as the label above, for the other link.
	/// </summary>
	private void lblFoldersWeb_Click(object sender, EventArgs e)
	{
		try
		{
			Process.Start("https://www.product-home.example");
		}
		catch
		{
			MessageBox.Show("Please visit our website at https://www.product-home.example", "Message");
		}
	}
	/// <summary>
	/// Keeps only .zip and .rar files that have a sibling folder of the same name without the
	/// extension, e.g. photos.zip beside a folder photos; the extension test is case-sensitive.
	/// </summary>
	private string[] GetCompressedFiles(DirectoryInfo dirInfo)
	{
		var folders = dirInfo.GetDirectories()
			.Where(dir => !IsIgnored(dir.Name))
			.Select(dir => dir.Name);
		return dirInfo.GetFiles()
			.Where(file => {
				if (!IsIgnored(file.Name))
				{
					if (file.Name.EndsWith(".zip") || file.Name.EndsWith(".rar"))
					{
						return folders.Contains(Regex.Replace(file.Name, @"\.(zip|rar)$", string.Empty));
					}
				}
				return false;
			})
			.Select(file => file.Name).ToArray();
	}
	/// <summary>
	/// Needs a final dot followed by one to ten letters or digits: "a.tar.gz" gives "gz", while
	/// "notes.txt~" and "README" give an empty string.
	/// </summary>
	private string GetExtension(string filename)
	{
		return Regex.IsMatch(filename, @"\.[A-Za-z0-9]{1,10}$") ? filename.Split('.').Last().ToLower() : string.Empty;
	}
	private string[] GetFiles(DirectoryInfo dirInfo)
	{
		return dirInfo.GetFiles()
			.Where(file => !IsIgnored(file.Name))
			.Select(file => file.Name).ToArray();
	}
	/// <summary>
	/// Sorted with the default string comparer, unlike GetFiles, which keeps file-system order.
	/// </summary>
	private string[] GetFolders(DirectoryInfo dirInfo)
	{
		return dirInfo.GetDirectories()
			.Where(dir => !IsIgnored(dir.Name))
			.Select(dir => dir.Name).Order().ToArray();
	}
	private string[] GetRegularFiles(DirectoryInfo dirInfo, bool fullPaths)
	{
		// Files with the same name as an archive (zip or rar) will be ignored, especially when they are still being extracted.
		var folders = dirInfo.GetDirectories()
			.Where(dir => !IsIgnored(dir.Name))
			.Select(dir => dir.Name);
		// The same archive test as GetCompressedFiles, inverted: photos.zip is left out when a
		// folder photos exists beside it.
		var files = dirInfo.GetFiles()
			.Where(file => !IsIgnored(file.Name) && !folders.Contains(Regex.Replace(file.Name, @"\.(zip|rar)$", string.Empty)))
			.Select(file => fullPaths ? file.FullName : file.Name).ToArray();
		// Prioritize certain file types based on the order they appear in the array...
		for (int i = 0; i < files.Length; i++)
		{
			string filename = files[i];
			string extension = GetExtension(filename);
			int extensionIndex = Array.IndexOf(_fileTypePriority, extension);
			if (extensionIndex >= 0)
			{
				for (int j = 0; j < i; j++)
				{
					string x = files[j];
					string extensionX = GetExtension(x);
					int extensionXIndex = Array.IndexOf(_fileTypePriority, extensionX);
					if (extensionXIndex > extensionIndex)
					{
						// File in right place, so move existing file further back in array to a safer place...
						var temp = files[j];
						files[j] = files[i];
						files[i] = temp;
					}
				}
			}
		}
		return files;
	}
	/// <summary>
	/// Full paths of regular files whose extension is in the fixed list, leaving out any file named
	/// robots.txt.
	/// </summary>
	private string[] GetTextFiles(DirectoryInfo dirInfo)
	{
		List<string> textFiles = new List<string>();
		string[] textFileExtensions = "bas,c,cc,cpp,cs,csv,cxx,doc,docx,epub,gpx,h,hpp,htm,html,hwp,java,kml,kmz,odp,ods,odt,pdf,pl,ppt,pptx,ps,py,rtf,tex,txt,wap,wml,xls,xlsx,xml".Split(',');
		textFiles.AddRange(GetRegularFiles(dirInfo, true));
		textFiles = textFiles
			.Where(filename => textFileExtensions.Contains(GetExtension(filename)) && Path.GetFileName(filename) != "robots.txt").ToList();
		return textFiles.ToArray();
	}
	/// <summary>
	/// Matches page files such as report-3.html for pdfFileNameOnly "report"; the name is
	/// regex-escaped and the page number may have any number of digits.
	/// </summary>
	private string[] GetPdfPageFiles(DirectoryInfo dirInfo, bool fullPaths, string pdfFileNameOnly)
	{
		List<string> files = new();
		foreach (FileInfo file in dirInfo.GetFiles())
		{
			if (Regex.IsMatch(file.Name, "^" + Regex.Escape(pdfFileNameOnly) + @"-\d+.html$"))
			{
				files.Add((fullPaths ? file.FullName : file.Name));
			}
		}
		return files.ToArray();
	}
	/// <summary>
	/// A folder that cannot be read counts as empty, because any exception returns true.
	/// </summary>
	private bool IsEmpty(string folder)
	{
		try
		{
			DirectoryInfo dirInfo = new DirectoryInfo(folder);
			string[] files = GetRegularFiles(dirInfo, false);
			string[] folders = GetFolders(dirInfo);
			return files.Length == 0 && folders.Length == 0;
		}
		catch
		{
			return true;
		}
	}
	/// <summary>
	/// Joins base URL and relative path with one slash, then adds a trailing slash for anything
	/// that is not an existing file, so folders end in a slash and files do not.
	/// </summary>
	private string CanonicalURL(string fileOrFolder) => FullUrlEncode((_baseUrl.TrimEnd('/') + "/" + ToRelativeWebPath(fileOrFolder)).TrimEnd('/') + (!File.Exists(fileOrFolder.Replace("/", "\\")) ? "/" : string.Empty));
	/// <summary>
	/// Settings are saved whenever focus leaves the field; save errors are ignored.
	/// </summary>
	private void txtBaseURL_Leave(object sender, EventArgs e)
	{
		try
		{
			SaveJsonSettings(true, null);
		}
		catch
		{

		}
	}
	/// <summary>
	/// Same save-on-leave as the base URL field.
	/// </summary>
	private void txtRoot_Leave(object sender, EventArgs e)
	{
		try
		{
			SaveJsonSettings(true, null);
		}
		catch
		{

		}
	}
	private void txtRoot_TextChanged(object sender, EventArgs e)
	{
		RootPath = txtRoot.Text;
	}
	/// <summary>
	/// For "Add new site...", a blank answer puts the selection back on the current site, while an
	/// existing name returns without changing anything, including the selection.
	/// </summary>
	private void cbSite_SelectedValueChanged(object sender, EventArgs e)
	{
		if (_isPopulating || cbSite.SelectedItem == null)
		{
			return;
		}
		if (cbSite.SelectedItem.Equals("Add new site..."))
		{
			string newSite = Interaction.InputBox("Please enter new site name:", "Add new site");

			// Duplicate site name
			if (_sites.ContainsKey(newSite))
			{
				return;
			}
			if (!string.IsNullOrWhiteSpace(newSite))
			{
				_sites[newSite] = new JObject
				{
					new JProperty("root_folder", string.Empty),
					new JProperty("base_url", string.Empty),
					new JProperty("ignore_files", new JArray())
				};
				// Sort all sites by name.
				_sites = new JObject(_sites.Properties().OrderBy(p => p.Name));
				// The combo box is refilled before _siteName switches; loading under _isPopulating
				// keeps this handler from re-entering, and the save writes the new site out.
				PopulateSites();
				_siteName = newSite;
				_isPopulating = true;
				LoadJsonSettings(false);
				_isPopulating = false;
				SaveJsonSettings(true, null);
			}
			cbSite.SelectedItem = _siteName;
		}
		else if (cbSite.SelectedItem != null)
		{
			// Any other site loads its settings with re-entry blocked, then fills the fields.
			_isPopulating = true;
			LoadJsonSettings(false);
			_isPopulating = false;
			PopulateSite();
		}
	}
	private void form1_FormClosed(object sender, FormClosedEventArgs e)
	{
		closed = true;
	}
	/// <summary>
	/// The values are copied back however the dialog was closed, since its result is not checked.
	/// </summary>
	private void mnuCustomFoldersSet_Click(object sender, EventArgs e)
	{
		using CustomFoldersForm form = new CustomFoldersForm();
		form.CustomFolders = _customFolders;
		form.IsCustomFoldersEnabled = _customFoldersEnabled;
		form.IsProcessSubfoldersEnabled = _customFoldersProcessSubfoldersEnabled;
		form.ShowDialog();
		_customFolders = form.CustomFolders;
		_customFoldersEnabled = form.IsCustomFoldersEnabled;
		_customFoldersProcessSubfoldersEnabled = form.IsProcessSubfoldersEnabled;
	}
	/// <summary>
	/// Does nothing until a run has created a token source. Both buttons are disabled here, and
	/// btnGo_Click's finally block is what re-enables Start.
	/// </summary>
	private async void btnStop_Click(object sender, EventArgs e)
	{
		if (_tokenSource is not null)
		{
			Log("User stopped");
			btnGo.Enabled = false;
			btnStop.Enabled = false;
			_userStopped = true;
			await Stop(_userStopped);
		}
	}
#pragma warning restore CA1001
}
