using System;
using Garvovex.Sense.IO;
using Garvovex.Sense.Logging;

namespace Proxy.Util
{
	/// <summary>
	///   This class really describes a configuration with default settings
	///   for a specific module. Can think of it as sophisticated constants class...
	/// </summary>
	internal class ProxyLoggingConfiguration : DefaultLoggingConfiguration
	{
		/// <summary>
		/// Proxy log configuration is read from the Proxy folder, and the internal service facility
		/// has a file size cap of 51200.
		/// </summary>
		public ProxyLoggingConfiguration(ISystemFolderInformation systemFolderInformation)
		{
			LogConfigurationFilePath = systemFolderInformation.GetProxyFolder();
			AdditionalColumnsLogDataMapping = new ProxyLogDataFacilityMapping();
			MaxFileSizes = new[] { Tuple.Create(Facility.ProxyServiceInternal, 51200L) };
		}
	}
}
