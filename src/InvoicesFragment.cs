/*
 * Shows the shared invoice list in a RecyclerView and keeps it in step with that list:
 * OnCreateView subscribes to the list's CollectionChanged and builds the adapter, and
 * OnDestroyView undoes both. Each change refreshes the empty-state placeholder, is passed on to
 * the RecyclerView, and scrolls to the top when an entry is inserted at index 0. Tapping an
 * invoice opens InvoiceActivity and tapping a grouping row toggles it. Long-pressing an invoice
 * opens a menu whose actions run in OnInvoiceMenuItemClick, and the export action gets the
 * launcher whose callback is OnCreateFileResult.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using System;
using System.Threading.Tasks;
using static AndroidX.RecyclerView.Widget.RecyclerView;
using System.Collections.Specialized;
using MeltaRo;
using AndroidX.Activity.Result;
using AndroidX.Activity.Result.Contract;
using AndroidX.AppCompat.Widget;
using Android.Content;
using Android.App;

namespace SubTotal
{
    public class InvoicesFragment : AndroidX.Fragment.App.Fragment
    {
        /// <summary>
        /// Registered in OnCreateView with OnCreateFileResult as its callback and passed to the PDF
        /// export action, so the file-creation result comes back here.
        /// </summary>
        ActivityResultLauncher createFileLauncher;
        /// <summary>
        /// Taken from ListManager.List; the click handlers index it with adapter positions, which
        /// match because the adapter is built on this same list.
        /// </summary>
        SortedObservableCollection<ListEntry> mainList;
        LinearLayout noItemsWrapper;
        TextView noItemsBody;
        AndroidX.RecyclerView.Widget.RecyclerView recyclerView;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_invoices, container, false);

            mainList = ListManager.List;
            mainList.CollectionChanged += List_CollectionChanged;

            recyclerView = view.FindViewById<AndroidX.RecyclerView.Widget.RecyclerView>(Resource.Id.recyclerInvoices);
            // Lets the RecyclerView skip re-measuring itself when items change, since its own size
            // does not depend on the content.
            recyclerView.HasFixedSize = true;
            recyclerView.SetAdapter(new InvoicesAdapter(mainList, Element_Clicked, Element_LongClicked));

            noItemsWrapper = view.FindViewById<LinearLayout>(Resource.Id.noItemsWrapper);
            noItemsBody = view.FindViewById<TextView>(Resource.Id.noItemsBody);
            CheckForNoItems();

            // AndroidX requires result launchers to be registered before the fragment is started,
            // and OnCreateView runs before that.
            createFileLauncher = RegisterForActivityResult(new ActivityResultContracts.StartActivityForResult(), new ActivityResultCallback(OnCreateFileResult));

            view.FindViewById<Google.Android.Material.FloatingActionButton.FloatingActionButton>(Resource.Id.btnAdd).Click += (s, e) => StartActivity(new Intent(Activity, typeof(InvoiceActivity)));

            return view;
        }

        /// <summary>
        /// Shows the placeholder only while the list is empty; when ListManager reports an active
        /// filter, an empty result shows noInvoicesSearch instead of noInvoices.
        /// </summary>
        public void CheckForNoItems()
        {
            noItemsBody.Text = App.GetString(ListManager.FilterActive ? Resource.String.noInvoicesSearch : Resource.String.noInvoices);
            noItemsWrapper.Visibility = Tools.SetVisible(mainList.Count == 0);
        }

        private void Element_LongClicked(object sender, RecyclerClickEventArgs e)
        {
            // Only Invoice entries get a menu; long presses on grouping rows are ignored.
            ListEntry element = mainList[e.Position];
            if (element is Invoice invoice)
            {
                AndroidX.AppCompat.Widget.PopupMenu popupMenu = new AndroidX.AppCompat.Widget.PopupMenu(Activity, e.View);
                popupMenu.Inflate(Resource.Menu.invoice_overflow);
                ((AndroidX.AppCompat.View.Menu.MenuBuilder)popupMenu.Menu).SetOptionalIconsVisible(true);
                Helper.AddPdfFlyout(popupMenu.Menu.FindItem(Resource.Id.overflowPdf).SubMenu);
                Helper.AddMarkAsFlyout(popupMenu.Menu.FindItem(Resource.Id.overflowMarkAs).SubMenu, invoice);
                // A new popup is built on every long press, so this handler captures the pressed
                // invoice and the fragment's launcher.
                popupMenu.MenuItemClick += async (se, ev) => await OnInvoiceMenuItemClick(ev.Item, invoice, createFileLauncher);
                popupMenu.Show();
            }
        }

        // The invoice actions of invoice_overflow, shared with InvoiceActivity's menu
        public static async Task OnInvoiceMenuItemClick(IMenuItem item, Invoice invoice, ActivityResultLauncher createFileLauncher, Action deleted = null)
        {
            // Duplicate and delete are matched by item id first. Any other item is dispatched by
            // its group: in group 0, ids 1, 2 and 3 view, export and share the PDF, and in group 1
            // the id is cast straight to an InvoiceState. An item matching none of these does
            // nothing.
            if (item.ItemId == Resource.Id.overflowDuplicate)
            {
                DatabaseHelper.AddUpdateInvoice(invoice.CreateDuplicate());
            }
            else if (item.ItemId == Resource.Id.overflowDelete)
            {
                // The deleted callback is passed through unchanged and may be null.
                DatabaseHelper.TryDeleteInvoice(invoice, deleted);
            }
            else if (item.GroupId == 0)
            {
                if (item.ItemId == 1)
                {
                    await PdfGenerator.ViewPdfAsync(invoice);
                }
                else if (item.ItemId == 2)
                {
                    await PdfGenerator.ExportPdfAsync(invoice, createFileLauncher);
                }
                else if (item.ItemId == 3)
                {
                    await PdfGenerator.ShareAsync(invoice);
                }
            }
            else if (item.GroupId == 1)
            {
                invoice.MarkAs((InvoiceState)item.ItemId);
            }
        }

        private void Element_Clicked(object sender, RecyclerClickEventArgs e)
        {
            ListEntry element = mainList[e.Position];
            if (element is Invoice invoice)
            {
                // The activity receives only the id, under the invoiceId extra; the add button
                // starts the same activity without it.
                StartActivity(new Intent(Activity, typeof(InvoiceActivity)).PutExtra("invoiceId", invoice.InvoiceId));
            }
            else if (element is GroupingItem groupingItem)
            {
                ListManager.ToggleGrouping(groupingItem);
            }
        }

        public override void OnDestroyView()
        {
            // The list outlives this view, so the handler must be removed, or later changes would
            // reach the destroyed RecyclerView and placeholder.
            mainList.CollectionChanged -= List_CollectionChanged;
            recyclerView.SetAdapter(null);
            base.OnDestroyView();
        }

        private void List_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CheckForNoItems();
            Tools.HandleCollectionChange(e, recyclerView);
            // An insert at the head scrolls to the top so the new first entry is visible; inserts
            // elsewhere keep the scroll position.
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex == 0)
            {
                recyclerView.SmoothScrollToPosition(0);
            }
        }

        internal static async void OnCreateFileResult(AndroidX.Activity.Result.ActivityResult result)
        {
            // A cancelled pick returns early; otherwise the file at App.ExportPath is written to
            // the URI the user chose, and a toast confirms it.
            if (result.ResultCode != (int)Result.Ok)
            {
                return;
            }
            await IOUtil.WriteToUrl(App.ExportPath, result.Data.Data);
            Tools.ShowToast(Resource.String.fileSaved, ToastLength.Short);
        }
    }
}
