/*
 * Stand-in for the runtime pack's runtime/node.exe (Node.js for Windows): a managed exe that hands
 * on to this machine's `node` with the same arguments by execvp, so the process id that the agent
 * writes to worker.pid is node's own and killing it ends node. Managed, because the agent's unzip
 * and copy leave the file without its exec bit, and Mono still starts a managed .exe then.
 */
using System;
using System.Runtime.InteropServices;

internal static class NodeShim
{
    [DllImport("libc", SetLastError = true)]
    private static extern int execvp(string file, string[] argv);

    private static int Main(string[] args)
    {
        // argv: the program name, the arguments, then the terminating null.
        string[] argv = new string[args.Length + 2];
        argv[0] = "node";
        args.CopyTo(argv, 1);
        execvp("node", argv);
        Console.Error.WriteLine("node.exe stand-in: could not start node (errno " + Marshal.GetLastWin32Error() + ")");
        return 127;
    }
}
