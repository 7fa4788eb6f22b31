/*
 * Application-scoped setting with the service path that UserService appends to its base URL; the
 * default applies when configuration sets none.
 */
using System.Configuration;

namespace ArchiwizacjaNet.Properties
{
	internal sealed class Settings : ApplicationSettingsBase
	{
		public static Settings Default { get; } = (Settings)Synchronized(new Settings());

		// The service's path under the server root.
		[ApplicationScopedSetting]
		[DefaultSettingValue("/UserService.asmx")]
		public string ServiceAddress
		{
			get { return (string)this["ServiceAddress"]; }
		}
	}
}
