using AndroidX.Activity.Result;
using System;

namespace MeltaRo
{
    public class ActivityResultCallback : Java.Lang.Object, IActivityResultCallback
    {
        Action<ActivityResult> callback;
        public ActivityResultCallback(Action<ActivityResult> callback)
        {
            this.callback = callback;
        }

        public void OnActivityResult(Java.Lang.Object result)
        {
            callback(result as ActivityResult);
        }
    }
}
