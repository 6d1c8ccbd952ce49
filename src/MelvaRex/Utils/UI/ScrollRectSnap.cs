/*
 * Snaps a scroll view to whole pages numbered from 1, where page 1 sits at scrollbar value 1 and
 * the last page at 0. Each frame, unless auto snap is off or a snap is running, it records the
 * value when a touch starts and on touch end picks the previous, next or current page by how far
 * the value moved. ScrollToPage animates in a coroutine while GoToPage jumps at once; both get
 * their target from PreparePageTransition.
 */
using System.Collections;
using System.Collections.Generic;
using MelvaRex.Utils.Debug;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.Utils.UI
{
    /// <summary>
    /// Enforces snapping on page of given ScrollRect. Has ability to switch page programmatically.
    /// </summary>
    [RequireComponent(typeof(ScrollRect))]
    public class ScrollRectSnap : MonoBehaviour
    {
        [SerializeField] private Scrollbar scrollbar;

        /// <summary>
        /// Pages are 1-based, so page n uses position index n - 1.
        /// </summary>
        private const int firstPage = 1;
        private int currentPage = firstPage;
        
        [SerializeField] private float scrollSpeed = 10f;
        [SerializeField] private float scrollSnapTolerance = 0.1f;
        private float scrollTarget;
        private bool isScrolling;
        private float startScroll;
        [SerializeField] private bool turnOffAutoSnap;

        private List<float> customPagePositions = null;

        /// <summary>
        /// Must be set before paging unless SetCustomPagePositions sets it; it is also the last
        /// valid page number.
        /// </summary>
        public int PageCount { get; set; }
        public delegate void OnPageChangedDelegate(int page);
        public event OnPageChangedDelegate OnPageChangedEvent;
        public delegate void OnPageChangingDelegate(int page);
        public event OnPageChangingDelegate OnPageChangingEvent;

        private void Awake()
        {
            DebugUtils.Assert(scrollbar != null, "Scrollbar must be specified!");
        }

        private void Update()
        {
            if(turnOffAutoSnap) return;
            
            CheckScrolling();
        }

        private void CheckScrolling()
        {
            // Touches are ignored while a snap animation runs.
            if (isScrolling)
            {
                return;
            }
            
            if (InputManager.GetTouchStarted())
            {
                DebugUtils.Log("startScroll: " + startScroll);
                startScroll = scrollbar.value;
            }

            if (InputManager.GetTouchEnded())
            {
                // A value equal to the start, as after a tap, triggers no snap.
                if (scrollbar.value != startScroll)
                {
                    // A higher value means an earlier page, since page 1 is at 1: with tolerance
                    // 0.1, a move from 0.5 to 0.65 goes back a page and one to 0.55 snaps back to
                    // the current page.
                    if (scrollbar.value > startScroll + scrollSnapTolerance)
                    {
                        DebugUtils.Log("ScrollToPreviousPage");
                        ScrollToPreviousPage();
                    }
                    else if (scrollbar.value < startScroll - scrollSnapTolerance)
                    {
                        DebugUtils.Log("ScrollToNextPage");
                        ScrollToNextPage();
                    }
                    else
                    {
                        ScrollToPage(currentPage);
                    }
                }
            }
        }

        public void ScrollToPreviousPage()
        {
            // At the first page this does nothing, not even a snap back.
            if (currentPage > firstPage)
            {
                currentPage--;
                ScrollToPage(currentPage);
            }
        }

        public void ScrollToNextPage()
        {
            if (currentPage < PageCount)
            {
                currentPage++;
                ScrollToPage(currentPage);
            }
        }

        public void GoToPage(int page)
        {
            PreparePageTransition(page);
            OnPageChangingEvent?.Invoke(currentPage);
            Canvas.ForceUpdateCanvases();
            scrollbar.value = scrollTarget;
            OnPageChangedEvent?.Invoke(currentPage);
            DebugUtils.Log("GoToPage " + page + ", scrollTarget " + scrollTarget);
        }

        public void ScrollToPage(int page)
        {
            PreparePageTransition(page);
            DebugUtils.Log("ScrollToPage " + page + ", scrollTarget " + scrollTarget);
            StartCoroutine(ScrollCoroutine());
        }

        /// <summary>
        /// The first page is at 1; each next page subtracts the running total of sizes plus spacing
        /// divided by maxOffSet, and is 0 once the total reaches maxOffSet. Sizes 200, 200, 200
        /// with spacing 20 and maxOffSet 500 give 1, 0.56, 0.12 and 0, so PageCount is one more
        /// than the number of sizes.
        /// </summary>
        public void SetCustomPagePositions(List<float> customPageSizes, float maxOffSet, float pageSpacing)
        {
            customPagePositions = new List<float>();

            float currentSize = 0;
            customPagePositions.Add(1f);
            foreach (float size in customPageSizes)
            {
                currentSize += (size + pageSpacing);
                if (currentSize < maxOffSet)
                {
                    customPagePositions.Add(1f - currentSize / maxOffSet);
                }
                else
                {
                    customPagePositions.Add(0);
                }
            }

            PageCount = customPagePositions.Count;
        }
        
        private void PreparePageTransition(int page)
        {
            // Valid pages run from 1 to PageCount inclusive; an out-of-range page goes to
            // DebugUtils.Assert with its number in the message.
            if (page < firstPage || page > PageCount)
            {
                DebugUtils.Assert(page >= firstPage && !(page > PageCount), "Unsupported page " + page);
            }

            currentPage = page;

            if (customPagePositions != null)
            {
                scrollTarget = customPagePositions[page - firstPage];
            }
            else
            {
                // Without custom positions pages are evenly spaced: with PageCount 4 the step is
                // 1/3 and page 3 targets 1 - 2/3, about 0.33.
                float eachStep = 1 / (((float)PageCount - firstPage));
                scrollTarget = 1f - ((page - firstPage) * eachStep);
            }
        }
        
        private IEnumerator ScrollCoroutine()
        {
            isScrolling = true;
            OnPageChangingEvent?.Invoke(currentPage);

            while (true)
            {
                // Each frame closes scrollSpeed times deltaTime of the remaining gap, e.g. about
                // 16% at speed 10 and 60 fps, so the loop stops within 0.001 of the target instead
                // of waiting for an exact match.
                scrollbar.value = Mathf.Lerp(scrollbar.value, scrollTarget, scrollSpeed * Time.deltaTime);
                if (scrollbar.value < scrollTarget && scrollbar.value >= (scrollTarget - 0.001f) ||
                    scrollbar.value > scrollTarget && scrollbar.value <= (scrollTarget + 0.001f)
                    || scrollbar.value == scrollTarget)
                {
                    break;
                }

                yield return null;
            }

            Canvas.ForceUpdateCanvases();
            scrollbar.value = scrollTarget;
            // Setting the exact target and storing it as startScroll means a later touch end with
            // no further movement causes no new snap.
            startScroll = scrollbar.value;
            isScrolling = false;
            
            OnPageChangedEvent?.Invoke(currentPage);
        }
    }
}
