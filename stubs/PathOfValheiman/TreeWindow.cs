// Stand-in for the Path of Valheiman skill and craft tree window (PassiveTree.UI.TreeWindow): a canvas under a
// root object with tiles, pending selections and a craft subtree, shown and hidden by activating its root,
// with its ticking parts paused while hidden. The mod creates it under the game's HUD when the HUD awakes.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public class OrderedNodeSelection
    {
        private readonly List<string> m_order = new List<string>();

        public int Count => m_order.Count;

        public void Add(string node)
        {
            if (!m_order.Contains(node)) m_order.Add(node);
        }

        public void Clear() => m_order.Clear();
    }

    /// <summary>The glow on allocated nodes, animated every frame.</summary>
    public class Pulse : MonoBehaviour
    {
        public float phase;

        private void Update() => phase += Time.deltaTime;
    }

    public class TreeWindow : MonoBehaviour
    {
        public class Tile
        {
            public bool Dirty = true;
            public int Paints;
        }

        public static TreeWindow Instance;
        public static HashSet<string> phantom = new HashSet<string>();
        public static bool phantomDiff;

        public GameObject root, confirmBar, craftFog;
        public Canvas canvas;
        public Component versionText;
        public Transform content, craftRoot;
        public List<Behaviour> paused = new List<Behaviour>();
        public bool shown, craftMode, craftResume, craftBuilding, craftStateDirty, applyingBatch, firstOpen = true, respec;
        public List<string> craftSearchList;
        public HashSet<string> craftTaken = new HashSet<string>(), refundSel = new HashSet<string>(), refundOpt = new HashSet<string>(),
            pendingAreas = new HashSet<string>();
        public OrderedNodeSelection pendingAdd = new OrderedNodeSelection();
        public Dictionary<string, string> pendingChoice = new Dictionary<string, string>(), switchOpt = new Dictionary<string, string>();
        public Progress bound;
        public int lod, craftVersion, tasks, badges;
        public string classShown, customShown, tip, craftTip, header, points, plaque, tabs;
        public List<Tile> tileList = new List<Tile>();
        public Player craftOwner;

        public bool Building { get; private set; }
        public static bool IsOpen => Instance != null && Instance.shown;
        public bool Searching => craftSearchList != null;
        public bool CraftViewStale => craftVersion != Craft.version;
        public bool CraftOwnerChanged => craftOwner != Player.m_localPlayer;
        public static CraftProgress Craft => CraftProgress.Current;
        public int CraftPointsLeft => Craft.Level + Craft.QuestPoints - Craft.Taken.Count;

        private void Awake()
        {
            Instance = this;
            Building = true;
            root = new GameObject("TreeRoot", typeof(Canvas), typeof(GraphicRaycaster));
            root.transform.SetParent(transform);
            canvas = root.GetComponent<Canvas>();
            content = new GameObject("Content", typeof(Pulse)).transform;
            content.SetParent(root.transform);
            versionText = new GameObject("Version", typeof(TMP_Text)).GetComponent<TMP_Text>();
            versionText.transform.SetParent(root.transform);
            confirmBar = new GameObject("ConfirmBar");
            confirmBar.transform.SetParent(root.transform);
            for (int i = 0; i < 4; i++) tileList.Add(new Tile());
            root.SetActive(false);
            Building = false;
        }

        /// <summary>The mod builds its window once the game's HUD exists, bound to the local player's progress.</summary>
        [HarmonyPatch(typeof(Hud), "Awake")]
        private static class Hud_Awake
        {
            private static void Postfix(Hud __instance)
            {
                var window = new GameObject("TreeWindow", typeof(TreeWindow)).GetComponent<TreeWindow>();
                window.transform.SetParent(__instance.transform);
                window.bound = Progress.Current;
            }
        }

        public static bool Ticks(Type type) => type.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show(bool on)
        {
            shown = on;
            root.SetActive(on);
            if (!on)
            {
                PauseInside();
                return;
            }
            versionText.transform.SetAsLastSibling();
            foreach (Behaviour b in paused) b.enabled = true;
            paused.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PauseInside()
        {
            foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (!(mb is Graphic) && mb.enabled && Ticks(mb.GetType()))
                {
                    mb.enabled = false;
                    paused.Add(mb);
                }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenNow()
        {
            Show(true);
            if (craftResume)
            {
                craftResume = false;
                SetCraftMode(true);
            }
            else if (!craftMode)
            {
                MarkTilesDirty();
                foreach (Tile t in tileList) PaintTile(t);
            }
            firstOpen = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            craftResume = craftMode;
            SetCraftMode(false);
            Show(false);
        }

        /// <summary>Builds the craft subtree (on) or tears it down, clearing what was pending (off).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCraftMode(bool on)
        {
            if (craftFog != null) CraftClosePending();
            if (craftRoot != null) Destroy(craftRoot.gameObject);
            craftRoot = null;
            craftFog = null;
            pendingAdd.Clear();
            pendingChoice.Clear();
            refundSel.Clear();
            switchOpt.Clear();
            pendingAreas.Clear();
            ClearConfirmation();
            craftSearchList = null;
            HideTooltip();
            CraftTipHide();
            craftMode = on;
            if (on)
            {
                craftBuilding = true;
                craftRoot = new GameObject("CraftTree").transform;
                craftRoot.SetParent(root.transform);
                if (!CraftProgress.NoFog)
                {
                    craftFog = new GameObject("Fog");
                    craftFog.transform.SetParent(craftRoot);
                }
                craftVersion = Craft.version;
                craftOwner = Player.m_localPlayer;
                CraftTree.BuiltRevision = CraftTree.Revision;
                craftBuilding = false;
                OpenEarnedChunks(false);
                UpdateCraftPoints();
                CraftHeader();
            }
            PaintTabs();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh()
        {
            Jewels.ReturnLoose(bound);
            if (craftMode)
            {
                SetCraftMode(false);
                SetCraftMode(true);
            }
            else
            {
                MarkTilesDirty();
                foreach (Tile t in tileList) PaintTile(t);
            }
            RefreshConfirmBar();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Demolish()
        {
            Destroy(root);
            root = null;
            craftRoot = null;
            tileList.Clear();
            firstOpen = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MarkTilesDirty()
        {
            foreach (Tile t in tileList) t.Dirty = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PaintTile(Tile tile)
        {
            tile.Paints++;
            tile.Dirty = false;
        }

        public void CraftClosePending() => pendingAreas.Clear();
        public void ClearConfirmation()
        {
            refundOpt.Clear();
            confirmBar.SetActive(false);
        }
        public void HideTooltip() => tip = null;
        public void CraftTipHide() => craftTip = null;
        public void CraftHeader() => header = "Craft level " + Craft.Level;
        public void RefreshConfirmBar() => confirmBar.SetActive(pendingAdd.Count + pendingAreas.Count + refundSel.Count > 0);
        public void PaintTabs() => tabs = craftMode ? "craft" : "passive";
        public void UpdateCraftPoints() => points = CraftPointsLeft.ToString();
        public void RefreshCraftPlaque() => plaque = Craft.Level + " / " + Craft.Xp;
        public void RefreshCraftTasks() => tasks = Craft.QuestPoints;
        public void RefreshCraftBadges() => badges = Craft.Taken.Count;
        public void OpenEarnedChunks(bool animate) => Craft.Opened.UnionWith(Craft.PaidAreas);
    }
}
