/*
 * Each frame, and in edit mode too, copies the inspector values into named shader properties on a
 * private copy of the Image's material. When not inverted, it also widens the RectTransform so the
 * band's widest swing plus its blend fits, while keeping the height it had on first enable.
 * curtainOffset lets other code widen or narrow the half-width on top of baseWidth.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.UI
{
    [ExecuteAlways]
    [RequireComponent(typeof(Image))]
    [RequireComponent(typeof(RectTransform))]
    public class WaveEdgeRectFeeder : MonoBehaviour
    {
        [Header("Barva pruhu")]
        public Color color = new Color(0.192f, 0.302f, 0.467f, 1f);

        [Tooltip("Zapnute = barva se bere z Image (a tedy i z toho, co ji animuje, napr. FlashColor). Vypnute = pouzije se 'color' vyse.")]
        public bool useImageColor = false;

        [Header("Zakladni (rovna) sirka pruhu")]
        [Tooltip("Sirka pruhu, KDYBY vlna byla vypnuta - vlna kmita KOLEM tehle hodnoty, na obe strany stejne.")]
        public float baseWidth = 944f;

        [Header("Vlneni okraje")]
        [Tooltip("Zakladni velikost 'boulicek' v pixelech.")]
        [Range(0f, 200f)] public float waveAmplitude = 40f;

        [Tooltip("O kolik pixelu navic/mene amplituda kolisa (jednou vetsi boulicka, pak mensi).")]
        [Range(0f, 200f)] public float waveAmplitudeVariance = 25f;

        [Tooltip("Jak casto se boulicky strídaji po vysce.")]
        [Range(0.1f, 10f)] public float waveFrequency = 2f;

        [Tooltip("Jak rychle se strida 'velka boulicka / mala boulicka' vzor.")]
        [Range(0.01f, 2f)] public float varianceFrequency = 0.3f;

        [Tooltip("Rychlost, jakou cely vzor plyne smerem NAHORU (px/sec).")]
        [Range(-300f, 300f)] public float scrollSpeed = 40f;

        [Header("Prolnuti do pozadi")]
        [Tooltip("Jak siroky (v pixelech) je plynuly prechod mezi plne viditelnym pruhem a pruhledným okrajem.")]
        [Range(1f, 400f)] public float blendWidth = 150f;

        [Header("Obraceni")]
        [Tooltip("Vypnute = kresli se vlnity sloupec uprostred. Zapnute = kresli se vsechno KROME nej (tedy okraje) a stred zustane pruhledny.")]
        public bool invert = false;

        /// <summary>
        /// Property IDs are looked up once per type, so the per-frame SetFloat calls avoid string
        /// lookups.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int WaveAmplitudeId = Shader.PropertyToID("_WaveAmplitude");
        private static readonly int WaveAmplitudeVarianceId =
            Shader.PropertyToID("_WaveAmplitudeVariance");
        private static readonly int WaveFrequencyId = Shader.PropertyToID("_WaveFrequency");
        private static readonly int VarianceFrequencyId = Shader.PropertyToID("_VarianceFrequency");
        private static readonly int ScrollSpeedId = Shader.PropertyToID("_ScrollSpeed");
        private static readonly int BlendWidthId = Shader.PropertyToID("_BlendWidth");
        private static readonly int BaseHalfWidthId = Shader.PropertyToID("_BaseHalfWidth");
        private static readonly int InvertId = Shader.PropertyToID("_Invert");

        private float _curtainOffset;

        public float curtainOffset
        {
            get => _curtainOffset;
            // Writes the half-width at once, so a change shows without waiting for Update; for
            // example, baseWidth 944 and an offset of 100 give 572.
            set
            {
                _curtainOffset = value;

                if (_instanceMaterial != null)
                {
                    _instanceMaterial.SetFloat(BaseHalfWidthId, baseWidth * 0.5f + value);
                }
            }
        }

        /// <summary>
        /// -1 marks the height as not yet captured; it is read once on first enable and reused for
        /// every later resize.
        /// </summary>
        private float _originalHeight = -1f;

        private Image _image;
        private RectTransform _rt;
        private Material _instanceMaterial;

        private void OnEnable()
        {
            _image = GetComponent<Image>();
            _rt = GetComponent<RectTransform>();

            // The copy is made once and kept across disable and enable, so these per-object values
            // never reach the material that other Images may share.
            if (_instanceMaterial == null)
            {
                _instanceMaterial = new Material(_image.material);
                _image.material = _instanceMaterial;
            }

            if (_originalHeight < 0f)
            {
                _originalHeight = _rt.sizeDelta.y;
            }

            ApplyWaveParameters();
        }

        private void Update()
        {
            ApplyWaveParameters();
        }

        private void ApplyWaveParameters()
        {
            // Does nothing until OnEnable has created the material copy and cached the
            // RectTransform.
            if (_instanceMaterial == null || _rt == null)
            {
                return;
            }

            if (!invert)
            {
                // The width covers the base width plus, on each side, the largest wave swing and
                // the blend; the defaults give 944 + 2 × (40 + 25 + 150) = 1374. Inverted bands
                // keep their size.
                float maxExtent = waveAmplitude + waveAmplitudeVariance + blendWidth;
                float totalWidth = baseWidth + maxExtent * 2f;
                _rt.sizeDelta = new Vector2(totalWidth, _originalHeight);
            }

            // With useImageColor on, the Image's current color is used, so anything animating the
            // Image color also tints the band.
            _instanceMaterial.SetColor(
                ColorId,
                (useImageColor && _image != null) ? _image.color : color
            );
            // The flag is sent as 1 or 0 because it is stored as a float shader property.
            _instanceMaterial.SetFloat(InvertId, invert ? 1f : 0f);
            // Reapplied every frame with curtainOffset, so edits to baseWidth take effect on the
            // next frame.
            _instanceMaterial.SetFloat(BaseHalfWidthId, baseWidth * 0.5f + curtainOffset);
            _instanceMaterial.SetFloat(WaveAmplitudeId, waveAmplitude);
            _instanceMaterial.SetFloat(
                WaveAmplitudeVarianceId,
                waveAmplitudeVariance
            );
            _instanceMaterial.SetFloat(WaveFrequencyId, waveFrequency);
            _instanceMaterial.SetFloat(VarianceFrequencyId, varianceFrequency);
            _instanceMaterial.SetFloat(ScrollSpeedId, scrollSpeed);
            _instanceMaterial.SetFloat(BlendWidthId, blendWidth);
        }
    }
}
