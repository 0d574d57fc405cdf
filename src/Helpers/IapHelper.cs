/*
 * Keeps the stored pro flag in line with the Play billing purchase, and shows the prompt that
 * leads to the purchase screen.
 */
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using AndroidX.AppCompat.App;
using Google.Android.Material.Dialog;
using MeltaRo;

namespace SubTotal
{
	public static class IapHelper
	{
		public static async Task ReloadLicense(bool forceLoad = false)
		{
			// Once the pro flag is set, it is not checked again unless forceLoad is true.
			if (!forceLoad && Settings.IsProVersion)
			{
				return;
			}

			bool? purchased = await GoogleBillingHelper.HasPurchase("pro_version", "inapp").ConfigureAwait(false);
			// An unknown result (null) counts as not purchased, the same as false.
			Settings.IsProVersion = purchased == true;
		}

		public static void ShowProFeaturePrompt()
		{
			var currentActivity = Xamarin.Essentials.Platform.CurrentActivity;
			// No prompt is shown when the current activity is destroyed or finishing.
			if (currentActivity.IsDestroyed || currentActivity.IsFinishing)
			{
				return;
			}

			new MaterialAlertDialogBuilder(currentActivity)
				.SetTitle(Resource.String.pro_needed_title)
				.SetMessage(Resource.String.pro_needed_info)
				.SetPositiveButton(Resource.String.continu, delegate
				{
					currentActivity.StartActivity(new Intent(currentActivity, typeof(IapActivity)));
				})
				.SetNegativeButton(Resource.String.cancel, delegate
				{
				})
				.Show();
		}
	}
}
