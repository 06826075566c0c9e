/*
 * Walks a folder tree and writes an index.html for each folder from a shared template and optional
 * per-folder fragment files. At the root it also writes XML and HTML sitemaps for everything
 * collected. GenerateIndex calls itself for each subfolder, either inline or on a Task limited by
 * _maxThreads, and each call returns the folders it indexed, the text files it found and PDF-page
 * entries, which the parent merges under locks. Progress for each folder lives in a
 * FolderswebTaskStatus kept in _taskMap while the call runs, and a watchdog thread reports folders
 * that stall. Only the call for _root builds sitemaps, after all descendant work has finished.
 */
using C_Centauri;
using Privoza.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Array = System.Array;

namespace Foldersweb
{
	public partial class form1 : Form
	{
		/// <summary>
		/// Indexes one folder, then its subfolders, and returns three lists: indexed folder paths,
		/// text files, and PDF-page entries from descendants. descendantOfCustomFolder is true when
		/// some ancestor was in _customFolders, and it controls whether this folder counts as
		/// inside a custom branch.
		/// </summary>
		private Tuple<IList<string>, IList<string>, IList<string>> GenerateIndex(string parent, bool descendantOfCustomFolder)
		{
			// Checks for a stop request before any work. The same check is repeated inside every
			// long loop below, so a stop is noticed within one step or one 500 ms or 1000 ms wait.
			CheckStop(null, true);
			// A parallel parent has usually already put a status for this path into _taskMap. It
			// is reused so the parent's childTasks entry and this call update the same object. A
			// status is created only when none is present, as at the root.
			FolderswebTaskStatus taskStatus1 = _taskMap.GetValueOrDefault(parent) ?? (_taskMap[parent] = new FolderswebTaskStatus(parent));
			taskStatus1.currentActivity = "Starting";
			List<string> inFolders = new List<string>();
			List<string> inFiles = new List<string>();
			List<string> pdfPageFiles = new List<string>();
			string parentCanonicalUrl = CanonicalURL(parent).ToLower();
			// Exact string comparison, so a custom folder only matches when its stored path is
			// spelled exactly like parent.
			bool isCustomFolder = _customFolders.Any(key => key == parent);
			string relativeWebPath = ToRelativeWebPath(parent);
			bool isFPath = "f".Equals(relativeWebPath) || relativeWebPath.StartsWith("/f");
			// A folder is skipped when custom folders are on, it is not itself custom, and it
			// either has no custom ancestor or subfolder processing is off. A path under "f" is
			// always skipped. Skipping only affects this folder's own page, because subfolders are
			// still walked below unless the path is under "f".
			bool ignoreFolder = (_customFoldersEnabled && !isCustomFolder && (!descendantOfCustomFolder || !_customFoldersProcessSubfoldersEnabled)) || isFPath;
			DirectoryInfo parentInfo = new DirectoryInfo(parent);
			// Under "f" the folder list is empty, so the walk stops there entirely.
			string[] folders = isFPath ? new string[0] : GetFolders(parentInfo);
			// An ignored folder writes no index.html, is not added to inFolders and contributes no
			// text files. Its watchdog is never started, so indexingTaskDone is set directly.
			if (ignoreFolder)
			{
				Log("Ignoring folder: " + parent, taskStatus1);
				taskStatus1.indexingTaskDone = true;
			}
			else
			{
				try
				{
					taskStatus1.currentActivity = "Indexing";
					// Interlocked is used because sibling calls run on pool threads and update the
					// same counters.
					Interlocked.Increment(ref _folderProcessCount);
					Interlocked.Increment(ref _progressProcessCount);
					// The watchdog wakes every 5 s until indexingTaskDone turns true. It logs only
					// when lastUpdateTime is at least 60 s old. The outer finally sets the flag,
					// so the thread ends even when indexing throws.
					taskStatus1.watchdog = new Thread(() =>
					{
						while (!taskStatus1.indexingTaskDone)
						{
							Thread.Sleep(5000);
							if (Date.UnixTimestamp - taskStatus1.lastUpdateTime >= 60)
								Log("Still busy with \"" + taskStatus1.name + "\": " + taskStatus1.currentActivity, null);
						}
					});
					taskStatus1.watchdog.Start();
					// Strips leading and trailing slashes. For "/a/b/", webPath is "a/b", the
					// segments are ["a","b"] and lastWebPathSegment is "b". At the root all three
					// are empty.
					string webPath = Regex.Replace(ToRelativeWebPath(parentInfo.FullName), "(^/+)|(/+$)", string.Empty);
					string[] webPathSegments = webPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
					string lastWebPathSegment = webPathSegments.Length != 0 ? webPathSegments.Last() : string.Empty;
					string html = string.Empty;
					bool reindex = true;
					List<string> filesIndexed = new List<string>();
					// The loop repeats the whole page build while the file indexer asks for
					// another pass. Files are listed again each time, but the folders array stays
					// the one read before the loop.
					while (reindex)
					{
						CheckStop(taskStatus1, true);
						reindex = false;
						// Each pass lists the folder anew, so the site log gets the last pass's files once.
						filesIndexed.Clear();
						++taskStatus1.reindexCount;
						Array.Sort<string>(folders);
						Log("\n", null);
						Log("Indexing folder: " + parent, taskStatus1);
						CheckStop(taskStatus1, true);
						string[] compressedFiles = GetCompressedFiles(parentInfo);
						string[] regularFiles = GetRegularFiles(parentInfo, false);
						// Text files go straight into inFiles for the searchable-text sitemap. The
						// Contains test keeps a file from being added twice across reindex passes.
						foreach (string textFile in GetTextFiles(parentInfo))
						{
							if (!inFiles.Contains(textFile))
								inFiles.SafeAdd(textFile);
						}
						Array.Sort<string>(compressedFiles);
						Array.Sort<string>(regularFiles);
						Log("Compressed listable files found: " + (compressedFiles.Length != 0 ? "\"" + string.Join("\" \"", compressedFiles) + "\"" : "<None>"), taskStatus1);
						Log("Regular listable files found: " + (regularFiles.Length != 0 ? "\"" + string.Join("\" \"", regularFiles) + "\"" : "<None>"), taskStatus1);
						Log("Subfolders found in \"" + parent + "\": " + (folders.Length != 0 ? "\"" + string.Join("\" \"", folders) + "\"" : "<None>"), taskStatus1);
						// Trimmed here so every fragment, log and output path below gets exactly
						// one backslash. The trimmed value is also what gets added to inFolders
						// and removed from _taskMap.
						parent = parent.TrimEnd('\\');
						// Each optional fragment is wrapped in begin/end HTML comments. A missing
						// file becomes a single "blank" marker, so the page always shows which
						// source was used.
						string header = File.Exists(parent + "\\_header.html") ? "<!-- Header: begin -->" + File.ReadAllText(parent + "\\_header.html") + "<!-- Header: end -->" : "<!-- Header: blank -->";
						string footer = File.Exists(parent + "\\_footer.html") ? "<!-- Footer: begin -->" + File.ReadAllText(parent + "\\_footer.html") + "<!-- Footer: end -->" : "<!-- Footer: blank -->";
						string content = File.Exists(parent + "\\_content.html") ? "<!-- Content: begin -->" + File.ReadAllText(parent + "\\_content.html") + "<!-- Content: end -->" : "<!-- Content: blank -->";
						bool navigationFileExists = File.Exists(parent + "\\_navigation.html");
						// Without _navigation.html, a nested breadcrumb is built from the web
						// path. Each step wraps the list so far inside the next segment's <li>.
						// For ["a","b"], the outer <li> links the canonical URL of "a/b/" and holds
						// the <li> for "a/".
						// At the root there are no segments, so the result is empty and the "list
						// empty" marker is used.
						string navigation = navigationFileExists ? File.ReadAllText(parent + "\\_navigation.html") : webPathSegments.Aggregate(new string[2]
						{
	  string.Empty,
	  string.Empty
						}, (current, segment) =>
						{
							current[0] += segment + "/";
							current[1] = "<li class=\"folder\">\r\n<a href=\"" + CanonicalURL(current[0]) + "\">" + HtmlEncode(segment) + "</a>\r\n" + current[1] + "</li>\r\n";
							return current;
						})[1];
						bool navigationBlank = string.IsNullOrWhiteSpace(navigation);
						// index.log is written only in debug mode. Outside debug mode any leftover
						// log from an earlier debug run is deleted, so it cannot be served with
						// the site.
						StreamWriter debug = null;
						if (!_debugMode && File.Exists(parent + "\\index.log"))
							TryDelete(parent + "\\index.log", taskStatus1);
						// The writer opens lazily in append mode on the first debug message. A
						// pass that logs nothing creates no file, and the finally block below
						// closes whatever was opened.
						Action<string> DebugLog = message =>
						{
							if (!_debugMode)
								return;
							if (debug == null)
								debug = new StreamWriter(parent + "\\index.log", true);
							debug.WriteLine(message);
						};
						bool linksFileExists = File.Exists(parent + "\\_links.html");
						StringBuilder stringBuilder = new StringBuilder();
						try
						{
							// _links.html replaces both the generated folder list and all file
							// indexing. No FileIndexer runs, so filesIndexed stays empty and
							// reindex stays false, meaning this pass is the last.
							if (linksFileExists)
								stringBuilder.Append(File.ReadAllText(parent + "\\_links.html"));
							else
							{
								if (_debugMode)
									DebugLog("Subfolders:" + Environment.NewLine + string.Join(Environment.NewLine, folders) + Environment.NewLine);
								// Folder links are appended in sorted order before any file
								// entries. A failure on one folder is logged and that folder is
								// left out, and the rest of the list still builds.
								folders.Aggregate(stringBuilder, delegate (StringBuilder current, string item)
								{
									try
									{
										DirectoryInfo directoryInfo = new DirectoryInfo(parentInfo.FullName + "\\" + item);
										string folderName = directoryInfo.Name;
										if (_debugMode)
											DebugLog(item + Environment.NewLine + directoryInfo.FullName + Environment.NewLine + parentCanonicalUrl + Environment.NewLine + "checkThisFolderName  : " + folderName + Environment.NewLine + Environment.NewLine);
										current.Append("<li class=\"folder\">\r\n<a href=\"" + CanonicalURL(directoryInfo.FullName) + "\">" + HtmlEncode(folderName) + "</a>\r\n</li>\r\n");
									}
									catch (Exception ex)
									{
										Log((ex.GetType().Name + "." + CallStack.Name() + "(" + string.Join(",", CallStack.Params())) + ") - " + CallStack.StackTrace() + " - " + ExpandInnerException(ex), taskStatus1);
									}
									return current;
								});
								if (_debugMode)
									DebugLog("Regular files:" + Environment.NewLine + string.Join(Environment.NewLine, regularFiles) + Environment.NewLine);
								// One FolderScope is shared by every IndexFile call in this pass.
								// It carries filesIndexed, whose contents feed the site log after
								// the loop, and the reindex flag, which is read after all regular
								// files have been handled.
								FolderScope folderScope = new FolderScope { folder = new IndexedFolder { form = this, taskStatus = taskStatus1, parent = parent, parentInfo = parentInfo }, filesIndexed = filesIndexed };
								// IndexFile is the aggregate step. It receives the same
								// StringBuilder for each sorted regular file, after the folder
								// links, along with the header, footer and navigation used for
								// this page.
								regularFiles.Aggregate(stringBuilder, new FileIndexer { folderScope = folderScope, DebugLog = DebugLog, header = header, footer = footer, navigation = navigation }.IndexFile);
								reindex = folderScope.reindex;
							}
						}
						finally
						{
							DebugLog("File indexing complete");
							debug?.Close();
							debug = null;
						}
						string listing = stringBuilder.ToString();
						bool listingBlank = string.IsNullOrWhiteSpace(listing);
						// The navigation and links markers tell four cases apart: file with
						// content, empty file, generated list, and empty list. At the root with no
						// _navigation.html, this gives "list empty".
						navigation = navigationFileExists ? (!navigationBlank ? "<!-- Navigation: file begin -->" + navigation + "<!-- Navigation: file end -->" : "<!-- Navigation: file blank -->") : (!navigationBlank ? "<!-- Navigation: list begin -->" + navigation + "<!-- Navigation: list end -->" : "<!-- Navigation: list empty -->");
						string links = linksFileExists ? (!listingBlank ? "<!-- Links: file begin -->" + listing + "<!-- Links: file end -->" : "<!-- Links: file blank -->") : (!listingBlank ? "<!-- Links: list begin -->" + listing + "<!-- Links: list end -->" : "<!-- Links: list empty -->");
						// Replacement runs in this order, and each step also acts on text inserted
						// by earlier steps. A "[LINKS]" token written inside _content.html is
						// therefore replaced too.
						html = _template.Replace("[CONTENT]", content).Replace("[FOOTER]", footer).Replace("[HEADER]", header).Replace("[LINKS]", links).Replace("[NAVIGATION]", navigation);
					}
					string[] pathSegments = parentInfo.FullName.Split('\\', '/');
					// The title is rebuilt from the relative web path, with hyphens turned into
					// spaces and the deepest segment first. "/photos/summer-trip/beach" gives
					// "beach / summer trip / photos". Segments are added only while the title is
					// under 80 characters. A single segment gives "photos / HOST", where HOST is
					// _baseUrl without its scheme and slashes, in upper case. The root has no
					// segments and gets an empty title.
					if (!html.Contains("<title>") || Regex.Match(html, "<title>[\\s\\S]*?</title>").Captures.Count > 0)
					{
						string[] titleSegments = ToRelativeWebPath(parent).Replace("-", " ").Split('/').Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
						string title = string.Empty;
						if (titleSegments.Length == 1)
						{
							string host = Regex.Replace(_baseUrl, "https?://", string.Empty).Trim('/').ToUpper();
							title = titleSegments[0] + " / " + host;
						}
						else if (titleSegments.Length > 1)
						{
							title = titleSegments[titleSegments.Length - 1] + " / " + titleSegments[titleSegments.Length - 2];
							int segmentIndex = titleSegments.Length - 3;
							while (title.Length < 80 && segmentIndex >= 0)
							{
								title = title + " / " + titleSegments[segmentIndex];
								--segmentIndex;
							}
						}
						// Every existing title element is removed first, so the page ends up with
						// exactly one.
						html = Regex.Replace(html, "<title>[\\s\\S]*?</title>", string.Empty);
						// Inserts at the later of the first "<meta " and "</head>", which is
						// normally just before </head>. When neither exists, the index is -1, so
						// the text goes at position 0 inside a newly created head element.
						int index = Math.Max(html.IndexOf("<meta "), html.IndexOf("</head>"));
						html = html.Insert(Math.Max(0, index), (index < 0 ? "<head>\r\n" : string.Empty) + "<title>" + HtmlEncode(title) + "</title>\r\n" + (index < 0 ? "</head>\r\n" : string.Empty));
					}
					// The canonical link and generator meta are placed the same way as the title,
					// so in a normal head they land after it.
					string canonicalAndGenerator = "<link rel=\"canonical\" href=\"" + CanonicalURL(parent) + "\" />\r\n" + ("<meta name=\"generator\" content=\"Folder's Web " + Version + " (https://product-site.example)\" />\r\n");
					int canonicalIndex = Math.Max(html.IndexOf("<meta "), html.IndexOf("</head>"));
					html = html.Insert(Math.Max(0, canonicalIndex), (canonicalIndex < 0 ? "<head>\r\n" : string.Empty) + canonicalAndGenerator + (canonicalIndex < 0 ? "</head>\r\n" : string.Empty));
					// Looks for an archive next to the folder, named after the last web path
					// segment. For C:\site\a\b this is C:\site\a\b.zip. The download URL is the
					// base URL plus the web path plus ".zip". A .zip and a .rar can both be
					// present, and each adds its own meta line.
					if (File.Exists(string.Join("\\", pathSegments.Take(pathSegments.Length - 1)) + "\\" + lastWebPathSegment + ".zip"))
					{
						string downloadMeta = "<meta name=\"download\" content=\"" + FullUrlEncode(Regex.Replace(_baseUrl, "(^/+)|(/+$)", string.Empty) + "/" + webPath + ".zip") + "\" />\r\n";
						int downloadIndex = Math.Max(html.IndexOf("<meta "), html.IndexOf("</head>"));
						html = html.Insert(Math.Max(0, downloadIndex), (downloadIndex < 0 ? "<head>\r\n" : string.Empty) + downloadMeta + (downloadIndex < 0 ? "</head>\r\n" : string.Empty));
					}
					if (File.Exists(string.Join("\\", pathSegments.Take(pathSegments.Length - 1)) + "\\" + lastWebPathSegment + ".rar"))
					{
						string downloadMeta = "<meta name=\"download\" content=\"" + FullUrlEncode(Regex.Replace(_baseUrl, "(^/+)|(/+$)", string.Empty) + "/" + webPath + ".rar") + "\" />\r\n";
						int downloadIndex = Math.Max(html.IndexOf("<meta "), html.IndexOf("</head>"));
						html = html.Insert(Math.Max(0, downloadIndex), (downloadIndex < 0 ? "<head>\r\n" : string.Empty) + downloadMeta + (downloadIndex < 0 ? "</head>\r\n" : string.Empty));
					}
					try
					{
						// The page goes to a .tmp file first so the compressor can rewrite it in
						// place. lastUpdateTime is refreshed here so the watchdog stays quiet.
						TrySaveTextFile(parent + "\\index.html.tmp", html, taskStatus1);
						taskStatus1.lastUpdateTime = Date.UnixTimestamp;
						taskStatus1.lastFileWrite = parent + "\\index.html.tmp";
						if (_settingValid.CanCompressHtml)
						{
							Log("Running HtmlCompressor and waiting for it to compress HTML in \"" + parent + "\\index.html.tmp\"", null);
							string commandLine = $"\"{_javaPath}\" -jar {_htmlCompressorCommandLine} --type html -o \"{parent}\\index.html.tmp\" \"{parent}\\index.html.tmp\"";
							Log("Command line: " + commandLine, null);
							// The process is polled in 500 ms waits so a stop request is seen
							// while the compressor runs. Exceptions from WaitForExit are swallowed
							// and the loop keeps polling until the process reports it has exited.
							using (Process process = StartProcess(taskStatus1, _javaPath, $"-jar {_htmlCompressorCommandLine} --type html -o \"{parent}\\index.html.tmp\" \"{parent}\\index.html.tmp\""))
							{
								while (!process.HasExited)
								{
									CheckStop(taskStatus1, true);
									try
									{
										process.WaitForExit(500);
									}
									catch (Exception)
									{
									}
								}
								// Removed from childProcesses once it has exited, so nothing later
								// tries to handle a process that is already gone.
								taskStatus1.childProcesses.Remove(process);
								// On a nonzero exit code, html keeps the uncompressed text, and
								// that is what gets written.
								if (process.ExitCode != 0)
									Log("Failed to compress HTML for \"index.html.tmp\"", null);
								else
									html = File.ReadAllText(parent + "\\index.html.tmp");
							}
						}
						// index.html is rewritten only when its text changes. An unchanged page
						// keeps its file time, and that time becomes the page's lastmod in
						// sitemap.xml.
						if (!File.Exists(parent + "\\index.html") || html != File.ReadAllText(parent + "\\index.html"))
						{
							TrySaveTextFile(parent + "\\index.html", html, taskStatus1);
							LogFile(parent + "\\index.html", taskStatus1);
						}
						else
							Log(parent + "\\index.html already updated", null);
					}
					catch (Exception ex)
					{
						Log(string.Format("{0} - Error writing index.html: {1} - {2}", ex.GetType().Name, ex.StackTrace, ExpandInnerException(ex)), null);
					}
					finally
					{
						// The .tmp file is removed whether writing succeeded or failed.
						TryDelete(parent + "\\index.html.tmp", taskStatus1);
					}
					// The folder is recorded even when writing index.html failed, since that error
					// is caught above. It will still appear in the sitemaps.
					inFolders.Add(parent);
					// The site log writer is shared by all parallel calls, so one folder's entries
					// are written and flushed together under the lock. Each entry is
					// "name=directory" with slashes, matches of _forbiddenRegex redacted, quotes
					// escaped, and newlines turned into "'+$$.CHAR10+'". A prefix chosen by
					// IsEmpty comes next, then the file URL and "',". A failing entry is logged
					// and skipped.
					lock (_folderswebLogWriter)
					{
						_folderswebLogWriter.Write(filesIndexed.Aggregate(new StringBuilder(), (current, item) =>
						{
							try
							{
								FileInfo fileInfo = new FileInfo(parentInfo.FullName + "\\" + item);
								current.Append(string.Concat((fileInfo.Name + "=" + fileInfo.DirectoryName).Replace('\\', '/').IfMatch(_forbiddenRegex, "[REDACTED]").JSEscape("'", string.Empty, string.Empty, string.Empty, string.Empty).Replace("'", "\\'").Replace(Environment.NewLine, "'+$$.CHAR10+'").Replace("\n", "'+$$.CHAR10+'"), IsEmpty(fileInfo.FullName) ? "'/'/" : "=>'/'/", CanonicalURL(fileInfo.DirectoryName) + UriEncode(fileInfo.Name), "',")).Append(Environment.NewLine);
							}
							catch (Exception ex)
							{
								Log((ex.GetType().Name + "." + CallStack.Name() + "(" + string.Join(",", CallStack.Params()) + ") - " + CallStack.StackTrace() + " - " + ExpandInnerException(ex)), taskStatus1);
							}
							return current;
						}));
						_folderswebLogWriter.Flush();
					}
				}
				finally
				{
					taskStatus1.indexingTaskDone = true;
				}
			}
			// The walk into subfolders runs even for ignored folders, so custom folders deeper in
			// the tree are still reached.
			if (folders.Length != 0)
			{
				taskStatus1.currentActivity = "Indexing subfolders";
				Log("\n", null);
				Log("Indexing folders for: " + parent, taskStatus1);
				// Prunes finished tasks from any status list. It is used both on the global _tasks
				// and on this folder's childTasks.
				Func<List<FolderswebTaskStatus>, int> removeAll = list => list.RemoveAll(taskStatus => taskStatus.task.IsCompleted);
				foreach (string folder in folders)
				{
					CheckStop(taskStatus1, true);
					string folderPath = parent + "\\" + folder;
					// Subfolders for which IsEmpty is true are not walked and get no index.html.
					if (!IsEmpty(folderPath))
					{
						Action action = () =>
						{
							try
							{
								// A child is inside a custom branch when this folder is custom or
								// already was inside one. Its three lists are merged under
								// per-list locks because siblings finish on different threads.
								Tuple<IList<string>, IList<string>, IList<string>> lists = GenerateIndex(folderPath, isCustomFolder || descendantOfCustomFolder);
								lock (inFolders)
									inFolders.AddRange(lists.Item1);
								lock (inFiles)
									inFiles.AddRange(lists.Item2);
								lock (pdfPageFiles)
									pdfPageFiles.AddRange(lists.Item3);
							}
							catch (Exception ex)
							{
								Log((ex.GetType().Name + "." + CallStack.Name() + "(" + string.Join(",", CallStack.Params()) + ") - " + CallStack.StackTrace() + " - " + ExpandInnerException(ex)), null);
							}
						};
						// _tasks is shared by every level of the walk. Finished tasks are pruned
						// first, and a new one starts only while fewer than _maxThreads are
						// listed. Otherwise the root retries every 500 ms, checking for a stop each
						// time, and a folder below it runs the child in its own thread.
						if (_maxThreads > 1)
						{
							bool started = false;
							while (!started)
							{
								CheckStop(taskStatus1, true);
								lock (_tasks)
								{
									removeAll(_tasks);
									if (_tasks.Count < _maxThreads)
									{
										FolderswebTaskStatus childTaskStatus = new FolderswebTaskStatus(folderPath);
										lock (_taskMap)
											_taskMap[folderPath] = childTaskStatus;
										_tasks.Add(childTaskStatus);
										childTaskStatus.task = Task.Run(action);
										lock (taskStatus1.childTasks)
											taskStatus1.childTasks.Add(childTaskStatus);
										started = true;
									}
								}
								// Below the root this already runs in a task that holds a slot,
								// as every ancestor up to the root does: waiting would keep the
								// slots from the children once the tree is deeper than
								// _maxThreads, and nothing would end.
								if (!started && parent != _root)
								{
									lock (_taskMap)
										_taskMap[folderPath] = new FolderswebTaskStatus(folderPath);
									action();
									started = true;
								}
								if (!started)
								{
									Thread.Sleep(500);
									CheckStop(taskStatus1, true);
								}
							}
						}
						else
						{
							// With one thread the walk is plain depth-first recursion on the
							// caller's thread, in sorted folder order.
							CheckStop(taskStatus1, true);
							lock (_taskMap)
								_taskMap[folderPath] = new FolderswebTaskStatus(folderPath);
							action();
						}
					}
				}
				// Waits for this folder's own tasks only, pruning finished ones each round.
				// WaitAll returns true once all listed tasks are done, and otherwise gives up
				// after 1000 ms, so stop checks keep running.
				if (_maxThreads > 1)
				{
					while (true)
					{
						CheckStop(taskStatus1, true);
						IEnumerable<Task> taskArray;
						lock (taskStatus1.childTasks)
						{
							removeAll(taskStatus1.childTasks);
							taskArray = taskStatus1.childTasks.Select(taskStatus => taskStatus.task);
						}
						if (Task.WaitAll(taskArray.ToArray(), 1000))
							break;
					}
				}
			}
			// Runs only in the root call. By now every descendant has merged its lists into
			// inFolders, inFiles and pdfPageFiles.
			if (parent == _root)
			{
				taskStatus1.currentActivity = "Generating sitemap";
				// UniqueSort is applied to the merged lists and to the shared sitemap lists, so
				// that entries come out in sorted order in every sitemap below.
				inFolders = inFolders.UniqueSort();
				inFiles = inFiles.UniqueSort();
				pdfPageFiles = pdfPageFiles.UniqueSort();
				_sitemapDocs = _sitemapDocs.UniqueSort();
				_sitemapPdfPages = _sitemapPdfPages.UniqueSort();
				_sitemapPics = _sitemapPics.UniqueSort();
				_sitemapVids = _sitemapVids.UniqueSort();
				Log("\n", null);
				long totalSitemapUrls = _maxUrlsPerSitemap;
				// The size cap is compared with StringBuilder.Length, so it is counted in
				// characters. 10 MB gives 10 × 1024 × 1024 = 10485760.
				long MAX_SITEMAP_SIZE = _maxSitemapSizeMb * 1024L * 1024L;
				long MAX_SITEMAP_INDEXES_PER_SITE = 30000;
				long MAX_SITEMAPS_PER_SITE = _maxSitemapsPerSite;
				long MAX_URLS_PER_SITE = totalSitemapUrls * MAX_SITEMAPS_PER_SITE;
				int totalSitemapUrlCountSoFar = 0;
				int totalSitemapIterations = 0;
				// Each runCondition closure turns true once its counter has reached the length of
				// its list. The counters outlive the page loops, so each new file resumes where
				// the previous one stopped.
				Func<bool> runCondition = () => totalSitemapUrlCountSoFar >= inFolders.Count;
				int totalSitemapDocsUrlCountSoFar = 0;
				int totalSitemapDocsIterations = 0;
				Func<bool> runConditionDocs = () => totalSitemapDocsUrlCountSoFar >= _sitemapDocs.Count;
				int totalSitemapPdfPageUrlCountSoFar = 0;
				int totalSitemapPdfPageIterations = 0;
				Func<bool> runConditionPdfPage = () => totalSitemapPdfPageUrlCountSoFar >= _sitemapPdfPages.Count;
				int totalSitemapPicsUrlCountSoFar = 0;
				int totalSitemapPicsIterations = 0;
				Func<bool> runConditionPics = () => totalSitemapPicsUrlCountSoFar >= _sitemapPics.Count;
				int totalSitemapVidsUrlCountSoFar = 0;
				int totalSitemapVidsIterations = 0;
				Func<bool> runConditionVids = () => totalSitemapVidsUrlCountSoFar >= _sitemapVids.Count;
				int totalSitemapIndexIterations = 0;
				int totalUrlHtmlCountSoFar = 0;
				int totalSitemapHtmlIterations = 0;
				Func<bool> runConditionText = () => totalUrlHtmlCountSoFar >= inFolders.Count;
				int totalTextUrlHtmlCountSoFar = 0;
				int totalSitemapTextHtmlIterations = 0;
				Func<bool> runConditionTextHtml = () => totalTextUrlHtmlCountSoFar >= inFiles.Count;
				int totalSitemapIndexHtmlIterations = 0;
				int totalSitemapTextIndexHtmlIterations = 0;
				Log("Generating sitemap.xml files", taskStatus1);
				// The do-while always writes at least one file, so an empty list still yields
				// sitemap.xml with an empty urlset. With 50000 URLs per file and 120000 folders,
				// it writes sitemap.xml, sitemap-1.xml and sitemap-2.xml.
				do
				{
					CheckStop(taskStatus1, true);
					totalSitemapIterations++;
					int urlCount = 0;
					StringBuilder stringBuilder = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">\r\n");
					while (urlCount < totalSitemapUrls && !runCondition())
					{
						CheckStop(taskStatus1, true);
						string inFolder = inFolders[totalSitemapUrlCountSoFar];
						// lastmod is the UTC write time of the folder's index.html, which changes
						// only when the page content changed.
						string url = $"<url>\r\n<loc>{CanonicalURL(inFolder)}</loc>\r\n<lastmod>{File.GetLastWriteTimeUtc(inFolder + "/index.html"):yyyy-MM-ddTHH:mm:ss+00:00}</lastmod>\r\n</url>\r\n";
						// When the next URL plus the closing tag would pass the size cap, the
						// inner loop stops without advancing the counter, so that URL opens the
						// next file.
						if (stringBuilder.Length + url.Length + "</urlset>".Length > MAX_SITEMAP_SIZE)
							break;
						stringBuilder.Append(url);
						++urlCount;
						++totalSitemapUrlCountSoFar;
					}
					string data = stringBuilder.Append("</urlset>").ToString();
					string sitemapFile = _root + "\\sitemap" + (totalSitemapIterations == 1 ? string.Empty : "-" + (totalSitemapIterations - 1).ToString()) + ".xml";
					string existing = File.Exists(sitemapFile) ? File.ReadAllText(sitemapFile) : string.Empty;
					SaveSitemap(data, existing, sitemapFile, true, taskStatus1);
				}
				while (!runCondition());
				// Receives a glob, a pattern whose group is the file number, and how many files
				// this run wrote for this kind.
				DeleteOldSitemapFiles("sitemap*.xml*", "sitemap-(\\d*)\\.xml", totalSitemapIterations);
				Log("Generating sitemap-docs.xml files", taskStatus1);
				do
				{
					CheckStop(taskStatus1, true);
					totalSitemapDocsIterations++;
					int urlCount = 0;
					StringBuilder stringBuilder = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">\r\n");
					while (urlCount < totalSitemapUrls && !runConditionDocs())
					{
						CheckStop(taskStatus1, true);
						string sitemapDoc = _sitemapDocs[totalSitemapDocsUrlCountSoFar];
						// A listed document that is gone is logged and skipped. It still counts
						// toward urlCount and the counter, so a file can hold fewer entries than
						// the per-file limit.
						if (!File.Exists(sitemapDoc))
						{
							Log("\"" + sitemapDoc + "\" does not exist anymore", taskStatus1);
						}
						else
						{
							string url = $"<url>\r\n<loc>{CanonicalURL(sitemapDoc)}</loc>\r\n<lastmod>{File.GetLastWriteTimeUtc(sitemapDoc):yyyy-MM-ddTHH:mm:ss+00:00}</lastmod>\r\n</url>\r\n";
							if (stringBuilder.Length + url.Length + "</urlset>".Length > MAX_SITEMAP_SIZE)
								break;
							stringBuilder.Append(url);
						}
						++urlCount;
						++totalSitemapDocsUrlCountSoFar;
					}
					string data = stringBuilder.Append("</urlset>").ToString();
					string sitemapFile = _root + "\\sitemap-docs" + (totalSitemapDocsIterations == 1 ? string.Empty : "-" + (totalSitemapDocsIterations - 1).ToString()) + ".xml";
					string existing = File.Exists(sitemapFile) ? File.ReadAllText(sitemapFile) : string.Empty;
					SaveSitemap(data, existing, sitemapFile, true, taskStatus1);
				}
				while (!runConditionDocs());
				DeleteOldSitemapFiles("sitemap-docs*.xml*", "sitemap-docs-(\\d*)\\.xml", totalSitemapDocsIterations);
				// Same paging as sitemap-docs, over _sitemapPdfPages, with the output named
				// sitemap-page.
				Log("Generating sitemap-page.xml files", taskStatus1);
				do
				{
					CheckStop(taskStatus1, true);
					totalSitemapPdfPageIterations++;
					int urlCount = 0;
					StringBuilder stringBuilder = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">\r\n");
					while (urlCount < totalSitemapUrls && !runConditionPdfPage())
					{
						CheckStop(taskStatus1, true);
						string sitemapPdfPage = _sitemapPdfPages[totalSitemapPdfPageUrlCountSoFar];
						if (!File.Exists(sitemapPdfPage))
						{
							Log("\"" + sitemapPdfPage + "\" does not exist anymore", taskStatus1);
						}
						else
						{
							string url = $"<url>\r\n<loc>{CanonicalURL(sitemapPdfPage)}</loc>\r\n<lastmod>{File.GetLastWriteTimeUtc(sitemapPdfPage):yyyy-MM-ddTHH:mm:ss+00:00}</lastmod>\r\n</url>\r\n";
							if (stringBuilder.Length + url.Length + "</urlset>".Length > MAX_SITEMAP_SIZE)
								break;
							stringBuilder.Append(url);
						}
						++urlCount;
						++totalSitemapPdfPageUrlCountSoFar;
					}
					string data = stringBuilder.Append("</urlset>").ToString();
					string sitemapFile = _root + "\\sitemap-page" + (totalSitemapPdfPageIterations == 1 ? string.Empty : "-" + (totalSitemapPdfPageIterations - 1).ToString()) + ".xml";
					string existing = File.Exists(sitemapFile) ? File.ReadAllText(sitemapFile) : string.Empty;
					SaveSitemap(data, existing, sitemapFile, true, taskStatus1);
				}
				while (!runConditionPdfPage());
				DeleteOldSitemapFiles("sitemap-page*.xml*", "sitemap-page-(\\d*)\\.xml", totalSitemapPdfPageIterations);
				// Same paging, over _sitemapPics into sitemap-pics files.
				Log("Generating sitemap-pics.xml files", taskStatus1);
				do
				{
					CheckStop(taskStatus1, true);
					totalSitemapPicsIterations++;
					int urlCount = 0;
					StringBuilder stringBuilder = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">\r\n");
					while (urlCount < totalSitemapUrls && !runConditionPics())
					{
						CheckStop(taskStatus1, true);
						string sitemapPic = _sitemapPics[totalSitemapPicsUrlCountSoFar];
						if (!File.Exists(sitemapPic))
						{
							Log("\"" + sitemapPic + "\" does not exist anymore", taskStatus1);
						}
						else
						{
							string url = $"<url>\r\n<loc>{CanonicalURL(sitemapPic)}</loc>\r\n<lastmod>{File.GetLastWriteTimeUtc(sitemapPic):yyyy-MM-ddTHH:mm:ss+00:00}</lastmod>\r\n</url>\r\n";
							if (stringBuilder.Length + url.Length + "</urlset>".Length > MAX_SITEMAP_SIZE)
								break;
							stringBuilder.Append(url);
						}
						++urlCount;
						++totalSitemapPicsUrlCountSoFar;
					}
					string data = stringBuilder.Append("</urlset>").ToString();
					string sitemapFile = _root + "\\sitemap-pics" + (totalSitemapPicsIterations == 1 ? string.Empty : "-" + (totalSitemapPicsIterations - 1).ToString()) + ".xml";
					string existing = File.Exists(sitemapFile) ? File.ReadAllText(sitemapFile) : string.Empty;
					SaveSitemap(data, existing, sitemapFile, true, taskStatus1);
				}
				while (!runConditionPics());
				DeleteOldSitemapFiles("sitemap-pics*.xml*", "sitemap-pics-(\\d*)\\.xml", totalSitemapPicsIterations);
				// Same paging, over _sitemapVids into sitemap-vids files.
				Log("Generating sitemap-vids.xml files", taskStatus1);
				do
				{
					CheckStop(taskStatus1, true);
					totalSitemapVidsIterations++;
					int urlCount = 0;
					StringBuilder stringBuilder = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">\r\n");
					while (urlCount < totalSitemapUrls && !runConditionVids())
					{
						CheckStop(taskStatus1, true);
						string sitemapVid = _sitemapVids[totalSitemapVidsUrlCountSoFar];
						if (!File.Exists(sitemapVid))
						{
							Log("\"" + sitemapVid + "\" does not exist anymore", taskStatus1);
						}
						else
						{
							string url = $"<url>\r\n<loc>{CanonicalURL(sitemapVid)}</loc>\r\n<lastmod>{File.GetLastWriteTimeUtc(sitemapVid):yyyy-MM-ddTHH:mm:ss+00:00}</lastmod>\r\n</url>\r\n";
							if (stringBuilder.Length + url.Length + "</urlset>".Length > MAX_SITEMAP_SIZE)
								break;
							stringBuilder.Append(url);
						}
						++urlCount;
						++totalSitemapVidsUrlCountSoFar;
					}
					string data = stringBuilder.Append("</urlset>").ToString();
					string sitemapFile = _root + "\\sitemap-vids" + (totalSitemapVidsIterations == 1 ? string.Empty : "-" + (totalSitemapVidsIterations - 1).ToString()) + ".xml";
					string existing = File.Exists(sitemapFile) ? File.ReadAllText(sitemapFile) : string.Empty;
					SaveSitemap(data, existing, sitemapFile, true, taskStatus1);
				}
				while (!runConditionVids());
				DeleteOldSitemapFiles("sitemap-vids*.xml*", "sitemap-vids-(\\d*)\\.xml", totalSitemapVidsIterations);
				DeleteOldSitemapFiles("sitemap-index*.xml*", "sitemap-index-(\\d*)\\.xml", totalSitemapIndexIterations);
				Log("Generating sitemap.html files", taskStatus1);
				// The HTML folder sitemap uses the root's header, footer and navigation fragments
				// and an empty content block. The inner loop has no per-page limit, so one page
				// lists every folder and the outer loop runs once.
				do
				{
					CheckStop(taskStatus1, true);
					totalSitemapHtmlIterations++;
					StringBuilder stringBuilder = new StringBuilder(_template).Replace("[CONTENT]", string.Empty).Replace("[FOOTER]", File.Exists(_root + "\\_footer.html") ? "<!-- Footer: begin -->" + File.ReadAllText(_root + "\\_footer.html") + "<!-- Footer: end -->" : "<!-- Footer: blank -->").Replace("[HEADER]", File.Exists(_root + "\\_header.html") ? "<!-- Header: begin -->" + File.ReadAllText(_root + "\\_header.html") + "<!-- Header: end -->" : "<!-- Header: blank -->").Replace("[NAVIGATION]", File.Exists(_root + "\\_navigation.html") ? "<!-- Navigation: begin -->" + File.ReadAllText(_root + "\\_navigation.html") + "<!-- Navigation: end -->" : "<!-- Navigation: blank -->");
					StringBuilder links = new StringBuilder();
					while (!runConditionText())
					{
						CheckStop(taskStatus1, true);
						string folder = inFolders[totalUrlHtmlCountSoFar];
						// Both the link text and the href are the folder's canonical URL. IsEmpty
						// decides whether "empty" is appended to the class attribute.
						string listItem = "<li class=\"folder is-folder" + (IsEmpty(inFolders[totalUrlHtmlCountSoFar]) ? "empty" : string.Empty) + "\"><a href=\"" + CanonicalURL(folder) + "\">" + CanonicalURL(folder) + "</a></li>" + "\r\n";
						links.Append(listItem);
						++totalUrlHtmlCountSoFar;
					}
					// Every title in the template is replaced with a fixed sitemap title built
					// from _siteName.
					string page = Regex.Replace(stringBuilder.Replace("[LINKS]", "<!-- Links: begin -->" + links.ToString() + "<!-- Links: end -->").ToString(), "<title>[\\s\\S]*?</title>", "<title>Index Page Sitemap of " + HtmlEncode(_siteName) + "</title>");
					string number = totalSitemapHtmlIterations == 1 ? string.Empty : (totalSitemapHtmlIterations - 1).ToString();
					// HTML pages are numbered without a hyphen: sitemap.html, then sitemap1.html.
					string sitemapFile = _root + "\\sitemap" + number + ".html";
					string existing = File.Exists(sitemapFile) ? File.ReadAllText(sitemapFile) : string.Empty;
					SaveSitemap(page, existing, sitemapFile, false, taskStatus1);
				}
				while (!runConditionText());
				DeleteOldSitemapFiles("sitemap*.html*", "sitemap(\\d*)\\.html", totalSitemapHtmlIterations);
				DeleteOldSitemapFiles("sitemap-index*.html*", "sitemap-index(\\d*)\\.html", totalSitemapIndexHtmlIterations);
				Log("Generating sitemap-text.html files", taskStatus1);
				// The text sitemap lists every collected text file that still exists. Its links
				// join the canonical folder URL with the URI-encoded file name, while the visible
				// text uses the HTML-encoded name.
				List<string> listedHashes = new List<string>();
				do
				{
					CheckStop(taskStatus1, true);
					totalSitemapTextHtmlIterations++;
					StringBuilder stringBuilder = new StringBuilder(_template).Replace("[CONTENT]", string.Empty).Replace("[FOOTER]", File.Exists(_root + "\\_footer.html") ? "<!-- Footer: begin -->" + File.ReadAllText(_root + "\\_footer.html") + "<!-- Footer: end -->" : "<!-- Footer: blank -->").Replace("[HEADER]", File.Exists(_root + "\\_header.html") ? "<!-- Header: begin -->" + File.ReadAllText(_root + "\\_header.html") + "<!-- Header: end -->" : "<!-- Header: blank -->").Replace("[NAVIGATION]", File.Exists(_root + "\\_navigation.html") ? "<!-- Navigation: begin -->" + File.ReadAllText(_root + "\\_navigation.html") + "<!-- Navigation: end -->" : "<!-- Navigation: blank -->");
					StringBuilder links = new StringBuilder();
					while (!runConditionTextHtml())
					{
						CheckStop(taskStatus1, true);
						string inFile = inFiles[totalTextUrlHtmlCountSoFar];
						if (!File.Exists(inFile))
						{
							Log("\"" + inFile + "\" does not exist anymore", taskStatus1);
						}
						else
						{
							// Files are deduplicated by the MD5 of their content. Of two identical
							// files, only the first in sorted order is listed. listedHashes lives
							// outside the page loop, so the dedupe holds across pages.
							string md5 = Md5File(inFile);
							if (!listedHashes.Contains(md5))
							{
								listedHashes.Add(md5);
								string extension = GetExtension(inFile);
								// The file extension appears twice in the class attribute, as
								// "is-ext" and "is-file-ext".
								string listItem = "<li class=\"file is-file is-" + extension + " is-file-" + extension + "\"><a href=\"" + CanonicalURL(Path.GetDirectoryName(inFile)) + UriEncode(Path.GetFileName(inFile)) + "\">" + CanonicalURL(Path.GetDirectoryName(inFile)) + HtmlEncode(Path.GetFileName(inFile)) + "</a></li>" + "\r\n";
								links.Append(listItem);
							}
						}
						++totalTextUrlHtmlCountSoFar;
					}
					string page = Regex.Replace(stringBuilder.Replace("[LINKS]", "<!-- Links: begin -->" + links.ToString() + "<!-- Links: end -->").ToString(), "<title>[\\s\\S]*?</title>", "<title>Searchable Text Sitemap of " + HtmlEncode(_siteName) + "</title>");
					string number = totalSitemapTextHtmlIterations == 1 ? string.Empty : (totalSitemapTextHtmlIterations - 1).ToString();
					string sitemapFile = _root + "\\sitemap-text" + number + ".html";
					string existing = File.Exists(sitemapFile) ? File.ReadAllText(sitemapFile) : string.Empty;
					SaveSitemap(page, existing, sitemapFile, false, taskStatus1);
				}
				while (!runConditionTextHtml());
				DeleteOldSitemapFiles("sitemap-text*.html*", "sitemap-text(\\d*)\\.html", totalSitemapTextHtmlIterations);
				DeleteOldSitemapFiles("sitemap-text-index*.html*", "sitemap-text-index(\\d*)\\.html", totalSitemapTextIndexHtmlIterations);
			}
			// The status leaves _taskMap when this call ends, for ignored folders as well as
			// indexed ones.
			lock (_taskMap)
				_taskMap.Remove(parent);
			return new Tuple<IList<string>, IList<string>, IList<string>>((IList<string>)inFolders, (IList<string>)inFiles, (IList<string>)pdfPageFiles);
		}
	}
}
