// The start: builds the game's world and loads the mods as BepInEx would, then reads one command a
// line from standard input until it ends.
using System;

Game.Start();
string? line;
while ((line = Console.ReadLine()) != null)
{
    if (Console.IsInputRedirected)
    {
        Console.WriteLine("> " + line);
    }

    Game.Run(line);
}
