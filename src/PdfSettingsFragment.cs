/*
 * Builds the PDF settings screen and writes each choice into Settings as soon as the user makes
 * it. Dropdowns cover list grouping, font, layout and PDF language; for users without pro, font
 * and layout picks other than the defaults are reverted and the purchase prompt shown. Six text
 * boxes hold column header titles and six dropdowns hold each column's visibility as an index into
 * Values. InitColumns copies the stored settings into those twelve controls and runs on creation,
 * after a language change and after a reset, so the fields must be assigned before it is first
 * called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using Google.Android.Material.FloatingActionButton;
using Google.Android.Material.TextField;
using MeltaRo;
using System.Globalization;

namespace SubTotal
{
    public class PdfSettingsFragment : AndroidX.Fragment.App.Fragment
    {
        //List contains all texts displayed in the comboboxes, index needs to match the PdfShown values
        static List<string> Values = new List<string>{ App.GetString(Resource.String.pdf_shown_always), App.GetString(Resource.String.pdf_shown_never), App.GetString(Resource.String.pdf_shown_when_needed) };
        /// <summary>
        /// Both lists are built once, when the class is first used, with the app's UI locale rather
        /// than the PDF language; position 0 of groupings is a dash placeholder and each position
        /// is cast to ListGrouping, so the order must follow that enum.
        /// </summary>
        static List<string> groupings = new List<string> { "——", App.GetString(Resource.String.grouping_week), App.GetString(Resource.String.grouping_month), App.GetString(Resource.String.grouping_year), App.GetString(Resource.String.grouping_client), App.GetString(Resource.String.grouping_status) };

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.settings_pdf, container, false);

            view.FindViewById<ExtendedFloatingActionButton>(Resource.Id.settings_pdf_btn).Click += async delegate
            {
                // Hands the demo invoice to PdfGenerator.ViewPdfAsync, so settings made here can
                // be checked without a real invoice.
                await PdfGenerator.ViewPdfAsync(Helper.DemoInvoice);
            };

            //Grouping
            AutoCompleteTextView grouping_dp = view.FindViewById<AutoCompleteTextView>(Resource.Id.settings_pdf_grouping);
            grouping_dp.Adapter = new NoFilterArrayAdapter<string>(Activity, Resource.Layout.layout_dropdown_item, groupings.ToList());
            // The stored grouping is cast to an index, e.g. a value of 2 shows the month entry.
            grouping_dp.Text = groupings[(int)Settings.ListGrouping];
            grouping_dp.ItemClick += (s, e) =>
            {
                // The position is cast back to ListGrouping and the list reloaded at once so it
                // follows the new grouping.
                Settings.ListGrouping = (ListGrouping)e.Position;
                ListManager.ReloadList();
            };

            //Font
            AutoCompleteTextView fontpicker = view.FindViewById<AutoCompleteTextView>(Resource.Id.settings_pdf_font);
            fontpicker.Adapter = new FontAdapter(Context);
            fontpicker.Text = Settings.PdfFont;
            // The field shows its text in the chosen font, loaded from an asset named after the
            // font plus ".ttf", e.g. "Roboto.ttf".
            fontpicker.Typeface = Typeface.CreateFromAsset(view.Context.Assets, Settings.PdfFont + ".ttf");
            fontpicker.ItemClick += (s, e) =>
            {
                // The position indexes PdfGenerator.Fonts, so FontAdapter must list fonts in that
                // order; the pick is saved first and, for free users, any font but Roboto is
                // undone, the text restored and the prompt shown.
                Settings.PdfFont = PdfGenerator.Fonts[e.Position];
                if (!App.IsProVersion && Settings.PdfFont != "Roboto")
                {
                    Settings.PdfFont = "Roboto";
                    fontpicker.Text = Settings.PdfFont;
                        IapHelper.ShowProFeaturePrompt();
                }
                else
                    fontpicker.Typeface = Typeface.CreateFromAsset(view.Context.Assets, Settings.PdfFont + ".ttf");
            };
            //Layout
            AutoCompleteTextView layoutpicker = view.FindViewById<AutoCompleteTextView>(Resource.Id.settings_pdf_layout);
            // Entries are labelled 1 to 3 while PdfLayout stores 0 to 2, e.g. a stored 1 shows the
            // layout name followed by 2.
            layoutpicker.Adapter = new NoFilterArrayAdapter<string>(Activity, Resource.Layout.layout_dropdown_item, Enumerable.Range(1, 3).Select(x => App.GetString(Resource.String.layout_name) + " " + x).ToList());
            layoutpicker.Text = App.GetString(Resource.String.layout_name) + " " + (Settings.PdfLayout + 1);
            layoutpicker.ItemClick += (s, e) =>
            {
                Settings.PdfLayout = e.Position;
                // Free users keep only the first layout; any other pick is set back to 0 and its
                // label rewritten before the prompt.
                if (!App.IsProVersion && e.Position != 0)
                {
                    Settings.PdfLayout = 0;
                    layoutpicker.Text = App.GetString(Resource.String.layout_name) + " " + (Settings.PdfLayout + 1);
                    IapHelper.ShowProFeaturePrompt();
                }
            };

            //Language
            AutoCompleteTextView langpicker = view.FindViewById<AutoCompleteTextView>(Resource.Id.settings_pdf_language);
            // Only the language part is displayed, yet list positions match
            // Helper.SupportedLanguages one to one, so a click maps straight back to the full
            // code.
            langpicker.Adapter = new NoFilterArrayAdapter<string>(Activity, Resource.Layout.layout_dropdown_item, Helper.SupportedLanguages.Select(x => new CultureInfo(x.Split("-")[0]).DisplayName).ToList());
            langpicker.Text = new CultureInfo(Settings.PdfLanguage.Split("-")[0]).DisplayName;
            langpicker.ItemClick += (s, e) =>
            {
                Settings.PdfLanguage = Helper.SupportedLanguages[e.Position];
                // Re-init localized strings and column values
                App.LocalizedRes = null;
                // Runs after LocalizedRes is cleared, so any localized lookups it makes use the
                // new language; InitColumns then shows the results.
                Helper.ResetColumnValues();
                InitColumns();
            };

            // Kept in fields because InitColumns, which also runs from event handlers, refills
            // them.
            lineItemNoBox = view.FindViewById<Google.Android.Material.TextField.TextInputEditText>(Resource.Id.settings_pdf_titles_number);
            descriptionBox = view.FindViewById<Google.Android.Material.TextField.TextInputEditText>(Resource.Id.settings_pdf_titles_name);
            quantityBox = view.FindViewById<Google.Android.Material.TextField.TextInputEditText>(Resource.Id.settings_pdf_titles_quantity);
            unitPriceBox = view.FindViewById<Google.Android.Material.TextField.TextInputEditText>(Resource.Id.settings_pdf_titles_price);
            taxBox = view.FindViewById<Google.Android.Material.TextField.TextInputEditText>(Resource.Id.settings_pdf_titles_tax);
            totalBox = view.FindViewById<Google.Android.Material.TextField.TextInputEditText>(Resource.Id.settings_pdf_titles_total);

            //arbitrary text
            lineItemNoBox.TextChanged += (s, e) => Settings.ColumnHeader_LineItemNo = lineItemNoBox.Text.Trim();
            // Each change stores the trimmed text, so leading and trailing spaces never reach the
            // settings; setting Text in InitColumns fires these handlers too and writes the values
            // back trimmed.
            descriptionBox.TextChanged += (s, e) => Settings.ColumnHeader_Description = descriptionBox.Text.Trim();
            quantityBox.TextChanged += (s, e) => Settings.ColumnHeader_Quantity = quantityBox.Text.Trim();
            unitPriceBox.TextChanged += (s, e) => Settings.ColumnHeader_UnitPrice = unitPriceBox.Text.Trim();
            taxBox.TextChanged += (s, e) => Settings.ColumnHeader_Tax = taxBox.Text.Trim();
            totalBox.TextChanged += (s, e) => Settings.ColumnHeader_LineTotal = totalBox.Text.Trim();

            
            lineItemNoComboBox = view.FindViewById<AutoCompleteTextView>(Resource.Id.settings_pdf_list_number);
            descriptionComboBox = view.FindViewById<AutoCompleteTextView>(Resource.Id.settings_pdf_list_name);
            quantityComboBox = view.FindViewById<AutoCompleteTextView>(Resource.Id.settings_pdf_list_quantity);
            unitPriceComboBox = view.FindViewById<AutoCompleteTextView>(Resource.Id.settings_pdf_list_price);
            taxComboBox = view.FindViewById<AutoCompleteTextView>(Resource.Id.settings_pdf_list_tax);
            totalComboBox = view.FindViewById<AutoCompleteTextView>(Resource.Id.settings_pdf_list_total);

            // Comboboxes
            lineItemNoComboBox.Adapter = new NoFilterArrayAdapter<string>(Activity, Resource.Layout.layout_dropdown_item, Values);
            // Description, unit price and total get only the first two Values entries, so index 2
            // can be chosen only for number, quantity and tax.
            descriptionComboBox.Adapter = new NoFilterArrayAdapter<string>(Activity, Resource.Layout.layout_dropdown_item, Values.Take(2).ToList());
            quantityComboBox.Adapter = new NoFilterArrayAdapter<string>(Activity, Resource.Layout.layout_dropdown_item, Values);
            unitPriceComboBox.Adapter = new NoFilterArrayAdapter<string>(Activity, Resource.Layout.layout_dropdown_item, Values.Take(2).ToList());
            taxComboBox.Adapter = new NoFilterArrayAdapter<string>(Activity, Resource.Layout.layout_dropdown_item, Values);
            totalComboBox.Adapter = new NoFilterArrayAdapter<string>(Activity, Resource.Layout.layout_dropdown_item, Values.Take(2).ToList());


            // Positions are stored as they are, matching the Values index InitColumns reads;
            // positions from the shorter lists are also valid there.
            lineItemNoComboBox.ItemClick += (s, e) => Settings.PdfShown_LineItemNo = e.Position;
            descriptionComboBox.ItemClick += (s, e) => Settings.PdfShown_Description = e.Position;
            quantityComboBox.ItemClick += (s, e) => Settings.PdfShown_Quantity = e.Position;
            unitPriceComboBox.ItemClick += (s, e) => Settings.PdfShown_UnitPrice = e.Position;
            taxComboBox.ItemClick += (s, e) => Settings.PdfShown_Tax = e.Position;
            totalComboBox.ItemClick += (s, e) => Settings.PdfShown_LineTotal = e.Position;

            InitColumns();

            view.FindViewById<Button>(Resource.Id.settings_pdf_titles_reset).Click += (s, e) =>
            {
                // Restores both the default header texts and the default visibility before
                // refreshing all twelve controls.
                Helper.ResetColumnValues();
                Helper.ResetPdfShown();
                this.InitColumns();
            };

            return view;
        }

        /// <summary>
        /// Each stored PdfShown value must be 0, 1 or 2, the valid indexes of Values.
        /// </summary>
        private void InitColumns()
        {
            lineItemNoBox.Text = Settings.ColumnHeader_LineItemNo;
            descriptionBox.Text = Settings.ColumnHeader_Description;
            quantityBox.Text = Settings.ColumnHeader_Quantity;
            unitPriceBox.Text = Settings.ColumnHeader_UnitPrice;
            taxBox.Text = Settings.ColumnHeader_Tax;
            totalBox.Text = Settings.ColumnHeader_LineTotal;

            lineItemNoComboBox.Text = Values[Settings.PdfShown_LineItemNo];
            descriptionComboBox.Text = Values[Settings.PdfShown_Description];
            quantityComboBox.Text = Values[Settings.PdfShown_Quantity];
            unitPriceComboBox.Text = Values[Settings.PdfShown_UnitPrice];
            taxComboBox.Text = Values[Settings.PdfShown_Tax];
            totalComboBox.Text = Values[Settings.PdfShown_LineTotal];
        }

        //set input fields
        private TextInputEditText lineItemNoBox;
        /// <summary>
        /// All twelve controls are assigned in OnCreateView before the first InitColumns call and
        /// stay null until then.
        /// </summary>
        private TextInputEditText descriptionBox;
        private TextInputEditText quantityBox;
        private TextInputEditText unitPriceBox;
        private TextInputEditText taxBox;
        private TextInputEditText totalBox;

        //set comboboxes
        private AutoCompleteTextView lineItemNoComboBox;
        private AutoCompleteTextView descriptionComboBox;
        private AutoCompleteTextView quantityComboBox;
        private AutoCompleteTextView unitPriceComboBox;
        private AutoCompleteTextView taxComboBox;
        private AutoCompleteTextView totalComboBox;
    }
}
