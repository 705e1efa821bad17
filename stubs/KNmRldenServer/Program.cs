// Stand-in for the application server: starts the listener of Server.cs with the arguments
// <port> <user> <password> [idleSeconds] and runs until it is stopped.
using System;
using System.Threading;

new KNmRldenServer.Server(int.Parse(args[0]), args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 600, Console.Out);
Thread.Sleep(Timeout.Infinite);
