/*
 * Checks the shared started game's log: the plug-in reports pure performance mode, and its load
 * line reports both other mods as detected.
 */
using Xunit;

namespace MeldaDex.Tests
{
    [Collection("Started game")]
    public class StartTests
    {
        private readonly StartedGame m_game;

        public StartTests(StartedGame game) => m_game = game;

        [Fact]
        public void LoaderStartsThePlugInWithBothModsDetected()
        {
            Assert.Contains(m_game.Log.Lines, l => l.Contains("Pure performance mode active (zero changes"));
            Assert.Contains(m_game.Log.Lines, l => l.Contains("Loaded [Path of Valheiman Performance Boosts v1.0.0]")
                && l.Contains("CalvaTo detected=Yes, AVX detected=Yes"));
        }
    }
}
