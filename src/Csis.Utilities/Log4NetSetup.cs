/*
 * Loads log4net configuration from a file relative to the application base directory, and can also
 * reload it whenever the file changes. An absolute configFile replaces the base directory, because
 * Path.Combine keeps the later rooted path.
 */
using System;
using System.IO;
using log4net.Config;

namespace Csis.Utilities
{
	public static class Log4NetSetup
	{
		public static void Setup(string configFile, bool watch)
		{
			var file = new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFile));
			if (watch)
			{
				XmlConfigurator.ConfigureAndWatch(file);
			}
			else
			{
				XmlConfigurator.Configure(file);
			}
		}
	}
}
