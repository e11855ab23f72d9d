using Microsoft.Data.SqlClient;

namespace Run.bat
{
	/// <summary>
	/// Settings taken from the command line.
	/// </summary>
	internal class RunOptions
	{
		public string Catalog { get; set; }
		public bool ShowHelp { get; set; }
		public string Server { get; set; }
		public string Database { get; set; }
		public string User { get; set; }
		public string Password { get; set; }
		public bool OverrideAnsiOptions { get; set; }
		public string ConfigPath { get; set; }
		public bool UseConfig { get; set; }
		public bool UseSqlCmd { get; set; }

		// The password may be empty, so it is not required.
		public bool IsFullConfig
		{
			get { return !string.IsNullOrEmpty(Server) && !string.IsNullOrEmpty(Database) && !string.IsNullOrEmpty(User); }
		}

		public string GetConnectionString()
		{
			// Encrypt is off, as in the plain connection of the old System.Data.SqlClient.
			var builder = new SqlConnectionStringBuilder
			              {
			              	DataSource = Server,
			              	InitialCatalog = Database,
			              	UserID = User,
			              	Password = Password ?? string.Empty,
			              	Encrypt = false
			              };
			return builder.ConnectionString;
		}

		/// <summary>
		/// The settings in effect, without the password.
		/// </summary>
		public override string ToString()
		{
			return string.Format("Server: {0}\nDatabase: {1}\nUser: {2}\nCatalog: {3}\nUse config: {4}\nConfig path: {5}\nOverride ANSI options: {6}\nUse sqlcmd: {7}",
			                     Server, Database, User, Catalog, UseConfig, ConfigPath, OverrideAnsiOptions, UseSqlCmd);
		}
	}
}
