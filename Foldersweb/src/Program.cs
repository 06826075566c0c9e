/*
 * Runs form1 as the main window on a single-threaded apartment thread.
 */
namespace Foldersweb;

public static class Program
{
	[STAThread]
	public static void Main() => Application.Run(new form1());
}
