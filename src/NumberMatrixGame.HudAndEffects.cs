/*
 * Drives the match's HUD, audio and visual effects. UpdateUI repaints the cells, flash panels,
 * cursor style and turn texts from shared turn state: gameOver, _turnPhase, currentIsPlayer and
 * the current row and column. EndGame freezes the match once and stops this component's
 * coroutines. It then picks win, lose or draw audio and either hands off to the replay bonus flow
 * or raises OnGameEnded and starts the game-over sequence. The coroutines animate a captured
 * number flying to its score badge, score count-ups, the hi-score stamp with its endless wiggle,
 * and the teleport and TNT effects; their frame loops advance by GameClock.DeltaTime, so a zero
 * delta holds them in place.
 */
using System;
using System.Collections;
using MelvaRex;
using MelvaRex.Utils;
using MelvaRex.Utils.Debug;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class NumberMatrixGame : MonoBehaviour
{
    /// <summary>
    /// Recomputes every HUD element from current state rather than applying changes, so callers
    /// only need to update state first, and calling it twice is harmless.
    /// </summary>
    public void UpdateUI()
    {
        // Cells
        if (cells != null)
        {
            // Skipped entirely while cells is null; rows and columns must match the array's
            // dimensions.
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    // A cell is active only while play is live (not over, not in the intro phase)
                    // and it lies on the line the current turn moves along. For example, on a
                    // horizontal turn with currentRow 2, every cell of row 2 is active.
                    bool isActive = !gameOver && _turnPhase != TurnPhase.Intro && IsActiveCell(row, column);
                    // Ownership and whose turn it is are passed along too, so the cell can style
                    // itself for the player or the CPU.
                    cells[row, column].SetState(taken[row, column], isActive, currentIsPlayer);
                }
            }
        }

        // Score flash panels
        if (playerFlash != null)
        {
            // Only one panel flashes while the game runs: the player's on the player's turn, the
            // CPU's otherwise. Both stop once gameOver is set.
            playerFlash.SetFlashActive(currentIsPlayer && !gameOver);
        }
        if (cpuFlash != null)
        {
            cpuFlash.SetFlashActive(!currentIsPlayer && !gameOver);
        }

        // Cursor color style (each player's value can differ)
        ApplyCursorColorStyle(currentIsPlayer ? playerCursorStyle : cpuCursorStyle);

        // CPU display row
        if (cpuText != null)
        {
            cpuText.text = BuildCpuDisplayText();
        }

        // Turn / game over texts
        if (turnText != null)
        {
            // Texts are resolved through the localization singleton on every repaint, so they
            // follow the current language at each call.
            LocalizationManager locMgr = Singleton<LocalizationManager>.Instance;
            if (gameOver)
            {
                // gameOver is tested first, so it takes precedence over the intro phase if both
                // hold.
                turnText.text = locMgr.Get("game.over");
            }
            else if (IsInIntroPhase)
            {
                turnText.text = locMgr.Get("game.warming_up");
            }
            else
            {
                // The player side uses a localized label, while the CPU shows its display name in
                // upper case. The axis word uses IsHorizontalTurn, the same test IsActiveCell
                // uses, so the text matches the highlighted line.
                string who = currentIsPlayer ? locMgr.Get("game.player_label") : cpuDisplayName.ToUpper();
                string axis = IsHorizontalTurn() ? locMgr.Get("game.axis_horizontal") : locMgr.Get("game.axis_vertical");
                // The template is filled through the named placeholders who and axis.
                turnText.text = locMgr.Get("game.turn_indicator", ("who", who), ("axis", axis));
            }
        }

        if (gameOverText != null)
        {
            // Set to an empty string whenever the game is not over, so no stale result text stays
            // visible during play.
            gameOverText.text = gameOver ? GetGameOverText() : "";
        }
    }

    private int GetBonus()
    {
        // Casts the difficulty enum to its underlying integer, so the bonus equals that member's
        // numeric value.
        return (int)difficulty;
    }

    private bool IsActiveCell(int row, int column)
    {
        // Horizontal turns activate the whole current row and vertical turns the whole current
        // column; the other coordinate is ignored.
        if (IsHorizontalTurn())
        {
            return row == currentRow;
        }
        return column == currentColumn;
    }

    /// <summary>
    /// Each side keeps its own remembered cursor cell; this moves the single shared cursor to
    /// whichever side is to play.
    /// </summary>
    private void MoveCursorToCurrentPlayerPosition()
    {
        if (currentIsPlayer)
        {
            MoveCursor(playerCursorRow, playerCursorColumn);
        }
        else
        {
            MoveCursor(cpuCursorRow, cpuCursorColumn);
        }
    }

    private void MoveCursor(int row, int column)
    {
        // Returns silently when the cursor, the grid or that cell is missing. The row and column
        // must already lie within the grid, because the cell is indexed as part of the null test.
        if (cursor == null || cells == null || cells[row, column] == null)
        {
            return;
        }
        // The cursor is handed the cell's RectTransform as a target rather than a fixed position.
        cursor.SetTarget(cells[row, column].RectTransform);
    }

    /// <summary>
    /// A null style leaves the cursor untouched. The tint is applied whenever a cursor exists, even
    /// if there is no flash component.
    /// </summary>
    private void ApplyCursorColorStyle(CursorColorStyle style)
    {
        if (style == null)
        {
            return;
        }

        if (cursor != null)
        {
            cursor.SetTintColor(style.baseColor);
        }

        if (cursorFlash == null)
        {
            return;
        }

        // Pulse sets both rest and flash colors before switching to pulse mode, and Rainbow sets
        // only speed and mode. Every other mode turns the flash off.
        switch (style.mode)
        {
            case CursorColorMode.Pulse:
                cursorFlash.SetRestColor(style.baseColor);
                cursorFlash.SetFlashColorValue(style.pulseFlashColor);
                cursorFlash.SetPulseMode();
                break;
            case CursorColorMode.Rainbow:
                cursorFlash.SetRainbowSpeedValue(style.rainbowSpeed);
                cursorFlash.SetMode(FlashColor.Mode.ContinuousRainbow);
                break;
            default:
                cursorFlash.SetOff();
                break;
        }
    }

    private void EndGame()
    {
        // This guard makes EndGame run once; later calls return before any sound, log or event.
        if (gameOver)
        {
            return;
        }

        gameOver = true;
        // Stops every coroutine started on this MonoBehaviour, including the hi-score wiggle, so
        // no running animation keeps writing to the HUD after the final repaint.
        StopAllCoroutines();
        // gameOver is already true here, so the repaint deactivates all cells, stops both flash
        // panels and fills in the result text.
        UpdateUI();
        DebugUtils.Log(
            "[NUMBER MATRIX] Game #{0} over. Final score PLAYER {1} - CPU {2}. Result: {3}",
            gameId,
            playerScore,
            cpuScore,
            playerScore > cpuScore ? "PLAYER WINS" : cpuScore > playerScore ? "CPU WINS" : "NO ONE WINS");

        // In a bonus level the outcome always counts as a player win for the sound and speech;
        // otherwise the player needs a strict lead. For example, 12–12 outside bonus mode is
        // neither a win nor a loss and reaches the draw branch.
        bool playerWon = bonusLevelMode || playerScore > cpuScore;
        if (playerWon)
        {
            PlaySound(playerWinSound);
            PlaySpeech(speechPlayerWon);
        }
        else if (cpuScore > playerScore)
        {
            PlaySound(playerLoseSound);
            PlaySpeech(speechPlayerLost);
        }
        else
        {
            PlaySound(playerDrawSound);
            PlaySpeech(speechDraw);
        }

        // Bonus levels end here without raising OnGameEnded or starting the game-over sequence.
        if (bonusLevelMode)
        {
            // During a replay, a handler set on OnReplayBonusSegmentEnded takes over. Only when
            // none is set does the replay advance to the next segment directly.
            if (replayMode && ReplayDriver != null)
            {
                // Copying the delegate into a local keeps the null test and the call on the same
                // value.
                Action onReplaySegmentEnded = OnReplayBonusSegmentEnded;
                if (onReplaySegmentEnded != null)
                {
                    onReplaySegmentEnded();
                    return;
                }
                AdvanceReplaySegment();
            }
            return;
        }

        // OnGameEnded is raised before the game-over sequence starts. The coroutine handle is kept
        // in _gameOverSequenceRoutine.
        OnGameEnded?.Invoke(playerWon);
        _gameOverSequenceRoutine = StartCoroutine(PlayGameOverSequence());
    }

    /// <summary>
    /// Follows the raw scores only. Unlike EndGame's sound choice it ignores bonusLevelMode, so a
    /// bonus level with the CPU ahead still reads as a CPU win.
    /// </summary>
    private string GetGameOverText()
    {
        LocalizationManager locMgr = Singleton<LocalizationManager>.Instance;
        if (playerScore > cpuScore)
        {
            return locMgr.Get("game.player_wins");
        }
        if (cpuScore > playerScore)
        {
            return locMgr.Get("game.cpu_wins", ("name", cpuDisplayName));
        }
        return locMgr.Get("game.no_one_wins");
    }

    /// <summary>
    /// This and the other audio helpers below do nothing when no audio component is assigned.
    /// </summary>
    private void PlaySound(AudioClip clip)
    {
        if (audio != null)
        {
            audio.PlaySfx(clip);
        }
    }

    public void PlaySpeech(AudioClip clip)
    {
        if (audio != null)
        {
            audio.PlaySpeech(clip);
        }
    }

    /// <summary>
    /// Plays an in-game CPU chatter clip on the speech bus, gated by the OpponentVoicesEnabled option.
    /// </summary>
    public void PlayInGameChatter(AudioClip clip)
    {
        if (!OptionsState.OpponentVoicesEnabled)
        {
            return;
        }
        PlaySpeech(clip);
    }

    public void StopSpeech()
    {
        if (audio != null)
        {
            audio.StopSpeech();
        }
    }

    private void StartMusic()
    {
        if (audio != null)
        {
            audio.StartMusic();
        }
    }

    private void PlayCursorMoveSound()
    {
        if (audio != null)
        {
            audio.PlayCursorMove(cursorMoveSound);
        }
    }

    /// <summary>
    /// Next HUD score reset is skipped.
    /// </summary>
    public void SuppressNextHudScoreReset()
    {
        _suppressHudScoreResetOnce = true;
    }

    /// <summary>
    /// Repaints the HUD scores from the current in-game score fields.
    /// </summary>
    public void RefreshHudScoresImmediate()
    {
        RefreshScoreTextsImmediate();
    }

    /// <summary>
    /// Directly sets the HUD score texts from the current score fields.
    /// </summary>
    private void RefreshScoreTextsImmediate()
    {
        // The player's text reads DisplayedPlayerScore, while the CPU's text reads cpuScore
        // directly.
        if (playerScoreText != null)
        {
            playerScoreText.text = DisplayedPlayerScore.ToString();
        }
        if (cpuScoreText != null)
        {
            cpuScoreText.text = cpuScore.ToString();
        }
    }

    /// <summary>
    /// Creates a flying clone of the captured number and moves it to the HUD score area,
    /// fading it out on the way.
    /// </summary>
    /// <param name="startDelay">Seconds to wait before the fly animation starts.</param>
    /// <param name="onArrived">Invoked (once) when the clone reaches the HUD score area.</param>
    private IEnumerator AnimateNumberFlyToScore(NumberMatrixCell cell, bool wasPlayer, int value, float duration, float startDelay = 0f, Action onArrived = null)
    {
        // The destination badge depends on which side captured the number.
        TMP_Text targetText = wasPlayer ? playerScoreText : cpuScoreText;
        // Without a badge, a cell or a board there is nothing to fly. The delay is still honored,
        // onArrived fires, and then the score counts up in place. If the badge is the missing
        // piece, that count-up exits at once.
        if (targetText == null || cell == null || board == null)
        {
            if (startDelay > 0f)
            {
                yield return new WaitForGameSeconds(startDelay);
            }
            // Counts from the score currently shown. For example, a displayed 40 with value 5
            // counts from 40 to 45 over duration.
            int fallbackStart = wasPlayer ? DisplayedPlayerScore : cpuScore;
            onArrived?.Invoke();
            yield return AnimateScoreCountUp(targetText, fallbackStart, fallbackStart + value, duration);
            yield break;
        }

        // Fly the number on the overlay layer so it never hides behind the score badges
        RectTransform flyLayer = FlyLayer;

        // The clone lives under FlyLayer and is tracked in _flyClones for as long as it exists.
        GameObject clone = cell.CreateNumberFlyClone(flyLayer);
        _flyClones.Add(clone);

        // The bonus icon is cleared at once, before any start delay.
        cell.SetBonusIcon(null);

        RectTransform cloneRT = clone.GetComponent<RectTransform>();
        Graphic[] cloneGraphics = clone.GetComponentsInChildren<Graphic>();
        // Both endpoints are read before the delay, so the flight aims at where the badge was at
        // this moment.
        Vector3 startPos = cloneRT.position;
        Vector3 endPos = targetText.rectTransform.position;

        if (startDelay > 0f)
        {
            yield return new WaitForGameSeconds(startDelay);
        }

        // Tiny "pop" scale-up at the start so the player notices the capture.
        float popDuration = 0.1f;
        // The pop lasts a fixed 0.1 s whatever duration is. For example, popT 0.3 gives Lerp(0.6,
        // 1.25, 0.5) = 0.925, and popT 0.8 gives Lerp(1.25, 1, 0.5) = 1.125.
        float popElapsed = 0f;
        while (popElapsed < popDuration)
        {
            popElapsed += GameClock.DeltaTime;
            float popT = Mathf.Clamp01(popElapsed / popDuration);
            // A quick overshoot then settle: scale 0.6 → 1.25 → 1 across the pop window.
            float popScale = popT < 0.6f
                ? Mathf.Lerp(0.6f, 1.25f, popT / 0.6f)
                : Mathf.Lerp(1.25f, 1.0f, (popT - 0.6f) / 0.4f);
            // The clone is pinned to its start position on every pop frame.
            cloneRT.position = startPos;
            cloneRT.localScale = Vector3.one * popScale;
            yield return null;
        }
        cloneRT.localScale = Vector3.one;

        // Travel takes 55% of duration. With duration 1 s the flight lasts 0.55 s, after any start
        // delay and the 0.1 s pop.
        float flyDuration = duration * 0.55f;
        float elapsed = 0f;
        while (elapsed < flyDuration)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / flyDuration);
            // The curve 6t^5 - 15t^4 + 10t^3 starts and ends at zero speed; t 0.5 gives 0.5.
            float ease = t * t * t * (t * (t * 6f - 15f) + 10f); // smootherstep

            cloneRT.position = Vector3.Lerp(startPos, endPos, ease);
            // The clone shrinks from full size to 30% along the way.
            cloneRT.localScale = Vector3.one * Mathf.Lerp(1.0f, 0.3f, ease);

            // Keep all badge graphics visible until 60% of the travel path is complete,
            // then fade the whole clone out over the final 40% — so the x2 badge never disappears independently mid-flight.
            float fadeStart = 0.6f;
            // The fade uses raw t, not the eased value. For example, t 0.8 gives fadeT 0.5 and
            // alpha 1 - SmoothStep(0.5) = 0.5, while any t up to 0.6 keeps alpha at 1.
            float fadeT = Mathf.Clamp01((t - fadeStart) / (1f - fadeStart));
            float alpha = 1f - Mathf.SmoothStep(0f, 1f, fadeT);
            // Every graphic in the clone gets the same alpha, replacing whatever alpha it had.
            for (int i = 0; i < cloneGraphics.Length; i++)
            {
                Color c = cloneGraphics[i].color;
                c.a = alpha;
                cloneGraphics[i].color = c;
            }
            yield return null;
        }

        // The clone leaves _flyClones before it is destroyed, and onArrived runs after that. No
        // count-up is started on this path.
        _flyClones.Remove(clone);
        Destroy(clone);

        onArrived?.Invoke();
    }

    private IEnumerator AnimateScoreCountUp(TMP_Text text, int fromValue, int toValue, float duration)
    {
        if (text == null)
        {
            yield break;
        }

        // A zero or negative duration, or an unchanged value, writes the final number at once.
        if (duration <= 0f || fromValue == toValue)
        {
            text.text = toValue.ToString();
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            // For example, counting 10 to 15 over 1 s shows Lerp 12 at t 0.4, so 12 is displayed.
            int value = Mathf.RoundToInt(Mathf.Lerp(fromValue, toValue, t));
            text.text = value.ToString();
            yield return null;
        }

        // Writes the exact target once the loop ends.
        text.text = toValue.ToString();
    }

    private IEnumerator AnimateHiScoreStamp()
    {
        if (hiScoreImage == null)
        {
            yield break;
        }

        RectTransform rt = hiScoreImage.GetComponent<RectTransform>();
        // The image is activated before its pose is set, so its first visible frame shows it at
        // 2.5x scale and a 25° tilt.
        hiScoreImage.SetActive(true);

        // Sound
        if (audio != null && hiScoreStampSound != null)
        {
            audio.PlaySfxNoDedup(hiScoreStampSound, 1f);
        }

        Vector3 targetScale = Vector3.one;
        float targetRotation = -8.0f; // Stamp lands at a slightly tilted angle

        Vector3 startScale = targetScale * 2.5f;
        float startRotation = 25.0f;

        rt.localScale = startScale;
        rt.localRotation = Quaternion.Euler(0, 0, startRotation);

        float duration = 0.35f;
        float elapsed = 0f;

        bool playedImpactTick = false;

        while (elapsed < duration)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);

            // Ease-out shrink with a slight bounce
            float easeOutBack = 1f - Mathf.Pow(1f - t, 3f);
            float overshoot = Mathf.Sin(t * Mathf.PI) * 0.15f * (1f - t);

            // Despite its name, easeOutBack is a cubic ease-out. The bounce comes from overshoot,
            // a sine hump that is zero at both ends. For example, at t 0.5 the ease is 0.875, the
            // scale is Lerp(2.5, 1, 0.875) + 0.075 = 1.2625, and the rotation is Lerp(25, -8,
            // 0.875) = -3.875°.
            rt.localScale = Vector3.Lerp(startScale, targetScale, easeOutBack) + (Vector3.one * overshoot);
            rt.localRotation = Quaternion.Euler(0, 0, Mathf.Lerp(startRotation, targetRotation, easeOutBack));

            // Play the impact tick once, on the first advancing frame.
            if (!playedImpactTick && GameClock.DeltaTime > 0f)
            {
                // Waiting for a nonzero DeltaTime keeps a paused clock from firing the tick, and
                // the flag limits it to one tick per stamp.
                playedImpactTick = true;
                if (audio != null && scoreCountTickSound != null)
                {
                    audio.PlaySfxNoDedup(scoreCountTickSound, 0.7f);
                }
            }

            yield return null;
        }

        rt.localScale = targetScale;
        rt.localRotation = Quaternion.Euler(0, 0, targetRotation);

        // Stamp has landed — start the continuous wiggle as its own coroutine.
        if (_hiScoreWiggleRoutine != null)
        {
            // Any earlier wiggle is stopped first, so two loops never drive the same transform.
            StopCoroutine(_hiScoreWiggleRoutine);
        }
        _hiScoreWiggleRoutine = StartCoroutine(HiScoreWiggleLoop(rt, targetScale, targetRotation));
    }

    /// <summary>
    /// A gentle position/rotation/scale wobble around the stamp's landing pose that never stops on its own.
    /// </summary>
    private IEnumerator HiScoreWiggleLoop(RectTransform rt, Vector3 baseScale, float baseRotation)
    {
        // The bob is measured from the anchored position at loop start. The loop has no exit and
        // runs until stopped through _hiScoreWiggleRoutine or StopAllCoroutines.
        Vector2 basePos = rt.anchoredPosition;
        float t = 0f;
        while (true)
        {
            t += GameClock.DeltaTime;

            // Rotation rocks a few degrees around the landing angle.
            float wiggleRotation = Mathf.Sin(t * 2.2f) * 6f;
            rt.localRotation = Quaternion.Euler(0, 0, baseRotation + wiggleRotation);

            // Vertical bob.
            float wigglePosition = Mathf.Abs(Mathf.Sin(t * 3.7f)) * 6f;
            rt.anchoredPosition = basePos + new Vector2(0f, wigglePosition);

            // Subtle squash.
            float squash = 1f - (wigglePosition / 6f) * 0.06f;
            // squash goes from 1 to 0.94 as the bob rises from 0 to 6, and x scales by 2 - squash.
            // At the top of a bob the stamp is 1.06 times as wide and 0.94 times as tall as its
            // base scale.
            rt.localScale = new Vector3(baseScale.x * (2f - squash), baseScale.y * squash, baseScale.z);

            yield return null;
        }
    }

    private void SpawnBombParticles(Vector3 worldPosition)
    {
        if (board == null)
        {
            return;
        }

        Sprite particleSprite = bombParticleCircleSprite;

        // The flash, ring, particles and smoke all share the same circle sprite and start in the
        // same frame.
        StartVfx(AnimateBombFlash(worldPosition, particleSprite));
        StartVfx(AnimateShockwaveRing(worldPosition, particleSprite));

        const int particleCount = 20;
        for (int i = 0; i < particleCount; i++)
        {
            GameObject particleObject = new GameObject("BombParticle", typeof(RectTransform));
            // Parented with worldPositionStays false, then moved to the blast point in world
            // space.
            particleObject.transform.SetParent(board, false);
            RectTransform particleRefRect = particleObject.GetComponent<RectTransform>();
            particleRefRect.position = worldPosition;

            float size = UnityEngine.Random.Range(10f, 20f);
            particleRefRect.sizeDelta = new Vector2(size, size);

            Image particleImage = particleObject.AddComponent<Image>();
            particleImage.sprite = particleSprite;
            // Random.Range over ints excludes the upper bound, so it picks an entry within
            // bombParticleColors.
            particleImage.color = bombParticleColors[UnityEngine.Random.Range(0, bombParticleColors.Length)];
            particleImage.raycastTarget = false;

            // The 20 particles are spread 18° apart with ±12° jitter. For example, i 5 aims
            // somewhere between 78° and 102°.
            float baseAngle = (360f / particleCount) * i + UnityEngine.Random.Range(-12f, 12f);
            float speed = UnityEngine.Random.Range(70f, 150f);
            Vector2 particleDirection = new Vector2(Mathf.Cos(baseAngle * Mathf.Deg2Rad), Mathf.Sin(baseAngle * Mathf.Deg2Rad));

            // The velocity is the unit direction times a speed between 70 and 150.
            StartVfx(AnimateBombParticle(particleRefRect, particleImage, particleDirection * speed));
        }

        StartVfx(SpawnBombSmoke(worldPosition, particleSprite));
    }

    /// <summary>
    /// Read from Sounds on every access.
    /// </summary>
    private AudioClip teleportCollapseSound => Sounds.teleportCollapse;

    /// <summary>
    /// Dispatches the collapse animation for a teleportation: the bomb particle burst and sound for
    /// CPU-triggered teleports, and a lighter effect (expanding ring + thin sparks) for player-triggered ones.
    /// </summary>
    private void PlayTeleportCollapseEffect(int row, int column, bool byPlayer)
    {
        if (board == null || cells == null)
        {
            return;
        }

        NumberMatrixCell cell = cells[row, column];
        if (cell == null)
        {
            return;
        }

        // CPU teleports reuse the full bomb burst and sound and return here. Only player teleports
        // reach the lighter ring and sparks below.
        if (!byPlayer)
        {
            SpawnBombParticles(cell.RectTransform.position);
            if (audio != null && teleportCollapseSound != null)
            {
                audio.PlaySfxNoDedup(teleportCollapseSound, 0.7f);
            }
            return;
        }

        // The smaller cell side sets the effect's scale. The origin is converted to board-local
        // space because the ring and sparks are parented to board and placed with localPosition.
        float collapseSize = Mathf.Min(cell.RectTransform.rect.width, cell.RectTransform.rect.height);
        Vector3 originLocal = board.InverseTransformPoint(cell.RectTransform.position);
        StartVfx(AnimateTeleportCollapseRing(originLocal, collapseSize));

        // A negative spark count yields no sparks, and the angle divisor is at least 1. For
        // example, 8 sparks are spaced 45° apart with ±12° jitter.
        for (int i = 0; i < Mathf.Max(0, teleportCollapseSparks); i++)
        {
            float baseAngle = (360f / Mathf.Max(1, teleportCollapseSparks)) * i + UnityEngine.Random.Range(-12f, 12f);
            StartVfx(AnimateTeleportCollapseSpark(originLocal, baseAngle, collapseSize));
        }
    }

    private IEnumerator AnimateTeleportCollapseRing(Vector3 originLocal, float cellSize)
    {
        GameObject ringObject = new GameObject("TeleportCollapseRing", typeof(RectTransform));
        ringObject.transform.SetParent(board, false);
        RectTransform rt = ringObject.GetComponent<RectTransform>();
        rt.localPosition = originLocal;

        Image img = ringObject.AddComponent<Image>();
        img.sprite = BonusIdleAnimation.SwirlSprite();
        img.raycastTarget = false;

        // Duration has a 0.05 s floor, and the ring grows to at least 20% of the cell.
        float duration = Mathf.Max(0.05f, teleportCollapseDuration);
        float maxSize = cellSize * Mathf.Max(0.2f, teleportCollapseRingScale);

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);

            // Ease out — expands fast, then settles
            float easedT = 1f - (1f - t) * (1f - t);

            // The ring grows from a quarter cell to maxSize with an ease-out while turning 540° in
            // total. At t 0.5 the eased value is 0.75.
            rt.sizeDelta = Vector2.one * Mathf.Lerp(cellSize * 0.25f, maxSize, easedT);
            rt.localRotation = Quaternion.Euler(0f, 0f, easedT * 540f);

            Color imgColor = teleportCollapseColor;
            // Alpha falls with (1 - t)^2, leaving a quarter of the color's alpha at t 0.5.
            img.color = new Color(imgColor.r, imgColor.g, imgColor.b, imgColor.a * (1f - t) * (1f - t));

            yield return null;
        }

        if (rt != null)
        {
            Destroy(rt.gameObject);
        }
    }

    private IEnumerator AnimateTeleportCollapseSpark(Vector3 originLocal, float angleDeg, float cellSize)
    {
        GameObject sparkObject = new GameObject("TeleportCollapseSpark", typeof(RectTransform));
        sparkObject.transform.SetParent(board, false);
        RectTransform rt = sparkObject.GetComponent<RectTransform>();

        Image img = sparkObject.AddComponent<Image>();
        img.sprite = bombParticleCircleSprite;
        img.raycastTarget = false;

        float rad = angleDeg * Mathf.Deg2Rad;
        Vector3 dir = new Vector3(Mathf.Cos(rad), Mathf.Sin(rad), 0f);
        // Each spark randomizes its distance (0.6–1.3 cells), its size (8–16% of a cell) and its
        // lifetime (60–100% of teleportCollapseDuration, with a 0.05 s floor).
        float distance = cellSize * UnityEngine.Random.Range(0.6f, 1.3f);
        float size = cellSize * UnityEngine.Random.Range(0.08f, 0.16f);
        float duration = Mathf.Max(0.05f, teleportCollapseDuration * UnityEngine.Random.Range(0.6f, 1f));

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float easedT = 1f - (1f - t) * (1f - t);

            rt.localPosition = originLocal + dir * distance * easedT;
            // Each spark shrinks to 30% of its size and fades linearly as it flies out.
            rt.sizeDelta = Vector2.one * size * (1f - t * 0.7f);

            Color imgColor = teleportCollapseColor;
            img.color = new Color(imgColor.r, imgColor.g, imgColor.b, imgColor.a * (1f - t));

            yield return null;
        }

        if (rt != null)
        {
            Destroy(rt.gameObject);
        }
    }

    /// <summary>
    /// Spawns the "traveling wave" flames that start from the TNT's cell and travel outward in each of 4 axial directions simultaneously until they reach the board edge.
    /// Flame thickness scales proportionally to the cell size (tntFlameThicknessRatio).
    /// </summary>
    private void SpawnTntCrossFlames(int bombRow, int bombColumn)
    {
        if (board == null || cells == null)
        {
            return;
        }

        NumberMatrixCell bombCell = cells[bombRow, bombColumn];
        if (bombCell == null)
        {
            return;
        }

        float cellSize = Mathf.Min(bombCell.RectTransform.rect.width, bombCell.RectTransform.rect.height);
        // Thickness has a 4-unit floor. For example, with ratio 0.1 a 60-wide cell gets 6, but a
        // 30-wide cell gets 4 rather than 3.
        float thickness = Mathf.Max(4f, cellSize * tntFlameThicknessRatio);
        Vector3 originLocal = board.InverseTransformPoint(bombCell.RectTransform.position);

        // Each entry is (row step, column step): x moves through rows and y through columns.
        Vector2Int[] directions = new Vector2Int[]
        {
            new Vector2Int(-1, 0), new Vector2Int(1, 0), new Vector2Int(0, -1), new Vector2Int(0, 1)
        };

        foreach (Vector2Int dir in directions)
        {
            int endRow = bombRow;
            int endColumn = bombColumn;
            // Walks outward until it leaves the grid, so end holds the last in-bounds cell. On a
            // 5×5 board a bomb at (2,0) ends at (0,0), (4,0) and (2,4); the leftward arm stays on
            // the bomb and is skipped.
            for (int step = 1;; step++)
            {
                int row = bombRow + dir.x * step;
                int column = bombColumn + dir.y * step;
                if (row < 0 || row >= rows || column < 0 || column >= columns)
                {
                    break;
                }
                endRow = row;
                endColumn = column;
            }

            if (endRow == bombRow && endColumn == bombColumn)
            {
                continue;
            }

            NumberMatrixCell endCell = cells[endRow, endColumn];
            if (endCell == null)
            {
                continue;
            }

            Vector3 endLocal = board.InverseTransformPoint(endCell.RectTransform.position);
            // Each arm runs as its own effect, so all arms grow at the same time.
            StartVfx(AnimateTntFlameArm(originLocal, endLocal, thickness, cellSize));
        }
    }

    /// <summary>
    /// A long brush stroke made of randomized blobs that grows progressively (like a "traveling wave")
    /// from the TNT center towards the edge, extending half a cell past the last cell,
    /// with a trail of sparks flying off as it spreads.
    /// </summary>
    private IEnumerator AnimateTntFlameArm(Vector3 originLocal, Vector3 endLocal, float thickness, float cellSize)
    {
        Vector3 delta = endLocal - originLocal;
        // The arm reaches half a cell past the edge cell's center.
        float length = delta.magnitude + cellSize * 0.5f;
        if (length <= 0.01f)
        {
            yield break;
        }

        float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;

        // Single straight rectangle through the row/column from bomb center to edge.
        GameObject rootObject = new GameObject("TntFlameArm", typeof(RectTransform));
        rootObject.transform.SetParent(board, false);
        RectTransform rootRt = rootObject.GetComponent<RectTransform>();
        // With the pivot at the left middle, width growth extends from the bomb outward along the
        // rotated axis.
        rootRt.pivot = new Vector2(0f, 0.5f);
        rootRt.localPosition = originLocal;
        rootRt.localRotation = Quaternion.Euler(0f, 0f, angle);
        rootRt.sizeDelta = new Vector2(0f, thickness);

        Image rootImage = rootObject.AddComponent<Image>();
        // A null sprite makes the Image a plain solid rectangle in its color.
        rootImage.sprite = null;
        rootImage.raycastTarget = false;
        rootImage.color = new Color(1f, 0.97f, 0.8f, 1f);

        float coreThickness = thickness * 0.4f;
        // The spine is drawn at 40% of thickness, replacing the size set above before the first
        // frame.
        rootRt.sizeDelta = new Vector2(0f, coreThickness);
        Vector3 dirNormalized = delta.normalized;

        float elapsed = 0f;
        float shoot = Mathf.Max(0.01f, tntFlameShootDuration);
        int sparksSpawned = 0;
        int blobsSpawned = 0;

        // Spawn blobs matching the spine length progress
        int blobCount = Mathf.Max(3, Mathf.RoundToInt(length / Mathf.Max(1f, thickness * 0.7f)));

        // blobCount is at least 3. For example, length 300 and thickness 20 give 300 / 14 ≈ 21.4,
        // so 21 blobs.
        while (elapsed < shoot)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / shoot);
            float easedT = 1f - (1f - t) * (1f - t);
            
            // The spine's length follows the eased progress.
            rootRt.sizeDelta = new Vector2(length * easedT, coreThickness);

            // Spawn blobs matching current spine growth progress
            int blobsDesired = Mathf.RoundToInt(blobCount * easedT);
            // Blobs sit at slot centers, (k + 0.5) / blobCount of the length. The last frame has t
            // 1, so all blobCount blobs spawn by the end of the shoot phase even on one long
            // frame.
            while (blobsSpawned < blobsDesired)
            {
                float distAlongArm = length * (blobsSpawned + 0.5f) / blobCount;
                SpawnTntFlameBlob(originLocal, dirNormalized, distAlongArm, thickness);
                blobsSpawned++;
            }

            // Sparks
            int sparksDesired = Mathf.RoundToInt(tntFlameSparksPerArm * easedT);
            while (sparksSpawned < sparksDesired)
            {
                // Sparks spawn at the current tip length, so they trail the growing front.
                SpawnTntFlameSpark(originLocal, dirNormalized, length * easedT, thickness);
                sparksSpawned++;
            }

            yield return null;
        }

        // Snap to full length before starting to fade
        rootRt.sizeDelta = new Vector2(length, coreThickness);

        elapsed = 0f;
        float fade = Mathf.Max(0.01f, tntFlameFadeDuration);

        while (elapsed < fade)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / fade);

            // Color progression: White -> Orange -> Red
            Color c;
            // The color goes from white-hot to orange at t 0.5, then to dark red at t 1.
            if (t < 0.5f)
            {
                float phase = t * 2f;
                c = Color.Lerp(new Color(1f, 0.97f, 0.8f, 1f), new Color(1f, 0.55f, 0.1f, 1f), phase);
            }
            else
            {
                float phase = (t - 0.5f) * 2f;
                c = Color.Lerp(new Color(1f, 0.55f, 0.1f, 1f), new Color(0.8f, 0.12f, 0.05f, 1f), phase);
            }

            // It gets more and more transparent over time
            c.a = Mathf.Lerp(1f, 0f, t * t);
            // Alpha falls with t^2, so it stays high early: 0.75 at t 0.5 and 0 at the end.
            rootImage.color = c;

            // Thins out during the fade as it dissipates
            rootRt.sizeDelta = new Vector2(length, Mathf.Lerp(coreThickness, coreThickness * 0.25f, t));

            yield return null;
        }

        // Only the spine is destroyed here; each blob fades and is destroyed by its own coroutine.
        Destroy(rootObject);
    }

    /// <summary>
    /// Spawns a single circular fire blob along the arm, slightly offset sideways; its color shifts
    /// from white-hot to dark red over its lifetime.
    /// </summary>
    private void SpawnTntFlameBlob(Vector3 originLocal, Vector3 direction, float distanceAlongArm, float thickness)
    {
        GameObject blobObject = new GameObject("TntFlameBlob", typeof(RectTransform));
        blobObject.transform.SetParent(board, false);
        RectTransform rt = blobObject.GetComponent<RectTransform>();
        
        // Compute offset perpendicular to the arm to make it look like a jagged brush stroke
        Vector3 perpendicular = new Vector3(-direction.y, direction.x, 0f);
        // The sideways jitter stays within ±12% of thickness, along the arm's perpendicular.
        rt.localPosition = originLocal + (direction * distanceAlongArm) + (perpendicular * UnityEngine.Random.Range(-thickness, thickness) * 0.12f);

        Image img = blobObject.AddComponent<Image>();
        img.sprite = bombParticleCircleSprite;
        img.raycastTarget = false;
        
        // Each blob's full size is 75–125% of thickness.
        StartVfx(AnimateTntFlameBlob(rt, img, thickness * UnityEngine.Random.Range(0.75f, 1.25f)));
    }

    private IEnumerator AnimateTntFlameBlob(RectTransform rt, Image img, float targetSize)
    {
        // Growth takes 35% of the shoot duration. The fade is a random 70–100% of the arm's fade
        // duration, so blobs vanish at staggered times; both have a 0.01 s floor.
        float grow = Mathf.Max(0.01f, tntFlameShootDuration * 0.35f);
        float fade = Mathf.Max(0.01f, tntFlameFadeDuration * UnityEngine.Random.Range(0.7f, 1f));

        // Phase 1: grow
        float elapsed = 0f;
        while (elapsed < grow)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / grow);
            float easedT = 1f - (1f - t) * (1f - t);
            rt.sizeDelta = Vector2.one * Mathf.Lerp(targetSize * 0.2f, targetSize, easedT);
            
            // Starts white-hot
            img.color = Color.Lerp(new Color(1f, 1f, 0.9f, 0.95f), new Color(1f, 0.75f, 0.25f, 0.9f), t);
            yield return null;
        }

        // Phase 2: fade out
        elapsed = 0f;
        while (elapsed < fade)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / fade);
            
            Color c;
            if (t < 0.5f)
            {
                float phase = t * 2f;
                c = Color.Lerp(new Color(1f, 0.75f, 0.25f, 0.9f), new Color(1f, 0.4f, 0.06f, 0.85f), phase);
            }
            else
            {
                float phase = (t - 0.5f) * 2f;
                // The final color has zero alpha, so each blob is invisible before it is
                // destroyed.
                c = Color.Lerp(new Color(1f, 0.4f, 0.06f, 0.85f), new Color(0.55f, 0.08f, 0.03f, 0f), phase);
            }
            img.color = c;

            // Blobs shrink gradually as the heat dissipates
            rt.sizeDelta = Vector2.one * Mathf.Lerp(targetSize, targetSize * 0.35f, t * t);
            yield return null;
        }

        if (rt != null)
        {
            Destroy(rt.gameObject);
        }
    }
}
