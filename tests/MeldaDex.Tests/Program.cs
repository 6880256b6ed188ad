// Entry point of the test assembly when it runs as a child process: `dotnet MeldaDex.Tests.dll <scenario> [args]`
// calls Scenarios.<scenario>(args) to play one start path (another settings file, another set of plug-ins, another
// game version) in a fresh process; what it prints (the loader prints every log line) goes back to the test.
using System;
using System.Linq;
using System.Reflection;
using MeldaDexHost;

namespace MeldaDex.Tests
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            MethodInfo scenario = typeof(Scenarios).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
            if (scenario == null)
            {
                Console.Error.WriteLine("unknown scenario " + args[0]);
                return 2;
            }
            scenario.Invoke(null, new object[] { args.Skip(1).ToArray() });
            return 0;
        }
    }

    /// <summary>Start paths run by ChildProcess.Run; each test file adds its own in a partial part.</summary>
    public static partial class Scenarios
    {
        /// <summary>A whole host session on the game folder given.</summary>
        public static void Session(string[] args)
        {
            var session = new GameSession(args[0]);
            session.StartLoader();
            session.MainMenu();
            session.LoadWorld();
            session.Frames(60);
            session.Quit();
        }
    }
}
