// Stand-in for the packaged application that the launcher starts; the real one can't be had here.
// It writes each argument that it receives on its own line to standard output and exits 0; with no
// argument it writes a one-line usage to standard error and exits 2.
using System;

internal static class StandIn
{
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: PowerEngine.exe ARGUMENT...");
            return 2;
        }
        foreach (string arg in args)
        {
            Console.WriteLine(arg);
        }
        return 0;
    }
}
