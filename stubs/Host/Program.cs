// Stand-in for launching the game: starts it in a folder and feeds it typed commands from standard input.
using System;
using System.IO;

public static class Program
{
    public static void Main(string[] args)
    {
        var game = new Game(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory(), Console.Out);
        game.Start();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (Console.IsInputRedirected && line.Trim().Length > 0) Console.WriteLine("> " + line);
            if (!game.Exec(line)) break;
        }
    }
}
