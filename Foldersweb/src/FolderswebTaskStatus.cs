using System.Diagnostics;

namespace Foldersweb;

/// <summary>
/// What one folder's task is doing, as the watchdog, CheckStop and the Threads tab read it.
/// lastUpdateTime starts at now, so a new task is not taken for one that stopped reporting.
/// </summary>
public class FolderswebTaskStatus
{
	public string path;
	public string name;
	public Task task;
	public Thread watchdog;
	public List<FolderswebTaskStatus> childTasks = new List<FolderswebTaskStatus>();
	public List<Process> childProcesses = new List<Process>();
	public string currentActivity;
	public string currentIndexingFile;
	public string lastMessage;
	public string lastFileWrite;
	public long lastUpdateTime = Privoza.Helpers.Date.UnixTimestamp;
	public bool indexingTaskDone;
	public bool killswitch;
	public int reindexCount;

	public FolderswebTaskStatus(string path)
	{
		this.path = path;
		name = path;
	}
}
