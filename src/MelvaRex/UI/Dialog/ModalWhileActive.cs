/*
 * Keeps every enabled instance in a shared static set so that AnyActive can report whether any
 * modal panel is open. When autoCursor is on, it also asks MenuCursorController to set up a cursor
 * for the panel once per enable.
 */
using System;
using System.Collections.Generic;
using MelvaRex.Screen;
using Object = UnityEngine.Object;
using MelvaRex.UI.Dialog;
using UnityEngine;

namespace MelvaRex.UI.Dialog
{
    [DisallowMultipleComponent]
    public class ModalWhileActive : MonoBehaviour
    {
        private static readonly HashSet<ModalWhileActive> Active =
            new HashSet<ModalWhileActive>();

        [Tooltip("Dat panelu pri otevreni kurzor (sestaveny z jeho viditelnych tlacitek).")]
        public bool autoCursor = true;

        public static bool AnyActive
        {
            get
            {
                Active.RemoveWhere(m => m == null);
                return Active.Count > 0;
            }
        }

        private bool _cursorBuildPending;

        private void OnEnable()
        {
            Active.Add(this);
            _cursorBuildPending = true;
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        private void Update()
        {
            // The cursor setup waits for the first Update after OnEnable and then runs once.
            if (!_cursorBuildPending) return;
            _cursorBuildPending = false;
            if (autoCursor) MenuCursorController.EnsureFor(gameObject);
        }
    }
}
