/*
 * Keeps every persisted app setting behind typed static properties that read and write one shared
 * dictionary through SettingsHelper, keyed by the string constants declared at the top. Init
 * checks the stored settings version and, whenever it differs from CurrentSettingsVersion, hands
 * each listed key with its starting value to SettingsHelper.CheckSetting. Settings backed by an
 * enum are kept as ints and cast on the way in and out. The PDF language's starting value is
 * picked from the device culture. Outside code can also pass the public key constants to
 * GetSetting and SetSetting directly.
 */
using Android.App;
using Android.Content.Res;
using MeltaRo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SubTotal
{
    /// <summary>
    /// Central class for retaining app settings between runs.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Raising this number makes the next Init pass every listed key through CheckSetting
        /// again. While the stored version equals it, Init does nothing beyond the version check.
        /// </summary>
        private const int CurrentSettingsVersion = 15;
        private const string LastStartupPromptIdKey = "lastStartupPromptId";
        private const string SettingsVersionKey = "settingsVersion";
        private const string UnaskedReviewPromptShownKey = "unaskedReviewPromptShown";
        private const string CrossPromoLinkClickedKey = "crossPromoLinkClicked";
        private const string StartupCountKey = "startupCount";
        private const string ReviewPromptShownKey = "reviewPromptShown";
        private const string RatingGivenKey = "rating_given";
        /// <summary>
        /// Public keys such as this one, ListGroupingKey, SyncModeKey and the PDF keys can be
        /// passed straight to GetSetting and SetSetting by other code. The private keys are
        /// reachable only through the properties below.
        /// </summary>
        public const string ProVersionKey = "proVersion";
        private const string InstallationDateKey = "installationDate";
        private const string TrialEndDateKey = "trialEndDate";
        public const string ListGroupingKey = "listGrouping";
        private const string ActiveCompanyIndexKey = "activeCompanyIndex";
        public const string SyncModeKey = "syncMode";
        /// <summary>
        /// The OneDrive key keeps the plain stored name without a provider suffix, unlike the other
        /// four providers. Values are found by the stored string, so the constant's name does not
        /// matter.
        /// </summary>
        private const string SyncedDatabaseTimestampOneDriveKey = "syncedDatabaseTimestamp";
        private const string SyncedDatabaseTimestampGoogleDriveKey = "syncedDatabaseTimestampGoogleDrive";
        private const string SyncedDatabaseTimestampDropboxKey = "syncedDatabaseTimestampDropbox";
        private const string SyncedDatabaseTimestampICloudKey = "syncedDatabaseTimestampiCloud";
        private const string SyncedDatabaseTimestampWebDavKey = "syncedDatabaseTimestampWebDav";
        /// <summary>
        /// Each provider has two timestamps, one under the plain key and one under the Cloud key.
        /// SyncManager.ClearCachedAuthTokenAsync resets both together.
        /// </summary>
        private const string SyncedTimestampCloudOneDriveKey = "syncedDatabaseTimestampCloudOneDrive";
        private const string SyncedTimestampCloudGoogleDriveKey = "syncedDatabaseTimestampCloudGoogleDrive";
        private const string SyncedTimestampCloudDropboxKey = "syncedDatabaseTimestampCloudDropbox";
        private const string SyncedTimestampCloudICloudKey = "syncedDatabaseTimestampCloudiCloud";
        private const string SyncedTimestampCloudWebDavKey = "syncedDatabaseTimestampCloudWebDav";
        private const string CloudUserKey = "cloudUser";
        private const string NewDatabaseDateKey = "newDatabaseDate";

        private const string ColumnHeader_LineItemNoKey = "columnHeader_LineItemNo";
        private const string ColumnHeader_DescriptionKey = "columnHeader_Description";
        private const string ColumnHeader_QuantityKey = "columnHeader_Quantity";
        private const string ColumnHeader_UnitPriceKey = "columnHeader_UnitPrice";
        private const string ColumnHeader_TaxKey = "columnHeader_Tax";
        private const string ColumnHeader_LineTotalKey = "columnHeader_LineTotal";

        private const string PdfShown_LineItemNoKey = "pdfShown_LineItemNo";
        private const string PdfShown_DescriptionKey = "pdfShown_Description";
        private const string PdfShown_QuantityKey = "pdfShown_Quantity";
        private const string PdfShown_UnitPriceKey = "pdfShown_UnitPrice";
        private const string PdfShown_TaxKey = "pdfShown_Tax";
        private const string PdfShown_LineTotalKey = "pdfShown_LineTotal";

        public const string PdfFontKey = "pdf_font";
        public const string PdfLayoutKey = "pdf_layout";
        public const string PdfLanguageKey = "pdf_language";

        private const string LastBackgroundTaskExecutionKey = "lastBackgroundTaskExecution";
        public const string ShowBlockedBackgroundTaskWarningKey = "showBlockedBackgroundTaskWarning";


        /// <summary>
        /// This is the single in-memory store behind every property. It is public and static, so
        /// any code can read or change entries directly without going through SettingsHelper.
        /// </summary>
        public static Dictionary<string, object> SettingsCache = new Dictionary<string, object>();

        /// <summary>
        /// Retrieves a setting from the cache.
        /// </summary>
        /// <typeparam name="T">Type of the setting to be retrieved</typeparam>
        /// <param name="key">Name of the setting to retrieve</param>
        /// <returns>Retrieved setting</returns>
        public static T GetSetting<T>(string key)
        {
            // SettingsHelper.GetSetting decides how a missing key, or a value stored under another
            // type, is handled. This wrapper only supplies the shared cache.
            return SettingsHelper.GetSetting<T>(key, SettingsCache);
        }

        /// <summary>
        /// Saves setting in the cache.
        /// </summary>
        /// <typeparam name="T">Type of the setting to be edited</typeparam>
        /// <param name="key">Name of the setting to edit</param>
        /// <param name="value">Value to save</param>
        public static void SetSetting<T>(string key, T value)
        {
            SettingsHelper.SetSetting<T>(key, value, SettingsCache);
        }

        /// <summary>
        /// Only Init calls this, to offer a starting value for a key. SettingsHelper.CheckSetting
        /// decides whether an existing value is kept.
        /// </summary>
        private static void CheckSetting<T>(string key, T value)
        {
            SettingsHelper.CheckSetting(key, value, SettingsCache);
        }


        /// <summary>
        /// Initializes the settings, loading them from external storage or applying defaults if no settings exist.
        /// </summary>
        public static void Init()
        {
            // The version key is checked first and outside the if, so SettingsVersion has
            // something to compare. If the key ends up holding 0, that differs from 15 and the
            // full pass below runs.
            CheckSetting(SettingsVersionKey, 0);

            if (SettingsVersion != CurrentSettingsVersion)
            {
                // The new version is stored before the key checks. If one of those checks throws,
                // the next Init sees a current version and does not repeat the remaining checks.
                SettingsVersion = CurrentSettingsVersion;

                // Be careful not to change any of these keys, as we don't have a proper migration strategy.
                CheckSetting(LastStartupPromptIdKey, 1);
                CheckSetting(StartupCountKey, 0);
                CheckSetting(RatingGivenKey, false);
                CheckSetting(ReviewPromptShownKey, false);
                CheckSetting(CrossPromoLinkClickedKey, false);
                CheckSetting(InstallationDateKey, DateTimeOffset.Now);
                // Starting values that use DateTimeOffset.Now are taken when this pass runs. A
                // pass at noon on day 1 gives noon on day 8 as the trial end.
                CheckSetting(TrialEndDateKey, DateTimeOffset.Now.AddDays(7));
                CheckSetting(ProVersionKey, false);
                CheckSetting(SyncModeKey, 0);
                // Settings backed by an enum are stored as their int value. The ListGrouping and
                // SyncMode properties cast the int back, and any int casts without error even when
                // no member has that value.
                CheckSetting(ListGroupingKey, (int)ListGrouping.NoGrouping);
                CheckSetting(ActiveCompanyIndexKey, 0);
                // One year after DateTimeOffset.MinValue is the starting value for all ten sync
                // timestamps. ClearCachedAuthTokenAsync writes back this same value. Any real
                // remote modified time minus two seconds is later than it, so GetSyncAction's
                // download test passes against it.
                CheckSetting(SyncedDatabaseTimestampOneDriveKey, DateTimeOffset.MinValue.AddYears(1));
                CheckSetting(SyncedDatabaseTimestampGoogleDriveKey, DateTimeOffset.MinValue.AddYears(1));
                CheckSetting(SyncedDatabaseTimestampDropboxKey, DateTimeOffset.MinValue.AddYears(1));
                CheckSetting(SyncedDatabaseTimestampWebDavKey, DateTimeOffset.MinValue.AddYears(1));
                CheckSetting(SyncedDatabaseTimestampICloudKey, DateTimeOffset.MinValue.AddYears(1));
                CheckSetting(SyncedTimestampCloudOneDriveKey, DateTimeOffset.MinValue.AddYears(1));
                CheckSetting(SyncedTimestampCloudGoogleDriveKey, DateTimeOffset.MinValue.AddYears(1));
                CheckSetting(SyncedTimestampCloudDropboxKey, DateTimeOffset.MinValue.AddYears(1));
                CheckSetting(SyncedTimestampCloudWebDavKey, DateTimeOffset.MinValue.AddYears(1));
                CheckSetting(SyncedTimestampCloudICloudKey, DateTimeOffset.MinValue.AddYears(1));
                // The type argument is given explicitly because a bare null gives the compiler
                // nothing to infer T from.
                CheckSetting<string>(CloudUserKey, null);
                CheckSetting(NewDatabaseDateKey, DateTimeOffset.Now);

                string pdfLang = "en-US";
                string lng = Tools.CurrentCulture.ToString();
                // An exact match on the full culture name wins; otherwise the first supported
                // entry with the same part before the hyphen is taken. For a culture of fr-CA and
                // a list holding fr-FR but not fr-CA, the first lookup gives null and the second
                // gives fr-FR. When both lookups fail, the is-pattern rejects null and pdfLang
                // stays en-US.
                if ((Helper.SupportedLanguages.FirstOrDefault(x => x == lng) ?? Helper.SupportedLanguages.FirstOrDefault(x => x.Split('-')[0] == lng.Split('-')[0])) is string supported)
                    pdfLang = supported;
                CheckSetting(PdfLanguageKey, pdfLang);

                CheckSetting(PdfLayoutKey, 0);
                CheckSetting(ColumnHeader_LineItemNoKey, "#");
                // Column headers start as localized strings resolved in the language active when
                // this pass runs. The line item number header is a literal instead.
                CheckSetting(ColumnHeader_DescriptionKey, App.GetLocalizedString("Description"));
                CheckSetting(ColumnHeader_QuantityKey, App.GetLocalizedString("Quantity"));
                CheckSetting(ColumnHeader_UnitPriceKey, App.GetLocalizedString("UnitPrice"));
                CheckSetting(ColumnHeader_TaxKey, App.GetLocalizedString("VAT"));
                CheckSetting(ColumnHeader_LineTotalKey, App.GetLocalizedString("Amount"));
                // Column visibility values are ItemAvailability members stored as ints. The
                // PdfShown properties expose them as raw ints, not as the enum.
                CheckSetting(PdfShown_LineItemNoKey, (int)ItemAvailability.OptionalOrMultiple);
                CheckSetting(PdfShown_DescriptionKey, (int)ItemAvailability.Always);
                CheckSetting(PdfShown_QuantityKey, (int)ItemAvailability.OptionalOrMultiple);
                CheckSetting(PdfShown_UnitPriceKey, (int)ItemAvailability.Always);
                CheckSetting(PdfShown_TaxKey, (int)ItemAvailability.OptionalOrMultiple);
                CheckSetting(PdfShown_LineTotalKey, (int)ItemAvailability.Always);
                CheckSetting(PdfFontKey, "Roboto");

                // This must come after the SyncModeKey check, because the SyncMode getter reads
                // that key. The same mode is then also stored as a decimal string, so 2 becomes
                // "2", under a key with no property here.
                CheckSetting("pref_sync_mode", ((int)SyncMode).ToString());

                CheckSetting(LastBackgroundTaskExecutionKey, DateTimeOffset.Now);
                CheckSetting(ShowBlockedBackgroundTaskWarningKey, true);
            }
        }

        /// <summary>
        /// Removes a setting from the cache
        /// </summary>
        /// <param name="key">Key of setting to remove</param>
        public static void RemoveFromCache(string key)
        {
            // Only the in-memory entry is removed. What the next GetSetting for this key returns
            // depends on SettingsHelper.
            SettingsCache.Remove(key);
        }


        /// <summary>
        /// Each property is a getter and setter pair over GetSetting and SetSetting with its own
        /// key. For keys that Init seeds, the T used here matches the type of Init's starting
        /// value.
        /// </summary>
        public static int LastStartupPromptId { get { return GetSetting<int>(LastStartupPromptIdKey); } set { SetSetting(LastStartupPromptIdKey, value); } }
        public static int SettingsVersion { get { return GetSetting<int>(SettingsVersionKey); } set { SetSetting(SettingsVersionKey, value); } }
        /// <summary>
        /// Init gives this key no starting value, so its first read depends on how SettingsHelper
        /// treats a missing key.
        /// </summary>
        public static bool UnaskedReviewPromptShown { get { return GetSetting<bool>(UnaskedReviewPromptShownKey); } set { SetSetting(UnaskedReviewPromptShownKey, value); } }
        public static bool CrossPromoLinkClicked { get { return GetSetting<bool>(CrossPromoLinkClickedKey); } set { SetSetting(CrossPromoLinkClickedKey, value); } }
        public static int StartupCount { get { return GetSetting<int>(StartupCountKey); } set { SetSetting(StartupCountKey, value); } }
        public static bool ReviewPromptShown { get { return GetSetting<bool>(ReviewPromptShownKey); } set { SetSetting(ReviewPromptShownKey, value); } }
        public static bool RatingGiven { get { return GetSetting<bool>(RatingGivenKey); } set { SetSetting(RatingGivenKey, value); } }
        public static bool IsProVersion { get { return GetSetting<bool>(ProVersionKey); } set { SetSetting(ProVersionKey, value); } }
        public static DateTimeOffset InstallationDate { get { return GetSetting<DateTimeOffset>(InstallationDateKey); } set { SetSetting(InstallationDateKey, value); } }
        public static DateTimeOffset TrialEndDate { get { return GetSetting<DateTimeOffset>(TrialEndDateKey); } set { SetSetting(TrialEndDateKey, value); } }
        /// <summary>
        /// The value is stored as an int, and the cast back to ListGrouping does not validate it.
        /// </summary>
        public static ListGrouping ListGrouping { get { return (ListGrouping)GetSetting<int>(ListGroupingKey); } set { SetSetting(ListGroupingKey, (int)value); } }
        public static int ActiveCompanyIndex { get { return GetSetting<int>(ActiveCompanyIndexKey); } set { SetSetting(ActiveCompanyIndexKey, value); } }
        public static SyncMode SyncMode { get { return (SyncMode)GetSetting<int>(SyncModeKey); } set { SetSetting(SyncModeKey, (int)value); } }
        public static DateTimeOffset SyncedTimestamp_OneDrive { get { return GetSetting<DateTimeOffset>(SyncedDatabaseTimestampOneDriveKey); } set { SetSetting(SyncedDatabaseTimestampOneDriveKey, value); } }
        public static DateTimeOffset SyncedTimestamp_GoogleDrive { get { return GetSetting<DateTimeOffset>(SyncedDatabaseTimestampGoogleDriveKey); } set { SetSetting(SyncedDatabaseTimestampGoogleDriveKey, value); } }
        public static DateTimeOffset SyncedTimestamp_Dropbox { get { return GetSetting<DateTimeOffset>(SyncedDatabaseTimestampDropboxKey); } set { SetSetting(SyncedDatabaseTimestampDropboxKey, value); } }
        public static DateTimeOffset SyncedTimestamp_iCloud { get { return GetSetting<DateTimeOffset>(SyncedDatabaseTimestampICloudKey); } set { SetSetting(SyncedDatabaseTimestampICloudKey, value); } }
        public static DateTimeOffset SyncedTimestamp_WebDav { get { return GetSetting<DateTimeOffset>(SyncedDatabaseTimestampWebDavKey); } set { SetSetting(SyncedDatabaseTimestampWebDavKey, value); } }
        public static DateTimeOffset SyncedTimestampCloud_OneDrive { get { return GetSetting<DateTimeOffset>(SyncedTimestampCloudOneDriveKey); } set { SetSetting(SyncedTimestampCloudOneDriveKey, value); } }
        public static DateTimeOffset SyncedTimestampCloud_GoogleDrive { get { return GetSetting<DateTimeOffset>(SyncedTimestampCloudGoogleDriveKey); } set { SetSetting(SyncedTimestampCloudGoogleDriveKey, value); } }
        public static DateTimeOffset SyncedTimestampCloud_Dropbox { get { return GetSetting<DateTimeOffset>(SyncedTimestampCloudDropboxKey); } set { SetSetting(SyncedTimestampCloudDropboxKey, value); } }
        public static DateTimeOffset SyncedTimestampCloud_iCloud { get { return GetSetting<DateTimeOffset>(SyncedTimestampCloudICloudKey); } set { SetSetting(SyncedTimestampCloudICloudKey, value); } }
        public static DateTimeOffset SyncedTimestampCloud_WebDav { get { return GetSetting<DateTimeOffset>(SyncedTimestampCloudWebDavKey); } set { SetSetting(SyncedTimestampCloudWebDavKey, value); } }
        public static string CloudUser { get { return GetSetting<string>(CloudUserKey); } set { SetSetting(CloudUserKey, value); } }
        public static DateTimeOffset NewDatabaseDate { get { return GetSetting<DateTimeOffset>(NewDatabaseDateKey); } set { SetSetting(NewDatabaseDateKey, value); } }

        public static string ColumnHeader_LineItemNo { get { return GetSetting<string>(ColumnHeader_LineItemNoKey); } set { SetSetting(ColumnHeader_LineItemNoKey, value); } }
        public static string ColumnHeader_Description { get { return GetSetting<string>(ColumnHeader_DescriptionKey); } set { SetSetting(ColumnHeader_DescriptionKey, value); } }
        public static string ColumnHeader_Quantity { get { return GetSetting<string>(ColumnHeader_QuantityKey); } set { SetSetting(ColumnHeader_QuantityKey, value); } }
        public static string ColumnHeader_UnitPrice { get { return GetSetting<string>(ColumnHeader_UnitPriceKey); } set { SetSetting(ColumnHeader_UnitPriceKey, value); } }
        public static string ColumnHeader_Tax { get { return GetSetting<string>(ColumnHeader_TaxKey); } set { SetSetting(ColumnHeader_TaxKey, value); } }
        public static string ColumnHeader_LineTotal { get { return GetSetting<string>(ColumnHeader_LineTotalKey); } set { SetSetting(ColumnHeader_LineTotalKey, value); } }

        public static int PdfShown_LineItemNo { get { return GetSetting<int>(PdfShown_LineItemNoKey); } set { SetSetting(PdfShown_LineItemNoKey, value); } }
        public static int PdfShown_Description { get { return GetSetting<int>(PdfShown_DescriptionKey); } set { SetSetting(PdfShown_DescriptionKey, value); } }
        public static int PdfShown_Quantity { get { return GetSetting<int>(PdfShown_QuantityKey); } set { SetSetting(PdfShown_QuantityKey, value); } }
        public static int PdfShown_UnitPrice { get { return GetSetting<int>(PdfShown_UnitPriceKey); } set { SetSetting(PdfShown_UnitPriceKey, value); } }
        public static int PdfShown_Tax { get { return GetSetting<int>(PdfShown_TaxKey); } set { SetSetting(PdfShown_TaxKey, value); } }
        public static int PdfShown_LineTotal { get { return GetSetting<int>(PdfShown_LineTotalKey); } set { SetSetting(PdfShown_LineTotalKey, value); } }
        public static string PdfFont { get { return GetSetting<string>(PdfFontKey); } set { SetSetting(PdfFontKey, value); } }
        public static int PdfLayout { get { return GetSetting<int>(PdfLayoutKey); } set { SetSetting(PdfLayoutKey, value); } }
        public static string PdfLanguage { get { return GetSetting<string>(PdfLanguageKey); } set { SetSetting(PdfLanguageKey, value); } }

        /// <summary>
        /// The starting value is the time Init's pass ran, not the time of an actual background
        /// execution.
        /// </summary>
        public static DateTimeOffset LastBackgroundTaskExecution { get { return GetSetting<DateTimeOffset>(LastBackgroundTaskExecutionKey); } set { SetSetting(LastBackgroundTaskExecutionKey, value); } }
        public static bool ShowBlockedBackgroundTaskWarning { get { return GetSetting<bool>(ShowBlockedBackgroundTaskWarningKey); } set { SetSetting(ShowBlockedBackgroundTaskWarningKey, value); } }
    }
}
