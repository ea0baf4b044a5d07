// The example host: reads commands from standard input, one a line (see README).
using System;
using System.Linq;

var host = new Host(client: args.Contains("--client"));
string line;
while ((line = Console.ReadLine()) != null) host.Run(line);
