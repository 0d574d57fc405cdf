using System.Threading.Tasks;
using AndroidX.Fragment.App;
using Google.Android.Material.Dialog;

namespace MeltaRo
{
    public enum DialogResult
    {
        Positive,
        Negative,
        Neutral
    }

    public static class AwaitableDialog
    {
        public static Task<DialogResult> ShowAsync(FragmentActivity activity, int icon, string title, int positive, int negative, int neutral)
        {
            var tcs = new TaskCompletionSource<DialogResult>();
            activity.RunOnUiThread(() =>
            {
                new MaterialAlertDialogBuilder(activity)
                    .SetIcon(icon)
                    .SetTitle(title)
                    .SetCancelable(false)
                    .SetPositiveButton(positive, (s, e) => tcs.TrySetResult(DialogResult.Positive))
                    .SetNegativeButton(negative, (s, e) => tcs.TrySetResult(DialogResult.Negative))
                    .SetNeutralButton(neutral, (s, e) => tcs.TrySetResult(DialogResult.Neutral))
                    .Show();
            });
            return tcs.Task;
        }
    }
}
