/*
 * Builds the database settings screen, covering the sync mode, import, export, reset, manual sync
 * and clearing the cached login. OnCreatePreferences loads the preference XML and looks up the
 * preferences it needs. It registers three activity-result launchers while the fragment is being
 * created, because AndroidX requires registration before the fragment starts. It then wires click
 * and change handlers to them. TrySetCloudUser rebuilds the login-related part of the screen from
 * Settings.SyncMode, Settings.CloudUser and the cached auth token, and is called again after each
 * change to those.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using AndroidX.Activity.Result;
using AndroidX.Activity.Result.Contract;
using AndroidX.Core.Content;
using Google.Android.Material.Dialog;
using Java.IO;
using MeltaRo;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using Environment = System.Environment;
using File = Java.IO.File;
using Path = System.IO.Path;
using Uri = Android.Net.Uri;

namespace SubTotal
{
	public class DatabaseSettingsFragment : AndroidX.Preference.PreferenceFragmentCompat
	{
		/// <summary>
		/// The pick launcher imports a chosen file, the create launcher writes an export to a
		/// document the user creates, and the share launcher only reports the outcome of the share
		/// chooser.
		/// </summary>
		ActivityResultLauncher pickFileLauncher;
		ActivityResultLauncher createFileLauncher;
		ActivityResultLauncher shareFileLauncher;

		/// <summary>
		/// The sync-now and reset-login preferences are kept in fields so TrySetCloudUser can
		/// remove them from prefScreen and add them back later.
		/// </summary>
		AndroidX.Preference.PreferenceScreen prefScreen;
		AndroidX.Preference.Preference syncNowPref;
		AndroidX.Preference.Preference resetLoginPref;
		AndroidX.Preference.ListPreference syncPref;

		public override void OnCreatePreferences(Bundle savedInstanceState, string rootKey)
		{
			AddPreferencesFromResource(Resource.Xml.db_preferences);

			// Get the cloud login UI objects after they are loaded from the preferences.
			prefScreen = (AndroidX.Preference.PreferenceScreen)FindPreference("prefScreen");
			syncPref = (AndroidX.Preference.ListPreference)FindPreference("pref_sync_mode");

			// Setup the sync mode pref.
			syncPref.SummaryProvider = AndroidX.Preference.ListPreference.SimpleSummaryProvider.Instance;
			syncPref.SetValueIndex((int)Settings.SyncMode);
			syncPref.PreferenceChange += async (s, e) =>
			{
				// CloudUser is cleared first, so the "logged in as" summary stays empty until a
				// sync under the new mode sets it again.
				Settings.CloudUser = null;
				Settings.SyncMode = (SyncMode)int.Parse((string)e.NewValue);

				TrySetCloudUser();

				if (Settings.SyncMode != SyncMode.Disabled)
				{
					if (App.IsProVersion)
					{
						// The list is disabled while the sync runs so the mode can't be changed
						// mid-sync. Afterwards it is set from the stored Settings.SyncMode again,
						// so it shows whatever mode is stored once the sync returns.
						syncPref.Enabled = false;
						await SyncManager.Sync(true, Activity);
						syncPref.SetValueIndex((int)Settings.SyncMode);
						syncPref.Enabled = true;
					}
					else
					{
						// Without the pro version the stored mode goes back to Disabled, and the
						// change is reported as not handled so the preference does not keep the
						// new value.
						IapHelper.ShowProFeaturePrompt();
						Settings.SyncMode = SyncMode.Disabled;
						e.Handled = false;
					}

					TrySetCloudUser();
				}
			};

			// Setup the import button.
			pickFileLauncher = RegisterForActivityResult(new ActivityResultContracts.StartActivityForResult(), new ActivityResultCallback(async result => {
				// If the result isn't good
				if (result.ResultCode != (int)Result.Ok)
					return;

				// The whole picked file is read into memory before ApplyNewDatabase is called. If
				// reading or applying throws, the exception message is shown and the app is not
				// restarted.
				try
				{
					// Get the bytes of the database file from the chosen file uri.
					using MemoryStream src = new MemoryStream(await IOUtil.ReadPickedFile(result.Data.Data));
					// Set it as the current database.
					DatabaseHelper.ApplyNewDatabase(src);
					// Let the user know.
					Tools.ShowToast(Resource.String.DbSettings_ImportDatabaseSuccess, ToastLength.Short);
					App.Restart();
				}
				catch (Exception ex)
				{
					Tools.ShowToast(App.GetString(Resource.String.DbSettings_ImportDatabaseFailure) + " (" + ex.Message + ")", ToastLength.Long);
				}
			}));
			FindPreference("pref_import_database").PreferenceClick += (s, e) =>
			{
				// Ask the user to overwrite the current data if they hit the option.
				new MaterialAlertDialogBuilder(Activity)
					.SetTitle(Resource.String.Generic_Warning)
					.SetMessage(Resource.String.DbSettings_ImportDatabaseAlert)
					.SetNegativeButton(Resource.String.Generic_No, (se, ev) => { })
					.SetPositiveButton(Resource.String.Generic_Yes, (se, ev) =>
					{
						App.LastPickerTime = DateTime.Now;
						// Ask the user to choose a file.
						pickFileLauncher.Launch(new Intent(Intent.ActionGetContent)
							.AddCategory(Intent.CategoryOpenable)
							.SetType("application/*"));
					})
					.Show();
			};

			// Setup the export button.
			createFileLauncher = RegisterForActivityResult(new ActivityResultContracts.StartActivityForResult(), new ActivityResultCallback(async result => {
				// If the result isn't good
				if (result.ResultCode != (int)Result.Ok)
					return;

				// The compressed database bytes are written to the URI the user created. Failures
				// are logged and shown with their message.
				try
				{
					// Save the current database to the chosen url.
					await IOUtil.WriteToUrl(DatabaseHelper.GetCompressedDatabaseData(), result.Data.Data);
					Tools.ShowToast(Resource.String.DbSettings_ExportDatabaseSuccess, ToastLength.Short);
				}
				catch (Exception ex)
				{
					Tools.LogException(ex);
					Tools.ShowToast(App.GetString(Resource.String.DbSettings_ExportDatabaseFailure) + " (" + ex.Message + ")", ToastLength.Long);
				}
			}));
			// By the time this runs, the cache file has already been written, so only the success
			// toast is left to show.
			shareFileLauncher = RegisterForActivityResult(new ActivityResultContracts.StartActivityForResult(), new ActivityResultCallback(result =>
			{
				// If the result isn't good
				if (result.ResultCode != (int)Result.Ok)
					return;

				Tools.ShowToast(Resource.String.DbSettings_ExportDatabaseSuccess, ToastLength.Short);
			}));
			FindPreference("pref_export_database").PreferenceClick += (s, e) =>
			{
				// Ask the user where they want to save it.
				new MaterialAlertDialogBuilder(Activity)
					.SetTitle(Resource.String.DbSettings_ExportDatabaseUI)
					.SetAdapter(new NoFilterArrayAdapter<string>(Activity, Resource.Layout.simple_expandable_list_item_1,
					new string[]
					{
						App.GetString(Resource.String.DbSettings_AndroidOptions),
						App.GetString(Resource.String.DbSettings_ShareOptions)
					}), (c, h) =>
					{
						// Which is the index of the tapped adapter row. Row 0 (system options)
						// opens the create-document UI with the default database filename, and any
						// other row takes the share path.
						if (h.Which == 0)
						{
							createFileLauncher.Launch(new Intent(Intent.ActionCreateDocument)
								.SetType(Tools.MIMETYPE_APPLICATION_OCTET)
								.AddCategory(Intent.CategoryOpenable)
								.PutExtra(Intent.ExtraTitle, Constants.DATABASE_FILENAME));
						}
						else
						{
							// Save the database to the cache dir
							string cachePath = Path.Combine(Context.CacheDir.AbsolutePath, Constants.DATABASE_FILENAME);
							byte[] data = DatabaseHelper.GetCompressedDatabaseData();
							System.IO.File.WriteAllBytes(cachePath, data);

							// The FileProvider authority is the package name plus ".fileProvider"
							// and must match the provider declared for the app. The
							// read-permission flag lets the receiving app open the URI.
							shareFileLauncher.Launch(Intent.CreateChooser(
								new Intent(Intent.ActionSend)
									.SetType(Tools.MIMETYPE_APPLICATION_OCTET)
									.PutExtra(Intent.ExtraStream,
										FileProvider.GetUriForFile(Activity, Context.PackageName + ".fileProvider", new File(cachePath)))
									.AddFlags(ActivityFlags.GrantReadUriPermission), App.GetString(Resource.String.DbSettings_ExportDatabaseUI)));
						}
					}).Show();
			};

			// Setup the reset button.
			FindPreference("pref_reset_database").PreferenceClick += (s, e) =>
			{
				// Ask the user to overwrite the current data if they hit the option.
				new MaterialAlertDialogBuilder(Activity)
					.SetTitle(Resource.String.Generic_Warning)
					.SetMessage(Resource.String.DbSettings_ResetDatabaseAlert)
					.SetNegativeButton(Resource.String.Generic_No, (se, ev) => { })
					.SetPositiveButton(Resource.String.Generic_Yes, async (se, ev) =>
					{
						await DatabaseHelper.ResetDatabaseAsync();
						// Let the user know.
						Tools.ShowToast(Resource.String.DbSettings_ResetDatabaseSuccess, ToastLength.Short);
					})
					.Show();
			};

			// Setup the login preferences.
			syncNowPref = FindPreference("pref_syncNow");
			// The preference is disabled during the sync so repeated taps can't start overlapping
			// syncs.
			syncNowPref.PreferenceClick += async (s, e) =>
			{
				syncNowPref.Enabled = false;
				await SyncManager.Sync(true, Activity);
				syncNowPref.Enabled = true;
			};

			// Setup the reset login pref.
			resetLoginPref = FindPreference("pref_resetLogin");
			resetLoginPref.PreferenceClick += async (s, e) =>
			{
				await SyncManager.ClearCachedAuthTokenAsync();
				Tools.ShowToast(Resource.String.DbSettings_ResetedLogin, ToastLength.Short);
				// This resets the list display to Disabled after the token is cleared.
				syncPref.SetValueIndex((int)SyncMode.Disabled);
				TrySetCloudUser();
			};

			// This first call makes the login preferences match the stored state when the screen
			// opens.
			TrySetCloudUser();
		}

		/// <summary>
		/// Both preferences are removed before being conditionally re-added, so repeated calls
		/// never add duplicates. Because the method is async void, callers can't await it, and the
		/// reset-login preference may appear only after the token check completes. For example,
		/// with sync enabled and CloudUser set, the summary becomes the LoggedInAs format with that
		/// user. Otherwise it is empty.
		/// </summary>
		public async void TrySetCloudUser()
		{
			prefScreen.RemovePreference(resetLoginPref);
			prefScreen.RemovePreference(syncNowPref);

			if (Settings.SyncMode != SyncMode.Disabled)
				prefScreen.AddPreference(syncNowPref);
			if (await SyncManager.CanClearCachedAuthTokenAsync())
				prefScreen.AddPreference(resetLoginPref);

			bool loggedIn = (Settings.SyncMode != SyncMode.Disabled && Settings.CloudUser != null);
			resetLoginPref.Summary = loggedIn ? string.Format(App.GetString(Resource.String.DbSettings_LoggedInAs), Settings.CloudUser) : "";
		}
	}
}
