/*
 * Runs the connector from the command line as the sync service would. Arguments after the fifth
 * become configuration parameters, the first argument chooses import, and any other value exports.
 * Any exception thrown inside the try is printed and gives exit code 1.
 */
using System;
using System.Linq;

using GarvaDor.Fim.Connectors;
using Microsoft.MetadirectoryServices;


namespace Example
{
	/// <summary>
	/// Plays the sync service's part: import|export fileName connectTo user password [Name=Value ...]
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			var configParameters = new ConfigParameterCollection();
			// Each pair splits at its first '=' only, so "Archive Password=a=b" keeps "a=b" as the
			// value.
			foreach (var pair in args.Skip(5).Select(arg => arg.Split(new[] { '=' }, 2)))
				configParameters.Add(new ConfigParameter(pair[0], pair[1]));

			var connector = new RemoteFileConnector();
			try
			{
				if (args[0] == "import")
				{
					string customData = null;
					connector.GenerateImportFile(args[1], args[2], args[3], args[4], configParameters, true, new TypeDescriptionCollection(), ref customData);
				}
				else connector.DeliverExportFile(args[1], args[2], args[3], args[4], configParameters, new TypeDescriptionCollection());

				Console.WriteLine(args[0] + " done: " + args[1]);
				return 0;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.GetType().Name + ": " + e.Message);
				return 1;
			}
		}
	}
}
