/*
 * Looks up Unity assets by building paths under the Resources folder, and can also fetch a sprite
 * over HTTP. Every public getter joins a configured folder name with the caller's name, then hands
 * off to one of two loaders: GetObject loads a single asset by path, and GetAtlasObject loads
 * every sub-asset under an atlas path and picks one by name. When caching is on, both loaders
 * share one dictionary keyed by the full path, and ClearCache empties it. Online sprites go
 * through a separate name-keyed dictionary and a coroutine, and the result comes back through a
 * callback.
 */
using System.Collections;
using System.Collections.Generic;
using MelvaRex.Utils;
using MelvaRex.Utils.Debug;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace MelvaRex
{
    public class ResourcesManager : Singleton<ResourcesManager>
    {
        /// <summary>
        /// These folder names are public instance fields, so they can be set per component, and
        /// each path is built from their current values at call time.
        /// </summary>
        public string PREFABS_DIR = "Prefabs";
        public string TEXTURES_DIR = "Textures";
        public string TEXTS_DIR = "Texts";
        public string LEVELS_DIR = "Levels";
        public string TUTORIAL_DIR = "Tutorial";
        public string LAYOUT_BACKGROUND_DIR = "TableStages";
        public string CARDS_DIR = "Cards";
        public string TRICKS_DIR = "Tricks";
        public string EFFECT_DIR = "Effects";
        public string SHOP_DIR = "Shop";
        public string TRICKS_EFFECTS_DIR = "TrickEffects";
        public string SOUND_DIR = "Sound";
        public string MUSIC_DIR = "Music";

        public string CARD_FRONT_DIR = "Front";
        public string CARD_HEROES_DIR = "Heroes";
        public string CORE_GAME_GUI_DIR = "CoreGameGui";
        
        public string TABLE_STAGE_TEXTURE_DIR = "TableStagesTexture";
        public string GUI_ATLAS_MAIN_DIR = "guiAtlasMain";
        public string GUI_ATLAS_SEC_DIR = "gui_AtlasSec";
        public string GUI_HAT_UI_BOXES_DIR = "hatUIBoxes";
        public string GUI_HAT_REWARDS_DIR = "hatOpeningRewards";
        public string GUI_HAT_DESIGN_DIR = "guiHats";
        public string GUI_TRICK_FRAMES_DIR = "guiTrickFrames";
        public string GUI_COMPOUND_HAT_DIR = "guiCompoundHats";

        public enum CardSkin
        {
            DEFAULT
        }

        /// <summary>
        /// When false, nothing is read from or written to the cache, so every call loads again
        /// through Resources.
        /// </summary>
        public bool caching;
        public CardSkin cardSkin;
        /// <summary>
        /// Keyed by the full Resources path. Single assets from GetObject and atlas sprites from
        /// GetAtlasObject (as atlasPath/spriteName) live in the same dictionary.
        /// </summary>
        private readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        /// <summary>
        /// Returns the cached object if caching is on and the path has an entry. Otherwise it loads
        /// with Resources.Load and caches only a non-null result, so a missing asset is looked up
        /// again on every call. A missing result is returned as null.
        /// </summary>
        private T GetObject<T>(string pathName, bool checkExistence = true) where T : Object
        {
            Object o = null;

            if (caching)
            {
                cache.TryGetValue(pathName, out o);
            }

            if (o == null)
            {
                DebugGameUtils.LogResources<T>("loading", pathName);
                o =  Resources.Load<T>(pathName);
                if (o != null && caching)
                {
                    cache.Add(pathName, o);
                }
            }
            else
            {
                DebugGameUtils.LogResources<T>("cached", pathName);
            }

            // Callers pass checkExistence false when a missing asset is acceptable; then neither
            // the error log nor the assert runs.
            if (checkExistence)
            {
                if (o == null)
                {
                    DebugGameUtils.LogErrorResources<T>("not found", pathName);
                }
                DebugUtils.Assert(o != null, "Can't find resource " + typeof(T).Name + " on path " + pathName);
            }
            return o as T;
        }

        /// <summary>
        /// Builds the key atlasPathName/objectName. For example, atlas
        /// "Textures/CoreGameGui/guiHats" with name "x" gives "Textures/CoreGameGui/guiHats/x". A
        /// cache hit returns at once; on a miss the whole atlas is loaded.
        /// </summary>
        private T GetAtlasObject<T>(string atlasPathName, string objectName) where T : Object
        {
            Object o = null;
            string pathName = atlasPathName + "/" + objectName;

            if (caching)
            {
                cache.TryGetValue(pathName, out o);
            }
            if (o == null)
            {
                DebugGameUtils.LogResources<T>("loading", pathName);
                // LoadAll returns every sub-asset of type T at that path, so one miss fills the
                // cache for all sprites in the atlas, and later lookups of their siblings are
                // cache hits.
                T[] sprites = Resources.LoadAll<T>(atlasPathName);

                // The loop runs whether or not caching is on; only the cache writes depend on it.
                if (sprites != null)
                {
                    foreach (T sprite in sprites)
                    {
                        string spriteKey = atlasPathName + "/" + sprite.name;
                        // If two sprites share a name, the cache keeps the first, while the
                        // assignment below keeps the last match in the array.
                        if (caching && !cache.ContainsKey(spriteKey))
                        {
                            cache.Add(spriteKey, sprite);
                        }

                        if (spriteKey == pathName)
                        {
                            o = sprite;
                        }
                    }
                }
            }
            else
            {
                DebugGameUtils.LogResources<T>("cached", pathName);
            }

            // A missing atlas sprite only logs a warning and returns null; unlike GetObject there
            // is no existence option and no assert.
            if (o == null)
            {
                DebugUtils.LogWarning("Can't find resource " + typeof(T).Name + " on path " + pathName);
            }
            return o as T;
        }

        public AudioSource GetMusicPrefab(string name)
        {
            return GetPrefab<AudioSource>(MUSIC_DIR + "/" + name);
        }
        public AudioSource GetSoundPrefab(string name)
        {
            return GetPrefab<AudioSource>(SOUND_DIR + "/" + name);
        }
        public GameObject GetTrickEffectPrefab(string name)
        {
            return GetPrefab(TRICKS_EFFECTS_DIR + "/" + name);
        }
        public TextAsset GetTexts(string name)
        {
            return GetObject<TextAsset>(TEXTS_DIR + "/" + name);
        }

        public TextAsset GetLevel(string name)
        {
            return GetObject<TextAsset>(LEVELS_DIR + "/" + name);
        }

        public GameObject GetPrefab(string name)
        {
            string path = CompositePrefabsDir(name);
            return GetObject<GameObject>(path);
        }

        /// <summary>
        /// Loads the prefab as a GameObject and returns the component of type T on its root object.
        /// </summary>
        public T GetPrefab<T>(string name)
        {
            string path = CompositePrefabsDir(name);
            return GetObject<GameObject>(path).GetComponent<T>();
        }

        /// <summary>
        /// Uses the type name as the file name, so GetPrefab&lt;Foo&gt;() loads "Prefabs/Foo" as a
        /// Foo.
        /// </summary>
        public T GetPrefab<T>() where T : UnityEngine.Object
        {
            string path = CompositePrefabsDir(typeof(T).Name);

            return GetObject<T>(path);
        }

        public Sprite GetTableStageTexture(string name)
        {
            string path = CompositeTexturesDir(TABLE_STAGE_TEXTURE_DIR + "/" + name);
            return GetObject<Sprite>(path);
        }

        public Sprite GetEffectsSprite(string name)
        {
            string path = CompositeTexturesDir(EFFECT_DIR + "/" + name);
            return GetObject<Sprite>(path);
        }

        public Sprite GetCompoundHatGUITexture(string suffix)
        {
            string atlas = CompositeTexturesDir(CORE_GAME_GUI_DIR + "/" + GUI_COMPOUND_HAT_DIR);
            return GetAtlasObject<Sprite>(atlas, suffix);
        }

        public Sprite GetHatGUITexture(string suffix)
        {
            string atlas = CompositeTexturesDir(CORE_GAME_GUI_DIR + "/" + GUI_HAT_DESIGN_DIR);
            return GetAtlasObject<Sprite>(atlas, suffix);
        }

        public Sprite GetTrickInnerFrameTexture(string suffix)
        {
            string atlas = CompositeTexturesDir(CORE_GAME_GUI_DIR + "/" + GUI_TRICK_FRAMES_DIR);
            return GetAtlasObject<Sprite>(atlas, suffix);
        }

        public Sprite GetHatRewardTexture(string suffix)
        {
            string atlas = CompositeTexturesDir(CORE_GAME_GUI_DIR + "/" + GUI_HAT_REWARDS_DIR);
            return GetAtlasObject<Sprite>(atlas, suffix);
        }
        public Sprite GetHatBoxGUITexture(string suffix)
        {
            string atlas = CompositeTexturesDir(CORE_GAME_GUI_DIR + "/" + GUI_HAT_UI_BOXES_DIR);
            return GetAtlasObject<Sprite>(atlas, suffix);
        }
        public Sprite GetHatBoxGUITextureFullNoMoreSlots()
        {
            return GetHatGUITexture("guiFullNoMoreSlot");
        }
        public Sprite GetTexturesAtlasSprite(string suffix)
        {
            string atlas = CompositeTexturesDir(CORE_GAME_GUI_DIR + "/" + GUI_ATLAS_MAIN_DIR);
            return GetAtlasObject<Sprite>(atlas, suffix);
        }
        public Sprite GetTexturesAtlasSec(string suffix)
        {
            string atlas = CompositeTexturesDir(CORE_GAME_GUI_DIR + "/" + GUI_ATLAS_SEC_DIR);
            return GetAtlasObject<Sprite>(atlas, suffix);
        }

        public Sprite GetShopCardSprite(string suffix)
        {

            string path = CompositeTexturesDir(SHOP_DIR+ "/" + suffix);
            return GetObject<Sprite>(path);
        }

        public GameObject GetLayoutBackgroundPrefab(string currentLid)
        {
            string path = CompositePrefabsDir(LAYOUT_BACKGROUND_DIR + "/" + currentLid);
            return GetObject<GameObject>(path);
        }

        public Sprite GetSprite(string name)
        {
            string path = CompositeTexturesDir(name);
            return GetObject<Sprite>(path);
        }

        /// <summary>
        /// Keyed by the caller's name, not by a URL, and kept apart from the Resources cache, so
        /// ClearCache does not touch it.
        /// </summary>
        private readonly Dictionary<string, Sprite> downloadedSpriteCache = new Dictionary<string, Sprite> ();
        public string DOWNLOAD_TEXTURE_URL = "https://static.wikia.nocookie.net/gensin-impact/images/5/5a/Character_Paimon_Card.png/revision/latest/scale-to-width-down/281?cb=20200602200646";

        /// <summary>
        /// On a cache hit the callback runs synchronously before this method returns; otherwise it
        /// runs later, after the coroutine finishes.
        /// </summary>
        public void GetSpriteOnline(string name, System.Action<Sprite> completed)
        {
            downloadedSpriteCache.TryGetValue(name, out Sprite cachedSprite);

            if (cachedSprite != null)
            {
                completed(cachedSprite);
                return;
            }

            DownloadSprite(name, sprite =>
            {
                // Only successful downloads are stored, so a failed name is downloaded again on
                // the next call.
                if (sprite != null) downloadedSpriteCache[name] = sprite;
                completed(sprite);
            }
            );
        }

        private void DownloadSprite(string name, System.Action<Sprite> completed)
        {
            DownloadTexture(name, texture =>
            {
                if (texture == null)
                {
                    completed(null);
                    return;
                }
                float pixelsPerUnit = 1;
                // The pivot is the bottom-left corner and there is one pixel per unit, so a
                // 200x100 texture becomes a sprite 200 by 100 world units in size.
                Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0f, 0f), pixelsPerUnit);
                completed(sprite);
            }
            );
        }


        private void DownloadTexture(string name, System.Action<Texture2D> completed)
        {
            StartCoroutine(GetTexture(name, completed));
        }

        /// <summary>
        /// The request URL comes from the DOWNLOAD_TEXTURE_URL field; yielding on SendWebRequest
        /// suspends the coroutine until the response arrives.
        /// </summary>
        IEnumerator GetTexture(string name, System.Action<Texture2D> completed)
        {
            UnityWebRequest www = UnityWebRequestTexture.GetTexture(DOWNLOAD_TEXTURE_URL);
            yield return www.SendWebRequest();

            // Both a transport failure and an HTTP error status are turned into a null texture for
            // the callback, after logging.
            if (www.isNetworkError || www.isHttpError)
            {
                DebugGameUtils.LogErrorResources<Texture2D>("ResourcesManager.DownloadTexture", DOWNLOAD_TEXTURE_URL);
                DebugUtils.LogError("ResourcesManager.DownloadTexture(" + DOWNLOAD_TEXTURE_URL + ") " + www.error);
                completed(null);
            }
            else
            {
                Texture2D texture = DownloadHandlerTexture.GetContent(www);
                completed(texture);
            }
        }

        private string CompositePrefabsDir(string suffix)
        {
            return CompositeDir(PREFABS_DIR, suffix);
        }
        private string CompositeTexturesDir(string suffix)
        {
            return CompositeDir(TEXTURES_DIR, suffix);
        }
        /// <summary>
        /// Joins with a single slash, for example "Prefabs" and "Heroes" give "Prefabs/Heroes";
        /// Resources paths are relative to a Resources folder and have no file extension.
        /// </summary>
        private string CompositeDir(string prefix, string suffix)
        {
            return prefix + "/" + suffix;
        }
        
        public void ClearCache()
        {
            cache.Clear();
            // Clearing the dictionary first drops this manager's references, so the unload can
            // free the assets that nothing else still references.
            Resources.UnloadUnusedAssets();
        }
    }
}
