using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Evrano.Common.Helpers.SqlServer
{
	public class SqlServerMessageEventArgs : EventArgs
	{
		public string Message { get; set; }
	}

	/// <summary>
	/// Runs scripts on one open connection to SQL Server.
	/// </summary>
	public class SqlServerHelper
	{
		private static readonly Regex batchSeparator = new Regex(@"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
		private readonly SqlConnection connection;

		private SqlServerHelper(string connectionString)
		{
			connection = new SqlConnection(connectionString);
			connection.InfoMessage += ConnectionInfoMessage;
			connection.Open();
		}

		public static SqlServerHelper Helper { get; private set; }

		/// <summary>
		/// Raised for each informational message, such as the text of PRINT.
		/// </summary>
		public event Action<SqlServerHelper, SqlServerMessageEventArgs> InfoMessage;

		/// <summary>
		/// Opens the connection that Helper runs scripts on; throws when the server can't be reached
		/// or refuses the login.
		/// </summary>
		public static void Init(string connectionString)
		{
			Helper = new SqlServerHelper(connectionString);
		}

		/// <summary>
		/// Runs the script batch by batch, split at the lines holding only GO. Each server error is
		/// added to errors as a line starting "Error::"; with stopOnError the batches after a failing
		/// one are skipped.
		/// </summary>
		public void ExecuteScript(string script, IList<string> errors, bool stopOnError)
		{
			foreach (var batch in batchSeparator.Split(script))
			{
				if (string.IsNullOrWhiteSpace(batch))
				{
					continue;
				}
				try
				{
					using (var command = new SqlCommand(batch, connection))
					{
						command.ExecuteNonQuery();
					}
				}
				catch (SqlException e)
				{
					foreach (SqlError error in e.Errors)
					{
						errors.Add(string.Format("Error:: {0} (line {1})", error.Message, error.LineNumber));
					}
					if (stopOnError)
					{
						return;
					}
				}
			}
		}

		private void ConnectionInfoMessage(object sender, SqlInfoMessageEventArgs e)
		{
			foreach (SqlError message in e.Errors)
			{
				InfoMessage?.Invoke(this, new SqlServerMessageEventArgs { Message = message.Message });
			}
		}
	}
}
