/*
 * Test plumbing shared by the session and lobby tests: a free loopback port, a loop that drives
 * the networking singleton frame by frame, a loop that only polls, UTF-8 conversions, and Example,
 * which runs example.dll as a child process and keeps its standard output. Tests call Play to
 * advance their own side of a session and read an Example's Lines to see the other side.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using thrts3NetworkDLL;
using Xunit;

namespace tests
{
	static class Helpers
	{
		/// <summary>
		/// Runs before the first use of any Helpers member, including FreePort in test field
		/// initializers, so the variable is set before any session starts and is inherited by every
		/// Example process started later.
		/// </summary>
		static Helpers()
		{
			// Sessions of the tests listen on loopback only.
			Environment.SetEnvironmentVariable("NETTRANS_LISTEN_ADDRESS", "127.0.0.1");
		}

		public static int FreePort()
		{
			// Port 0 lets the system pick a free port; the listener is closed again at once so a
			// test can bind it.
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		// Plays frames as the game does until the condition holds or the time is up.
		public static bool Play(Func<bool> until, int milliseconds = 10000, Action eachFrame = null)
		{
			var net = Thrts3Networking.Instance;
			var end = DateTime.Now.AddMilliseconds(milliseconds);
			while (!until())
			{
				if (DateTime.Now > end)
				{
					return false;
				}
				eachFrame?.Invoke();
				// Each pass sends, then updates with waiting on, so frames move at the pace the
				// session allows.
				net.Send();
				net.Update(true, true);
				Thread.Sleep(5);
			}
			return true;
		}

		public static bool WaitFor(Func<bool> until, int milliseconds = 10000)
		{
			var end = DateTime.Now.AddMilliseconds(milliseconds);
			while (!until() && DateTime.Now < end)
			{
				Thread.Sleep(20);
			}
			// The condition is checked once more after the deadline, so one that became true
			// during the last sleep still counts.
			return until();
		}

		public static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);
		public static string Utf8(byte[] b) => Encoding.UTF8.GetString(b);
	}

	// One process of the example, its output collected line by line.
	sealed class Example : IDisposable
	{
		readonly Process _process;
		readonly List<string> _lines = new List<string>();

		public Example(params object[] args)
		{
			// example.dll is looked for beside the test assembly; each argument goes through
			// ToString, so ports given as ints become decimal text.
			var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
			foreach (var a in args)
			{
				psi.ArgumentList.Add(a.ToString());
			}
			_process = Process.Start(psi);
			// Output arrives on another thread, so _lines is locked here and in Lines, which hands
			// out a copy.
			_process.OutputDataReceived += (s, e) => { if (e.Data != null) { lock (_lines) { _lines.Add(e.Data); } } };
			_process.BeginOutputReadLine();
		}

		public List<string> Lines { get { lock (_lines) { return _lines.ToList(); } } }
		public bool Printed(string text, int milliseconds = 10000) => Helpers.WaitFor(() => Lines.Contains(text), milliseconds);
		public bool Exited(int milliseconds = 15000)
		{
			bool exited = _process.WaitForExit(milliseconds);
			if (exited)
			{
				// The second, untimed wait returns only after the redirected output has been read
				// to the end, so Lines then holds the last line.
				_process.WaitForExit();
			}
			return exited;
		}

		// The line "started HOST:PORT key KEY id ID", split.
		public string[] Started()
		{
			Assert.True(Helpers.WaitFor(() => Lines.Any(l => l.StartsWith("started "))), string.Join("\n", Lines));
			// Splitting on both space and colon puts host at [1], port at [2], key at [4] and id
			// at [6]: "started localhost:7000 key 5 id 9" gives started, localhost, 7000, key, 5,
			// id, 9.
			return Lines.First(l => l.StartsWith("started ")).Split(' ', ':');
		}

		/// <summary>
		/// Runs kill with the given signal; the tests use STOP and CONT to freeze and thaw the
		/// process.
		/// </summary>
		public void Signal(string signal) => Process.Start("kill", "-" + signal + " " + _process.Id).WaitForExit();

		public void Dispose()
		{
			if (!_process.HasExited)
			{
				_process.Kill();
			}
			_process.Dispose();
		}
	}
}
