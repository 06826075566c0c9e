/*
 * End-to-end tests that build throwaway sites in the temp folder, write a settings file pointing
 * at the repository's tools, and drive the main form through FormDriver: clicking, answering
 * dialogs and reading controls on the UI thread. Private form methods and fields are reached by
 * reflection to test listing, cleanup and timeout rules in isolation. The helpers are public and
 * static so ConversionTests builds its sites the same way. The tests rely on fixed ports, programs
 * under /usr/bin and the repository sitting four folders above the test assembly.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using Xunit;

namespace Tests;

public class FolderswebTests
{
	/// <summary>
	/// CodeBase is a file URI, so it goes through Uri.LocalPath before the four parent steps are
	/// taken.
	/// </summary>
	public static readonly string Repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), "..", "..", "..", ".."));

	public static string NewFolder(string name)
	{
		// A GUID in N form, 32 hex digits without dashes, keeps each call's folder distinct. The
		// named child folder is returned, and its unique parent folder only holds it.
		string folder = Path.Combine(Path.GetTempPath(), "foldersweb-test-" + Guid.NewGuid().ToString("N"), name);
		Directory.CreateDirectory(folder);
		return folder;
	}

	// Foldersweb.json in a new working folder, with one site and every tool set.
	public static string WorkingFolder(string root, Action<JObject> change = null)
	{
		string folder = NewFolder("work");
		string tools = Path.Combine(Repo, "stubs", "tools");
		// One site keyed "site" with no ignored files. Python and Java use system paths, the other
		// tools come from the repository, and max_threads defaults to 4.
		JObject settings = new JObject
		{
			["sites"] = new JObject { ["site"] = new JObject { ["root_folder"] = root, ["base_url"] = "https://www.example.org", ["ignore_files"] = new JArray() } },
			["python_path"] = "/usr/bin/python3",
			["ffmpeg_path"] = Path.Combine(tools, "ffmpeg"),
			["pdftohtml_path"] = Path.Combine(tools, "pdftohtml"),
			["aitopng_path"] = Path.Combine(tools, "aitopng"),
			["libreoffice_portable_path"] = Path.Combine(tools, "libreoffice"),
			["java_path"] = "/usr/bin/java",
			["max_threads"] = 4,
		};
		// Runs after the defaults are set, so it can override keys or add new ones before the file
		// is written.
		change?.Invoke(settings);
		File.WriteAllText(Path.Combine(folder, "Foldersweb.json"), settings.ToString());
		return folder;
	}

	// A site of two levels: a template with all five placeholders, the root's header, footer and
	// navigation, a folder with its own _links.html, a .txt, an image and a .zip beside a folder.
	public static string MakeSite()
	{
		string root = NewFolder("site");
		// Written with CRLF line ends; the body holds every placeholder once.
		File.WriteAllText(Path.Combine(root, "_template.html"), "<html>\r\n<head>\r\n<meta charset=\"utf-8\">\r\n<title>x</title>\r\n</head>\r\n<body>[HEADER]<ul>[NAVIGATION]</ul>[CONTENT]<ul>[LINKS]</ul>[FOOTER]</body>\r\n</html>");
		File.WriteAllText(Path.Combine(root, "_header.html"), "<h1>Top</h1>");
		File.WriteAllText(Path.Combine(root, "_footer.html"), "<p>Bottom</p>");
		File.WriteAllText(Path.Combine(root, "_navigation.html"), "<li>Home</li>");
		// docs/old-notes/2024 gives three nested levels, each with one text file.
		Directory.CreateDirectory(Path.Combine(root, "docs", "old-notes", "2024"));
		File.WriteAllText(Path.Combine(root, "docs", "old-notes", "2024", "c.txt"), "gamma");
		File.WriteAllText(Path.Combine(root, "docs", "a.txt"), "alpha");
		File.WriteAllText(Path.Combine(root, "docs", "old-notes", "b.txt"), "beta");
		Directory.CreateDirectory(Path.Combine(root, "music"));
		File.WriteAllText(Path.Combine(root, "music", "_links.html"), "<li>Own links</li>");
		File.WriteAllText(Path.Combine(root, "music", "song.txt"), "la");
		// A single space, which pages report as a blank navigation file.
		File.WriteAllText(Path.Combine(root, "music", "_navigation.html"), " ");
		// An archive named like the music folder: the root list omits it, and the folder page
		// offers it as a download.
		File.WriteAllText(Path.Combine(root, "music.zip"), "zip");
		// A 1600 by 1200 solid image, so its preview must be scaled.
		using (Image<SixLabors.ImageSharp.PixelFormats.Rgba32> image = new Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(1600, 1200, Color.CornflowerBlue))
			image.SaveAsPng(Path.Combine(root, "photo.png"));
		return root;
	}

	public static string Read(params string[] path) => File.ReadAllText(Path.Combine(path));

	[Fact]
	public void FirstStartWritesDefaultsAndShowsTheTools()
	{
		string folder = NewFolder("first");
		using Process process = Process.Start(new ProcessStartInfo("mono", $"\"{new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath}\" first-start \"{folder}\"") { UseShellExecute = false, RedirectStandardOutput = true });
		// The standard output of this assembly, run under mono with first-start and the folder as
		// arguments.
		string system = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		JObject settings = JObject.Parse(Read(folder, "Foldersweb.json"));
		// Defaults written on first start: 10 threads, a thread TTL of 5 and a log length of
		// 10000.
		Assert.Equal(10, (int)settings["max_threads"]);
		Assert.Equal(5, (int)settings["thread_ttl"]);
		Assert.Equal(10000, (int)settings["log_length"]);
		// No tools are set in that folder, so they are reported invalid.
		Assert.Contains("Python: Invalid", system);
		Assert.Contains("Ffmpeg: Invalid", system);

		using FormDriver driver = new FormDriver(WorkingFolder(MakeSite()));
		// With the repository's tools configured, the same checks report valid.
		string text = driver.UI(() => FormDriver.Get<TextBox>(driver.Form, "txtSystem").Text);
		Assert.Contains("Python: Valid", text);
		Assert.Contains("Python dependencies: Valid", text);
		Assert.Contains("Ffmpeg: Valid", text);
		Assert.Equal("Folder's Web 2.4.2 (Create Website from Folders)", driver.UI(() => driver.Form.Text));
		// Polls the version label up to 100 times, 200 ms apart (about 20 seconds), until the
		// lookup reports failure.
		for (int i = 0; i < 100 && !driver.UI(() => FormDriver.Get<Label>(driver.Form, "lblVersion").Text).StartsWith("Unable to find latest version"); i++)
			Thread.Sleep(200);
		Assert.StartsWith("Unable to find latest version", driver.UI(() => FormDriver.Get<Label>(driver.Form, "lblVersion").Text));
	}

	[Fact]
	public void AboutTabShowsItsTextAndTheLinksAnswer()
	{
		using FormDriver driver = new FormDriver(WorkingFolder(MakeSite()));
		Assert.StartsWith("Folder's Web turns a folder tree into a static web site.", driver.UI(() => FormDriver.Get<TextBox>(driver.Form, "txtAbout").Text));
		// Without a browser here, the link tells where to go.
		driver.Invoke("lblFoldersWeb_Click");
		// Answer returns the text of the Message dialog after pressing OK.
		Assert.Contains("Please visit our website at https://www.product-home.example", driver.Answer("Message", "OK"));
	}

	[Fact]
	public async Task WoffServerResetsTheTimestamps()
	{
		using FormDriver driver = new FormDriver(WorkingFolder(MakeSite()));
		string folder = NewFolder("woff");
		using HttpClient client = new HttpClient();
		string monitor = null;
		// The reset server starts with the form; up to 50 attempts 200 ms apart give it about 10
		// seconds to answer.
		for (int i = 0; i < 50 && monitor == null; i++)
		{
			try { monitor = await client.GetStringAsync("http://127.0.0.1:53254/monitor"); }
			catch (HttpRequestException) { Thread.Sleep(200); }
		}
		Assert.Equal("foldersweb_reset_woff_server.py", monitor);
		// Two WOFF copies of one font that differ only in their timestamps.
		using Process make = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-c \"from fontTools.ttLib import TTFont\nfor n, t in ((1, 1000), (2, 2000)):\n  f = TTFont('/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf', recalcTimestamp=False)\n  f['head'].modified = t\n  f.flavor = 'woff'\n  f.save('{folder}/in' + str(n) + '.woff')\"") { UseShellExecute = false });
		// The script saves DejaVu Sans twice as WOFF, with head.modified set to 1000 and 2000 and
		// timestamps not recalculated.
		make.WaitForExit();
		// Precondition: the inputs must differ, or equal outputs would prove nothing.
		Assert.NotEqual(File.ReadAllBytes(Path.Combine(folder, "in1.woff")), File.ReadAllBytes(Path.Combine(folder, "in2.woff")));
		foreach (int n in new[] { 1, 2 })
		{
			// Each request names an input path and an output path as JSON; a failure status fails
			// the test with the response body as its message.
			HttpResponseMessage response = await client.PostAsync("http://127.0.0.1:53254/reset", new StringContent(new JObject { ["original"] = $"{folder}/in{n}.woff", ["modified"] = $"{folder}/out{n}.woff" }.ToString(), System.Text.Encoding.UTF8, "application/json"));
			Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
		}
		// Identical outputs show the timestamps were reset, and the wOFF signature shows a WOFF
		// file came out.
		Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "out1.woff")), File.ReadAllBytes(Path.Combine(folder, "out2.woff")));
		Assert.Equal("wOFF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(folder, "out1.woff")), 0, 4));
		// A missing input must give an error status.
		HttpResponseMessage failed = await client.PostAsync("http://127.0.0.1:53254/reset", new StringContent("{\"original\": \"/no/such.woff\", \"modified\": \"/tmp/x.woff\"}", System.Text.Encoding.UTF8, "application/json"));
		Assert.False(failed.IsSuccessStatusCode);

		// Once the server has run, it ends while another program that does not answer as it
		// holds the port: the restart fails and is reported.
		Thread.Sleep(4000);
		TcpListener other = new TcpListener(IPAddress.Loopback, 53254);
		// ReuseAddress lets this listener bind while the killed server's socket may still linger.
		other.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
		// Kills the server by its command line, then tries to take the port. After 50 failed tries
		// 100 ms apart, the filter no longer matches and the SocketException escapes.
		for (int i = 0; ; i++)
		{
			Process.Start(new ProcessStartInfo("pkill", "-f \"^/usr/bin/python3 .*foldersweb_reset_woff_server\"") { UseShellExecute = false }).WaitForExit();
			try
			{
				other.Start();
				break;
			}
			catch (SocketException) when (i < 50)
			{
				Thread.Sleep(100);
			}
		}
		string shown;
		try
		{
			// Accepts and at once closes every connection, so the port is held but nothing
			// answers.
			_ = Task.Run(() =>
			{
				while (true)
					other.AcceptTcpClient().Close();
			});
			// Waits up to 30 seconds for the form's Error dialog and returns its text.
			shown = driver.Answer("Error", "OK", seconds: 30);
		}
		finally
		{
			// Frees the port even if no dialog appears.
			other.Stop();
		}
		Assert.Contains("Failed to run sub-process", shown);
		// The windows of earlier tests report it too; answered, they start a server again.
		for (DateTime end = DateTime.Now.AddSeconds(5); DateTime.Now < end; Thread.Sleep(200))
		{
			if (driver.UI(() => Application.OpenForms.Cast<Form>().Any(form => form.Text == "Error")))
				driver.Answer("Error", "OK");
		}
	}

	[Fact]
	public void GenerateBuildsTheSiteAndSitemapsThenRewritesNothing()
	{
		string root = MakeSite();
		// Text between the template's title and a second title element stays.
		File.WriteAllText(Path.Combine(root, "music", "_content.html"), "<p>Tracks</p><svg><title>Logo</title></svg>");
		// Two workers for a tree three folders deep.
		string work = WorkingFolder(root, settings => settings["max_threads"] = 2);
		using FormDriver driver = new FormDriver(work);
		driver.Click("btnGo");
		driver.WaitForRun();
		// The on-screen log, read once the run has ended.
		string log = driver.UI(() => FormDriver.Get<TextBox>(driver.Form, "txtLog").Text);

		string index = Read(root, "index.html");
		Assert.Contains("<!-- Header: begin --><h1>Top</h1><!-- Header: end -->", index);
		Assert.Contains("<!-- Footer: begin --><p>Bottom</p><!-- Footer: end -->", index);
		Assert.Contains("<!-- Navigation: file begin --><li>Home</li><!-- Navigation: file end -->", index);
		// The root has no _content.html.
		Assert.Contains("<!-- Content: blank -->", index);
		Assert.Contains("<link rel=\"canonical\" href=\"https://www.example.org/\" />", index);
		Assert.Contains("<meta name=\"generator\" content=\"Folder's Web 2.4.2", index);
		// Folder entries put CRLF between the li and the link.
		Assert.Contains("<li class=\"folder\">\r\n<a href=\"https://www.example.org/docs/\">docs</a>", index);
		// Images link to the file and show its preview, with the spaces in the preview name
		// escaped as %20.
		Assert.Contains("<a href=\"photo.png\">photo.png<br><img src=\"photo.png%20-%20foldersweb.jpg\"", index);
		Assert.DoesNotContain("music.zip", index);
		using (Image preview = Image.Load(Path.Combine(root, "photo.png - foldersweb.jpg")))
			Assert.Equal((800, 200), (preview.Width, preview.Height));

		string docs = Read(root, "docs", "index.html");
		// The docs title ends in the base URL's host in capitals. Deeper titles chain the parent
		// folder names, with hyphens shown as spaces.
		Assert.Contains("<title>docs / WWW.EXAMPLE.ORG</title>", docs);
		Assert.Contains("<a href=\"a.txt\">a.txt</a>", docs);
		Assert.Contains("<!-- Navigation: list begin --><li class=\"folder\">\r\n<a href=\"https://www.example.org/docs/\">docs</a>\r\n</li>\r\n<!-- Navigation: list end -->", docs);
		Assert.Contains("<title>old notes / docs</title>", Read(root, "docs", "old-notes", "index.html"));
		// Each folder's list item encloses its parent's, so old-notes wraps docs.
		Assert.Contains("<!-- Navigation: list begin --><li class=\"folder\">\r\n<a href=\"https://www.example.org/docs/old-notes/\">old-notes</a>\r\n<li class=\"folder\">\r\n<a href=\"https://www.example.org/docs/\">docs</a>\r\n</li>\r\n</li>\r\n<!-- Navigation: list end -->", Read(root, "docs", "old-notes", "index.html"));
		Assert.Contains("<title>2024 / old notes / docs</title>", Read(root, "docs", "old-notes", "2024", "index.html"));
		string music = Read(root, "music", "index.html");
		Assert.Contains("<!-- Links: file begin --><li>Own links</li><!-- Links: file end -->", music);
		Assert.Contains("<meta name=\"download\" content=\"https://www.example.org/music.zip\" />", music);
		Assert.Contains("<!-- Navigation: file blank -->", music);
		Assert.Contains("<!-- Content: begin --><p>Tracks</p>", music);

		string sitemap = Read(root, "sitemap.xml");
		foreach (string url in new[] { "https://www.example.org/", "https://www.example.org/docs/", "https://www.example.org/docs/old-notes/", "https://www.example.org/music/" })
			Assert.Contains($"<loc>{url}</loc>", sitemap);
		Assert.True(File.Exists(Path.Combine(root, "sitemap.xml.gz")));
		Assert.Contains("https://www.example.org/docs/old-notes/b.txt", Read(root, "sitemap-docs.xml"));
		// Files are split by kind: text files go into sitemap-docs.xml and images into
		// sitemap-pics.xml.
		Assert.Contains("https://www.example.org/photo.png", Read(root, "sitemap-pics.xml"));
		Assert.Contains("<a href=\"https://www.example.org/docs/old-notes/\">", Read(root, "sitemap.html"));
		Assert.Contains("<title>Index Page Sitemap of site</title>", Read(root, "sitemap.html"));
		Assert.Contains("old-notes/b.txt", Read(root, "sitemap-text.html"));
		Assert.Contains("a.txt=", Read(work, "Foldersweb-1.log"));
		Assert.Contains("'/'/https://www.example.org/docs/a.txt',", Read(work, "Foldersweb-1.log"));
		Assert.Contains("Begin generate", log);
		Assert.Contains("End generate", log);
		// The statistics post fails here, and the run still finishes.
		Assert.Contains("Failed to submit usage statistics", log);
		Assert.True(File.Exists(Path.Combine(work, "Foldersweb.db")));

		// The second run lists the new sitemaps in the root's page; after it, a run with nothing
		// changed writes nothing but sitemap-docs.xml, which lists itself with its own time.
		driver.Click("btnGo");
		driver.WaitForRun();
		Assert.Contains("sitemap.xml", Read(root, "index.html"));
		// Maps every file under the root to its last write time, leaving out sitemap-docs.xml.
		Func<Dictionary<string, DateTime>> times = () => Directory.GetFiles(root, "*", SearchOption.AllDirectories).Where(file => !file.Contains("sitemap-docs")).ToDictionary(file => file, File.GetLastWriteTimeUtc);
		Dictionary<string, DateTime> written = times();
		// The runs are over a second apart, so any rewrite shows a later time even where
		// timestamps have one-second resolution.
		Thread.Sleep(1100);
		driver.Click("btnGo");
		driver.WaitForRun();
		// The run's updated list must not name index.html.
		Assert.DoesNotContain("index.html", driver.UI(() => FormDriver.Get<TextBox>(driver.Form, "txtUpdated").Text));
		Assert.Equal(written, times());
	}

	[Fact]
	public void StartAsksForMissingSettingsAndEndsWithoutATemplate()
	{
		string root = MakeSite();
		using FormDriver driver = new FormDriver(WorkingFolder(root));
		// An empty root must be refused before any run starts.
		driver.UI(() => FormDriver.Get<TextBox>(driver.Form, "txtRoot").Text = string.Empty);
		driver.Click("btnGo");
		Assert.Contains("Please fill in Starting Path (Root) folder and Base URL settings.", driver.Answer("Missing settings", "OK"));
		// Go is enabled again after the refusal.
		Assert.True(driver.WaitFor(() => FormDriver.Get<Button>(driver.Form, "btnGo").Enabled));
		driver.UI(() => FormDriver.Get<TextBox>(driver.Form, "txtRoot").Text = "/no/such/folder");
		driver.Click("btnGo");
		Assert.Contains("The specified Starting Path (Root) folder does not exist.", driver.Answer("Missing settings", "OK"));
		Assert.True(driver.WaitFor(() => FormDriver.Get<Button>(driver.Form, "btnGo").Enabled));
		// With no template the run starts, but it ends on FileNotFoundException and writes no
		// index.
		File.Delete(Path.Combine(root, "_template.html"));
		driver.UI(() => FormDriver.Get<TextBox>(driver.Form, "txtRoot").Text = root);
		driver.Click("btnGo");
		driver.WaitForRun();
		// _newLogText is a private form field, read through FormDriver.
		Assert.Contains("Processing ended: FileNotFoundException", driver.Get<string>("_newLogText"));
		Assert.Contains("End generate", driver.Get<string>("_newLogText"));
		Assert.False(File.Exists(Path.Combine(root, "index.html")));
	}

	[Fact]
	public void NewSiteAndSettingsSurviveARestart()
	{
		string root = MakeSite();
		string other = NewFolder("blog");
		string work = WorkingFolder(root);
		using (FormDriver driver = new FormDriver(work))
		{
			// Picking the last item opens the Add new site dialog, which is then filled with
			// "blog" and accepted.
			driver.Post(() => FormDriver.Get<ComboBox>(driver.Form, "cbSite").SelectedItem = "Add new site...");
			driver.Answer("Add new site", "OK", dialog => FormDriver.Controls(dialog).OfType<TextBox>().First().Text = "blog");
			Assert.True(driver.WaitFor(() => "blog".Equals(FormDriver.Get<ComboBox>(driver.Form, "cbSite").SelectedItem)));
			driver.UI(() => { FormDriver.Get<TextBox>(driver.Form, "txtRoot").Text = other; FormDriver.Get<TextBox>(driver.Form, "txtBaseURL").Text = "https://blog.example.org"; });
			// Calling the Leave handlers saves the fields, as a user tabbing out would.
			driver.Invoke("txtBaseURL_Leave");
			// A root that another site uses is refused.
			driver.UI(() => FormDriver.Get<TextBox>(driver.Form, "txtRoot").Text = root);
			driver.Invoke("txtRoot_Leave");
			Assert.Contains("Duplicate Starting Path (Root) folder detected.", driver.Answer("Starting Path (Root) folder", "OK"));
		}
		// A second form on the same working folder reloads the settings file.
		using (FormDriver driver = new FormDriver(work))
		{
			// Sites are listed by name, with the add item last.
			Assert.Equal(new object[] { "blog", "site", "Add new site..." }, driver.UI(() => FormDriver.Get<ComboBox>(driver.Form, "cbSite").Items.Cast<object>().ToArray()));
			driver.UI(() => FormDriver.Get<ComboBox>(driver.Form, "cbSite").SelectedItem = "blog");
			Assert.Equal(other, driver.UI(() => FormDriver.Get<TextBox>(driver.Form, "txtRoot").Text));
			Assert.Equal("https://blog.example.org", driver.UI(() => FormDriver.Get<TextBox>(driver.Form, "txtBaseURL").Text));
			driver.UI(() => FormDriver.Get<ComboBox>(driver.Form, "cbSite").SelectedItem = "site");
			Assert.Equal(root, driver.UI(() => FormDriver.Get<TextBox>(driver.Form, "txtRoot").Text));
		}
	}

	[Fact]
	public void StopEndsARun()
	{
		using FormDriver driver = new FormDriver(WorkingFolder(MakeSite()));
		driver.Click("btnGo");
		// Spins until the run has flagged itself started, so Stop has something to end.
		while (!driver.Get<bool>("_started"))
			Thread.Sleep(10);
		driver.Click("btnStop");
		driver.WaitForRun();
		Assert.Contains("User stopped", driver.Get<string>("_newLogText"));
		// A stopped run leaves no token source behind.
		Assert.Null(driver.Get<CancellationTokenSource>("_tokenSource"));
	}

	[Fact]
	public void CustomFoldersLimitThePages()
	{
		string root = MakeSite();
		using FormDriver driver = new FormDriver(WorkingFolder(root));
		driver.Menu("mnuCustomFoldersSet");
		driver.Answer("Custom Folders", "OK", dialog =>
		{
			// The first check box enables the list; the subfolders switch stays off.
			FormDriver.Controls(dialog).OfType<CheckBox>().First().Checked = true;
			FormDriver.Controls(dialog).OfType<TextBox>().First().Text = root + "\\docs";
		});
		// Waits until the form has taken the dialog's values.
		Assert.True(driver.WaitFor(() => FormDriver.Get<bool>(driver.Form, "_customFoldersEnabled")));
		driver.Click("btnGo");
		driver.WaitForRun();
		Assert.True(File.Exists(Path.Combine(root, "docs", "index.html")));
		// Only docs gets a page: not the root, not its sibling and, with subfolders off, not its
		// child.
		Assert.False(File.Exists(Path.Combine(root, "index.html")));
		Assert.False(File.Exists(Path.Combine(root, "music", "index.html")));
		Assert.False(File.Exists(Path.Combine(root, "docs", "old-notes", "index.html")));
	}

	[Fact]
	public void ResetDatabaseMakesTheNextRunRedoEverything()
	{
		string root = MakeSite();
		using FormDriver driver = new FormDriver(WorkingFolder(root));
		driver.Click("btnGo");
		driver.WaitForRun();
		string preview = Path.Combine(root, "photo.png - foldersweb.jpg");
		DateTime first = File.GetLastWriteTimeUtc(preview);
		// Clear database, once confirmed, removes Foldersweb.db from the current directory.
		driver.Menu("mnuOptionsClearDatabase");
		driver.Answer("Clear database", "OK");
		Assert.True(driver.WaitFor(() => !File.Exists(Path.Combine(Environment.CurrentDirectory, "Foldersweb.db"))));
		driver.Click("btnGo");
		driver.WaitForRun();
		// A later write time shows the preview was regenerated, not skipped.
		Assert.True(File.GetLastWriteTimeUtc(preview) > first);
	}

	[Fact]
	public void AnAutoRestartDoublesTheTimeATaskMayBeSilent()
	{
		using FormDriver driver = new FormDriver(WorkingFolder(MakeSite(), settings => settings["thread_ttl"] = 1));
		// Builds a status last updated 90 seconds ago and passes it, with false, to the private
		// CheckStop; the killswitch shows the verdict.
		Func<bool> silentFor90SecondsIsKilled = () =>
		{
			Foldersweb.FolderswebTaskStatus status = new Foldersweb.FolderswebTaskStatus("x") { lastUpdateTime = Privoza.Helpers.Date.UnixTimestamp - 90 };
			driver.UI(() => typeof(Foldersweb.form1).GetMethod("CheckStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(driver.Form, new object[] { status, false }));
			return status.killswitch;
		};
		// thread_ttl is 1 minute, so 90 seconds of silence exceeds it.
		Assert.True(silentFor90SecondsIsKilled());
		// As btnGo_Click's restart after a timeout leaves it.
		driver.Set("_currentThreadAutoKillTTLMinutes", 2);
		// With 2 minutes the limit is 120 seconds, and 90 seconds stays under it.
		Assert.False(silentFor90SecondsIsKilled());
	}

	[Fact]
	public void KillThreadsWhenNotRunningSaysSo()
	{
		using FormDriver driver = new FormDriver(WorkingFolder(MakeSite()));
		driver.Menu("mnuOptionsClearThreads");
		// With no run going, Kill threads only informs the user.
		Assert.Contains("not running", driver.Answer("Info", "OK"));
	}

	[Fact]
	public void RegularFilesPutPriorityTypesFirstAndSkipArchivesBesideFolders()
	{
		string root = NewFolder("files");
		foreach (string name in new[] { "x.jpg", "y.pdf", "z.txt", "photos.zip" })
			File.WriteAllText(Path.Combine(root, name), name);
		Directory.CreateDirectory(Path.Combine(root, "photos"));
		using FormDriver driver = new FormDriver(WorkingFolder(root, settings => settings["filetype_priority"] = new JArray("pdf", "jpg")));
		// The priority setting lists pdf before jpg, and z.txt's type has no priority.
		// GetRegularFiles is private, so it is called by reflection on the UI thread.
		string[] files = driver.UI(() => (string[])typeof(Foldersweb.form1).GetMethod("GetRegularFiles", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(driver.Form, new object[] { new DirectoryInfo(root), false }));
		Assert.DoesNotContain("photos.zip", files);
		Assert.True(Array.IndexOf(files, "y.pdf") < Array.IndexOf(files, "x.jpg"));
		// x.jpg, y.pdf and z.txt remain; photos.zip is dropped because a folder named photos sits
		// beside it.
		Assert.Equal(3, files.Length);
	}

	[Fact]
	public void PdfPageFilesAreThoseOfTheirPdf()
	{
		string root = NewFolder("pages");
		foreach (string name in new[] { "a.pdf", "a.pdf-1.html", "a.pdf-2.html", "ba.pdf-1.html", "a.pdf-1.html - foldersweb.jpg" })
			File.WriteAllText(Path.Combine(root, name), name);
		using FormDriver driver = new FormDriver(WorkingFolder(root));
		string[] files = driver.UI(() => (string[])typeof(Foldersweb.form1).GetMethod("GetPdfPageFiles", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(driver.Form, new object[] { new DirectoryInfo(root), false, "a.pdf" }));
		// Only a.pdf's numbered pages are returned: ba.pdf-1.html ends with the same text, and the
		// preview image carries a further suffix.
		Assert.Equal(new[] { "a.pdf-1.html", "a.pdf-2.html" }, files.OrderBy(name => name, StringComparer.Ordinal).ToArray());
	}

	[Fact]
	public void OldSitemapsFromTheNumberOnAreDeleted()
	{
		string root = NewFolder("sitemaps");
		foreach (string name in new[] { "sitemap.xml", "sitemap-1.xml", "sitemap-2.xml", "sitemap-3.xml.gz" })
			File.WriteAllText(Path.Combine(root, name), name);
		using FormDriver driver = new FormDriver(WorkingFolder(root));
		// Glob, number pattern and a limit of 2: numbered sitemaps from 2 up are deleted, the .gz
		// one included, while sitemap.xml and sitemap-1.xml stay.
		driver.UI(() => typeof(Foldersweb.form1).GetMethod("DeleteOldSitemapFiles", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(driver.Form, new object[] { "sitemap*.xml*", "sitemap-(\\d*)\\.xml", 2 }));
		Assert.Equal(new[] { "sitemap-1.xml", "sitemap.xml" }, Directory.GetFiles(root).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal).ToArray());
	}

	[Fact]
	public void DebugModeWritesIndexLogAndTwoPassModeRunsTwice()
	{
		string root = MakeSite();
		string work = WorkingFolder(root, settings => { settings["debug_mode"] = true; settings["fast_index_mode"] = true; settings["two_pass_mode"] = true; });
		using FormDriver driver = new FormDriver(work);
		driver.Click("btnGo");
		driver.WaitForRun();
		// Debug mode writes an index.log in the folder it indexed.
		Assert.Contains("Index success - a.txt", Read(root, "docs", "index.log"));
		// The second pass writes its own log, numbered 2.
		Assert.Contains("a.txt=", Read(work, "Foldersweb-2.log"));
	}
}
