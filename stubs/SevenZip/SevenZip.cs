// Stand-in for SevenZipSharp, which no registry serves: only the members that RemoteFile calls.
// It does the work through the 7-Zip console program beside the library given to SetLibraryPath
// (p7zip-full: /usr/lib/p7zip/7z.so and /usr/lib/p7zip/7z).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace SevenZip
{
	public enum OutArchiveFormat
	{
		SevenZip,
		Zip,
		Tar
	}

	public enum ZipEncryptionMethod
	{
		ZipCrypto,
		Aes128,
		Aes192,
		Aes256
	}

	public class SevenZipCompressor
	{
		private static string program;

		public OutArchiveFormat ArchiveFormat { get; set; }

		public ZipEncryptionMethod ZipEncryptionMethod { get; set; }

		public static void SetLibraryPath(string libraryPath)
		{
			if (!File.Exists(libraryPath)) throw new FileNotFoundException("7-Zip library not found", libraryPath);
			program = Path.Combine(Path.GetDirectoryName(libraryPath), "7z");
		}

		public void CompressStreamDictionary(Dictionary<string, Stream> streamDictionary, Stream archiveStream)
		{
			CompressStreamDictionary(streamDictionary, archiveStream, null);
		}

		public void CompressStreamDictionary(Dictionary<string, Stream> streamDictionary, Stream archiveStream, string password)
		{
			InTempFolder(folder =>
			{
				// The entries get a folder of their own, so that none can take the archive's name.
				var entries = Directory.CreateDirectory(Path.Combine(folder, "entries")).FullName;
				foreach (var entry in streamDictionary)
					using (var file = File.Create(Path.Combine(entries, entry.Key))) entry.Value.CopyTo(file);
				var type = ArchiveFormat == OutArchiveFormat.SevenZip ? "7z" : ArchiveFormat.ToString();
				var method = password != null && ArchiveFormat == OutArchiveFormat.Zip ? " -mem=" + ZipEncryptionMethod : "";
				Run(entries, "a -t" + type + Password(password) + method + " ../archive.out -- " + string.Join(" ", streamDictionary.Keys.Select(Quote)));
				using (var archive = File.OpenRead(Path.Combine(folder, "archive.out"))) archive.CopyTo(archiveStream);
			});
		}

		internal static void InTempFolder(Action<string> action)
		{
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			try
			{
				action(folder);
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		internal static string Password(string password)
		{
			return password == null ? "" : " " + Quote("-p" + password);
		}

		internal static string Quote(string argument)
		{
			return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		// Runs the console program and returns what it wrote to standard output; a failure
		// (a wrong password among them) throws with what it wrote to standard error.
		internal static byte[] Run(string folder, string arguments)
		{
			var info = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			using (var process = Process.Start(info))
			using (var output = new MemoryStream())
			{
				// A missing password would be asked for on standard input.
				process.StandardInput.Close();
				var error = process.StandardError.ReadToEndAsync();
				process.StandardOutput.BaseStream.CopyTo(output);
				process.WaitForExit();
				if (process.ExitCode != 0) throw new IOException("7-Zip failed: " + error.Result.Trim());
				return output.ToArray();
			}
		}
	}

	public class SevenZipExtractor : IDisposable
	{
		private readonly byte[] archive;
		private readonly string password;

		public SevenZipExtractor(Stream archiveStream) : this(archiveStream, null) { }

		public SevenZipExtractor(Stream archiveStream, string password)
		{
			using (var copy = new MemoryStream())
			{
				archiveStream.CopyTo(copy);
				archive = copy.ToArray();
			}
			this.password = password;
		}

		// Holds nothing native: the archive is a copy in memory, and each extraction's folder goes at once.
		public void Dispose() { }

		public void ExtractFile(int index, Stream extractStream)
		{
			ExtractFile(null, index, extractStream);
		}

		public void ExtractFile(string fileName, Stream extractStream)
		{
			ExtractFile(fileName, -1, extractStream);
		}

		private void ExtractFile(string fileName, int index, Stream extractStream)
		{
			SevenZipCompressor.InTempFolder(folder =>
			{
				File.WriteAllBytes(Path.Combine(folder, "archive"), archive);
				// Entries are listed after the "----------" line, each as "Path = name".
				var entries = Encoding.UTF8.GetString(SevenZipCompressor.Run(folder, "l -slt" + SevenZipCompressor.Password(password) + " archive"))
					.Split('\n').SkipWhile(line => line.Trim() != "----------")
					.Where(line => line.StartsWith("Path = ")).Select(line => line.Substring(7).TrimEnd('\r')).ToList();
				var name = fileName ?? entries.ElementAtOrDefault(index);
				if (name == null || !entries.Contains(name)) throw new ArgumentException("No such entry in the archive: " + (fileName ?? index.ToString()));
				var bytes = SevenZipCompressor.Run(folder, "e -so" + SevenZipCompressor.Password(password) + " archive -- " + SevenZipCompressor.Quote(name));
				extractStream.Write(bytes, 0, bytes.Length);
			});
		}
	}
}
