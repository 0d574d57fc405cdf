/*
 * Adapts a plain Action into a view click listener that runs the callback on every click, ignoring
 * which view was clicked.
 */
using Android.Views;
using System;

namespace MeltaRo
{
    public class DefaultClickListener : Java.Lang.Object, View.IOnClickListener
    {
        Action callback;
        public DefaultClickListener(Action callback)
        {
            this.callback = callback;
        }

        public void OnClick(View v)
        {
            callback();
        }
    }
}
