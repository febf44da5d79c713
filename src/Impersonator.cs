/*
 * Logs the credential on as an interactive Windows user and impersonates that identity until
 * Dispose undoes it. A failed logon throws before any impersonation starts. The raw logon token is
 * always closed, whether or not impersonation succeeds.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;


namespace GarvaDor.Fim.Connectors
{
	/// <summary>
	/// Acts as the credential's Windows identity until disposed; Windows only.
	/// </summary>
	internal class Impersonator : IDisposable
	{
		private const int LogonInteractive = 2;
		private const int LogonProviderDefault = 0;

		private readonly WindowsImpersonationContext context;

		internal Impersonator(NetworkCredential networkCredential)
		{
			IntPtr token;
			// A failed logon throws Win32Exception, which callers map to a credential error.
			if (!LogonUser(networkCredential.UserName, networkCredential.Domain, networkCredential.Password, LogonInteractive, LogonProviderDefault, out token))
				throw new Win32Exception(Marshal.GetLastWin32Error());

			try
			{
				// WindowsIdentity duplicates the token, so the finally can close the original
				// handle while the context stays in force.
				using (var identity = new WindowsIdentity(token)) context = identity.Impersonate();
			}
			finally
			{
				CloseHandle(token);
			}
		}

		public void Dispose()
		{
			// Undo returns the thread to the identity it had before the constructor ran.
			context.Undo();
		}

		[DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

		[DllImport("kernel32.dll")]
		private static extern bool CloseHandle(IntPtr handle);
	}
}
