// Stand-in for the game's session and networking classes (ZNet, ZNetScene, ZDOMan, ZDO, ZoneSystem, Game,
// FejdStartup, Version, PlayFabManager, JoinCode): a local session only, keeping the game's own call
// chains in plain form, e.g. ZNetScene.Update -> CreateObjects -> CreateObjectsSorted -> CreateObject ->
// AddInstance, then RemoveObjects.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Version
{
    public static string CurrentVersion = "1.0.21";

    public static string GetVersionString(bool isServer = false) => CurrentVersion;
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object obj) => obj is ZDOID o && o == this;
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
}

public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    public float m_tempSortValue;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly List<ZDO> m_objects = new List<ZDO>();
    private uint m_nextId;

    public ZDOMan() { instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        // In this stub IDs always carry user ID 1 and count up from 1, whereas the game takes the
        // user part of a ZDOID from its session ID.
        var zdo = new ZDO { m_uid = new ZDOID(1, ++m_nextId), m_prefab = prefabHash, m_position = position };
        m_objects.Add(zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo);

    /// <summary>Splits the objects around the point into the near (active) and distant lists.</summary>
    public void FindSectorObjects(Vector3 point, List<ZDO> nearObjects, List<ZDO> distantObjects)
    {
        // This stub tests every object against the point, whereas the game looks objects up
        // through its grid of zone sectors.
        foreach (ZDO zdo in m_objects)
        {
            if (ZNetScene.InActiveArea(zdo.m_position, point)) nearObjects.Add(zdo);
            else if (ZNetScene.InDistantArea(zdo.m_position, point)) distantObjects.Add(zdo);
        }
    }
}

public class ZNetPeer { }

public class ZNet : MonoBehaviour
{
    private static ZNet s_instance;
    private static bool m_isServer = true;
    private static bool m_openServer;
    private static bool m_publicServer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZDOMan m_zdoMan;
    private Vector3 m_referencePosition;

    public static ZNet instance => s_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetServer(bool server, bool openServer, bool publicServer)
    {
        m_isServer = server;
        m_openServer = openServer;
        m_publicServer = publicServer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        s_instance = this;
        m_zdoMan = new ZDOMan();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        // A new connection is only added to the peer list here, without the handshake and RPC
        // registration the game does for a peer.
        m_peers.Add(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
        if (ZDOMan.instance == m_zdoMan) ZDOMan.instance = null;
    }

    public bool IsServer() => m_isServer;

    public void SetReferencePosition(Vector3 position) => m_referencePosition = position;

    public Vector3 GetReferencePosition()
    {
        Player player = Player.m_localPlayer;
        return player != null ? player.transform.position : m_referencePosition;
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    internal ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
}

public class ZSyncTransform : MonoBehaviour { }

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public int m_maxCreatedPerFrame = 10;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentObjects2 = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private float m_createDestroyTimer;
    public int m_removeRuns;

    public const float ZoneSize = 64f;
    public const int ActiveArea = 2;
    public const int DistantArea = 4;

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) AddPrefab(prefab);
    }

    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public int InstanceCount => m_instances.Count;

    public static bool InActiveArea(Vector3 point, Vector3 refPoint) => ZoneDistance(point, refPoint) <= ActiveArea;

    public static bool InDistantArea(Vector3 point, Vector3 refPoint) => ZoneDistance(point, refPoint) <= DistantArea;

    private static int ZoneDistance(Vector3 point, Vector3 refPoint)
    {
        Vector2i a = ZoneSystem.GetZone(point), b = ZoneSystem.GetZone(refPoint);
        return Mathf.Max(System.Math.Abs(a.x - b.x), System.Math.Abs(a.y - b.y));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_createDestroyTimer += Time.deltaTime;
        if (m_createDestroyTimer >= 1f / 30f)
        {
            m_createDestroyTimer = 0f;
            m_tempCurrentObjects.Clear();
            m_tempCurrentDistantObjects.Clear();
            ZDOMan.instance?.FindSectorObjects(ZNet.instance.GetReferencePosition(), m_tempCurrentObjects, m_tempCurrentDistantObjects);
            CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
            RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        Vector3 refPos = ZNet.instance.GetReferencePosition();
        m_tempCurrentObjects2.Clear();
        foreach (ZDO zdo in currentNearObjects)
        {
            if (m_instances.ContainsKey(zdo)) continue;
            zdo.m_tempSortValue = (zdo.m_position - refPos).sqrMagnitude;
            m_tempCurrentObjects2.Add(zdo);
        }
        m_tempCurrentObjects2.Sort((a, b) => a.m_tempSortValue.CompareTo(b.m_tempSortValue));
        int created = 0;
        CreateObjectsSorted(m_tempCurrentObjects2, m_maxCreatedPerFrame, ref created);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CreateObjectsSorted(List<ZDO> currentNearObjects, int maxCreatedPerFrame, ref int created)
    {
        int maxCreated = Mathf.Max(currentNearObjects.Count / 100, maxCreatedPerFrame);
        foreach (ZDO zdo in currentNearObjects)
        {
            if (created >= maxCreated) break;
            if (CreateObject(zdo) != null) created++;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.m_prefab);
        if (prefab == null) return null;
        GameObject go = Instantiate(prefab, zdo.m_position, Quaternion.identity);
        ZNetView view = go.GetComponent<ZNetView>() ?? go.AddComponent<ZNetView>();
        view.m_zdo = zdo;
        AddInstance(zdo, view);
        return go;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        m_removeRuns++;
        var keep = new HashSet<ZDO>(currentNearObjects);
        keep.UnionWith(currentDistantObjects);
        foreach (ZDO zdo in new List<ZDO>(m_instances.Keys))
        {
            if (keep.Contains(zdo)) continue;
            Destroy(m_instances[zdo].gameObject);
            m_instances.Remove(zdo);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetView view in m_instances.Values) Destroy(view.gameObject);
        m_instances.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    public static ZoneSystem instance;
    public GameObject m_zoneCtrlPrefab;
    private readonly HashSet<Vector2i> m_loadedZones = new HashSet<Vector2i>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.RoundToInt(point.x / ZNetScene.ZoneSize), Mathf.RoundToInt(point.z / ZNetScene.ZoneSize));

    public bool IsZoneLoaded(Vector2i zone) => m_loadedZones.Contains(zone);

    /// <summary>Loads one missing zone of the active area around the reference point per frame.</summary>
    private void Update()
    {
        if (ZNet.instance == null) return;
        Vector2i center = GetZone(ZNet.instance.GetReferencePosition());
        for (int y = center.y - ZNetScene.ActiveArea; y <= center.y + ZNetScene.ActiveArea; y++)
            for (int x = center.x - ZNetScene.ActiveArea; x <= center.x + ZNetScene.ActiveArea; x++)
                if (m_loadedZones.Add(new Vector2i(x, y))) return;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public int m_profileSaves;
    private bool m_shuttingDown;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsShuttingDown() => m_shuttingDown;

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var go = new GameObject("Player", typeof(Player));
        go.transform.position = spawnPoint;
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;
        player.OnSpawned(false);
        return player;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool saveCharacters, bool dieing)
    {
        // Saving here only counts the calls, while the game writes the player profile to disk.
        m_profileSaves++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save)
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (save) SavePlayerProfile(true, false);
        ZNetScene.instance?.Shutdown();
    }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }
}

public class PlayFabManager : MonoBehaviour
{
    public static PlayFabManager instance { get; private set; }
    public static bool IsLoggedIn { get; private set; }
    public Coroutine m_updateEntityTokenCoroutine;
    public int m_updates;
    public int m_tokenRefreshes;
    public int m_loginRetries;

    private void Awake() => instance = this;

    public void Login()
    {
        // Login succeeds at once here, with no call to the PlayFab service the game logs in
        // through.
        IsLoggedIn = true;
        m_updateEntityTokenCoroutine = StartCoroutine(UpdateEntityTokenCoroutine());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator UpdateEntityTokenCoroutine()
    {
        while (true)
        {
            m_tokenRefreshes++;
            yield return new WaitForSeconds(1f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RetryLoginAfterDelay(float delay)
    {
        m_loginRetries++;
        Invoke(nameof(Login), delay);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_updates++;
        if (!IsLoggedIn && m_loginRetries == 0) RetryLoginAfterDelay(1f);
    }
}

public class JoinCode : MonoBehaviour
{
    public int m_updates;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_updates++;
    }
}
