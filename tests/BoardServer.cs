/*
 * Before any test runs, this copies the repository's stubs/data tree into a temp directory with a
 * unique name. It then starts stubs/board_server.py under python3 on that copy, asking for port 0,
 * and reads the chosen port from the first line the process prints. After that, every web request
 * goes through the server. PathOf maps host-relative paths into the copy, so files tests edit
 * never touch the repository. Teardown kills the process and deletes the copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using NUnit.Framework;

namespace Ixrodor.Tests {
	/// <summary>
	/// Starts the stand-in board server once for the run, on a fresh copy of stubs/data, and
	/// makes it every request's proxy.
	/// </summary>
	[SetUpFixture]
	public class BoardServer {
		static Process process;
		public static int Port { get; private set; }
		public static string DataDir { get; private set; }

		public static string RepositoryRoot {
			get {
				var dir = new DirectoryInfo(TestContext.CurrentContext.TestDirectory);
				while (!File.Exists(Path.Combine(dir.FullName, "Ixrodor.csproj"))) dir = dir.Parent;
				return dir.FullName;
			}
		}

		[OneTimeSetUp]
		public void Start() {
			// A fresh GUID in the name keeps separate runs from sharing or overwriting each
			// other's data.
			DataDir = Path.Combine(Path.GetTempPath(), "ixrodor-data-" + Guid.NewGuid().ToString("N"));
			Copy(Path.Combine(RepositoryRoot, "stubs", "data"), DataDir);
			process = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" --port 0 --data \"{1}\"", Path.Combine(RepositoryRoot, "stubs", "board_server.py"), DataDir)) {
				UseShellExecute = false, RedirectStandardOutput = true,
			});
			// Blocks until the server prints its first line, then takes the third space-separated
			// word as the port. The server must announce the port it got for port 0 before
			// anything else.
			Port = int.Parse(process.StandardOutput.ReadLine().Split(' ')[2]);
			// Requests with no proxy of their own go to this local server, which is how board URLs
			// in tests reach the copied data.
			WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Port);
		}

		static void Copy(string from, string to) {
			Directory.CreateDirectory(to);
			// Copies files first, then recurses into each subdirectory, rebuilding the same tree
			// under the target.
			foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			foreach (string dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
		}

		/// <summary>
		/// hostPath is relative, such as a host/board/dat/file path, so the result always lies
		/// inside the temp copy.
		/// </summary>
		public static string PathOf(string hostPath) {
			return Path.Combine(DataDir, hostPath);
		}

		[OneTimeTearDown]
		public void Stop() {
			// The process may already have ended; Kill is only called on a live one.
			if (!process.HasExited) process.Kill();
			Directory.Delete(DataDir, true);
		}
	}
}
