using System;
using MUNIX = Mono.Unix.Native;

namespace Unbuffer
{
	class MainClass
	{

		public static void Main (string[] args)
		{
			// Set the PGID to the same as the pid so that
			// any ptys are in the same process group.  This
			// means that we do not have to worry about
			// killing the cmd, as closing the pty will
			// kill the pgid.
			string devicename = null;
			int slavepty;
			string cmd = null;
			string usage = "Unbuffer slavedevice cmd [args]";

			if (args.Length < 2) {
				Console.Error.WriteLine (usage);
				return;
			}
			// args[0] is the device path and args[1] is the program to run, which execvp searches
			// for on PATH.
			devicename = args [0];
			cmd = args [1];
			// cmdargs drops only the device path, so the program name becomes argv[0] of the new
			// program; its one extra entry stays null and ends the list, as execvp needs.
			string[] cmdargs = new string[args.Length];
			Array.Copy (args, 1, cmdargs, 0, args.Length-1);
			if (MUNIX.Syscall.setpgrp () == -1) {
				Console.WriteLine ("Unable to set pgid.");
			}
			slavepty = MUNIX.Syscall.open (devicename, MUNIX.OpenFlags.O_RDWR | MUNIX.OpenFlags.O_NOCTTY);
			if (slavepty < 0) {
				Console.WriteLine ("Unable to open slave end.");
				return;
			}
			if (!PseudoTerminal.ChangeTermSize (slavepty, 300, 100)) {
				return;
			}
			
			// Only descriptors 0 and 1 are replaced by the terminal; standard error is left where
			// it was.
			for(int i = 0; i <= 1; i++)
			{
				if (MUNIX.Syscall.dup2 (slavepty, i) == -1) {
					MUNIX.Stdlib.perror ("Failed to replace " + i);
					return;
				}
			}

			// On success execvp does not return, because this process image is replaced.
			if (MUNIX.Syscall.execvp (cmd, cmdargs) == -1) {
				MUNIX.Stdlib.perror ("Failed to execute program");
				return;
			}
		}
	}
}
