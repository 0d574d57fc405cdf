/*
 * Static helpers for a Xamarin Android app. They cover date and time conversion and locale-aware
 * formatting, small string, color and collection utilities, analytics and crash reporting through
 * App Center, and UI plumbing: toasts, notifications, dialogs, popup menus, the soft keyboard,
 * bitmaps, color swatches and store or file launching. Several fields are built once when the type
 * initializes and are then shared by all callers: the culture snapshot, the Java date formats, the
 * HTTP client and the color palette. Most UI helpers resolve `Application.Context` or the current
 * activity themselves, so they only work once the Android application is running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Java.Text;
using Java.Util;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Xamarin.Android.Net;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using AndroidUri = Android.Net.Uri;
using IOFile = System.IO.File;
using IPopupMenuOnMenuItemClickListener = AndroidX.AppCompat.Widget.PopupMenu.IOnMenuItemClickListener;
using MenuItemClickEventArgs = AndroidX.AppCompat.Widget.PopupMenu.MenuItemClickEventArgs;
using PopupMenu = AndroidX.AppCompat.Widget.PopupMenu;
using Android.Media;
using Android.Webkit;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Content;
using AndroidX.VectorDrawable.Graphics.Drawable;
using Google.Android.Material.Dialog;
using Google.Android.Material.Slider;
using Xamarin.Essentials;
using Android.Text.Format;
using AndroidX.Preference;
using Exception = System.Exception;
using FileNotFoundException = Java.IO.FileNotFoundException;
using IOException = Java.IO.IOException;
using File = Java.IO.File;
using Android.Content.Res;
using DayOfWeek = System.DayOfWeek;

namespace MeltaRo
{
	public static class Tools
	{
		/// <summary>
		/// Captured once at type initialization, so a later culture change on the thread is not
		/// seen here unless the field is reassigned. The time and day-name helpers below all read
		/// it.
		/// </summary>
		public static CultureInfo CurrentCulture = CultureInfo.CurrentCulture;

		/// <summary>
		/// Combines the screen size, orientation and keyboard change flags into one value.
		/// </summary>
		public const Android.Content.PM.ConfigChanges HandledChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.Keyboard;

		/// <summary>
		/// Java's Calendar numbers days from Sunday = 1 to Saturday = 7, while .NET's DayOfWeek
		/// uses Sunday = 0, so subtracting one aligns them. For example, a locale whose week starts
		/// on Monday gives 2, which becomes 1, DayOfWeek.Monday.
		/// </summary>
		public static DayOfWeek FirstDayOfWeek => (DayOfWeek) (Java.Util.Calendar.GetInstance(Locale.Default).FirstDayOfWeek - 1);

		public static string GetAbbreviatedDayName(this DateTime date)
		{
			return CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(date.DayOfWeek);
		}

		/// <summary>
		/// Keeps year and month but drops the time of day, and the result has Kind Unspecified
		/// whatever the input's Kind was.
		/// </summary>
		public static DateTime StartOfMonth(this DateTime dt)
		{
			return new(dt.Year, dt.Month, 1);
		}
		
		public static DateTime StartOfYear(this DateTime dt)
		{
			return new(dt.Year, 1, 1);
		}

		/// <summary>
		/// Integer division buckets months 1–3, 4–6, 7–9 and 10–12. For August, (8 - 1) / 3 = 2,
		/// times 3 gives 6 months added to January 1, which is July 1.
		/// </summary>
		public static DateTime StartOfQuarter(this DateTime dt)
		{
			return dt.StartOfYear().AddMonths(3 * ((dt.Month - 1) / 3));
		}

		public static DateTime UnixEpoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static DateTime AppleEpoch = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// Seconds are added to the UTC epoch and the result is then converted to the device's
		/// local time, so callers get a Local-kind value.
		/// </summary>
		public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
		{
			return UnixEpoch.AddSeconds(unixTimeStamp).ToLocalTime();
		}

		/// <summary>
		/// Converts to UTC first, so Local and Unspecified inputs are shifted by the local offset.
		/// The cast to long truncates fractional seconds toward zero.
		/// </summary>
		public static long ConvertToTimestamp(DateTime value)
		{
			return (long) (value.ToUniversalTime() - UnixEpoch).TotalSeconds;
		}

		public static void LogEvent(string log, Dictionary<string, string> properties = null)
		{
			Analytics.TrackEvent(log, properties);
		}

		public static void LogException(Exception exception, Dictionary<string, string> properties = null)
		{
			Crashes.TrackError(exception, properties);
		}

		public static void LogDebug(object log)
		{
		}

		/// <summary>
		/// Takes ownership of the stream: the outer using disposes it after deserializing, so
		/// callers must not reuse it.
		/// </summary>
		public static T DeserializeFromStream<T>(Stream stream)
		{
			using (stream)
			using (var sr = new StreamReader(stream))
			using (var jtr = new JsonTextReader(sr))
			{
				var ser = new JsonSerializer();
				return ser.Deserialize<T>(jtr);
			}
		}

		/// <summary>
		/// Each character that .NET reports as invalid in a file name is replaced with an
		/// underscore, one pass per invalid character; valid characters are left unchanged.
		/// </summary>
		public static string CleanFileName(string fileName)
		{
			return System.IO.Path.GetInvalidFileNameChars().Aggregate(fileName, (current, c) => current.Replace(c, '_'));
		}

		/// <summary>
		/// Removes the prefix at most once, ignoring case. For example,
		/// "ReportFinal".TrimStart("report") returns "Final". A null prefix leaves the input as it
		/// is, but a null input throws.
		/// </summary>
		public static string TrimStart(this string input, string prefixToRemove)
		{
			if (prefixToRemove != null && input.StartsWith(prefixToRemove, StringComparison.OrdinalIgnoreCase))
			{
				return input[prefixToRemove.Length..];
			}

			return input;
		}

		/// <summary>
		/// Mirror of TrimStart: removes one case-insensitive occurrence of the suffix from the end,
		/// so "ReportFinal".TrimEnd("FINAL") returns "Report".
		/// </summary>
		public static string TrimEnd(this string input, string suffixToRemove)
		{
			if (suffixToRemove != null && input.EndsWith(suffixToRemove, StringComparison.OrdinalIgnoreCase))
			{
				return input[..^suffixToRemove.Length];
			}

			return input;
		}

		/// <summary>
		/// Queues the action on the main thread without waiting for it, so the caller continues
		/// before the action runs.
		/// </summary>
		public static void RunOnUiThread(Action action)
		{
			MainThread.BeginInvokeOnMainThread(action);
		}

		public static void LaunchUri(string uri)
		{
			Launcher.OpenAsync(uri);
		}

		/// <summary>
		/// Runs the action synchronously and times it with a stopwatch.
		/// </summary>
		public static void StopTime(Action action, string id = null)
		{
			var stopwatch = new System.Diagnostics.Stopwatch();
			stopwatch.Start();
			action.Invoke();
			LogDebug(id + ": " + stopwatch.Elapsed);
		}

		public static void SendMail(string subject, string body = null)
		{
			try
			{
				Email.ComposeAsync(subject, body ?? string.Empty, "feedback@apps.example").Forget();
			} catch (FeatureNotSupportedException)
			{
				ShowToast("no mail app fround");
			}
		}

		/// <summary>
		/// The alpha byte is 0–255, so the check only matches fully transparent colors, which are
		/// treated as dark. Otherwise the Rec. 709 luminance weights are applied on the 0–255
		/// scale. Pure red gives 0.2126 × 255 ≈ 54, which counts as dark; white gives 255, which
		/// counts as light.
		/// </summary>
		public static bool IsDarkColor(System.Drawing.Color color)
		{
			if (color.A < 0.1)
			{
				return true;
			}

			var luminance = 0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B;
			return luminance < 154;
		}

		public const string SYNC_USER_CANCEL_CODE = "UserCancel";
		public const string SYNC_NO_UI_CODE = "no ui for auth";
		public const string MIMETYPE_APPLICATION_OCTET = "application/octet-stream";

		public static string AppVersion => AppInfo.VersionString;
		public static bool IsDebug => false;

		/// <summary>
		/// Fire-and-forget helper. The continuation runs only when the task faults, and reading the
		/// fault through Wait inside a swallowing catch marks the exception as observed, so it does
		/// not surface later as an unobserved task exception.
		/// </summary>
		public static void Forget(this Task task)
		{
			task.ContinueWith(
				t =>
				{
					try
					{
						t.Wait();
					}
					catch
					{
						// Ignore
					}
				}, TaskContinuationOptions.OnlyOnFaulted);
		}

		/// <summary>
		/// Truncates toward zero to a multiple of roundTicks. For example, 10:37:45 trimmed with
		/// TimeSpan.TicksPerMinute gives 10:37:00. The Kind is kept, and a roundTicks of zero
		/// throws DivideByZeroException.
		/// </summary>
		public static DateTime Trim(this DateTime date, long roundTicks)
		{
			return new(date.Ticks - date.Ticks % roundTicks, date.Kind);
		}

		public static TimeSpan Trim(this TimeSpan timeSpan, long roundTicks)
		{
			return new(timeSpan.Ticks - timeSpan.Ticks % roundTicks);
		}

		/// <summary>
		/// Releases the semaphore and swallows any exception, such as releasing beyond the maximum
		/// count or releasing a disposed semaphore.
		/// </summary>
		public static void SafeRelease(this SemaphoreSlim sema)
		{
			try
			{
				sema.Release();
			}
			catch
			{
				// Ignore
			}
		}

		/// <summary>
		/// DateTimeOffset treats an Unspecified Kind as local time, so such values are shifted by
		/// the local offset before conversion.
		/// </summary>
		public static long ToUnixTimeMilliseconds(this DateTime dt)
		{
			return new DateTimeOffset(dt).ToUnixTimeMilliseconds();
		}

		public static long ToUnixTimeSeconds(this DateTime dt)
		{
			return new DateTimeOffset(dt).ToUnixTimeSeconds();
		}

		/// <summary>
		/// Cuts the string to at most maxLength characters; shorter strings are returned unchanged.
		/// </summary>
		public static string EnsureMaxLength(this string s, int maxLength)
		{
			return s.Length > maxLength ? s[..maxLength] : s;
		}

		/// <summary>
		/// Makes the output follow the device's 12/24-hour setting rather than the culture's. When
		/// the device is in 24-hour mode and the pattern has no "tt", or is in 12-hour mode and the
		/// pattern has one, the culture's "t" format already matches and is used as is. Otherwise
		/// the pattern is rewritten: "h:mm tt" on a 24-hour device becomes "H:mm", and "HH:mm" on a
		/// 12-hour device becomes "hh:mm tt".
		/// </summary>
		public static string ToShortTimeStringFixed(this DateTime dt)
		{
			if (Is24hFormat != CurrentCulture.DateTimeFormat.ShortTimePattern.Contains("tt"))
			{
				return dt.ToString("t", CurrentCulture);
			}

			// modify time format
			var pattern = CurrentCulture.DateTimeFormat.ShortTimePattern;
			if (Is24hFormat)
			{
				pattern = pattern.Replace("h", "H").Replace("t", "").Trim();
			} else
			{
				pattern = pattern.Replace("H", "h") + " tt";
			}

			return dt.ToString(pattern);
		}

		/// <summary>
		/// Same rule as ToShortTimeStringFixed, applied to the long time pattern with seconds and
		/// the "T" format.
		/// </summary>
		public static string ToLongTimeStringFixed(this DateTime dt)
		{
			if (Is24hFormat != CurrentCulture.DateTimeFormat.LongTimePattern.Contains("tt"))
			{
				return dt.ToString("T", CurrentCulture);
			}

			// modify time format
			var pattern = CurrentCulture.DateTimeFormat.LongTimePattern;
			if (Is24hFormat)
			{
				pattern = pattern.Replace("h", "H").Replace("t", "").Trim();
			} else
			{
				pattern = pattern.Replace("H", "h") + " tt";
			}

			return dt.ToString(pattern);
		}

		/// <summary>
		/// Lazily yields the first element seen for each key and skips later elements with a key
		/// already seen. This is a plain static method, not an extension, so it must be called
		/// through Tools.
		/// </summary>
		public static IEnumerable<TSource> DistinctBy<TSource, TKey>(IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
		{
			var seenKeys = new HashSet<TKey>();
			foreach (var element in source)
			{
				if (seenKeys.Add(keySelector(element)))
				{
					yield return element;
				}
			}
		}
		
		/// <summary>
		/// The set starts with every key from other, and Add returns false for a key already
		/// present. An item is therefore dropped when its key is in other or when an earlier item
		/// of source already had that key. The result is built eagerly as a list.
		/// </summary>
		public static IEnumerable<T1> ExceptBy<T1, T2, R>(this IEnumerable<T1> source, IEnumerable<T2> other, Func<T1, R> keySelector1, Func<T2, R> keySelector2)
		{
			var set = new HashSet<R>(other.Select(x => keySelector2(x)));
			return source.Where(item => set.Add(keySelector1(item))).ToList();
		}
	
		/// <summary>
		/// Splits at the last dot. "report.final.pdf" gives the name "report.final" and the
		/// extension ".pdf". A name with no dot gets an empty extension, and ".profile" gives an
		/// empty name with the whole string as extension.
		/// </summary>
		public static string GetFileName(string name, out string extension)
		{
            var pos = name.LastIndexOf(".");
            if (pos != -1)
            {
                extension = name[pos..];
                name = name[..pos];
            }             
            else {
                extension = "";
            }
            return name;
        }
		
        /// <summary>
        /// Produces uppercase "#RRGGBB", or "#AARRGGBB" when includeAlpha is set, with two hex
        /// digits per channel.
        /// </summary>
        public static string ToHex(this System.Drawing.Color c, bool includeAlpha = false)
        {
            return "#"
                   + (includeAlpha ? c.A.ToString("X2") : "")
                   + c.R.ToString("X2")
                   + c.G.ToString("X2")
                   + c.B.ToString("X2");
        }

        /// <summary>
        /// IOException here is the Java.IO alias from the using directives, not System.IO. Only the
        /// exception and its direct InnerException are inspected, not deeper causes.
        /// </summary>
        public static bool IsSyncInternetProblem(Exception e)
        {
            if (e is IOException || e.InnerException is IOException)
            {
                return true;
            }

            if (e.InnerException is ObjectDisposedException)
            {
                return true;
            }

            return e is System.Net.Http.HttpRequestException || e.InnerException is System.Net.Http.HttpRequestException;
        }

        /// <summary>
        /// Each read builds a new handler that accepts gzip and deflate responses.
        /// </summary>
        public static AndroidClientHandler HttpMessageHandler => new()
        {
            AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
        };

        /// <summary>
        /// Created once at type initialization from one handler instance and shared by every
        /// caller.
        /// </summary>
        public static HttpClient HttpClient = new(HttpMessageHandler);

        public static string InstallerPackage => Application.Context.PackageManager.GetInstallerPackageName(Application.Context.PackageName);

        public static ViewStates SetVisible(bool isTrue)
        {
            return isTrue ? ViewStates.Visible : ViewStates.Gone;
        }

        public static void ShowToast(string msg, ToastLength toastLength = ToastLength.Short)
        {
            // MakeText may return null through the binding, hence the conditional call.
            Toast.MakeText(Application.Context, msg, toastLength)?.Show();
        }

        public static void ShowToast(int id, ToastLength toastLength = ToastLength.Short)
        {
            Toast.MakeText(Application.Context, id, toastLength)?.Show();
        }

        public static void ShowToast(Java.Lang.ICharSequence msg, ToastLength toastLength = ToastLength.Short)
        {
            Toast.MakeText(Application.Context, msg, toastLength)?.Show();
        }

        /// <summary>
        /// On Android 8.0 and later a notification needs a channel. It is created once with the app
        /// name and no sound, and later calls find it by id. The notification id is a random number
        /// from 0 to 9999, so posts usually stack instead of replacing each other, though two can
        /// collide.
        /// </summary>
        public static void ShowNotification(string text, string title = null)
        {
            var channelId = "general_channel";
            var notificationManager = (NotificationManager) Application.Context.GetSystemService(Context.NotificationService);
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O && notificationManager.GetNotificationChannel(channelId) == null)
            {
                // Configure the notification channel.
                var channel = new NotificationChannel(channelId, AppInfo.Name, NotificationImportance.Default);
                channel.SetSound(null, null);
                notificationManager.CreateNotificationChannel(channel);
            }

            var notificationBuilder = new NotificationCompat.Builder(Application.Context, channelId)
                                      .SetAutoCancel(true)
                                      .SetSmallIcon(Android.Resource.Drawable.IcDialogAlert)
                                      .SetContentText(text);
            if (title != null)
            {
                notificationBuilder.SetContentTitle(title);
            }
            notificationManager.Notify((int) (Java.Lang.Math.Random() * 10000), notificationBuilder.Build());
        }

        /// <summary>
        /// Accepts the Go IME action, an Enter key event, or raw key code 160. When there is no key
        /// event, the fallback to F10 keeps the cast off null and fails the 160 comparison.
        /// </summary>
        public static bool EnterClicked(TextView.EditorActionEventArgs e)
        {
            return e.ActionId == Android.Views.InputMethods.ImeAction.Go || e.Event?.KeyCode == Keycode.Enter || (int)(e.Event?.KeyCode ?? Keycode.F10) == 160;
        }

        /// <summary>
        /// Java's File.createTempFile rejects prefixes shorter than three characters, so short
        /// names are padded with underscores. The file is created empty, and data is written only
        /// when given.
        /// </summary>
        public static File GetTempFile(string name, string fileEnding, byte[] data)
        {
            if (name.Length < 3)
            {
                name += "___";
            }
            var file = File.CreateTempFile(name, fileEnding);
            if (data != null)
            {
                IOFile.WriteAllBytes(file.AbsolutePath, data);
            }
            return file;
        }

        /// <summary>
        /// Defaults to opening a web page. If the app is not yet exempt from battery optimization
        /// and the system's optimization settings action resolves to an exported activity, that
        /// settings screen is opened instead.
        /// </summary>
        public static void LaunchBatteryOptimizationIntent(Activity act)
        {
            var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("https://dontkillmyapp.com"));
            
            // try the battery optimization settings, see if they exist and lead to any activity
            if (!((PowerManager) Application.Context.GetSystemService(Context.PowerService)).IsIgnoringBatteryOptimizations(Application.Context.PackageName))
            {
                var samsungIntent = new Intent("android.settings.IGNORE_BATTERY_OPTIMIZATION_SETTINGS");
                if ((samsungIntent.ResolveActivityInfo(Application.Context.PackageManager, Android.Content.PM.PackageInfoFlags.MatchDefaultOnly)?.Exported) ?? false)
                {
                    intent = samsungIntent;
                }
            }

            act.StartActivity(intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop));
        }

        /// <summary>
        /// Reuses the view's existing GradientDrawable when it has one, so an existing shape is
        /// kept; otherwise it builds an oval. The stroke is 2dp of the fill darkened to 75% per
        /// channel, so "#FF8080" gets a stroke of RGB (191, 96, 96). When selected, the checkmark
        /// is layered on top, tinted white on dark fills and black on light ones. The checkmark
        /// resource must be a bitmap or the cast throws.
        /// </summary>
        public static void SetColorViewValue(ImageView imageView, int checkmarkDrawable, string color, bool selected)
        {
            var res = imageView.Context.Resources;
            var defaultView = imageView.Drawable as GradientDrawable;
            if (defaultView == null)
            {
                defaultView = new GradientDrawable();
                defaultView.SetShape(ShapeType.Oval);
            }
            var colorDr = Android.Graphics.Color.ParseColor(color);
            defaultView.SetColor(colorDr);

            var strokeColor = Android.Graphics.Color.Argb(colorDr.A, (byte) (colorDr.R * 0.75), (byte) (colorDr.G * 0.75), (byte) (colorDr.B * 0.75));

            defaultView.SetStroke((int) Android.Util.TypedValue.ApplyDimension(Android.Util.ComplexUnitType.Dip, 2, res.DisplayMetrics), strokeColor);

            Drawable drawable = defaultView;
            if (selected)
            {
                var check = (BitmapDrawable) res.GetDrawable(checkmarkDrawable, imageView.Context.Theme);
                check.Gravity = GravityFlags.Center;
                check.SetColorFilter(new PorterDuffColorFilter(IsDarkColor(ColorConverters.FromHex(color)) ? Android.Graphics.Color.White : Android.Graphics.Color.Black, PorterDuff.Mode.SrcIn));
                drawable = new LayerDrawable(new Drawable[]
                {
                    defaultView, check
                });
            }

            imageView.SetImageDrawable(drawable);
        }

		/// <summary>
		/// Skips showing when any fragment already has this tag, which prevents duplicate dialogs.
		/// The commit runs synchronously and is allowed even after the activity has saved its
		/// state.
		/// </summary>
		public static void ShowAllowStateLoss(this AndroidX.Fragment.App.DialogFragment dialog, AndroidX.Fragment.App.FragmentManager fragManager, string tag)
        {
            if (fragManager.Fragments.Any(x => x.Tag == tag))
            {
                return;
            }
            fragManager.BeginTransaction().Add(dialog, tag).CommitNowAllowingStateLoss();
        }
        
        /// <summary>
        /// DateTime subtraction compares raw ticks and ignores Kind, so the date's ticks are read
        /// as if they were UTC.
        /// </summary>
        public static long ToAndroidMillis(this DateTime date)
        {
            return (long) (date - UnixEpoch).TotalMilliseconds;
        }
        
        /// <summary>
        /// Uses the system display density and truncates. At density 2.75, 10dp gives 27.5, which
        /// becomes 27px.
        /// </summary>
        public static int DpToPx(int dp)
        {
            return (int) (dp * Resources.System.DisplayMetrics.Density);
        }
        
        /// <summary>
        /// The cast to MenuBuilder is what allows icons to show in the popup. Items are removed
        /// after inflation, and a null id array removes none. The menu is returned so callers can
        /// still change items after the popup is shown.
        /// </summary>
        public static IMenu ShowContextMenu(Activity activity, View anchor, int menu, int[] idsToRemove, EventHandler<MenuItemClickEventArgs> handler)
        {
            var popup = new PopupMenu(activity, anchor);
            popup.Inflate(menu);
            ((AndroidX.AppCompat.View.Menu.MenuBuilder) popup.Menu).SetOptionalIconsVisible(true);
            foreach (var i in idsToRemove ?? Array.Empty<int>())
            {
                popup.Menu.RemoveItem(i);
            }

            popup.MenuItemClick += handler;
            popup.Show();
            return popup.Menu;
        }

        /// <summary>
        /// Expects the view's grandparent to be a TextInputLayout, whose end icon is hidden. A
        /// touch release on an unfocused field is turned into a click, and leaving the event
        /// unhandled lets the default touch handling run too.
        /// </summary>
        public static void ConfigurePicker(this AutoCompleteTextView pickerBtn)
        {
            (pickerBtn.Parent.Parent as Google.Android.Material.TextField.TextInputLayout).EndIconVisible = false;
            pickerBtn.Touch += (s, e) =>
            {
                if (!pickerBtn.HasFocus && e.Event.Action == MotionEventActions.Up)
                {
                    pickerBtn.CallOnClick();
                }

                // set not handled if there is any problem with spinners
                e.Handled = false;
            };
        }
        
        /// <summary>
        /// The 250 ms delay gives the view time to attach and lay out before focus is requested and
        /// the keyboard is shown implicitly.
        /// </summary>
        public static void FocusTextView(EditText editText)
        {
            editText.PostDelayed(() =>
            {
                editText.RequestFocus();
                var imm = (InputMethodManager) Application.Context.GetSystemService(Context.InputMethodService);
                imm.ShowSoftInput(editText, ShowFlags.Implicit);
            }, 250);
        }
        
        /// <summary>
        /// When nothing has focus, a throwaway view is used so there is still a view to pass for
        /// the window token.
        /// </summary>
        internal static void HideKeyboard(AppCompatActivity activity)
        {
            var imm = (InputMethodManager) activity.GetSystemService(Context.InputMethodService);
            var view = activity.CurrentFocus;
            if (view == null)
            {
                view = new View(activity);
            }
            
            imm.HideSoftInputFromWindow(view.WindowToken, 0);
        }

        public static bool Is24hFormat => Android.Text.Format.DateFormat.Is24HourFormat(Application.Context);

        /// <summary>
        /// Maps a fixed set of packed ARGB integers to replacement values, and passes through any
        /// color not in the table. Several inputs share the same output.
        /// </summary>
        public static int FixCalendarColor(int color)
        {
            return color switch
            {
                -509406 => -2818048,
                -370884 => -765666,
                -35529 => -1086464,
                -21178 => -1010944,
                -339611 => -606426,
                -267901 => -1784767,
                -4989844 => -4142541,
                -8662712 => -8604862,
                -15292571 => -16023485,
                -12396910 => -16738680,
                -7151168 => -13388167,
                -6299161 => -16540699,
                -6306073 => -12417548,
                -11958553 => -12627531,
                -6644481 => -8812853,
                -4613377 => -5005861,
                -5997854 => -6395473,
                -3312410 => -7461718,
                -3365204 => -5434281,
                -618062 => -2614432,
                -3118236 => -1672077,
                -5475746 => -8825528,
                -4013374 => -10395295,
                -3490369 => -5792882,
                -2350809 => -2818048,
                -18312 => -765666,
                -272549 => -606426,
                -11421879 => -16023485,
                -8722497 => -13388167,
                -12134693 => -16540699,
                -11238163 => -12627531,
                -5980676 => -8812853,
                -2380289 => -7461718,
                -30596 => -1672077,
                -1973791 => -10395295,
                -2883584 => -2818048,
                -831459 => -765666,
                -1152256 => -1086464,
                -1076736 => -1010944,
                -672219 => -606426,
                -1914036 => -1784767,
                -4208334 => -4142541,
                -8670655 => -8604862,
                -16089278 => -16023485,
                -16738937 => -16738680,
                -16606492 => -16540699,
                -12483341 => -12417548,
                -12624727 => -12627531,
                -8878646 => -8812853,
                -5071654 => -5005861,
                -7527511 => -7461718,
                -5500074 => -5434281,
                -2680225 => -2614432,
                -1737870 => -1672077,
                -8891321 => -8825528,
                -10263709 => -10395295,
                _ => color
            };
        }

        /// <summary>
        /// Tries the store app URI first. If that throws, an ActivityNotFoundException with
        /// GumroadHelper.IsGumroad set opens that helper's review page; any other failure falls
        /// back to the store's web page.
        /// </summary>
        public static void GoToAppUpdates()
        {
            try
            {
                LaunchUri("market://details?id=" + Application.Context.PackageName);
            }
            catch (Exception ex)
            {
                if (ex is ActivityNotFoundException && GumroadHelper.IsGumroad)
                {
                    GumroadHelper.LaunchReviewPage();
                } else
                {
                    LaunchUri("https://play.google.com/store/apps/details?id=" + Application.Context.PackageName);
                }
            }
        }

        /// <summary>
        /// The "rating_given" flag is saved before leaving the app, so it is set even if the store
        /// cannot be opened.
        /// </summary>
        public static void OpenReviewView()
        {
            PreferenceManager.GetDefaultSharedPreferences(Application.Context).Edit().PutBoolean("rating_given", true).Apply();
            GoToAppUpdates();
        }

        /// <summary>
        /// Same fallback order as GoToAppUpdates: store app URI first, then a web page chosen by
        /// the exception type and the GumroadHelper flag.
        /// </summary>
        public static void ShowMoreApps()
        {
            try
            {
                LaunchUri("market://dev?id=YOUR_PLAY_DEVELOPER_ID");
            } catch (Exception ex)
            {
                if (ex is ActivityNotFoundException && GumroadHelper.IsGumroad)
                {
                    LaunchUri("https://apps.example/moreappsbutton?app=" + Application.Context.PackageName);
                } else
                {
                    LaunchUri("https://play.google.com/store/apps/dev?id=YOUR_PLAY_DEVELOPER_ID");
                }
            }
        }
        
        public static bool HasPermission(string permission)
        {
            return ContextCompat.CheckSelfPermission(Application.Context, permission) == Android.Content.PM.Permission.Granted;
        }

        /// <summary>
        /// Renders a vector resource at its intrinsic size into an ARGB_8888 bitmap, so the
        /// resource must have a nonzero intrinsic width and height.
        /// </summary>
        public static Bitmap GetBitmap(int resourceId)
        {
            var drawable = VectorDrawableCompat.Create(Application.Context.Resources, resourceId, Application.Context.Theme);
            var bitmap = Bitmap.CreateBitmap(drawable.IntrinsicWidth, drawable.IntrinsicHeight, Bitmap.Config.Argb8888);
            var canvas = new Canvas(bitmap);
            drawable.SetBounds(0, 0, canvas.Width, canvas.Height);
            drawable.Draw(canvas);
            return bitmap;
        }
        
        /// <summary>
        /// Center-crops to a square and masks it with a circle. A 400×300 bitmap gives a side of
        /// 300, radius 150 and source rectangle (50, 0, 350, 300). The opaque circle is drawn
        /// first, and SrcIn then keeps source pixels only where the circle is.
        /// </summary>
        public static Bitmap ToCircle(this Bitmap bitmap)
        {
            var smallerSide = Math.Min(bitmap.Width, bitmap.Height);
            var rad = smallerSide / 2;
            var rectX = (bitmap.Width - smallerSide) / 2;
            var rectY = (bitmap.Height - smallerSide) / 2;
            var srcRect = new Rect(rectX, rectY, smallerSide + rectX, smallerSide + rectY);
            var circleRect = new Rect(0, 0, smallerSide, smallerSide);

            var newBitmap = Bitmap.CreateBitmap(smallerSide, smallerSide, Bitmap.Config.Argb8888);
            var canvas = new Canvas(newBitmap);

            var paint = new Paint
            {
                AntiAlias = true,
                Color = Android.Graphics.Color.Black
            };
            
            canvas.DrawCircle(rad, rad, rad, paint);
            paint.SetXfermode(new PorterDuffXfermode(PorterDuff.Mode.SrcIn));
            canvas.DrawBitmap(bitmap, srcRect, circleRect, paint);
            
            return newBitmap;
        }
        
        /// <summary>
        /// Same square center crop as ToCircle, but the mask is a rounded rectangle with the given
        /// corner radius in pixels.
        /// </summary>
        public static Bitmap WithCornerRadius(this Bitmap bitmap, float radiusPx)
        {
            var smallerSide = Math.Min(bitmap.Width, bitmap.Height);
            var rectX = (bitmap.Width - smallerSide) / 2;
            var rectY = (bitmap.Height - smallerSide) / 2;
            var srcRect = new Rect(rectX, rectY, smallerSide + rectX, smallerSide + rectY);
            var circleRect = new RectF(0, 0, smallerSide, smallerSide);

            var newBitmap = Bitmap.CreateBitmap(smallerSide, smallerSide, Bitmap.Config.Argb8888);
            var canvas = new Canvas(newBitmap);

            var paint = new Paint
            {
                AntiAlias = true,
                Color = Android.Graphics.Color.Black
            };
            
            canvas.DrawRoundRect(circleRect, radiusPx, radiusPx, paint);
            paint.SetXfermode(new PorterDuffXfermode(PorterDuff.Mode.SrcIn));
            canvas.DrawBitmap(bitmap, srcRect, circleRect, paint);
            
            return newBitmap;
        }
        
        /// <summary>
        /// Keeps the red, green and blue channels and replaces alpha with the given value.
        /// </summary>
        public static Android.Graphics.Color WithAlpha(this Android.Graphics.Color c, int alpha) => new(c.R, c.G, c.B, alpha);

		/// <summary>
		/// Built once with the default locale at type initialization, so a later locale change does
		/// not affect these formats.
		/// </summary>
		private static Java.Text.DateFormat shortDayFormat = Java.Text.DateFormat.GetDateInstance(Java.Text.DateFormat.Short);

		private static Java.Text.DateFormat longDayFormat = Java.Text.DateFormat.GetDateInstance(Java.Text.DateFormat.Full);

		/// <summary>
		/// Goes through Unix milliseconds into a Java Date so the Android date format decides the
		/// layout. Unspecified-kind dates are read as local time on the way.
		/// </summary>
		public static string ToShortDateStringFixed(this DateTime dt)
		{
			return shortDayFormat.Format(new Date(dt.ToUnixTimeMilliseconds()));
		}

		public static string ToLongDateStringFixed(this DateTime dt)
		{
			return longDayFormat.Format(new Date(dt.ToUnixTimeMilliseconds()));
		}

		/// <summary>
		/// Thirty opaque "#AARRGGBB" entries in a shared, mutable list.
		/// </summary>
		public static List<string> ColorPickerPalette = new[]
			{
				"#FFB31564",
				"#FFE61B1B",
				"#FFFF5500",
				"#FFFFAA00",
				"#FFFFCE00",
				"#FFFFE600",
				"#FFA2E61B",
				"#FF26E600",
				"#FF008055",
				"#FF00AACC",
				"#FF0E7ECF",
				"#FF004DE6",
				"#FF3D00B8",
				"#FF6600CC",
				"#FF600080",
				"#FFF7D7C4",
				"#FFBB9167",
				"#FF8E562E",
				"#FF613D30",
				"#FFFF80FF",
				"#FFFFC680",
				"#FFFFFF80",
				"#FF80FF9E",
				"#FF80D6FF",
				"#FFBCB3FF",
				"#FFFFFFFF",
				"#FFA7A9AC",
				"#FF808285",
				"#FF58595B",
				"#FF000000"
			}
			.ToList();

		/// <summary>
		/// Does nothing when there is no current activity or it is finishing or destroyed, since a
		/// dialog needs a live activity window. The callback runs only on the positive button.
		/// </summary>
		public static void ShowInfoDialog(string okText, string body, string heading, Action callback = null)
		{
			var context = Xamarin.Essentials.Platform.CurrentActivity;
			if (context == null || context.IsFinishing || context.IsDestroyed)
			{
				return;
			}
			new MaterialAlertDialogBuilder(context)
				.SetTitle(heading)
				.SetMessage(body)
				.SetPositiveButton(okText, (se, ev) =>
					{
						callback?.Invoke();
					}
				)
				.Show();
		}

		/// <summary>
		/// The negative button's empty handler only dismisses the dialog. The callback runs only on
		/// confirmation.
		/// </summary>
		public static void ConfirmDelete(string okText, string cancelText, string body, string heading, Action callback)
		{
			var context = Xamarin.Essentials.Platform.CurrentActivity;
			if (context == null || context.IsFinishing || context.IsDestroyed)
			{
				return;
			}
			new MaterialAlertDialogBuilder(context)
				.SetTitle(heading)
				.SetMessage(body)
				.SetPositiveButton(okText, (se, ev) =>
					{
						callback?.Invoke();
					}
				)
				.SetNegativeButton(cancelText, (se, ev) => { })
				.Show();
		}

		/// <summary>
		/// Shares ConfirmDelete's dialog, so the same two buttons and callback rule apply.
		/// </summary>
		public static void ShowPrompt(string okText, string cancelText, string body, string heading, Action callback)
		{
			ConfirmDelete(okText, cancelText, body, heading, callback);
		}

		/// <summary>
		/// Translates each collection change into the matching range notification so the
		/// RecyclerView can animate only affected rows. Replace reports the new items' range, and
		/// Move reports a single position change.
		/// </summary>
		public static void HandleCollectionChange(NotifyCollectionChangedEventArgs e, RecyclerView recyclerview)
		{
			var adapter = recyclerview.GetAdapter();
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				adapter.NotifyItemRangeInserted(e.NewStartingIndex, e.NewItems.Count);
			} else if (e.Action == NotifyCollectionChangedAction.Remove)
			{
				adapter.NotifyItemRangeRemoved(e.OldStartingIndex, e.OldItems.Count);
			} else if (e.Action == NotifyCollectionChangedAction.Replace)
			{
				adapter.NotifyItemRangeChanged(e.NewStartingIndex, e.NewItems.Count);
			} else if (e.Action == NotifyCollectionChangedAction.Move)
			{
				adapter.NotifyItemMoved(e.OldStartingIndex, e.NewStartingIndex);
			} else if (e.Action == NotifyCollectionChangedAction.Reset)
			{
				adapter.NotifyDataSetChanged();
			}
		}

		/// <summary>
		/// The FileProvider authority is built as the package name plus ".fileProvider", and it
		/// must match the provider registered for the app. The intent grants the receiving app read
		/// access to the URI and can start from a non-activity context.
		/// </summary>
		public static void OpenFile(File file)
		{
			var ctx = Application.Context;
			var uri = FileProvider.GetUriForFile(ctx, ctx.PackageName + ".fileProvider", file);
			var intent = new Intent(Intent.ActionView).SetDataAndType(uri, GetMimeType(uri)).AddFlags(ActivityFlags.NewTask | ActivityFlags.GrantReadUriPermission);
			ctx.StartActivity(intent);
		}

		public static string GetMimeType(string uri)
			=> GetMimeType(AndroidUri.Parse(uri)) ?? "*/*";

		/// <summary>
		/// Content URIs ask the ContentResolver. Other URIs use the URL's extension, or the text
		/// after the last dot if that is empty, then lowercase it for the lookup, so "photo.JPG"
		/// looks up "jpg".
		/// </summary>
		private static string GetMimeType(AndroidUri uri)
		{
			if ("content" == uri.Scheme)
			{
				return Application.Context.ContentResolver.GetType(uri);
			}

			var extension = MimeTypeMap.GetFileExtensionFromUrl(uri.ToString());
			if (string.IsNullOrEmpty(extension))
			{
				extension = uri.ToString().Split('.').Last(); // take name from uri instead
			}
			return MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension.ToLower());
		}
		
		/// <summary>
		/// Finds the first declared method named addOnChangeListener on the Java BaseSlider class
		/// and invokes it with the listener. If no such method exists, nothing happens; if the
		/// class cannot be found, Class.forName throws.
		/// </summary>
		public static void AddOnChangeListener<T>(this Slider slider, T listener) where T : Java.Lang.Object, IBaseOnChangeListener
		{
			var baseSliderClass = Java.Lang.Class.ForName("com.google.android.material.slider.BaseSlider");
			var method = baseSliderClass.GetDeclaredMethods().FirstOrDefault(x => x.Name == "addOnChangeListener");
			method?.Invoke(slider, listener);
		}
	}
}
