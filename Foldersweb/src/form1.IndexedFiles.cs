using System.Net;
using System.Text.RegularExpressions;
using Foldersweb.Database.Models;
using SixLabors.ImageSharp;

namespace Foldersweb;

public partial class form1
{
	/// <summary>
	/// One processing record per (root-relative path, method). Asked with update false, it is
	/// stale when there is no record, the version differs, or the file or the dependency was
	/// written after the record was made; a missing file counts as never written. With update
	/// true it records the version and the time now.
	/// </summary>
	private bool IsStale(string path, string dependencyPath, string processingMethod, long version, bool update)
	{
		string relativePath = ToRelativeWebPath(path);
		lock (_db)
		{
			MetadataHeader header = GetMetadataHeader(relativePath, processingMethod);
			if (update)
			{
				if (header == null)
				{
					_db.MetadataHeaders.Add(header = new MetadataHeader { FilePath = relativePath, ProcessingMethod = processingMethod });
				}
				header.Version = version;
				header.Recorded = DateTime.UtcNow;
				_db.SaveChanges();
				return false;
			}
			return header == null || header.Version != version || File.GetLastWriteTimeUtc(path) > header.Recorded || File.GetLastWriteTimeUtc(dependencyPath) > header.Recorded;
		}
	}

	/// <summary>
	/// The folder that GenerateIndex is listing.
	/// </summary>
	private sealed class IndexedFolder
	{
		internal form1 form;
		internal FolderswebTaskStatus taskStatus;
		internal string parent;
		internal DirectoryInfo parentInfo;

		internal bool IsDependencyStale(string path, string dependencyPath, string processingMethod, long version, bool update) => form.IsStale(path, dependencyPath, processingMethod, version, update);
	}

	/// <summary>
	/// What one listing pass shares with GenerateIndex: reindex asks for another pass, and
	/// filesIndexed collects the listed files for the site log.
	/// </summary>
	private sealed class FolderScope
	{
		internal IndexedFolder folder;
		internal bool reindex;
		internal List<string> filesIndexed;
	}

	private sealed partial class FileIndexer
	{
		internal FolderScope folderScope;
		internal Action<string> DebugLog;
		internal List<string[]> fileComponentsIndexedSoFar = new List<string[]>();
		// The folder's header and footer with their markers, and its navigation items.
		internal string header;
		internal string footer;
		internal string navigation;

		private void DeletePreviewImage(string path)
		{
			if (File.Exists(path))
			{
				DebugLog.Invoke($"Delete \"{path}\"");
				folderScope.folder.form.TryDelete(path, folderScope.folder.taskStatus);
			}
		}

		internal static bool IsValidImageFile(string path)
		{
			try
			{
				using Image image = Image.Load(path);
				return true;
			}
			catch
			{
				return false;
			}
		}
	}

	private sealed class IndexedFile
	{
		internal FileIndexer indexer;
		internal string path;

		/// <summary>
		/// The format read from the file's content, such as "PNG", or null when it is no image.
		/// </summary>
		internal string DetectImageFormat() => Image.DetectFormat(path)?.Name;

		internal bool IsStale(string processingMethod, long version, string file, bool update) => indexer.folderScope.folder.IsDependencyStale(path, file, processingMethod, version, update);
	}

	private sealed class IndexedPdf
	{
		internal IndexedFile file;
		internal bool isPdf;
		internal string pdfPath;
		internal string pdfFileNameOnly;
		internal Dictionary<int, string> titles;
		internal List<string> previousTitlePrefixes;
		internal string[] newFilenameComponents;

		/// <summary>
		/// The page's first line of text that no earlier page began with (a running header is
		/// left out), cut to 60 characters, then the page number.
		/// </summary>
		internal string GeneratePageTitle(string html, int page, int pageCount)
		{
			string text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<(style|script)[\\s\\S]*?</\\1>", string.Empty), "<[^>]*>", "\n"));
			string[] lines = text.Split('\n').Select(line => Regex.Replace(line, "\\s+", " ").Trim()).Where(line => line.Length > 0).ToArray();
			string line = lines.FirstOrDefault(candidate => !previousTitlePrefixes.Contains(candidate)) ?? string.Empty;
			if (lines.Length > 0)
			{
				previousTitlePrefixes.Add(lines[0]);
			}
			if (line.Length > 60)
			{
				line = line.Substring(0, 60).Trim() + "...";
			}
			return titles[page] = (line.Length > 0 ? line + " - " : string.Empty) + $"{pdfFileNameOnly} page {page} of {pageCount}";
		}

		/// <summary>
		/// Page 0: the links to this PDF's page files, under its list entry. Page n: on page n's
		/// file, the links to the PDF and the pages before and after it. Empty for a file that is
		/// no PDF.
		/// </summary>
		internal string GenerateLinks(int page)
		{
			if (!isPdf)
			{
				return string.Empty;
			}
			form1 form = file.indexer.folderScope.folder.form;
			Func<int, string, string> link = (number, text) => File.Exists($"{pdfPath}-{number}.html") ? $"<li class=\"file is-pdf-page\"><a href=\"{form.UriEncode($"{pdfFileNameOnly}-{number}.html")}\">{form.HtmlEncode(text)}</a></li>\r\n" : string.Empty;
			if (page > 0)
			{
				return $"<li class=\"file is-pdf\"><a href=\"{form.UriEncode(pdfFileNameOnly)}\">{form.HtmlEncode(pdfFileNameOnly)}</a></li>\r\n" + link(page - 1, $"Previous page ({page - 1})") + link(page + 1, $"Next page ({page + 1})");
			}
			string links = string.Empty;
			for (int number = 1; File.Exists($"{pdfPath}-{number}.html"); number++)
			{
				links += link(number, $"{pdfFileNameOnly} page {number}");
			}
			return links;
		}

		/// <summary>
		/// True when an earlier file has the same name but for the extension.
		/// </summary>
		internal bool IsSameAsIndexed(string[] components) => components.Length > 1 && components.Length == newFilenameComponents.Length && components.Take(components.Length - 1).SequenceEqual(newFilenameComponents.Take(newFilenameComponents.Length - 1));
	}
}
