/*
 * Moves one file's bytes between a local path and a remote location reached by FTP, SFTP, SCP or a
 * file path, with optional 7-Zip compression and encryption on the way. Create builds the object.
 * Every other public step reads or replaces the shared private buffer and returns the same
 * instance, so calls chain. An export runs ReadLocal, Compress, then an upload or
 * SaveToFileSystem; an import runs a download or OpenFromFileSystem, Extract, then WriteLocal.
 * Failures are rethrown as BadServerCredentialsException for login or permission problems,
 * ServerDownException for unreachable servers or missing paths, and ExtensibleExtensionException
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Security;

using Microsoft.MetadirectoryServices;
using Renci.SshNet;
using Renci.SshNet.Common;
using SevenZip;


namespace GarvaDor.Fim.Connectors
{
	internal enum RemoteLocation
	{
		Ftp,
		SFtp,
		Scp,
		File
	}

	/// <summary>
	/// Chooses the branch taken in GetSshConnectionInfo, and with it the single SSH authentication
	/// method offered to the server.
	/// </summary>
	internal enum SshAuthenticationMethod
	{
		None,
		Password,
		PrivateKey
	}

	internal class RemoteFile
	{
		/// <summary>
		/// Holds the whole file in memory and passes it from step to step. It stays null until
		/// ReadLocal, a download or OpenFromFileSystem fills it, so writing, uploading or
		/// compressing before that fails.
		/// </summary>
		private byte[] buffer;

		internal Uri RemoteUri
		{
			get;
			private set;
		}

		internal string LocalPath
		{
			get;
			private set;
		}

		/// <summary>
		/// Serves as the FTP request credentials and as the SSH user name and password. It also
		/// drives impersonation for file paths when both UserName and Domain are set.
		/// </summary>
		internal NetworkCredential NetworkCredential
		{
			get;
			private set;
		}

		// PathAndQuery, unescaped, is used as the SSH remote path, so it is taken from the server
		// root as given in the URI.
		private string SshPath
		{
			get { return Uri.UnescapeDataString(RemoteUri.PathAndQuery); }
		}

		/// <summary>
		/// Private, so instances come only from Create.
		/// </summary>
		private RemoteFile() { }

		// factory
		internal static RemoteFile Create (Uri remoteUri, string localPath, NetworkCredential networkCredential)
		{
			// The URI is rebuilt from its text after SubstituteDateTimeFormat, so RemoteUri can
			// differ from the Uri passed in.
			return new RemoteFile
			{
				RemoteUri = new Uri(remoteUri.ToString().SubstituteDateTimeFormat()), 
				LocalPath = localPath, 
				NetworkCredential = networkCredential
			};
		}

		
		/// <summary>
		/// Any read error is wrapped as ExtensibleExtensionException so the caller sees the
		/// connector's exception type.
		/// </summary>
		internal RemoteFile ReadLocal ()
		{
			try
			{
				buffer = File.ReadAllBytes(LocalPath);
			}
			catch (Exception e)
			{
				throw new ExtensibleExtensionException(e.Message, e);
			}

			return this;
		}

		/// <summary>
		/// Creates or overwrites LocalPath; unlike the other steps, its IO errors propagate
		/// unwrapped.
		/// </summary>
		internal RemoteFile WriteLocal ()
		{
			File.WriteAllBytes(LocalPath, buffer);
			return this;
		}

		// ftp
		internal RemoteFile DownloadFromFtp (bool usePassive, bool enableSsl, bool useBinary)
		{
			var request = GetFtpWebRequest(usePassive, enableSsl, useBinary);

			request.Method = "RETR";
													
			try
			{
				// Any failure here is classified in the catch below.
				var response = request.GetResponse();

				using (var mem = new MemoryStream())
				using (var responseStream = response.GetResponseStream())
				{
					// A null response stream leaves buffer as an empty array rather than null.
					if (responseStream != null) responseStream.CopyTo(mem);
					buffer = mem.ToArray();
				}
			}
			catch (Exception e)
			{
				if (e is WebException)
				{
					// FTP reply 504 means the command is not implemented for that parameter. If
					// active mode was in use, the download is retried once in passive mode; the
					// retry passes true, so it cannot loop. Reply 530 means not logged in.
					if (e.Message.Contains("504") && !usePassive) return DownloadFromFtp(true, enableSsl, useBinary);
					if (e.Message.Contains("530")) throw new BadServerCredentialsException(e.Message, e);

					throw new ServerDownException(e.Message, e);
				}

				throw new ExtensibleExtensionException(e.Message, e);
			}

			return this;
		}

		internal RemoteFile UploadToFtp (bool usePassive, bool enableSsl, bool useBinary)
		{
			var request = GetFtpWebRequest(usePassive, enableSsl, useBinary);

			request.Method = "STOR";

			try
			{
				using (var stream = request.GetRequestStream())
				{
					stream.Write(buffer, 0, buffer.Length);
					stream.Close();
				}

				// Fetching the response after the data stream closes completes the STOR and
				// surfaces the server's status as a WebException.
				request.GetResponse().Close();
			}
			catch (Exception e)
			{
				if (e is WebException)
				{
					// Same passive-mode retry and 530 mapping as DownloadFromFtp.
					if (e.Message.Contains("504") && !usePassive) return UploadToFtp(true, enableSsl, useBinary);
					if (e.Message.Contains("530")) throw new BadServerCredentialsException(e.Message, e);

					throw new ServerDownException(e.Message, e);
				}

				throw new ExtensibleExtensionException(e.Message, e);
			}

			return this;
		}

		// sftp
		internal RemoteFile DownloadFromSFtp(SshAuthenticationMethod sshAuthenticationMethod, byte[] privateKey, SecureString passPhrase)
		{
			// Built outside the try, so errors here, such as an unreadable private key, escape
			// unwrapped.
			var connectionInfo = GetSshConnectionInfo(sshAuthenticationMethod, privateKey, passPhrase);

			try
			{
				using (var client = new SftpClient(connectionInfo))
				{
					client.Connect();
					using (var mem = new MemoryStream())
					{
						client.DownloadFile(SshPath, mem);
						buffer = mem.ToArray();
					}
					client.Disconnect();
				}
			}
			catch (Exception e)
			{
				// A missing remote path counts as server down, not as a generic failure.
				if (e is SshConnectionException || e is SshOperationTimeoutException || e is SftpPathNotFoundException) throw new ServerDownException(e.Message, e);
				if (e is SshAuthenticationException) throw new BadServerCredentialsException(e.Message, e);

				throw new ExtensibleExtensionException(e.Message, e);
			}

			return this;
		}

		internal RemoteFile UploadToSFtp(SshAuthenticationMethod sshAuthenticationMethod, byte[] privateKey, SecureString passPhrase)
		{
			var connectionInfo = GetSshConnectionInfo(sshAuthenticationMethod, privateKey, passPhrase);

			try
			{
				using (var client = new SftpClient(connectionInfo))
				{
					client.Connect();
					// The buffer is streamed as-is to SshPath, which overwrites any file there.
					using (var mem = new MemoryStream(buffer)) client.UploadFile(mem, SshPath);
					client.Disconnect();
				}
			}
			catch (Exception e)
			{
				if (e is SshConnectionException || e is SshOperationTimeoutException || e is SftpPathNotFoundException) throw new ServerDownException(e.Message, e);
				if (e is SshAuthenticationException) throw new BadServerCredentialsException(e.Message, e);

				throw new ExtensibleExtensionException(e.Message, e);
			}

			return this;
		}
		
		// scp
		internal RemoteFile DownloadFromScp(SshAuthenticationMethod sshAuthenticationMethod, byte[] privateKey, SecureString passPhrase)
		{
			var connectionInfo = GetSshConnectionInfo(sshAuthenticationMethod, privateKey, passPhrase);

			try
			{
				using (var client = new ScpClient(connectionInfo))
				{
					client.Connect();
					using (var mem = new MemoryStream())
					{
						// ScpClient's download hands back the remote file; the same SshPath is
						// used as for SFTP.
						client.Download(SshPath, mem);
						buffer = mem.ToArray();
					}
					client.Disconnect();
				}
			}
			catch (Exception e)
			{
				// SftpPathNotFoundException is mapped here as well, matching the SFTP methods.
				if (e is SshConnectionException || e is SshOperationTimeoutException || e is SftpPathNotFoundException) throw new ServerDownException(e.Message, e);
				if (e is SshAuthenticationException) throw new BadServerCredentialsException(e.Message, e);

				throw new ExtensibleExtensionException(e.Message, e);
			}

			return this;
		}

		internal RemoteFile UploadToScp(SshAuthenticationMethod sshAuthenticationMethod, byte[] privateKey, SecureString passPhrase)
		{
			var connectionInfo = GetSshConnectionInfo(sshAuthenticationMethod, privateKey, passPhrase);

			try
			{
				using (var client = new ScpClient(connectionInfo))
				{
					client.Connect();
					using (var mem = new MemoryStream(buffer)) client.Upload(mem, SshPath);
					client.Disconnect();
				}
			}
			catch (Exception e)
			{
				if (e is SshConnectionException || e is SshOperationTimeoutException || e is SftpPathNotFoundException) throw new ServerDownException(e.Message, e);
				if (e is SshAuthenticationException) throw new BadServerCredentialsException(e.Message, e);

				throw new ExtensibleExtensionException(e.Message, e);
			}

			return this;
		}

		// file system
		internal RemoteFile OpenFromFileSystem()
		{
			try
			{
				// Impersonation happens only when both UserName and Domain are non-empty. For
				// example, user "svc" with no domain reads the file as the current process
				// identity.
				if (!string.IsNullOrEmpty(NetworkCredential.UserName) && !string.IsNullOrEmpty(NetworkCredential.Domain))
				{
					using (new Impersonator(NetworkCredential))
					{
						// Uri.LocalPath gives the file-system form of the URI, such as a UNC path
						// for a file URI with a host.
						buffer = File.ReadAllBytes(RemoteUri.LocalPath);
					}
				}
				else buffer = File.ReadAllBytes(RemoteUri.LocalPath);
			}
			catch (Exception e)
			{
				// Access and logon errors become credential errors. Only FileNotFoundException
				// counts as server down, so a missing directory falls through to the generic
				// wrapper.
				if (e is Win32Exception || e is UnauthorizedAccessException || e is SecurityException) throw new BadServerCredentialsException(e.Message, e);
				if (e is FileNotFoundException) throw new ServerDownException(e.Message, e);

				throw new ExtensibleExtensionException(e.Message, e);
			}

			return this;
		}

		internal RemoteFile SaveToFileSystem()
		{
			try
			{
				// Same impersonation rule as OpenFromFileSystem.
				if (!string.IsNullOrEmpty(NetworkCredential.UserName) && !string.IsNullOrEmpty(NetworkCredential.Domain))
				{
					using (new Impersonator(NetworkCredential))
					{
						File.WriteAllBytes(RemoteUri.LocalPath, buffer);
					}
				}
				else File.WriteAllBytes(RemoteUri.LocalPath, buffer);
			}
			catch (Exception e)
			{
				if (e is Win32Exception || e is UnauthorizedAccessException || e is SecurityException) throw new BadServerCredentialsException(e.Message, e);
				if (e is FileNotFoundException) throw new ServerDownException(e.Message, e);

				throw new ExtensibleExtensionException(e.Message, e);
			}

			return this;
		}

		// zip management
		internal RemoteFile Compress(bool useCompression, OutArchiveFormat outArchiveFormat, string archiveInternalFileName, bool useEncryption, SecureString password, ZipEncryptionMethod zipEncryptionMethod, string zipLibraryPath)
		{
			// nothing to do
			if (!useCompression) return this;
				
			// Points the 7-Zip wrapper at its native library; this must come before the compressor
			// is used.
			SevenZipCompressor.SetLibraryPath(zipLibraryPath);

			var compressor = new SevenZipCompressor { ArchiveFormat = outArchiveFormat };
			
			// The encryption method applies only to Zip. Other formats still receive the password
			// below when encryption is on.
			if (useEncryption && outArchiveFormat == OutArchiveFormat.Zip)
			{
				compressor.ZipEncryptionMethod = zipEncryptionMethod;
			}

			try
			{
				using (var outStream = new MemoryStream())
				using (var inStream = new MemoryStream(buffer))
				{
					// An empty password yields an unencrypted archive even when useEncryption is
					// true.
					if (useEncryption && password.Length > 0)
						compressor.CompressStreamDictionary(new Dictionary<string, Stream> { { archiveInternalFileName.SubstituteDateTimeFormat(), inStream } }, outStream, password.Decrypt());
					else
						compressor.CompressStreamDictionary(new Dictionary<string, Stream> { { archiveInternalFileName.SubstituteDateTimeFormat(), inStream } }, outStream);

					// The archive bytes replace the plain content, so the buffer now holds exactly
					// one entry, named after the substituted archiveInternalFileName.
					buffer = outStream.ToArray();
				}
			}
			catch (Exception e)
			{
				throw new ExtensibleExtensionException(e.Message, e);
			}

			return this;
		}

		internal RemoteFile Extract(bool useCompression, string archiveInternalFileName, bool useEncryption, SecureString password, string zipLibraryPath)
		{
			// nothing to do
			if (!useCompression) return this;
			
			try
			{
				using (var inStream = new MemoryStream(buffer))
				using (var outStream = new MemoryStream())
				{
					// Set inside the try, so a bad library path is wrapped like other extraction
					// errors.
					SevenZipCompressor.SetLibraryPath(zipLibraryPath);
					// The password is passed only when it is non-empty and encryption is on.
					using (var extractor = password.Length > 0 && useEncryption ? new SevenZipExtractor(inStream, password.Decrypt()) : new SevenZipExtractor(inStream))
					{
						// extract by index
						int index;
						// A name made only of digits is always read as an entry index. For
						// example, "0" extracts the first entry, so an entry named "5" cannot be
						// reached by name.
						if (int.TryParse(archiveInternalFileName, out index))
							extractor.ExtractFile(index, outStream);

						// extract by name
						else extractor.ExtractFile(archiveInternalFileName.SubstituteDateTimeFormat(), outStream);
					}

					// The buffer now holds the extracted entry instead of the archive.
					buffer = outStream.ToArray();
				}
			}
			catch (Exception e)
			{
				throw new ExtensibleExtensionException(e.Message, e);
			}

			return this;
		}


		// utils

		// credential management
		private ConnectionInfo GetSshConnectionInfo(SshAuthenticationMethod sshAuthenticationMethod, byte[] privateKey, SecureString passPhrase)
		{
			// Receives exactly one method for the three enum values; any other value leaves it
			// empty.
			var authenticationMethods = new List<AuthenticationMethod>();

			switch (sshAuthenticationMethod)
			{
				case SshAuthenticationMethod.PrivateKey:
					// PrivateKeyFile reads the key bytes while this stream is open; disposing it
					// afterwards is fine.
					using (var fileStream = new MemoryStream(privateKey))
					{
						if (passPhrase != null)
						{
							// The passphrase is turned into plain text only to open the key.
							authenticationMethods.Add(new PrivateKeyAuthenticationMethod(NetworkCredential.UserName, new PrivateKeyFile(fileStream, passPhrase.Decrypt())));
						}
						else
						{
							authenticationMethods.Add(new PrivateKeyAuthenticationMethod(NetworkCredential.UserName, new PrivateKeyFile(fileStream)));
						}
					}
					break;

				case SshAuthenticationMethod.Password:
					authenticationMethods.Add(new PasswordAuthenticationMethod(NetworkCredential.UserName, NetworkCredential.Password));
					break;

				case SshAuthenticationMethod.None:
					authenticationMethods.Add(new NoneAuthenticationMethod(NetworkCredential.UserName));
					break;
			}

			// Only the single method chosen by the switch is offered to the server. An sftp or scp
			// URI has no known scheme, so a port left out reads as -1 and means the SSH port, 22.
			return new ConnectionInfo(RemoteUri.Host, RemoteUri.Port < 0 ? 22 : RemoteUri.Port, NetworkCredential.UserName, authenticationMethods.ToArray());
		}
		
		private FtpWebRequest GetFtpWebRequest(bool usePassive, bool enableSsl, bool useBinary)
		{
			// The cast succeeds only for ftp URIs. Other schemes throw InvalidCastException here,
			// before any caller's try block.
			FtpWebRequest request = (FtpWebRequest)WebRequest.Create(RemoteUri);

			request.Credentials = NetworkCredential;
			// False means active mode. DownloadFromFtp and UploadToFtp switch to passive after a
			// 504 reply.
			request.UsePassive = usePassive;

			request.EnableSsl = enableSsl;
			request.UseBinary = useBinary;

			return request;
		}		
	}
}
