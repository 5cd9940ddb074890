// Stand-in for the game client: records the arguments it was started with in game_args.txt
// beside itself, then ends.
using System;
using System.IO;

static class CYREVIAGame
{
    static void Main(string[] args)
    {
        string sDir = AppDomain.CurrentDomain.BaseDirectory;
        File.AppendAllText(Path.Combine(sDir, "game_args.txt"), string.Join(" ", args) + Environment.NewLine);
    }
}
