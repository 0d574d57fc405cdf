using System;
using System.Collections.Specialized;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Activity.Result;
using AndroidX.Activity.Result.Contract;
using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.AppBar;
using Google.Android.Material.DatePicker;
using Google.Android.Material.TextField;
using MeltaRo;

namespace SubTotal
{
    [Activity(Exported = true, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.Keyboard | ConfigChanges.ScreenSize)]
    [IntentFilter(new[] { WorkingHoursAction }, Categories = new[] { Intent.CategoryDefault })]
    public class InvoiceActivity : AppCompatActivity
    {
        // Invoice from the Working Hours app: extras "version" (int), "minAppVersion" and "invoiceJson" (WorkingHoursInvoice)
        public const string WorkingHoursAction = "zenvafen.subtotal.IMPORT_INVOICE";

        Invoice invoice;
        ActivityResultLauncher createFileLauncher;
        IMenu markAsMenu;
        AutoCompleteTextView invoiceDate, dueDate, client, currency;
        RecyclerView lineItems;
        TotalLinesAdapter totalLinesAdapter;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            invoice = Intent.Action == WorkingHoursAction
                ? Helper.GetInvoiceFromWorkingHours(Intent.GetIntExtra("version", 0), Intent.GetStringExtra("minAppVersion"), Intent.GetStringExtra("invoiceJson"))
                : DatabaseHelper.AllInvoices.Find(x => x.InvoiceId == Intent.GetIntExtra("invoiceId", 0)) ?? Invoice.CreateNew();
            if (invoice == null)
            {
                Finish();
                return;
            }

            SetContentView(Resource.Layout.activity_invoice);

            var toolbar = FindViewById<MaterialToolbar>(Resource.Id.toolbar);
            toolbar.NavigationClick += (s, e) => OnBackPressed();
            toolbar.InflateMenu(Resource.Menu.invoice_overflow);
            Helper.AddPdfFlyout(toolbar.Menu.FindItem(Resource.Id.overflowPdf).SubMenu);
            markAsMenu = toolbar.Menu.FindItem(Resource.Id.overflowMarkAs).SubMenu;
            createFileLauncher = RegisterForActivityResult(new ActivityResultContracts.StartActivityForResult(), new ActivityResultCallback(InvoicesFragment.OnCreateFileResult));
            toolbar.MenuItemClick += async (s, e) =>
            {
                SaveIfNotEmpty();
                await InvoicesFragment.OnInvoiceMenuItemClick(e.Item, invoice, createFileLauncher, Finish);
            };

            var invoiceNo = FindViewById<TextInputEditText>(Resource.Id.invoice_no);
            invoiceNo.Text = invoice.InvoiceNo;
            invoiceNo.TextChanged += (s, e) => invoice.InvoiceNo = invoiceNo.Text;

            invoiceDate = FindViewById<AutoCompleteTextView>(Resource.Id.invoice_date);
            Tools.ConfigurePicker(invoiceDate);
            invoiceDate.Click += (s, e) => PickDate(invoice.InvoiceDate, date => invoice.InvoiceDate = date);

            dueDate = FindViewById<AutoCompleteTextView>(Resource.Id.due_date);
            Tools.ConfigurePicker(dueDate);
            dueDate.Click += (s, e) => PickDate(invoice.DueDate ?? invoice.InvoiceDate, date => invoice.DueDate = date);

            client = FindViewById<AutoCompleteTextView>(Resource.Id.client);
            Tools.ConfigurePicker(client);
            client.Click += (s, e) => Tools.ShowAllowStateLoss(new ClientDialog(), SupportFragmentManager, "clientDialog");

            currency = FindViewById<AutoCompleteTextView>(Resource.Id.currency);
            currency.Adapter = new CurrenciesAdapter(this);
            currency.ItemClick += (s, e) => invoice.SetCurrency(Currency.All[e.Position].Name);

            var lineItemAdapter = new LineItemAdapter(invoice.Items, (s, e) => ShowItemDialog(invoice.Items[e.Position]));
            lineItems = FindViewById<RecyclerView>(Resource.Id.line_items);
            lineItems.SetAdapter(lineItemAdapter);
            new ItemTouchHelper(new SimpleItemTouchHelperCallback(lineItemAdapter)).AttachToRecyclerView(lineItems);
            FindViewById(Resource.Id.btn_add_item).Click += (s, e) =>
            {
                var item = InvoiceItem.CreateNew(invoice);
                invoice.Items.Add(item);
                ShowItemDialog(item);
            };

            totalLinesAdapter = new TotalLinesAdapter(invoice);
            FindViewById<RecyclerView>(Resource.Id.total_lines).SetAdapter(totalLinesAdapter);

            var paymentTerms = FindViewById<TextInputEditText>(Resource.Id.payment_terms);
            paymentTerms.Text = invoice.PaymentTerms;
            paymentTerms.TextChanged += (s, e) => invoice.PaymentTerms = paymentTerms.Text;

            invoice.PropertyChanged += Invoice_PropertyChanged;
            invoice.Items.CollectionChanged += Items_CollectionChanged;
            UpdateViews();
        }

        public Invoice GetInvoice()
        {
            return invoice;
        }

        public void SetClient(string name, string address)
        {
            invoice.SetClient(new Client { Name = name, Address = address });
            invoice.SetCurrency(invoice.Currency); // the currency may follow the client's earlier invoice: update all rows
        }

        private void ShowItemDialog(InvoiceItem item)
        {
            Tools.ShowAllowStateLoss(InvoiceItemDialog.NewInstance(item), SupportFragmentManager, "invoiceItemDialog");
        }

        private void PickDate(DateTime selection, Action<DateTime> setDate)
        {
            var picker = MaterialDatePicker.Builder.DatePicker().SetSelection(Java.Lang.Long.ValueOf(selection.ToAndroidMillis())).Build();
            picker.AddOnPositiveButtonClickListener(new DatePickerResultListener((date, _) =>
            {
                setDate(date);
                invoice.NotifyChanged();
            }));
            Tools.ShowAllowStateLoss(picker, SupportFragmentManager, "datePicker");
        }

        private void UpdateViews()
        {
            invoiceDate.Text = invoice.InvoiceDateString;
            dueDate.Text = invoice.DueDate.HasValue ? invoice.DueDateString : "";
            client.Text = (invoice.BuyerName + "\n" + invoice.BuyerAddress).Trim();
            currency.Text = invoice.Currency;
            totalLinesAdapter.Reload();
            markAsMenu.Clear();
            Helper.AddMarkAsFlyout(markAsMenu, invoice);
        }

        private void Invoice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateViews();
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Tools.HandleCollectionChange(e, lineItems);
            UpdateViews();
        }

        public override void OnBackPressed()
        {
            SaveIfNotEmpty();
            base.OnBackPressed();
        }

        // A new invoice is saved once it has a client or an item
        private void SaveIfNotEmpty()
        {
            if (invoice.ExistsInDatabase || invoice.Items.Count > 0 || !string.IsNullOrWhiteSpace(invoice.BuyerName))
            {
                DatabaseHelper.SaveInvoice(invoice);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (invoice != null)
            {
                invoice.PropertyChanged -= Invoice_PropertyChanged;
                invoice.Items.CollectionChanged -= Items_CollectionChanged;
            }
        }
    }
}
