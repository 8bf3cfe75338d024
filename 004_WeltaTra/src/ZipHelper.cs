/*
 * Extracts a zip archive into a folder by streaming its entries through SharpZipLib, skipping any
 * entry whose resolved path falls outside the target. The file overload opens the archive and
 * passes the stream to the extension overload.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;

namespace WeltaTra
{
	public static class ZipHelper
	{
		public static void DecompressToDirectory(string filename, string target)
		{
			using (var sourceStream = File.OpenRead(filename))

			{
				sourceStream.DecompressToDirectory(target);
			}
		}

		public static void DecompressToDirectory(this Stream source, string target)
		{
			target = Path.GetFullPath(target);
			using (var zipInputStream = new ZipInputStream(source))
			{
				ZipEntry entry;

				while ((entry = zipInputStream.GetNextEntry()) != null)
				{
					var filepath = Path.GetFullPath(Path.Combine(target, entry.Name));
					// The required prefix is the target plus exactly one separator, so for target
					// C:\out both "..\x" and a sibling such as C:\outX are skipped; the match is
					// ordinal and case-sensitive.
					if (!filepath.StartsWith(target.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
					{
						continue;
					}
					var directory = Path.GetDirectoryName(filepath);

					if (!String.IsNullOrEmpty(directory) && !Directory.Exists(directory))
					{
						Directory.CreateDirectory(directory);
					}
					if (!entry.IsDirectory)
					{
						var data = new byte[2048];
						using (var fileStream = File.Create(filepath))
						{
							int count;
							// Copies the entry in 2048-byte chunks; Read returns 0 at the end of
							// the current entry, and File.Create overwrites an existing file.
							while ((count = zipInputStream.Read(data, 0, data.Length)) > 0)
							{
								fileStream.Write(data, 0, count);
							}
						}
					}
				}
			}
		}
	}
}
