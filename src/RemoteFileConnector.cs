/*
 * Implements the sync service's file import and export by chaining calls on a RemoteFile built
 * from the connection URI, the user, the password and the "Domain" parameter. An import first
 * fetches from the chosen remote location, then passes the archive settings to Extract, and
 * WriteLocal writes the result to the service's file. An export runs the same steps in reverse:
 * ReadLocal reads the service's file, Compress applies the archive settings, and the upload step
 * sends the result. Every option comes from a named configuration parameter, read through the
 * Choice, Flag, Text and Secure helpers.
 */
using System;
using System.IO;
using System.Net;
using System.Security;

using Microsoft.MetadirectoryServices;
using SevenZip;


namespace GarvaDor.Fim.Connectors
{
	/// <summary>
	/// The class that the sync service loads: an import fetches the remote file into the service's
	/// file, an export delivers the service's file; the configuration parameters choose the steps.
	/// </summary>
	public class RemoteFileConnector : IMAExtensibleFileImport, IMAExtensibleFileExport
	{
		public void GenerateImportFile(string fileName, string connectTo, string user, string password, ConfigParameterCollection configParameters, bool fFullImport, TypeDescriptionCollection types, ref string customData)
		{
			var file = Create(fileName, connectTo, user, password, configParameters);

			switch (configParameters.Choice<RemoteLocation>("Remote Location"))
			{
				case RemoteLocation.Ftp:
					file.DownloadFromFtp(configParameters.Flag("Use Passive"), configParameters.Flag("Enable SSL"), configParameters.Flag("Use Binary"));
					break;
				// SFtp and Scp take the same SSH settings: the authentication method, the bytes of
				// the key file and the pass phrase.
				case RemoteLocation.SFtp:
					file.DownloadFromSFtp(configParameters.Choice<SshAuthenticationMethod>("SSH Authentication Method"), PrivateKey(configParameters), configParameters.Secure("Pass Phrase"));
					break;
				case RemoteLocation.Scp:
					file.DownloadFromScp(configParameters.Choice<SshAuthenticationMethod>("SSH Authentication Method"), PrivateKey(configParameters), configParameters.Secure("Pass Phrase"));
					break;
				case RemoteLocation.File:
					file.OpenFromFileSystem();
					break;
			}

			// Extract runs for every location, and the flags decide what it does. The internal
			// name is passed as text even when it selects an entry by index, as the tests do with
			// "0".
			file.Extract(configParameters.Flag("Use Compression"), configParameters.Text("Archive Internal File Name"), configParameters.Flag("Use Encryption"), ArchivePassword(configParameters), configParameters.Text("Zip Library Path"))
				.WriteLocal();
		}

		public void DeliverExportFile(string fileName, string connectTo, string user, string password, ConfigParameterCollection configParameters, TypeDescriptionCollection types)
		{
			// Compression happens before the upload, so with compression on the remote side
			// receives the archive rather than the raw file.
			var file = Create(fileName, connectTo, user, password, configParameters)
				.ReadLocal()
				.Compress(configParameters.Flag("Use Compression"), configParameters.Choice<OutArchiveFormat>("Archive Format"), configParameters.Text("Archive Internal File Name"), configParameters.Flag("Use Encryption"), ArchivePassword(configParameters), configParameters.Choice<ZipEncryptionMethod>("Zip Encryption Method"), configParameters.Text("Zip Library Path"));

			switch (configParameters.Choice<RemoteLocation>("Remote Location"))
			{
				case RemoteLocation.Ftp:
					file.UploadToFtp(configParameters.Flag("Use Passive"), configParameters.Flag("Enable SSL"), configParameters.Flag("Use Binary"));
					break;
				case RemoteLocation.SFtp:
					file.UploadToSFtp(configParameters.Choice<SshAuthenticationMethod>("SSH Authentication Method"), PrivateKey(configParameters), configParameters.Secure("Pass Phrase"));
					break;
				case RemoteLocation.Scp:
					file.UploadToScp(configParameters.Choice<SshAuthenticationMethod>("SSH Authentication Method"), PrivateKey(configParameters), configParameters.Secure("Pass Phrase"));
					break;
				case RemoteLocation.File:
					file.SaveToFileSystem();
					break;
			}
		}

		private static RemoteFile Create(string fileName, string connectTo, string user, string password, ConfigParameterCollection configParameters)
		{
			// new Uri throws UriFormatException for a connectTo that is not an absolute URI,
			// before any connection is tried.
			return RemoteFile.Create(new Uri(connectTo), fileName, new NetworkCredential(user, password, configParameters.Text("Domain")));
		}

		private static byte[] PrivateKey(ConfigParameterCollection configParameters)
		{
			var path = configParameters.Text("Private Key File");
			// With no Private Key File the key stays null, as it is for password authentication. A
			// path that cannot be read throws from File.ReadAllBytes.
			return path == null ? null : File.ReadAllBytes(path);
		}

		// Extract reads the password's length even when encryption is off, so it is never null.
		private static SecureString ArchivePassword(ConfigParameterCollection configParameters)
		{
			return configParameters.Secure("Archive Password") ?? new SecureString();
		}
	}
}
