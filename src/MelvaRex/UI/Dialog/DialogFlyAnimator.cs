/*
 * Animates a dialog panel in and out. On fly-in, the panel rises from flyDistance below its rest
 * position while fading in; on fly-out, it moves back down from wherever it is. A single coroutine
 * drives the motion on unscaled time, so Time.timeScale does not affect it. The panel, a
 * CanvasGroup and the rest position are resolved lazily. Disabling the component snaps everything
 * back to rest and fully visible.
 */
using System;
using System.Collections;
using UnityEngine;

namespace MelvaRex.UI.Dialog
{
    [DisallowMultipleComponent]
    public class DialogFlyAnimator : MonoBehaviour
    {
        private RectTransform _panel;
        private CanvasGroup _group;
        /// <summary>
        /// Captured once, on the first EnsureRefs that finds a panel; later layout changes or a
        /// Setup call do not update it.
        /// </summary>
        private Vector2 _restPos;
        private bool _restCaptured;
        private Coroutine _routine;
        public float flyInDuration = 0.28f;
        public float flyOutDuration = 0.20f;

        [Tooltip(
            "O kolik pixelu pod svou klidovou pozici panel pri priletu zacina (a kam pri odletu odjede).")]
        public float flyDistance = 900f;

        public RectTransform Panel
        {
            get
            {
                EnsureRefs();
                return _panel;
            }
        }

        public void Setup(RectTransform panel)
        {
            _panel = panel;
        }

        public void PlayIn(Action completed = null)
        {
            // Outside play mode this returns without calling completed.
            if (!Application.isPlaying) return;
            EnsureRefs();

            if (_panel == null)
            {
                completed?.Invoke();
                return;
            }

            if (_routine != null) StopCoroutine(_routine);
            _routine = StartCoroutine(FlyRoutine(true, completed));
        }

        public void PlayOut(Action completed = null)
        {
            if (!Application.isPlaying) return;
            EnsureRefs();

            if (_panel == null)
            {
                completed?.Invoke();
                return;
            }

            if (_routine != null) StopCoroutine(_routine);
            // A coroutine cannot start on an inactive object, so completion is reported at once
            // instead.
            if (!isActiveAndEnabled)
            {
                completed?.Invoke();
                return;
            }

            _routine = StartCoroutine(FlyRoutine(false, completed));
        }

        public bool IsAnimating => _routine != null;

        private void OnDisable()
        {
            if (_routine != null) StopCoroutine(_routine);
            _routine = null;

            if (_restCaptured && _panel != null) _panel.anchoredPosition = _restPos;
            if (_group != null)
            {
                _group.alpha = 1f;
                _group.interactable = true;
            }
        }

        private void EnsureRefs()
        {
            if (_panel == null) _panel = ResolvePanel();

            if (_group == null)
            {
                _group = GetComponent<CanvasGroup>();
                if (_group == null) _group = gameObject.AddComponent<CanvasGroup>();
            }

            if (!_restCaptured && _panel != null)
            {
                _restPos = _panel.anchoredPosition;
                _restCaptured = true;
            }
        }

        private RectTransform ResolvePanel()
        {
            // Picks the smallest-area direct child that has children of its own. Example: a
            // 1920x1080 backdrop and an 800x600 panel, both with children, give areas of 2,073,600
            // and 480,000, so the panel wins. Childless or zero-size children are skipped, and on
            // a tie the first child found is kept.
            RectTransform best = null;
            float bestSize = float.MaxValue;
            for (int i = 0; i < transform.childCount; i++)
            {
                var child = transform.GetChild(i) as RectTransform;
                if (child == null || child.childCount == 0) continue;
                float size = Mathf.Abs(child.rect.width * child.rect.height);
                if (size <= 0f || size >= bestSize) continue;
                bestSize = size;
                best = child;
            }

            return best;
        }

        private IEnumerator FlyRoutine(bool show, Action completed)
        {
            float duration = show ? flyInDuration : flyOutDuration;
            // With rest at (0, 0) and flyDistance 900, the off-screen point is (0, -900).
            Vector2 offRest = _restPos + new Vector2(0f, -flyDistance);
            // Fly-out starts from the current position and alpha, so interrupting a fly-in
            // reverses smoothly; fly-in always restarts from the off-screen point.
            Vector2 from = show ? offRest : _panel.anchoredPosition;
            Vector2 to = show ? _restPos : offRest;
            float alphaFrom = show ? 0f : _group.alpha;
            float alphaTo = show ? 1f : 0f;
            bool wasInteractable = _group.interactable;

            _group.interactable = false;
            _panel.anchoredPosition = from;
            _group.alpha = alphaFrom;

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                // Fly-in eases out cubically and fly-out eases in quadratically; at t = 0.5 these
                // give 0.875 and 0.25, while alpha stays linear in t.
                float eased = show ? 1f - (1f - t) * (1f - t) * (1f - t) : t * t;
                _panel.anchoredPosition = Vector2.LerpUnclamped(from, to, eased);
                _group.alpha = Mathf.Lerp(alphaFrom, alphaTo, t);
                yield return null;
            }

            _panel.anchoredPosition = to;
            _group.alpha = alphaTo;
            _group.interactable = show ? true : wasInteractable;

            // Cleared before completed runs, so IsAnimating is false inside the callback and the
            // callback can start a new animation.
            _routine = null;
            completed?.Invoke();
        }
    }
}
