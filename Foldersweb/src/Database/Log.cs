/*
 * Log row entity: an id, text stored in column Log, and an update string.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Foldersweb.Database.Models;

public class Log
{
	public int Id { get; set; }
	[Column("Log")]
	public string Text { get; set; }
	public string Updated { get; set; }
}
