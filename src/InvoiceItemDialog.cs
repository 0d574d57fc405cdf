/*
 * Edits one invoice line in place. Each field's text change is parsed and written straight into
 * the line; the shown line total is then refreshed and the line notifies its change. The line is
 * found through its index in the host InvoiceActivity's invoice, so the dialog finds it again
 * after recreation. OK only closes the dialog, because the edits are already applied. The negative
 * button deletes the line through DatabaseHelper.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using Google.Android.Material.Dialog;
using Google.Android.Material.TextField;
using MeltaRo;

namespace SubTotal
{
	public class InvoiceItemDialog : AndroidX.Fragment.App.DialogFragment
	{
		private const string ITEM_POSITION = "ITEM_POSITION";

		private InvoiceItem invoiceItem;
		private TextInputEditText totalPrice;

		public static InvoiceItemDialog NewInstance(InvoiceItem item)
		{
			var frag = new InvoiceItemDialog();
			var args = new Bundle(1);
			// Only the index is stored, and it must still be valid in the invoice when the dialog
			// is created.
			args.PutInt(ITEM_POSITION, item.Invoice.Items.IndexOf(item));
			frag.Arguments = args;
			return frag;
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			View view = LayoutInflater.From(Activity).Inflate(Resource.Layout.invoiceitemdialog, null);

			Invoice invoice = (Activity as InvoiceActivity).GetInvoice();
			invoiceItem = invoice.Items[Arguments.GetInt(ITEM_POSITION)];

			TextInputEditText description = view.FindViewById<TextInputEditText>(Resource.Id.desc);
			(description.Parent.Parent as TextInputLayout).Hint = Settings.ColumnHeader_Description;
			description.Text = invoiceItem.Name;
			// Handlers are attached after the initial text is set, so prefilling does not count as
			// an edit.
			description.TextChanged += delegate (object s, TextChangedEventArgs e)
			{
				invoiceItem.Name = description.Text;
				OnItemChanged();
			};
			if (string.IsNullOrEmpty(invoiceItem.Name))
			{
				Tools.FocusTextView(description);
			}

			totalPrice = view.FindViewById<TextInputEditText>(Resource.Id.price);
			(totalPrice.Parent.Parent as TextInputLayout).Hint = Settings.ColumnHeader_LineTotal;
			// The total field is only written, from TotalString; no user input is ever read back
			// from it.
			totalPrice.Text = invoiceItem.TotalString;


			TextInputEditText amountInput = view.FindViewById<TextInputEditText>(Resource.Id.amount);
			(amountInput.Parent.Parent as TextInputLayout).Hint = Settings.ColumnHeader_Quantity;
			// Shows up to four decimals without trailing zeros, e.g. 2.5 shows as 2.5 and 1.23456
			// as 1.2346.
			amountInput.Text = invoiceItem.Quantity.ToString("0.####", Tools.CurrentCulture);
			amountInput.TextChanged += delegate (object s, TextChangedEventArgs e)
			{
				if (Helper.TryParse(e.Text.ToString(), allowNegative: false, out decimal result))
				{
					invoiceItem.Quantity = result;
					OnItemChanged();
				}
				else
				{
					// Invalid text keeps the previous quantity and only flags the field.
					amountInput.Error = App.GetString(Resource.String.wrongvalue);
				}
			};


			TextInputEditText unitPriceInput = view.FindViewById<TextInputEditText>(Resource.Id.price_input);
			(unitPriceInput.Parent.Parent as TextInputLayout).Hint = Settings.ColumnHeader_UnitPrice;
			// Shows at least two decimals and at most four, e.g. 3 shows as 3.00.
			unitPriceInput.Text = invoiceItem.UnitPrice.ToString("0.00##", Tools.CurrentCulture);
			unitPriceInput.TextChanged += delegate (object s, TextChangedEventArgs e)
			{
				// Unit price accepts negative values, while quantity and tax do not.
				if (Helper.TryParse(e.Text.ToString(), allowNegative: true, out decimal result))
				{
					invoiceItem.UnitPrice = result;
					OnItemChanged();
				}
				else
				{
					unitPriceInput.Error = App.GetString(Resource.String.wrongvalue);
				}
			};

			TextInputEditText taxInput = view.FindViewById<TextInputEditText>(Resource.Id.tax);
			(taxInput.Parent.Parent as TextInputLayout).Hint = Settings.ColumnHeader_Tax + " %";
			taxInput.Text = invoiceItem.TaxPercent.ToString("0.####", Tools.CurrentCulture);
			taxInput.TextChanged += delegate (object s, TextChangedEventArgs e)
			{
				if (Helper.TryParse(e.Text.ToString(), allowNegative: false, out decimal result))
				{
					invoiceItem.TaxPercent = result;
					OnItemChanged();
				}
				else
				{
					taxInput.Error = App.GetString(Resource.String.wrongvalue);
				}
			};

			// The title shows OrderIndex plus one, so index 0 appears as position 1.
			return new MaterialAlertDialogBuilder(Activity).SetBackgroundInsetTop(0).SetBackgroundInsetBottom(0).SetTitle(App.GetString(Resource.String.position) + " " + (invoiceItem.OrderIndex + 1).ToString()).SetView(view)
				.SetNegativeButton(Resource.String.delete, delegate
				{
					DatabaseHelper.DeleteLineItem(invoiceItem);
				})
				.SetPositiveButton(Resource.String.ok, delegate
				{
				})
				.Create();
		}

		private void OnItemChanged()
		{
			totalPrice.Text = invoiceItem.TotalString;
			invoiceItem.NotifyChanged();
		}
	}
}
