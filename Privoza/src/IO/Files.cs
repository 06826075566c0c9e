/*
 * Extension methods that open a file by name for binary or text reading or writing, pass the
 * reader or writer to a callback and dispose it afterwards, plus little-endian 32-bit read and
 * write.
 */
using System;
using System.IO;

namespace Privoza.IO
{
	public static class Files
	{
		public static void BinaryReader(this string filename, Action<BinaryReader> action) {
			// A missing file is skipped silently; the callback is not run.
			if (File.Exists(filename)) {
				using (BinaryReader file = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))) {
					action(file);
				}
			}
		}

		public static void BinaryWriter(this string filename, Action<BinaryWriter> action) {
			// Create truncates an existing file; FileShare.None keeps others from opening it
			// meanwhile.
			using (BinaryWriter file = new BinaryWriter(new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))) {
				action(file);
			}
		}

		public static void StreamReader(this string filename, Action<StreamReader> action) {
			if (File.Exists(filename)) {
				using (StreamReader file = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))) {
					action(file);
				}
			}
		}

		public static void StreamWriter(this string filename, Action<StreamWriter> action) {
			using (StreamWriter file = new StreamWriter(new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))) {
				action(file);
			}
		}

		public static uint ReadLittleEndianUInt32(this BinaryReader file) {
			uint b1 = (uint) file.ReadByte() & 0xFF;
			uint b2 = ((uint) file.ReadByte() << 8) & 0xFF00;
			uint b3 = ((uint) file.ReadByte() << 16) & 0xFF0000;
			uint b4 = ((uint) file.ReadByte() << 24) & 0xFF000000;

			// Bytes are least significant first: 01 02 03 04 reads as 0x04030201.
			return b4 + b3 + b2 + b1;
		}

		public static void WriteLittleEndianUInt32(this BinaryWriter file, uint num) {
			// Inverse of the read: 0x04030201 is written as 01 02 03 04.
			file.Write((byte) (num & 0xFF));
			file.Write((byte) ((num >> 8) & 0xFF));
			file.Write((byte) ((num >> 16) & 0xFF));
			file.Write((byte) ((num >> 24) & 0xFF));
		}
	}
}
