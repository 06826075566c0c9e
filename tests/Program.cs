using System.Windows.Forms;
using Privoza.Helpers;

namespace Tests;

// Runs the library's and the program's code in a process of its own, for what is read once per
// process: Argv from the command line, and form1's first start.
public static class Program
{
	public static int Main(string[] args)
	{
		if (args[0] == "argv")
		{
			Console.WriteLine($"{Argv.argv.logFile}|{Argv.argv.log_file}|{Argv.argv.verbose}|{Argv.argv.level}|{Argv.argv.missing}|{Argv.argv.query}");
		}
		if (args[0] == "first-start")
		{
			Environment.CurrentDirectory = args[1];
			Console.WriteLine(FormDriver.Run(form => FormDriver.Get<TextBox>(form, "txtSystem").Text));
			Environment.Exit(0);
		}
		return 0;
	}
}
