// The example host's part of the game: it starts the loader on a game folder the way BepInEx does, then
// plays a short session through the engine's frame loop: the main menu, a world with a few objects and
// the local player, some frames, and quitting.
using BepInEx.Bootstrap;
using UnityEngine;

namespace MeldaDexHost
{
    public class GameSession
    {
        public const float FrameTime = 1f / 60f;
        private readonly string m_gameRoot;
        private GameObject m_menu;
        private GameObject m_world;

        public GameSession(string gameRoot)
        {
            m_gameRoot = gameRoot;
        }

        public void StartLoader()
        {
            Chainloader.Initialize(m_gameRoot);
            Chainloader.Start();
            EngineLoop.Frame(FrameTime);
        }

        public void MainMenu()
        {
            m_menu = new GameObject("Menu", typeof(FejdStartup), typeof(PlayFabManager), typeof(JoinCode));
            m_menu.GetComponent<PlayFabManager>().Login();
            EngineLoop.Frames(30, FrameTime);
        }

        /// <summary>Loads a local world: the game's systems, a few objects around the spawn point and the player.</summary>
        public Player LoadWorld()
        {
            if (m_menu != null) Object.Destroy(m_menu);
            ZNet.SetServer(true, false, false);
            m_world = new GameObject("_GameMain", typeof(ZNet), typeof(ZoneSystem), typeof(Game), typeof(ObjectDB), typeof(EnvMan),
                typeof(Hud), typeof(DamageText), typeof(EnemyHud), typeof(InventoryGui), typeof(Minimap), typeof(TerrainComp));
            var scene = m_world.AddComponent<ZNetScene>();
            string[] prefabs = { "Beech", "Rock", "Greydwarf", "vfx_HitSparks" };
            foreach (string name in prefabs)
            {
                var prefab = new GameObject(name, typeof(ZNetView));
                prefab.SetActive(false);
                scene.AddPrefab(prefab);
            }
            for (int i = 0; i < 24; i++)
                ZDOMan.instance.CreateNewZDO(new Vector3(i * 7f - 80f, 0f, (i % 5) * 9f - 20f), prefabs[i % 3].GetStableHashCode());
            new GameObject("Main Camera", typeof(Camera), typeof(DepthCamera));
            EngineLoop.Frames(10, FrameTime);
            Player player = Game.instance.SpawnPlayer(Vector3.zero);
            EngineLoop.Frames(10, FrameTime);
            return player;
        }

        public void Frames(int count, float deltaTime = FrameTime) => EngineLoop.Frames(count, deltaTime);

        public void Quit()
        {
            Game.instance?.Shutdown(true);
            EngineLoop.Quit();
            if (m_world != null) Object.Destroy(m_world);
        }
    }
}
