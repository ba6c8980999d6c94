// Stand-in for the game, a Unity player that is not rebuilt here. It records the arguments and working directory
// that the launcher started it with, to standard output and to launched.txt in that directory.
using System;
using System.IO;

static class Game
{
    private static void Main(string[] args)
    {
        string record = "args: " + string.Join(" ", args) + Environment.NewLine + "cwd: " + Environment.CurrentDirectory + Environment.NewLine;
        Console.Write(record); File.WriteAllText("launched.txt", record);
    }
}
