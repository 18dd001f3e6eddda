/*
 * Tests a command-line Unbuffer program and its PseudoTerminal helper against real
 * pseudo-terminals. Each test opens a master with PseudoTerminal.Openpt and passes the slave path
 * to Unbuffer or to stty. It then reads the master or the child's output streams and compares the
 * exact text. Descriptors a test opens are closed in finally blocks, so a failed assertion does
 * not leak them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;
using MUNIX = Mono.Unix.Native;

namespace Unbuffer.Tests
{
	public class UnbufferTests
	{
		/// <summary>
		/// The Unbuffer binary is expected beside the test assembly.
		/// </summary>
		static readonly string Program = Path.Combine (AppContext.BaseDirectory, "Unbuffer");

		// Starts a program as the caller of Unbuffer would and gives its standard output and error.
		static (string stdout, string stderr) Run (string program, params string[] args)
		{
			var info = new ProcessStartInfo (program) {
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			foreach (var arg in args)
				info.ArgumentList.Add (arg);
			// Both streams are read to the end before WaitForExit, so the returned text is
			// everything the process wrote.
			using (var p = Process.Start (info)) {
				string stdout = p.StandardOutput.ReadToEnd ();
				string stderr = p.StandardError.ReadToEnd ();
				p.WaitForExit ();
				return (stdout, stderr);
			}
		}

		// Reads what the master holds until it stays quiet for a second.
		static string ReadMaster (int master)
		{
			var text = new StringBuilder ();
			var buffer = new byte[4096];
			// Passing false leaves the descriptor open when the stream goes away; the test closes
			// master itself.
			var stream = new Mono.Unix.UnixStream (master, false);
			var fds = new[] { new MUNIX.Pollfd { fd = master, events = MUNIX.PollEvents.POLLIN } };
			// A zero from poll after its 1000 ms timeout, or a negative error result, ends the
			// loop.
			while (MUNIX.Syscall.poll (fds, 1000) > 0) {
				int n = stream.Read (buffer, 0, buffer.Length);
				if (n <= 0)
					break;
				text.Append (Encoding.UTF8.GetString (buffer, 0, n));
			}
			return text.ToString ();
		}

		[Fact]
		public void ProgramRunsCommandOnTheSlaveAtThreeHundredByHundred ()
		{
			string slavename = null;
			int master = PseudoTerminal.Openpt (ref slavename);
			Assert.NotEqual (-1, master);
			// The test keeps its own copy of the slave open, so what the command wrote stays
			// readable on the master after the command has ended.
			int slave = MUNIX.Syscall.open (slavename, MUNIX.OpenFlags.O_RDWR | MUNIX.OpenFlags.O_NOCTTY);
			try {
				var run = Run (Program, slavename, "sh", "-c", "stty size; echo hi");
				Assert.Equal ("", run.stderr);
				// stty size prints rows then columns, so 300 by 100 reads "100 300"; the slave's
				// default output settings turn each newline into CR LF.
				Assert.Equal ("100 300\r\nhi\r\n", ReadMaster (master));
			} finally {
				MUNIX.Syscall.close (slave);
				MUNIX.Syscall.close (master);
			}
		}

		[Fact]
		public void ProgramReportsItsErrors ()
		{
			Assert.Equal ("Unbuffer slavedevice cmd [args]\n", Run (Program, "/dev/null").stderr);
			// This message is checked on standard output, unlike the usage line above.
			Assert.Equal ("Unable to open slave end.\n", Run (Program, "/nonexistent/slave", "echo").stdout);

			string slavename = null;
			int master = PseudoTerminal.Openpt (ref slavename);
			try {
				Assert.StartsWith ("Failed to execute program", Run (Program, slavename, "no-such-program-on-path").stderr);
			} finally {
				MUNIX.Syscall.close (master);
			}
		}

		[Fact]
		public void OpenptGivesMasterAndSlaveName ()
		{
			string slavename = null;
			int master = PseudoTerminal.Openpt (ref slavename);
			Assert.True (master >= 0);
			Assert.Matches ("^/dev/pts/[0-9]+$", slavename);
			MUNIX.Syscall.close (master);
		}

		[Fact]
		public void ChangeTermSizeKeepsAtLeastEightyByTwentyFourAndFailsOnNoTerminal ()
		{
			string slavename = null;
			int master = PseudoTerminal.Openpt (ref slavename);
			int slave = MUNIX.Syscall.open (slavename, MUNIX.OpenFlags.O_RDWR | MUNIX.OpenFlags.O_NOCTTY);
			try {
				// Asking for 10 columns by 5 rows still gives 80 by 24, which stty shows as "24
				// 80".
				Assert.True (PseudoTerminal.ChangeTermSize (slave, 10, 5));
				Assert.Equal ("24 80", Run ("stty", "-F", slavename, "size").stdout.Trim ());
			} finally {
				MUNIX.Syscall.close (slave);
				MUNIX.Syscall.close (master);
			}

			int devnull = MUNIX.Syscall.open ("/dev/null", MUNIX.OpenFlags.O_RDWR);
			// /dev/null is not a terminal, so the size change reports failure.
			Assert.False (PseudoTerminal.ChangeTermSize (devnull, 300, 100));
			MUNIX.Syscall.close (devnull);
		}

		[Fact]
		public void TestFindsWorkingPtys ()
		{
			Assert.True (PseudoTerminal.Test ());
		}
	}
}
