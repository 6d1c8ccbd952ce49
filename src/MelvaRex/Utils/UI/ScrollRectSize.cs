/*
 * Scales the children of objectsLayout as pages of a scroll view: each child gets a scrollbar
 * position spaced evenly from 0 to 1, and the active one is scaled to 0.8 while the others get
 * 0.6. HandleScrollValueChanged compares the scrollbar value with the active page's position,
 * blends the active page and one neighbour between the two scales, and moves the active index by
 * one once the value passes a whole step. UpdateRectObjects rebuilds the page list when the
 * children change and then applies a page through SetActivePage.
 */
using System.Collections.Generic;
using MelvaRex.Utils.Debug;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.Utils.UI
{
    public class ScrollRectSize : MonoBehaviour
    {
        [SerializeField] private Scrollbar scrollbar;
        [SerializeField] private GameObject objectsLayout;

        private List<Transform> transformObjectsInLayout;
        
        private int numberOfPages;
        private int activePage;
        private float activePageValue;
        private float scrollbarPageSize;
        /// <summary>
        /// Index i holds i times scrollbarPageSize, the scrollbar value tied to page i, so 5 pages
        /// give 0, 0.25, 0.5, 0.75 and 1.
        /// </summary>
        private List<float> pageSizes;
        /// <summary>
        /// Gap between the two scales, 0.2 with the defaults, used as the full range of the blend.
        /// </summary>
        private float differenceOfSizeRects;

        private float sizeOfNonActiveRect = 0.6f;
        private float sizeOfActiveRect = 0.8f;

        private void Awake()
        {
            DebugUtils.Assert(scrollbar != null, "Scrollbar must be specified!");

            transformObjectsInLayout = new List<Transform>();
            
            for (int i = 0; i < objectsLayout.transform.childCount; i++)
            {
                transformObjectsInLayout.Add(objectsLayout.transform.GetChild(i));
            }

            numberOfPages = transformObjectsInLayout.Count;
            // The 0..1 range is split among the gaps between pages, so n pages give a step of 1/(n
            // - 1).
            scrollbarPageSize = 1f / (numberOfPages - 1f);
            pageSizes = new List<float>();
            float pageSize = 0;
            for (int i = 0; i < numberOfPages; i++)
            {
                pageSizes.Add(pageSize);
                pageSize += scrollbarPageSize;
            }
            
            // activePage is still 0 here, so the first page is taken as active; no scale is
            // applied until SetActivePage runs.
            activePageValue = pageSizes[activePage];

            differenceOfSizeRects = sizeOfActiveRect - sizeOfNonActiveRect;
        }
        
        public void UpdateRectObjects(int page)
        {
            // Rebuilt from scratch so added or removed children are picked up in their current
            // order.
            transformObjectsInLayout = new List<Transform>();
            
            for (int i = 0; i < objectsLayout.transform.childCount; i++)
            {
                transformObjectsInLayout.Add(objectsLayout.transform.GetChild(i));
            }

            numberOfPages = transformObjectsInLayout.Count;
            scrollbarPageSize = 1f / (numberOfPages - 1f);
            pageSizes = new List<float>();
            float pageSize = 0;
            for (int i = 0; i < numberOfPages; i++)
            {
                pageSizes.Add(pageSize);
                pageSize += scrollbarPageSize;
            }
            
            // Reads the requested page, which is valid for the new page count, before
            // SetActivePage applies it.
            activePageValue = pageSizes[page];

            differenceOfSizeRects = sizeOfActiveRect - sizeOfNonActiveRect;
            
            SetActivePage(page);
        }

        public void SetActivePage(int page)
        {
            activePage = page;
            activePageValue = pageSizes[activePage];

            int index = 0;
            foreach (Transform rectTransform in transformObjectsInLayout)
            {
                // Every page is reset to the inactive scale and only the one at index page gets
                // the active scale, which clears any partial blend left by scrolling.
                Vector2 newSizeDelta = new Vector2(sizeOfNonActiveRect, sizeOfNonActiveRect);
                if (page == index)
                {
                    newSizeDelta = new Vector2(sizeOfActiveRect, sizeOfActiveRect);
                }

                rectTransform.localScale = newSizeDelta;
                index++;
            }
        }

        private void Update()
        {
        }

        public void HandleScrollValueChanged()
        {
            // Exact equality with the active page's position leaves nothing to blend.
            if (activePageValue == scrollbar.value)
            {
                return;
            }

            #region ScrolledRight

            // The value is below the active page's position, so the page at the lower index is the
            // one growing.
            if (activePageValue > scrollbar.value)
            {
                float differenceBetweenValues = activePageValue - scrollbar.value;
                
                #region Transition
                // Past a whole step the active page is set back to inactive and the index moves by
                // only one page per call; blending resumes on the next value change.
                if (differenceBetweenValues > scrollbarPageSize)
                {
                    Vector2 newSizeDelta = new Vector2(sizeOfNonActiveRect, sizeOfNonActiveRect);
                    transformObjectsInLayout[activePage].localScale = newSizeDelta;
                    
                    activePage--;
                    activePageValue = pageSizes[activePage];
                    
                    return;
                }
                #endregion
                
                #region ScaleChange
                // ratio runs 0..1 across one step; e.g. step 0.25, active position 0.5 and value
                // 0.4 give ratio 0.4 and change 0.08, so the active page scales to 0.72 and its
                // neighbour to 0.68.
                float ratio = differenceBetweenValues / scrollbarPageSize;

                float changeInSize = differenceOfSizeRects * ratio;
                float newActivePageValue = sizeOfActiveRect - changeInSize;
                Vector2 newActiveSizeDelta = new Vector2(newActivePageValue, newActivePageValue);
                transformObjectsInLayout[activePage].localScale = newActiveSizeDelta;

                // Page 0 has no lower neighbour to grow.
                if (activePage == 0) return;
                changeInSize = differenceOfSizeRects * ratio;
                float newNextPageActivePageValue = sizeOfNonActiveRect + changeInSize;
                Vector2 newNextActiveSizeDelta = new Vector2(newNextPageActivePageValue, newNextPageActivePageValue);
                transformObjectsInLayout[activePage - 1].localScale = newNextActiveSizeDelta;   
                #endregion
            }

            #endregion

            #region ScrolledLeft

            else if (activePageValue < scrollbar.value)
            {
                // Same steps as the branch above for a rising value, with the page at the next
                // index growing instead.
                float differenceBetweenValues = scrollbar.value - activePageValue;
                
                #region Transition

                if (differenceBetweenValues > scrollbarPageSize)
                {
                    Vector2 newSizeDelta = new Vector2(sizeOfNonActiveRect, sizeOfNonActiveRect);
                    transformObjectsInLayout[activePage].localScale = newSizeDelta;

                    activePage++;
                    activePageValue = pageSizes[activePage];

                    return;
                }
                
                #endregion
                
                #region ScaleChange
                float ratio = differenceBetweenValues / scrollbarPageSize;

                float changeInSize = differenceOfSizeRects * ratio;
                float newActivePageValue = sizeOfActiveRect - changeInSize;
                Vector2 newActiveSizeDelta = new Vector2(newActivePageValue, newActivePageValue);
                transformObjectsInLayout[activePage].localScale = newActiveSizeDelta;

                // The last page has no higher neighbour to grow.
                if (activePage == pageSizes.Count - 1) return;
                changeInSize = differenceOfSizeRects * ratio;
                float newNextPageActivePageValue = sizeOfNonActiveRect + changeInSize;
                Vector2 newNextActiveSizeDelta = new Vector2(newNextPageActivePageValue, newNextPageActivePageValue);
                transformObjectsInLayout[activePage + 1].localScale = newNextActiveSizeDelta;
                #endregion
            }
            #endregion
        }
    }
}
