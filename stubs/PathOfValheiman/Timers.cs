// Stand-in for Path of Valheiman's periodic checks: the static float fields holding when each check is next due
// (against Time.time; TreasureMaps against Time.unscaledTime).
namespace PassiveTree
{
    public static class CraftAttributes
    {
        public static float shipCheck;
    }

    public static class BeltSlot
    {
        public static float nextCheck;
    }
}

namespace PassiveTree.Encounters
{
    public static class TreasureMaps
    {
        public static float nextScan;
    }
}

namespace PassiveTree.Encounters.Halls
{
    public static class HallsRun
    {
        public static class SweepKept
        {
            public static float next;
        }
    }
}
