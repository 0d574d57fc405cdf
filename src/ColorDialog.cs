/*
 * Shows a grid of preset color swatches, reports the tapped one to a listener as its string value
 * and then closes. An optional button hands off to ColorWheelDialog for a custom color. The
 * settings travel in the fragment arguments and are reread in OnCreate after recreation. The
 * listener is a plain field and must be set again, either through SetOnColorSelectedListener or by
 * a host activity that implements the interface. RepopulateItems builds the grid and does work
 * only once both the grid and the listener exist.
 */
using System;
using System.Drawing;
using System.Text;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.CardView.Widget;
using AndroidX.Fragment.App;
using APAndroid.ColorWheelLib.GradientSeekBars;
using Google.Android.Material.Dialog;
using Color = Android.Graphics.Color;

namespace SubTotal
{
    public class ColorDialog : AndroidX.Fragment.App.DialogFragment
    {
		/// <summary>
		/// Receives the chosen color as one of the strings from the choices array, or as hex when
		/// it comes from the color wheel.
		/// </summary>
		public interface IOnColorSelectedListener
		{
			void OnColorSelected(string newColor);
		}

		private GridLayout colorGrid = null;
		private IOnColorSelectedListener colorSelectedListener = null;

		private int numColumns;
		private int titleId;
		private string[] colorChoices;
		private bool allowColorWheel;
		private string selectedColorValue;

		private const string NUM_COLUMNS_KEY = "num_columns";
		private const string TITLE_RESOURCE_ID = "title_id";
		private const string COLOR_CHOICES_KEY = "color_choices";
		private const string SELECTED_COLOR_KEY = "selected_color";
		private const string ALLOW_COLOR_WHEEL_KEY = "color_wheel";

		public static ColorDialog NewInstance(int numColumns, string[] colorChoices, string selectedColorValue, int titleResourceId, bool allowColorWheel)
		{
			Bundle b = new Bundle(5);
			b.PutInt(NUM_COLUMNS_KEY, numColumns);
			b.PutInt(TITLE_RESOURCE_ID, titleResourceId);
			b.PutStringArray(COLOR_CHOICES_KEY, colorChoices);
			b.PutString(SELECTED_COLOR_KEY, selectedColorValue);
			b.PutBoolean(ALLOW_COLOR_WHEEL_KEY, allowColorWheel);
			return new ColorDialog { Arguments = b };
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			numColumns = Arguments.GetInt(NUM_COLUMNS_KEY);
			titleId = Arguments.GetInt(TITLE_RESOURCE_ID);
			colorChoices = Arguments.GetStringArray(COLOR_CHOICES_KEY);
			selectedColorValue = Arguments.GetString(SELECTED_COLOR_KEY);
			allowColorWheel = Arguments.GetBoolean(ALLOW_COLOR_WHEEL_KEY);
		}

		public void SetOnColorSelectedListener(IOnColorSelectedListener colorSelectedListener)
		{
			this.colorSelectedListener = colorSelectedListener;
			RepopulateItems();
		}

		public override void OnAttach(Context context)
		{
			base.OnAttach(context);
			if (context is IOnColorSelectedListener clickListener)
			{
				// An activity that implements the interface replaces any listener set earlier, and
				// the grid is rebuilt.
				SetOnColorSelectedListener(clickListener);
			}
			else
			{
				RepopulateItems();
			}
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			View view = LayoutInflater.From(Activity).Inflate(Resource.Layout.colordialog, null);
			colorGrid = view.FindViewById<GridLayout>(Resource.Id.color_grid);
			colorGrid.ColumnCount = numColumns;
			// Whichever of this call, OnAttach or SetOnColorSelectedListener runs last with both
			// the grid and the listener present is the one that fills the grid.
			RepopulateItems();

			AndroidX.AppCompat.App.AlertDialog.Builder builder = new MaterialAlertDialogBuilder(Activity).SetView(view);
			if (titleId != 0)
			{
				builder = builder.SetTitle(titleId);
			}
			if (allowColorWheel)
			{
				builder = builder.SetPositiveButton(Resource.String.select_custom_color, delegate
				{
					var dialog = ColorWheelDialog.NewInstance(selectedColorValue, titleId);
					// The wheel dialog gets the same listener and title, so a custom color reaches
					// the same receiver. Pressing the button dismisses this grid dialog.
					dialog.SetOnColorSelectedListener(colorSelectedListener);
					MeltaRo.Tools.ShowAllowStateLoss(dialog, (Context as FragmentActivity).SupportFragmentManager, "cholorWheelPicker");
				});
			}
			return builder.Create();
		}

		private void RepopulateItems()
		{
			if (colorSelectedListener == null || colorGrid == null)
			{
				return;
			}

			// Clearing first keeps repeated calls from adding the swatches twice.
			colorGrid.RemoveAllViews();
			foreach (string color in colorChoices)
			{
				var itemView = LayoutInflater.From(Activity).Inflate(Resource.Layout.coloritem, colorGrid, false) as FrameLayout;
				// A swatch is marked as selected only when its string exactly equals the stored
				// selected value, so the same color written in a different form is not marked.
				MeltaRo.Tools.SetColorViewValue(itemView.GetChildAt(0) as ImageView, Resource.Drawable.shape_square, color, color == selectedColorValue);
				itemView.Clickable = true;
				itemView.Focusable = true;
				itemView.Click += delegate (object s, EventArgs e)
				{
					colorSelectedListener?.OnColorSelected(color);
					DismissAllowingStateLoss();
				};
				colorGrid.AddView(itemView);
			}
		}
	}
}
