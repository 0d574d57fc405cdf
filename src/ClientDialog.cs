/*
 * Dialog for setting the invoice's buyer. It prefills the name and address from the host
 * InvoiceActivity's invoice and offers saved clients' names as autocomplete suggestions. Picking a
 * suggestion fills in that client's address. Only OK writes the two texts back through SetClient;
 * Cancel leaves the invoice untouched.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using Google.Android.Material.Dialog;
using Google.Android.Material.TextField;
using MeltaRo;

namespace SubTotal
{
	public class ClientDialog : AndroidX.Fragment.App.DialogFragment
	{
		/// <summary>
		/// Loaded once, when this dialog instance is constructed, so the suggestions reflect the
		/// clients saved at that moment.
		/// </summary>
		private List<Client> clients = Helper.GetClients();

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			var view = LayoutInflater.From(Activity).Inflate(Resource.Layout.clientdialog, null);

			var activity = Activity as InvoiceActivity;
			var invoice = activity.GetInvoice();

			var clientAddress = view.FindViewById<TextInputEditText>(Resource.Id.buyer_address);
			clientAddress.Text = invoice.BuyerAddress;
			var clientName = view.FindViewById<AutoCompleteTextView>(Resource.Id.buyer_name);
			clientName.Adapter = new ArrayAdapter<string>(Context, Resource.Layout.autocomplete_item, clients.Select(x => x.Name).ToArray());
			clientName.Text = invoice.BuyerName;
			clientName.ItemClick += delegate (object s, AdapterView.ItemClickEventArgs e)
			{
				// The lookup matches by name, so when names are duplicated the first client in the
				// list supplies the address.
				clientAddress.Text = clients.First(x => x.Name == clientName.Adapter.GetItem(e.Position).ToString()).Address;
			};

			if (string.IsNullOrEmpty(invoice.BuyerName))
			{
				Tools.FocusTextView(clientName);
			}

			return new MaterialAlertDialogBuilder(Activity).SetBackgroundInsetTop(0).SetBackgroundInsetBottom(0).SetTitle(Resource.String.client).SetView(view)
				.SetNegativeButton(Resource.String.cancel, delegate
				{ })
				.SetPositiveButton(Resource.String.ok, delegate
				{
					activity.SetClient(clientName.Text, clientAddress.Text);
				})
				.Create();
		}
	}
}
