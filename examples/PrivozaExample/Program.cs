using Microsoft.Extensions.Configuration;
using Privoza.Email;
using Privoza.Facilities;
using Privoza.Logging;

// Privoza in short: Settings.ini gives the MySQL connection and the SMTP server; rows are written
// with ? parameters, read back and printed, one mail is sent, and each step is logged.
ConsoleLogger logger = new ConsoleLogger();
dynamic settings = SystemSettings.Settings;

using (Database db = new Database())
{
	db.ExecuteRaw("CREATE TABLE IF NOT EXISTS example_visits (name VARCHAR(50), visited DATE)", logger.Error);
	db.Execute("INSERT INTO example_visits VALUES (?, ?)", logger.Error, "Ana", new DBDate(DateTime.Today));
	db.Execute("INSERT INTO example_visits VALUES (?, ?)", logger.Error, "O'Brien", new DBDate(DateTime.Today.AddDays(-1)));
	foreach (dynamic row in db.Select("SELECT name, visited FROM example_visits WHERE visited >= ? ORDER BY visited", logger.Error, new DBDate(DateTime.Today.AddDays(-1))))
		Console.WriteLine($"{row.name}\t{row.visited:yyyy-MM-dd}");
	logger.Trace("Rows written and read back");
}

IConfiguration config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
{
	["Email:Smtp:Host"] = settings.smtp_host,
	["Email:Smtp:Port"] = settings.smtp_port,
	["Email:FromEmail"] = settings.from_email,
}).Build();
await new Email(config).Send(settings.to_email, "Privoza example", "<p>Sent by the Privoza example.</p>");
logger.Trace("Mail sent to " + settings.to_email);
