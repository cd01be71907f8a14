// The example host: it does the host's part (game folder, chainloader, menus, input) and no more.
// dotnet run --project example -- [--game DIR] [--with-manager] [SCRIPT]
using ModConfigEnhance.Example;

string? gameDir = null, script = null;
var withManager = false;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--game" && i + 1 < args.Length) gameDir = args[++i];
    else if (args[i] == "--with-manager") withManager = true;
    else script = args[i];
}

var host = ExampleHost.Boot(gameDir, withManager, Console.Out);
var input = script != null ? new StreamReader(script) : Console.In;
while (!host.Quit && input.ReadLine() is { } line)
{
    if (line.Trim().Length == 0 || line.TrimStart().StartsWith('#')) continue;
    Console.WriteLine("> " + line.Trim());
    Console.WriteLine(host.Run(line));
}
