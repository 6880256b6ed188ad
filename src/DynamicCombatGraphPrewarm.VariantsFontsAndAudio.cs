/*
 * Registers shader variants for materials into a ShaderVariantCollection, gathers TextMesh Pro
 * fonts and UI materials from the combat HUD, fills dynamic fallback font atlases, replays
 * manifest entries and preloads audio clips. The collectors walk HUD and inventory hierarchies and
 * pass each material to EnqueueMaterial; primary dynamic fonts go into a caller-supplied list.
 * RegisterMaterialVariants turns a material into candidate keyword sets and hands each one to
 * TryRegisterVariant under a variant cap. A material that gets no variant, while the cap is still
 * open, is added to the pass's fallback draw-mesh list. All of these methods share static scratch
 * lists and session caches (_shaderFindCache, _warmedFontIds, _warmedAudioIds), so they are
 * written for one caller at a time. UpdateFrameDtEma keeps a smoothed unscaled frame time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace MeldaDex
{
    internal static partial class DynamicCombatGraphPrewarm
    {
        /// <summary>
        /// For each pass type the shader reports (ForwardBase, Normal, ForwardAdd, ShadowCaster),
        /// tries a ladder of keyword sets from broadest to narrowest. It stops a ladder at the
        /// first accepted set. Once TryRegisterVariant reports hitCap, every later step and pass is
        /// skipped. passRegistered records whether any pass took a variant; that decides the
        /// fallback at the end.
        /// </summary>
        private static void RegisterMaterialVariants(Material mat, ShaderVariantCollection svc, int variantCap,
            WorkPass pass, bool allowFallbackDrawMesh)
        {
            // A null material, a missing shader or one the current GPU cannot run produces no
            // variants and no fallback entry.
            if (mat == null) return;
            Shader sh = mat.shader;
            if (sh == null || !sh.isSupported) return;

            // Caching the shader by name lets TryRegisterManifestEntry resolve it later without
            // spending one of its Shader.Find lookups.
            if (!string.IsNullOrEmpty(sh.name))
                _shaderFindCache[sh.name] = sh;

            bool passRegistered = false;
            bool hitCap = false;
            // An exception anywhere below ends work on this material silently. Passes already
            // registered still count, and if none had succeeded the material can still reach the
            // fallback list.
            try
            {
                ShaderPassFlags flags = GetShaderPassFlags(sh);
                LocalKeywordSpace space = sh.keywordSpace;

                // --- Collect material-enabled keywords first ---
                _scratchMatKeywords.Clear();
                LocalKeyword[] enabled = mat.enabledKeywords;
                if (enabled != null)
                {
                    for (int ki = 0; ki < enabled.Length; ki++)
                    {
                        LocalKeyword kw = enabled[ki];
                        // Dynamic keywords choose branches inside one variant rather than separate
                        // variants, so only valid static keywords become part of a key.
                        if (!kw.isValid || kw.isDynamic) continue;
                        string name = kw.name;
                        if (string.IsNullOrEmpty(name)) continue;
                        // The linear duplicate check is adequate because a material's keyword
                        // lists stay short.
                        if (ListContainsOrdinal(_scratchMatKeywords, name)) continue;
                        _scratchMatKeywords.Add(name);
                    }
                }

                // INSTANCING_ON is set by Material.enableInstancing and is NOT included in
                // mat.enabledKeywords. Add it explicitly so variants compiled for instanced
                // draws find a prewarmed entry.
                if (mat.enableInstancing)
                {
                    LocalKeyword instKw = space.FindKeyword("INSTANCING_ON");
                    if (instKw.isValid && !instKw.isDynamic &&
                        !ListContainsOrdinal(_scratchMatKeywords, "INSTANCING_ON"))
                    {
                        _scratchMatKeywords.Add("INSTANCING_ON");
                    }
                }

                // Every keyword list is kept in ordinal order, so ListsEqualOrdinal compares sets
                // element by element and equal sets give identical arrays.
                if (_scratchMatKeywords.Count > 1)
                    _scratchMatKeywords.Sort(StringComparer.Ordinal);

                // --- Build combined keyword list: mat keywords + static scene globals ---
                _scratchCombinedKeywords.Clear();
                for (int i = 0; i < _scratchMatKeywords.Count; i++)
                    _scratchCombinedKeywords.Add(_scratchMatKeywords[i]);
                // A scene global joins the set only if the shader declares it as a static keyword
                // that a global can override; other globals cannot select a variant of this
                // shader.
                for (int gi = 0; gi < _sceneGlobalKeywordNames.Count; gi++)
                {
                    string globalName = _sceneGlobalKeywordNames[gi];
                    if (ListContainsOrdinal(_scratchCombinedKeywords, globalName)) continue;
                    LocalKeyword gkw = space.FindKeyword(globalName);
                    if (gkw.isValid && gkw.isOverridable && !gkw.isDynamic)
                        _scratchCombinedKeywords.Add(globalName);
                }
                if (_scratchCombinedKeywords.Count > 1)
                    _scratchCombinedKeywords.Sort(StringComparer.Ordinal);

                string[] matSortedArr = ToSortedKeywordArray(_scratchMatKeywords);
                // When no global was added, the combined array is the same instance as the
                // material-only array, and the Normal pass skips its retry.
                bool hasExtraGlobals = !ListsEqualOrdinal(_scratchCombinedKeywords, _scratchMatKeywords);
                string[] combinedSortedArr = hasExtraGlobals
                    ? ToSortedKeywordArray(_scratchCombinedKeywords)
                    : matSortedArr;

                // --- Forward BIRP (PassType.ForwardBase) — AddPass ---
                if (flags.HasForwardBase && !passRegistered)
                {
                    // An empty result means no fog keyword; the core shape then equals the no-fog
                    // shape.
                    string fogKw = GetActiveFogKeyword();

                    bool areShadowsEnabled = true;
                    bool isShadowmaskMode = false;
                    // If QualitySettings throws, the defaults stay: shadows assumed on, shadowmask
                    // mode assumed off.
                    try
                    {
                        areShadowsEnabled = QualitySettings.shadows != ShadowQuality.Disable;
                        isShadowmaskMode = QualitySettings.shadowmaskMode == ShadowmaskMode.Shadowmask;
                    }
                    catch
                    {
                    }

                    // Keep the original mat-only shapes first. The broader fallback shapes
                    // below are only used if one of these exact candidates is rejected.
                    _scratchBirpDirOnlyKeywords.Clear();
                    // The four ForwardBase shapes each extend the previous one: dir-only =
                    // material + DIRECTIONAL; no-fog adds SHADOWS_SCREEN and SHADOWS_SHADOWMASK;
                    // core adds the fog keyword; full adds LIGHTPROBE_SH and scene globals. Take
                    // material {_EMISSION}, shadows on, fog FOG_LINEAR, no shadowmask, with each
                    // keyword accepted by TryAddBuiltInKeyword. Full is then {DIRECTIONAL,
                    // FOG_LINEAR, LIGHTPROBE_SH, SHADOWS_SCREEN, _EMISSION}.
                    for (int i = 0; i < _scratchMatKeywords.Count; i++)
                        _scratchBirpDirOnlyKeywords.Add(_scratchMatKeywords[i]);
                    TryAddBuiltInKeyword(space, "DIRECTIONAL", _scratchBirpDirOnlyKeywords);
                    if (_scratchBirpDirOnlyKeywords.Count > 1)
                        _scratchBirpDirOnlyKeywords.Sort(StringComparer.Ordinal);

                    _scratchBirpNoFogKeywords.Clear();
                    for (int i = 0; i < _scratchBirpDirOnlyKeywords.Count; i++)
                        _scratchBirpNoFogKeywords.Add(_scratchBirpDirOnlyKeywords[i]);
                    if (areShadowsEnabled)
                        TryAddBuiltInKeyword(space, "SHADOWS_SCREEN", _scratchBirpNoFogKeywords);
                    if (isShadowmaskMode)
                        TryAddBuiltInKeyword(space, "SHADOWS_SHADOWMASK", _scratchBirpNoFogKeywords);
                    if (_scratchBirpNoFogKeywords.Count > 1)
                        _scratchBirpNoFogKeywords.Sort(StringComparer.Ordinal);

                    // Broader shapes built on top of the material's own keywords.
                    _scratchBirpCoreKeywords.Clear();
                    for (int i = 0; i < _scratchBirpNoFogKeywords.Count; i++)
                        _scratchBirpCoreKeywords.Add(_scratchBirpNoFogKeywords[i]);
                    if (!string.IsNullOrEmpty(fogKw))
                        TryAddBuiltInKeyword(space, fogKw, _scratchBirpCoreKeywords);
                    if (_scratchBirpCoreKeywords.Count > 1)
                        _scratchBirpCoreKeywords.Sort(StringComparer.Ordinal);

                    _scratchBirpFullKeywords.Clear();
                    for (int i = 0; i < _scratchBirpCoreKeywords.Count; i++)
                        _scratchBirpFullKeywords.Add(_scratchBirpCoreKeywords[i]);
                    TryAddBuiltInKeyword(space, "LIGHTPROBE_SH", _scratchBirpFullKeywords);
                    // Add any scene-global keyword not already captured.
                    for (int gi = 0; gi < _sceneGlobalKeywordNames.Count; gi++)
                    {
                        string globalName = _sceneGlobalKeywordNames[gi];
                        if (ListContainsOrdinal(_scratchBirpFullKeywords, globalName)) continue;
                        LocalKeyword gkw = space.FindKeyword(globalName);
                        if (gkw.isValid && gkw.isOverridable && !gkw.isDynamic)
                            _scratchBirpFullKeywords.Add(globalName);
                    }
                    if (_scratchBirpFullKeywords.Count > 1)
                        _scratchBirpFullKeywords.Sort(StringComparer.Ordinal);

                    // Try the fullest shape first, then progressively narrower shapes only
                    // after the broader candidate is rejected.
                    List<string> forwardBaseRegistered = null;
                    bool forwardBaseRegisteredOk = TryRegisterVariant(svc, sh,
                        PassType.ForwardBase,
                        ToSortedKeywordArray(_scratchBirpFullKeywords),
                        variantCap, pass, out hitCap);
                    if (forwardBaseRegisteredOk)
                    {
                        forwardBaseRegistered = _scratchBirpFullKeywords;
                    }
                    else if (!hitCap && !ListsEqualOrdinal(_scratchBirpCoreKeywords, _scratchBirpFullKeywords))
                    {
                        forwardBaseRegisteredOk = TryRegisterVariant(svc, sh,
                            PassType.ForwardBase,
                            ToSortedKeywordArray(_scratchBirpCoreKeywords),
                            variantCap, pass, out hitCap);
                        if (forwardBaseRegisteredOk)
                            forwardBaseRegistered = _scratchBirpCoreKeywords;
                    }
                    // Without a fog keyword the no-fog list equals core, or equals full when core
                    // was skipped, so that set was already tried.
                    if (!forwardBaseRegisteredOk && !hitCap &&
                        !string.IsNullOrEmpty(fogKw) &&
                        !ListsEqualOrdinal(_scratchBirpNoFogKeywords, _scratchBirpCoreKeywords))
                    {
                        forwardBaseRegisteredOk = TryRegisterVariant(svc, sh,
                            PassType.ForwardBase,
                            ToSortedKeywordArray(_scratchBirpNoFogKeywords),
                            variantCap, pass, out hitCap);
                        if (forwardBaseRegisteredOk)
                            forwardBaseRegistered = _scratchBirpNoFogKeywords;
                    }
                    if (!forwardBaseRegisteredOk && !hitCap &&
                        !ListsEqualOrdinal(_scratchBirpDirOnlyKeywords, _scratchBirpNoFogKeywords))
                    {
                        forwardBaseRegisteredOk = TryRegisterVariant(svc, sh,
                            PassType.ForwardBase,
                            ToSortedKeywordArray(_scratchBirpDirOnlyKeywords),
                            variantCap, pass, out hitCap);
                        if (forwardBaseRegisteredOk)
                            forwardBaseRegistered = _scratchBirpDirOnlyKeywords;
                    }
                    // The material-only set is tried only when DIRECTIONAL actually changed the
                    // list, i.e. when the shader declares it.
                    if (!forwardBaseRegisteredOk && !hitCap &&
                        !ListsEqualOrdinal(_scratchMatKeywords, _scratchBirpDirOnlyKeywords))
                    {
                        forwardBaseRegisteredOk = TryRegisterVariant(svc, sh,
                            PassType.ForwardBase,
                            matSortedArr,
                            variantCap, pass, out hitCap);
                        if (forwardBaseRegisteredOk)
                            forwardBaseRegistered = _scratchMatKeywords;
                    }
                    // The empty set is the last resort. It is skipped when the material had no
                    // keywords, because the material-only shape was already empty.
                    if (!forwardBaseRegisteredOk && !hitCap && matSortedArr.Length > 0)
                        forwardBaseRegisteredOk = TryRegisterVariant(svc, sh,
                            PassType.ForwardBase,
                            EmptyKeywords,
                            variantCap, pass, out hitCap);

                    if (forwardBaseRegisteredOk)
                        passRegistered = true;

                    // VERTEXLIGHT_ON (Forward Base): the primary Forward Base variants above do
                    // NOT include VERTEXLIGHT_ON, so add it on top of the successful shape while
                    // the variant budget still has room.
                    if (forwardBaseRegisteredOk && !hitCap && forwardBaseRegistered != null &&
                        _sessionWarmedVariants + pass.PendingVariantCount < variantCap * 3 / 4)
                    {
                        LocalKeyword vlKw = space.FindKeyword("VERTEXLIGHT_ON");
                        if (vlKw.isValid && !vlKw.isDynamic)
                        {
                            _scratchPassKeywords.Clear();
                            for (int i = 0; i < forwardBaseRegistered.Count; i++)
                                _scratchPassKeywords.Add(forwardBaseRegistered[i]);
                            if (!ListContainsOrdinal(_scratchPassKeywords, "VERTEXLIGHT_ON"))
                                _scratchPassKeywords.Add("VERTEXLIGHT_ON");
                            bool vlRegistered = TryRegisterVariant(svc, sh,
                                PassType.ForwardBase,
                                ToSortedKeywordArray(_scratchPassKeywords),
                                variantCap, pass, out hitCap);
                            // ReferenceEquals checks which scratch list succeeded. If that was
                            // core, the retry would repeat the rejected set. This attempt's result
                            // is ignored, so it never changes passRegistered.
                            if (!vlRegistered && !hitCap &&
                                !ReferenceEquals(forwardBaseRegistered, _scratchBirpCoreKeywords))
                            {
                                // If the successful shape is rejected with VERTEXLIGHT_ON, try the
                                // BIRP core shape too. This is strictly an additional candidate and
                                // does not drop the successful Forward Base path.
                                _scratchPassKeywords.Clear();
                                for (int i = 0; i < _scratchBirpCoreKeywords.Count; i++)
                                    _scratchPassKeywords.Add(_scratchBirpCoreKeywords[i]);
                                if (!ListContainsOrdinal(_scratchPassKeywords, "VERTEXLIGHT_ON"))
                                    _scratchPassKeywords.Add("VERTEXLIGHT_ON");
                                TryRegisterVariant(svc, sh,
                                    PassType.ForwardBase,
                                    ToSortedKeywordArray(_scratchPassKeywords),
                                    variantCap, pass, out hitCap);
                            }
                        }
                    }
                }

                // --- Normal (PassType.Normal) — independent of passRegistered ---
                if (flags.HasNormal && !hitCap)
                {
                    // Normal pass ladder: material plus overridable globals first, then
                    // material-only (only if globals were added), then empty (only if the material
                    // had keywords).
                    bool normalRegistered = TryRegisterVariant(svc, sh,
                        PassType.Normal, combinedSortedArr, variantCap, pass, out hitCap);
                    if (!normalRegistered && !hitCap)
                    {
                        if (hasExtraGlobals)
                            normalRegistered = TryRegisterVariant(svc, sh,
                                PassType.Normal, matSortedArr, variantCap, pass, out hitCap);
                    }
                    if (!normalRegistered && !hitCap && matSortedArr.Length > 0)
                        normalRegistered = TryRegisterVariant(svc, sh,
                            PassType.Normal, EmptyKeywords, variantCap, pass, out hitCap);
                    if (normalRegistered) passRegistered = true;
                }

                // --- Forward Add (PassType.ForwardAdd) — independent of passRegistered ---
                if (flags.HasForwardAdd && !hitCap)
                {
                    // ForwardAdd is tried separately for a point light and a directional light.
                    // Each uses material + light keyword, then the light keyword alone, and runs
                    // only if the shader declares that light keyword.
                    LocalKeyword pointKw = space.FindKeyword("POINT");
                    if (pointKw.isValid && !pointKw.isDynamic && !hitCap)
                    {
                        _scratchPassKeywords.Clear();
                        for (int i = 0; i < _scratchMatKeywords.Count; i++)
                            _scratchPassKeywords.Add(_scratchMatKeywords[i]);
                        if (!ListContainsOrdinal(_scratchPassKeywords, "POINT"))
                            _scratchPassKeywords.Add("POINT");
                        bool forwardAddRegistered = TryRegisterVariant(svc, sh,
                            PassType.ForwardAdd,
                            ToSortedKeywordArray(_scratchPassKeywords),
                            variantCap, pass, out hitCap);
                        // The lone-keyword retry needs material keywords. Without them the first
                        // attempt was already just the light keyword.
                        if (!forwardAddRegistered && !hitCap && _scratchMatKeywords.Count > 0)
                            forwardAddRegistered = TryRegisterVariant(svc, sh,
                                PassType.ForwardAdd, new[] { "POINT" }, variantCap, pass, out hitCap);
                        if (forwardAddRegistered) passRegistered = true;
                    }

                    LocalKeyword dirKw = space.FindKeyword("DIRECTIONAL");
                    if (dirKw.isValid && !dirKw.isDynamic && !hitCap)
                    {
                        _scratchPassKeywords.Clear();
                        for (int i = 0; i < _scratchMatKeywords.Count; i++)
                            _scratchPassKeywords.Add(_scratchMatKeywords[i]);
                        if (!ListContainsOrdinal(_scratchPassKeywords, "DIRECTIONAL"))
                            _scratchPassKeywords.Add("DIRECTIONAL");
                        bool forwardAddRegistered = TryRegisterVariant(svc, sh,
                            PassType.ForwardAdd,
                            ToSortedKeywordArray(_scratchPassKeywords),
                            variantCap, pass, out hitCap);
                        if (!forwardAddRegistered && !hitCap && _scratchMatKeywords.Count > 0)
                            forwardAddRegistered = TryRegisterVariant(svc, sh,
                                PassType.ForwardAdd, new[] { "DIRECTIONAL" }, variantCap, pass, out hitCap);
                        if (forwardAddRegistered) passRegistered = true;
                    }
                }

                // --- ShadowCaster (PassType.ShadowCaster) — independent of passRegistered ---
                if (flags.HasShadowCaster && !hitCap)
                {
                    // IsShadowRelevantKeyword keeps only the material keywords it accepts for the
                    // shadow pass. SHADOWS_DEPTH is appended when the shader declares it.
                    _scratchPassKeywords.Clear();
                    for (int i = 0; i < _scratchMatKeywords.Count; i++)
                    {
                        if (IsShadowRelevantKeyword(_scratchMatKeywords[i]))
                            _scratchPassKeywords.Add(_scratchMatKeywords[i]);
                    }
                    LocalKeyword shadowsDepthKw = space.FindKeyword("SHADOWS_DEPTH");
                    bool hasShadowsDepth = shadowsDepthKw.isValid && !shadowsDepthKw.isDynamic;
                    if (hasShadowsDepth && !ListContainsOrdinal(_scratchPassKeywords, "SHADOWS_DEPTH"))
                        _scratchPassKeywords.Add("SHADOWS_DEPTH");

                    bool scRegistered = false;
                    // With an empty filtered list this attempt is skipped, and the empty-set
                    // attempt below covers that case.
                    if (_scratchPassKeywords.Count > 0)
                        scRegistered = TryRegisterVariant(svc, sh,
                            PassType.ShadowCaster,
                            ToSortedKeywordArray(_scratchPassKeywords),
                            variantCap, pass, out hitCap);
                    if (!scRegistered && !hitCap)
                    {
                        // SHADOWS_DEPTH alone is tried only when the first set held more than it.
                        // A single-element list here can only be SHADOWS_DEPTH itself, which was
                        // already tried.
                        if (hasShadowsDepth && _scratchPassKeywords.Count > 1)
                            scRegistered = TryRegisterVariant(svc, sh,
                                PassType.ShadowCaster, new[] { "SHADOWS_DEPTH" },
                                variantCap, pass, out hitCap);
                    }
                    if (!scRegistered && !hitCap)
                        scRegistered = TryRegisterVariant(svc, sh,
                            PassType.ShadowCaster, EmptyKeywords, variantCap, pass, out hitCap);
                    if (scRegistered) passRegistered = true;
                }
            }
            catch
            {
            }

            // Reaching the cap also skips the fallback: no variant was registered, yet no
            // candidate was proven wrong either.
            if (passRegistered || hitCap) return;

            // Materials with no accepted variant can still be queued for a fallback draw-mesh
            // path, if the caller allows it and the pass has a list.
            if (allowFallbackDrawMesh && pass.FallbackDrawMeshMaterials != null)
                pass.FallbackDrawMeshMaterials.Add(mat);
        }

        /// <summary>
        /// Gathers fonts and materials from the damage-text prefab, the enemy HUD prefabs and root,
        /// the player HUD and an optional external provider. Each source has its own try so one
        /// failing source does not stop the rest. fontIds deduplicates fonts within this call only;
        /// the session-wide check is _warmedFontIds inside AddPrimaryFontAssetOnly.
        /// </summary>
        private static void CollectPrimaryCombatUiFontsAndMaterials(WorkPass pass, List<TMP_FontAsset> primaryFonts)
        {
            if (pass == null || primaryFonts == null) return;

            HashSet<int> fontIds = new HashSet<int>();

            // Damage + HUD prefabs first.
            try
            {
                DamageText dt = DamageText.instance;
                if (dt != null && dt.m_worldTextBase != null)
                    CollectPrimaryTmpFromGameObject(dt.m_worldTextBase, pass, primaryFonts, fontIds, VariantMaterialsPerRegSlice);
            }
            catch
            {
            }

            try
            {
                EnemyHud eh = EnemyHud.instance;
                if (eh != null)
                {
                    if (eh.m_baseHud != null)
                        CollectPrimaryTmpFromGameObject(eh.m_baseHud, pass, primaryFonts, fontIds, VariantMaterialsPerRegSlice);
                    if (eh.m_baseHudBoss != null)
                        CollectPrimaryTmpFromGameObject(eh.m_baseHudBoss, pass, primaryFonts, fontIds, VariantMaterialsPerRegSlice);
                    if (eh.m_baseHudPlayer != null)
                        CollectPrimaryTmpFromGameObject(eh.m_baseHudPlayer, pass, primaryFonts, fontIds, VariantMaterialsPerRegSlice);
                    if (eh.m_baseHudMount != null)
                        CollectPrimaryTmpFromGameObject(eh.m_baseHudMount, pass, primaryFonts, fontIds, VariantMaterialsPerRegSlice);
                    // Rooted EnemyHud.m_hudRoot (even if currently inactive) so HUD clones built
                    // directly under this root are covered too.
                    if (eh.m_hudRoot != null)
                        CollectPrimaryTmpFromGameObject(eh.m_hudRoot, pass, primaryFonts, fontIds, 32);
                }
            }
            catch
            {
            }

            try
            {
                Hud hud = Hud.instance;
                if (hud != null)
                {
                    if (hud.m_healthText != null)
                        CollectPrimaryTmpComponent(hud.m_healthText, pass, primaryFonts, fontIds);
                    if (hud.m_statusEffectTemplate != null)
                        CollectPrimaryTmpFromGameObject(hud.m_statusEffectTemplate.gameObject, pass, primaryFonts, fontIds, VariantMaterialsPerRegSlice);
                    // Rooted Hud.m_rootObject (even if currently inactive) covers HUD clone paths built directly
                    // under this root.
                    if (hud.m_rootObject != null)
                        CollectPrimaryTmpFromGameObject(hud.m_rootObject, pass, primaryFonts, fontIds, 64);
                }
            }
            catch
            {
            }

            // Opt-in hooks are read-only: only material/font-asset handles are consumed here.
            if (ExtraCombatUiProvider != null)
            {
                try
                {
                    var providedFonts = new List<TMP_FontAsset>(8);
                    var providedMats = new List<Material>(8);
                    ExtraCombatUiProvider(providedFonts, providedMats);
                    for (int i = 0; i < providedFonts.Count; i++)
                        AddPrimaryFontAssetOnly(providedFonts[i], pass, primaryFonts, fontIds);
                    for (int i = 0; i < providedMats.Count; i++)
                        EnqueueMaterial(providedMats[i], pass);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Inactive children are included. Only the first maxComponents results, in
        /// GetComponentsInChildren order, are processed.
        /// </summary>
        private static void CollectPrimaryTmpFromGameObject(GameObject go, WorkPass pass, List<TMP_FontAsset> primaryFonts,
            HashSet<int> seenFontIds, int maxComponents)
        {
            if (go == null) return;
            _scratchTmpTexts.Clear();
            go.GetComponentsInChildren<TMP_Text>(true, _scratchTmpTexts);
            int take = _scratchTmpTexts.Count;
            if (take > maxComponents)
                take = maxComponents;
            for (int i = 0; i < take; i++)
                CollectPrimaryTmpComponent(_scratchTmpTexts[i], pass, primaryFonts, seenFontIds);
            // Clearing afterwards leaves no references to scene components in the shared static
            // scratch list.
            _scratchTmpTexts.Clear();
        }

        /// <summary>
        /// Enqueues the shared material and each entry of fontSharedMaterials, so the same material
        /// may be passed more than once. It then hands the font asset on for primary-font
        /// selection.
        /// </summary>
        private static void CollectPrimaryTmpComponent(TMP_Text tmp, WorkPass pass, List<TMP_FontAsset> primaryFonts,
            HashSet<int> seenFontIds)
        {
            if (tmp == null) return;
            try
            {
                if (tmp.fontSharedMaterial != null)
                    EnqueueMaterial(tmp.fontSharedMaterial, pass);
                Material[] mats = tmp.fontSharedMaterials;
                if (mats != null)
                {
                    for (int m = 0; m < mats.Length; m++)
                    {
                        if (mats[m] != null)
                            EnqueueMaterial(mats[m], pass);
                    }
                }

                if (tmp.font != null)
                    AddPrimaryFontAssetOnly(tmp.font, pass, primaryFonts, seenFontIds);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The seen-set Add returns false for a repeat, so each font's material is enqueued once
        /// per collection call. Only dynamic-atlas fonts with an atlas texture, not yet in
        /// _warmedFontIds, enter primaryFonts; static atlases cannot take new characters.
        /// </summary>
        private static void AddPrimaryFontAssetOnly(TMP_FontAsset fontAsset, WorkPass pass, List<TMP_FontAsset> primaryFonts,
            HashSet<int> seenFontIds)
        {
            if (fontAsset == null) return;
            int fontId = fontAsset.GetInstanceID();
            if (!seenFontIds.Add(fontId)) return;

            try
            {
                if (fontAsset.material != null)
                    EnqueueMaterial(fontAsset.material, pass);
                if (fontAsset.atlasPopulationMode == AtlasPopulationMode.Dynamic &&
                    fontAsset.atlasTexture != null && !_warmedFontIds.Contains(fontId))
                    primaryFonts.Add(fontAsset);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scans up to maxGraphics Graphic components, inactive ones included. For TMP text it
        /// takes only fontSharedMaterial and skips g.material. Other graphics contribute their
        /// material only if its shader is supported.
        /// </summary>
        private static void CollectReadOnlyGraphicMaterials(GameObject root, WorkPass pass, int maxGraphics)
        {
            if (root == null || pass == null) return;

            // Intentionally read-only: never touch or enable inactive UI just to inspect it.
            try
            {
                _scratchUiGraphics.Clear();
                root.GetComponentsInChildren<Graphic>(true, _scratchUiGraphics);
                int take = _scratchUiGraphics.Count;
                if (take > maxGraphics)
                    take = maxGraphics;
                for (int i = 0; i < take; i++)
                {
                    Graphic g = _scratchUiGraphics[i];
                    if (g == null) continue;

                    TMP_Text txt = g as TMP_Text;
                    if (txt != null)
                    {
                        if (txt.fontSharedMaterial != null) EnqueueMaterial(txt.fontSharedMaterial, pass);
                        continue;
                    }

                    Material gMat = g.material;
                    if (gMat != null && gMat.shader != null && gMat.shader.isSupported)
                        EnqueueMaterial(gMat, pass);
                }
                _scratchUiGraphics.Clear();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Feeds UI materials from the inventory, player HUD, enemy HUD and an optional provider
        /// into EnqueueMaterial. Each source has its own try, and each hierarchy walk has its own
        /// cap.
        /// </summary>
        private static void CollectUiAndAnvilSharedMaterials(WorkPass pass)
        {
            if (pass == null) return;

            try
            {
                InventoryGui inv = InventoryGui.instance;
                if (inv != null)
                {
                    // The inventory root is preferred; the whole inventory GameObject is walked
                    // only if that root is unset.
                    if (inv.m_inventoryRoot != null)
                        CollectReadOnlyGraphicMaterials(inv.m_inventoryRoot.gameObject, pass, MaxUiGraphicsToInspect);
                    else if (inv.gameObject != null)
                        CollectReadOnlyGraphicMaterials(inv.gameObject, pass, MaxUiGraphicsToInspect);
                }
            }
            catch
            {
            }

            try
            {
                Hud hud = Hud.instance;
                if (hud != null && hud.m_rootObject != null)
                    CollectReadOnlyGraphicMaterials(hud.m_rootObject, pass, MaxUiGraphicsToInspect);
            }
            catch
            {
            }

            try
            {
                EnemyHud eh = EnemyHud.instance;
                if (eh != null)
                {
                    if (eh.m_hudRoot != null)
                        CollectReadOnlyGraphicMaterials(eh.m_hudRoot, pass, 64);
                    if (eh.m_baseHud != null)
                        CollectReadOnlyGraphicMaterials(eh.m_baseHud, pass, 32);
                    if (eh.m_baseHudBoss != null)
                        CollectReadOnlyGraphicMaterials(eh.m_baseHudBoss, pass, 32);
                }
            }
            catch
            {
            }

            if (ExtraUiAnvilMaterialsProvider != null)
            {
                try
                {
                    var providedMats = new List<Material>(VariantMaterialsPerRegSlice);
                    ExtraUiAnvilMaterialsProvider(providedMats);
                    for (int i = 0; i < providedMats.Count; i++)
                        EnqueueMaterial(providedMats[i], pass);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Pushes still-missing characters into each dynamic fallback font's atlas, passing the
        /// leftover string on to the next font. It returns whatever no font could take. For
        /// example, missing "abc" with leftover "c" counts 2 added and continues with "c". triedIds
        /// is shared with the caller, so each font is tried at most once across calls, and static
        /// fonts are marked tried too.
        /// </summary>
        private static string TryAddFallbackList(List<TMP_FontAsset> fallbacks, string missingChars,
            HashSet<int> triedIds, WorkPass pass, long sliceT0, out bool budgetHit)
        {
            budgetHit = false;
            if (fallbacks == null || string.IsNullOrEmpty(missingChars)) return missingChars;
            for (int i = 0; i < fallbacks.Count && !string.IsNullOrEmpty(missingChars); i++)
            {
                TMP_FontAsset fa = fallbacks[i];
                if (fa == null) continue;
                int fid = fa.GetInstanceID();
                // The font is marked tried before the dynamic-atlas check, so a static font is
                // never rechecked.
                if (!triedIds.Add(fid)) continue;
                try
                {
                    if (fa.atlasPopulationMode != AtlasPopulationMode.Dynamic || fa.atlasTexture == null)
                        continue;
                    string leftover;
                    fa.TryAddCharacters(missingChars, out leftover, true);
                    int leftLen = leftover != null ? leftover.Length : 0;
                    int added = missingChars.Length - leftLen;
                    if (added > 0)
                    {
                        pass.UiCharsAdded += added;
                        // UiFallbackFontsWarmed counts a font only the first time it accepts
                        // characters in the session.
                        if (_warmedFallbackFontIds.Add(fid))
                            pass.UiFallbackFontsWarmed++;
                        if (fa.material != null)
                            EnqueueMaterial(fa.material, pass);
                    }
                    // A null leftover becomes empty, which ends the loop through its string check.
                    missingChars = leftover ?? string.Empty;
                }
                catch
                {
                }

                // Stopwatch ticks to milliseconds: elapsed ticks × 1000 / Frequency. The check
                // runs only after a font's attempt; skipped fonts and the static-font continue do
                // not reach it.
                double sliceMs = (Stopwatch.GetTimestamp() - sliceT0) * 1000.0 / Stopwatch.Frequency;
                if (sliceMs >= MaxWalkSliceMs)
                {
                    budgetHit = true;
                    break;
                }
            }
            return missingChars;
        }

        /// <summary>
        /// Replays a stored variant: it resolves the shader by name, validates every keyword
        /// against the shader, then registers. findLookupsUsed is the caller's per-tick counter of
        /// Shader.Find calls.
        /// </summary>
        private static bool TryRegisterManifestEntry(ManifestEntry entry, ShaderVariantCollection svc,
            int variantCap, WorkPass pass, ref int findLookupsUsed, out bool hitCap)
        {
            hitCap = false;
            if (entry == null || string.IsNullOrEmpty(entry.ShaderName)) return false;

            Shader sh;
            if (!_shaderFindCache.TryGetValue(entry.ShaderName, out sh))
            {
                // Once four Find calls were made this tick, uncached names return false. Unlike a
                // cap hit, this does not set hitCap.
                if (findLookupsUsed >= 4) return false; // tight per-tick Find budget
                findLookupsUsed++;
                try { sh = Shader.Find(entry.ShaderName); }
                catch { sh = null; }
                // A null result is cached too, so a name that failed to resolve is not searched
                // again.
                _shaderFindCache[entry.ShaderName] = sh;
            }
            if (sh == null || !sh.isSupported) return false;

            PassType passType = (PassType)entry.PassTypeInt;
            string[] keywordNames = EmptyKeywords;
            if (!string.IsNullOrEmpty(entry.Keywords))
            {
                // Keywords are stored ';'-separated; empty parts from doubled or trailing
                // separators are ignored.
                string[] parts = entry.Keywords.Split(';');
                _scratchPassKeywords.Clear();
                try
                {
                    LocalKeywordSpace space = sh.keywordSpace;
                    for (int i = 0; i < parts.Length; i++)
                    {
                        string kw = parts[i];
                        if (string.IsNullOrEmpty(kw)) continue;
                        LocalKeyword key = space.FindKeyword(kw);
                        // Any keyword the shader no longer declares, or now declares as dynamic,
                        // rejects the whole entry instead of registering a partial set.
                        if (!key.isValid || key.isDynamic) return false; // manifest drift — skip
                        if (!ListContainsOrdinal(_scratchPassKeywords, kw))
                            _scratchPassKeywords.Add(kw);
                    }
                }
                catch
                {
                    return false;
                }
                keywordNames = ToSortedKeywordArray(_scratchPassKeywords);
            }

            return TryRegisterVariant(svc, sh, passType, keywordNames, variantCap, pass, out hitCap);
        }

        /// <summary>
        /// Each clip is handled once per session, keyed by instance id. TotalNewClips counts it
        /// even if loading fails, while AsyncLoadedClips counts only loads that LoadAudioData
        /// reports as started.
        /// </summary>
        private static void RegisterAudioClip(AudioClip clip, WorkPass pass)
        {
            if (clip == null) return;
            if (!_warmedAudioIds.Add(clip.GetInstanceID())) return;
            pass.TotalNewClips++;
            try
            {
                // Only clips that are currently unloaded get their audio data loaded, so the
                // first real play doesn't hit a cold load on the main thread.
                if (clip.loadState == AudioDataLoadState.Unloaded && clip.LoadAudioData())
                    pass.AsyncLoadedClips++;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maintains an exponential moving average of unscaled frame time. Samples at or below 1
        /// ms, or above IdlePollSeconds, are dropped, and the rest are clamped to
        /// MaxQuietDtCeiling. The first accepted sample seeds the average directly.
        /// </summary>
        private static void UpdateFrameDtEma()
        {
            float dt = Time.unscaledDeltaTime;
            if (dt <= 0.001f || dt > IdlePollSeconds) return;
            float capped = dt > MaxQuietDtCeiling ? MaxQuietDtCeiling : dt;
            if (!_smoothedDtInitialized)
            {
                _smoothedUnscaledDt = capped;
                _smoothedDtInitialized = true;
                return;
            }
            // Moves the average a DtEmaAlpha fraction toward the new sample. With an alpha of 0.1,
            // average 0.016 and sample 0.033, the result is 0.016 + 0.017 × 0.1 = 0.0177.
            _smoothedUnscaledDt = _smoothedUnscaledDt +
                (capped - _smoothedUnscaledDt) * DtEmaAlpha;
        }
    }
}
