using System;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;

using Microsoft.MetadirectoryServices;


namespace GarvaDor.Fim.Connectors
{
	internal static class Extensions
	{
		/// <summary>
		/// Replaces each {format} with the current local date and time in that custom format, e.g.
		/// export_{yyyyMMdd}.csv gives export_20261213.csv.
		/// </summary>
		internal static string SubstituteDateTimeFormat(this string text)
		{
			return Regex.Replace(text, @"\{([^{}]*)\}", match => DateTime.Now.ToString(match.Groups[1].Value));
		}

		internal static string Decrypt(this SecureString secureString)
		{
			return new NetworkCredential(string.Empty, secureString).Password;
		}

		// configuration parameters, by name; one that is left out reads as null
		internal static string Text(this ConfigParameterCollection configParameters, string name)
		{
			return configParameters.Contains(name) ? configParameters[name].Value : null;
		}

		internal static SecureString Secure(this ConfigParameterCollection configParameters, string name)
		{
			return configParameters.Contains(name) ? configParameters[name].SecureValue : null;
		}

		// a flag left out is false
		internal static bool Flag(this ConfigParameterCollection configParameters, string name)
		{
			bool flag;
			return bool.TryParse(configParameters.Text(name), out flag) && flag;
		}

		internal static T Choice<T>(this ConfigParameterCollection configParameters, string name) where T : struct
		{
			return configParameters.Contains(name) ? (T)Enum.Parse(typeof(T), configParameters[name].Value, true) : default(T);
		}
	}
}
