using System;
using UnityEngine;
using UnityEngine.Events;

// Spusti akci, kdyz sledovany objekt prekroci danou pozici (jeho anchoredPosition.x).
// Detekuje jen samotny okamzik prekroceni mezi dvema snimky, ne kazdy snimek za hranici.
public class PositionEventTrigger : MonoBehaviour
{
    [Tooltip("Objekt, jehoz anchoredPosition.x se sleduje - typicky ScrollText.")]
    [SerializeField] private RectTransform target;
    [SerializeField] private PositionTrigger[] events;

    private float[] _lastX;

    void OnEnable()
    {
        // Clearing forces the next Update to re-record the start position rather than compare with
        // a stale one.
        _lastX = null; // po znovuzapnuti se vychozi pozice ulozi znovu
    }

    void Update()
    {
        if (target == null || events == null || events.Length == 0) return;

        float currentX = target.anchoredPosition.x;

        // A change in the number of events also reinitialises, so no event fires on that frame.
        if (_lastX == null || _lastX.Length != events.Length)
        {
            // Prvni beh: jen se ulozi vychozi pozice - zadna udalost se nespousti
            // za prekroceni, ktera probehla drive.
            _lastX = new float[events.Length];
            for (int i = 0; i < events.Length; i++) _lastX[i] = currentX;
            return;
        }

        for (int i = 0; i < events.Length; i++)
        {
            PositionTrigger evt = events[i];
            // The <= and >= let a value sitting exactly on triggerX count as the start of a
            // crossing, firing once it moves past.
            bool crossedUp = _lastX[i] <= evt.triggerX && currentX > evt.triggerX;
            bool crossedDown = _lastX[i] >= evt.triggerX && currentX < evt.triggerX;

            if ((evt.triggerWhenRising && crossedUp) || (!evt.triggerWhenRising && crossedDown))
                evt.onTrigger?.Invoke();

            // Each entry stores the same position; the per-event array only tracks the event
            // count.
            _lastX[i] = currentX;
        }
    }

    [Serializable]
    public class PositionTrigger
    {
        public float triggerX;
        [Tooltip("TRUE = spusti se, kdyz X roste a prekroci triggerX. FALSE = kdyz X klesa a podkroci triggerX (typicky pro scroll doleva, zaporny Scroll Speed).")]
        public bool triggerWhenRising;
        public UnityEvent onTrigger;
        [Tooltip("Jen pro prehlednost v Inspectoru.")]
        public string label = "";
    }
}
