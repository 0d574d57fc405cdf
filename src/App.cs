/*
 * Holds process-wide static state and helpers shared by the activities, fragments and application
 * class: file paths, string lookup, the active company and the pro check. Localized strings come
 * from a Resources object built once for the PDF language and cached until a caller clears
 * LocalizedRes. Restart either relaunches the main activity at once or sets PendingRestart, which
 * MainApplication consumes when the next activity starts. Initialize loads Settings before
 * starting DatabaseHelper.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using MeltaRo;
using AndroidX.Fragment.App;
using System.Diagnostics;
using Microsoft.Graph;
using System.Net.Mail;
using Java.Util;
using Google.Android.Material.Internal;
using Xamarin.Essentials;
using System.Security.Policy;
using Newtonsoft.Json;
using System.IO;
using Microsoft.Identity.Client;
using Syncfusion.Licensing;
using Color = Android.Graphics.Color;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using AndroidX.Browser.CustomTabs;

namespace SubTotal
{
    public class App
    {
        public static Android.Content.Res.Resources LocalizedRes;

        public static string DatabasePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "data.db");
        /// <summary>
        /// Both paths are computed once, when the class is first touched; the backup sits in the
        /// cache directory, which Android may clear.
        /// </summary>
        public static string DatabaseBackupPath = Path.Combine(Android.App.Application.Context.CacheDir.AbsolutePath, "backup.db");

        public static DateTime LastPickerTime { get; set; }
        public static bool IsAppOpen { get; set; }
        public static bool PendingRestart { get; set; }
        public static string ExportPath { get; set; }

        public static string GetLocalizedString(int stringId)
        {
            // Built lazily from the app's configuration using only the language part of
            // Settings.PdfLanguage, e.g. "de-AT" becomes locale "de"; nulling LocalizedRes forces
            // a rebuild.
            if (LocalizedRes == null)
            {
                Configuration configuration = new Configuration(Android.App.Application.Context.Resources.Configuration);
                configuration.SetLocale(new Locale(Settings.PdfLanguage.Split("-")[0]));
                LocalizedRes = Android.App.Application.Context.CreateConfigurationContext(configuration).Resources;
            }

            return LocalizedRes.GetString(stringId);
        }

        public static string GetLocalizedString(string stringId)
        {
            // Resolves a resource name to its generated id by reflection over Resource.String; an
            // unknown name makes GetField return null and this call throw.
            return GetLocalizedString((int)typeof(Resource.String).GetField(stringId).GetValue(null));
        }

        /// <summary>
        /// Uses the app's own UI locale, not the PDF language.
        /// </summary>
        public static string GetString(int stringId)
        {
            return Android.App.Application.Context.GetString(stringId);
        }

        internal static string GetString(string stringId)
        {
            return GetString((int)typeof(Resource.String).GetField(stringId).GetValue(null));
        }

        public static void Restart()
        {
            DatabaseHelper.Reset();
            // Relaunches only while the app is open and the current activity is alive; otherwise
            // MainApplication.OnActivityStarted performs the relaunch later.
            if (IsAppOpen && Xamarin.Essentials.Platform.CurrentActivity is Android.App.Activity activity && !activity.IsFinishing && !activity.IsDestroyed)
                activity.StartActivity(MainActivity.GetIntent(activity));
            else 
                PendingRestart = true;
        }

        public static List<Company> MyCompanies { get; set; }
        public static Company MyCompany { get; set; }

        public static void SetActiveCompany(Company company)
        {
            MyCompany = company;
            // IndexOf gives -1 if company is not in MyCompanies; both values are set before
            // DatabaseHelper.Init runs.
            Settings.ActiveCompanyIndex = MyCompanies.IndexOf(company);
            DatabaseHelper.Init();
        }

        /// <summary>
        /// Pro features are available with a purchase or while the trial end date is still ahead.
        /// </summary>
        public static bool IsProVersion { get => Settings.IsProVersion || Settings.TrialEndDate > DateTimeOffset.Now; }

        public static void Initialize()
        {
            SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
            Settings.Init();
            DatabaseHelper.Init();
        }

        public static void TryResetProFeatures()
        {
            // Reverts the pro-only settings to free defaults and prompts only if at least one
            // differed, so with defaults already set nothing is shown.
            if (Settings.SyncMode != SyncMode.Disabled ||  // Disable all pro features
                Settings.PdfFont != "Roboto" ||
                Settings.PdfLayout != 0)
            {
                Settings.SyncMode = SyncMode.Disabled;
                Settings.PdfFont = "Roboto";
                Settings.PdfLayout = 0;

                IapHelper.ShowProFeaturePrompt();
            }
        }
    }
}
