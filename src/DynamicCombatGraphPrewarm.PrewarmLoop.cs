/*
 * Runs one long-lived coroutine per session generation. It drains a queue of work passes and
 * spreads each pass's warmup work across quiet gameplay frames, doing a small, timed slice per
 * frame. Each dequeued pass goes through fixed stages in order: walking player effects, equipped
 * items and prefab roots; for the combat graph pass only, font glyph, UI/anvil material, audio,
 * loot table and altar reference warmup; then shader variant registration with progressive warmup,
 * a draw-mesh fallback, and manifest replay. When the queue is empty, the loop turns runtime VFX
 * clones and newly entered biomes into new passes. A change of session generation or a missing
 * scene makes every stage exit at its next check.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using SoftReferenceableAssets;
using UnityEngine.Rendering;
using TMPro;

namespace MeldaDex
{
    internal static partial class DynamicCombatGraphPrewarm
    {
        /// <summary>
        /// Keeps running while _sessionGeneration still equals myGen, so bumping the generation for
        /// a new session makes this loop exit at its next check instead of competing with the new
        /// one. Every wait inside a stage either yields a single frame or yields _idleWait, so the
        /// loop never blocks the main thread beyond one slice. Passes are handled one at a time,
        /// and a pass runs all of its stages before the queue is looked at again.
        /// </summary>
        private static IEnumerator PersistentPrewarmLoop(int myGen)
        {
            // Time.unscaledTime ignores Time.timeScale, so biome polling keeps its real-time
            // rhythm even while the game is paused or slowed.
            float nextBiomePoll = Time.unscaledTime + BiomePollIntervalSeconds;

            // The finally block runs when the iterator finishes, including after any yield break
            // below. It only releases the shared collection and GPU resources if this loop's
            // generation is still current, so it does not tear down resources that a newer
            // session's loop may already own.
            try
            {
                while (_sessionGeneration == myGen)
                {
                    // A missing network scene means the world is gone, so the whole coroutine ends
                    // rather than waiting for it to return.
                    if (ZNetScene.instance == null) yield break;
                    // Called on every pass through the loop, including idle and non-quiet frames,
                    // before any IsQuietGameplayFrame test. Whatever it tracks is therefore
                    // refreshed even on frames where no work is done.
                    UpdateFrameDtEma();
                    Player lp = Player.m_localPlayer;
                    // No local player yet, for example during spawn: wait and retry instead of
                    // exiting, so the loop survives player respawns within the same session.
                    if (lp == null) { yield return _idleWait; continue; }

                    // Pending passes take priority: runtime VFX batching and biome polling further
                    // down only run on iterations where this queue is empty. Passes leave the
                    // queue in FIFO order.
                    if (_pendingPasses.Count > 0)
                    {
                        WorkPass pass = _pendingPasses.Dequeue();
                        // The weather flag is cleared as soon as the weather pass leaves the
                        // queue, before any of its work starts.
                        if (pass.Kind == PassKind.Weather) _weatherPassQueued = false;

                        int itemIdx = 0;
                        int prefabIdx = 0;
                        // A null root list counts as zero entries, so a pass may omit items or
                        // prefabs entirely.
                        int itemCount = pass.ItemRoots != null ? pass.ItemRoots.Count : 0;
                        int prefabCount = pass.PrefabRoots != null ? pass.PrefabRoots.Count : 0;
                        // When the pass does not ask for player combat effects, that step is
                        // marked done up front. The while condition then depends only on the item
                        // and prefab indices.
                        bool playerFxWalked = !pass.WalkPlayerCombatEffects;

                        // Player combat effects, equipped items and prefab roots
                        while (!playerFxWalked || itemIdx < itemCount || prefabIdx < prefabCount)
                        {
                            // This abort check repeats at the top of every stage's loop. Temp
                            // materials owned by the pass are destroyed and the scratch buffers
                            // cleared before exiting, because the pass is abandoned and nothing
                            // later would clean them up.
                            if (_sessionGeneration != myGen || ZNetScene.instance == null)
                            {
                                DestroyTempMaterials(pass);
                                ClearScratchBuffers();
                                yield break;
                            }
                            UpdateFrameDtEma();
                            Player curPlayer = Player.m_localPlayer;
                            // A frame that is not quiet consumes no work. The loop yields one
                            // frame and retries, so indices and counters stay where they were.
                            if (curPlayer == null || !IsQuietGameplayFrame(curPlayer))
                            {
                                yield return null;
                                continue;
                            }

                            // audioAtWalkStart records pass.AudioMs at the start of the slice.
                            // Audio time that the walk calls add to the pass during this slice can
                            // then be subtracted from the walk time below.
                            long walkSliceStart = Stopwatch.GetTimestamp();
                            double audioAtWalkStart = pass.AudioMs;
                            int workUnits = 0;

                            if (!playerFxWalked)
                            {
                                playerFxWalked = true;
                                // The player effects walk runs exactly once, in the first quiet
                                // slice, and shares that slice with item and prefab work without
                                // counting toward workUnits.
                                WalkPlayerCombatEffects(curPlayer, pass);
                            }

                            // Items are walked first, and the budget is checked only after each
                            // walk. A slice therefore always walks at least one item even if that
                            // single walk exceeds MaxWalkSliceMs, and it stops at four work units.
                            while (itemIdx < itemCount)
                            {
                                WalkItemData(pass.ItemRoots[itemIdx++], 0, pass);
                                workUnits++;
                                double walkElapsed = (Stopwatch.GetTimestamp() - walkSliceStart) * 1000.0 / Stopwatch.Frequency;
                                if (walkElapsed >= MaxWalkSliceMs) break;
                                if (workUnits >= 4) break;
                            }

                            // Prefabs only get the work units that items left over in this slice.
                            // Here the time check comes before the walk and applies only once
                            // something has already run, so a slice that walked no items still
                            // walks one prefab. For example, three fast items leave room for at
                            // most one prefab.
                            while (prefabIdx < prefabCount && workUnits < 4)
                            {
                                double walkElapsed = (Stopwatch.GetTimestamp() - walkSliceStart) * 1000.0 / Stopwatch.Frequency;
                                if (workUnits > 0 && walkElapsed >= MaxWalkSliceMs) break;
                                WalkPrefab(pass.PrefabRoots[prefabIdx++], 0, pass, true);
                                workUnits++;
                            }

                            // Scratch buffers are cleared after every slice so nothing collected
                            // during one frame's walk carries over into the next frame.
                            ClearScratchBuffers();

                            // Walk time excludes audio that accrued during the walk. For example,
                            // a 5 ms slice in which AudioMs grew by 2 ms adds 3 ms to WalkMs,
                            // while RecordPassSlice still receives the full 5 ms. A zero or
                            // negative difference adds nothing.
                            double walkTotal = (Stopwatch.GetTimestamp() - walkSliceStart) * 1000.0 / Stopwatch.Frequency;
                            double audioDelta = pass.AudioMs - audioAtWalkStart;
                            double walkOnly = walkTotal - audioDelta;
                            if (walkOnly > 0) pass.WalkMs += walkOnly;
                            RecordPassSlice(pass, walkTotal, "GraphWalk");
                            pass.ActiveFrames++;

                            // One slice per frame: the loop yields here even if items or prefabs
                            // remain.
                            yield return null;
                        }

                        // Also cleared when the walk loop had nothing to do and never ran a slice.
                        ClearScratchBuffers();

                        // Combat UI glyph and UI/anvil shared material warmup (graph pass only).
                        if (pass.Kind == PassKind.DynamicCombatGraph)
                        {
                            // Font glyph warmup, done in three phases: collect the primary UI
                            // fonts on one quiet frame, add the combat charset to each font in
                            // chunks, then try fallback fonts for any characters still missing.
                            if (IsCombatUiGlyphPrewarmActive())
                            {
                                // Filled by the collection call below and only read afterwards. It
                                // lives only for this pass.
                                List<TMP_FontAsset> uiFonts = new List<TMP_FontAsset>(8);
                                // Waits for a quiet frame, performs the collection once, yields
                                // once, and then leaves through the break. The loop exists only to
                                // gate the single call on a quiet frame.
                                while (true)
                                {
                                    if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                    {
                                        DestroyTempMaterials(pass);
                                        yield break;
                                    }
                                    UpdateFrameDtEma();
                                    Player collectPlayer = Player.m_localPlayer;
                                    if (collectPlayer == null || !IsQuietGameplayFrame(collectPlayer))
                                    {
                                        yield return null;
                                        continue;
                                    }

                                    long collectStart = Stopwatch.GetTimestamp();
                                    // Fills uiFonts and may add to the pass's material state. Its
                                    // cost is charged to UiGlyphMs.
                                    CollectPrimaryCombatUiFontsAndMaterials(pass, uiFonts);
                                    double collectMs = (Stopwatch.GetTimestamp() - collectStart) * 1000.0 / Stopwatch.Frequency;
                                    pass.UiGlyphMs += collectMs;
                                    RecordPassSlice(pass, collectMs, "UiGlyphs");
                                    pass.ActiveFrames++;
                                    yield return null;
                                    break;
                                }

                                int primaryIdx = 0;
                                while (primaryIdx < uiFonts.Count)
                                {
                                    TMP_FontAsset primaryFont = uiFonts[primaryIdx++];
                                    // Only fonts with a dynamic atlas and an existing atlas
                                    // texture can take new glyphs. Other fonts, and null entries,
                                    // are skipped without using a frame.
                                    if (primaryFont == null || primaryFont.atlasPopulationMode != AtlasPopulationMode.Dynamic ||
                                        primaryFont.atlasTexture == null) continue;

                                    int fid = primaryFont.GetInstanceID();
                                    // HashSet.Add returns false for an id already present, so each
                                    // font is warmed at most once for as long as _warmedFontIds
                                    // keeps its ids, across passes.
                                    if (!_warmedFontIds.Add(fid)) continue;

                                    // Collects the characters that the primary font could not add,
                                    // across all chunks, for the fallback phase. The constructor
                                    // argument only sets the initial capacity.
                                    StringBuilder fontSb = new StringBuilder(VariantMaterialsPerRegSlice);
                                    int glyphIdx = 0;
                                    bool primaryBatchDone = false;

                                    // One chunk per quiet frame. For example, a 50-character
                                    // charset with a chunk size of 16 takes four frames, with
                                    // chunks of 16, 16, 16 and 2.
                                    while (glyphIdx < CombatGlyphCharset.Length)
                                    {
                                        if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                        {
                                            DestroyTempMaterials(pass);
                                            yield break;
                                        }
                                        UpdateFrameDtEma();
                                        Player uiPlayer = Player.m_localPlayer;
                                        if (uiPlayer == null || !IsQuietGameplayFrame(uiPlayer))
                                        {
                                            yield return null;
                                            continue;
                                        }

                                        long glyphStart = Stopwatch.GetTimestamp();
                                        // count is the smaller of the characters left and
                                        // TmpGlyphChunkSize, so the final chunk can be shorter and
                                        // Substring never runs past the end.
                                        int count = CombatGlyphCharset.Length - glyphIdx;
                                        if (count > TmpGlyphChunkSize) count = TmpGlyphChunkSize;
                                        string chunk = CombatGlyphCharset.Substring(glyphIdx, count);
                                        // The index advances before the attempt, so a chunk that
                                        // throws is not retried.
                                        glyphIdx += count;
                                        try
                                        {
                                            primaryFont.TryAddCharacters(chunk, out string missing, true);
                                            int missingLen = missing != null ? missing.Length : 0;
                                            // The added count is the chunk length minus the
                                            // missing characters, clamped at zero. For example, 16
                                            // requested with 3 missing adds 13 to UiCharsAdded.
                                            int added = count - missingLen;
                                            if (added < 0) added = 0;
                                            pass.UiCharsAdded += added;
                                            // Set after any chunk call that returns without
                                            // throwing, even if every character was missing.
                                            // UiPrimaryFontsWarmed therefore counts fonts that
                                            // were attempted, not fonts that gained glyphs.
                                            primaryBatchDone = true;
                                            if (!string.IsNullOrEmpty(missing)) fontSb.Append(missing);
                                        }
                                        catch { }
                                        double glyphElapsed = (Stopwatch.GetTimestamp() - glyphStart) * 1000.0 / Stopwatch.Frequency;
                                        pass.UiGlyphMs += glyphElapsed;
                                        RecordPassSlice(pass, glyphElapsed, "UiGlyphs");
                                        pass.ActiveFrames++;
                                        yield return null;
                                    }

                                    // Counted once per font after all of its chunks, never per
                                    // chunk.
                                    if (primaryBatchDone) pass.UiPrimaryFontsWarmed++;

                                    // The fallback phase runs only when at least one character was
                                    // missing from the primary font.
                                    if (fontSb.Length > 0)
                                    {
                                        string missingChars = fontSb.ToString();
                                        // Seeded with the primary font's id so the primary is not
                                        // tried again as its own fallback. The same set is passed
                                        // to both steps below.
                                        HashSet<int> triedFallbackIds = new HashSet<int>();
                                        triedFallbackIds.Add(fid);
                                        bool primaryTableDone = false;
                                        bool tmpGlobalDone = false;
                                        bool fallbackPassDone = false;

                                        // Ends when both fallback sources have been fully tried,
                                        // or as soon as no missing characters remain, whichever
                                        // comes first.
                                        while (!fallbackPassDone && !string.IsNullOrEmpty(missingChars))
                                        {
                                            if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                            {
                                                DestroyTempMaterials(pass);
                                                yield break;
                                            }
                                            UpdateFrameDtEma();
                                            Player uiPlayer = Player.m_localPlayer;
                                            if (uiPlayer == null || !IsQuietGameplayFrame(uiPlayer))
                                            {
                                                yield return null;
                                                continue;
                                            }

                                            // glyphStart is passed into TryAddFallbackList, so the
                                            // helper measures its budget against the same start
                                            // time that this slice is timed from.
                                            long glyphStart = Stopwatch.GetTimestamp();
                                            bool budgetHit = false;

                                            // Step 1: Primary font's fallbackFontAssetTable
                                            if (!primaryTableDone)
                                            {
                                                List<TMP_FontAsset> table = null;
                                                // A throwing getter leaves table null, and the null
                                                // is still passed on to the helper.
                                                try { table = primaryFont.fallbackFontAssetTable; }
                                                catch { }
                                                // When TryAddFallbackList reports budgetHit,
                                                // this step stays pending and runs again next frame
                                                // with the characters still missing. Step 2 is
                                                // skipped for the rest of this frame.
                                                missingChars = TryAddFallbackList(table, missingChars, triedFallbackIds, pass,
                                                    glyphStart, out budgetHit);
                                                // Marked done only when the budget was not hit,
                                                // meaning the whole table was tried.
                                                if (!budgetHit)
                                                    primaryTableDone = true;
                                            }

                                            // Step 2: TMP_Settings.fallbackFontAssets
                                            if (!budgetHit && !tmpGlobalDone && !string.IsNullOrEmpty(missingChars))
                                            {
                                                // Global TMP fallbacks are read only when a settings
                                                // instance exists. If it is missing or the getter
                                                // throws, the helper receives null.
                                                List<TMP_FontAsset> tmpGlobal = null;
                                                try
                                                {
                                                    if (TMP_Settings.instance != null)
                                                        tmpGlobal = TMP_Settings.fallbackFontAssets;
                                                }
                                                catch { }
                                                missingChars = TryAddFallbackList(tmpGlobal, missingChars, triedFallbackIds, pass,
                                                    glyphStart, out budgetHit);
                                                // As with step 1, only a run that did not hit the
                                                // budget marks the global list as fully tried.
                                                if (!budgetHit)
                                                    tmpGlobalDone = true;
                                            }

                                            // If step 1 cleared every missing character, step 2
                                            // never runs and tmpGlobalDone stays false. The loop
                                            // then ends through the empty missingChars check
                                            // instead.
                                            if (primaryTableDone && tmpGlobalDone)
                                                fallbackPassDone = true;

                                            double glyphElapsed = (Stopwatch.GetTimestamp() - glyphStart) * 1000.0 / Stopwatch.Frequency;
                                            pass.UiGlyphMs += glyphElapsed;
                                            RecordPassSlice(pass, glyphElapsed, "UiGlyphs");
                                            pass.ActiveFrames++;
                                            yield return null;
                                        }
                                    }
                                }
                            }

                            // UI and anvil shared materials are gathered in a single quiet-frame
                            // call, in the same collect-once-then-break shape as the font
                            // collection.
                            if (IsUiAnvilMaterialPrewarmActive())
                            {
                                while (true)
                                {
                                    if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                    {
                                        DestroyTempMaterials(pass);
                                        yield break;
                                    }
                                    UpdateFrameDtEma();
                                    Player anvilPlayer = Player.m_localPlayer;
                                    if (anvilPlayer == null || !IsQuietGameplayFrame(anvilPlayer))
                                    {
                                        yield return null;
                                        continue;
                                    }

                                    long anvilMatStart = Stopwatch.GetTimestamp();
                                    // Not charged to UiGlyphMs or any other per-category total.
                                    // Only RecordPassSlice sees its time.
                                    CollectUiAndAnvilSharedMaterials(pass);
                                    double anvilMatMs = (Stopwatch.GetTimestamp() - anvilMatStart) * 1000.0 / Stopwatch.Frequency;
                                    RecordPassSlice(pass, anvilMatMs, "UiAnvilMats");
                                    pass.ActiveFrames++;
                                    yield return null;
                                    break;
                                }
                            }
                        }

                        // Extra quiet-frame audio after the graph walk is done.
                        if (pass.Kind == PassKind.DynamicCombatGraph)
                        {
                            // Optional callback stage. The delegate receives the slice budget and
                            // two pass counters by ref and returns whether work remains. It is
                            // called once per quiet frame until it returns false.
                            if (ExtraQuietAudioStep != null)
                            {
                                bool outstanding = true;
                                while (outstanding)
                                {
                                    if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                    {
                                        DestroyTempMaterials(pass);
                                        yield break;
                                    }
                                    UpdateFrameDtEma();
                                    Player audioPlayer = Player.m_localPlayer;
                                    if (audioPlayer == null || !IsQuietGameplayFrame(audioPlayer))
                                    {
                                        yield return null;
                                        continue;
                                    }
                                    long audioStart = Stopwatch.GetTimestamp();
                                    try
                                    {
                                        // Any exception from the callback ends this stage instead
                                        // of retrying, because outstanding becomes false.
                                        outstanding = ExtraQuietAudioStep(MaxWalkSliceMs, ref pass.CalvatoAudioScanned,
                                            ref pass.CalvatoAudioLoaded);
                                    }
                                    catch { outstanding = false; }
                                    double audioElapsed = (Stopwatch.GetTimestamp() - audioStart) * 1000.0 / Stopwatch.Frequency;
                                    // Charged to AudioMs. The walk-time subtraction above only
                                    // looks at audio that accrues during walk slices, so this
                                    // later time does not reduce WalkMs.
                                    pass.AudioMs += audioElapsed;
                                    RecordPassSlice(pass, audioElapsed, "CalvatoAudio");
                                    pass.ActiveFrames++;
                                    yield return null;
                                }
                            }

                            // Loot table material prewarm through the optional callback.
                            if (ExtraLootTablePrewarm != null)
                            {
                                // Another single-call stage gated on one quiet frame. It breaks
                                // after the frame in which the call ran.
                                while (true)
                                {
                                    if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                    {
                                        DestroyTempMaterials(pass);
                                        yield break;
                                    }
                                    UpdateFrameDtEma();
                                    Player lootPlayer = Player.m_localPlayer;
                                    if (lootPlayer == null || !IsQuietGameplayFrame(lootPlayer))
                                    {
                                        yield return null;
                                        continue;
                                    }

                                    long lootStart = Stopwatch.GetTimestamp();
                                    try
                                    {
                                        // The callback receives the pass's Biome. A null or empty
                                        // result is recorded as "skipped(none)" and an exception
                                        // as "skipped(error)", so LootTablesStatus always gets a
                                        // value once this stage runs.
                                        string lootResult = ExtraLootTablePrewarm(pass.Biome);
                                        pass.LootTablesStatus = !string.IsNullOrEmpty(lootResult)
                                            ? lootResult : "skipped(none)";
                                    }
                                    catch
                                    {
                                        pass.LootTablesStatus = "skipped(error)";
                                    }
                                    double lootMs = (Stopwatch.GetTimestamp() - lootStart) * 1000.0 / Stopwatch.Frequency;
                                    RecordPassSlice(pass, lootMs, "LootTables");
                                    pass.ActiveFrames++;
                                    yield return null;
                                    break;
                                }
                            }

                            // Altar SoftReference material prewarm.
                            // Bounded: at most eight refs, each IsValid+LoadAsync once.
                            if (IsAltarSoftRefPrewarmActive() && AltarSoftRefProvider != null)
                            {
                                // The provider fills a fresh list. If it throws, any refs it
                                // already added are still used. At most the first eight are
                                // processed, whatever the provider returns.
                                List<SoftReference<GameObject>> altarRefs =
                                    new List<SoftReference<GameObject>>(8);
                                try { AltarSoftRefProvider(altarRefs); } catch { }
                                int altarCount = altarRefs.Count;
                                if (altarCount > 8) altarCount = 8;
                                int altarIdx = 0;
                                while (altarIdx < altarCount)
                                {
                                    // This check runs before the quiet-frame gates, so the loop
                                    // stops promptly even while it is walking through invalid
                                    // refs.
                                    if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                    {
                                        DestroyTempMaterials(pass);
                                        yield break;
                                    }
                                    SoftReference<GameObject> refItem = altarRefs[altarIdx++];
                                    // Invalid refs are skipped within the same frame. Only valid
                                    // ones count toward AltarRefsQueued.
                                    if (!refItem.IsValid) continue;
                                    pass.AltarRefsQueued++;

                                    bool loadedNow = false;
                                    // A throwing IsLoaded is treated as not loaded, which leads to
                                    // a load attempt.
                                    try { loadedNow = refItem.IsLoaded; } catch { }
                                    if (!loadedNow)
                                    {
                                        // Quiet-frame gate before kicking off async load.
                                        while (true)
                                        {
                                            // Unlike the other gates, this one does no work inside
                                            // the loop. It only waits until a frame is quiet and
                                            // then leaves the loop to start the load.
                                            if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                            {
                                                DestroyTempMaterials(pass);
                                                yield break;
                                            }
                                            UpdateFrameDtEma();
                                            Player loadPlayer = Player.m_localPlayer;
                                            if (loadPlayer != null && IsQuietGameplayFrame(loadPlayer)) break;
                                            yield return null;
                                        }
                                        long loadStart = Stopwatch.GetTimestamp();
                                        bool holdStarted = false;
                                        try
                                        {
                                            // The ref is added to _heldAltarSoftRefs only after
                                            // LoadAsync returns without throwing. holdStarted is
                                            // true only when both steps succeeded, so a failed
                                            // start skips the wait and goes straight to the
                                            // IsLoaded check.
                                            refItem.LoadAsync();
                                            _heldAltarSoftRefs.Add(refItem);
                                            holdStarted = true;
                                        }
                                        catch { }
                                        double loadElapsed = (Stopwatch.GetTimestamp() - loadStart) * 1000.0 / Stopwatch.Frequency;
                                        RecordPassSlice(pass, loadElapsed, "AltarSoftRefs");
                                        pass.ActiveFrames++;
                                        yield return null;

                                        // Bounded wait for async load; every retry is a main-thread frame.
                                        // After timeout we still prefer to extract if IsLoaded became true late.
                                        if (holdStarted)
                                        {
                                            // The wait is measured in unscaled seconds and is not
                                            // gated on quiet frames, because it only polls
                                            // IsLoaded. It ends on load, on timeout, or on abort.
                                            float timeoutAt = Time.unscaledTime + AltarSoftRefTimeoutSeconds;
                                            while (Time.unscaledTime < timeoutAt)
                                            {
                                                if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                                {
                                                    DestroyTempMaterials(pass);
                                                    yield break;
                                                }
                                                UpdateFrameDtEma();
                                                bool done = false;
                                                try { done = refItem.IsLoaded; } catch { }
                                                if (done) break;
                                                yield return null;
                                            }
                                        }
                                    }

                                    // IsLoaded is checked again after the wait, so a load that
                                    // finished just after the timeout is still extracted.
                                    bool loaded = false;
                                    try { loaded = refItem.IsLoaded; } catch { }
                                    if (!loaded)
                                    {
                                        // Hold remains with _heldAltarSoftRefs.
                                        continue;
                                    }

                                    // Extraction on a quiet main-thread frame.
                                    while (true)
                                    {
                                        // Extraction reads the prefab's materials on the main
                                        // thread, so it waits for a quiet frame first.
                                        if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                        {
                                            DestroyTempMaterials(pass);
                                            yield break;
                                        }
                                        UpdateFrameDtEma();
                                        Player ownPlayer = Player.m_localPlayer;
                                        if (ownPlayer != null && IsQuietGameplayFrame(ownPlayer)) break;
                                        yield return null;
                                    }
                                    long completeStart = Stopwatch.GetTimestamp();
                                    try
                                    {
                                        // A null Asset adds nothing to the counts and raises no
                                        // event. An exception thrown during extraction is
                                        // swallowed, and the slice is still recorded.
                                        GameObject prefab = refItem.Asset;
                                        if (prefab != null)
                                        {
                                            ExtractSharedMaterialsFromPrefab(prefab, pass);
                                            pass.AltarRefsLoaded++;
                                            OnSignificantEvent?.Invoke("SoftRefComplete");
                                        }
                                    }
                                    catch { }
                                    double completeElapsed = (Stopwatch.GetTimestamp() - completeStart) * 1000.0 / Stopwatch.Frequency;
                                    RecordPassSlice(pass, completeElapsed, "AltarSoftRefs");
                                    pass.ActiveFrames++;
                                    yield return null;
                                }
                            }

                            // Bounded small AudioClip.LoadAudioData() sweep.
                            // Count cap, per-clip size/length caps and an estimated session RAM gate.
                            int smallAudioMax = GetClampedMaxSmallAudioClips();
                            // The stage is skipped entirely once the session's estimated loaded
                            // audio bytes have reached SmallAudioMaxSessionBytes, or when the
                            // clamped clip count is zero or below.
                            if (IsSmallAudioSweepActive() && smallAudioMax > 0 &&
                                _sessionSmallAudioBytes < SmallAudioMaxSessionBytes)
                            {
                                // Collection is a one-time candidate snapshot.
                                List<AudioClip> smallClips =
                                    new List<AudioClip>(Math.Max(1, smallAudioMax));
                                // Kept in parallel with smallClips, index for index, so each
                                // clip's estimated size is known when its load succeeds.
                                List<long> smallClipBytes =
                                    new List<long>(Math.Max(1, smallAudioMax));
                                // Candidate collection runs once, on one quiet frame. Clips that
                                // become eligible later are not picked up by this pass.
                                while (true)
                                {
                                    if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                    {
                                        DestroyTempMaterials(pass);
                                        yield break;
                                    }
                                    UpdateFrameDtEma();
                                    Player audioPlayer = Player.m_localPlayer;
                                    if (audioPlayer == null || !IsQuietGameplayFrame(audioPlayer))
                                    {
                                        yield return null;
                                        continue;
                                    }
                                    long findStart = Stopwatch.GetTimestamp();
                                    try
                                    {
                                        // Already-loaded clips only.
                                        AudioClip[] loaded = Resources.FindObjectsOfTypeAll<AudioClip>();
                                        // Resources.FindObjectsOfTypeAll returns AudioClip objects
                                        // that are already in memory, whether or not their audio
                                        // data is loaded.
                                        if (loaded != null)
                                        {
                                            long sessionBudget = _sessionSmallAudioBytes;
                                            for (int j = 0; j < loaded.Length; j++)
                                            {
                                                AudioClip clip = loaded[j];
                                                if (clip == null) continue;
                                                // Only clips whose data is unloaded and that are not
                                                // streamed are candidates, and their length must be
                                                // greater than zero and within
                                                // SmallAudioMaxLengthSeconds.
                                                if (clip.loadState != AudioDataLoadState.Unloaded) continue;
                                                if (clip.loadType == AudioClipLoadType.Streaming) continue;
                                                float len = clip.length;
                                                if (len <= 0f || len > SmallAudioMaxLengthSeconds) continue;

                                                // The estimate assumes two bytes per sample per
                                                // channel, with channels taken as at least 1. For
                                                // example, 44100 samples in stereo give 44100 × 2 ×
                                                // 2 = 176400 bytes. A zero estimate or one above
                                                // SmallAudioMaxClipBytes excludes the clip.
                                                long est = (long)clip.samples
                                                    * Math.Max(1, clip.channels) * 2L;
                                                if (est <= 0L || est > SmallAudioMaxClipBytes) continue;

                                                int cid = clip.GetInstanceID();
                                                if (_warmedAudioIds.Contains(cid)) continue;
                                                // Eligible is counted before the count and budget
                                                // caps, so SmallAudioEligible can exceed the number
                                                // of clips actually selected.
                                                pass.SmallAudioEligible++;
                                                if (smallClips.Count >= smallAudioMax) continue;
                                                // sessionBudget is a local projection of the bytes
                                                // already used plus the clips selected so far. The
                                                // real _sessionSmallAudioBytes only grows when a
                                                // load succeeds.
                                                if (sessionBudget + est > SmallAudioMaxSessionBytes)
                                                    continue;

                                                // The id is marked warmed when the clip is selected,
                                                // not when it loads, so a clip whose later load
                                                // fails or is aborted is not selected again.
                                                _warmedAudioIds.Add(cid);
                                                smallClips.Add(clip);
                                                smallClipBytes.Add(est);
                                                sessionBudget += est;
                                            }
                                        }
                                    }
                                    catch { }
                                    double findElapsed = (Stopwatch.GetTimestamp() - findStart) * 1000.0 / Stopwatch.Frequency;
                                    pass.AudioMs += findElapsed;
                                    RecordPassSlice(pass, findElapsed, "SmallAudio");
                                    pass.ActiveFrames++;
                                    yield return null;
                                    // The collection runs once and is never repeated, even if the
                                    // scan threw partway through.
                                    break; // one collection pass only
                                }

                                int smallClipIdx = 0;
                                while (smallClipIdx < smallClips.Count)
                                {
                                    if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                    {
                                        DestroyTempMaterials(pass);
                                        yield break;
                                    }
                                    UpdateFrameDtEma();
                                    Player audioPlayer = Player.m_localPlayer;
                                    if (audioPlayer == null || !IsQuietGameplayFrame(audioPlayer))
                                    {
                                        yield return null;
                                        continue;
                                    }
                                    long loadStart = Stopwatch.GetTimestamp();
                                    int loadedHere = 0;
                                    // Up to four clips per quiet frame. The time budget is checked
                                    // after each clip, so at least one is attempted per slice.
                                    while (smallClipIdx < smallClips.Count && loadedHere < 4)
                                    {
                                        AudioClip clip = smallClips[smallClipIdx];
                                        long bytes = smallClipBytes[smallClipIdx];
                                        smallClipIdx++;
                                        if (clip == null) continue;
                                        try
                                        {
                                            // The load state is checked again because it may have
                                            // changed since collection. Only a successful
                                            // LoadAudioData adds the clip's estimate to the
                                            // session total.
                                            if (clip.loadState == AudioDataLoadState.Unloaded && clip.LoadAudioData())
                                            {
                                                pass.SmallAudioLoaded++;
                                                _sessionSmallAudioBytes += bytes;
                                            }
                                        }
                                        catch { }
                                        // Failed and throwing loads still count toward the
                                        // per-slice limit of four. Null clips do not, because they
                                        // continue before this line.
                                        loadedHere++;
                                        double loadSlice = (Stopwatch.GetTimestamp() - loadStart) * 1000.0 / Stopwatch.Frequency;
                                        if (loadSlice >= MaxWalkSliceMs) break;
                                    }
                                    double loadSlicesMs = (Stopwatch.GetTimestamp() - loadStart) * 1000.0 / Stopwatch.Frequency;
                                    pass.AudioMs += loadSlicesMs;
                                    RecordPassSlice(pass, loadSlicesMs, "SmallAudio");
                                    if (loadedHere > 0) pass.ActiveFrames++;
                                    yield return null;
                                }
                            }
                        }

                        // Temp variant material registration + progressive warm + cleanup.
                        bool sceneVariantActive = IsSceneShaderVariantWarmupActive();
                        // Refreshed for graph, biome and weather passes. Other kinds, such as
                        // RuntimeVfx, refresh only while _lastSceneGlobalSignature is still empty.
                        bool sceneGlobalKeywordsOk = false;

                        if (sceneVariantActive && (pass.Kind == PassKind.DynamicCombatGraph ||
                            pass.Kind == PassKind.Biome || pass.Kind == PassKind.Weather ||
                            _lastSceneGlobalSignature.Length == 0))
                            sceneGlobalKeywordsOk = RefreshSceneGlobalKeywords();

                        // Biome passes re-register known session materials once global keywords
                        // refreshed; weather passes sample current loadout and boss materials.
                        List<Material> biomeSamples = null;
                        // A biome pass re-registers every session-known material whose shader is
                        // supported, but only when the keyword refresh succeeded on this pass.
                        if (sceneVariantActive && pass.Kind == PassKind.Biome && sceneGlobalKeywordsOk
                            && _sessionKnownMaterials.Count > 0)
                        {
                            biomeSamples = new List<Material>(_sessionKnownMaterials.Count);
                            for (int ki = 0; ki < _sessionKnownMaterials.Count; ki++)
                            {
                                Material km = _sessionKnownMaterials[ki];
                                if (km == null || km.shader == null || !km.shader.isSupported) continue;
                                biomeSamples.Add(km);
                            }
                        }
                        else if (sceneVariantActive && pass.Kind == PassKind.Weather)
                        {
                            // A weather pass samples the current loadout and boss materials even
                            // when the keyword refresh failed.
                            biomeSamples = new List<Material>(32);
                            CollectCurrentLoadoutAndBossMaterials(Player.m_localPlayer, biomeSamples);
                        }

                        int pendingCount = pass.PendingMaterials != null ? pass.PendingMaterials.Count : 0;
                        int biomeCount = biomeSamples != null ? biomeSamples.Count : 0;
                        int maxVariantsShader = GetClampedMaxSessionShaderVariants();
                        // Registration and warmup run only when there is something to register.
                        // With no pending or sampled materials the whole block is skipped.
                        if (sceneVariantActive && (pendingCount > 0 || biomeCount > 0))
                        {
                            // Any previous collection is released before a new one is created.
                            // Storing the new one in _activeVariantCollection lets the abort paths
                            // and the finally block release it.
                            ReleaseActiveVariantCollection();
                            ShaderVariantCollection svc = null;
                            try
                            {
                                svc = new ShaderVariantCollection();
                                _activeVariantCollection = svc;
                            }
                            catch { svc = null; }

                            if (svc != null)
                            {
                                int pendingIdx = 0;
                                int biomeIdx = 0;
                                // Registration is sliced across quiet frames. Pending pass
                                // materials are registered before biome or weather samples.
                                while (pendingIdx < pendingCount || biomeIdx < biomeCount)
                                {
                                    if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                    {
                                        ReleaseActiveVariantCollection();
                                        DestroyTempMaterials(pass);
                                        yield break;
                                    }
                                    UpdateFrameDtEma();
                                    Player curPlayer = Player.m_localPlayer;
                                    if (curPlayer == null || !IsQuietGameplayFrame(curPlayer))
                                    {
                                        yield return null;
                                        continue;
                                    }

                                    long regStart = Stopwatch.GetTimestamp();
                                    int regCount = 0;
                                    // Pending materials are registered with a final argument of
                                    // true and samples with false. The budget is checked after
                                    // each registration, so at least one material is registered
                                    // per slice, with a cap of VariantMaterialsPerRegSlice.
                                    while (pendingIdx < pendingCount)
                                    {
                                        RegisterMaterialVariants(
                                            pass.PendingMaterials[pendingIdx++],
                                            svc, maxVariantsShader, pass, true);
                                        regCount++;
                                        double regElapsed = (Stopwatch.GetTimestamp() - regStart) * 1000.0 / Stopwatch.Frequency;
                                        if (regElapsed >= MaxWalkSliceMs) break;
                                        if (regCount >= VariantMaterialsPerRegSlice) break;
                                    }
                                    // Samples use only the registrations left over in this slice,
                                    // and the time check applies only after something has run, as
                                    // in the prefab walk above.
                                    while (biomeIdx < biomeCount && regCount < VariantMaterialsPerRegSlice)
                                    {
                                        double regElapsed = (Stopwatch.GetTimestamp() - regStart) * 1000.0 / Stopwatch.Frequency;
                                        if (regCount > 0 && regElapsed >= MaxWalkSliceMs) break;
                                        RegisterMaterialVariants(
                                            biomeSamples[biomeIdx++],
                                            svc, maxVariantsShader, pass, false);
                                        regCount++;
                                    }

                                    double regTotal = (Stopwatch.GetTimestamp() - regStart) * 1000.0 / Stopwatch.Frequency;
                                    pass.ShaderMs += regTotal;
                                    RecordPassSlice(pass, regTotal, "Shaders");
                                    if (regCount > 0) pass.ActiveFrames++;
                                    yield return null;
                                }

                                // Progressive warmup runs only if registration actually produced
                                // variants.
                                if (svc.variantCount > 0)
                                {
                                    int liveMaterialsPerFrame = GetClampedLiveMaterialsPerFrame();
                                    // Graph passes start at three variants per slice. Other kinds
                                    // start at the live materials per frame setting, clamped to
                                    // between 2 and 4.
                                    int warmPerSlice = pass.Kind == PassKind.DynamicCombatGraph
                                        ? 3 : Mathf.Clamp(liveMaterialsPerFrame, 2, 4);
                                    int stallSlices = 0;
                                    // Stops if the collection is fully warmed up, or if
                                    // _activeVariantCollection no longer refers to this collection
                                    // because it was released or replaced.
                                    while (_activeVariantCollection == svc && !svc.isWarmedUp)
                                    {
                                        if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                        {
                                            ReleaseActiveVariantCollection();
                                            DestroyTempMaterials(pass);
                                            yield break;
                                        }
                                        UpdateFrameDtEma();
                                        Player curPlayer = Player.m_localPlayer;
                                        if (curPlayer == null || !IsQuietGameplayFrame(curPlayer))
                                        {
                                            yield return null;
                                            continue;
                                        }

                                        long warmStart = Stopwatch.GetTimestamp();
                                        int beforeWarmed = 0;
                                        int afterWarmed = 0;
                                        bool done = true;
                                        try
                                        {
                                            beforeWarmed = svc.warmedUpVariantCount;
                                            // WarmUpProgressively returns whether warmup is
                                            // complete. A throw is treated as complete, so a
                                            // failing collection cannot loop forever.
                                            done = svc.WarmUpProgressively(warmPerSlice);
                                            afterWarmed = svc.warmedUpVariantCount;
                                        }
                                        catch { done = true; }

                                        double warmElapsed = (Stopwatch.GetTimestamp() - warmStart) * 1000.0 / Stopwatch.Frequency;
                                        // The progress is the difference in warmed counts, clamped
                                        // at zero, and it feeds both the pass counter and the
                                        // session counter.
                                        int warmDelta = afterWarmed - beforeWarmed;
                                        if (warmDelta < 0) warmDelta = 0;
                                        pass.VariantsWarmed += warmDelta;
                                        _sessionWarmedVariants += warmDelta;
                                        pass.ShaderMs += warmElapsed;
                                        RecordPassSlice(pass, warmElapsed, "Shaders");
                                        pass.ActiveFrames++;

                                        // Adapts the batch size. A slice over budget drops it to
                                        // 2, and a slice under 0.5 ms raises it by one up to 4.
                                        // For example, 3 taking 0.3 ms becomes 4, and 4 taking an
                                        // over-budget slice becomes 2.
                                        if (warmElapsed > MaxWalkSliceMs) warmPerSlice = 2;
                                        else if (warmElapsed < 0.5 && warmPerSlice < 4) warmPerSlice++;

                                        // Leaves without yielding once the collection reports
                                        // completion or the warmed count reaches the variant
                                        // count.
                                        if (done || svc.isWarmedUp || afterWarmed >= svc.variantCount) break;
                                        // Two slices in a row with no new warmed variants end the
                                        // stage, so a collection that stops making progress cannot
                                        // hold the loop. Any progress resets the count.
                                        if (warmDelta == 0)
                                        {
                                            stallSlices++;
                                            if (stallSlices >= 2) break;
                                        }
                                        else stallSlices = 0;
                                        yield return null;
                                    }
                                }

                                // Released whether warmup finished, stalled or broke out, so the
                                // collection never outlives the pass.
                                ReleaseActiveVariantCollection();
                                pass.PendingVariantCount = 0;
                            }
                            else
                            {
                                // Variant collection failed; fall back to draw-mesh warmup.
                                if (pass.PendingMaterials != null && pass.FallbackDrawMeshMaterials != null)
                                {
                                    // If the collection could not be created, every pending
                                    // material moves to the draw-mesh list instead. Sampled biome
                                    // or weather materials are not moved.
                                    for (int i = 0; i < pass.PendingMaterials.Count; i++)
                                        pass.FallbackDrawMeshMaterials.Add(pass.PendingMaterials[i]);
                                }
                            }
                        }
                        else if (!sceneVariantActive && pendingCount > 0)
                        {
                            // Scene variant warmup off: draw-mesh warmup only (never shader variants).
                            if (pass.FallbackDrawMeshMaterials != null)
                            {
                                // With scene variant warmup off, pending materials go only to
                                // draw-mesh warmup. Biome or weather samples are never built in
                                // that case.
                                for (int i = 0; i < pendingCount; i++)
                                    pass.FallbackDrawMeshMaterials.Add(pass.PendingMaterials[i]);
                            }
                        }

                        int drawMeshCount = pass.FallbackDrawMeshMaterials != null
                            ? pass.FallbackDrawMeshMaterials.Count : 0;
                        // Draw-mesh warmup needs the GPU resources. If they cannot be ensured, the
                        // fallback list is left unprocessed.
                        if (drawMeshCount > 0 && EnsureGpuWarmupResources())
                        {
                            int meshIdx = 0;
                            while (meshIdx < drawMeshCount)
                            {
                                if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                {
                                    DestroyTempMaterials(pass);
                                    yield break;
                                }
                                UpdateFrameDtEma();
                                int matCap = GetClampedMaxSessionMaterials();
                                // The session material cap is read every iteration and checked
                                // before the quiet gate, so reaching it ends the stage without
                                // waiting for a quiet frame.
                                if (_sessionWarmedMaterials >= matCap) break;
                                Player curPlayer = Player.m_localPlayer;
                                if (curPlayer == null || !IsQuietGameplayFrame(curPlayer))
                                {
                                    yield return null;
                                    continue;
                                }

                                // The per-slice count is limited by what remains under the cap.
                                // For example, a cap of 200 with 198 already warmed and a setting
                                // of 4 allows 2 in this slice.
                                int perSlice = GetClampedLiveMaterialsPerFrame();
                                int remain = matCap - _sessionWarmedMaterials;
                                if (perSlice > remain) perSlice = remain;

                                long warmStart = Stopwatch.GetTimestamp();
                                bool gpuError = false;
                                int batchMats = 0;
                                try
                                {
                                    // The shared command buffer is cleared and pointed at the
                                    // warmup render target, with an identity view and _warmupOrtho
                                    // as the projection, before any draws are recorded.
                                    _warmupCmd.Clear();
                                    _warmupCmd.SetRenderTarget(_warmupRt);
                                    _warmupCmd.SetViewProjectionMatrices(Matrix4x4.identity, _warmupOrtho);

                                    while (meshIdx < drawMeshCount && batchMats < perSlice)
                                    {
                                        Material m = pass.FallbackDrawMeshMaterials[meshIdx++];
                                        // Null materials, materials without a shader and
                                        // unsupported shaders are skipped without counting toward
                                        // batchMats.
                                        if (m == null || m.shader == null || !m.shader.isSupported) continue;
                                        // Draws one quad per shader pass, with the pass count
                                        // clamped to between 1 and 8. A material reporting 0
                                        // passes still gets one draw, and one reporting 12 gets 8.
                                        int passes = m.passCount;
                                        if (passes <= 0) passes = 1;
                                        if (passes > 8) passes = 8;
                                        for (int p = 0; p < passes; p++)
                                        {
                                            _warmupCmd.DrawMesh(_warmupQuad, Matrix4x4.identity, m, 0, p);
                                            pass.WarmedPasses++;
                                        }
                                        pass.WarmedMaterials++;
                                        pass.FallbackDrawMeshCount++;
                                        _sessionWarmedMaterials++;
                                        batchMats++;
                                    }
                                    // The buffer is executed only when something was recorded in
                                    // it.
                                    if (batchMats > 0) Graphics.ExecuteCommandBuffer(_warmupCmd);
                                }
                                catch { gpuError = true; }

                                double warmElapsed = (Stopwatch.GetTimestamp() - warmStart) * 1000.0 / Stopwatch.Frequency;
                                pass.ShaderMs += warmElapsed;
                                RecordPassSlice(pass, warmElapsed, "Shaders");
                                if (batchMats > 0) pass.ActiveFrames++;
                                // After a GPU error the stage ends. Materials counted before the
                                // exception stay counted.
                                if (gpuError) break;
                                // Once the list is exhausted or the cap is reached, the loop
                                // continues without yielding, so the stage ends without spending
                                // an extra frame.
                                if (meshIdx >= drawMeshCount || _sessionWarmedMaterials >= matCap) continue;
                                yield return null;
                            }
                        }

                        // Reset after the variant and draw-mesh stages, whichever of them ran.
                        pass.PendingVariantCount = 0;

                        // Manifest replay (graph pass only): exact ShaderName+PassIndex+keyword
                        // rebuilds from queued manifest entries.
                        if (pass.Kind == PassKind.DynamicCombatGraph &&
                            IsShaderVariantManifestActive() &&
                            _manifestReplayQueue.Count > 0 &&
                            _sessionWarmedVariants < maxVariantsShader)
                        {
                            // Manifest replay uses its own fresh collection. Any earlier one is
                            // released first, so at most one collection is active at a time.
                            ReleaseActiveVariantCollection();
                            ShaderVariantCollection mSvc = null;
                            try
                            {
                                mSvc = new ShaderVariantCollection();
                                _activeVariantCollection = mSvc;
                            }
                            catch { mSvc = null; }

                            if (mSvc != null)
                            {
                                int qIdx = 0;
                                bool capHit = false;
                                // Stops early when TryRegisterManifestEntry reports that the
                                // variant cap was hit.
                                while (qIdx < _manifestReplayQueue.Count && !capHit)
                                {
                                    if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                    {
                                        ReleaseActiveVariantCollection();
                                        DestroyTempMaterials(pass);
                                        yield break;
                                    }
                                    UpdateFrameDtEma();
                                    Player curPlayer = Player.m_localPlayer;
                                    if (curPlayer == null || !IsQuietGameplayFrame(curPlayer))
                                    {
                                        yield return null;
                                        continue;
                                    }

                                    long regStart = Stopwatch.GetTimestamp();
                                    int regCount = 0;
                                    int findLookupsUsed = 0;
                                    while (qIdx < _manifestReplayQueue.Count && !capHit)
                                    {
                                        // Null entries and entries without a shader name are never
                                        // held back by the lookup limit. They are consumed like
                                        // any other entry.
                                        ManifestEntry entry = _manifestReplayQueue[qIdx];
                                        // Once findLookupsUsed reaches four in this slice, an
                                        // entry whose shader is not yet in _shaderFindCache is
                                        // left at qIdx and retried on the next slice. Cached
                                        // shaders still go through.
                                        if (entry != null && !string.IsNullOrEmpty(entry.ShaderName)
                                            && !_shaderFindCache.ContainsKey(entry.ShaderName)
                                            && findLookupsUsed >= 4)
                                            break;
                                        // The index advances before registration, so an entry is
                                        // consumed even if registering it fails.
                                        qIdx++;
                                        regCount++;
                                        TryRegisterManifestEntry(entry, mSvc, maxVariantsShader, pass,
                                            ref findLookupsUsed, out capHit);
                                        double regElapsed = (Stopwatch.GetTimestamp() - regStart) * 1000.0 / Stopwatch.Frequency;
                                        // Each slice ends at VariantMaterialsPerRegSlice entries
                                        // or at the time budget, both checked after each
                                        // registration.
                                        if (regCount >= VariantMaterialsPerRegSlice) break;
                                        if (regElapsed >= MaxWalkSliceMs) break;
                                    }
                                    double regTotal = (Stopwatch.GetTimestamp() - regStart) * 1000.0 / Stopwatch.Frequency;
                                    pass.ShaderMs += regTotal;
                                    RecordPassSlice(pass, regTotal, "Manifest");
                                    if (regCount > 0) pass.ActiveFrames++;
                                    yield return null;
                                }

                                // The warmup loop has the same stall and adaptation rules as the
                                // scene variant warmup, but always starts at three per slice.
                                if (mSvc.variantCount > 0)
                                {
                                    int warmPerSlice = 3;
                                    int stallSlices = 0;
                                    while (_activeVariantCollection == mSvc && !mSvc.isWarmedUp)
                                    {
                                        if (_sessionGeneration != myGen || ZNetScene.instance == null)
                                        {
                                            ReleaseActiveVariantCollection();
                                            DestroyTempMaterials(pass);
                                            yield break;
                                        }
                                        UpdateFrameDtEma();
                                        Player curPlayer = Player.m_localPlayer;
                                        if (curPlayer == null || !IsQuietGameplayFrame(curPlayer))
                                        {
                                            yield return null;
                                            continue;
                                        }

                                        long warmStart = Stopwatch.GetTimestamp();
                                        int beforeWarmed = 0;
                                        int afterWarmed = 0;
                                        bool done = true;
                                        try
                                        {
                                            beforeWarmed = mSvc.warmedUpVariantCount;
                                            done = mSvc.WarmUpProgressively(warmPerSlice);
                                            afterWarmed = mSvc.warmedUpVariantCount;
                                        }
                                        catch { done = true; }

                                        double warmElapsed = (Stopwatch.GetTimestamp() - warmStart) * 1000.0 / Stopwatch.Frequency;
                                        int warmDelta = afterWarmed - beforeWarmed;
                                        if (warmDelta < 0) warmDelta = 0;
                                        // Manifest warmup counts toward ManifestReplayed as well
                                        // as the general variant totals, so manifest variants are
                                        // counted in both.
                                        pass.ManifestReplayed += warmDelta;
                                        pass.VariantsWarmed += warmDelta;
                                        _sessionWarmedVariants += warmDelta;
                                        pass.ShaderMs += warmElapsed;
                                        RecordPassSlice(pass, warmElapsed, "Manifest");
                                        pass.ActiveFrames++;

                                        if (warmElapsed > MaxWalkSliceMs) warmPerSlice = 2;
                                        else if (warmElapsed < 0.5 && warmPerSlice < 4) warmPerSlice++;

                                        if (done || mSvc.isWarmedUp || afterWarmed >= mSvc.variantCount) break;
                                        if (warmDelta == 0)
                                        {
                                            stallSlices++;
                                            if (stallSlices >= 2) break;
                                        }
                                        else stallSlices = 0;
                                        yield return null;
                                    }
                                }

                                // Released after warmup, including after a stall or an early
                                // break.
                                ReleaseActiveVariantCollection();
                                pass.PendingVariantCount = 0;
                            }
                        }

                        // End of the pass: temp materials are destroyed on every completed pass. A
                        // completed graph pass unlocks runtime VFX and biome work.
                        DestroyTempMaterials(pass);
                        if (pass.Kind == PassKind.DynamicCombatGraph) _spawnPassCompleted = true;
                        EmitPassSummary(pass);
                        // GPU warmup resources are kept while more passes are queued, so passes
                        // that run back to back reuse them. They are released only when the queue
                        // is empty.
                        if (_pendingPasses.Count == 0) ReleaseGpuWarmupResources();
                        // Goes straight back to the queue check without an idle wait, so the next
                        // queued pass starts on the following iteration.
                        continue;
                    }

                    // Runtime-spawned VFX clones, only after the spawn graph pass completed.
                    if (_spawnPassCompleted && _runtimeVfxQueue.Count > 0 &&
                        IsSceneShaderVariantWarmupActive())
                    {
                        // Takes up to eight clones per batch. Destroyed clones compare equal to
                        // null and are dropped, so a batch can end up empty.
                        List<GameObject> batch = new List<GameObject>(8);
                        while (_runtimeVfxQueue.Count > 0 && batch.Count < 8)
                        {
                            GameObject clone = _runtimeVfxQueue.Dequeue();
                            if (clone != null) batch.Add(clone);
                        }
                        // An empty batch creates no pass, and control falls through to the biome
                        // poll in the same iteration.
                        if (batch.Count > 0)
                        {
                            WorkPass vp = new WorkPass();
                            vp.Kind = PassKind.RuntimeVfx;
                            vp.Label = "RuntimeVfx";
                            vp.PrefabRoots = batch;
                            vp.PendingMaterials = new List<Material>(VariantMaterialsPerRegSlice);
                            vp.FallbackDrawMeshMaterials = new List<Material>(4);
                            // The VFX pass is queued and then handled by the pending-pass branch
                            // on the next iteration, going through the same stages as any other
                            // pass.
                            _pendingPasses.Enqueue(vp);
                            continue;
                        }
                    }

                    // Cheap biome poll, once per biome — only after the spawn graph pass.
                    float now = Time.unscaledTime;
                    // Polling runs at most once per BiomePollIntervalSeconds. The next poll time
                    // is pushed forward even when the conditions below fail.
                    if (now >= nextBiomePoll)
                    {
                        nextBiomePoll = now + BiomePollIntervalSeconds;
                        if (_spawnPassCompleted && IsDynamicGraphActive() && IsBiomeActive() && !IsLoadingOrTeleporting(lp))
                        {
                            Heightmap.Biome biome = lp.GetCurrentBiome();
                            // HashSet.Add returns false for a biome already walked, so each biome
                            // is handled at most once per session. The None biome is ignored. The
                            // event fires even if no pass gets queued.
                            if (biome != Heightmap.Biome.None && _walkedBiomes.Add(biome))
                            {
                                OnSignificantEvent?.Invoke("BiomeChange");
                                List<GameObject> creatures = CollectBiomeCreaturePrefabs(biome);
                                // A biome pass is queued if there are creatures to walk, or if
                                // scene variant warmup can re-register known session materials.
                                if (creatures.Count > 0 ||
                                    (IsSceneShaderVariantWarmupActive() && _sessionKnownMaterials.Count > 0))
                                {
                                    WorkPass bp = new WorkPass();
                                    bp.Kind = PassKind.Biome;
                                    bp.Biome = biome;
                                    bp.Label = biome.ToString();
                                    bp.PrefabRoots = creatures;
                                    bp.CreatureCount = creatures.Count;
                                    bp.PendingMaterials = new List<Material>(32);
                                    bp.FallbackDrawMeshMaterials = new List<Material>(8);
                                    _pendingPasses.Enqueue(bp);
                                    continue;
                                }
                            }
                        }
                    }

                    // Nothing to do this iteration, so wait with _idleWait instead of a single
                    // frame.
                    yield return _idleWait;
                }
            }
            finally
            {
                // A newer generation may already own these shared resources, so an outdated loop
                // leaves them alone.
                if (_sessionGeneration == myGen)
                {
                    ClearScratchBuffers();
                    ReleaseActiveVariantCollection();
                    ReleaseGpuWarmupResources();
                }
            }
        }
    }
}
