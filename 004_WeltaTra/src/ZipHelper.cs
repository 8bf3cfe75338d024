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
					var filepath = Path.Combine(target, entry.Name);
					var directory = Path.GetDirectoryName(filepath);

					if (entry.IsDirectory && !String.IsNullOrEmpty(directory) && !Directory.Exists(directory))
					{
						Directory.CreateDirectory(directory);
					}
					else
					{
						var data = new byte[2048];
						using (var fileStream = File.Create(filepath))
						{
							int count;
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
