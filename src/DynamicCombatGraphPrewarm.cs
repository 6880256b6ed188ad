using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

using AudioListener = UnityEngine.AudioListener;
using Object = UnityEngine.Object;
using ParticleSystemRenderer = UnityEngine.ParticleSystemRenderer;
using Vector2Int = UnityEngine.Vector2Int;
using Vector3 = UnityEngine.Vector3;
using Vector3Int = UnityEngine.Vector3Int;
using Random = UnityEngine.Random;

namespace MeldaDex
{
    // =========================================================================
    // Dynamic loadout + biome creature shader pre-warm
    //
    // 1. LOADOUT-AWARE ITEM HARVESTER
    //    Harmony postfix on Humanoid.EquipItem. When the local player successfully equips an
    //    item, the item's graph is walked:
    //      drop prefab -> Attack (primary/secondary) -> projectiles / spawn-on-hit prefabs ->
    //      EffectList children -> StatusEffect start/stop effects -> nested components,
    //      recursively down to a fixed depth cap.
    //    Every Material that resolves across the walk is enqueued. A per-session HashSet of
    //    already-walked item keys keeps the harvester to one walk per unique item per
    //    session, so re-equipping the same sword is free.
    //
    // 2. BIOME-AWARE CREATURE HARVESTER
    //    The spawn lists of the active SpawnSystem instances (plus the zone-controller
    //    template) are filtered by biome; every enabled spawn prefab for that biome is
    //    walked with the same dependency graph. An optional external provider can add
    //    extra prefabs per biome.
    //
    // SESSION-WIDE DEDUP
    //    Walked prefabs and status effects are deduped by instance id, and warmed materials
    //    are deduped and clamped by a per-session material cap.

    internal static partial class DynamicCombatGraphPrewarm
    {
        internal static void FlushManifestToDisk()
        {
            // Nothing is written unless something changed since the last successful flush and the
            // manifest feature is active.
            if (!_manifestDirty || !IsShaderVariantManifestActive())
            {
                return;
            }

            // Both delegates are optional. A missing path or header skips the write without
            // clearing the dirty flag.
            string path = GetManifestFilePath != null ? GetManifestFilePath() : null;
            string header = GetManifestHeader != null ? GetManifestHeader() : null;
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(header)) { return; }

            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                int effectiveMax = GetClampedMaxManifestShaderVariants();
                List<ManifestEntry> sortedByStampDesc = new List<ManifestEntry>(_manifestLru.Count);
                foreach (ManifestEntry manifestEntry in _manifestLru.Values)
                {
                    sortedByStampDesc.Add(manifestEntry);
                }

                // Newest-first order, so the cap below drops the least recently seen variants.
                // Example: 1200 entries with a cap of 1000 writes the 1000 newest. Only the file
                // is trimmed here; _manifestLru keeps every entry.
                sortedByStampDesc.Sort(CompareManifestEntriesDesc);

                int keepCount = sortedByStampDesc.Count;
                if (keepCount > effectiveMax) { keepCount = effectiveMax; }

                // Capacity guess of about 64 characters per variant line plus slack. It only sizes
                // the buffer.
                StringBuilder sb = new StringBuilder(header.Length + keepCount * 64 + 64);
                sb.AppendLine(header);

                for (int manifestOutIdx = 0; manifestOutIdx < keepCount; manifestOutIdx++)
                {
                    ManifestEntry entry = sortedByStampDesc[manifestOutIdx];

                    // One tab-separated line per variant: shader name, pass type as an int,
                    // keywords (null written as empty), last-seen Unix seconds.
                    sb.Append(entry.ShaderName);
                    sb.Append('\t');
                    sb.Append(entry.PassTypeInt);
                    sb.Append('\t');
                    sb.Append(entry.Keywords ?? string.Empty);
                    sb.Append('\t');
                    sb.Append(entry.LastSeenUnixSec);
                    sb.AppendLine();
                }

                // The file is written to a temp path first and then swapped in, so an interrupted
                // write never leaves a half-written manifest at the real path.
                string tmpPath = path + ".tmp";
                // UTF-8 without a BOM, so the header is the exact first bytes of the file.
                File.WriteAllText(tmpPath, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    try
                    {
                        File.Replace(tmpPath, path, null);
                    }
                    catch
                    {
                        // Fallback when File.Replace throws. Between Delete and Move there is
                        // briefly no manifest file on disk.
                        File.Delete(path);
                        File.Move(tmpPath, path);
                    }
                }
                else
                {
                    File.Move(tmpPath, path);
                }

                // Cleared only after a successful write. Any exception is swallowed and leaves the
                // flag set, so the next flush retries the whole file.
                _manifestDirty = false;
            }
            catch { }
        }

        // EnvMan.SetEnv postfix
        private static void EnvManSetEnvPostfix(EnvSetup __0)
        {
            // The significant event fires on every change of env setup, before the once-per-second
            // throttle and gating below.
            if (!ReferenceEquals(__0, _lastEnvSetup))
            {
                _lastEnvSetup = __0;
                OnSignificantEvent?.Invoke("EnvMan.SetEnv");
            }

            float now = Time.unscaledTime;
            if (now < _nextEnvKeywordCheckTime) { return; }
            // The next-check time is advanced before the gating checks, so the keyword hash is
            // computed at most once per unscaled second even while gated. Unscaled time keeps the
            // throttle running during pause or slow motion.
            _nextEnvKeywordCheckTime = now + 1f;

            if (!_spawnPassCompleted || !IsWeatherShaderResyncActive()) { return; }

            // The hash is stored even when a Weather pass is already queued (the next check
            // returns early). A keyword change seen while a pass is pending is therefore not
            // queued again later; the pending pass has to cover it.
            ulong currentHash = ComputeCurrentGlobalKeywordsHash();
            if (currentHash == _lastEnvGlobalKeywordHash) { return; }

            _lastEnvGlobalKeywordHash = currentHash;

            // Problem: Env changes can flip global keyword state after the initial warm-up.
            // Solution: Queue a single lightweight Weather pass (at most one pending at a time).
            // Goal: Resync shader variant state at sky-change time without a full scene walk.
            if (_weatherPassQueued) { return; }

            // This method only ever sets the flag, so a Weather pass is queued at most once until
            // the flag is cleared.
            _weatherPassQueued = true;
            WorkPass pass = new WorkPass
            {
                Kind = PassKind.Weather,
                Label = (__0 != null && !string.IsNullOrEmpty(__0.m_name)) ? __0.m_name : "WeatherShift",
                PendingMaterials = new List<Material>(32),
                FallbackDrawMeshMaterials = new List<Material>(4)
            };

            _pendingPasses.Enqueue(pass);
        }

        // BASELINE / COMBAT BYPASS GUARDS

        private static string GetItemKey(ItemDrop.ItemData item)
        {
            if (item == null) { return null; }

            // Prefab names are the stable cross-save key.
            if (item.m_dropPrefab != null && !string.IsNullOrEmpty(item.m_dropPrefab.name))
            {
                // Problem: an ItemData.m_shared.m_name-only key is not unique per-variant -- two
                //          series of the same weapon type (e.g. TwoHandedAxe and TwoHandedAxe2)
                //          that differ only in attack scripts/cooldowns would hash to the same
                //          key and one would never walk.
                // Solution: key per the prefab GameObject name, which is unique across the
                //           entire item database (one prefab per item, period).
                return item.m_dropPrefab.name;
            }

            // Fallback when there is no drop prefab. Shared names are not unique per variant, so
            // two such items can share one key and only the first is walked.
            if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
            {
                return item.m_shared.m_name;
            }

            // A null key means the item is never walked.
            return null;
        }

        // Humanoid.EquipItem postfix: a successful equip by the local player after the spawn pass
        // enqueues an Equip pass for that item, deduped by stable item key.
        private static void HumanoidEquipItemPostfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // A false result means the equip did not happen.
            if (!__result || item == null) { return; }

            // Problem: A player can equip a weapon before the spawn pass backlog drains.
            // Solution: Do not queue a second InventoryChange walk behind the current pass
            //           (queue-bomb pattern).
            // Goal: Avoid unbounded queue growth and duplicate walks on the startup critical path.
            if (!_spawnPassCompleted) { return; }

            Player player = Player.m_localPlayer;
            // Only the local player's equips are walked; NPC equips reach here too and are
            // ignored.
            if (player == null || !ReferenceEquals(__instance, player)) { return; }

            // Fires even when the dynamic graph is off and for items already walked.
            OnSignificantEvent?.Invoke("EquipItem");

            if (!IsDynamicGraphActive()) { return; }

            string key = GetItemKey(item);
            if (string.IsNullOrEmpty(key)) { return; }
            // The key is reserved before the pass runs, so a second equip of the same item queues
            // nothing. Items equipped before the spawn pass completes never reach this line, so
            // they stay unmarked for CollectPlayerLoadoutRoots to pick up.
            if (!_walkedItemKeys.Add(key)) { return; }

            WorkPass pass = new WorkPass
            {
                Kind = PassKind.Equip,
                Label = key,
                LoadoutCount = 1,
                ItemRoots = new List<ItemDrop.ItemData>(1) { item },
                PendingMaterials = new List<Material>(VariantMaterialsPerRegSlice),
                FallbackDrawMeshMaterials = new List<Material>(8),
            };

            _pendingPasses.Enqueue(pass);
        }

        // Character.ApplyDamage postfix: records the last time the local player took or dealt damage.
        private static void CharacterApplyDamagePostfix(Character __instance, HitData hit)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return; }

            // Damage taken by the local player.
            if (ReferenceEquals(__instance, player))
            {
                _lastCombatActivityUnscaledTime = Time.unscaledTime;
                return;
            }

            // The None check keeps an attacker-less hit from matching a player whose own ZDOID is
            // still None.
            if (hit != null && hit.m_attacker != ZDOID.None && hit.m_attacker == player.GetZDOID())
            {
                _lastCombatActivityUnscaledTime = Time.unscaledTime;
            }
        }

        private static List<ItemDrop.ItemData> CollectPlayerLoadoutRoots(Player player)
        {
            List<ItemDrop.ItemData> roots = new List<ItemDrop.ItemData>(VariantMaterialsPerRegSlice);

            // A null player yields an empty list, not null.
            if (player == null) { return roots; }

            // Each source below has its own try, so one failing source does not drop the items
            // already gathered from the others.
            try
            {
                Inventory inv = player.GetInventory();
                if (inv != null)
                {
                    List<ItemDrop.ItemData> equipped = inv.GetEquippedItems();
                    if (equipped != null)
                    {
                        for (int i = 0; i < equipped.Count; i++)
                        {
                            TryAddLoadoutItem(equipped[i], roots);
                        }
                    }

                    // Quick-slot / ready-weapon rows (m_gridPos.y == 0) are not always flagged
                    // m_equipped until the default-item equip postfix lands; include y==0 rows so
                    // TTFC / character-switch walks cover tomahawk, spear, and other hotbar tools.
                    List<ItemDrop.ItemData> allItems = inv.GetAllItems();
                    if (allItems != null)
                    {
                        for (int i = 0; i < allItems.Count; i++)
                        {
                            ItemDrop.ItemData candidate = allItems[i];
                            if (candidate == null) { continue; }

                            if (candidate.m_equipped || candidate.m_gridPos.y == 0)
                            {
                                TryAddLoadoutItem(candidate, roots);
                            }
                        }
                    }
                }
            }
            catch { }

            // m_equipped flags can race EquipItem postfix / SetGridPos in the character-switch
            // single-frame rebuild; the humanoid's equip slot fields stay authoritative.
            if (_fHumanoidEquipSlotFields != null)
            {
                for (int i = 0; i < _fHumanoidEquipSlotFields.Length; i++)
                {
                    try
                    {
                        // Slot fields are read by reflection per field; a failing field is skipped
                        // on its own.
                        TryAddLoadoutItem(_fHumanoidEquipSlotFields[i].GetValue(player) as ItemDrop.ItemData, roots);
                    }
                    catch { }
                }
            }

            try
            {
                if (player.m_unarmedWeapon != null && player.m_unarmedWeapon.m_itemData != null)
                {
                    TryAddLoadoutItem(player.m_unarmedWeapon.m_itemData, roots);
                }
            }
            catch { }

            return roots;
        }

        private static void TryAddLoadoutItem(ItemDrop.ItemData item, List<ItemDrop.ItemData> roots)
        {
            if (item == null) { return; }

            string key = GetItemKey(item);
            if (string.IsNullOrEmpty(key)) { return; }

            // Collecting has a side effect: the key is marked walked the moment it is returned.
            // The result holds only items not yet walked this session, and an item seen twice in
            // the sources above appears once.
            if (_walkedItemKeys.Add(key)) { roots.Add(item); }
        }

        // Collect every enabled spawn prefab for the given biome from the active SpawnSystem
        // instances and the zone-controller template, plus any extras from the external provider.
        private static List<GameObject> CollectBiomeCreaturePrefabs(Heightmap.Biome biome)
        {
            List<GameObject> results = new List<GameObject>(32);

            // None would match no spawn entry anyway, since entries are tested by bitwise AND.
            if (biome == Heightmap.Biome.None) { return results; }

            // Dedup by instance id across spawners, the template and the provider, so a creature
            // listed in several spawn lists is walked once.
            HashSet<int> seenIds = new HashSet<int>();

            // Active Spawners
            if (_fSpawnSystemInstances != null)
            {
                try
                {
                    // A static field, hence GetValue with a null target.
                    List<SpawnSystem> instances = _fSpawnSystemInstances.GetValue(null) as List<SpawnSystem>;
                    if (instances != null)
                    {
                        for (int i = 0; i < instances.Count; i++)
                        {
                            CollectFromSpawnSystem(instances[i], biome, seenIds, results);
                        }
                    }
                }
                catch { }
            }

            // Zone-controller template
            try
            {
                ZoneSystem zs = ZoneSystem.instance;
                if (zs != null && zs.m_zoneCtrlPrefab != null)
                {
                    // The template on the zone-controller prefab is read even when no spawner
                    // instance is live.
                    SpawnSystem template = zs.m_zoneCtrlPrefab.GetComponent<SpawnSystem>();
                    if (template != null)
                    {
                        CollectFromSpawnSystem(template, biome, seenIds, results);
                    }
                }
            }
            catch { }


            // External Provider Target Configuration Hook
            if (ExtraBiomePrefabsProvider != null)
            {
                try
                {
                    List<GameObject> extras = new List<GameObject>(8);
                    // The provider fills a fresh list. If it throws, nothing it added is used.
                    ExtraBiomePrefabsProvider(biome, extras);

                    for (int i = 0; i < extras.Count; i++)
                    {
                        GameObject p = extras[i];
                        if (p != null && seenIds.Add(p.GetInstanceID()))
                        {
                            results.Add(p);
                        }
                    }
                }
                catch { }
            }

            return results;
        }

        private static void CollectFromSpawnSystem(
            SpawnSystem spawner,
            Heightmap.Biome biome,
            HashSet<int> seenIds,
            List<GameObject> results)
        {
            if (spawner == null || spawner.m_spawnLists == null) { return; }

            List<SpawnSystemList> lists = spawner.m_spawnLists;
            for (int li = 0; li < lists.Count; li++)
            {
                SpawnSystemList entry = lists[li];
                if (entry == null || entry.m_spawners == null) { continue; }

                List<SpawnSystem.SpawnData> spawns = entry.m_spawners;
                for (int si = 0; si < spawns.Count; si++)
                {
                    SpawnSystem.SpawnData data = spawns[si];
                    if (data == null) { continue; }
                    // Disabled entries are skipped whether disabled normally or by the dev flag.
                    if (!data.m_enabled || data.m_devDisabled) { continue; }
                    if (data.m_prefab == null) { continue; }
                    // Biome is a flag set; an entry matches when it shares any bit with the
                    // requested biome.
                    if ((data.m_biome & biome) == Heightmap.Biome.None) { continue; }

                    int prefabId = data.m_prefab.GetInstanceID();
                    if (seenIds.Add(prefabId))
                    {
                        results.Add(data.m_prefab);
                    }
                }
            }
        }

        private static void WalkPlayerCombatEffects(Player player, WorkPass pass)
        {
            if (player == null) { return; }

            // Player effect lists are the source itself, so they are walked at depth 0.
            WalkEffectList(player.m_hitEffects, 0, pass);
            WalkEffectList(player.m_critHitEffects, 0, pass);
            WalkEffectList(player.m_backstabHitEffects, 0, pass);
            WalkEffectList(player.m_deathEffects, 0, pass);
            WalkEffectList(player.m_jumpEffects, 0, pass);
            WalkEffectList(player.m_perfectDodgeEffects, 0, pass);
        }

        // ITEM AND EFFECT WALKERS
        //
        // Every walker takes a 'depth' integer -- how many transitive-dependency hops we're from
        // the source (the player's equipped item or the biome creature). depth=0 is the source
        // itself; each hop to a referenced prefab/effect adds one; depth=4 is the hard cap.


        // Recursive walker with depth cap.
        private static void WalkItemData(ItemDrop.ItemData item, int depth, WorkPass pass)
        {
            // depth may equal 4 here; the attack and the per-item effects below add a hop and are
            // skipped at 4.
            if (item == null || depth > 4) { return; }

            if (item.m_dropPrefab != null)
            {
                // The flag is false so this same-depth call never touches the ItemDrop list that
                // the caller at this depth may still be iterating. The drop prefab is usually the
                // prefab being walked, so the walked-object set stops it at once and the item ->
                // prefab -> ItemDrop -> item cycle ends.
                WalkPrefab(item.m_dropPrefab, depth, pass, false);
            }

            ItemDrop.ItemData.SharedData shared = item.m_shared;
            if (shared == null) { return; }

            // Items are themselves an Attack template -- walk our attack and secondary attack.
            // Every spawn_on_hit, hit effect, and status effect are pulled in.
            WalkAttack(shared.m_attack, depth, pass);
            WalkAttack(shared.m_secondaryAttack, depth, pass);

            // Item's own hit effects (HitEffect/BlockEffect on armor, explosive arrows, etc.).
            // These are direct push-outs from the armor -> one level deeper.
            if (depth < 4)
            {
                int childDepth = depth + 1;

                if (shared.m_spawnOnHit != null)
                {
                    WalkPrefab(shared.m_spawnOnHit, childDepth, pass, true);
                }
                if (shared.m_spawnOnHitTerrain != null)
                {
                    WalkPrefab(shared.m_spawnOnHitTerrain, childDepth, pass, true);
                }

                WalkEffectList(shared.m_hitEffect, childDepth, pass);
                WalkEffectList(shared.m_hitTerrainEffect, childDepth, pass);
                WalkEffectList(shared.m_blockEffect, childDepth, pass);
                WalkEffectList(shared.m_blockChargeEffects, childDepth, pass);
                WalkEffectList(shared.m_startEffect, childDepth, pass);
                WalkEffectList(shared.m_holdStartEffect, childDepth, pass);
                WalkEffectList(shared.m_equipEffect, childDepth, pass);
                WalkEffectList(shared.m_unequipEffect, childDepth, pass);
                WalkEffectList(shared.m_triggerEffect, childDepth, pass);
                WalkEffectList(shared.m_trailStartEffect, childDepth, pass);
                WalkEffectList(shared.m_buildEffect, childDepth, pass);
                WalkEffectList(shared.m_destroyEffect, childDepth, pass);

                WalkStatusEffect(shared.m_attackStatusEffect, childDepth, pass);
                WalkStatusEffect(shared.m_equipStatusEffect, childDepth, pass);
                WalkStatusEffect(shared.m_setStatusEffect, childDepth, pass);
                WalkStatusEffect(shared.m_perfectBlockStatusEffect, childDepth, pass);
                WalkStatusEffect(shared.m_fullAdrenalineSE, childDepth, pass);
                WalkStatusEffect(shared.m_consumeStatusEffect, childDepth, pass);
            }
        }

        // Walk an Attack's downstream prefabs at depth+1 (i.e. the child's own depth).
        private static void WalkAttack(Attack atk, int depth, WorkPass pass)
        {
            // The attack's children sit one hop deeper, so nothing is walked at 4.
            if (atk == null || depth >= 4) { return; }

            int childDepth = depth + 1;

            if (atk.m_attackProjectile != null)
            {
                WalkPrefab(atk.m_attackProjectile, childDepth, pass, true);
            }

            if (atk.m_spawnOnTrigger != null)
            {
                WalkPrefab(atk.m_spawnOnTrigger, childDepth, pass, true);
            }

            if (atk.m_spawnOnHit != null)
            {
                WalkPrefab(atk.m_spawnOnHit, childDepth, pass, true);
            }

            WalkEffectList(atk.m_hitEffect, childDepth, pass);
            WalkEffectList(atk.m_hitTerrainEffect, childDepth, pass);
            WalkEffectList(atk.m_startEffect, childDepth, pass);
            WalkEffectList(atk.m_triggerEffect, childDepth, pass);
            WalkEffectList(atk.m_trailStartEffect, childDepth, pass);
            WalkEffectList(atk.m_burstEffect, childDepth, pass);
        }

        private static void WalkEffectList(EffectList list, int depth, WorkPass pass)
        {
            if (list == null || list.m_effectPrefabs == null || depth > 4) { return; }

            for (int i = 0; i < list.m_effectPrefabs.Length; i++)
            {
                EffectList.EffectData ed = list.m_effectPrefabs[i];
                if (ed == null || ed.m_prefab == null) { continue; }

                WalkPrefab(ed.m_prefab, depth, pass, true);
            }
        }

        private static void WalkStatusEffect(StatusEffect se, int depth, WorkPass pass)
        {
            if (se == null || depth > 4) { return; }

            int id = se.GetInstanceID();
            // Status effects share the walked-object set with prefabs, so each is walked once per
            // session, at whatever depth first reached it.
            if (!_walkedObjectIds.Add(id)) { return; }

            WalkEffectList(se.m_startEffects, depth, pass);
            WalkEffectList(se.m_stopEffects, depth, pass);
        }

        private static void WalkStatusEffectByName(string seName, int depth, WorkPass pass)
        {
            if (string.IsNullOrEmpty(seName) || depth > 4) { return; }

            ObjectDB db = ObjectDB.instance;
            if (db == null) { return; }

            try
            {
                // Status effects are looked up by the stable hash of their name; an unknown name
                // returns null and is skipped.
                StatusEffect se = db.GetStatusEffect(StringExtensionMethods.GetStableHashCode(seName));
                if (se != null)
                {
                    WalkStatusEffect(se, depth, pass);
                }
            }
            catch { }
        }

        // Walk a prefab array at the specified depth. Duplicates are skipped by the session-wide
        // walked-object set, so walking the same skeleton family twice is free.
        private static void WalkPrefabArray(GameObject[] prefabs, int depth, WorkPass pass)
        {
            if (prefabs == null || depth > 4) { return; }

            for (int i = 0; i < prefabs.Length; i++)
            {
                if (prefabs[i] == null) { continue; }
                WalkPrefab(prefabs[i], depth, pass, true);
            }
        }

        // Walk a single prefab. Pulls every renderer's material into the promotion queue, registers
        // its audio clips, then walks the attached components one level deeper (ItemDrop, Projectile,
        // Aoe, SpawnAbility, Character, Humanoid, OfferingBowl, CharacterDrop).
        private static void WalkPrefab(GameObject prefab, int depth, WorkPass pass, bool walkAttachedItemDrop)
        {
            if (prefab == null || depth > 4) { return; }

            int iid = prefab.GetInstanceID();
            // The id is marked before any child is walked, so reference cycles between prefabs end
            // here. Dedup ignores depth: a prefab first reached near the cap has its components
            // cut off and is not walked again when reached later at a shallower depth.
            if (!_walkedObjectIds.Add(iid)) { return; }

            // Counts first visits only.
            pass.WalkedPrefabs++;

            // Renderer materials
            try
            {
                // These flat scratch lists are safe to share across recursion because each is
                // filled and fully consumed before any recursive call below.
                _scratchRenderers.Clear();
                prefab.GetComponentsInChildren<Renderer>(true, _scratchRenderers);

                for (int i = 0; i < _scratchRenderers.Count; i++)
                {
                    Renderer r = _scratchRenderers[i];
                    if (r == null) { continue; }

                    _scratchMaterials.Clear();
                    r.GetSharedMaterials(_scratchMaterials);

                    for (int mi = 0; mi < _scratchMaterials.Count; mi++)
                    {
                        EnqueueMaterial(_scratchMaterials[mi], pass);
                    }

                    // ParticleSystemRenderer.trailMaterial (can differ from main material)
                    ParticleSystemRenderer psr = r as ParticleSystemRenderer;
                    if (psr != null && psr.trailMaterial != null)
                    {
                        EnqueueMaterial(psr.trailMaterial, pass);
                    }
                }
            }
            catch { }

            long audioStartTicks = Stopwatch.GetTimestamp();
            try
            {
                _scratchZsfx.Clear();
                prefab.GetComponentsInChildren<ZSFX>(true, _scratchZsfx);

                for (int i = 0; i < _scratchZsfx.Count; i++)
                {
                    ZSFX z = _scratchZsfx[i];
                    if (z == null || z.m_audioClips == null) { continue; }

                    for (int j = 0; j < z.m_audioClips.Length; j++)
                    {
                        RegisterAudioClip(z.m_audioClips[j], pass);
                    }
                }

                _scratchAudioSources.Clear();
                prefab.GetComponentsInChildren<AudioSource>(true, _scratchAudioSources);

                for (int i = 0; i < _scratchAudioSources.Count; i++)
                {
                    AudioSource src = _scratchAudioSources[i];
                    if (src == null || src.clip == null) { continue; }

                    RegisterAudioClip(src.clip, pass);
                }
            }
            catch { }
            // Audio time is added even when the audio block threw part way through.
            pass.AudioMs += (Stopwatch.GetTimestamp() - audioStartTicks) * 1000.0 / Stopwatch.Frequency;

            // At the cap only renderers and audio are gathered; no component is followed.
            if (depth >= 4) { return; }

            int childDepth = depth + 1;

            // Attached ItemDrop item data, walked at the same depth.
            if (walkAttachedItemDrop)
            {
                try
                {
                // The component lists are indexed by depth because each loop below recurses into
                // WalkPrefab one level deeper, and that call clears and refills its own lists; a
                // single shared list would be emptied under the outer loop. Depth here is 0 to 3,
                // since depth 4 returned above, so each ByDepth array needs at least four lists.
                List<ItemDrop> idropsAtDepth = _scratchItemDropsByDepth[depth];
                idropsAtDepth.Clear();
                prefab.GetComponentsInChildren<ItemDrop>(true, idropsAtDepth);

                for (int i = 0; i < idropsAtDepth.Count; i++)
                {
                    ItemDrop itemDrop = idropsAtDepth[i];
                    if (itemDrop == null || itemDrop.m_itemData == null) { continue; }
                    // Item data is walked at the prefab's own depth; WalkItemData adds the hop
                    // itself for attacks and effects.
                    WalkItemData(itemDrop.m_itemData, depth, pass);
                }

                idropsAtDepth.Clear();
                }
                catch { }
            }

            // Attached Projectile behavior.
            try
            {
                List<Projectile> projsAtDepth = _scratchProjectilesByDepth[depth];
                projsAtDepth.Clear();
                prefab.GetComponentsInChildren<Projectile>(true, projsAtDepth);

                for (int i = 0; i < projsAtDepth.Count; i++)
                {
                    Projectile proj = projsAtDepth[i];
                    if (proj == null) { continue; }

                    WalkEffectList(proj.m_hitEffects, childDepth, pass);
                    WalkEffectList(proj.m_hitWaterEffects, childDepth, pass);
                    WalkEffectList(proj.m_spawnOnHitEffects, childDepth, pass);

                    if (proj.m_spawnOnHit != null)
                    {
                        WalkPrefab(proj.m_spawnOnHit, childDepth, pass, true);
                    }

                    if (proj.m_visual != null)
                    {
                        WalkPrefab(proj.m_visual, childDepth, pass, true);
                    }

                    if (proj.m_randomSpawnOnHit != null)
                    {
                        for (int ri = 0; ri < proj.m_randomSpawnOnHit.Count; ri++)
                        {
                            if (proj.m_randomSpawnOnHit[ri] != null)
                            {
                                WalkPrefab(proj.m_randomSpawnOnHit[ri], childDepth, pass, true);
                            }
                        }
                    }

                    if (!string.IsNullOrEmpty(proj.m_statusEffect))
                    {
                        WalkStatusEffectByName(proj.m_statusEffect, childDepth, pass);
                    }
                }

                projsAtDepth.Clear();
            }
            catch { }

            // Attached Aoe behavior.
            try
            {
                List<Aoe> aoesAtDepth = _scratchAoesByDepth[depth];
                aoesAtDepth.Clear();
                prefab.GetComponentsInChildren<Aoe>(true, aoesAtDepth);

                for (int i = 0; i < aoesAtDepth.Count; i++)
                {
                    Aoe aoe = aoesAtDepth[i];
                    if (aoe == null) { continue; }

                    WalkEffectList(aoe.m_hitEffects, childDepth, pass);
                    WalkEffectList(aoe.m_chainEffects, childDepth, pass);
                    WalkEffectList(aoe.m_initiateEffect, childDepth, pass);

                    if (aoe.m_spawnOnHitTerrain != null)
                    {
                        WalkPrefab(aoe.m_spawnOnHitTerrain, childDepth, pass, true);
                    }

                    if (aoe.m_chainObj != null)
                    {
                        WalkPrefab(aoe.m_chainObj, childDepth, pass, true);
                    }

                    if (!string.IsNullOrEmpty(aoe.m_statusEffect))
                    {
                        WalkStatusEffectByName(aoe.m_statusEffect, childDepth, pass);
                    }
                    if (!string.IsNullOrEmpty(aoe.m_statusEffectIfBoss))
                    {
                        WalkStatusEffectByName(aoe.m_statusEffectIfBoss, childDepth, pass);
                    }
                    if (!string.IsNullOrEmpty(aoe.m_statusEffectIfPlayer))
                    {
                        WalkStatusEffectByName(aoe.m_statusEffectIfPlayer, childDepth, pass);
                    }
                }

                aoesAtDepth.Clear();
            }
            catch { }

            // SpawnAbility behavior (summoners, custom mods).
            // Those spawn a POSSIBLY-DIFFERENT prefab when an ability triggers -- we pull the
            // spawn prefabs in alongside their own effect lists so a boss summoning a wraith
            // has the wraith AND its hit effects in the working set the moment the boss walks.
            try
            {
                List<SpawnAbility> spawnsAtDepth = _scratchSpawnAbilitiesByDepth[depth];
                spawnsAtDepth.Clear();
                prefab.GetComponentsInChildren<SpawnAbility>(true, spawnsAtDepth);

                for (int i = 0; i < spawnsAtDepth.Count; i++)
                {
                    SpawnAbility sp = spawnsAtDepth[i];
                    if (sp == null) { continue; }

                    WalkPrefabArray(sp.m_spawnPrefab, childDepth, pass);

                    if (sp.m_aoePrefab != null)
                    {
                        WalkPrefab(sp.m_aoePrefab, childDepth, pass, true);
                    }

                    WalkEffectList(sp.m_spawnEffects, childDepth, pass);
                    WalkEffectList(sp.m_preSpawnEffects, childDepth, pass);
                }

                spawnsAtDepth.Clear();
            }
            catch { }

            // Character effect lists; boss prefabs also record their materials.
            try
            {
                List<Character> charsAtDepth = _scratchCharactersByDepth[depth];
                charsAtDepth.Clear();
                prefab.GetComponentsInChildren<Character>(true, charsAtDepth);

                for (int i = 0; i < charsAtDepth.Count; i++)
                {
                    Character ch = charsAtDepth[i];
                    if (ch == null) { continue; }

                    if (ch.m_boss)
                    {
                        RecordBossMaterialsFromPrefab(prefab);
                    }

                    WalkEffectList(ch.m_hitEffects, childDepth, pass);
                    WalkEffectList(ch.m_critHitEffects, childDepth, pass);
                    WalkEffectList(ch.m_backstabHitEffects, childDepth, pass);
                    WalkEffectList(ch.m_deathEffects, childDepth, pass);
                    WalkEffectList(ch.m_waterEffects, childDepth, pass);
                    WalkEffectList(ch.m_tarEffects, childDepth, pass);
                    WalkEffectList(ch.m_slideEffects, childDepth, pass);
                    WalkEffectList(ch.m_jumpEffects, childDepth, pass);
                    WalkEffectList(ch.m_flyingContinuousEffect, childDepth, pass);
                    WalkEffectList(ch.m_lavaHeatEffects, childDepth, pass);
                }

                charsAtDepth.Clear();
            }
            catch { }

            // Attached Humanoid behavior (default items, random weapons/shields/armor/sets/items,
            // unarmed weapon).
            try
            {
                List<Humanoid> humsAtDepth = _scratchHumanoidsByDepth[depth];
                humsAtDepth.Clear();
                prefab.GetComponentsInChildren<Humanoid>(true, humsAtDepth);

                for (int i = 0; i < humsAtDepth.Count; i++)
                {
                    Humanoid hum = humsAtDepth[i];
                    if (hum == null) { continue; }

                    WalkPrefabArray(hum.m_defaultItems, childDepth, pass);
                    WalkPrefabArray(hum.m_randomWeapon, childDepth, pass);
                    WalkPrefabArray(hum.m_randomShield, childDepth, pass);
                    WalkPrefabArray(hum.m_randomArmor, childDepth, pass);

                    if (hum.m_randomSets != null)
                    {
                        for (int rsi = 0; rsi < hum.m_randomSets.Length; rsi++)
                        {
                            Humanoid.ItemSet iset = hum.m_randomSets[rsi];
                            if (iset == null) { continue; }

                            WalkPrefabArray(iset.m_items, childDepth, pass);
                        }
                    }

                    if (hum.m_randomItems != null)
                    {
                        for (int rii = 0; rii < hum.m_randomItems.Length; rii++)
                        {
                            Humanoid.RandomItem ri = hum.m_randomItems[rii];
                            if (ri == null || ri.m_prefab == null) { continue; }

                            WalkPrefab(ri.m_prefab, childDepth, pass, true);
                        }
                    }

                    if (hum.m_unarmedWeapon != null && hum.m_unarmedWeapon.m_itemData != null)
                    {
                        WalkItemData(hum.m_unarmedWeapon.m_itemData, childDepth, pass);
                    }
                }

                humsAtDepth.Clear();
            }
            catch { }

            // Attached OfferingBowl behavior: the boss prefab and the bowl's effect lists.
            try
            {
                List<OfferingBowl> bowlsAtDepth = _scratchOfferingBowlsByDepth[depth];
                bowlsAtDepth.Clear();
                prefab.GetComponentsInChildren<OfferingBowl>(true, bowlsAtDepth);

                for (int i = 0; i < bowlsAtDepth.Count; i++)
                {
                    OfferingBowl bowl = bowlsAtDepth[i];
                    if (bowl == null) { continue; }

                    if (bowl.m_bossPrefab != null)
                    {
                        WalkPrefab(bowl.m_bossPrefab, childDepth, pass, true);
                    }

                    WalkEffectList(bowl.m_fuelAddedEffects, childDepth, pass);
                    WalkEffectList(bowl.m_spawnBossStartEffects, childDepth, pass);
                    WalkEffectList(bowl.m_spawnBossDoneffects, childDepth, pass);
                }

                bowlsAtDepth.Clear();
            }
            catch { }

            // CharacterDrop behavior (creature death loot list). Drop prefabs are walked at the
            // depth cap only, so just their own renderers and audio are picked up.
            try
            {
                List<CharacterDrop> drops = _scratchCharacterDropsByDepth[depth];
                drops.Clear();
                prefab.GetComponentsInChildren<CharacterDrop>(true, drops);

                for (int i = 0; i < drops.Count; i++)
                {
                    CharacterDrop cd = drops[i];
                    if (cd == null || cd.m_drops == null) { continue; }

                    // At most VariantMaterialsPerRegSlice drops per CharacterDrop are walked.
                    // Example: with a value of 16, a 20-entry loot list walks entries 0 to 15.
                    int dropLimit = Math.Min(cd.m_drops.Count, VariantMaterialsPerRegSlice);

                    for (int di = 0; di < dropLimit; di++)
                    {
                        CharacterDrop.Drop drop = cd.m_drops[di];
                        if (drop == null || drop.m_prefab == null) { continue; }

                        // Drop prefabs are walked at the cap depth with no ItemDrop walk, so only
                        // their renderers and audio are read. A drop prefab first seen here is
                        // then marked walked and is not walked deeper later.
                        WalkPrefab(drop.m_prefab, 4, pass, false);
                    }
                }

                drops.Clear();
            }
            catch { }
        }

        // MATERIAL QUEUEING WITH SESSION-WIDE DEDUP

        private static void EnqueueMaterial(Material mat, WorkPass pass)
        {
            if (mat == null) { return; }

            Shader sh = mat.shader;
            if (sh == null) { return; }

            // Shaders that cannot run on this device are skipped; warming them has no use.
            if (!sh.isSupported) { return; }

            // The cap is session-wide. Once the warmed set holds this many ids, no pass enqueues
            // any further material.
            int sessionCap = GetClampedMaxSessionMaterials();
            if (_warmedMaterialIds.Count >= sessionCap) { return; }

            int matIid = mat.GetInstanceID();
            // Each material is enqueued at most once per session, into whichever pass reaches it
            // first.
            if (_warmedMaterialIds.Add(matIid))
            {
                pass.PendingMaterials.Add(mat);
                // Materials listed as temporary for this pass are warmed but not kept in
                // _sessionKnownMaterials, which is bounded by the same cap.
                bool tempSrc = (pass.TempMaterialIds != null) && pass.TempMaterialIds.Contains(matIid);
                if (!tempSrc && _sessionKnownMaterials.Count < sessionCap)
                {
                    _sessionKnownMaterials.Add(mat);
                }
            }
        }
    }
}
