/*
 * Moves every top-level file and folder from one directory into another, replacing same-named
 * entries there, then deletes the source directory.
 */
using System.IO;

namespace Privoza.IO
{
	public static class DirectoryHelper
	{
		public static void MoveDirectoryContents(string from, string to) {
			Directory.CreateDirectory(to);

			foreach (string path in Directory.EnumerateFileSystemEntries(from)) {
				if (File.Exists(path)) {
					// Paths are joined with a backslash, so this expects Windows-style paths.
					string newPath = to + "\\" + Path.GetFileName(path);
					if (File.Exists(newPath)) {
						File.Delete(newPath);
					}
					File.Move(from + "\\" + Path.GetFileName(path), newPath);
				} else if (Directory.Exists(path)) {
					string newPath = to + "\\" + Path.GetFileName(path);
					if (Directory.Exists(newPath)) {
						Directory.Delete(newPath, true);
					}
					Directory.Move(from + "\\" + Path.GetFileName(path), newPath);
				}
			}

			Directory.Delete(from, true);
		}
	}
}
