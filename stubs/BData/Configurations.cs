// Stand-in for B.Data's configuration and security types (the maker's product, not served by any registry):
// only what the OPC write portal connector reads, plus the settings a caller points at a stand-in portal.
using System;

namespace BData.Configurations
{
	public class Setting<T>
	{
		public T Value { get; set; }
	}

	public class KernelConfiguration
	{
		public static readonly KernelConfiguration Instance = new KernelConfiguration();
		public readonly Setting<string> portalName = new Setting<string>();
		public readonly Setting<string> portalHost = new Setting<string> { Value = "localhost" };
		public readonly Setting<int> portalPort = new Setting<int>();
	}

	public class DataBaseConfiguration
	{
		public static readonly DataBaseConfiguration Instance = new DataBaseConfiguration();
		public readonly DatabaseConnection Connection2011 = new DatabaseConnection();
	}

	public class DatabaseConnection
	{
		public string UID { get; set; }
		public string PWD { get; set; }
	}

	public static class BDataConfiguration
	{
		public static readonly Version BDataDefinitionsVersion = new Version(7, 0);
	}
}

namespace BData.Security
{
	public class Credentials
	{
		internal string Username, Password;

		public static Credentials CreateForUsernameAndPassword(string username, string password)
		{
			return new Credentials { Username = username, Password = password };
		}
	}

	public class LoginAttemptResult
	{
		public bool IsLoginAccepted { get; internal set; }
	}

	public class AnonymousNotAllowedException : Exception { }

	public class UserAuthentificationRequiredException : Exception { }
}
