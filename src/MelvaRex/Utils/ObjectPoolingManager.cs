using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MelvaRex.Utils
{
    /// <summary>
    /// Instantiates objects and placed them into lists for memory optimalization in runtime.
    /// Faster activating/deactivating in comparison of normal instantiate/destroy.
    /// </summary>
    public class ObjectPoolingManager : Singleton<ObjectPoolingManager>
    {
        /// <summary>
        /// Keyed by the requested type T, so GetObject&lt;Base&gt; and GetObject&lt;Derived&gt;
        /// keep separate lists even when one prefab serves both.
        /// </summary>
        private static readonly Dictionary<Type, List<MonoBehaviour>> gameObjectMap = new Dictionary<Type, List<MonoBehaviour>>();

        /// <summary>
        /// Creates specific number of instances and adds them into list. This should be done once during game init.
        /// </summary>
        /// <param name="objectCount"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static List<T> Init<T>(int objectCount, Transform target = null) where T : MonoBehaviour
        {
            List<T> instantiatedObjects = new List<T>();
            for (int i = 0; i < objectCount; i++)
            {
                T instance = GetObject<T>(target);
                instantiatedObjects.Add(instance);
            }

            return instantiatedObjects;
        }

        /// <summary>
        /// If there is instance avaiable, it will be returned, otherwise will be created new instance.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static T GetObject<T>(Transform target = null) where T : MonoBehaviour
        {
            // The list is created on first request for T, so any type can be pooled without an
            // Init call.
            List<MonoBehaviour> gameObjects = FindList<T>();
            if (gameObjects == null)
            {
                gameObjects = new List<MonoBehaviour>();
                AddList<T>(gameObjects);
            }

            // An instance counts as free only while its GameObject is inactive, so anything still
            // active stays out of reuse.
            MonoBehaviour instance = FindFirstInactive(gameObjects);
            if (instance == null)
            {
                T prefab = ResourcesManager.Instance.GetPrefab<T>();
                // With no target the new instance sits at scene root; otherwise Instantiate
                // parents it to target directly.
                instance = target == null ? Instantiate(prefab) : Instantiate(prefab, target);
                gameObjects.Add(instance);
            }

            if (target != null)
            {
                // Reused instances sit under the pool object after ReturnObject, so they are moved
                // under target again here.
                instance.transform.SetParent(target);
            }

            // Activation happens last, after parenting, so the object is not free for reuse while
            // in use.
            instance.gameObject.SetActive(true);
            // The cast relies on the list for T holding only instances created from the prefab for
            // T.
            return (T) instance;
        }

        /// <summary>
        /// Instance is not destroyed, just deactivated, so it can be reused.
        /// </summary>
        /// <param name="obj"></param>
        /// <typeparam name="T"></typeparam>
        public static void ReturnObject<T>(T obj) where T : MonoBehaviour
        {
            obj.gameObject.SetActive(false);
            // Parenting under the pool instance keeps returned objects alive when their previous
            // parent is destroyed.
            obj.transform.SetParent( ObjectPoolingManager.Instance.transform );
        }

        /// <summary>
        /// Returns all active instances of provided type back for reuse.
        /// </summary>
        public static void Clear<T>() where T : MonoBehaviour
        {
            List<MonoBehaviour> gameObjects = FindList<T>();
            if (gameObjects != null)
            {
                // Every instance of T is deactivated, including ones already returned.
                foreach (MonoBehaviour pooled in gameObjects)
                {
                    ReturnObject(pooled);
                }
            }
        }

        /// <summary>
        /// Complete destruction of all instances.
        /// </summary>
        public static void DestroyObjects<T>() where T : MonoBehaviour
        {
            List<MonoBehaviour> gameObjects = FindList<T>();
            if (gameObjects != null)
            {
                foreach (MonoBehaviour pooled in gameObjects)
                {
                    Destroy(pooled.gameObject);
                }
                // The list stays in the map but empty, so the next GetObject<T> creates fresh
                // instances from the prefab.
                gameObjects.Clear();
            }
        }

        private static List<MonoBehaviour> FindList<T>() where T : MonoBehaviour
        {
            gameObjectMap.TryGetValue(typeof(T), out var gameObjects);
            return gameObjects;
        }

        private static void AddList<T>(List<MonoBehaviour> objs) where T : MonoBehaviour
        {
            gameObjectMap.Add(typeof(T), objs);
        }

        private static MonoBehaviour FindFirstInactive(List<MonoBehaviour> gameObjects)
        {
            foreach (MonoBehaviour pooled in gameObjects)
            {
                if (!pooled.gameObject.activeSelf)
                {
                    return pooled;
                }
            }
            return null;
        }

        public static List<T> GetObjects<T>() where T : MonoBehaviour
        {
            List<MonoBehaviour> gameObjects = FindList<T>();
            if (gameObjects == null)
            {
                // Null, not an empty list, when T was never requested.
                return null;
            }
            return gameObjects.Cast<T>().ToList();
        }
    }
}
