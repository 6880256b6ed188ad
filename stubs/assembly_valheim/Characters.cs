// Stand-in for the game's characters, items and combat classes (Character, Humanoid, Player, Inventory,
// ItemDrop, Skills, Attack, Projectile, Aoe, SpawnAbility, HitData, StatusEffect, SEMan, CharacterDrop,
// OfferingBowl, ObjectDB): plain bodies for the call chains the plug-in hooks, e.g. Humanoid.StartAttack ->
// Attack.Start -> OnAttackTrigger -> FireProjectileBurst, and Character.Damage -> RPC_Damage -> ApplyDamage.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The hash here is FNV-1a. The game's own GetStableHashCode uses a different function,
            // so the values from this stub don't match the game's.
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Axes, Spears, Bows, Crossbows, ElementalMagic, BloodMagic, Unarmed, Pickaxes }
}

public class HitData
{
    public float m_damage;
    public Vector3 m_point;
    public ZDOID m_attacker;
}

public class StatusEffect : Object
{
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
}

public class SEMan
{
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public void AddStatusEffect(StatusEffect statusEffect) => m_statusEffects.Add(statusEffect);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private void Awake() => instance = this;

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se.name.GetStableHashCode() == nameHash);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, TwoHandedWeapon, TwoHandedWeaponLeft, Bow, Shield, Helmet, Chest, Legs, Ammo, AmmoNonEquipable, Torch, Tool, Utility }

        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        public bool m_equipped;
        public Vector2i m_gridPos;

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public GameObject m_spawnOnHit, m_spawnOnHitTerrain;
            public EffectList m_hitEffect = new EffectList(), m_hitTerrainEffect = new EffectList(), m_blockEffect = new EffectList(),
                m_blockChargeEffects = new EffectList(), m_startEffect = new EffectList(), m_holdStartEffect = new EffectList(),
                m_equipEffect = new EffectList(), m_unequipEffect = new EffectList(), m_triggerEffect = new EffectList(),
                m_trailStartEffect = new EffectList(), m_buildEffect = new EffectList(), m_destroyEffect = new EffectList();
            public StatusEffect m_attackStatusEffect, m_equipStatusEffect, m_setStatusEffect, m_perfectBlockStatusEffect,
                m_fullAdrenalineSE, m_consumeStatusEffect;
        }
    }
}

public class Inventory
{
    public const int Width = 8;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.FindAll(item => item.m_equipped);

    /// <summary>
    /// This stub puts the item in the first free slot of an 8-wide grid with no height limit, and
    /// it always returns true. The game's Inventory has a fixed height and returns false when it is
    /// full.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        for (int slot = 0; ; slot++)
        {
            var pos = new Vector2i(slot % Width, slot / Width);
            if (m_inventory.Exists(i => i.m_gridPos.x == pos.x && i.m_gridPos.y == pos.y)) continue;
            item.m_gridPos = pos;
            m_inventory.Add(item);
            return true;
        }
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_boss;
    public float m_health = 100f;
    public EffectList m_hitEffects = new EffectList(), m_critHitEffects = new EffectList(), m_backstabHitEffects = new EffectList(),
        m_deathEffects = new EffectList(), m_waterEffects = new EffectList(), m_tarEffects = new EffectList(),
        m_slideEffects = new EffectList(), m_jumpEffects = new EffectList(), m_flyingContinuousEffect = new EffectList(),
        m_lavaHeatEffects = new EffectList();
    protected SEMan m_seman = new SEMan();
    /// <summary>
    /// This stub draws a random id with user 1. In the game, the id comes from the character's
    /// networked object.
    /// </summary>
    private ZDOID m_zdoid = new ZDOID(1, (uint)Random.Range(1000000, int.MaxValue));
    private bool m_dead;

    public ZDOID GetZDOID() => m_zdoid;
    public bool IsDead() => m_dead;
    public virtual bool IsTeleporting() => false;
    public virtual bool InAttack() => false;
    public virtual bool IsBlocking() => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // This stub calls RPC_Damage directly with sender 0. The game routes damage as a network
        // RPC to the object's owner.
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        // This stub's only check before applying damage skips dead characters. The game's handler
        // checks more first.
        if (m_dead) return;
        ApplyDamage(hit, true, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        m_health -= hit.m_damage;
        if (showDamageText && DamageText.instance != null) DamageText.instance.AddInworldText(hit.m_point, hit.m_damage);
        if (triggerEffects) m_hitEffects.Create(hit.m_point, Quaternion.identity);
        OnDamaged(hit);
        if (m_health <= 0f)
        {
            m_dead = true;
            OnDeath();
        }
    }

    protected virtual void OnDamaged(HitData hit) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_deathEffects.Create(transform.position, Quaternion.identity);
        GetComponent<CharacterDrop>()?.OnDeath();
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0], m_randomWeapon = new GameObject[0],
        m_randomShield = new GameObject[0], m_randomArmor = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
    public ItemDrop m_unarmedWeapon;
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_hiddenRightItem, m_hiddenLeftItem;
    protected Inventory m_inventory = new Inventory();
    protected Attack m_currentAttack;
    protected float m_lastCombatTimer = 999f;

    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public class RandomItem
    {
        public GameObject m_prefab;
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem ?? m_unarmedWeapon?.m_itemData;

    public override bool InAttack() => m_currentAttack != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        // Helmet, chest, legs and utility items take the default branch here and return false. The
        // game equips them into their own slots.
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        if (triggerEquipEffects) item.m_shared.m_equipEffect.Create(transform.position, Quaternion.identity);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        item.m_equipped = false;
        if (triggerEquipEffects) item.m_shared.m_unequipEffect.Create(transform.position, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        m_currentAttack = attack;
        m_lastCombatTimer = 0f;
        bool started = attack.Start(this, null, null, null, null, weapon);
        // This stub clears the attack as soon as Start returns, so InAttack is true only during
        // that call. In the game, the attack stays current while it plays out over later frames.
        m_currentAttack = null;
        return started;
    }

    protected override void OnDamaged(HitData hit) => m_lastCombatTimer = 0f;

    protected void UpdateCombatTimer(float dt) => m_lastCombatTimer += dt;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public EffectList m_perfectDodgeEffects = new EffectList();
    private bool m_isLoading;
    private bool m_teleporting;
    private Vector3 m_teleportTarget;
    private float m_teleportTimer;

    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);

    public override bool IsTeleporting() => m_teleporting;

    public void TeleportTo(Vector3 position)
    {
        m_teleporting = true;
        m_teleportTarget = position;
        m_teleportTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
        m_isLoading = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        UpdateCombatTimer(Time.deltaTime);
        if (m_teleporting && (m_teleportTimer += Time.deltaTime) >= 2f)
        {
            transform.position = m_teleportTarget;
            m_teleporting = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        base.OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public class Attack
{
    public GameObject m_attackProjectile, m_spawnOnTrigger, m_spawnOnHit;
    public EffectList m_hitEffect = new EffectList(), m_hitTerrainEffect = new EffectList(), m_startEffect = new EffectList(),
        m_triggerEffect = new EffectList(), m_trailStartEffect = new EffectList(), m_burstEffect = new EffectList();
    public int m_projectiles = 1;
    public float m_projectileVel = 10f;
    protected Humanoid m_character;
    protected ItemDrop.ItemData m_weapon;

    public Attack Clone() => (Attack)MemberwiseClone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, object body, object zanim, object animEvent, object visEquipment, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_startEffect.Create(character.transform.position, Quaternion.identity);
        // This stub fires the trigger at once from Start. In the game, it comes later from an
        // animation event.
        OnAttackTrigger();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        m_triggerEffect.Create(m_character.transform.position, Quaternion.identity);
        if (m_attackProjectile != null) FireProjectileBurst();
        else DoMeleeAttack();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        m_hitEffect.Create(m_character.transform.position, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAreaAttack()
    {
        m_hitEffect.Create(m_character.transform.position, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        m_burstEffect.Create(m_character.transform.position, Quaternion.identity);
        for (int i = 0; i < m_projectiles; i++)
        {
            GameObject go = Object.Instantiate(m_attackProjectile, m_character.transform.position, Quaternion.identity);
            go.GetComponent<Projectile>()?.Setup(m_character, new Vector3(0f, 0f, m_projectileVel), m_weapon);
        }
    }
}

public class Projectile : MonoBehaviour
{
    public EffectList m_hitEffects = new EffectList(), m_hitWaterEffects = new EffectList(), m_spawnOnHitEffects = new EffectList();
    public GameObject m_spawnOnHit, m_visual;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public string m_statusEffect = "";
    private Character m_owner;
    private Vector3 m_vel;
    private ItemDrop.ItemData m_weapon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, ItemDrop.ItemData item)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        transform.position += m_vel * Time.fixedDeltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Character target, Vector3 hitPoint)
    {
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        // Every hit here deals a fixed 10 damage, whatever the weapon. In the game, the damage
        // comes from the hit data given to the projectile when it is set up.
        target?.Damage(new HitData { m_damage = 10f, m_point = hitPoint, m_attacker = m_owner != null ? m_owner.GetZDOID() : ZDOID.None });
        Destroy(gameObject);
    }
}

public class Aoe : MonoBehaviour
{
    public EffectList m_hitEffects = new EffectList(), m_chainEffects = new EffectList(), m_initiateEffect = new EffectList();
    public GameObject m_spawnOnHitTerrain, m_chainObj;
    public string m_statusEffect = "", m_statusEffectIfBoss = "", m_statusEffectIfPlayer = "";
}

public class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public GameObject m_aoePrefab;
    public EffectList m_spawnEffects = new EffectList(), m_preSpawnEffects = new EffectList();
}

public class OfferingBowl : MonoBehaviour
{
    public GameObject m_bossPrefab;
    public EffectList m_fuelAddedEffects = new EffectList(), m_spawnBossStartEffects = new EffectList(), m_spawnBossDoneffects = new EffectList();
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject m_prefab;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        foreach (GameObject prefab in GenerateDropList())
            Instantiate(prefab, transform.position, Quaternion.identity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GenerateDropList() => m_drops.FindAll(d => d.m_prefab != null).ConvertAll(d => d.m_prefab);
}
