namespace Foldersweb.Database.Models;

/// <summary>
/// One processing step done on a file: FilePath is relative to the root with "/", Version is the
/// step's version and Recorded the UTC time it was done.
/// </summary>
public class MetadataHeader
{
	public int Id { get; set; }
	public string FilePath { get; set; }
	public string ProcessingMethod { get; set; }
	public long Version { get; set; }
	public DateTime Recorded { get; set; }
}
