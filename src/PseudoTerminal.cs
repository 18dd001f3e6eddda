/*
 * Wraps the libc pseudo-terminal calls: a master is opened, granted and unlocked before ptsname
 * yields the slave path, and only that path can then be opened as the slave. ChangeTermSize reads
 * a terminal's window size, raises rows and columns to at least 24 by 80 and writes it back. Test
 * runs the whole sequence once on a fresh pty and releases both descriptors.
 */
using System;
using System.Runtime.InteropServices;
using MUNIX = Mono.Unix.Native;

namespace Unbuffer
{
	public static class PseudoTerminal	
	{
		
		[DllImport("libc", EntryPoint="posix_openpt")]
		private static extern int posix_openpt(int flags);

		[DllImport("libc", EntryPoint="grantpt")]
		private static extern int grantpt(int fd);

		[DllImport("libc", EntryPoint="unlockpt")]
		private static extern int unlockpt(int fd);

		[DllImport("libc", EntryPoint="ptsname")]
		private static extern IntPtr _ptsname(int fd);

		static private string ptsname(int fd) {
			// A null pointer from ptsname marshals to a null string, which callers treat as
			// failure.
			return Marshal.PtrToStringAnsi(_ptsname(fd));
		}

		[DllImport("libc", EntryPoint="ioctl")]
		private static extern int ioctl(int fd, int request, ref winsize wz);
		
		[DllImport("libc", EntryPoint="ioctl")]
		private static extern int ioctl(int fd, int request, ref ttysize wz);
		
		[StructLayout(LayoutKind.Sequential)]
		private struct winsize
		{
			// Row
			public ushort ws_row;
			// Columns
			public ushort ws_col;
			public ushort ws_xpixel;
			public ushort ws_ypixel;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct ttysize
		{
			public ushort ts_lines;
			public ushort ts_cols;
			public ushort ts_xxx;
			public ushort ts_yyy;
		}

		// PRE: N/A
		// POST: slavedevice := name of the slave end
		// RET: Master FD of the Pseudo Terminal or -1 on Error
		public static int Openpt (ref string slavedevice)
		{
			int fd = posix_openpt ((int)(MUNIX.OpenFlags.O_RDWR | MUNIX.OpenFlags.O_NOCTTY));

			// The checks short-circuit in the order pty setup needs, so slavedevice is only
			// assigned once the first three calls succeed.
			if (fd == -1 || grantpt (fd) == -1 || unlockpt (fd) == -1 || (slavedevice = ptsname (fd)) == null) {
				Console.Error.WriteLine ("Unable to open pty.");
				// The master is closed on any later failure because the caller only receives -1
				// and could not close it.
				if (fd != -1) {
					MUNIX.Syscall.close (fd);
				}
				return -1;
			}
			return fd;
		}

		// PRE: Terminal FD is open for writing
		// POST: x <= 80 -> x := 80
		//       y <= 24 -> y := 24
		// RET: true -> Success : false -> Failure
		public static bool ChangeTermSize(int fd, ushort x, ushort y)
		{
			int TIOCGWINSZ = 0x5413;
			int TIOCSWINSZ = 0x5414;
			// ret becomes false if either the read or the write of the size fails, and that sends
			// the code to the ttysize retry below.
			bool ret = true;
			winsize wz = new winsize ();
			// Using GWINSZ, populate 
			if (ioctl (fd, TIOCGWINSZ, ref wz) != 0) {
				ret = false;
			}
		
		// Now, set it with our new size
			if (y != 0 && y > 24) {
				wz.ws_row = y;
			} else {
				wz.ws_row = 24;
			}
			if (x != 0 && x > 80) {
				wz.ws_col = x;
			} else {
				wz.ws_col = 80;
			}	
			if (ioctl (fd, TIOCSWINSZ, ref wz) != 0) {
				ret = false;
			}
			// The retry starts with ret reset, so its own read and write alone decide the return
			// value.
			if (!ret) {
				ttysize tp = new ttysize ();	
				ret = true;
				if (ioctl (fd, TIOCGWINSZ, ref tp) != 0) {
					ret = false;
				}
				if (y != 0 && y > 24) {
					tp.ts_lines = y;
				} else {
					tp.ts_lines = 24;
				}
				if (x != 0 && x > 80) {
					tp.ts_cols = x;
				} else {
					tp.ts_cols = 80;
				}	
				if (ioctl (fd, TIOCSWINSZ, ref tp) != 0) {
					ret = false;
				}
			}
			return ret;
		}

		// PRE: N/A
		// POST: N/A
		// RET: true/false
		public static bool Test ()
		{
			string slavename = string.Empty;
			int fd = -1, fdr = -1;
			try {
				if ((fd = posix_openpt ((int)(MUNIX.OpenFlags.O_RDWR | MUNIX.OpenFlags.O_NOCTTY))) == -1) {
					Console.Error.WriteLine ("Failed: posix_openpt.");
					return false;
				}

				if (grantpt (fd) == -1) {
					Console.Error.WriteLine ("Failed: grantpt.");
					return false;
				}

				if (unlockpt (fd) == -1) {
					Console.Error.WriteLine ("Failed: unlockpt.");
					return false;
				}

				if ((slavename = ptsname (fd)) == null) {
					Console.Error.WriteLine ("Failed: ptsname.");
					return false;
				}
				
				fdr = MUNIX.Syscall.open (slavename, MUNIX.OpenFlags.O_RDWR | MUNIX.OpenFlags.O_NOCTTY);
				if(fdr < 0) {
					Console.Error.WriteLine("Failed: Open slavefd.");
					return false;
				}
				
				if (!ChangeTermSize(fdr, 300, 100)) {
					Console.Error.WriteLine("Failed: changing term size.");
					return false;
				}
			} catch (EntryPointNotFoundException epnfe) {
				Console.Error.WriteLine ("Entrypoint not found:" + epnfe.Message);
				return false;
			} finally {
				// Both descriptors are closed on every exit path, including the early returns
				// inside the try.
				if (fdr >= 0) {
					MUNIX.Syscall.close (fdr);
				}
				if (fd != -1) {
					MUNIX.Syscall.close (fd);
				}
			}
			return true;
		}
	}
}
