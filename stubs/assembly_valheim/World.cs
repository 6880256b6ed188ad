// Stand-in for the game's world, terrain, spawn, effect and environment classes (Heightmap, TerrainModifier,
// TerrainOp, TerrainComp, ClutterSystem, DungeonGenerator, DungeonDB, RoomConnection, SpawnSystem,
// Destructible, DropTable, EffectList, ZSFX and the cosmetic effect components, EnvMan, DepthCamera, Utils):
// plain bodies, e.g. DepthCamera.Start -> InvokeRepeating("RenderDepth", ...), EffectList.Create instantiating
// its enabled prefabs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SoftReferenceableAssets;
using UnityEngine;

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static List<T> GetEnabledComponentsInChildren<T>(GameObject go) where T : Component
    {
        var result = new List<T>();
        foreach (T c in go.GetComponentsInChildren<T>(false))
            if (!(c is Behaviour b) || b.enabled) result.Add(c);
        return result;
    }
}

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome { None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16, Mistlands = 32, Ocean = 64 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public bool m_regenerated;

    /// <summary>The world's biomes lie in rings of 1000 m around its centre.</summary>
    public static Biome FindBiome(Vector3 point)
    {
        // The game takes a point's biome from its world generator's noise-based map, not from the
        // distance to the centre alone as this stub does.
        float distance = Mathf.Sqrt(point.x * point.x + point.z * point.z);
        Biome[] rings = { Biome.Meadows, Biome.BlackForest, Biome.Swamp, Biome.Mountain, Biome.Plains, Biome.Mistlands };
        return rings[Mathf.Min((int)(distance / 1000f), rings.Length - 1)];
    }

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => s_heightmaps.Add(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() => s_heightmaps.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize() => Regenerate();

    /// <summary>
    /// Regenerating only sets a flag here; the game rebuilds the terrain mesh and collider.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Regenerate() => m_regenerated = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PaintCleared(Vector3 worldPos, float radius, TerrainModifier.PaintType paintType, bool heightCheck, bool apply, float strength)
    {
        if (apply) Regenerate();
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }

    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();

    public static List<TerrainModifier> GetAllInstances() => s_instances;

    private void Awake() => s_instances.Add(this);

    private void OnDestroy() => s_instances.Remove(this);
}

public class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new Settings();

    public class Settings
    {
        public float m_levelRadius = 2f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        TerrainComp.instance?.DoOperation(transform.position, new Vector3(m_settings.m_levelRadius, 0f, m_settings.m_levelRadius), m_settings);
    }
}

public class TerrainComp : MonoBehaviour
{
    public static TerrainComp instance;
    public int m_operations;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoOperation(Vector3 pos, Vector3 size, TerrainOp.Settings modifier)
    {
        m_operations++;
        foreach (Heightmap hm in Heightmap.GetAllHeightmaps()) hm.Regenerate();
    }
}

public class ClutterSystem : MonoBehaviour
{
    public int m_generatedPatches;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GenerateVegPatch(Vector2Int patchID, float size)
    {
        // Only counts here, while the game builds the grass and clutter instances of the patch.
        m_generatedPatches++;
    }
}

public class DungeonDB
{
    public class RoomData
    {
        public SoftReference<GameObject> m_prefab;
    }
}

public class RoomConnection : MonoBehaviour { }

public class DungeonGenerator : MonoBehaviour
{
    public readonly List<GameObject> m_placedRooms = new List<GameObject>();

    /// <summary>Places a copy of the room and registers its network objects, destructibles and spawners.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlaceRoom(DungeonDB.RoomData roomData, Vector3 pos, Quaternion rot, RoomConnection fromConnection, ZoneSystem.SpawnMode mode)
    {
        Transform source = roomData.m_prefab.Asset.transform;
        GameObject room = Object.Instantiate(source.gameObject, pos, rot);
        List<ZNetView> views = Utils.GetEnabledComponentsInChildren<ZNetView>(room);
        List<Destructible> destructibles = Utils.GetEnabledComponentsInChildren<Destructible>(room);
        List<SpawnSystem> spawners = Utils.GetEnabledComponentsInChildren<SpawnSystem>(room);
        if (mode == ZoneSystem.SpawnMode.Ghost && views.Count + destructibles.Count + spawners.Count > 0) Object.Destroy(room);
        else m_placedRooms.Add(room);
    }
}

public class SpawnSystem : MonoBehaviour
{
    private static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    public class SpawnData
    {
        public bool m_enabled = true;
        public bool m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }

    private void Awake() => m_instances.Add(this);

    private void OnDestroy() => m_instances.Remove(this);
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }
}

public class DropTable
{
    public List<GameObject> m_drops = new List<GameObject>();
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            if (variant >= 0 && effect.m_variant >= 0 && variant != effect.m_variant) continue;
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
}

public class LightFlicker : MonoBehaviour { }
public class LightLod : MonoBehaviour { }
public class TimedDestruction : MonoBehaviour { }
public class EffectFade : MonoBehaviour { }
public class ParticleDecal : MonoBehaviour { }
public class CamShaker : MonoBehaviour { }
public class Billboard : MonoBehaviour { }
public class MaterialFader : MonoBehaviour { }
public class ObjectFlicker : MonoBehaviour { }
public class ParticleIntensityScaler : MonoBehaviour { }
public class LodFadeInOut : MonoBehaviour { }
public class EmitterRotation : MonoBehaviour { }
public class VortexParticles : MonoBehaviour { }
public class WrapParticles : MonoBehaviour { }
public class ShieldDomeParticleColor : MonoBehaviour { }
public class LineAttach : MonoBehaviour { }
public class RenderGroupSubscriber : MonoBehaviour { }
public class AnimationObjectToggle : MonoBehaviour { }

public class EnvSetup
{
    public string m_name = "";
    public float m_fogDensity;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    private void Awake() => instance = this;

    /// <summary>Switches to the environment at once, as a weather change does.</summary>
    public void SwitchEnvironment(EnvSetup env) => SetEnv(env, 0f);

    /// <summary>Switches to the environment; fog follows its density.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetEnv(EnvSetup env, float dt)
    {
        // Only fog is switched on or off here; the game also blends lighting, fog colour and
        // density, and other render settings toward the new environment.
        RenderSettings.fog = env.m_fogDensity > 0f;
    }
}

public class DepthCamera : MonoBehaviour
{
    public float m_updateInterval = 1f;
    public int m_renders;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        InvokeRepeating("RenderDepth", m_updateInterval, m_updateInterval);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RenderDepth()
    {
        // Only counts here, while the game renders its depth texture from this camera.
        m_renders++;
    }
}
