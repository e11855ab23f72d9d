using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Run.bat.Tests
{
	/// <summary>
	/// The stand-in SQL Server, on a free port in a temporary folder.
	/// </summary>
	public class Server : IDisposable
	{
		/// <summary>
		/// Four levels above the build output folder; Start combines it with src and stubs.
		/// </summary>
		public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
		public readonly int Port = FreePort();
		private readonly string folder = Directory.CreateTempSubdirectory().FullName;
		private readonly Process process;

		public Server()
		{
			process = Start("stubs/SqlServer", folder, Port.ToString());
			// The first line is "Listening on ...", so the constructor returns only once the
			// server accepts connections.
			process.StandardOutput.ReadLine();
		}

		public static int FreePort()
		{
			// Port 0 makes the system choose a free port, which is released at once for the caller
			// to use.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		// Runs a project as a user does, with stubs/ first on PATH.
		public static Process Start(string project, string workingDirectory, params string[] args)
		{
			var info = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true };
			// --no-build needs the projects built beforehand; "--" passes the remaining arguments
			// to the program instead of to dotnet.
			foreach (var arg in new[] { "run", "--no-build", "--project", Path.Combine(Root, project), "--" }.Concat(args))
			{
				info.ArgumentList.Add(arg);
			}
			info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + info.Environment["PATH"];
			return Process.Start(info);
		}

		public void Dispose()
		{
			// Kill(true) ends the whole process tree, including the program that dotnet run
			// started.
			process.Kill(true);
			Directory.Delete(folder, true);
		}
	}

	public class ProgramTests : IClassFixture<Server>, IDisposable
	{
		private readonly Server server;
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own folder and database.
		/// </summary>
		private readonly string folder = Directory.CreateTempSubdirectory().FullName;
		/// <summary>
		/// Tests change this before calling Script or Connect to use another catalog folder.
		/// </summary>
		private string catalog = "catalog";

		public ProgramTests(Server server)
		{
			this.server = server;
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		private void Script(string name, string text)
		{
			var path = Path.Combine(folder, catalog, name);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
		}

		// The password's quote and trailing backslash try sqlcmd's argument quoting.
		private string[] Connect(params string[] args)
		{
			return new[] { "-s", "127.0.0.1," + server.Port, "-d", Path.GetFileName(folder), "-u", "sa", "-p", "se\"cret\\", "-c=" + catalog }.Concat(args).ToArray();
		}

		private (int Code, string Output) Run(params string[] args)
		{
			var process = Server.Start("src", folder, args);
			// Reading all output before WaitForExit keeps a full pipe from blocking the child.
			var output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			return (process.ExitCode, output);
		}

		[Fact]
		public void HelpIsShownForHelpOrMissingSettings()
		{
			// The second set has no user, so IsFullConfig is false and help is shown, still with
			// exit code 0.
			foreach (var args in new[] { new[] { "-h" }, new[] { "-s", "x", "-d", "y" } })
			{
				var (code, output) = Run(args);
				Assert.Equal(0, code);
				Assert.Contains("Valid arguments", output);
			}
		}

		[Fact]
		public void CatalogRunShowsScriptsMessagesAndLogs()
		{
			Script("create.sql", "CREATE TABLE t (id int);\nPRINT 'table made'\n");
			Script("insert.sql", "INSERT INTO t VALUES (1);\n");
			var (code, output) = Run(Connect());
			Assert.Equal(0, code);
			Assert.Matches(@"(?ms)^create\.sql \[\d+ ms\]\s+table made\s+^insert\.sql .*Total run time.*No errors\.", output);
			var log = File.ReadAllText(Directory.GetFiles(folder, "RunScripts_*.log").Single());
			Assert.Contains("table made", log);
			Assert.Contains("No errors.", log);
			// A catalog folder that doesn't exist makes the run fail with code 1.
			catalog = "none";
			Assert.Equal(1, Run(Connect()).Code);
		}

		[Fact]
		public void SubfoldersRunFirstInNameOrderAndErrorsAreCollectedUnderTheirScript()
		{
			Script("sub/a.sql", "CREATE TABLE t (id int);\n");
			Script("a.sql", "INSERT INTO t VALUES (1);\n");
			Script("B_broken.sql", "SELEC 1\n");
			Script("c.sql", "PRINT 'still runs'\n");
			var (code, output) = Run(Connect());
			Assert.Equal(1, code);
			// The script names expect subfolders first, then case-insensitive name order; no "no
			// such table" proves sub/a.sql ran before a.sql.
			Assert.Matches(@"(?ms)^sub/a\.sql .*^a\.sql .*^B_broken\.sql .*^c\.sql .*still runs.*summary.*^B_broken\.sql\s+Error::.*syntax error", output);
			Assert.DoesNotContain("no such table", output);
		}

		[Fact]
		public void ConfigRunsTheScriptsItNames()
		{
			Script("one.sql", "PRINT 'one ran'\n");
			Script("dir/two.sql", "PRINT 'two ran'\n");
			Script("dir/deeper/three.sql", "PRINT 'three ran'\n");
			Script("other.sql", "PRINT 'other ran'\n");
			Script("run.cfg", "<config><filesSource type=\"file\" value=\"one.sql\"/><filesSource type=\"directory\" value=\"dir\"/></config>");
			// The directory source has no value, so nothing may run, as checked below.
			Script("broken.cfg", "<config><filesSource type=\"file\" value=\"one.sql\"/><filesSource type=\"directory\"/></config>");
			var (code, output) = Run(Connect("--cfg", "--configPath=catalog/run.cfg"));
			Assert.Equal(0, code);
			Assert.Matches(@"(?s)one ran.*two ran", output);
			Assert.DoesNotContain("three ran", output);
			Assert.DoesNotContain("other ran", output);
			var missing = Run(Connect("--cfg", "--configPath=none.cfg"));
			Assert.Equal(1, missing.Code);
			Assert.Contains("Config file is not exists.", missing.Output);
			var broken = Run(Connect("--cfg", "--configPath=catalog/broken.cfg"));
			Assert.Equal(1, broken.Code);
			Assert.Contains("Parse config error: ", broken.Output);
			Assert.DoesNotContain("one ran", broken.Output);
		}

		[Fact]
		public void OverrideAnsiOptionsRunsBatchesSplitAtGo()
		{
			Script("ansi.sql", "SET ANSI_NULLS ON\n go \nCREATE TABLE t (id int);\nGO\nPRINT 'after go'\n");
			var (code, output) = Run(Connect("--overrideAnsiOptions"));
			Assert.Equal(0, code);
			Assert.Contains("after go", output);
		}

		[Fact]
		public void UnreachableServerFailsInitialization()
		{
			// Nothing listens on a fresh free port, so opening the connection fails.
			var (code, output) = Run("-s", "127.0.0.1," + Server.FreePort(), "-d", "x", "-u", "sa");
			Assert.Equal(1, code);
			Assert.Contains("Error while initializing SqlServerHelper.", output);
		}

		[Fact]
		public void SqlCmdRunsEachScriptAndExitsZero()
		{
			// The space checks that script paths with spaces reach sqlcmd intact.
			catalog = "my catalog";
			Script("a.sql", "CREATE TABLE t (id int);\nPRINT 'made it'\n");
			Script("b.sql", "SELEC 1\n");
			var (code, output) = Run(Connect("--sqlCmd"));
			Assert.Equal(0, code);
			Assert.Matches(@"(?s)my catalog/a\.sql\s+made it.*my catalog/b\.sql\s+.*syntax error", output);
		}
	}
}
