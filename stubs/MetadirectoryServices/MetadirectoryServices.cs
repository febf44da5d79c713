// Stand-in for Microsoft.MetadirectoryServicesEx.dll, the sync service's extension API, which no
// registry serves: only what the connector and the example call.
using System;
using System.Collections.ObjectModel;
using System.Net;
using System.Security;

namespace Microsoft.MetadirectoryServices
{
	public class ExtensibleExtensionException : Exception
	{
		public ExtensibleExtensionException(string message, Exception innerException) : base(message, innerException) { }
	}

	public class BadServerCredentialsException : Exception
	{
		public BadServerCredentialsException(string message, Exception innerException) : base(message, innerException) { }
	}

	public class ServerDownException : Exception
	{
		public ServerDownException(string message, Exception innerException) : base(message, innerException) { }
	}

	public interface IMAExtensibleFileImport
	{
		void GenerateImportFile(string fileName, string connectTo, string user, string password, ConfigParameterCollection configParameters, bool fFullImport, TypeDescriptionCollection types, ref string customData);
	}

	public interface IMAExtensibleFileExport
	{
		void DeliverExportFile(string fileName, string connectTo, string user, string password, ConfigParameterCollection configParameters, TypeDescriptionCollection types);
	}

	// Only handed on by the service.
	public class TypeDescriptionCollection
	{
	}

	public class ConfigParameterCollection : KeyedCollection<string, ConfigParameter>
	{
		protected override string GetKeyForItem(ConfigParameter item)
		{
			return item.Name;
		}
	}

	public class ConfigParameter
	{
		public ConfigParameter(string name, string value)
		{
			Name = name;
			Value = value;
			// The service hands encrypted parameters on as SecureValue.
			SecureValue = new NetworkCredential(string.Empty, value).SecurePassword;
		}

		public string Name { get; private set; }

		public string Value { get; private set; }

		public SecureString SecureValue { get; private set; }
	}
}
