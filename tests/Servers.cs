/*
 * Constants that the tests share for reaching a local FTP server and SSH server: the addresses,
 * the test account, a client key file with its pass phrase, and the 7-Zip library path.
 */
namespace GarvaDor.Fim.Connectors.Tests
{
	// What tests/servers.sh sets up.
	internal static class Servers
	{
		internal const string Ftp = "ftp://127.0.0.1:10021/";
		internal const string Home = "/home/fimtest/";
		/// <summary>
		/// Unlike Ftp, the SSH target has no scheme: it is the host and port, followed directly by
		/// the Home folder path.
		/// </summary>
		internal const string Ssh = "127.0.0.1:10022" + Home;
		internal const string User = "fimtest";
		internal const string Password = "Fim-Pass1";
		internal const string KeyFile = "/tmp/remotefile-servers/client_key";
		internal const string PassPhrase = "Key-Phrase1";
		internal const string ZipLibrary = "/usr/lib/p7zip/7z.so";
	}
}
