using System;
using DiamondArrow.Example;

// The start: sets up the scene, then reads one command a line from standard input (lines starting with #
// are skipped), echoes each with what it did, and quits the app at the end of its input.
var host = new Host(Scene.Load());
string line;
while (!host.Quit && (line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
    Console.WriteLine("> " + line.Trim() + "  →  " + host.Execute(line));
}
if (!host.Quit) Console.WriteLine("> (end of input)  →  " + host.Execute("quit"));
