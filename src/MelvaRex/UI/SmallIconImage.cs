/*
 * Swaps a small UI image between normal and double-resolution sprites based on its size on screen.
 * SetSource stores the sprite and the Image and forces a fresh choice. LateUpdate then re-checks
 * every frame, and the sprite is only replaced when the chosen density changes. Both catalogs are
 * loaded from Resources on first use and kept in static fields shared by all instances. A variant
 * is looked up by the source sprite's name, and the source itself is used when there is no entry.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.UI
{
    /// <summary>
    /// Mala ikonka, ktera podle skutecne velikosti na obrazovce (v pixelech obrazovky)
    /// prepina mezi normalni a dvojnasobne-rezolucni variantou stejnojmenneho spritu.
    /// Chybi-li varianta, zustane zdrojovy sprite.
    /// </summary>
    [RequireComponent(typeof(Image))]
    public sealed class SmallIconImage : MonoBehaviour
    {
        private static Dictionary<string, Sprite> _normal;
        private static Dictionary<string, Sprite> _double;

        private Sprite _source;
        private Image _image;
        // 0 = jeste neresolvovano; jinak 1 pro normalni variantu, 2 pro dvojnasobne-rezolucni
        private int _density; 

        /// <summary>
        /// Until this is called, _image is null and Refresh does nothing.
        /// </summary>
        public void SetSource(Sprite source)
        {
            _source = source;
            _image = GetComponent<Image>();
            _density = 0;
            Refresh();
        }

        private void LateUpdate()
        {
            Refresh();
        }

        private void Refresh()
        {
            if (_source == null || _image == null)
            {
                return;
            }
            Canvas canvas = _image.canvas;
            float scale = canvas != null ? canvas.rootCanvas.scaleFactor : 1f;
            float sizeInScreenPixels = Mathf.Max(_image.rectTransform.rect.width, _image.rectTransform.rect.height) * scale;
            // Example: a 32 by 32 rect on a root canvas with scale factor 2 measures 64 screen
            // pixels and uses the 2x catalog. At scale 1.5 it measures 48 and uses the normal one.
            int density = sizeInScreenPixels > 51f ? 2 : 1;
            if (_density == density)
            {
                return;
            }
            _density = density;
            Dictionary<string, Sprite> catalog;
            if (density != 1)
            {
                catalog = _double ?? (_double = Load("UI/SmallIcons/icons-small-2x"));
            }
            else
            {
                catalog = _normal ?? (_normal = Load("UI/SmallIcons/icons-small"));
            }
            _image.sprite = catalog.TryGetValue(_source.name, out Sprite doubled) ? doubled : _source;
        }

        private static Dictionary<string, Sprite> Load(string path)
        {
            Dictionary<string, Sprite> map = new Dictionary<string, Sprite>();
            foreach (Sprite sprite in Resources.LoadAll<Sprite>(path))
            {
                // Dictionary.Add throws if two sprites in the folder share a name.
                map.Add(sprite.name, sprite); // jmeno klice = jmeno source sprity
            }
            return map;
        }
    }
}
