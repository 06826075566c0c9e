using Foldersweb.Database.Models;
using Microsoft.EntityFrameworkCore;

namespace Foldersweb.Database.Context;

/// <summary>
/// Foldersweb.db in the working folder: the last run's log and the processing records.
/// </summary>
public class DBContext : DbContext
{
	public DbSet<Log> Logs { get; set; }
	public DbSet<MetadataHeader> MetadataHeaders { get; set; }

	protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) => optionsBuilder.UseSqlite("Data Source=Foldersweb.db");
}
