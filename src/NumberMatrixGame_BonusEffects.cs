using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// Bomb / TNT / matrix-effect / diamond / ultimate explosion visuals and move history
// utilities of NumberMatrixGame. Explosion timing runs on GameClock so it freezes with the game.
public partial class NumberMatrixGame : MonoBehaviour
{
    // Warm spark thrown along a TNT arm. Local to `board` so the
    // anchoredPosition animation lines up with the rest of the FX.
    private void SpawnTntFlameSpark(Vector3 originLocal, Vector3 direction, float distanceAlongArm, float thickness)
    {
        var go = new GameObject("TntFlameSpark", typeof(RectTransform));
        go.transform.SetParent(board, false);
        var rt = go.GetComponent<RectTransform>();
        Vector3 perp = new Vector3(-direction.y, direction.x, 0f);
        // Sparks land between 35% and 100% of the arm length, which keeps them off the center
        // burst.
        float alongOffset = UnityEngine.Random.Range(distanceAlongArm * 0.35f, distanceAlongArm);
        // The sideways spread is half the thickness each way, so sparks stay within the arm's
        // width.
        float perpOffset = UnityEngine.Random.Range(-thickness, thickness) * 0.5f;
        rt.localPosition = originLocal + direction * alongOffset + perp * perpOffset;
        float particleSize = UnityEngine.Random.Range(6f, 14f);
        rt.sizeDelta = new Vector2(particleSize, particleSize);
        var image = go.AddComponent<Image>();
        image.sprite = bombParticleCircleSprite;
        image.raycastTarget = false;
        image.color = bombParticleColors != null && bombParticleColors.Length > 0
            ? bombParticleColors[UnityEngine.Random.Range(0, bombParticleColors.Length)]
            : new Color(1f, 0.7f, 0.2f, 1f);
        Vector3 drift = perp * UnityEngine.Random.Range(-1f, 1f)
                      + direction * UnityEngine.Random.Range(-0.3f, 0.6f);
        // Drift is normalized and then given a random length of 30 to 80. If the random drift is
        // near zero, normalized gives zero and the spark stays in place.
        Vector2 driftOffset = drift.normalized * UnityEngine.Random.Range(30f, 80f);
        StartVfx(AnimateBombParticle(rt, image, driftOffset));
    }

    private IEnumerator AnimateBombFlash(Vector3 worldPosition, Sprite circle)
    {
        GameObject flash = new GameObject("BombFlash", typeof(RectTransform));
        flash.transform.SetParent(board, false);
        RectTransform rt = flash.GetComponent<RectTransform>();
        rt.position = worldPosition;
        Image img = flash.AddComponent<Image>();
        img.sprite = circle;
        img.raycastTarget = false;
        img.color = new Color(1f, 0.95f, 0.7f, 1f);

        float duration = 0.22f;
        float elapsed = 0f;
        float maxSize = 110f;
        while (elapsed < duration)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            // An ease-out curve makes the flash grow fast and then slow. At t = 0.5 the size is 10
            // + 0.75 * 100 = 85.
            float easeOut = 1f - (1f - t) * (1f - t);
            rt.sizeDelta = Vector2.one * Mathf.Lerp(10f, maxSize, easeOut);
            Color c = img.color;
            // The alpha fades with t squared, so the flash stays bright early. At t = 0.5 the
            // alpha is still 0.75.
            c.a = Mathf.Lerp(1f, 0f, t * t);
            img.color = c;
            yield return null;
        }
        // The null check covers the flash being destroyed elsewhere, for example with the board,
        // before the loop ends.
        if (flash != null) Destroy(flash);
    }

    private IEnumerator AnimateShockwaveRing(Vector3 worldPosition, Sprite circle)
    {
        GameObject ring = new GameObject("BombShockwave", typeof(RectTransform));
        ring.transform.SetParent(board, false);
        RectTransform rt = ring.GetComponent<RectTransform>();
        rt.position = worldPosition;
        Image img = ring.AddComponent<Image>();
        img.sprite = circle;
        // Sliced mode stretches the sprite by its borders rather than scaling it as one image
        // while the ring grows.
        img.type = Image.Type.Sliced;
        img.raycastTarget = false;
        img.color = new Color(1f, 0.6f, 0.2f, 0.8f);

        float duration = 0.35f;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            rt.sizeDelta = Vector2.one * Mathf.Lerp(20f, 160f, t);
            Color c = img.color;
            c.a = Mathf.Lerp(0.8f, 0f, t);
            img.color = c;
            yield return null;
        }
        if (ring != null) Destroy(ring);
    }

    private IEnumerator SpawnBombSmoke(Vector3 worldPosition, Sprite circle)
    {
        // Smoke starts just after the flash, so the first frames show fire and then smoke.
        yield return new WaitForGameSeconds(0.1f);
        int puffs = 6;
        for (int i = 0; i < puffs; i++)
        {
            GameObject smoke = new GameObject("BombSmoke", typeof(RectTransform));
            smoke.transform.SetParent(board, false);
            RectTransform rt = smoke.GetComponent<RectTransform>();
            Vector2 offset = new Vector2(UnityEngine.Random.Range(-20f, 20f), UnityEngine.Random.Range(-10f, 10f));
            rt.position = worldPosition;
            // The world position is set first and the random offset is added in anchored space, so
            // the spread is in board units.
            rt.anchoredPosition += offset;
            float smokeSize = UnityEngine.Random.Range(18f, 28f);
            rt.sizeDelta = Vector2.one * smokeSize;
            rt.localRotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
            Image img = smoke.AddComponent<Image>();
            img.sprite = circle;
            img.raycastTarget = false;
            float gray = UnityEngine.Random.Range(0.25f, 0.45f);
            img.color = new Color(gray, gray, gray, 0.55f);
            // Randomized per-puff motion: upward drift with some sideways spread,
            // endSize is the puff base size × a random factor; spin is random CW/CCW deg/s.
            float up = UnityEngine.Random.Range(40f, 80f);
            float dx = UnityEngine.Random.Range(-25f, 25f);
            float spin = UnityEngine.Random.Range(-90f, 90f);
            float endSize = smokeSize * UnityEngine.Random.Range(1.8f, 2.6f);
            // Tiny stagger so puffs don't translate in lockstep.
            float delay = UnityEngine.Random.Range(0f, 0.15f);
            StartVfx(AnimateBombSmokeParticle(rt, img, new Vector2(dx, up), spin, endSize, delay));
        }
    }

    private IEnumerator AnimateBombSmokeParticle(RectTransform rt, Image img, Vector2 drift, float spin, float endSize, float delay)
    {
        if (delay > 0f)
        {
            yield return new WaitForGameSeconds(delay);
        }
        Vector2 startPos = rt.anchoredPosition;
        Vector2 endPos = startPos + drift;
        // Puffs are square, so the width alone gives the starting size.
        float startSize = rt.sizeDelta.x;
        Color startColor = img.color;
        float duration = 0.9f;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float easeOut = 1f - (1f - t) * (1f - t);
            rt.anchoredPosition = Vector2.Lerp(startPos, endPos, easeOut);
            rt.sizeDelta = Vector2.one * Mathf.Lerp(startSize, endSize, t);
            // Spin is scaled by game delta time, so puffs stop rotating while the game is frozen.
            rt.Rotate(0f, 0f, spin * GameClock.DeltaTime);
            Color c = startColor;
            // Fading starts from the puff's own random alpha, not from 1.
            c.a = Mathf.Lerp(startColor.a, 0f, t);
            img.color = c;
            yield return null; // wait one frame
        }
        // The puff may already have been destroyed by the time the animation ends, so it is
        // checked before Destroy.
        if (rt != null) Destroy(rt.gameObject);
    }

    private IEnumerator AnimateBombParticle(RectTransform rt, Image img, Vector2 offset)
    {
        Vector2 startPos = rt.anchoredPosition;
        Vector2 endPos = startPos + offset;
        Color startColor = img.color;
        float duration = 0.45f;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += GameClock.DeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            float easeOut = 1f - (1f - t) * (1f - t);
            rt.anchoredPosition = Vector2.Lerp(startPos, endPos, easeOut);
            Color c = startColor;
            // Alpha always fades from 1, whatever alpha the chosen particle color had.
            c.a = Mathf.Lerp(1f, 0f, t);
            img.color = c;
            yield return null;
        }
        if (rt != null) Destroy(rt.gameObject);
    }

    private string FormatMoveHistoryEntry(MoveRecord move)
    {
        var loc = MelvaRex.Utils.Singleton<MelvaRex.LocalizationManager>.Instance;
        // Cell references in the move log are 1-based row and column numbers.
        string row = (move.row + 1).ToString();
        string col = (move.column + 1).ToString();
        // Zero adds no suffix. A positive score becomes " (+5)", and a negative one becomes "
        // (-3)" wrapped in the negative color.
        string scoreSuffix = move.scoreToAdd == 0
            ? ""
            : (move.scoreToAdd > 0
                ? $" (+{move.scoreToAdd})"
                : $" <color=#{ColorUtility.ToHtmlStringRGB(moveHistoryNegativeColor)}>({move.scoreToAdd})</color>");
        string body;
        // Checks run in a fixed order, so a move with several flags set is logged by the first
        // matching branch.
        if (move.wasUltimateAbility)
        {
            string abilityLink = HistoryLink("ability:" + move.abilityName,
                string.IsNullOrEmpty(move.abilityName) ? "Ultimate" : move.abilityName, true);
            body = loc.Get(move.wasPlayer ? "history.use_ultimate_player" : "history.use_ultimate_cpu", ("ability", abilityLink));
        }
        else if (move.wasBomb)
        {
            // Positive gains get an explicit plus sign, so 5 shows as "+5" while 0 and -2 show as
            // "0" and "-2".
            string gainedText = move.bombGained > 0 ? $"+{move.bombGained}" : move.bombGained.ToString();
            // Explosion where the blast destroyed something.
            string bombKey;
            // The hit or miss wording depends only on whether the blast destroyed a cell, not on
            // the score gained.
            if (move.bombDestroyed > 0)
                bombKey = move.wasPlayer ? "history.bomb_hit_player" : "history.bomb_hit_cpu";
            else
                bombKey = move.wasPlayer ? "history.bomb_miss_player" : "history.bomb_miss_cpu";
            body = loc.Get(bombKey,
                ("row", row), ("col", col), ("destroyed", move.bombDestroyed.ToString()),
                ("gained", gainedText),
                ("bonus", BonusHistoryLink(move.wasTnt ? LevelData.TntBonusTypeIndex : LevelData.BombBonusTypeIndex)));
        }
        else if (move.wasUltimate)
        {
            body = loc.Get(move.wasPlayer ? "history.take_ultimate_player" : "history.take_ultimate_cpu",
                ("row", row), ("col", col), ("bonus", BonusHistoryLink(LevelData.UltimateBonusTypeIndex)));
        }
        else if (move.wasDiamond)
        {
            body = loc.Get(move.wasPlayer ? "history.take_diamond_player" : "history.take_diamond_cpu",
                ("row", row), ("col", col), ("score", scoreSuffix), ("bonus", BonusHistoryLink((int)BonusType.Diamond)));
        }
        else if (move.wasTeleport)
        {
            body = loc.Get(move.wasPlayer ? "history.take_teleport_player" : "history.take_teleport_cpu",
                ("row", row), ("col", col), ("bonus", BonusHistoryLink(LevelData.TeleportBonusTypeIndex)));
        }
        else if (LevelData.IsMatrixEffectBonus(move.matrixEffectBonus))
        {
            body = loc.Get(move.wasPlayer ? "history.take_effect_player" : "history.take_effect_cpu",
                ("row", row), ("col", col), ("bonus", BonusHistoryLink(move.matrixEffectBonus)));
        }
        else
        {
            body = loc.Get(move.wasPlayer ? "history.take_number_player" : "history.take_number_cpu",
                ("value", move.cellValue.ToString()), ("row", row), ("col", col), ("score", scoreSuffix));
        }
        // Player moves are tinted with the player color.
        if (move.wasPlayer)
        {
            // The whole line is wrapped, so the player color nests around any link and
            // negative-score colors inside it.
            body = $"<color=#{ColorUtility.ToHtmlStringRGB(moveHistoryPlayerColor)}>{body}</color>";
        }
        return body;
    }

    // Builds an underlined, colored hyperlink for a bonus / ability reference in
    // the move history. The link id is resolved back to a tooltip payload by
    // ResolveHistoryLink. Ultimate links use the ultimate color; other links use the
    // default link color.
    private string HistoryLink(string id, string label, bool isUltimate = false)
    {
        Color color = isUltimate ? moveHistoryUltimateLinkColor : moveHistoryLinkColor;
        return $"<link=\"{id}\"><u><color=#{ColorUtility.ToHtmlStringRGB(color)}>{CapitalizeFirst(label)}</color></u></link>";
    }

    // Upper-cases the first letter of an already-localized string for sentence
    // starts. Text that begins with a rich-text tag is returned unchanged.
    private static string CapitalizeFirst(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        // Text that starts with a tag is returned unchanged, because its first character is markup
        // and not a letter.
        if (text[0] == '<') return text;
        // Upper-casing follows the current culture, so the result can depend on the active locale.
        return char.ToUpper(text[0], System.Globalization.CultureInfo.CurrentCulture) + text.Substring(1);
    }

    // Underlined, colored in-text link for a bonus, e.g. <u><color=..>Bomb</color></u>.
    private string BonusHistoryLink(int bonusTypeIndex)
    {
        var loc = MelvaRex.Utils.Singleton<MelvaRex.LocalizationManager>.Instance;
        // Only these four indices have history keys. Every other bonus uses its tooltip title.
        string suffix = bonusTypeIndex switch
        {
            LevelData.TntBonusTypeIndex => "tnt",
            LevelData.DiamondBonusTypeIndex => "diamond",
            LevelData.BombBonusTypeIndex => "bomb",
            LevelData.UltimateBonusTypeIndex => "ultimate",
            _ => null
        };
        string label = null;
        if (suffix != null)
        {
            // Direct localization key match; a missing key returns the key itself.
            string key = "history.bonus_" + suffix;
            string translated = loc.Get(key);
            // A missing key comes back unchanged, so equality with the key means the key is not
            // there and the tooltip title is used below.
            if (translated != key) label = translated;
        }
        // Fallback: reuse the Bonuses-panel tooltip title.
        if (label == null) label = loc.GetBonusTooltip(bonusTypeIndex).title;
        // Only index 3 (ultimate) uses the ultimate link color.
        return HistoryLink("bonus:" + bonusTypeIndex, label, bonusTypeIndex == LevelData.UltimateBonusTypeIndex);
    }

    // Resolves a history link id back to {title, body} for the shared hover tooltip.
    // Ultimate ability links use the Ultimate bonus tooltip body (title = ability name).
    public (bool handled, string title, string body) ResolveHistoryLink(string linkId)
    {
        if (string.IsNullOrEmpty(linkId)) return (false, null, null);
        // A "bonus:" id with a suffix that is not an integer falls through and ends up unhandled.
        if (linkId.StartsWith("bonus:") && int.TryParse(linkId.Substring("bonus:".Length), out int bonusType))
        {
            var pair = MelvaRex.Utils.Singleton<MelvaRex.LocalizationManager>.Instance
                .GetBonusTooltip(bonusType);
            return (true, pair.title, pair.description);
        }
        if (linkId.StartsWith("ability:"))
        {
            string name = linkId.Substring("ability:".Length);
            // An empty ability name shows "Ultimate", matching the label HistoryLink was given.
            return (true, string.IsNullOrEmpty(name) ? "Ultimate" : name,
                MelvaRex.Utils.Singleton<MelvaRex.LocalizationManager>.Instance
                    .GetBonusTooltip(LevelData.UltimateBonusTypeIndex).description);
        }
        return (false, null, null);
    }

    // Shared hover-tooltip prefab used by the move history list.
    public GameObject SharedHoverTooltipPrefab => sharedHoverTooltipPrefab;

    private IEnumerator PlayBombExplosionEffect(int bombRow, int bombColumn, BombBlastStats stats, bool isTnt = false)
    {
        // Matrix effect bonuses hit by the blast are collected and resolved after it.
        var bombAlreadyExploded = new HashSet<Vector2Int>();
        // The origin cell is passed with isChainedHit false, so this call leaves that cell's
        // taken, value and bonus state as they are. Only chained explosions clear their own cell.
        yield return ExplodeBombAt(bombRow, bombColumn, currentIsPlayer, bombAlreadyExploded, false, stats, isTnt);
        // Charge the collected bonuses only after the whole explosion finished,
        // in reading order (row-major) for deterministic bonus picks.
        stats.MatrixBonuses.Sort((a, b) =>
            (a.row * columns + a.column).CompareTo(b.row * columns + b.column));
        foreach (var bonus in stats.MatrixBonuses)
            yield return PlayMatrixBonusEffect(bonus.type, bonus.row, bonus.column);
    }

    public event Action<string> OnTeleportTakenByPlayer;

    // Stores the target symbols of a hidden-bonuses level.
    public void InjectBonusLevelTargets(string[,] targets) => _bonusLevelTargets = targets;

    // Target symbol of a hidden-bonuses cell, null when none.
    private string BonusLevelTargetAt(int row, int column)
    {
        // Both dimensions are checked against the stored array itself, which may differ in size
        // from the board.
        if (_bonusLevelTargets == null || row < 0 || row >= _bonusLevelTargets.GetLength(0)
            || column < 0 || column >= _bonusLevelTargets.GetLength(1)) return null;
        return _bonusLevelTargets[row, column];
    }

    // Dedicated TNT explosion sound.
    private AudioClip tntExplosionSound => Sounds.tntExplosion;

    // Blast reach along each arm: a normal bomb reaches exactly 1 cell,
    // a TNT reaches across the whole board (taken cells are skipped).
    private int BlastReach(bool isTnt) => isTnt ? Mathf.Max(rows, columns) : 1;

    // A bonus in a blast zone enters the discovered ledger.
    private void DiscoverBonusAt(int row, int column)
    {
        // Review replays re-discover bonuses directly from the recorded history;
        // re-reporting them here would flood the persisted ledger.
        if (replayMode) return;
        // Out-of-range coordinates or a missing bonus grid are ignored rather than indexed.
        if (bonusTypes == null || row < 0 || row >= rows || column < 0 || column >= columns) return;
        int type = bonusTypes[row, column];
        // Negative types mean no bonus. Taken cells are set to -1 elsewhere in this file.
        if (type < 0) return;
        var persistence = MelvaRex.Utils.Singleton<MelvaRex.PersistenceManager>.Instance;
        if (persistence != null) persistence.DiscoverBonus(type);
    }

    // An ultimate ability in use counts as discovered.
    private void DiscoverUltimate(string abilityId)
    {
        // Replays skip discovery for ultimates too, for the same reason as DiscoverBonusAt.
        if (replayMode) return;
        var persistence = MelvaRex.Utils.Singleton<MelvaRex.PersistenceManager>.Instance;
        if (persistence != null) persistence.DiscoverBonus(LevelData.BonusTypeForUltimate(abilityId));
    }

    private IEnumerator ExplodeBombAt(int bombRow, int bombColumn, bool creditToPlayer, HashSet<Vector2Int> alreadyExploded, bool isChainedHit, BombBlastStats stats, bool isTnt = false)
    {
        // Re-entering a cell already counted by this blast is a no-op: this is what
        // terminates chained explosions that reach an already exploded cell.
        Vector2Int key = new Vector2Int(bombRow, bombColumn);
        // The set is shared by every explosion in one blast, so two arms reaching the same
        // explosive start only one chained explosion for it.
        if (alreadyExploded.Contains(key))
            yield break;
        alreadyExploded.Add(key);

        if (isChainedHit)
        {
            // A chained explosive was left un-taken when the parent's wave hit it. It is cleared
            // here, when its own explosion starts, so its icon stays visible until then.
            taken[bombRow, bombColumn] = true;
            values[bombRow, bombColumn] = 0;
            if (bonusTypes != null) bonusTypes[bombRow, bombColumn] = -1;
            if (cells != null && cells[bombRow, bombColumn] != null)
            {
                cells[bombRow, bombColumn].SetBonusIcon(null);
                cells[bombRow, bombColumn].Initialize(0);
                cells[bombRow, bombColumn].SetState(taken: true, dim: false);
            }
        }

        // TNT uses its own explosion sound when one is assigned.
        AudioClip explosionClip = isTnt && tntExplosionSound != null ? tntExplosionSound : bombExplosionSound;
        if (audio != null && explosionClip != null)
        {
            audio.PlaySfxNoDedup(explosionClip, 1f);
        }

        // Cheap immediate debris burst -- the visual "explosion" itself.
        if (cells != null && cells[bombRow, bombColumn] != null)
        {
            SpawnBombParticles(cells[bombRow, bombColumn].RectTransform.position);
        }

        // TNT's cross-shaped flames.
        if (isTnt)
        {
            SpawnTntCrossFlames(bombRow, bombColumn);
        }
        yield return new WaitForGameSeconds(bombCrossCellDelay);

        // Cross wave over up to `reach` un-taken cells per arm. Explosive bonuses enter
        // this wave as their own follow-up explosion; everything else takes the
        // wave/animation path.
        Vector2Int[] directions = new Vector2Int[]
        {
            new Vector2Int(-1, 0), new Vector2Int(1, 0),
            new Vector2Int(0, -1), new Vector2Int(0, 1)
        };
        var deferredTargets = new List<Vector2Int>();
        var deferredTargetIsTnt = new List<bool>();
        var deferredUltimateTargets = new List<Vector2Int>();
        var flyRoutines = new List<Coroutine>();

        int reach = BlastReach(isTnt);
        foreach (var dir in directions)
        {
            for (int step = 1; step <= reach; step++)
            {
                int r = bombRow + dir.x * step;
                int c = bombColumn + dir.y * step;
                // Leaving the board ends this arm, so the remaining steps in that direction are
                // not checked.
                if (r < 0 || r >= rows || c < 0 || c >= columns) break;
                // Taken cells are skipped with continue, not break, so a TNT arm passes over taken
                // gaps and hits cells beyond them.
                if (taken[r, c]) continue;

                int targetBonus = bonusTypes != null ? bonusTypes[r, c] : -1;
                if (LevelData.IsExplosive(targetBonus))
                {
                    DiscoverBonusAt(r, c);
                    deferredTargets.Add(new Vector2Int(r, c));
                    deferredTargetIsTnt.Add(targetBonus == (int)BonusType.Tnt);
                    // Explosives are discovered now, but their score, clearing and visuals happen
                    // in their own chained explosion.
                    continue; // Target remains un-taken, its own explosion chains out later.
                }

                bool isDiamond = targetBonus == (int)BonusType.Diamond;
                bool isUltimate = targetBonus == (int)BonusType.Ultimate;
                bool isMatrixBonus = LevelData.IsMatrixEffectBonus(targetBonus);
                // Matrix effect bonuses score nothing when exploded and resolve their
                // own effect AFTER the whole explosion (see PlayBombExplosionEffect).
                if (isMatrixBonus)
                    stats.MatrixBonuses.Add(new PendingMatrixBonus { type = targetBonus, row = r, column = c });
                // Diamonds score diamondBonusScore, ultimates and matrix effect bonuses score 0,
                // and all other cells score their number. The value is read before it is zeroed
                // just below.
                int scoreToAdd = isDiamond ? diamondBonusScore
                    : (isUltimate || isMatrixBonus) ? 0 : values[r, c];
                DiscoverBonusAt(r, c);
                taken[r, c] = true;
                values[r, c] = 0;
                if (bonusTypes != null) bonusTypes[r, c] = -1;

                if (cells != null && cells[r, c] != null)
                {
                    if (!isUltimate && !isMatrixBonus)
                    {
                        // Wave phase offset + fly to the score; the score is credited
                        // when the flight lands.
                        float waveDelay = UnityEngine.Random.Range(0f, 0.2f) + (step - 1) * tntWaveDelayPerCell;
                        // These copies are taken so the landing callback uses this cell's row,
                        // column and score.
                        int capturedR = r;
                        int capturedC = c;
                        int capturedValue = scoreToAdd;
                        // CellsDestroyed counts only cells that start a score flight. Ultimates,
                        // matrix bonuses and cells without a view are not counted.
                        stats.CellsDestroyed++;
                        flyRoutines.Add(StartCoroutine(AnimateNumberFlyToScore(
                            cells[r, c],
                            creditToPlayer,
                            scoreToAdd,
                            pickupAnimationTime * 0.9f,
                            waveDelay,
                            () =>
                            {
                                // A zero-valued cell still flies, but it changes no score and
                                // raises no OnCellTaken.
                                if (capturedValue != 0)
                                {
                                    if (creditToPlayer) playerScore += capturedValue;
                                    else cpuScore += capturedValue;
                                    stats.ScoreGained += capturedValue;
                                    OnCellTaken?.Invoke(capturedR, capturedC);
                                }
                            })));
                    }
                    cells[r, c].SetBonusIcon(null);
                    cells[r, c].Initialize(0);
                    cells[r, c].SetState(taken: true, dim: false);
                }

                if (isUltimate) deferredUltimateTargets.Add(new Vector2Int(r, c));
            }
        }

        // Cascade: explosion chains run as child coroutines WITHOUT blocking this
        // explosion's own wave and shake.
        var cascadeRoutines = new List<Coroutine>();
        for (int i = 0; i < deferredTargets.Count; i++)
        {
            // Chains start here without being awaited, so they run alongside this explosion's
            // ultimate effects and shake. They share the same stats and alreadyExploded set.
            cascadeRoutines.Add(StartCoroutine(ExplodeBombAtChained(
                deferredTargets[i].x,
                deferredTargets[i].y,
                creditToPlayer,
                alreadyExploded,
                stats,
                deferredTargetIsTnt[i])));
        }

        // Each ultimate bonus caught in the blast plays an ultimate effect.
        foreach (var bonusPos in deferredUltimateTargets)
        {
            // Each ultimate effect is awaited in turn, so the shake below starts only after all of
            // them finish.
            yield return PlayUltimateEffect(_cpuUltimateId, boardUltimateBonusSound, false, null);
        }

        // Board shake (stronger and longer for TNT). Overlapping shakes share one
        // rest position, captured only by the first, so the board is never
        // frozen off-center.
        if (board != null)
        {
            RectTransform boardRt = board;
            // Only the first of several overlapping shakes records the rest position. A later
            // shake that started during an earlier one would otherwise record an offset position
            // as rest.
            if (_activeBoardShakes == 0) _boardShakeRestPos = boardRt.anchoredPosition;
            _activeBoardShakes++;
            Vector2 basePos = _boardShakeRestPos;
            float elapsed = 0f;
            // The multiplier is clamped to at least 1, so a TNT shake is never weaker or shorter
            // than a bomb shake.
            float shakeMul = isTnt ? Mathf.Max(1f, tntShakeMultiplier) : 1f;
            float shakeDuration = bombShakeDuration * shakeMul;
            while (elapsed < shakeDuration)
            {
                // Freeze the shake while paused.
                if (GameClock.Paused) { yield return null; continue; }
                elapsed += GameClock.DeltaTime;
                // t falls from 1 to 0, so the jitter fades to nothing by the end of the shake.
                float t = 1f - Mathf.Clamp01(elapsed / shakeDuration);
                float dx = UnityEngine.Random.Range(-1f, 1f) * bombShakeStrength * shakeMul * t;
                float dy = UnityEngine.Random.Range(-1f, 1f) * bombShakeStrength * shakeMul * t;
                boardRt.anchoredPosition = basePos + new Vector2(dx, dy);
                yield return null;
            }
            // The count is clamped at zero, so an extra decrement cannot make it negative.
            _activeBoardShakes = Mathf.Max(0, _activeBoardShakes - 1);
            // Only the last shake to finish puts the board back at rest, so a shake still running
            // keeps its motion.
            if (_activeBoardShakes == 0) boardRt.anchoredPosition = _boardShakeRestPos;
        }

        // All child explosions (and their score flights) settle before this
        // explosion reports done — the stats then reflect the entire chain.
        foreach (var chained in cascadeRoutines) yield return chained;
        foreach (var fly in flyRoutines) yield return fly;
    }

    // A hit explosive bonus explodes as its own chained explosion (own visuals + its own
    // deferred targets), after a random delay of up to cascadeBombDelay so the chain
    // bursts don't read as one simultaneous blast. Completes when this child finishes.
    private IEnumerator ExplodeBombAtChained(int row, int column, bool creditToPlayer, HashSet<Vector2Int> alreadyExploded, BombBlastStats stats, bool isTnt = false)
    {
        if (cascadeBombDelay > 0f)
        {
            // With a delay of 0 or less, the chained explosion starts at once.
            yield return new WaitForGameSeconds(UnityEngine.Random.Range(0f, cascadeBombDelay));
        }
        // Share the calling blast's set so an already-exploded cell is a no-op.
        yield return ExplodeBombAt(row, column, creditToPlayer, alreadyExploded, true, stats, isTnt);
    }

    private void DisableAllHighlightsImmediately()
    {
        if (cells == null) return;
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < columns; c++)
            {
                if (cells[r, c] != null)
                {
                    // This runs over every cell without any animation, so no highlight is left
                    // lit.
                    cells[r, c].SetHighlightsActive(false);
                }
            }
        }
    }

    // Cell tooltips compose their body programmatically, so a language change
    // triggers the rebuild here.
    public void RefreshLocalizedCellTooltips()
    {
        if (cells == null) return;
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < columns; c++)
                if (cells[r, c] != null) cells[r, c].RefreshBonusTooltipLocalization();
    }

    // Publicly exposed accessor for the bonus icon matching a given BonusType index.
    // Unknown indices return null.
    public Sprite GetBonusIconFor(int bonusTypeIndex)
    {
        switch (bonusTypeIndex)
        {
            case (int)BonusType.Ultimate: return _ultimateBonusBoardIcon;
            case (int)BonusType.Bomb:     return bombBonusIcon;
            case (int)BonusType.Diamond:  return diamondBonusIcon;
            case (int)BonusType.Tnt:      return tntBonusIcon;
            case (int)BonusType.Teleport: return teleportBonusIcon;
            case (int)BonusType.Swap:     return swapBonusIcon;
            case (int)BonusType.Lightning: return lightningBonusIcon;
            case (int)BonusType.Finish: return finishBonusIcon;
            case (int)BonusType.Convert: return convertBonusIcon;
            case (int)BonusType.Paw: return pawBonusIcon;
            // Indices without a mapped bonus type return null, so callers must allow for no icon.
            default:                      return null;
        }
    }

    // Idempotent presentation reset for the result screen: the first call records
    // the rest pose of every result-banner object and score line; later calls
    // restore them to that pose.
    private void RestoreResultPresentationPoses()
    {
        // Any missing banner or line is passed as null and skipped below.
        foreach (var go in new[] { messageWinImage != null ? messageWinImage.gameObject : null,
                                   messageLoseImage != null ? messageLoseImage.gameObject : null,
                                   messageDrawImage != null ? messageDrawImage.gameObject : null,
                                   gameOverText != null ? gameOverText.gameObject : null,
                                   pressAnyKeyText != null ? pressAnyKeyText.gameObject : null,
                                   gameOverRevealLine != null ? gameOverRevealLine.gameObject : null,
                                   gameOverVsLine, gameOverScoreLine, gameOverBonusLine,
                                   gameOverTotalLine, gameOverTotalSeparatorLine, hiScoreImage })
        {
            if (go == null) continue;
            RectTransform rt = go.transform as RectTransform;
            // Objects without a RectTransform have no anchored pose and are skipped.
            if (rt == null) continue;
            // The first visit stores the current pose and leaves the object unchanged. Only later
            // visits restore it.
            if (!_resultRestPoses.TryGetValue(rt, out ResultRestPose pose))
            {
                _resultRestPoses[rt] = new ResultRestPose { position = rt.anchoredPosition, size = rt.sizeDelta, scale = rt.localScale, rotation = rt.localRotation };
                continue;
            }
            rt.anchoredPosition = pose.position;
            rt.sizeDelta = pose.size;
            rt.localScale = pose.scale;
            rt.localRotation = pose.rotation;
        }
    }
}
