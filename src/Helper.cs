/*
 * Provides static helpers for the invoice screens. It decides which startup dialog to show from
 * counters kept in Settings, builds menus, and formats prices and week starts with the app's
 * culture. It also suggests the next free invoice number, parses numbers, reorders line items and
 * builds an invoice from working-hours JSON. It holds a demo invoice and resets the PDF column
 * settings. CheckNags raises the persisted startup counter, so it expects one call per app start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Android.Content;
using Android.Database;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using Google.Android.Material.Dialog;
using Newtonsoft.Json;
using MeltaRo;
using Environment = System.Environment;
using Math = System.Math;
using String = System.String;
using Uri = Android.Net.Uri;

namespace SubTotal
{
    public static class Helper
    {
        public const int StartupPromptId = 1;

        #region Properties

        /// <summary>
        /// Builds a new RegionInfo from the current culture's LCID on every access, so it follows
        /// later culture changes.
        /// </summary>
        public static RegionInfo CurrentRegion => new RegionInfo(Tools.CurrentCulture.LCID);

        #endregion

        public static string[] SupportedLanguages = new[] { "cs-CZ", "de-DE", "en-US", "fr-FR", "nl-NL", "pl-PL", "sv-SE" };

        public const double LogoMaxLongestEdge = 700;

        /// <summary>
        /// Field initializers run before the static constructor body, so Items is filled
        /// afterwards. Currency is fixed to the region at type initialization.
        /// </summary>
        public static Invoice DemoInvoice = new Invoice
        {
            Currency = CurrentRegion.ISOCurrencySymbol,
            InvoiceDate = DateTime.Today,
            DueDate = DateTime.Today.AddDays(30),
            InvoiceNo = "1",
            BuyerName = "Jane Sample",
            BuyerAddress = "100 Example Road\nSpringfield, ST 00000",
            PaymentTerms = "Thank you for your business.\nPlease transfer the money within 30 days using the payment information below."
        };

        static Helper()
        {
            // Each item links back to DemoInvoice and gets OrderIndex 0, 1, 2 in list order,
            // matching what EnsureLineItemOrder would assign.
            DemoInvoice.Items.Add(new InvoiceItem { Invoice = DemoInvoice, Name = "Paint color 5l", OrderIndex = 0, Quantity = 2, UnitPrice = (decimal) 9.99, TaxPercent = 19});
            DemoInvoice.Items.Add(new InvoiceItem { Invoice = DemoInvoice, Name = "Painter's Tape & other materials", OrderIndex = 1, Quantity = 1, UnitPrice = (decimal) 36.23, TaxPercent = 19});
            DemoInvoice.Items.Add(new InvoiceItem { Invoice = DemoInvoice, Name = "Wall painting (hourly)", OrderIndex = 2, Quantity = 10, UnitPrice = 60, TaxPercent = (decimal) 8.5 });
        }

        public static void CheckNags(Android.App.Activity activity)
        {
            // Counted on every call, so the equality checks below match one exact startup.
            Settings.StartupCount++;

            var daysSinceInstall = (DateTime.Now - Settings.InstallationDate).TotalDays;

            // The branches are exclusive, so at most one dialog appears per call. If the rate
            // prompt takes startup 9 or 25, that startup's announcement or survey is skipped for
            // good, because those branches test equality.
            if (Settings.StartupCount >= 5 && daysSinceInstall > 5 && !Settings.RatingGiven && !Settings.ReviewPromptShown)
            {
                // Set before showing, so the prompt appears at most once even if dismissed.
                Settings.ReviewPromptShown = true;
                ShowRatePrompt();
            }
            else if (Settings.StartupCount == 9 && Settings.SyncMode == SyncMode.Disabled)
            {
                new MaterialAlertDialogBuilder(activity)
                    .SetTitle(Resource.String.ImportantAnnouncement)
                    .SetMessage(Resource.String.ImportantAnnouncementBody)
                    .SetPositiveButton(Resource.String.ReadMore, (s, ev) => { Tools.LaunchUri("https://app-maker.example/subtotal?app=SubTotal_Android"); })
                    .SetNegativeButton(Resource.String.NotNow, (s, ev) => { })
                    .Show();
            }
            else if (Settings.StartupCount == 25)
            {
                new MaterialAlertDialogBuilder(activity)
                    .SetTitle(Resource.String.SurveyNagTitle)
                    .SetMessage(Resource.String.SurveyNagBody)
                    .SetPositiveButton(Resource.String.ReadMore, (s, ev) => { Tools.LaunchUri("https://app-maker.example/"); })
                    .SetNegativeButton(Resource.String.NotNow, (s, ev) => { })
                    .Show();
            }
            else if (Settings.LastStartupPromptId < StartupPromptId)
            {
                Settings.LastStartupPromptId = StartupPromptId;
                const string body = "• Added iCloud Sync support\r\n• You can now group invoices by week, month, year client or invoice status\r\n• You can now create additional companies and switch between them\r\n• Added PDF language setting\r\n• Added Polish localization\r\n• The app now tries to automatically set the correct due date & invoice currency when selecting an existing client\r\n• Some small bugfixes and improvements\r\n\r\nStay busy\r\nSam";
                new MaterialAlertDialogBuilder(activity)
                    .SetTitle("What's new in version " + Tools.AppVersion + "?")
                    .SetMessage(body)
                    .SetCancelable(false)
                    .SetPositiveButton("Cool!", (s, ev) => { })
                    .Show();
            }
        }

        public static void CheckBlockedBackgroundTask(Android.App.Activity activity)
        {
            if (Settings.ShowBlockedBackgroundTaskWarning)
            {
                var timeSinceLastExecution = DateTimeOffset.Now - Settings.LastBackgroundTaskExecution;
            }
        }

        /// <summary>
        /// A null state and any unlisted state fall to the default and get the same icon as Paid.
        /// </summary>
        public static int ImageForInvoiceState(InvoiceState? state)
        {
            switch (state)
            {
                case InvoiceState.Draft:
                    return Resource.Drawable.ic_drafts_24px;
                case InvoiceState.Sent:
                    return Resource.Drawable.ic_paid_24px;
                case InvoiceState.Paid:
                    return Resource.Drawable.ic_done_24px;
                case InvoiceState.Due:
                    return Resource.Drawable.ic_error_24px;
                case InvoiceState.Uncollectible:
                    return Resource.Drawable.ic_cancel_24px;

                default:
                    return Resource.Drawable.ic_done_24px;
            }
        }

        public static void AddMarkAsFlyout(IMenu subMenu, Invoice invoice)
        {
            foreach (var state in invoice.GetAvailableMarkAsStates())
            {
                // The item id is the state's integer value, so a selection handler can cast
                // MenuItem.ItemId back to InvoiceState. Group 1 separates these items from the PDF
                // items in group 0.
                subMenu.Add(1, (int) state, 0, App.GetString($"InvoiceState_{state}")).SetIcon(Helper.ImageForInvoiceState(state));
            }
        }

        public static void AddPdfFlyout(IMenu subMenu)
        {
            // Ids 1 to 3 in group 0 identify create, print and send to the handler.
            subMenu.Add(0, 1, 0, App.GetString(Resource.String.CreatePdf)).SetIcon(Resource.Drawable.ic_picture_as_pdf_24px);
            subMenu.Add(0, 2, 0, App.GetString(Resource.String.PrintPdf)).SetIcon(Resource.Drawable.ic_print_24px);
            subMenu.Add(0, 3, 0, App.GetString(Resource.String.SendPdf)).SetIcon(Resource.Drawable.ic_email_24px);
        }

        /// <summary>
        /// The subtraction gives a value from -6 to 6, and -(7 + diff) % 7 turns it into a day
        /// offset of 0 to -6, because C# % keeps the dividend's sign. For example, with Wednesday
        /// (3) and Monday (1) as first day, -9 % 7 = -2, giving Monday. Date drops the time part.
        /// </summary>
        public static DateTime StartOfWeek(this DateTime dt)
        {
            return dt.AddDays(-1 * (7 + (dt.DayOfWeek - Tools.FirstDayOfWeek)) % 7).Date;
        }

        public static string FormatPrice(decimal price, string currency)
        {
            // Cloning gives a writable culture, so the currency symbol changes only this call and
            // not the shared culture.
            var culture = (CultureInfo) Tools.CurrentCulture.Clone();
            culture.NumberFormat.CurrencySymbol = Currency.Currencies[currency];

            return price.ToString("C", culture);
        }

        /// <summary>
        /// Renumbers items 0..n-1 in list order and writes only indices that differ. An empty list
        /// is left unchanged.
        /// </summary>
        public static void EnsureLineItemOrder(IList<InvoiceItem> list)
        {
            var orderIndex = -1;
            foreach (var item in list)
            {
                if (item.OrderIndex != ++orderIndex) item.OrderIndex = orderIndex;
            }
        }

        /// <summary>
        /// Returns the first number made by increasing the last digit run of an existing invoice
        /// number that no invoice already uses. It returns "1" when no invoice contains digits or
        /// every candidate is taken.
        /// </summary>
        public static string GetUniqueInvoiceNo()
        {
            foreach (var invoice in DatabaseHelper.AllInvoices.OrderBy(x => x))
            {
                // RightToLeft finds the last run of digits. In "INV-2023-007" it matches "007",
                // not "2023".
                var match = new Regex(@"\d+", RegexOptions.RightToLeft).Match(invoice.InvoiceNo);
                if (!match.Success) continue;

                var lastNumber = match.Value;
                // BigInteger avoids overflow on long digit runs, and padding keeps leading zeros:
                // "007" becomes "008", while "99" becomes "100".
                var newNo = invoice.InvoiceNo.Remove(match.Index, match.Length).Insert(match.Index, (BigInteger.Parse(lastNumber) + 1).ToString().PadLeft(lastNumber.Length, '0'));

                if (DatabaseHelper.AllInvoices.Any(x => x.InvoiceNo == newNo)) continue;

                return newNo;
            }

            return "1";
        }

        public static void ConfirmDelete(string body, Action callback)
        {
            Tools.ConfirmDelete(App.GetString("Delete"), App.GetString("Cancel"), body, App.GetString("Attention"), callback);
        }

        public static void ShowRatePrompt()
        {
            var daysSinceInstall = (DateTime.Now - Settings.InstallationDate).TotalDays;

            // The callback runs only on confirmation. It sets RatingGiven, which stops CheckNags
            // from showing the prompt again.
            Tools.ShowPrompt(App.GetString("RatePromptConfirm"),
                App.GetString("NotNow"), App.GetString("RatePromptBody"),
                App.GetString("RatePromptHeader"),
                () =>
                {
                    Tools.LogEvent("reviewGiven", new Dictionary<string, string>
                    {
                        { "startupCount", Settings.StartupCount.ToString() },
                        { "daysSinceInstall", ((int)daysSinceInstall).ToString() }
                    });

                    Settings.RatingGiven = true;
                    Tools.OpenReviewView();
                }
            );
            // Logged when the prompt is shown. Both events send the startup count and the whole
            // days since install, truncated by the int cast.
            Tools.LogEvent("reviewPrompt", new Dictionary<string, string>
            {
                { "startupCount", Settings.StartupCount.ToString() },
                { "daysSinceInstall", ((int)daysSinceInstall).ToString() }
            });
        }

        /// <summary>
        /// DistinctBy keeps the first invoice for each exact, case-sensitive buyer name, so client
        /// details come from that invoice. Blank names are skipped.
        /// </summary>
        public static List<Client> GetClients()
        {
            return DatabaseHelper.AllInvoices
                .Where(x => !String.IsNullOrWhiteSpace(x.BuyerName))
                .DistinctBy(x => x.BuyerName)
                .Select(x => Client.FromInvoice(x))
                .OrderBy(x => x.Name)
                .ToList();
        }

        public static Color ManipulateColor(Color color, float factor)
        {
            // A factor of zero or less darkens by scaling each channel by 1 + factor; -0.2 turns
            // R=200 into 160. Alpha is kept in both branches.
            if (!(factor > 0))
            {
                return Color.FromArgb(color.A, (byte)((1 + factor) * color.R), (byte)((1 + factor) * color.G),
                    (byte)((1 + factor) * color.B));
            }

            // A positive factor moves each channel toward 255 by that fraction; 0.5 turns R=100
            // into 177, because the byte cast truncates 177.5.
            return Color.FromArgb(color.A, (byte)((255 - color.R) * factor + color.R),
                (byte)((255 - color.G) * factor + color.G), (byte)((255 - color.B) * factor + color.B));
        }

        public static bool TryParse(String txt, bool allowNegative, out decimal value)
        {
            // txt must not be null, since Trim is called on it directly.
            txt = txt.Trim();
            // NumberStyles.Number already allows a leading sign, so negatives are rejected by the
            // >= 0 checks below and not by these styles.
            var styles = NumberStyles.Number | (allowNegative ? NumberStyles.AllowLeadingSign : 0);
            bool localResult = decimal.TryParse(txt, styles, Tools.CurrentCulture, out var localDoubleValue) && (allowNegative || localDoubleValue >= 0);
            bool globalResult = decimal.TryParse(txt, styles, CultureInfo.InvariantCulture, out var invariantDoubleValue) && (allowNegative || invariantDoubleValue >= 0);

            // The current culture's result wins. The invariant culture is used only when the local
            // parse fails or gives a disallowed negative.
            if (localResult)
                value = localDoubleValue;
            else if (globalResult)
                value = invariantDoubleValue;
            else
            {
                value = default;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Moves an item by repeated swaps of neighbours. Moving 1 to 3 swaps (1,2) and then (2,3).
        /// Equal positions do nothing.
        /// </summary>
        public static void MoveInvoiceItemInList(int fromPosition, int toPosition, SortedObservableCollection<InvoiceItem> items)
        {
            if (fromPosition < toPosition)
            {
                for (int i = fromPosition; i < toPosition; i++)
                    SwapItems(i, i + 1, items);
            }
            else
            {
                for (int i = fromPosition; i > toPosition; i--)
                    SwapItems(i, i - 1, items);
            }
        }

        /// <summary>
        /// Exchanges the OrderIndex values and passes only the moved item to RearrangeItem. The
        /// next loop step reads items[i+1], so it relies on the collection having put that item at
        /// toPosition.
        /// </summary>
        private static void SwapItems(int fromPosition, int toPosition, SortedObservableCollection<InvoiceItem> items)
        {
            var sourceItem = items[fromPosition];
            var destinationItem = items[toPosition];

            sourceItem.OrderIndex = toPosition;
            destinationItem.OrderIndex = fromPosition;
            items.RearrangeItem(sourceItem);
        }

        public static Invoice GetInvoiceFromWorkingHours(int version, string minAppVersion, string invoiceJson)
        {
            // Only format version 1 or lower is accepted. Newer data shows a toast naming
            // minAppVersion and returns null.
            if (version > 1)
            {
                Tools.ShowToast(string.Format(App.GetString(Resource.String.WrongWorkingHoursFormat), minAppVersion), ToastLength.Short);
                return null;
            }

            var wh = JsonConvert.DeserializeObject<WorkingHoursInvoice>(invoiceJson);

            var invoice = Invoice.CreateNew();
            var currency = wh.Currency;
            if (currency != null)
            {
                var templist = Currency.All.Where(x => x.Name == currency || x.Symbol == currency).ToList();
                // The currency is applied only when exactly one currency matches by name or
                // symbol. An ambiguous or unknown value keeps the default from CreateNew.
                if (templist.Count == 1)
                    invoice.Currency = templist[0].Name;
            }

            foreach (WorkingHoursInvoiceItem whitem in wh.Items)
            {
                var item = InvoiceItem.CreateNew(invoice);
                item.Name = whitem.Name;
                // Quantities are rounded to two decimals with Math.Round's default rule, which
                // rounds midpoints to the even digit.
                item.Quantity = Math.Round(whitem.Quantity, 2);
                item.UnitPrice = whitem.UnitPrice;
                invoice.Items.Add(item);
            }

            return invoice;
        }

        public static void CheckReviewPrompt()
        {
        }

        /// <summary>
        /// Restores the default PDF column headers. The number column is always "#", and the other
        /// headers are localized.
        /// </summary>
        public static void ResetColumnValues()
        {
            Settings.ColumnHeader_LineItemNo = "#";
            Settings.ColumnHeader_Description = App.GetLocalizedString("Description");
            Settings.ColumnHeader_Quantity = App.GetLocalizedString("Quantity");
            Settings.ColumnHeader_UnitPrice = App.GetLocalizedString("UnitPrice");
            Settings.ColumnHeader_Tax = App.GetLocalizedString("VAT");
            Settings.ColumnHeader_LineTotal = App.GetLocalizedString("Amount");
        }

        /// <summary>
        /// Restores the default visibility for each PDF column, stored as the int value of
        /// ItemAvailability.
        /// </summary>
        public static void ResetPdfShown()
        {
            Settings.PdfShown_LineItemNo = (int) ItemAvailability.OptionalOrMultiple;
            Settings.PdfShown_Description = (int) ItemAvailability.Always;
            Settings.PdfShown_Quantity = (int) ItemAvailability.OptionalOrMultiple;
            Settings.PdfShown_UnitPrice = (int) ItemAvailability.Always;
            Settings.PdfShown_Tax = (int) ItemAvailability.OptionalOrMultiple;
            Settings.PdfShown_LineTotal = (int) ItemAvailability.Always;
        }
    }
}
