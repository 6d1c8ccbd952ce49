using System;
using System.Collections.Generic;
using System.IO;

namespace MelvaRex.Utils
{
	public static class FileUtils
	{
		/// <summary>
		/// Processes that hold the file open, as "name (pid)". Only Linux tells this (through
		/// /proc); elsewhere, or when nothing can be read, the list is empty.
		/// </summary>
		public static List<string> WhoIsLocking(string path)
		{
			var result = new List<string>();
			string full = Path.GetFullPath(path);
			if (!Directory.Exists("/proc")) return result;
			foreach (string proc in Directory.GetDirectories("/proc"))
			{
				if (!int.TryParse(Path.GetFileName(proc), out int pid)) continue;
				try
				{
					foreach (string fd in Directory.GetFiles(Path.Combine(proc, "fd")))
					{
						if (new FileInfo(fd).LinkTarget != full) continue;
						result.Add(File.ReadAllText(Path.Combine(proc, "comm")).Trim() + " (" + pid + ")");
						break;
					}
				}
				catch (Exception)
				{
					// Procesy jinych uzivatelu se cist nedaji - preskocit.
				}
			}
			return result;
		}
	}
}
