// Stand-in for the Godot executable: `dotnet run --project stubs/Host -- [user args]` runs the client, carries out
// the commands typed on standard input, one a line, and exits with the tree's quit code.
using System;
using System.Collections.Concurrent;
using System.Threading;
using Zenvorix.Host;

var host = new GameHost(args);
var lines = new BlockingCollection<string>();
new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) lines.Add(line); }) { IsBackground = true }.Start();
while (!host.Quit)
{
    if (!lines.TryTake(out var line)) host.RunFrames(1);
    else
        try { foreach (var text in host.Execute(line)) Console.WriteLine(text); }
        catch (Exception e) { Console.Error.WriteLine(e.Message); }
}
return host.ExitCode;
