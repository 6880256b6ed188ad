// Entry point of the test assembly when it runs as a child process: `dotnet MeldaDex.Tests.dll <scenario> [args]`
// plays one start path (another settings file, another set of plug-ins) in a fresh process and prints the log.
using System;
using MeldaDexHost;

namespace MeldaDex.Tests
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (args[0])
            {
                case "session":
                    // A whole host session on the game folder given.
                    var session = new GameSession(args[1]);
                    session.StartLoader();
                    session.MainMenu();
                    session.LoadWorld();
                    session.Frames(60);
                    session.Quit();
                    return 0;
                default:
                    Console.Error.WriteLine("unknown scenario " + args[0]);
                    return 2;
            }
        }
    }
}
