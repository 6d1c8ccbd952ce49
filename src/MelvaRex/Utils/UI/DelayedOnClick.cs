/*
 * Defers a Button's click by a fixed delay: each click starts a coroutine that may fire a Pressed
 * animator trigger, waits, and then invokes this component's own onClick event.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MelvaRex.Utils.UI
{
    /// <summary>
    /// Enforce delay when executing onClick method.
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class DelayedOnClick : MonoBehaviour
    {
        [SerializeField] [Range(0.01f, 3.0f)] private float delay = 0.01f;
        [SerializeField] [Space(10)] public UnityEvent onClick;

        private Button button;
        private Animator animator;
        private WaitForSeconds delayTimer;
        private bool clicked;

        public float GetDelay()
        {
            return delay;
        }

        private void Awake()
        {
            button = GetComponent<Button>();
            animator = GetComponent<Animator>();
            // The wait is built once here, so changing delay after Awake does not change it.
            delayTimer = new WaitForSeconds(delay);
        }

        private void Start()
        {
            button.onClick.AddListener(() => { StartCoroutine(DelayedClickCoroutine()); });
        }

        private IEnumerator DelayedClickCoroutine()
        {
            if (!clicked)
            {
                clicked = true;

                if (animator != null && button.transition == Selectable.Transition.None)
                {
                    animator.SetTrigger("Pressed");
                }
            }

            yield return delayTimer;
            // A second click during the wait starts another coroutine but skips the trigger; the
            // first coroutine to finish invokes onClick and clears the flag, so one that finds it
            // cleared invokes nothing.
            if (clicked)
            {
                onClick.Invoke();
                clicked = false;
            }
        }
    }
}
