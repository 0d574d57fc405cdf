/*
 * Forwards ViewPager2 page-selected and scroll-state-changed notifications to delegates given at
 * construction. Either delegate may be null, and that notification is then ignored. Scroll
 * progress is not overridden.
 */
using AndroidX.ViewPager2.Widget;
using System;

namespace MeltaRo
{
    public class MyOnPageChangeCallback : ViewPager2.OnPageChangeCallback
    {
        Action<int> PageScrollStateChanged;
        Action<int> PageSelected;

        public MyOnPageChangeCallback(Action<int> pageSelectedCallback, Action<int> pageScrollCallback = null)
        {
            PageSelected = pageSelectedCallback;
            PageScrollStateChanged = pageScrollCallback;
        }

        public override void OnPageSelected(int position)
        {
            if (PageSelected != null)
                PageSelected(position);
        }

        /// <summary>
        /// The state value is passed through unchanged as ViewPager2's scroll-state constant.
        /// </summary>
        public override void OnPageScrollStateChanged(int state)
        {
            if (PageScrollStateChanged != null)
                PageScrollStateChanged(state);
        }
    }
}
