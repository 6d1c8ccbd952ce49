/*
 * Moves a UI image at constant speed inside a parent rect, bouncing off its edges, and can also
 * spin it and cycle its colour through the hues. Configure must run first: it caches the
 * components, sets the sprite, picks the spin and rainbow flags and a random heading, and until
 * then Update does nothing. Update runs on unscaled time, so the motion continues while the time
 * scale is zero.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.Screen
{
    public class CpuBackgroundParticle : MonoBehaviour
    {
        public float moveSpeed = 120f;
        public float spinSpeed = 90f;
        public float rainbowSpeed = 0.3f;

        private RectTransform _rect;
        private Image _image;
        private RectTransform _boundsParent;
        private Vector2 _velocity;
        private bool _spin;
        private bool _rainbow;

        public void Configure(Sprite sprite, CpuOpponent.StarBehavior behavior, RectTransform boundsParent)
        {
            _rect = GetComponent<RectTransform>();
            _image = GetComponent<Image>();
            _boundsParent = boundsParent;

            if (_image != null)
                _image.sprite = sprite;

            // A null sprite leaves the particle inactive, so Update never runs for it.
            gameObject.SetActive(sprite != null);

            _spin = behavior == CpuOpponent.StarBehavior.Spin || behavior == CpuOpponent.StarBehavior.SpinAndRainbow;
            _rainbow = behavior == CpuOpponent.StarBehavior.Rainbow || behavior == CpuOpponent.StarBehavior.SpinAndRainbow;

            // A random heading in all directions; the unit vector times moveSpeed gives a speed of
            // exactly moveSpeed.
            float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
            _velocity = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * moveSpeed;
        }

        private void Update()
        {
            if (_rect == null || _boundsParent == null)
                return;

            Rect bounds = _boundsParent.rect;
            float halfW = _rect.sizeDelta.x * 0.5f;
            float halfH = _rect.sizeDelta.y * 0.5f;
            Vector2 nextPos = _rect.anchoredPosition + _velocity * Time.unscaledDeltaTime;

            // Each axis reverses on its own when the next step would push an edge past the bounds.
            // Example: xMax 100, halfW 10, x 85, velocity 120, dt 0.1 gives 97 + 10 > 100, so
            // velocity becomes -120 and the step ends at 73.
            if (nextPos.x - halfW < bounds.xMin || nextPos.x + halfW > bounds.xMax)
                _velocity.x = -_velocity.x;
            if (nextPos.y - halfH < bounds.yMin || nextPos.y + halfH > bounds.yMax)
                _velocity.y = -_velocity.y;

            nextPos = _rect.anchoredPosition + _velocity * Time.unscaledDeltaTime;
            // The step is recomputed with the flipped velocity, then clamped so the image stays
            // inside even if the parent rect shrank.
            nextPos.x = Mathf.Clamp(nextPos.x, bounds.xMin + halfW, bounds.xMax - halfW);
            nextPos.y = Mathf.Clamp(nextPos.y, bounds.yMin + halfH, bounds.yMax - halfH);
            _rect.anchoredPosition = nextPos;

            if (_spin)
                _rect.Rotate(0f, 0f, spinSpeed * Time.unscaledDeltaTime);

            if (_rainbow && _image != null)
            {
                // The hue wraps into 0..1, so one full colour cycle takes 1 / rainbowSpeed
                // seconds, about 3.3 s at 0.3.
                float hue = Mathf.Repeat(Time.unscaledTime * rainbowSpeed, 1f);
                _image.color = Color.HSVToRGB(hue, 0.8f, 1f);
            }
        }
    }
}
