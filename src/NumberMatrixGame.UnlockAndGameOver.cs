using System;
using System.Collections;
using System.Collections.Generic;
using MelvaRex;
using MelvaRex.UI;
using MelvaRex.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class NumberMatrixGame : MonoBehaviour
{
    void ResetAllGameOverLinesVisibility(bool cleanupTransientVfx = true)
    {
        // Clears any pending skip of the score reveal so a skip from the previous game cannot
        // fast-forward the next one.
        _gameOverScoreRevealSkipRequested = false;
        StopMessageWiggle();
        RestoreResultPresentationPoses();

        // Clean-slate: wipe every piece of GameOver text + the reveal
        // divider + any leftover hi-score halo in a single pass so there
        // is no possibility of a stale WIN/SCORE/HI-SCORE/BONUS/TOTAL line
        // flickering for a frame on the first game frame after a
        // rematch.
        if (gameOverRevealLine != null) gameOverRevealLine.gameObject.SetActive(false);
        if (messageWinImage != null) messageWinImage.gameObject.SetActive(false);
        if (messageLoseImage != null) messageLoseImage.gameObject.SetActive(false);
        if (messageDrawImage != null) messageDrawImage.gameObject.SetActive(false);
        if (pressAnyKeyText != null) pressAnyKeyText.gameObject.SetActive(false);

        ResetLineVisibility(gameOverVsLine);
        ResetLineVisibility(gameOverScoreLine);
        ResetLineVisibility(gameOverBonusLine);
        ResetLineVisibility(gameOverTotalLine);
        ResetLineVisibility(gameOverTotalSeparatorLine);

        // Stop the HI-SCORE pulse so it cannot linger above the restarted GameOver cast.
        if (_hiScoreWiggleRoutine != null)
        {
            StopCoroutine(_hiScoreWiggleRoutine);
            _hiScoreWiggleRoutine = null;
        }
        if (hiScoreImage != null) hiScoreImage.SetActive(false);
        // Empties the text as well as hiding the lines, so the next reveal starts from blank text.
        if (gameOverText != null) gameOverText.text = "";

        if (messageUltimateImage != null) messageUltimateImage.gameObject.SetActive(false);

        if (cleanupTransientVfx)
        {
            CleanupLeftoverTransientVfx();
        }
    }

    void ResetLineVisibility(GameObject line)
    {
        if (line == null) return;
        line.SetActive(false);
        CanvasGroup cg = line.GetComponent<CanvasGroup>();
        // Restores full alpha. A line faded out earlier would otherwise stay invisible the next
        // time it is activated.
        if (cg != null) cg.alpha = 1f;
    }

    // --- Story-mode ultimate unlock sequence ---

    public AudioClip ultimateUnlockChimeSound => Sounds.ultimateUnlockChime;
    public AudioClip ultimateReceivedSound => Sounds.ultimateReceived;

    IEnumerator PlayUltimateUnlockSequence()
    {
        // Without the star or the board, the whole sequence is skipped. The inventory grant and
        // the flag set at the end are skipped with it.
        if (cpuUltimateStar == null || board == null) yield break;

        if (cpuUltimateCooldownGroup != null)
            cpuUltimateCooldownGroup.SetActive(false);

        Image cpuUltimateImg = cpuUltimateStar.GetComponent<Image>();
        Vector3 startWorldPos = cpuUltimateStar.transform.position;
        Vector3 centerWorldPos = board.root.position;
        Vector3 targetWorldPos = playerUltimateStar != null
            ? playerUltimateStar.transform.position : startWorldPos;

        // Darkened screen layer for overlay mode (under the animation)
        GameObject curtain = new GameObject("UltimateUnlockCurtain", typeof(RectTransform));
        curtain.transform.SetParent(board.root, false);
        curtain.transform.SetAsLastSibling();
        RectTransform curtainRT = curtain.GetComponent<RectTransform>();
        curtainRT.anchorMin = Vector2.zero;
        curtainRT.anchorMax = Vector2.one;
        curtainRT.offsetMin = Vector2.zero;
        curtainRT.offsetMax = Vector2.zero;
        Image curtainImg = curtain.AddComponent<Image>();
        curtainImg.color = new Color(0f, 0f, 0f, 0f);
        // Even at alpha 0 the curtain catches raycasts, so the board cannot be clicked while the
        // unlock plays.
        curtainImg.raycastTarget = true; // block input during unlock

        // Solid black gradient under the star (clean center, no white background)
        GameObject darkHalo = new GameObject("UltimateUnlockDarkHalo", typeof(RectTransform));
        darkHalo.transform.SetParent(board.root, false);
        // Place it immediately after the curtain (just above it)
        darkHalo.transform.SetSiblingIndex(curtain.transform.GetSiblingIndex() + 1);
        RectTransform darkHaloRT = darkHalo.GetComponent<RectTransform>();
        // Oversized so the gradient's fade reaches past the screen edges from the centre.
        darkHaloRT.sizeDelta = new Vector2(5000f, 5000f);
        darkHaloRT.position = centerWorldPos;
        Image darkHaloImg = darkHalo.AddComponent<Image>();
        darkHaloImg.sprite = GetRadialGradientSprite();
        darkHaloImg.color = new Color(0f, 0f, 0f, 0f); // starts transparent, fades to full black
        darkHaloImg.raycastTarget = false;

        // Clone the star onto the board root as a dynamic element (above the curtain + dark halo)
        GameObject clone = new GameObject("UltimateUnlockFlask", typeof(RectTransform));
        clone.transform.SetParent(board.root, false);
        clone.transform.SetAsLastSibling();

        RectTransform rt = clone.GetComponent<RectTransform>();
        rt.sizeDelta = cpuUltimateStar.transform.GetComponent<RectTransform>().sizeDelta;
        rt.position = startWorldPos;

        Image img = clone.AddComponent<Image>();
        img.sprite = cpuUltimateImg != null ? cpuUltimateImg.sprite : null;
        img.color = Color.white;
        img.raycastTarget = false;
        img.preserveAspect = true;

        // Hide the original star
        cpuUltimateStar.SetActive(false);

        // Phase 1: fly-in to center with simultaneous overlay fade-in + dark
        // background halo.
        float flyInDuration = 0.6f;
        float t = 0f;
        while (t < flyInDuration)
        {
            t += GameClock.DeltaTime;
            float p = Mathf.Clamp01(t / flyInDuration);
            // Quadratic ease-out: fast start, soft landing. For example, p = 0.5 gives 0.75.
            float eased = 1f - (1f - p) * (1f - p);

            rt.position = Vector3.Lerp(startWorldPos, centerWorldPos, eased);
            rt.localScale = Vector3.one * Mathf.Lerp(1f, 3.2f, eased);
            rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(0f, 720f, eased));

            Color curtainCol = curtainImg.color;
            curtainCol.a = Mathf.Lerp(0f, 0.75f, eased);
            curtainImg.color = curtainCol;

            Color darkCol = darkHaloImg.color;
            darkCol.a = Mathf.Lerp(0f, 1f, eased);
            darkHaloImg.color = darkCol;

            yield return null;
        }
        // Snaps to the exact end pose. 720° matches identity, so the fly-out below can spin from 0
        // to -720 without a jump.
        rt.position = centerWorldPos;
        rt.localRotation = Quaternion.identity;

        if (audio != null && ultimateUnlockChimeSound != null)
            audio.PlaySfxNoDedup(ultimateUnlockChimeSound);

        // Pulsing, rotating sun rays built from one RectTransform per ray arranged in a circle.
        // Created now but kept invisible (alpha 0) so the rays fade in cleanly with the star.
        int rayCount = 16;
        var rayPieces = new List<RectTransform>();
        GameObject raysRoot = new GameObject("UltimateUnlockRaysRoot", typeof(RectTransform));
        raysRoot.transform.SetParent(board.root, false);
        // Takes the clone's current index, which pushes the clone up by one. The rays therefore
        // draw just beneath the star and above the halo.
        raysRoot.transform.SetSiblingIndex(clone.transform.GetSiblingIndex());
        raysRoot.GetComponent<RectTransform>().position = centerWorldPos;
        for (int i = 0; i < rayCount; i++)
        {
            GameObject rayGO = new GameObject("UltimateUnlockRay", typeof(RectTransform));
            rayGO.transform.SetParent(raysRoot.transform, false);
            RectTransform ray = rayGO.GetComponent<RectTransform>();
            // Bottom-centre pivot, so each ray starts at the burst centre and the Y-scale pulse
            // lengthens it outward only.
            ray.pivot = new Vector2(0.5f, 0f);
            ray.anchorMin = ray.anchorMax = new Vector2(0.5f, 0.5f);
            ray.sizeDelta = new Vector2(7f, 120f);
            ray.anchoredPosition = Vector2.zero;
            // 360 / 16 = 22.5° between neighbouring rays.
            ray.localRotation = Quaternion.Euler(0f, 0f, (360f / rayCount) * i);
            Image rayImg = rayGO.AddComponent<Image>();
            rayImg.color = new Color(1f, 0.92f, 0.5f, 0f);
            rayImg.raycastTarget = false;
            rayPieces.Add(ray);
        }
        Coroutine raysRoutine = StartCoroutine(AnimateUnlockSunRays(raysRoot.transform, rayPieces));

        // Fly-in name + description (child of board.root, above the dark layer).
        // Houses up to two lines: character name + (optional) passive description.
        CpuOpponent opponent = Singleton<StoryModeManager>.Instance != null
            ? Singleton<StoryModeManager>.Instance.CurrentLevel?.opponent
            : null;
        (string name, string description) = opponent != null
            ? opponent.UltimateTooltip
            : ("ULTIMATE", "");

        // Inherit the current game's HUD font so the ultimate-unlock overlay
        // matches the score/name text style.
        TMP_FontAsset sourceFont = gameOverText != null ? gameOverText.font : null;

        GameObject MakeText(string text, float offsetY, float fontSize, Color color)
        {
            GameObject go = new GameObject("UltimateUnlockText", typeof(RectTransform));
            go.transform.SetParent(board.root, false);
            go.transform.SetAsLastSibling();
            RectTransform tRT = go.GetComponent<RectTransform>();
            tRT.sizeDelta = new Vector2(900, 80);
            tRT.position = centerWorldPos + new Vector3(0f, offsetY, 0f);
            TextMeshProUGUI tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.fontSize = fontSize;
            tmp.color = new Color(color.r, color.g, color.b, 0f); // start invisible for fade
            tmp.raycastTarget = false;
            if (sourceFont != null) tmp.font = sourceFont;
            return go;
        }

        GameObject nameGo = MakeText(name, -190f, 42, Color.white);
        TextMeshProUGUI nameText = nameGo.GetComponent<TextMeshProUGUI>();

        // With no description, no second line is made. Every later use of descText checks it for
        // null.
        GameObject descGo = string.IsNullOrEmpty(description)
            ? null
            : MakeText(description, -248f, 26, GameColors.Blue);
        TextMeshProUGUI descText = descGo != null ? descGo.GetComponent<TextMeshProUGUI>() : null;

        // Fade in the light name + description.
        float nameFadeDuration = 0.3f;
        float nt = 0f;
        while (nt < nameFadeDuration)
        {
            nt += GameClock.DeltaTime;
            float p = Mathf.Clamp01(nt / nameFadeDuration);
            Color n = nameText.color; n.a = p; nameText.color = n;
            if (descText != null)
            {
                Color d = descText.color; d.a = p; descText.color = d;
            }
            yield return null;
        }
        nameText.color = new Color(nameText.color.r, nameText.color.g, nameText.color.b, 1f);
        if (descText != null)
            descText.color = new Color(descText.color.r, descText.color.g, descText.color.b, 1f);

        // Two frames pass before waiting, the same grace used before the press-any-key wait.
        yield return null;
        yield return null;

        yield return WaitForContinue();

        // Tear down dynamic animation FX
        if (raysRoutine != null) StopCoroutine(raysRoutine);
        foreach (RectTransform rp in rayPieces)
            if (rp != null) Destroy(rp.gameObject);
        if (raysRoot != null) Destroy(raysRoot);
        if (nameGo != null) Destroy(nameGo);
        if (descGo != null) Destroy(descGo);

        // Phase 2: fly-out to player ultimate slot using same disappear animation as turn intro
        Vector3 flyStartPos = rt.position;
        float flyOutDuration = 0.5f;
        t = 0f;
        while (t < flyOutDuration)
        {
            t += GameClock.DeltaTime;
            float p = Mathf.Clamp01(t / flyOutDuration);
            // Quadratic ease-in, the mirror of the fly-in. For example, p = 0.5 gives 0.25, so the
            // star lingers and then accelerates into the slot.
            float eased = p * p; // quadratic ease-in for disappear

            rt.position = Vector3.Lerp(flyStartPos, targetWorldPos, eased);
            rt.localScale = Vector3.one * Mathf.Lerp(3.2f, 1f, eased);
            rt.localRotation = Quaternion.Euler(0f, 0f, Mathf.Lerp(0f, -720f, eased));

            Color curtainCol = curtainImg.color;
            curtainCol.a = Mathf.Lerp(0.75f, 0f, eased);
            curtainImg.color = curtainCol;

            Color darkCol = darkHaloImg.color;
            darkCol.a = Mathf.Lerp(1f, 0f, eased);
            darkHaloImg.color = darkCol;

            yield return null;
        }

        // Cleanup
        if (clone != null) Destroy(clone);
        if (curtain != null) Destroy(curtain);
        if (darkHalo != null) Destroy(darkHalo);

        // Sound: ultimate-received popup.
        if (audio != null && ultimateReceivedSound != null)
            audio.PlaySfxNoDedup(ultimateReceivedSound);

        // Grant ultimate to player in persistent inventory
        if (Singleton<PersistenceManager>.Instance != null)
            Singleton<PersistenceManager>.Instance.AddInventoryItem("ultimate");
        // Set only after the whole animation completes, so the cooldown refresh below sees the
        // ultimate.
        _playerHasUltimate = true;
        // Encyclopedia: record the defeated CPU's Ultimate as "seen".
        DiscoverUltimate(_cpuUltimateId);

        // Refresh the cooldown badge now that the inventory has the ultimate.
        UpdateUltimateCooldownUI();
    }

    /// <summary>Cached soft radial gradient (dark at center, transparent at edges) for the unlock overlay.</summary>
    Sprite GetRadialGradientSprite()
    {
        // Built once and reused for every later unlock.
        if (_radialGradientSprite != null) return _radialGradientSprite;
        const int texSize = 128;
        Texture2D tex = new Texture2D(texSize, texSize, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        Vector2 center = new Vector2(texSize / 2f, texSize / 2f);
        float maxDist = texSize / 2f;
        Color[] pixels = new Color[texSize * texSize];
        for (int y = 0; y < texSize; y++)
        {
            for (int x = 0; x < texSize; x++)
            {
                // Samples pixel centres, with distance normalised to the texture radius. The
                // centre gives alpha ≈ 1. The edge midpoints and the corners (≈1.41, clamped to 1)
                // give alpha 0, so the sprite never shows a hard square.
                float dist = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center) / maxDist;
                float alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(dist));
                pixels[y * texSize + x] = new Color(0f, 0f, 0f, alpha);
            }
        }
        tex.SetPixels(pixels);
        tex.Apply();
        _radialGradientSprite = Sprite.Create(tex, new Rect(0, 0, texSize, texSize), new Vector2(0.5f, 0.5f));
        return _radialGradientSprite;
    }

    /// <summary>
    /// Slowly rotates the sun-ray container and adds a per-ray pulse (scale + alpha) so the rays
    /// look like they're glowing rather than just spinning. Runs until the parent gets destroyed.
    /// </summary>
    IEnumerator AnimateUnlockSunRays(Transform raysRoot, List<RectTransform> rays)
    {
        float t = 0f;
        int count = rays.Count;
        float[] flickerSeed = new float[count];
        for (int i = 0; i < count; i++)
            flickerSeed[i] = UnityEngine.Random.Range(0f, 10f);
        while (true)
        {
            t += GameClock.DeltaTime;
            // Destroyed Unity objects compare equal to null, so tearing down the root ends this
            // loop.
            if (raysRoot == null) yield break;

            // Slow constant rotation for the whole burst (10° per second)
            raysRoot.localRotation = Quaternion.Euler(0f, 0f, t * 10f);

            for (int i = 0; i < count; i++)
            {
                // One destroyed ray ends the whole animation, not just that ray.
                if (rays[i] == null) yield break;

                Image rayImg = rays[i].GetComponent<Image>();
                if (rayImg == null) continue;

                // Two-frequency flicker; per-ray phase seed randomizes the timing.
                float flickerFast = 0.5f + 0.5f * Mathf.Sin(t * 9f + flickerSeed[i]);
                // The slow term is offset by ray index (0.35 rad apart), so a soft wave travels
                // around the circle.
                float flickerSlow = 0.5f + 0.5f * Mathf.Sin(t * 1.4f + i * 0.35f);
                // Weights add to 1, so combined stays in [0, 1] and maps onto the 0.1–0.8 alpha
                // range.
                float combined = flickerFast * 0.6f + flickerSlow * 0.4f;

                // Alpha flickers between 0.1 (deep dim, almost off) and 0.8 (peak)
                float alpha = Mathf.Lerp(0.1f, 0.8f, combined);
                Color col = rayImg.color;
                col.a = alpha;
                rayImg.color = col;

                // Length pulse driven by the same flicker
                float lenMul = Mathf.Lerp(0.7f, 1.2f, flickerFast);
                rays[i].localScale = new Vector3(1f, lenMul, 1f);
            }

            yield return null;
        }
    }

    IEnumerator PlayGameOverSequence()
    {
        // Equal scores pick the draw banner.
        Image messageImage = playerScore > cpuScore ? messageWinImage
            : (cpuScore > playerScore ? messageLoseImage : messageDrawImage);

        // Hide SCORE text during animation
        if (gameOverText != null)
            gameOverText.alpha = 0f;

        if (pressAnyKeyText != null)
        {
            pressAnyKeyText.alpha = 0f;
            pressAnyKeyText.gameObject.SetActive(false);
        }

        // Passes false so in-flight transient VFX survive this reset; step 2 below waits for them
        // to finish rather than cutting them off.
        ResetAllGameOverLinesVisibility(false);

        // 1. Pause after last move
        yield return SkippablePause(pauseAfterLastMove);

        // 2. Wait for transient VFX to finish (flying numbers, score delta)
        yield return WaitForTransientVfx(3f);

        // 3. Board scale down
        yield return AnimateBoardScaleDown();

        // 4. Message fly-in (WIN/LOSE/DRAW)
        if (messageImage != null)
            yield return PlayMessageFlyIn(messageImage);

        // 5. Pause before the outro dialogue
        yield return SkippablePause(pauseBeforeOutroDialogue);

        // 6. Hand over to the story outro and wait until its dialogue closes.
        OnGameOverRevealComplete?.Invoke(playerScore > cpuScore);
        while (outroDialogueShowing) yield return null;

        // --- Story-mode unlock sequence (should happen BEFORE showing the score text) ---
        CpuOpponent currentOpponentForGameOver = Singleton<StoryModeManager>.Instance != null
            ? Singleton<StoryModeManager>.Instance.CurrentLevel?.opponent
            : null;
        // Granted only outside replay, on a strict win, when the opponent says it grants its
        // ultimate. This happens after the outro and before the score text appears.
        if (!replayMode &&
            playerScore > cpuScore &&
            currentOpponentForGameOver != null &&
            currentOpponentForGameOver.WillGrantUltimateToPlayer())
        {
            yield return PlayUltimateUnlockSequence();
        }

        if (gameOverText != null)
        {
            gameOverText.gameObject.SetActive(true);
            gameOverText.alpha = 1f;
        }

        // Hide TURN text before the count-up
        if (turnText != null)
            turnText.gameObject.SetActive(false);

        // 8. Count-up
        yield return AnimateGameOverScoreCountUp();
        yield return AnimateExtraGameOverLines();

        // 10. Press any key
        if (pressAnyKeyText != null)
        {
            pressAnyKeyText.gameObject.SetActive(true);
            pressAnyKeyText.alpha = 1f;
            StartCoroutine(PulsePressAnyKey());
        }

        // Two-frame grace so a leftover press is not treated as "continue".
        yield return null;
        yield return null;

        yield return WaitForContinue();

        bool isTestLevel =
            Singleton<StoryModeManager>.Instance != null &&
            Singleton<StoryModeManager>.Instance.IsTestLevelActive;

        // 11. Board scale down (already did before count-up, so this is a no-op if already done)
        yield return AnimateBoardScaleDown();

        // 12. Score lines slide down + fade
        yield return AnimateGameOverScoreSlideDownAndFade();

        // 13. Message fly-out (WIN/LOSE)
        if (messageImage != null)
            yield return PlayMessageFlyOut(messageImage);

        // Runs before the branch, so every path below (test level, story end, replay, new game)
        // gets cleanup first.
        OnGameOverCleanup?.Invoke(isTestLevel);

        bool concludeActiveStoryRun =
            Singleton<StoryModeManager>.Instance != null &&
            Singleton<StoryModeManager>.Instance.JustEndedStoryRun;

        // Precedence is test level, then a just-ended story run, then replay, then a plain new
        // game.
        if (isTestLevel)
            OnTestLevelFinished?.Invoke();
        else if (concludeActiveStoryRun)
        {
            // The flag is cleared before raising the event, so the next game over does not end the
            // story run again.
            Singleton<StoryModeManager>.Instance.ClearJustEndedStoryRun();
            OnStoryRunFinished?.Invoke();
        }
        else if (replayMode && ReplayDriver != null)
        {
            // 14. Replay: carry scores into the next level, or finish the replay.
            if (ReplayDriver.HasNextLevel)
            {
                // Must come before NewGame so the carried-over scores are not zeroed by the HUD
                // reset.
                SuppressNextHudScoreReset();
                ReplayDriver.PrepareNextLevel();
                NewGame();
            }
            else
            {
                // On the last replay level, no new game is started here.
                ReplayDriver.NotifyReplayFinished();
            }
        }
        else
        {
            NewGame();
        }
    }

    /// <summary>
    /// Fires at the end of the GameOver sequence when a story run has just ended.
    /// </summary>
    public event System.Action OnStoryRunFinished;

    /// <summary>
    /// True when at least one cell of the rows × columns grid is not marked in taken.
    /// </summary>
    bool AnyTileLeftOnBoard()
    {
        if (taken == null)
            return false;
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < columns; c++)
            {
                if (!taken[r, c])
                    return true;
            }
        }
        return false;
    }

    IEnumerator AnimateBoardScaleDown()
    {
        if (board == null) yield break;
        // Already shrunk/hidden for the reveal — avoids snapping board.root back from zero
        // if a second caller runs this animation.
        if (board.localScale.x <= 0.06f) yield break;
        RaiseBoardTransition();
        // Returns true as soon as one cell is not marked taken. A null grid counts as empty, so
        // the board is hidden instantly with no animation.
        if (!AnyTileLeftOnBoard())
        {
            // Endgame: no point in animating an empty grid.
            // Hide the whole board instantly so the reveal doesn't compete for attention.
            board.localScale = Vector3.zero;
            board.localRotation = Quaternion.identity;
            yield break;
        }
        var curLevel = Singleton<StoryModeManager>.Instance != null
            ? Singleton<StoryModeManager>.Instance.CurrentLevel
            : null;
        var style = curLevel != null
            ? curLevel.boardIntroStyle
            : LevelData.BoardIntroStyle.Windmill;
        float elapsed = 0f;
        while (elapsed < boardScaleDownDuration)
        {
            elapsed += GameClock.DeltaTime;
            float eatT = Mathf.Clamp01(elapsed / boardScaleDownDuration);
            float eaten = Mathf.SmoothStep(0f, 1f, eatT);
            board.localScale = Vector3.one * Mathf.Lerp(1f, 0.05f, eaten);
            if (style == LevelData.BoardIntroStyle.Windmill)
            {
                float angle = Mathf.Lerp(0f, 720f, eaten);
                board.localRotation = Quaternion.Euler(0f, 0f, angle);
            }
            else
            {
                // Y-flip: spins the panel 180° around its Y axis while collapsing.
                float angleY = Mathf.Lerp(0f, 180f, eaten);
                board.localRotation = Quaternion.Euler(0f, angleY, 0f);
            }
            yield return null;
        }

        board.localScale = Vector3.zero;
        board.localRotation = Quaternion.identity;
    }

    IEnumerator PlayRevealLine(RectTransform messageRT)
    {
        if (gameOverRevealLine == null) yield break;

        gameOverRevealLine.gameObject.SetActive(true);

        Vector2 restPos = gameOverRevealLine.anchoredPosition;
        // The line starts 800 units to the right of its rest spot and slides left while growing.
        float startX = restPos.x + 800f;
        // The final height is 85% of the banner's height. For example, a 200-unit banner gives a
        // 170-unit line.
        float targetHeight = messageRT.sizeDelta.y * 0.85f;

        // Start collapsed (height = 0) at right edge
        gameOverRevealLine.sizeDelta = new Vector2(gameOverRevealLine.sizeDelta.x, 0f);

        float elapsed = 0f;

        while (elapsed < revealLineDuration)
        {
            elapsed += GameClock.DeltaTime;
            float progress = Mathf.Clamp01(elapsed / revealLineDuration);
            float eased = Mathf.SmoothStep(0f, 1f, progress);

            gameOverRevealLine.anchoredPosition = new Vector2(
                Mathf.Lerp(startX, restPos.x, eased),
                restPos.y
            );

            gameOverRevealLine.sizeDelta = new Vector2(
                gameOverRevealLine.sizeDelta.x,
                Mathf.Lerp(0f, targetHeight, eased)
            );

            yield return null;
        }

        gameOverRevealLine.anchoredPosition = restPos;
        gameOverRevealLine.sizeDelta = new Vector2(gameOverRevealLine.sizeDelta.x, targetHeight);
    }

    IEnumerator PlayMessageFlyIn(Image messageImage)
    {
        RectTransform rt = messageImage.rectTransform;
        Vector2 restPos = rt.anchoredPosition;
        // Starts 700 units above rest, then overshoots by messageOvershoot before settling.
        float startY = restPos.y + 700f;
        float overshootY = restPos.y + messageOvershoot;

        Vector2 startPos = new Vector2(restPos.x, startY);
        Vector2 overshootPos = new Vector2(restPos.x, overshootY);

        // Start at offscreen
        rt.anchoredPosition = startPos;
        messageImage.gameObject.SetActive(true);

        // Ensure alpha is 1
        Color c = messageImage.color;
        c.a = 1f;
        messageImage.color = c;

        // The flight is split 70/30 between the drop and the settle. For example, a 1 s flight
        // gives 0.7 s and 0.3 s.
        float phase1 = messageFlyDuration * 0.7f;
        float elapsed = 0f;

        // Phase 1: fly from top to overshoot position
        while (elapsed < phase1)
        {
            elapsed += GameClock.DeltaTime;
            float p = Mathf.Clamp01(elapsed / phase1);
            float eased = Mathf.SmoothStep(0f, 1f, p);
            rt.anchoredPosition = Vector2.Lerp(startPos, overshootPos, eased);
            yield return null;
        }

        float phase2 = messageFlyDuration * 0.3f;
        elapsed = 0f;

        // Phase 2: settle from overshoot to rest position
        while (elapsed < phase2)
        {
            elapsed += GameClock.DeltaTime;
            float p = Mathf.Clamp01(elapsed / phase2);
            float eased = Mathf.SmoothStep(0f, 1f, p);
            rt.anchoredPosition = Vector2.Lerp(overshootPos, restPos, eased);
            yield return null;
        }

        // Snaps exactly to rest before the wiggle records it as its rest pose. Otherwise a
        // last-frame residue would become the wiggle's centre.
        rt.anchoredPosition = restPos;
        StartMessageWiggle(rt);
    }

    /// <summary>
    /// Records the banner's current position, scale and rotation as the pose the wiggle loop moves
    /// around, then starts that loop.
    /// </summary>
    void StartMessageWiggle(RectTransform rt)
    {
        // Stops any running wiggle first, so two loops never drive the same banner.
        StopMessageWiggle();
        if (rt == null) return;
        _messageWiggleTarget = rt;
        _messageWiggleRestPos = rt.anchoredPosition;
        _messageWiggleRestScale = rt.localScale;
        _messageWiggleRestRotation = rt.localRotation;
        _messageWiggleRoutine = StartCoroutine(MessageWiggleLoop(rt));
    }
}
