/*
 * Sends random bytes through the connector against local test servers. Each test either exports a
 * file and imports it back, or checks that a failed import surfaces as the exception type the
 * service expects. Every test instance has its own temporary folder, which Dispose deletes and
 * which holds export.bin and import.bin. The content is the 16 bytes of a new GUID, so each
 * comparison uses data unique to that test.
 */
using System;
using System.IO;
using System.Linq;

using Microsoft.MetadirectoryServices;
using Xunit;


namespace GarvaDor.Fim.Connectors.Tests
{
	// Each test goes through the connector as the sync service calls it, against tests/servers.sh.
	public class RemoteFileConnectorTests : IDisposable
	{
		/// <summary>
		/// The SFTP cases log on with Servers.Password, the password that Export always passes.
		/// </summary>
		private const string SshPassword = "SSH Authentication Method=Password";

		/// <summary>
		/// xUnit builds a new instance for each test, so no two tests share a folder or content.
		/// </summary>
		private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		private readonly byte[] content = Guid.NewGuid().ToByteArray();

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		[Theory]
		[InlineData(Servers.Ftp + "ftp.bin", "Remote Location=Ftp", "Use Passive=true", "Use Binary=true")]
		[InlineData("sftp://" + Servers.Ssh + "sftp é.bin", "Remote Location=SFtp", SshPassword)]
		[InlineData("scp://" + Servers.Ssh + "scp é.bin", "Remote Location=Scp", "SSH Authentication Method=PrivateKey", "Private Key File=" + Servers.KeyFile, "Pass Phrase=" + Servers.PassPhrase)]
		public void ExportThenImportBringsTheSameBytes(string connectTo, params string[] parameters)
		{
			Export(connectTo, parameters);
			// The name in the URI is the name on the server, with no escapes in it.
			Assert.Equal(content, File.ReadAllBytes(Servers.Home + Path.GetFileName(connectTo)));
			// Import takes the password per call, so the round trip passes Servers.Password
			// explicitly.
			Assert.Equal(content, Import(connectTo, Servers.Password, parameters));
		}

		[Fact]
		public void FileShareNameGetsTodaysDate()
		{
			// The braces hold a .NET date format, which the connector replaces with the current
			// date in the file name.
			var connectTo = "file://" + folder + "/share_{yyyyMMdd}.bin";

			Export(connectTo, "Remote Location=File");

			Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "share_" + DateTime.Now.ToString("yyyyMMdd") + ".bin")));
			// The File location is imported with a null password, and the test expects this to
			// succeed.
			Assert.Equal(content, Import(connectTo, null, "Remote Location=File"));
		}

		[Fact]
		public void ArchiveIsEncryptedAndExtractedByNameOrIndex()
		{
			var connectTo = "file://" + folder + "/archive.zip";
			var archive = new[] { "Remote Location=File", "Use Compression=true", "Use Encryption=true", "Archive Password=Secret1", "Zip Library Path=" + Servers.ZipLibrary };

			// The entry is named with a date pattern. The imports below find it once by the
			// expanded name and once by index 0, the archive's only entry.
			Export(connectTo, archive.Concat(new[] { "Archive Format=Zip", "Zip Encryption Method=Aes256", "Archive Internal File Name=data_{yyyyMMdd}.csv" }).ToArray());

			Assert.Equal(content, Import(connectTo, null, archive.Concat(new[] { "Archive Internal File Name=data_" + DateTime.Now.ToString("yyyyMMdd") + ".csv" }).ToArray()));
			Assert.Equal(content, Import(connectTo, null, archive.Concat(new[] { "Archive Internal File Name=0" }).ToArray()));
			// Parameters keeps the later Archive Password, so "Wrong" replaces "Secret1" and
			// extraction must throw ExtensibleExtensionException.
			Assert.Throws<ExtensibleExtensionException>(() => Import(connectTo, null, archive.Concat(new[] { "Archive Internal File Name=0", "Archive Password=Wrong" }).ToArray()));
		}

		[Theory]
		[InlineData(typeof(BadServerCredentialsException), Servers.Ftp + "ftp.bin", "Wrong", "Remote Location=Ftp", "Use Passive=true")]
		[InlineData(typeof(BadServerCredentialsException), "sftp://" + Servers.Ssh + "sftp.bin", "Wrong", "Remote Location=SFtp", SshPassword)]
		[InlineData(typeof(ServerDownException), Servers.Ftp + "missing.bin", Servers.Password, "Remote Location=Ftp", "Use Passive=true")]
		[InlineData(typeof(ServerDownException), "sftp://" + Servers.Ssh + "missing.bin", Servers.Password, "Remote Location=SFtp", SshPassword)]
		[InlineData(typeof(ServerDownException), "file:///tmp/missing.bin", null, "Remote Location=File")]
		public void ImportFailureIsReportedAsTheServiceExpects(Type expected, string connectTo, string password, params string[] parameters)
		{
			// xUnit's Assert.Throws with a Type needs the exact type, so a subclass of the
			// expected exception fails the test.
			Assert.Throws(expected, () => Import(connectTo, password, parameters));
		}

		private void Export(string connectTo, params string[] parameters)
		{
			var fileName = Path.Combine(folder, "export.bin");
			File.WriteAllBytes(fileName, content);
			new RemoteFileConnector().DeliverExportFile(fileName, connectTo, Servers.User, Servers.Password, Parameters(parameters), new TypeDescriptionCollection());
		}

		private byte[] Import(string connectTo, string password, params string[] parameters)
		{
			var fileName = Path.Combine(folder, "import.bin");
			string customData = null;
			// customData starts null and is never read afterwards, because only the written file
			// is checked.
			new RemoteFileConnector().GenerateImportFile(fileName, connectTo, Servers.User, password, Parameters(parameters), true, new TypeDescriptionCollection(), ref customData);
			return File.ReadAllBytes(fileName);
		}

		// Name=Value pairs, as the example takes them; a later pair wins.
		private static ConfigParameterCollection Parameters(string[] pairs)
		{
			var configParameters = new ConfigParameterCollection();
			foreach (var pair in pairs.Select(pair => pair.Split(new[] { '=' }, 2)))
			{
				// Remove returns false for a name not yet present, so a repeated name replaces the
				// earlier pair instead of making KeyedCollection throw on a duplicate key.
				configParameters.Remove(pair[0]);
				configParameters.Add(new ConfigParameter(pair[0], pair[1]));
			}
			return configParameters;
		}
	}
}
