using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelvaRex.Utils
{
    // Runtime state shared by all singleton types.
    internal static class SingletonRuntimeState
    {
        /// <summary>
        /// Static flag shared across every Singleton&lt;T&gt;, so once any singleton sees quit, all
        /// Instance getters return null.
        /// </summary>
        public static bool IsQuitting;

        /// <summary>
        /// Runs before the first scene loads so the flag resets when play starts again without a
        /// domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ResetOnSessionStart() => IsQuitting = false;
    }

    // Editor / runtime helpers used by Singleton<T>.
    internal static class UnityEditorInternalCheck
    {
        public static bool IsAssetOrPrefab(GameObject go)
        {
            // Only null is treated as an asset or prefab; every live object passes.
            if (go == null) return true;

            return false;
        }
    }

    /// <summary>
    /// Inherit from this base class to create a singleton.
    /// Inherits MonoBehaviour, so the derived class can be placed on a GameObject
    /// in the scene and can use Awake, Start, Update, and other MonoBehaviour lifecycle events.
    /// e.g. Public class MyClassName : Singleton<MyClassName> {}
    /// </summary>
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static string AutoCreatedName => "Singleton (" + typeof(T).Name + ")";

        private static T instance;

        public static T Instance
        {
            get
            {
                // Returns null during quit so a getter in OnDestroy does not spawn a new object
                // that outlives the session.
                if (SingletonRuntimeState.IsQuitting) return null;

                if (instance != null)
                    return instance;

                // Find all instances in the loaded scenes
                List<T> instances = FindObjectsOfTypeResourcesExcluded<T>(true); // Including inactive instances

                // Objects named AutoCreatedName were made by this getter, so duplicates among them
                // are removed rather than reported.
                if (instances.Count > 1)
                {
                    // If multiple instances were found, there is an inconsistency.
                    // But test if it is not a scene object, that has an automatically generated name.

                    List<T> sceneOwnedObjects = new List<T>();
                    foreach (T obj in instances)
                        if (obj.gameObject.name != AutoCreatedName)
                            sceneOwnedObjects.Add(obj);

                    // If there are more then one scene object, throw an exception.
                    if (sceneOwnedObjects.Count > 1)
                        throw new Exception($"{sceneOwnedObjects.Count} objects found but should be only one as singleton!");

                    // Otherwise keep the object from scene or the first one if none from the scene is available.
                    T correct = sceneOwnedObjects.Count == 1 ? sceneOwnedObjects[0] : instances[0];

                    // Every instance other than the chosen one is destroyed and a warning is
                    // logged against it.
                    foreach (T redundantObject in instances)
                        if (redundantObject != correct)
                        {
                            UnityEngine.Debug.LogWarning($"[Singleton] Zahazuji prebyvajici '{AutoCreatedName}' - zustava " +
                                             (sceneOwnedObjects.Count == 1
                                                 ? $"objekt ze sceny '{correct.gameObject.name}'."
                                                 : "prvni z nich."), redundantObject.gameObject);

                            // Destroy is unavailable outside play mode, so DestroyImmediate is
                            // used there.
                            if (Application.isPlaying)
                                Destroy(redundantObject.gameObject);
                            else
                                DestroyImmediate(redundantObject.gameObject);
                        }

                    // Reset the found instances to only the correct one.
                    instances = new List<T> { correct };
                }

                if (instances.Count == 1)
                {
                    // With zero found, instance stays null and the fallbacks below run.
                    instance = instances[0];
                }

                // Outside play mode also look among all loaded objects; assets and prefabs are skipped.
                if (instance == null && !Application.isPlaying)
                {
                    // Resources.FindObjectsOfTypeAll also returns objects not in any loaded scene.
                    foreach (T obj in Resources.FindObjectsOfTypeAll<T>())
                    {
                        if (obj == null) continue;
                        if (!UnityEditorInternalCheck.IsAssetOrPrefab(obj.gameObject))
                        {
                            instance = obj;
                            break; // Prefer the first scanned
                        }
                    }
                }

                if (instance == null)
                {
                    // Create a new one if nothing was found
                    GameObject newObj = new GameObject(AutoCreatedName);
                    // Outside play mode the object is kept from being saved into the scene.
                    if (!Application.isPlaying)
                        newObj.hideFlags = HideFlags.DontSave;

                    // Awake does not run outside play mode, so instance is assigned here from
                    // AddComponent and the return below gets the new component.
                    instance = newObj.AddComponent<T>();
                }

                return instance;
            }
        }

        /// <summary>
        /// Auto Activate
        /// Activates the singleton's GameObject in Awake if it is inactive.
        /// </summary>
        protected virtual bool AutoActivate => false;

        /// <summary>
        /// Prefer New Instance
        /// Allows overwriting of a singleton instance with a new instance.
        /// The old instance is destroyed.
        /// </summary>
        protected virtual bool PreferNewInstance => false;

        /// <summary>
        /// Don't Destroy On Load
        /// Sets a singleton instance with DontDestroyOnLoad, so it persists between scenes.
        /// Use only for persistent objects, not scene-dependent standalones.
        /// </summary>
        protected virtual bool DontDestroy => false;

        /// <summary>
        /// Awake is what assigns instance; a subclass overriding it must call base.Awake or
        /// Instance keeps creating objects.
        /// </summary>
        protected virtual void Awake()
        {
            // Enforce the singleton
            if (instance != null && instance != this)
            {
                // Destroy any automatically generated instance.
                if (instance.gameObject.name == AutoCreatedName)
                    Destroy(instance.gameObject);
                // Preferring a new instance kills the old one
                else if (PreferNewInstance)
                    Destroy(instance.gameObject);
                // Destroy the new instance if this object is not active
                else
                {
                    // An active duplicate is not destroyed and replaces the stored instance below;
                    // only inactive duplicates are removed.
                    if (!this.gameObject.activeInHierarchy)
                    {
                        Destroy(this.gameObject);
                        return;
                    }
                }
            }

            instance = this as T;

            // Activate the instance if it is inactive
            if (AutoActivate && this.gameObject != null && !instance.gameObject.activeInHierarchy)
                instance.gameObject.SetActive(true);

            // DontDestroyOnLoad acts on the whole GameObject of this component, which must be a
            // root object.
            if (DontDestroy)
                DontDestroyOnLoad(instance);
        }

        protected virtual void OnApplicationQuit()
        {
            // Stops the singleton from being returned or recreated while quitting
            SingletonRuntimeState.IsQuitting = true;
        }

        // Finds components in all loaded scenes, optionally including inactive ones.
        static List<U> FindObjectsOfTypeResourcesExcluded<U>(bool includeInactive = false)
        {
            List<U> result = new List<U>();
            int sceneCount = SceneManager.sceneCount;
            // Only loaded scenes are walked, so prefabs and assets never appear in the result.
            for (int i = 0; i < sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded) continue;

                foreach (GameObject go in scene.GetRootGameObjects())
                    result.AddRange(go.GetComponentsInChildren<U>(includeInactive));
            }
            return result;
        }
    }
}
