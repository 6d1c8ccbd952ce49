/*
 * Two GameObject extensions that rely on Unity's overloaded null comparison.
 */
using System;
using UnityEngine;

namespace MelvaRex.Utils
{
    public static class UnityExtensions
    {
        /// <summary>
        /// Run given action on the gameObject and all its children recursively.
        /// </summary>
        public static void RunOnChildrenRecursive(this GameObject gameObject, Action<GameObject> action)
        {
            if (gameObject == null) return;
            
            // Passing true includes inactive descendants, and the result also holds the object's
            // own Transform, so action runs on the object itself too.
            Transform[] allChildren = gameObject.GetComponentsInChildren<Transform>(true);
            foreach (Transform child in allChildren)
            {
                action.Invoke(child.gameObject);
            }
        }
        
        public static bool IsDestroyed( this GameObject gameObject )
        {
            // Unity's == reports a destroyed object as null while the C# reference remains, so
            // this is true only for destroyed objects, not for a plain null.
            return gameObject == null && !ReferenceEquals(gameObject, null);
        }
    }
}
