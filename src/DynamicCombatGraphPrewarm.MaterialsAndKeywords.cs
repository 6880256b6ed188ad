/*
 * Collects materials from prefabs, from the local player's loadout and its attack and effect
 * prefabs, and from a session list of boss materials. It also builds the keys and signatures used
 * to register shader variants into a ShaderVariantCollection. The traversal methods share the
 * static scratch lists _scratchRenderers and _scratchMaterials, so each one clears them on entry
 * and on exit. RefreshSceneGlobalKeywords and BuildVariantKey both reuse _scratchKeyBuilder,
 * resetting it before use. GetShaderPassFlags caches its result per shader instance ID.
 * TryRegisterVariant deduplicates by VariantKey across the session and stops at a variant cap.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace MeldaDex
{
  // Expected-combat graph preparation.
  //
  // Scene setup, asset recognition, static batching, and GPU residency all happen
  // before gameplay. The expensive unknown remaining at first combat relief is
  // driver-specific material-pass/variant preparation. This class targets that
  // stage, but only with evidence-backed material instances.
  internal static partial class DynamicCombatGraphPrewarm
  {
    /// <summary>
    /// Fills the session boss list with at most 64 distinct materials. The limit is checked on
    /// entry and again in both loops, so the list can stop growing partway through a prefab.
    /// Entries that are null or whose shader is missing or unsupported are skipped. Any exception
    /// ends the scan quietly and keeps what was already added.
    /// </summary>
    private static void RecordBossMaterialsFromPrefab(GameObject prefab)
    {
      if (prefab == null || _sessionBossMaterials.Count >= 64)
      {
        return;
      }
      try
      {
        _scratchRenderers.Clear();
        // The true argument includes inactive children. Filling the existing list avoids
        // allocating a new array for each prefab.
        prefab.GetComponentsInChildren(true, _scratchRenderers);
        for (int r = 0; r < _scratchRenderers.Count && _sessionBossMaterials.Count < 64; r++)
        {
          Renderer renderer = _scratchRenderers[r];
          if (renderer == null)
          {
            continue;
          }
          _scratchMaterials.Clear();
          // Shared materials are the renderer's material assets, so reading them creates no
          // per-renderer copies.
          renderer.GetSharedMaterials(_scratchMaterials);
          for (int m = 0; m < _scratchMaterials.Count && _sessionBossMaterials.Count < 64; m++)
          {
            Material mat = _scratchMaterials[m];
            if (mat == null || mat.shader == null || !mat.shader.isSupported) continue;
            if (!_sessionBossMaterials.Contains(mat))
            {
              _sessionBossMaterials.Add(mat);
            }
          }
          // A particle renderer's trail material is not part of its shared materials, so it has to
          // be picked up separately.
          ParticleSystemRenderer psr = renderer as ParticleSystemRenderer;
          if (psr != null && psr.trailMaterial != null && psr.trailMaterial.shader != null &&
              psr.trailMaterial.shader.isSupported && _sessionBossMaterials.Count < 64 &&
              !_sessionBossMaterials.Contains(psr.trailMaterial))
          {
            _sessionBossMaterials.Add(psr.trailMaterial);
          }
        }
        // Clearing afterwards keeps the static scratch lists from holding on to this prefab's
        // renderers and materials.
        _scratchRenderers.Clear();
        _scratchMaterials.Clear();
      }
      catch
      {
      }
    }

    /// <summary>
    /// Unlike the boss recorder, this has no cap and no null or shader check. Every shared and
    /// trail material is handed straight to EnqueueMaterial for the given pass.
    /// </summary>
    private static void ExtractSharedMaterialsFromPrefab(GameObject asset, WorkPass pass)
    {
      if (asset == null || pass == null)
      {
        return;
      }
      try
      {
        _scratchRenderers.Clear();
        asset.GetComponentsInChildren(true, _scratchRenderers);
        for (int r = 0; r < _scratchRenderers.Count; r++)
        {
          Renderer renderer = _scratchRenderers[r];
          if (renderer == null)
          {
            continue;
          }
          _scratchMaterials.Clear();
          renderer.GetSharedMaterials(_scratchMaterials);
          for (int m = 0; m < _scratchMaterials.Count; m++)
          {
            EnqueueMaterial(_scratchMaterials[m], pass);
          }
          ParticleSystemRenderer psr = renderer as ParticleSystemRenderer;
          if (psr != null && psr.trailMaterial != null)
          {
            EnqueueMaterial(psr.trailMaterial, pass);
          }
        }
        _scratchRenderers.Clear();
        _scratchMaterials.Clear();
      }
      catch
      {
      }
    }

    // Read-only inventory traversal. No clone, no instantiate.
    private static void CollectCurrentLoadoutAndBossMaterials(
      Player player,
      List<Material> output)
    {
      // A null output list makes the whole collection a no-op, because none of the nested
      // collectors check output themselves.
      if (output == null)
      {
        return;
      }
      // Holds material instance IDs and is shared by every nested collector call, so a material
      // referenced by several items or effects is appended to output only once.
      HashSet<int> seenIds = new HashSet<int>();

      if (player != null)
      {
        try
        {
          // VariantMaterialsPerRegSlice sets only the list's starting capacity, not a limit.
          List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(VariantMaterialsPerRegSlice);
          Inventory inv = player.GetInventory();
          if (inv != null)
          {
            // Equipped items go in first. The scan below then adds items that are equipped or that
            // sit in grid row 0. An item can end up in items twice, which only repeats the
            // traversal because seenIds filters the materials.
            List<ItemDrop.ItemData> equipped = inv.GetEquippedItems();
            if (equipped != null)
            {
              for (int i = 0; i < equipped.Count; i++)
              {
                if (equipped[i] != null)
                {
                  items.Add(equipped[i]);
                }
              }
            }
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            if (all != null)
            {
              for (int i = 0; i < all.Count; i++)
              {
                ItemDrop.ItemData item = all[i];
                if (item == null)
                {
                  continue;
                }
                if (item.m_equipped || (item.m_gridPos.y == 0))
                {
                  items.Add(item);
                }
              }
            }
          }

          for (int i = 0; i < items.Count; i++)
          {
            ItemDrop.ItemData item = items[i];
            if (item == null)
            {
              continue;
            }
            // For each item this reads the drop prefab, then the primary and secondary attacks,
            // then the item's own hit, trigger and trail-start effect lists.
            CollectRendererMaterialsReadOnly(item.m_dropPrefab, seenIds, output);
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            if (shared == null)
            {
              continue;
            }
            CollectAttackMaterialsReadOnly(shared.m_attack, seenIds, output);
            CollectAttackMaterialsReadOnly(shared.m_secondaryAttack, seenIds, output);
            CollectEffectListMaterialsReadOnly(shared.m_hitEffect, seenIds, output);
            CollectEffectListMaterialsReadOnly(shared.m_triggerEffect, seenIds, output);
            CollectEffectListMaterialsReadOnly(shared.m_trailStartEffect, seenIds, output);
          }
        }
        catch
        {
        }
      }

      // Boss materials are appended after the loadout and outside the try block. They are
      // therefore still collected when the player is null or when the inventory walk threw. The
      // shader check runs again because a recorded material may have been destroyed since it was
      // recorded.
      for (int i = 0; i < _sessionBossMaterials.Count; i++)
      {
        Material bossMat = _sessionBossMaterials[i];
        if (bossMat == null || bossMat.shader == null || !bossMat.shader.isSupported)
        {
          continue;
        }
        // HashSet.Add returns false for an ID that is already present, which skips a material
        // already found among the loadout materials.
        if (!seenIds.Add(bossMat.GetInstanceID()))
        {
          continue;
        }
        output.Add(bossMat);
      }
    }

    /// <summary>
    /// Collects from the projectile, spawn-on-trigger and spawn-on-hit prefabs, then from the
    /// attack's three effect lists. A null attack adds nothing.
    /// </summary>
    private static void CollectAttackMaterialsReadOnly(
      Attack atk,
      HashSet<int> seenIds,
      List<Material> output)
    {
      if (atk == null)
      {
        return;
      }
      CollectRendererMaterialsReadOnly(atk.m_attackProjectile, seenIds, output);
      CollectRendererMaterialsReadOnly(atk.m_spawnOnTrigger, seenIds, output);
      CollectRendererMaterialsReadOnly(atk.m_spawnOnHit, seenIds, output);
      CollectEffectListMaterialsReadOnly(atk.m_hitEffect, seenIds, output);
      CollectEffectListMaterialsReadOnly(atk.m_triggerEffect, seenIds, output);
      CollectEffectListMaterialsReadOnly(atk.m_trailStartEffect, seenIds, output);
    }

    private static void CollectEffectListMaterialsReadOnly(
      EffectList list,
      HashSet<int> seenIds,
      List<Material> output)
    {
      if (list == null || list.m_effectPrefabs == null)
      {
        return;
      }
      // Entries with no prefab are skipped, so sparse effect arrays are tolerated.
      for (int i = 0; i < list.m_effectPrefabs.Length; i++)
      {
        EffectList.EffectData ed = list.m_effectPrefabs[i];
        if (ed == null || ed.m_prefab == null)
        {
          continue;
        }
        CollectRendererMaterialsReadOnly(ed.m_prefab, seenIds, output);
      }
    }

    /// <summary>
    /// Does the same renderer walk as the boss recorder, but with no cap. It deduplicates through
    /// the caller's ID set, so repeated prefabs add nothing.
    /// </summary>
    private static void CollectRendererMaterialsReadOnly(
      GameObject prefab,
      HashSet<int> seenIds,
      List<Material> output)
    {
      if (prefab == null)
      {
        return;
      }
      try
      {
        _scratchRenderers.Clear();
        prefab.GetComponentsInChildren(true, _scratchRenderers);
        for (int r = 0; r < _scratchRenderers.Count; r++)
        {
          Renderer renderer = _scratchRenderers[r];
          if (renderer == null)
          {
            continue;
          }
          _scratchMaterials.Clear();
          renderer.GetSharedMaterials(_scratchMaterials);
          for (int m = 0; m < _scratchMaterials.Count; m++)
          {
            Material mat = _scratchMaterials[m];
            if (mat == null || mat.shader == null || !mat.shader.isSupported)
            {
              continue;
            }
            if (!seenIds.Add(mat.GetInstanceID()))
            {
              continue;
            }
            output.Add(mat);
          }
          ParticleSystemRenderer psr = renderer as ParticleSystemRenderer;
          if (psr != null && psr.trailMaterial != null && psr.trailMaterial.shader != null &&
              psr.trailMaterial.shader.isSupported)
          {
            // The trail material shares the same ID set, so a trail material also used as a
            // regular material is emitted once.
            if (seenIds.Add(psr.trailMaterial.GetInstanceID()))
            {
              output.Add(psr.trailMaterial);
            }
          }
        }
        _scratchRenderers.Clear();
        _scratchMaterials.Clear();
      }
      catch
      {
      }
    }

    /// <summary>
    /// Returns true when the scene's global shader state differs from the previous call. The
    /// signature is the sorted, distinct names of the enabled global keywords joined by newlines,
    /// followed by "|fog=" and the fog mode's integer value, or 0 when fog is off. For example,
    /// enabled keywords B and A with fog off give "A\nB|fog=0".
    /// </summary>
    private static bool RefreshSceneGlobalKeywords()
    {
      // Cleared before reading. If reading the keywords throws, the signature reduces to just the
      // fog part.
      _sceneGlobalKeywordNames.Clear();
      try
      {
        GlobalKeyword[] enabled = Shader.enabledGlobalKeywords;
        if (enabled != null && enabled.Length > 0)
        {
          for (int i = 0; i < enabled.Length; i++)
          {
            string name = enabled[i].name;
            if (string.IsNullOrEmpty(name))
            {
              continue;
            }
            if (!ListContainsOrdinal(_sceneGlobalKeywordNames, name))
            {
              _sceneGlobalKeywordNames.Add(name);
            }
          }
          // Ordinal sorting makes the signature independent of the order in which the keywords are
          // reported.
          if (_sceneGlobalKeywordNames.Count > 1)
          {
            _sceneGlobalKeywordNames.Sort(StringComparer.Ordinal);
          }
        }
      }
      catch
      {
      }

      // Always refresh hash tracker, even if we don't rebuild the bundle.
      _lastEnvGlobalKeywordHash = ComputeCurrentGlobalKeywordsHash();

      // The builder is shared with BuildVariantKey, so its length is reset before use.
      _scratchKeyBuilder.Length = 0;
      for (int i = 0; i < _sceneGlobalKeywordNames.Count; i++)
      {
        if (i > 0) _scratchKeyBuilder.Append('\n');
        _scratchKeyBuilder.Append(_sceneGlobalKeywordNames[i]);
      }
      try
      {
        _scratchKeyBuilder.Append("|fog=");
        _scratchKeyBuilder.Append(RenderSettings.fog ? ((int)RenderSettings.fogMode).ToString() : "0");
      }
      catch
      {
      }

      string signature = _scratchKeyBuilder.ToString();
      // The new signature is stored, so the next call compares against this one.
      bool changed = !string.Equals(signature, _lastSceneGlobalSignature, StringComparison.Ordinal);
      _lastSceneGlobalSignature = signature;
      return changed;
    }

    /// <summary>
    /// Maps the current fog mode to its built-in keyword name. It returns null when fog is off,
    /// when the mode is unrecognised, or when reading RenderSettings throws.
    /// </summary>
    private static string GetActiveFogKeyword()
    {
      try
      {
        if (!RenderSettings.fog) return null;
        switch (RenderSettings.fogMode)
        {
          case FogMode.Linear: return "FOG_LINEAR";
          case FogMode.Exponential: return "FOG_EXP";
          case FogMode.ExponentialSquared: return "FOG_EXP2";
          default: return null;
        }
      }
      catch
      {
        return null;
      }
    }

    // A keyword is added only when the material's local keyword space already
    // declares it as a non-dynamic keyword.
    private static bool TryAddBuiltInKeyword(
      LocalKeywordSpace space,
      string kw,
      List<string> targetList)
    {
      // Rejects an empty keyword, a null list, or a keyword already in the list (ordinal match),
      // so this path never adds a duplicate.
      if (string.IsNullOrEmpty(kw) || targetList == null || ListContainsOrdinal(targetList, kw))
      {
        return false;
      }
      try
      {
        // FindKeyword returns an invalid keyword for a name the space does not declare, so
        // undeclared names are refused. Any exception also gives false.
        LocalKeyword localKeyword = space.FindKeyword(kw);
        if (localKeyword.isValid && !localKeyword.isDynamic)
        {
          targetList.Add(kw);
          return true;
        }
      }
      catch
      {
      }
      return false;
    }

    private static bool ListContainsOrdinal(List<string> list, string value)
    {
      for (int i = 0; i < list.Count; i++)
      {
        if (string.Equals(list[i], value, StringComparison.Ordinal))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// The comparison is order-sensitive, so both lists must be sorted the same way to compare as
    /// sets of keywords.
    /// </summary>
    private static bool ListsEqualOrdinal(List<string> a, List<string> b)
    {
      if (a.Count != b.Count)
      {
        return false;
      }
      for (int i = 0; i < a.Count; i++)
      {
        if (!string.Equals(a[i], b[i], StringComparison.Ordinal))
        {
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// The cache key is the shader instance ID. The first call reads each pass's LightMode tag, and
    /// later calls return the stored flags.
    /// </summary>
    private static ShaderPassFlags GetShaderPassFlags(Shader shader)
    {
      int instanceId = shader.GetInstanceID();
      ShaderPassFlags flags;
      if (_shaderPassCache.TryGetValue(instanceId, out flags))
      {
        return flags;
      }

      flags = new ShaderPassFlags();
      try
      {
        int passCount = shader.passCount;
        // Cap pass enumeration against pathological shaders.
        if (passCount > 32)
        {
          passCount = 32;
        }
        for (int p = 0; p < passCount; p++)
        {
          // A pass with no LightMode tag yields an empty name, which is counted as a Normal pass
          // below.
          ShaderTagId tag = shader.FindPassTagValue(p, LightModeTagId);
          string name = tag.name;
          if (string.IsNullOrEmpty(name) || string.Equals(name, "Always", StringComparison.OrdinalIgnoreCase))
          {
            // Unlit pass with no explicit LightMode tag — treat as Normal.
            flags.HasNormal = true;
          }
          else if (string.Equals(name, "ForwardBase", StringComparison.OrdinalIgnoreCase))
          {
            flags.HasForwardBase = true;
          }
          else if (string.Equals(name, "ForwardAdd", StringComparison.OrdinalIgnoreCase))
          {
            flags.HasForwardAdd = true;
          }
          else if (string.Equals(name, "ShadowCaster", StringComparison.OrdinalIgnoreCase))
          {
            flags.HasShadowCaster = true;
          }
        }
      }
      catch
      {
      }

      // Fallback: if no known pass could be discovered, at least Normal
      // should be warmed.
      if (!flags.HasNormal && !flags.HasForwardBase && !flags.HasForwardAdd && !flags.HasShadowCaster)
      {
        flags.HasNormal = true;
      }

      // Flags are cached even after an exception or the fallback, so a shader is never scanned a
      // second time.
      _shaderPassCache[instanceId] = flags;
      return flags;
    }

    /// <summary>
    /// Empty or null keywords give the canonical string "" and hash 0. Otherwise the keywords are
    /// joined by newlines, and the hash starts at 17 and folds in each keyword as h*31 + ordinal
    /// hash. For example, ["A","B"] gives "A\nB" with hash (17*31 + hash(A))*31 + hash(B). Equal
    /// keyword sets produce equal keys only if the caller has already sorted them.
    /// </summary>
    private static VariantKey BuildVariantKey(int shaderId, PassType passType, string[] sortedKeywords)
    {
      VariantKey key = new VariantKey();
      key.ShaderId = shaderId;
      key.PassTypeInt = (int)passType;
      if (sortedKeywords == null || sortedKeywords.Length == 0)
      {
        key.CanonicalKeywords = string.Empty;
        key.KeywordHash = 0;
        return key;
      }
      _scratchKeyBuilder.Length = 0;
      int h = 17;
      for (int i = 0; i < sortedKeywords.Length; i++)
      {
        string kw = sortedKeywords[i];
        if (i > 0) _scratchKeyBuilder.Append('\n');
        _scratchKeyBuilder.Append(kw);
        h = unchecked(h * 31 + StringComparer.Ordinal.GetHashCode(kw));
      }
      key.KeywordHash = h;
      key.CanonicalKeywords = _scratchKeyBuilder.ToString();
      return key;
    }

    /// <summary>
    /// Returns the shared EmptyKeywords for null or empty input. Otherwise it returns a new
    /// ordinally sorted array and leaves the caller's list unchanged.
    /// </summary>
    private static string[] ToSortedKeywordArray(List<string> keywords)
    {
      if (keywords == null || keywords.Count == 0)
      {
        return EmptyKeywords;
      }
      string[] arr = keywords.ToArray();
      if (arr.Length > 1)
      {
        Array.Sort(arr, StringComparer.Ordinal);
      }
      return arr;
    }


    /// <summary>
    /// Apart from the exact match on INSTANCING_ON, matching is a case-insensitive substring test.
    /// For example, "_ALPHATEST_ON" matches through ALPHA, and any name containing CLIP matches.
    /// </summary>
    private static bool IsShadowRelevantKeyword(string kw)
    {
      if (string.IsNullOrEmpty(kw))
      {
        return false;
      }
      return string.Equals(kw, "INSTANCING_ON", StringComparison.Ordinal)
        || kw.IndexOf("ALPHA", StringComparison.OrdinalIgnoreCase) >= 0
        || kw.IndexOf("CUTOUT", StringComparison.OrdinalIgnoreCase) >= 0
        || kw.IndexOf("CLIP", StringComparison.OrdinalIgnoreCase) >= 0
        || kw.IndexOf("SHADOW", StringComparison.OrdinalIgnoreCase) >= 0
        || kw.IndexOf("LOD_FADE", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// A key already warmed this session only records the manifest entry and returns true, without
    /// touching the collection or the counters. Otherwise the cap counts queued-but-pending
    /// variants as well as warmed ones. For example, with a cap of 100, 90 warmed and 10 pending,
    /// the call sets hitCap and returns false.
    /// </summary>
    private static bool TryRegisterVariant(
      ShaderVariantCollection svc,
      Shader shader,
      PassType passType,
      string[] sortedKeywords,
      int variantCap,
      WorkPass pass,
      out bool hitCap)
    {
      hitCap = false;
      VariantKey key = BuildVariantKey(shader.GetInstanceID(), passType, sortedKeywords);
      if (_sessionWarmedVariantKeys.Contains(key))
      {
        RecordManifestVariant(shader, passType, sortedKeywords);
        return true;
      }
      if (_sessionWarmedVariants + pass.PendingVariantCount >= variantCap)
      {
        hitCap = true;
        return false;
      }
      try
      {
        ShaderVariantCollection.ShaderVariant variant =
          new ShaderVariantCollection.ShaderVariant(shader, passType, sortedKeywords);
        // The key is added only after the ShaderVariant constructor succeeds. A variant the
        // constructor rejects therefore stays unrecorded and is tried again on a later call.
        _sessionWarmedVariantKeys.Add(key);
        RecordManifestVariant(shader, passType, sortedKeywords);
        // The queued and pending counters rise only when the collection reports the variant as
        // newly added.
        bool isNewToSvc = svc.Add(variant);
        if (isNewToSvc)
        {
          pass.VariantsQueued++;
          pass.PendingVariantCount++;
        }
        return true;
      }
      catch (ArgumentException)
      {
        // Both the ArgumentException case and any other failure are counted as skipped and return
        // false with hitCap left false.
        pass.VariantsSkipped++;
        return false;
      }
      catch
      {
        pass.VariantsSkipped++;
        return false;
      }
    }
  }
}
