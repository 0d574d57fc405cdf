/*
 * Builds the About settings screen from the about preference XML, puts the app version in the
 * title entry's summary, and wires four entries to actions: a feedback mail whose subject carries
 * the version, a review prompt, a share mail and a list of more apps.
 */
using Android.Content;
using Android.OS;
using AndroidX.Preference;
using MeltaRo;

namespace SubTotal
{
	public class AboutFragment : PreferenceFragmentCompat
	{
		public override void OnCreatePreferences(Bundle savedInstanceState, string rootKey)
		{
			AddPreferencesFromResource(Resource.Xml.about);
			FindPreference("about_title").Summary = App.GetString(Resource.String.app_version) + " " + Tools.AppVersion;
			FindPreference("about_sendmail").PreferenceClick += delegate (object s, Preference.PreferenceClickEventArgs e)
			{
				Tools.SendMail("Feedback SubTotal (Android - v" + Tools.AppVersion + ")", null);
			};
			FindPreference("about_rate").PreferenceClick += delegate (object s, Preference.PreferenceClickEventArgs e)
			{
				Tools.OpenReviewView();
			};
			FindPreference("about_share").PreferenceClick += delegate (object s, Preference.PreferenceClickEventArgs e)
			{
				// The share body is a newline followed by a Google Play listing address built from
				// this app's package name.
				Tools.SendMail(App.GetString(Resource.String.share_app), "\n" + "https://play.google.com/store/apps/details?id=" + Activity.PackageName);
			};
			FindPreference("about_moreapps").PreferenceClick += delegate (object s, Preference.PreferenceClickEventArgs e)
			{
				Tools.ShowMoreApps();
			};
		}
	}
}
