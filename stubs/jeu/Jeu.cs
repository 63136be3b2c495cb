// Stand-in for the game that the launcher starts: it says where it was started, then exits.
using System;
using System.IO;

internal static class Jeu {
    static void Main() {
        Console.WriteLine("Game stand-in started in " + Directory.GetCurrentDirectory());
    }
}
