/*
 * Runs a list of .sql files against a SQL Server database from the command line. Main parses the
 * options, opens a log file and initializes SqlServerHelper. It then gathers the scripts, either
 * from an XML config or by searching the catalog folder. Scripts run either in-process through
 * SqlServerHelper, which builds an error summary and sets the exit code, or one at a time through
 * the sqlcmd program. All output goes through WriteMessageLine or WriteMessage, which echo to the
 * console and, once the log is open, to the log file. infoMessages is shared state: the helper's
 * event fills it, and RunScriptFile drains it after each script.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using Mono.Options;
using Evrano.Common.Helpers.SqlServer;

namespace Run.bat
{
	internal class Program
	{
		/// <summary>
		/// Filled by HelperInfoMessage while ExecuteScript runs. RunScriptFile prints it and clears
		/// it, so each script shows only its own messages.
		/// </summary>
		private static readonly List<string> infoMessages = new List<string>();
		/// <summary>
		/// Put in front of the script text, so any SET statements in the script itself come later
		/// and take effect over these.
		/// </summary>
		private const string optionsOverrideText =
			@"
SET ANSI_NULLS OFF
GO
SET QUOTED_IDENTIFIER OFF
GO
";

		private const string line = "---------------------------------------------------";
		/// <summary>
		/// Stays null until Main opens the log, so the usage text printed by ParseCommandLine goes
		/// to the console only.
		/// </summary>
		private static StreamWriter logMessageWriter;

		private static int Main(string[] args)
		{
			RunOptions options = ParseCommandLine(args);

			// Null means help was asked for or the options were incomplete; the usage text is
			// already printed, and the exit code is 0.
			if (options == null)
			{
				return 0;
			}

			// The log is written next to the catalog path, in its parent folder; the name uses a
			// 24-hour clock, so runs in the same minute share a file name.
			var directoryName = new FileInfo(options.Catalog).Directory.FullName;
			logMessageWriter = new StreamWriter(string.Format(Path.Combine(directoryName, "RunScripts_{0}.log"), DateTime.Now.ToString("yyyy-MM-dd_HH-mm")));

			using (logMessageWriter)
			{
				Console.ForegroundColor = ConsoleColor.Yellow;
				WriteMessageLine(options.ToString());
				WriteMessageLine(line);
				Console.ResetColor();
				try
				{
					// If Init fails, the run ends with code 1 before any script runs.
					SqlServerHelper.Init(options.GetConnectionString());
				}
				catch (Exception e)
				{
					WriteMessageLine("Error while initializing SqlServerHelper. " + e);
					return 1;
				}

				// Without configPath, the file defaults to run.bat.cfg beside the entry assembly,
				// or in the current directory if that folder name is null. The path is only read
				// when UseConfig is set.
				string configPath = options.ConfigPath ?? Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) ?? Directory.GetCurrentDirectory(), "run.bat.cfg");
				IList<string> filesToRun = options.UseConfig ? ParseConfig(configPath, options) : SearchScripts(options.Catalog);
				// A missing catalog or config, or one that can't be read, runs nothing and fails.
				if (filesToRun == null)
					return 1;

				// The sqlcmd branch falls through to the final return 0, because its output is
				// only echoed and never inspected.
				if (options.UseSqlCmd)
					RunScriptsViaSqlCmd(options, filesToRun);
				else
				{
					bool complete = RunScripts(options, filesToRun);
					return complete ? 0 : 1;
				}
			}

			return 0;
		}

		private static RunOptions ParseCommandLine(IEnumerable<string> args)
		{
			var options = new RunOptions
			              {
			              	Catalog = Directory.GetCurrentDirectory(),
			              };

			// In Mono.Options, "=" marks a required value, ":" an optional one, and a bare name a
			// flag whose v is non-null when present. An empty catalog value resets the catalog to
			// the current directory.
			OptionSet optionsDescription = new OptionSet()
				.Add("?|h|help"           , "Show this message", v => options.ShowHelp = v != null)
				.Add("s|server="          , "Database server"  , v => options.Server = v)
				.Add("d|database="        , "Database name"    , v => options.Database = v)
				.Add("u|user="            , "User name"        , v => options.User = v)
				.Add("p|password="        , "User password"    , v => options.Password = v)
				.Add("overrideAnsiOptions", "If specified, ANSI_NULLS and QUOTED_IDENTIFIER options will be set to OFF if other settings are not specified in script file. Not supoorted if [useSqlCmd] specified.", v => options.OverrideAnsiOptions = v != null)
				.Add("configPath:"        , "Config file path" , v => options.ConfigPath = v)
				.Add("c|catalog:"         , "Scripts catalog"  , v => options.Catalog = string.IsNullOrEmpty(v)? Directory.GetCurrentDirectory() : v)
				.Add("cfg|useConfig"      , "Use config file for scripts list", v => options.UseConfig = v != null)
				.Add("sqlCmd|useSqlCmd"   , "Use SqlCmd.exe to run scripts. [overrideAnsiOptions] is not supported with current option.", v => options.UseSqlCmd = v != null)
				;
			optionsDescription.Parse(args);

			// When RunOptions reports an incomplete set, or help was asked for, the usage is
			// printed and null ends the run.
			if (!options.IsFullConfig || options.ShowHelp)
			{
				WriteMessageLine("This application might be used to run a list of sql scripts.\nValid arguments: \n");
				optionsDescription.WriteOptionDescriptions(Console.Out);
				return null;
			}
			return options;
		}

		/// <summary>
		/// Subfolders are searched first, so scripts in nested folders run before those in the
		/// parent folder; folders and files are taken in name order, ignoring case.
		/// </summary>
		private static IList<string> SearchScripts(string directory)
		{
			var scripts = new List<string>();
			if (Directory.Exists(directory))
			{
				// For example, a catalog holding a/x.sql, B/y.sql and z.sql yields a/x.sql, then
				// B/y.sql, then z.sql.
				foreach (string subFolder in Directory.GetDirectories(directory).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
				{
					scripts.AddRange(SearchScripts(subFolder));
				}
				scripts.AddRange(Directory.GetFiles(directory, "*.sql").OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
			}
			else
			{
				WriteMessageLine(string.Format("Directory \"{0}\" not found", directory));
				// At the top level, this null makes Main exit with code 1.
				return null;
			}
			return scripts;
		}

		private static IList<string> ParseConfig(string configFileName, RunOptions options)
		{
			var scripts = new List<string>();
			try
			{
				if (File.Exists(configFileName))
				{
					// An element missing the type or value attribute throws here; the catch logs
					// it and drops the scripts gathered so far.
					XElement config = XElement.Parse(File.ReadAllText(configFileName));
					// Only direct children of the root named filesSource are read, and their order
					// is the run order. A file or folder that is missing is skipped without a
					// message. A type other than file or directory adds nothing.
					foreach (XElement element in config.Elements("filesSource"))
					{
						XAttribute typeAttribute = element.Attribute("type");
						XAttribute valueAttribute = element.Attribute("value");

						if (string.Equals(typeAttribute.Value, "file", StringComparison.OrdinalIgnoreCase))
						{
							string fileName = Path.Combine(options.Catalog, valueAttribute.Value);
							if (File.Exists(fileName))
							{
								scripts.Add(fileName);
							}
						}
						if (string.Equals(typeAttribute.Value, "directory", StringComparison.OrdinalIgnoreCase))
						{
							string folderName = Path.Combine(options.Catalog, valueAttribute.Value);
							if (Directory.Exists(folderName))
							{
								// Directory entries are not searched recursively, unlike
								// SearchScripts; their files are taken in name order, ignoring case.
								scripts.AddRange(Directory.GetFiles(folderName, "*.sql").OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
							}
						}
					}
				}
				else
				{
					WriteMessageLine("Config file is not exists.");
					return null;
				}
			}
			catch (Exception e)
			{
				WriteMessageLine(string.Format("Parse config error: {0}", e.Message));
				return null;
			}
			return scripts;
		}

		private static bool RunScripts(RunOptions options, IEnumerable<string> filesToRun)
		{
			// Routes the helper's info messages into infoMessages for RunScriptFile to print.
			SqlServerHelper.Helper.InfoMessage += HelperInfoMessage;
			var errorMessages = new List<string>();
			var timer = new Stopwatch();
			timer.Start();
			foreach (string fileToRun in filesToRun)
			{
				RunScriptFile(fileToRun, errorMessages, options);
			}
			timer.Stop();

			Console.ForegroundColor = ConsoleColor.Yellow;
			WriteMessageLine(line);
			WriteMessageLine("Script execution summary: ");
			// For example, 1234 ms prints as "1.23".
			WriteMessageLine(string.Format("Total run time: {0:0.##} seconds", timer.ElapsedMilliseconds / 1000.0));
			foreach (var message in errorMessages)
			{
				// errorMessages mixes script names with error texts. Lines that start with
				// "Error::" are shown red and the rest gray.
				Console.ForegroundColor = message.StartsWith("Error::", StringComparison.InvariantCultureIgnoreCase) ? ConsoleColor.Red : ConsoleColor.Gray;
				WriteMessageLine(message);
			}
			Console.ResetColor();

			// The run counts as complete only if no script added anything to errorMessages.
			if (errorMessages.Count == 0)
			{
				Console.ForegroundColor = ConsoleColor.Green;
				WriteMessageLine("No errors.");
				Console.ResetColor();
				return true;
			}
			return false;
		}

		private static void HelperInfoMessage(SqlServerHelper sender, SqlServerMessageEventArgs eventArgs)
		{
			infoMessages.Add(eventArgs.Message);
		}

		private static void RunScriptsViaSqlCmd(RunOptions options, IEnumerable<string> filesToRun)
		{
			foreach (string fileToRun in filesToRun)
			{
				RunScriptFileSqlCmd(fileToRun, options);
			}
		}

		private static void RunScriptFile(string filename, List<string> errorMessages, RunOptions options)
		{
			// Strips the catalog folder from displayed names; the trailing separator is added so
			// the shown path starts without one.
			string separator = Path.DirectorySeparatorChar.ToString();
			// For example, with catalog C:\s, file C:\s\a\b.sql is shown as a\b.sql. Replace
			// removes every occurrence of the prefix, not just a leading one.
			string catalogPrefix = options.Catalog + (options.Catalog.EndsWith(separator) ? string.Empty : separator);
			WriteMessage(
				filename.Replace(catalogPrefix, string.Empty));

			var queryErrors = new List<string>(2);
			// Each call reads the file again and prepends the override text only when the option
			// is set.
			string scriptText = (options.OverrideAnsiOptions ? optionsOverrideText : "") + File.ReadAllText(filename);

			var timer = new Stopwatch();
			timer.Start();
			SqlServerHelper.Helper.ExecuteScript(scriptText, queryErrors, false);
			timer.Stop();

			// Runs under 2000 ms are shown dark magenta and slower ones bright magenta.
			Console.ForegroundColor = timer.ElapsedMilliseconds < 2000 ? ConsoleColor.DarkMagenta : ConsoleColor.Magenta;
			// With the invariant culture, 1234567 prints as " [1,234,567 ms]" and 0 as " [0 ms]".
			// This text closes the line that WriteMessage started with the script name.
			WriteMessageLine(timer.ElapsedMilliseconds
			                 .ToString("' ['####,###,##0.##' ms]'", CultureInfo.InvariantCulture));
			Console.ResetColor();

			// Clearing here keeps one script's info messages from showing under the next script.
			if (infoMessages.Count > 0)
			{
				Console.ForegroundColor = ConsoleColor.DarkGreen;
				infoMessages.ForEach(WriteMessageLine);
				Console.ResetColor();
				infoMessages.Clear();
			}

			if (queryErrors.Count > 0)
			{
				// The script name goes first, so the summary shows which file each group of errors
				// belongs to.
				errorMessages.Add(filename.Replace(catalogPrefix, string.Empty));
				errorMessages.AddRange(queryErrors);

				Console.ForegroundColor = ConsoleColor.Red;
				queryErrors.ForEach(WriteMessageLine);
				Console.ResetColor();
			}
		}

		private static void RunScriptFileSqlCmd(string filename, RunOptions options)
		{
			// Every value passes through QuoteArgument, so spaces or quotes in a name or password
			// stay inside one argument.
			string arguments = string.Format("-S {0} -U {1} -P {2} -d {3} -i {4}",
			                                 QuoteArgument(options.Server),
			                                 QuoteArgument(options.User),
			                                 QuoteArgument(options.Password),
			                                 QuoteArgument(options.Database),
			                                 QuoteArgument(filename));

			// With UseShellExecute false the output can be redirected, and "sqlcmd" is looked up
			// on the search path.
			var procInfo = new ProcessStartInfo
			               {
			               	RedirectStandardOutput = true,
			               	Arguments = arguments,
			               	FileName = "sqlcmd",
			               	UseShellExecute = false
			               };

			using var sqlcmd = new Process
			             {
			             	StartInfo = procInfo
			             };

			sqlcmd.Start();
			WriteMessageLine(filename);
			// Reading all output and waiting for the exit before moving on makes scripts run one
			// after another; only standard output is captured.
			string output = sqlcmd.StandardOutput.ReadToEnd();
			sqlcmd.WaitForExit();
			if (!string.IsNullOrEmpty(output))
			{
				WriteMessageLine(output);
			}
		}

		private static string QuoteArgument(string value)
		{
			// Quotes one value by the usual Windows argument rules: backslashes are doubled only
			// before a quote or the closing quote, and each quote is escaped. For example, a\"b
			// becomes "a\\\"b", C:\dir\ becomes "C:\dir\\", and null becomes "".
			var result = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in value ?? string.Empty)
			{
				if (c == '\\')
				{
					// Backslashes are held back until the next character shows whether they
					// precede a quote.
					backslashes++;
					continue;
				}
				result.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
				result.Append(c);
				backslashes = 0;
			}
			// Trailing backslashes are doubled so the closing quote is not read as escaped.
			result.Append('\\', backslashes * 2).Append('"');
			return result.ToString();
		}

		/// <summary>
		/// Flushing after each line keeps the log complete up to the last message even if the
		/// process stops early.
		/// </summary>
		private static void WriteMessageLine(string message)
		{
			Console.WriteLine(message);
			if (logMessageWriter != null)
			{
				logMessageWriter.WriteLine(message);
				logMessageWriter.Flush();
			}
		}

		/// <summary>
		/// Writes no newline, so the script name and its timing share one line.
		/// </summary>
		private static void WriteMessage(string message)
		{
			Console.Write(message);
			if (logMessageWriter != null)
			{
				logMessageWriter.Write(message);
				logMessageWriter.Flush();
			}
		}
	}
}
