// Stand-in for the game's HUD and map classes (Hud, DamageText, EnemyHud, InventoryGui, Minimap) and for its
// SoftReferenceableAssets loader: plain UI state, minimap pins and modes, and soft references that load their
// asset on request.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public TMP_Text m_healthText;
    public RectTransform m_statusEffectTemplate;
    public CanvasGroup m_loadingScreen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;
}

public class DamageText : MonoBehaviour
{
    public static DamageText instance;
    public GameObject m_worldTextBase;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddInworldText(Vector3 pos, float damage)
    {
        // The damage value is ignored here and the template is copied as it is, while the game
        // shows the damage as a number in the world.
        if (m_worldTextBase != null) Instantiate(m_worldTextBase, pos, Quaternion.identity);
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public GameObject m_hudRoot, m_baseHud, m_baseHudBoss, m_baseHudPlayer, m_baseHudMount;
    public int m_updates;

    private void Awake() => instance = this;

    private void LateUpdate() => UpdateHuds(Player.m_localPlayer, Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, float dt)
    {
        m_updates++;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot;
    private bool m_visible;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(object container)
    {
        m_visible = true;
    }

    public void Hide() => m_visible = false;
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Player }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_checked;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public readonly List<PinData> m_pins = new List<PinData>();
    public bool m_pinUpdateRequired;

    private void Awake() => instance = this;

    public PinData AddPin(Vector3 pos, PinType type, string name)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name };
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void SetMapMode(MapMode mode) => m_mode = mode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_pinUpdateRequired) m_pinUpdateRequired = false;
    }
}

namespace SoftReferenceableAssets
{
    /// <summary>A reference to an asset that is loaded only when asked for.</summary>
    public struct SoftReference<T> where T : Object
    {
        private sealed class Slot
        {
            public T Asset;
            public bool Loaded;
        }

        private readonly Slot m_slot;

        public SoftReference(T asset)
        {
            m_slot = new Slot { Asset = asset };
        }

        public bool IsValid => m_slot != null && m_slot.Asset != null;
        public bool IsLoaded => m_slot != null && m_slot.Loaded;
        public T Asset => IsLoaded ? m_slot.Asset : null;

        public void LoadAsync()
        {
            // Loading completes at once here, with no asset bundle read, unlike the game's
            // asynchronous loader.
            if (m_slot != null) m_slot.Loaded = true;
        }

        public void Release()
        {
            if (m_slot != null) m_slot.Loaded = false;
        }
    }
}
