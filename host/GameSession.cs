// The example host's part of the game: it starts the loader on a game folder the way BepInEx does, then
// plays a short session through the engine's frame loop: the main menu, a world with a few objects and
// the local player, some frames, and quitting.
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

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
            m_menu = new GameObject("Menu", typeof(FejdStartup), typeof(JoinCode));
            // The game keeps PlayFab for the whole run; the world load does not destroy it.
            new GameObject("PlayFab", typeof(PlayFabManager)).GetComponent<PlayFabManager>().Login();
            EngineLoop.Frames(30, FrameTime);
        }

        /// <summary>Loads a local world, solo or as an open server: the game's systems and HUD, a few objects around the spawn point and the player with two equipped items.</summary>
        public Player LoadWorld(bool openServer = false)
        {
            if (m_menu != null) Object.Destroy(m_menu);
            ZNet.SetServer(true, openServer, false);
            m_world = new GameObject("_GameMain", typeof(ZNet), typeof(ZoneSystem), typeof(Game), typeof(ObjectDB), typeof(EnvMan),
                typeof(Hud), typeof(DamageText), typeof(EnemyHud), typeof(InventoryGui), typeof(Minimap), typeof(TerrainComp));
            var font = new TMP_FontAsset { name = "Norse", atlasPopulationMode = AtlasPopulationMode.Dynamic, atlasTexture = new Texture2D(512, 512),
                material = new Material(new Shader("TextMeshPro/Distance Field", new[] { "" })) };
            DamageText.instance.m_worldTextBase = new GameObject("WorldText", typeof(TMP_Text));
            DamageText.instance.m_worldTextBase.SetActive(false);
            DamageText.instance.m_worldTextBase.GetComponent<TMP_Text>().font = font;
            Hud.instance.m_rootObject = new GameObject("HudRoot", typeof(Graphic));
            Hud.instance.m_rootObject.GetComponent<Graphic>().material = new Material(new Shader("UI/Default", new[] { "" }));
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
            var piece = new Shader("Custom/Piece", new[] { "ForwardBase", "ForwardAdd", "ShadowCaster" },
                "DIRECTIONAL", "SHADOWS_SCREEN", "LIGHTPROBE_SH", "FOG_EXP2", "VERTEXLIGHT_ON", "POINT", "SHADOWS_DEPTH");
            var flame = new Shader("Custom/Flame", new[] { "Always" }, "_EMISSION");
            foreach (ItemDrop.ItemData item in new[]
            {
                MakeItem("AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, new Material(piece)),
                MakeItem("ShieldWood", ItemDrop.ItemData.ItemType.Shield, new Material(flame) { shaderKeywords = new[] { "_EMISSION" } })
            })
            {
                player.GetInventory().AddItem(item);
                player.EquipItem(item);
            }
            EngineLoop.Frames(10, FrameTime);
            return player;
        }

        public void Frames(int count, float deltaTime = FrameTime) => EngineLoop.Frames(count, deltaTime);

        /// <summary>An item whose inactive drop prefab renders with the materials given.</summary>
        public static ItemDrop.ItemData MakeItem(string name, ItemDrop.ItemData.ItemType type, params Material[] materials)
        {
            var prefab = new GameObject(name, typeof(ItemDrop), typeof(MeshRenderer));
            prefab.SetActive(false);
            prefab.GetComponent<MeshRenderer>().sharedMaterials = materials;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
            item.m_dropPrefab = prefab;
            item.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            item.m_shared.m_itemType = type;
            return item;
        }

        public void Quit()
        {
            Game.instance?.Shutdown(true);
            EngineLoop.Quit();
            if (m_world != null) Object.Destroy(m_world);
        }
    }
}
