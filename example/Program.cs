// Does Rhino's part: loads the .rhp named by the argument, then runs each typed line as a command.
using System;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;

if (PlugIn.Load(args[0]) != LoadReturnCode.Success)
    return 1;

string line;
while ((line = Console.ReadLine()) != null)
    Console.WriteLine(RhinoApp.RunScript(line, true) ? Command.LastCommandResult.ToString() : "未知命令：" + line);
return 0;
