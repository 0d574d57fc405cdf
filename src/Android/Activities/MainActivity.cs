using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.AppCompat.App;
using Google.Android.Material.AppBar;
using Google.Android.Material.Tabs;
using MeltaRo;
using Microsoft.Identity.Client;
using SearchView = AndroidX.AppCompat.Widget.SearchView;

namespace SubTotal
{
    [Activity(MainLauncher = true, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize | ConfigChanges.Keyboard)]
    public class MainActivity : AppCompatActivity
    {
        IMenuItem searchItem, filterItem, deleteCompanyItem;

        public static Intent GetIntent(Context context)
        {
            return new Intent(context, typeof(MainActivity)).SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop);
        }

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_main);

            var toolbar = FindViewById<MaterialToolbar>(Resource.Id.toolbar);
            toolbar.InflateMenu(Resource.Menu.main_menu);
            toolbar.MenuItemClick += Toolbar_MenuItemClick;
            searchItem = toolbar.Menu.FindItem(Resource.Id.action_search);
            filterItem = toolbar.Menu.FindItem(Resource.Id.action_filter);
            deleteCompanyItem = toolbar.Menu.FindItem(Resource.Id.action_delete_company);
            foreach (InvoiceState state in Enum.GetValues(typeof(InvoiceState)))
            {
                filterItem.SubMenu.Add(2, (int)state, 0, App.GetString($"InvoiceState_{state}")).SetIcon(Helper.ImageForInvoiceState(state));
            }

            // Search: opening starts filtering, typing filters, closing shows all invoices again
            var searchView = (SearchView)searchItem.ActionView;
            searchView.SearchClick += (s, e) =>
            {
                ListManager.EnableFilter();
                SetStateFilter(null);
            };
            searchView.QueryTextChange += (s, e) =>
            {
                ListManager.SearchTerm = e.NewText;
                ListManager.ApplyFilters();
            };
            searchView.Close += (s, e) =>
            {
                ListManager.DisableFilter();
                SetStateFilter(null);
                e.Handled = false;
            };

            var tabLayout = FindViewById<TabLayout>(Resource.Id.tab_layout);
            tabLayout.AddTab(tabLayout.NewTab().SetText(Resource.String.invoices));
            tabLayout.AddTab(tabLayout.NewTab().SetText(Resource.String.MyCompany));
            tabLayout.TabSelected += (s, e) => ShowFragment(e.Tab.Position == 0 ? new InvoicesFragment() : new MyCompanyFragment(), false);
            ShowFragment(new InvoicesFragment(), false);

            Helper.CheckNags(this);
            Helper.CheckBlockedBackgroundTask(this);
            SubTotal.JobSchedulerService.ScheduleJob();
            // Before the first await: the start's sync (OnStart) must find the pro features already reset
            if (!App.IsProVersion)
            {
                App.TryResetProFeatures();
            }
            if (Settings.IsProVersion)
            {
                GoogleBillingHelper.Instance.CheckVoidedIap(() => Settings.IsProVersion = false);
            }
            await IapHelper.ReloadLicense();
        }

        public void ShowFragment(AndroidX.Fragment.App.Fragment fragment, bool allowStateLoss)
        {
            var transaction = SupportFragmentManager.BeginTransaction().Replace(Resource.Id.content, fragment);
            if (allowStateLoss)
                transaction.CommitAllowingStateLoss();
            else
                transaction.Commit();

            bool invoicesShown = fragment is InvoicesFragment;
            searchItem.SetVisible(invoicesShown);
            filterItem.SetVisible(invoicesShown);
            deleteCompanyItem.SetVisible(!invoicesShown && App.MyCompanies.Count > 1);
        }

        private void SetStateFilter(InvoiceState? state)
        {
            ListManager.StateFilter = state;
            filterItem.SetIcon(state.HasValue ? Helper.ImageForInvoiceState(state) : Resource.Drawable.ic_filter_list_24px);
            ListManager.ApplyFilters(true);
        }

        private void Toolbar_MenuItemClick(object sender, AndroidX.AppCompat.Widget.Toolbar.MenuItemClickEventArgs e)
        {
            if (e.Item.GroupId == 2)
                SetStateFilter((InvoiceState)e.Item.ItemId);
            else if (e.Item.ItemId == Resource.Id.filter_all)
                SetStateFilter(null);
            else if (e.Item.ItemId == Resource.Id.action_delete_company)
                DatabaseHelper.TryDeleteCompany(App.MyCompany, () => ShowFragment(new MyCompanyFragment(), true));
            else if (e.Item.ItemId == Resource.Id.action_pro)
                StartActivity(new Intent(this, typeof(IapActivity)));
            else if (e.Item.ItemId == Resource.Id.action_settings)
                StartActivity(new Intent(this, typeof(SettingsActivity)));
            else if (e.Item.ItemId == Resource.Id.action_about)
                StartActivity(new Intent(this, typeof(AboutActivity)));
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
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
    }
}
