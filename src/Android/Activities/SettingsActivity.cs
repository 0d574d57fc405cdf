/*
 * Hosts a two-tab settings screen, plus the list adapters and view holders that draw companies,
 * currencies, fonts, invoices and invoice line items. SettingsActivity connects a ViewPager2 to
 * SettingsPagerAdapter through a TabLayoutMediator. Tab titles and icons come from that adapter's
 * static arrays, indexed by page position. While the activity is alive, it drops the cached value
 * of any preference that changes. The recycler adapters bind a holder to an item with SetContext,
 * which subscribes to the item's PropertyChanged so the row redraws itself. On recycle they call
 * SetContext(null), so an off-screen row stops listening.
 */
using System;
using AndroidX.AppCompat.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Graphics;
using Android.Runtime;
using Xamarin.Essentials;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using AndroidX.Core.Content.Resources;
using Android.Graphics.Pdf;
using Android.Views.InputMethods;
using AndroidX.AppCompat.Widget;
using AndroidX.DrawerLayout.Widget;
using AndroidX.ViewPager2.Widget;
using System.Linq;
using Google.Android.Material.Tabs;
using Google.Android.Material.Card;
using AndroidX.ViewPager2.Adapter;
using AndroidX.Fragment.App;
using AndroidX.Preference;
using static Google.Android.Material.AppBar.AppBarLayout;
using Google.Android.Material.AppBar;
using Android.Content.PM;
using Microsoft.Identity.Client;
using MeltaRo;

namespace SubTotal
{
    /// <summary>
    /// Orientation, screen size and keyboard changes are delivered to the running activity instead
    /// of recreating it, so OnCreate, the pager setup and the listener registration are not
    /// repeated on rotation.
    /// </summary>
    [Android.App.Activity(ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.Keyboard)]
    public class SettingsActivity : AppCompatActivity, ISharedPreferencesOnSharedPreferenceChangeListener, TabLayoutMediator.ITabConfigurationStrategy
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_settings);

            //// Toolbar
            var toolbar = FindViewById<MaterialToolbar>(Resource.Id.toolbar);
            // The toolbar's navigation icon acts like the system back button.
            toolbar.NavigationClick += delegate
            {
                OnBackPressed();
            };

            //// Swipe view

            var viewPager = FindViewById<ViewPager2>(Resource.Id.pager);
            // The adapter has to be set before Attach below, because TabLayoutMediator needs the
            // ViewPager2 to already have an adapter when it attaches.
            viewPager.Adapter = new SettingsPagerAdapter(this);
            var tabLayout = FindViewById<TabLayout>(Resource.Id.tab_layout);

            // Passing this as the configuration strategy makes the mediator call OnConfigureTab
            // once per page. Tabs get only icons, and the title is shown in the toolbar.
            new TabLayoutMediator(tabLayout, viewPager, this).Attach();

            // The toolbar title follows the selected tab. The tab position indexes TabTitles, so
            // that array needs one entry per pager page.
            tabLayout.TabSelected += delegate (object s, TabLayout.TabSelectedEventArgs e) 
            { 
                toolbar.Title = SettingsPagerAdapter.TabTitles[e.Tab.Position]; 
            };
            // The handler only reacts to later selections, so the title for the tab already
            // selected after Attach is set here, e.g. position 0 gives "PDF".
            toolbar.Title = SettingsPagerAdapter.TabTitles[tabLayout.SelectedTabPosition];

            // listen to settings change -> clear cache
            PreferenceManager.GetDefaultSharedPreferences(this).RegisterOnSharedPreferenceChangeListener(this);
        }

        /// <summary>
        /// The mediator calls this for each tab. The position indexes TabIcons, so its length must
        /// match the pager's ItemCount.
        /// </summary>
        public void OnConfigureTab(TabLayout.Tab tab, int position)
        {
            tab.SetIcon(SettingsPagerAdapter.TabIcons[position]);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // This pairs with the registration in OnCreate, so a destroyed activity no longer
            // receives preference change callbacks.
            PreferenceManager.GetDefaultSharedPreferences(this).UnregisterOnSharedPreferenceChangeListener(this);

        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Android.App.Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Activity results that carry data are handed to MSAL so a sign-in started from this
            // activity can complete. Any exception from that hand-off is discarded and the
            // activity carries on.
            if (data != null)
            {
                try
                {
                    AuthenticationContinuationHelper.SetAuthenticationContinuationEventArgs(requestCode, resultCode, data);
                }
                catch
                { }
            }
        }

        public void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key)
        {
            // Only the changed key is passed on, so the next read of that one setting reloads it
            // from the preferences while other cached settings stay as they are.
            Settings.RemoveFromCache(key); // settings values cached in static variable
        }
    }

    /// <summary>
    /// Dropdown of company names with one extra trailing "add company" entry. With 2 companies,
    /// positions 0 and 1 are companies and position 2 is the add entry.
    /// </summary>
    public class CompaniesAdapter : NoFilterArrayAdapter<string>
    {
        private const int layout_id = Resource.Layout.spinner_with_icon_5dp;

        /// <summary>
        /// The item array is built once at construction, so it holds MyCompanies.Count + 1 strings.
        /// GetView, however, reads App.MyCompanies live for each position.
        /// </summary>
        public CompaniesAdapter(Context context) : base(context, layout_id, App.MyCompanies.Select(x => x.Name).Concat(new string[] { App.GetString(Resource.String.add_company) }).ToArray())
        { }

        public override View GetView(int position, View view, ViewGroup parent)
        {
            // A recycled view is reused, and a new row is inflated only when none is passed in.
            if (view == null)
            {
                view = LayoutInflater.FromContext(parent.Context).Inflate(layout_id, parent, false);
            }
            var name = view.FindViewById<TextView>(Resource.Id.textView);
            var image = view.FindViewById<ImageView>(Resource.Id.imageView);

            // A position equal to the company count is the appended add entry, which gets the add
            // label and a grey add icon instead of a company.
            if (App.MyCompanies.Count == position)
            {
                name.Text = App.GetString(Resource.String.add_company);
                image.SetImageResource(Resource.Drawable.add_grey);
            }
            else
            {
                var currentItem = App.MyCompanies[position];
                // A null or empty company name is shown as a single space.
                name.Text = (string.IsNullOrEmpty(currentItem.Name) ? " " : currentItem.Name);
                // Only the company that is currently App.MyCompany gets the check mark. Resource 0
                // clears the image, so a reused row loses any earlier check.
                image.SetImageResource(App.MyCompany == currentItem ? Resource.Drawable.check : 0);
            }

            return view;
        }

    }

    public class CurrenciesAdapter : NoFilterArrayAdapter<string>
    {
        private const int layout_id = Resource.Layout.currency_spinner;

        /// <summary>
        /// Names come from Currency.All in its order, and GetView indexes Currency.All directly to
        /// also show the symbol, so both depend on that order being the same.
        /// </summary>
        public CurrenciesAdapter(Context context) : base(context, layout_id, Currency.All.Select(x => x.Name).ToArray())
        { }

        public override View GetView(int position, View view, ViewGroup parent)
        {
            if (view == null)
            {
                view = LayoutInflater.FromContext(parent.Context).Inflate(layout_id, parent, false);
            }
            var currency = Currency.All[position];
            view.FindViewById<TextView>(Resource.Id.textView).Text = currency.Name;
            view.FindViewById<TextView>(Resource.Id.textView_2).Text = currency.Symbol;

            return view;
        }

    }

    public class FontAdapter : NoFilterArrayAdapter<string>
    {
        private const int layout_id = Resource.Layout.dropdown_font;

        public FontAdapter(Context context) : base(context, layout_id, PdfGenerator.Fonts)
        { }

        public override View GetView(int position, View view, ViewGroup parent)
        {
            if (view == null)
            {
                view = LayoutInflater.FromContext(parent.Context).Inflate(layout_id, parent, false);
            }
            // The row root is cast to TextView, so the layout's root must be one. Each font name
            // is drawn in its own typeface, loaded from the asset named name + ".ttf", e.g. "Foo"
            // loads "Foo.ttf".
            var font = PdfGenerator.Fonts[position];

            (view as TextView).Text = font;
            (view as TextView).Typeface = Typeface.CreateFromAsset(view.Context.Assets, font + ".ttf");

            return view;
        }

    }

    /// <summary>
    /// Shows invoices and grouping header rows in one recycler list. Item clicks and long clicks
    /// are forwarded to the handlers given to the constructor.
    /// </summary>
    public class InvoicesAdapter : BaseRecycleViewAdapter
    {
        SortedObservableCollection<ListEntry> items;

        public InvoicesAdapter(SortedObservableCollection<ListEntry> items, EventHandler<RecyclerClickEventArgs> entry_Clicked, EventHandler<RecyclerClickEventArgs> entry_LongClicked)
        {
            this.items = items;
            ItemClick += entry_Clicked;
            ItemLongClick += entry_LongClicked;
        }


        public override int GetItemViewType(int position)
        {
            var item = items[position];
            // View type 0 is an invoice row, 1 is a grouping header, and -1 is any other
            // ListEntry.
            return (item is Invoice) ? 0 : (item is GroupingItem ? 1 : -1);
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            if (viewType == 0)
                return new InvoiceViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.invoice_row, parent, false), OnClick, OnLongClick);
            else if (viewType == 1)
                return new GroupingViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.invoice_row_grouping, parent, false), OnClick, OnLongClick);
            // A view type other than 0 or 1 gets no holder.
            return null;
        }

        /// <summary>
        /// SetContext runs first so the holder starts tracking the item, then UpdateValues draws
        /// it. In the reverse order, UpdateValues would read the previous entry or null.
        /// </summary>
        public override void OnBindViewHolder(RecyclerView.ViewHolder h, int position)
        {
            (h as TimelineViewHolder).SetContext(items[position]);
            (h as TimelineViewHolder).UpdateValues();
        }

        public override void OnViewRecycled(Java.Lang.Object h)
        {
            // Detaching stops a recycled holder from being redrawn by changes to the entry it
            // showed before.
            base.OnViewRecycled(h);
            (h as TimelineViewHolder).SetContext(null);
        }

        public override int ItemCount
        {
            get { return items.Count; }
        }

    }


    /// <summary>
    /// Base holder for list entries. It redraws through the subclass's UpdateValues whenever the
    /// bound entry raises PropertyChanged.
    /// </summary>
    public abstract class TimelineViewHolder : RecyclerView.ViewHolder
    {
        protected ListEntry _entry;

        public abstract void UpdateValues();

        public TimelineViewHolder(View itemView, Action<RecyclerClickEventArgs> clickListener, Action<RecyclerClickEventArgs> longClickListener) : base(itemView)
        {
            // The position is read with BindingAdapterPosition when the click happens, not
            // captured here, because one holder is rebound to many positions over its life.
            itemView.Click += (sender, e) => clickListener(new RecyclerClickEventArgs { View = itemView, Position = BindingAdapterPosition });
            itemView.LongClick += (sender, e) => longClickListener(new RecyclerClickEventArgs { View = itemView, Position = BindingAdapterPosition });
        }

        /// <summary>
        /// Unsubscribes from the old entry before subscribing to the new one, so rebinding the same
        /// entry never leaves a double subscription. Passing null only detaches.
        /// </summary>
        public void SetContext(ListEntry entry)
        {
            if (_entry != null)
            {
                _entry.PropertyChanged -= Item_PropertyChanged;
            }
            _entry = entry;
            if (_entry != null)
            {
                _entry.PropertyChanged += Item_PropertyChanged;
            }
        }

        private void Item_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any property change, whatever its name, redraws the whole row.
            UpdateValues();
        }
    }

    public class InvoiceViewHolder : TimelineViewHolder
    {
        MaterialCardView parentView;
        TextView buyerName;
        TextView invoiceNo;
        TextView invoiceDate;
        TextView grandTotal;
        TextView statusText;
        MaterialCardView stateCardView;

        public InvoiceViewHolder(View itemView, Action<RecyclerClickEventArgs> clickListener, Action<RecyclerClickEventArgs> longClickListener) : base(itemView, clickListener, longClickListener)
        {
            // The row layout's root is expected to be a MaterialCardView, since its background
            // colour is set in UpdateValues.
            parentView = itemView as MaterialCardView;
            buyerName = itemView.FindViewById<TextView>(Resource.Id.buyer_name);
            invoiceNo = itemView.FindViewById<TextView>(Resource.Id.invoice_no);
            invoiceDate = itemView.FindViewById<TextView>(Resource.Id.invoice_date);
            grandTotal = itemView.FindViewById<TextView>(Resource.Id.grand_total);
            statusText = itemView.FindViewById<TextView>(Resource.Id.status_text);
            stateCardView = itemView.FindViewById<MaterialCardView>(Resource.Id.status_cardview);
        }

        public override void UpdateValues()
        {
            var invoice = _entry as Invoice;
            // Without grouping, rows use invoice_background. Under any grouping, they use
            // subpart_background.
            parentView.SetCardBackgroundColor(parentView.Context.Resources.GetColor(Settings.ListGrouping == ListGrouping.NoGrouping ? Resource.Color.invoice_background : Resource.Color.subpart_background, parentView.Context.Theme));
            buyerName.Text = invoice.BuyerName;
            // The number gets a "#" prefix and the date a " | " prefix, e.g. invoice number 12
            // shows as "#12".
            invoiceNo.Text = "#" + invoice.InvoiceNo;
            invoiceDate.Text = " | " + invoice.InvoiceDateString;
            grandTotal.Text = invoice.GrandTotalString;
            statusText.Text = invoice.StatusText;
            // The status colour is converted to an Android colour with ToPlatformColor and wrapped
            // in a single-colour ColorStateList for the status card.
            stateCardView.CardBackgroundColor = Android.Content.Res.ColorStateList.ValueOf(invoice.StatusColor.ToPlatformColor());
        }

    }

    public class GroupingViewHolder : TimelineViewHolder
    {
        TextView groupingTitle;
        TextView invoiceAmount;
        TextView grandTotal;
        ImageView icon;

        public GroupingViewHolder(View itemView, Action<RecyclerClickEventArgs> clickListener, Action<RecyclerClickEventArgs> longClickListener) : base(itemView, clickListener, longClickListener)
        {
            icon = itemView.FindViewById<ImageView>(Resource.Id.imageView);
            groupingTitle = itemView.FindViewById<TextView>(Resource.Id.grouping_title);
            invoiceAmount = itemView.FindViewById<TextView>(Resource.Id.invoice_amount);
            grandTotal = itemView.FindViewById<TextView>(Resource.Id.grand_total);
        }

        public override void UpdateValues()
        {
            var item = _entry as GroupingItem;
            // The arrow points down while the group is collapsed and up while it is expanded.
            icon.SetImageResource(item.IsCollapsed ? Resource.Drawable.arrow_down : Resource.Drawable.arrow_up);
            groupingTitle.Text = item.GroupingText;
            // The count uses the filtered children, e.g. 3 filtered invoices show "3 " followed by
            // the localized invoices label.
            invoiceAmount.Text = item.FilteredChildInvoices.Count.ToString() + " " + App.GetString(Resource.String.invoices);
            grandTotal.Text = item.GrandTotalString;
        }
    }

    public class LineItemAdapter : BaseRecycleViewAdapter, IItemTouchHelperAdapter
    {
        SortedObservableCollection<InvoiceItem> items;

        public LineItemAdapter(SortedObservableCollection<InvoiceItem> items, EventHandler<RecyclerClickEventArgs> entry_Clicked)
        {
            this.items = items;
            ItemClick += entry_Clicked;
        }


        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            return new InvoiceItemViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.invoice_item_row, parent, false), OnClick);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder h, int position)
        {
            (h as InvoiceItemViewHolder).SetContext(items[position]);
            (h as InvoiceItemViewHolder).UpdateValues();
        }

        public override void OnViewRecycled(Java.Lang.Object h)
        {
            base.OnViewRecycled(h);
            (h as InvoiceItemViewHolder).SetContext(null);
        }

        /// <summary>
        /// Receives the from and to positions of a drag. The reordering of the backing collection
        /// is done by Helper.MoveInvoiceItemInList.
        /// </summary>
        public void OnItemMove(int fromPosition, int toPosition)
        {
            Helper.MoveInvoiceItemInList(fromPosition, toPosition, items);
        }

        public override int ItemCount
        {
            get { return items.Count; }
        }
    }

    /// <summary>
    /// Uses the same subscribe-on-bind pattern as TimelineViewHolder, but is typed to InvoiceItem
    /// and has only a click handler.
    /// </summary>
    public class InvoiceItemViewHolder : RecyclerView.ViewHolder
    {
        InvoiceItem _invoiceItem;

        TextView description;
        TextView totalPrice;
        TextView amountUnitPrice;

        public InvoiceItemViewHolder(View itemView, Action<RecyclerClickEventArgs> clickListener) : base(itemView)
        {
            itemView.Click += (sender, e) => clickListener(new RecyclerClickEventArgs { View = itemView, Position = BindingAdapterPosition });
            description = itemView.FindViewById<TextView>(Resource.Id.description);
            totalPrice = itemView.FindViewById<TextView>(Resource.Id.total_price);
            amountUnitPrice = itemView.FindViewById<TextView>(Resource.Id.amount_unit_price);
        }

        /// <summary>
        /// The old item is unsubscribed before the new one is attached, and null only detaches, as
        /// in TimelineViewHolder.SetContext.
        /// </summary>
        public void SetContext(InvoiceItem invoiceItem)
        {
            if (_invoiceItem != null)
            {
                _invoiceItem.PropertyChanged -= Item_PropertyChanged;
            }
            _invoiceItem = invoiceItem;
            if (_invoiceItem != null)
            {
                _invoiceItem.PropertyChanged += Item_PropertyChanged;
            }
        }

        public void UpdateValues()
        {
            description.Text = _invoiceItem.Name;
            totalPrice.Text = _invoiceItem.TotalString;
            // Shows quantity × unit price, with the price formatted in the currency of the item's
            // invoice, so the item must have an Invoice. E.g. quantity 2 gives "2 × " followed by
            // the formatted price.
            amountUnitPrice.Text = _invoiceItem.Quantity.ToString() + " × " + Helper.FormatPrice(_invoiceItem.UnitPrice, _invoiceItem.Invoice.Currency);
        }

        private void Item_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            UpdateValues();
        }


    }

    public class SettingsPagerAdapter : FragmentStateAdapter
    {
        /// <summary>
        /// Factories rather than instances, so each CreateFragment call builds a new fragment.
        /// Array order defines the pages: 0 is PDF settings, 1 is database settings.
        /// </summary>
        private Func<Fragment>[] fragments = new Func<Fragment>[]
        { () => new PdfSettingsFragment(), () => new DatabaseSettingsFragment() };

        /// <summary>
        /// Both static arrays line up with the fragments array by index. The second title is read
        /// from resources when this class is first initialized.
        /// </summary>
        public static string[] TabTitles = new string[] { "PDF", App.GetString(Resource.String.data) };
        public static int[] TabIcons = new int[] { Resource.Drawable.file_document, Resource.Drawable.database };

        public SettingsPagerAdapter(FragmentActivity activity) : base(activity)
        { }

        public override int ItemCount
        {
            get { return fragments.Length; }
        }

        public override Fragment CreateFragment(int position)
        {
            // The position indexes the factory array, so it stays within ItemCount, which is the
            // factory count.
            return fragments[position]();
        }
    }
}
