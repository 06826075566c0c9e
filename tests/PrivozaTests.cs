/*
 * Exercises the Privoza library against real services: a MariaDB server for Database, a local SMTP
 * sink run through Python for Email, the file system for FileLogger, SystemSettings and the binary
 * helpers, and a child process for argument parsing. The tests share only two helpers. NewFolder
 * gives each test a fresh temporary directory, and Config turns a dictionary into an
 * IConfiguration. Tests that change the process-wide current directory or the SystemSettings
 * singleton put both back in finally blocks. xUnit runs the tests of one class one after another,
 * so these changes do not race.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Privoza.Email;
using Privoza.Facilities;
using Privoza.Helpers;
using Privoza.IO;
using Privoza.Logging;
using Xunit;

namespace Tests;

public class PrivozaTests
{
	// The MariaDB that .ci/run starts; PRIVOZA_CONNECTION_STRING points elsewhere.
	private static readonly string ConnectionString = Environment.GetEnvironmentVariable("PRIVOZA_CONNECTION_STRING") ?? "Server=127.0.0.1;Port=3306;Database=privoza;Uid=privoza;Pwd=privoza;SslMode=None";

	/// <summary>
	/// Creates a uniquely named directory under the system temp path. The GUID in "N" form is 32
	/// hex digits with no hyphens, so names never clash across tests or runs. The folders are left
	/// behind after the test.
	/// </summary>
	private static string NewFolder()
	{
		string folder = Path.Combine(Path.GetTempPath(), "privoza-test-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
		return folder;
	}

	[Fact]
	public void DatabaseBindsParametersBuffersAndReadsBack()
	{
		// A table name of 't' plus 8 random hex characters keeps runs against the same database
		// from colliding. It is spliced into the SQL text because identifiers cannot be bound as
		// parameters.
		string table = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
		// Every call reports its errors by adding to this list, so the single Assert.Empty after
		// DROP catches a failure in any step.
		List<string> errors = new List<string>();
		using (Database db = new Database(ConnectionString))
		{
			db.ExecuteRaw($"CREATE TABLE {table} (id INT, name VARCHAR(50), day DATE, note VARCHAR(50))", errors.Add);
			db.Execute($"INSERT INTO {table} VALUES (?, ?, ?, ?)", errors.Add, 1, "why? it's", new DBDate(new DateTime(2024, 2, 29, 13, 5, 0)), null);
			// Buffered values are written into the text: quotes, backslashes, a '?' and a null must survive.
			db.Buffer($"INSERT INTO {table} VALUES (?, ?, ?, ?)", errors.Add, 2, "it's a \\ path?", new DBDate(new DateTime(2024, 3, 1)), null);
			// With id >= 1 both inserted rows come back, the bound row first and the buffered row
			// second.
			DBResult rows = db.Select($"SELECT * FROM {table} WHERE id >= ? ORDER BY id", errors.Add, 1);
			List<DBResult> grids = db.SelectMultiple($"SELECT name FROM {table} WHERE id = ?; SELECT COUNT(*) AS n FROM {table}", errors.Add, 2);
			db.ExecuteRaw($"DROP TABLE {table}", errors.Add);

			Assert.Empty(errors);
			Assert.Equal(2, rows.Count);
			dynamic first = rows[0];
			Assert.Equal("why? it's", first.name);
			// The DATE column drops the stored time of day, so the bound value comes back as
			// midnight.
			Assert.Equal(new DateTime(2024, 2, 29), first.day);
			Assert.Equal(DBNull.Value, first.note);
			// Reading a column the row does not have yields an empty string rather than throwing.
			Assert.Equal(string.Empty, first.nosuchcolumn);
			Assert.Equal("it's a \\ path?", ((dynamic)rows[1]).name);
			Assert.Equal(new DateTime(2024, 3, 1), ((dynamic)rows[1]).day);
			Assert.Equal(DBNull.Value, ((dynamic)rows[1]).note);
			// SelectMultiple returns one DBResult per statement, and COUNT(*) comes back as a
			// long, hence 2L.
			Assert.Equal(2, grids.Count);
			Assert.Equal("it's a \\ path?", ((dynamic)grids[0][0]).name);
			Assert.Equal(2L, ((dynamic)grids[1][0]).n);
		}
	}

	[Fact]
	public void DatabaseReportsErrorsToTheLogger()
	{
		List<string> errors = new List<string>();
		using Database db = new Database(ConnectionString);
		// The failed query yields an empty result and exactly one error whose text names the
		// table.
		DBResult rows = db.Select("SELECT * FROM no_such_table_here", errors.Add);
		Assert.Empty(rows);
		Assert.Contains("no_such_table_here", Assert.Single(errors));
		// A value that cannot be read ends each read, and the connection serves the next command.
		db.Select("SELECT DATE('0000-00-00') AS d", errors.Add);
		db.SelectMultiple("SELECT 1 AS n; SELECT DATE('0000-00-00') AS d", errors.Add);
		Assert.Equal(1, Convert.ToInt32(((dynamic)db.Select("SELECT 1 AS n", errors.Add).Single()).n));
		// There are three errors: the missing table, the zero date read by Select, and the zero
		// date in the second result of SelectMultiple. The SELECT 1 between them adds none.
		Assert.Equal(3, errors.Count);

		// A connection string passed in wins over the one in Settings.ini.
		FieldInfo singleton = typeof(SystemSettings).GetField("_singleton", BindingFlags.NonPublic | BindingFlags.Static);
		object saved = singleton.GetValue(null);
		string previous = Environment.CurrentDirectory;
		Environment.CurrentDirectory = NewFolder();
		try
		{
			File.WriteAllText("Settings.ini", "{\"connection_string\": \"Server=127.0.0.1;Port=1;Database=none;Uid=none;Pwd=none\"}");
			singleton.SetValue(null, Activator.CreateInstance(typeof(SystemSettings), nonPublic: true));
			using Database other = new Database(ConnectionString);
			Assert.Single(other.Select("SELECT 1 AS n", errors.Add));
		}
		finally
		{
			// Restoring the saved instance and the directory keeps the faked settings out of later
			// tests.
			singleton.SetValue(null, saved);
			Environment.CurrentDirectory = previous;
		}
	}

	/// <summary>
	/// Builds an in-memory configuration in which colon-separated keys such as Email:Smtp:Host
	/// become nested sections.
	/// </summary>
	private static IConfiguration Config(Dictionary<string, string> values) => new ConfigurationBuilder().AddInMemoryCollection(values).Build();

	[Fact]
	public async Task EmailSendDeliversThroughSmtp()
	{
		// The Mailbox handler stores mail in maildir layout, which needs the tmp, new and cur
		// subfolders.
		string maildir = NewFolder();
		foreach (string part in new[] { "tmp", "new", "cur" })
			Directory.CreateDirectory(Path.Combine(maildir, part));
		// Binding to port 0 lets the system pick a free port. The listener is stopped at once so
		// the sink process can bind that port.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		// The sink takes mail only from a client that logs in as app/secret.
		using Process sink = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-c \"import sys, time\nfrom aiosmtpd.controller import Controller\nfrom aiosmtpd.handlers import Mailbox\nfrom aiosmtpd.smtp import AuthResult\nController(Mailbox(sys.argv[1]), hostname='127.0.0.1', port=int(sys.argv[2]), auth_required=True, auth_require_tls=False, authenticator=lambda server, session, envelope, mechanism, data: AuthResult(success=(data.login, data.password) == (b'app', b'secret'))).start()\ntime.sleep(600)\" {maildir} {port}") { UseShellExecute = false });
		try
		{
			Email email = new Email(Config(new Dictionary<string, string> { ["Email:Smtp:Host"] = "127.0.0.1", ["Email:Smtp:Port"] = port.ToString(), ["Email:Smtp:Username"] = "app", ["Email:Smtp:Password"] = "secret", ["Email:FromEmail"] = "app@example.org" }));
			// Each failed send waits 200 ms and retries. The filter stops catching once i reaches
			// 50, so after about ten seconds of failures the exception escapes and fails the test.
			for (int i = 0; ; i++)
			{
				try
				{
					await email.Send("dev@example.org", "Nightly report", "<p>All good</p>");
					break;
				}
				catch (Exception) when (i < 50)
				{
					// The sink is still starting.
					Thread.Sleep(200);
				}
			}
			// Single also asserts that exactly one message was delivered into new.
			string message = File.ReadAllText(Directory.GetFiles(Path.Combine(maildir, "new")).Single());
			Assert.Contains("Subject: Nightly report", message);
			Assert.Contains("To: dev@example.org", message);
			Assert.Contains("All good", message);
		}
		finally
		{
			// The sink would otherwise sleep for 600 seconds, so it is killed whether or not the
			// test passed.
			sink.Kill();
		}
	}

	/// <summary>
	/// Fake IEmail that records each Send as "to|subject|html" instead of mailing. SendBySendGrid
	/// throws, so any use of it fails the test.
	/// </summary>
	private sealed class RecordingEmail : IEmail
	{
		public readonly List<string> Sent = new List<string>();

		public Task<SendGrid.Response> SendBySendGrid(string system, string toEmail, string subject, string html) => throw new NotSupportedException();

		public Task Send(string toEmail, string subject, string html)
		{
			Sent.Add(toEmail + "|" + subject + "|" + html);
			return Task.CompletedTask;
		}
	}

	[Fact]
	public void FileLoggerWritesItsFileAndMailsWhenItCannot()
	{
		string folder = NewFolder();
		RecordingEmail email = new RecordingEmail();
		// LogFileSubPath is a date format naming the subfolder. A zero-minute offset makes that
		// month the UTC one, which the test rebuilds with DateTime.UtcNow.
		FileLogger logger = new FileLogger(Config(new Dictionary<string, string>
		{
			["AppName"] = "Nightly",
			["Logging:DeveloperEmail"] = "dev@example.org",
			["Logging:LogFileBasePath"] = folder,
			["Logging:LogFileSubPath"] = "yyyy-MM",
			["Logging:LogToConsole"] = "no",
			["Logging:TimezoneMinutesOffset"] = "0",
		}), email);

		logger.Trace("first entry");
		// Each level gets its own file, Trace.log here. The pattern expects a bracketed number, a
		// bracketed timestamp, a second timestamp, the message and an End of log rule.
		string log = File.ReadAllText(Path.Combine(folder, DateTime.UtcNow.ToString("yyyy-MM"), "Trace.log"));
		Assert.Matches(@"^\[\d+\] \[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] \d{4}-\d\d-\d\d \d\d:\d\d:\d\d\s+first entry\s+=+ End of log =+", log);
		Assert.Empty(email.Sent);

		// A file where the log folder should be makes the write fail.
		Directory.Delete(folder, true);
		// With a file at the folder path the write fails, and the logger mails the developer
		// instead, using a subject built from AppName and the level's file name.
		File.WriteAllText(folder, "not a folder");
		logger.Error("second entry");
		string sent = Assert.Single(email.Sent);
		Assert.StartsWith("dev@example.org|Nightly FileLogger - Error.log|", sent);
		Assert.Contains("second entry", sent);
	}

	[Fact]
	public void SystemSettingsSavesAndLoadsSettingsIni()
	{
		string previous = Environment.CurrentDirectory;
		Environment.CurrentDirectory = NewFolder();
		try
		{
			File.WriteAllText("Settings.ini", "{\"language\": \"en\", \"enable_translation\": \"1\"}");
			// The non-public constructor reads Settings.ini from the current directory, which is
			// the fresh folder set above.
			dynamic settings = Activator.CreateInstance(typeof(SystemSettings), nonPublic: true);
			Assert.Equal("en", settings.language);
			// IsTrue accepts the string "1". A missing setting reads as empty and is not true.
			Assert.True(settings.IsTrue(settings.enable_translation));
			Assert.False(settings.IsTrue(settings.missing_setting));
			// Save merges into the file: language is overwritten, retries is added, and
			// enable_translation, which was not passed, is kept, as the reload shows. The number
			// reads back as a long.
			Assert.True(settings.Save(new { language = "sl", retries = 3 }));

			dynamic reloaded = Activator.CreateInstance(typeof(SystemSettings), nonPublic: true);
			Assert.Equal("sl", reloaded.language);
			Assert.Equal(3L, reloaded.retries);
			Assert.Equal("1", reloaded.enable_translation);
		}
		finally
		{
			Environment.CurrentDirectory = previous;
		}
	}

	[Fact]
	public void ArgvReadsSwitchesUnderEachSpelling()
	{
		// CodeBase is a file URI, and LocalPath turns it into a plain path that mono can run.
		string tests = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
		using Process process = Process.Start(new ProcessStartInfo("mono", $"\"{tests}\" argv --log-file=a.txt --level 3 -verbose --query=a=b") { UseShellExecute = false, RedirectStandardOutput = true });
		// The child prints its parsed values joined by '|'. Here --log-file=a.txt is read under
		// two spellings, -verbose gives True, "--level 3" takes the next argument as its value,
		// and --query=a=b keeps everything after the first '='.
		string output = process.StandardOutput.ReadToEnd().Trim();
		process.WaitForExit();
		Assert.Equal("a.txt|a.txt|True|3|False|a=b", output);
	}

	[Fact]
	public void EmbeddedResourceUriNamesTheAssemblyAndThePath() => Assert.Equal("pack://application:,,,/Privoza;component/Images/logo.png", AssemblyHelper.GetEmbeddedResourceURI("Privoza", "Images/logo.png"));

	[Fact]
	public void DynamicGivesEmptyForMissingKeys()
	{
		// Missing members read as an empty string both through dynamic access and through the
		// indexer.
		dynamic bag = new Dynamic();
		bag.colour = "red";
		Assert.Equal("red", ((Dynamic)bag)["colour"]);
		Assert.Equal(string.Empty, bag.size);
		Assert.Equal(string.Empty, ((Dynamic)bag)["size"]);
	}

	[Fact]
	public void DateCountsWorkingDaysTimeSinceAndOverlaps()
	{
		DateTime friday = new DateTime(2024, 3, 1);
		// From a Friday, one working day lands on Monday and minus two lands on Wednesday. Zero
		// from a Sunday moves back to the Friday before.
		Assert.Equal(new DateTime(2024, 3, 4), friday.AddWorkingDays(1));
		Assert.Equal(new DateTime(2024, 2, 28), friday.AddWorkingDays(-2));
		Assert.Equal(friday, new DateTime(2024, 3, 3).AddWorkingDays(0));
		// The elapsed time is at least 1 day, 2 hours and 5.5 seconds, yet the expected text shows
		// 5 secs, so seconds are cut down rather than rounded, and zero minutes are left out. A
		// time in the future reads as just now.
		Assert.Equal("1 day, 2 hours and 5 secs ago", Date.TimeSince(DateTime.Now.AddDays(-1).AddHours(-2).AddSeconds(-5.5)));
		Assert.Equal("just now", Date.TimeSince(DateTime.Now.AddMinutes(1)));
		// Identical ranges overlap. Ranges that only touch, one ending where the other starts, do
		// not overlap when the last argument is false.
		Assert.True(Date.DateTimeOverlaps(friday, friday.AddDays(2), friday, friday.AddDays(2), false));
		Assert.False(Date.DateTimeOverlaps(friday, friday.AddDays(1), friday.AddDays(1), friday.AddDays(2), false));
	}

	[Fact]
	public void FilesReadAndWriteLittleEndian()
	{
		string file = Path.Combine(NewFolder(), "n.bin");
		// Little-endian puts the lowest byte first, so 0x04030201 is stored as 1, 2, 3, 4 and read
		// back unchanged.
		file.BinaryWriter(writer => writer.WriteLittleEndianUInt32(0x04030201));
		Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(file));
		uint read = 0;
		file.BinaryReader(reader => read = reader.ReadLittleEndianUInt32());
		Assert.Equal(0x04030201u, read);
	}
}
