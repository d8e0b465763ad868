// Stand-in for nChannel's worker program SyncManagerExecute (the maker's, not to be had): it prints the piece
// of work given on its standard input, with its arguments, and exits 0; it refuses an empty piece with exit code 1.
using System;

static class Program
{
    static int Main(string[] args)
    {
        string work = Console.In.ReadToEnd();
        if (work.Trim().Length == 0)
        {
            Console.Error.WriteLine("SyncManagerExecute: the piece of work given is empty.");
            return 1;
        }
        Console.WriteLine("SyncManagerExecute ran " + work + " with " + string.Join(" ", args));
        return 0;
    }
}
