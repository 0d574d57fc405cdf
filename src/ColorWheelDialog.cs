/*
 * Lets the user pick a custom color with a hue wheel and a brightness bar, starting from the color
 * passed in. On OK it reports the bar's resulting color to the listener as hex. The wheel sets the
 * bar's gradient from black to its own color, and both controls repaint the preview card as they
 * change. The listener comes from SetOnColorSelectedListener or, at attach time, from a host
 * activity that implements the interface. Attach runs after the caller sets the listener, so such
 * an activity takes precedence.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.CardView.Widget;
using AndroidX.Fragment.App;
using APAndroid.ColorWheelLib;
using APAndroid.ColorWheelLib.GradientSeekBars;
using Google.Android.Material.Dialog;
using MeltaRo;
using Xamarin.Essentials;

namespace SubTotal
{
    public class ColorWheelDialog : AndroidX.Fragment.App.DialogFragment
    {
		private ColorDialog.IOnColorSelectedListener colorSelectedListener = null;
		private int titleId;
		private string selectedColorValue;
		private const string TITLE_RESOURCE_ID = "title_id";
		private const string SELECTED_COLOR_KEY = "selected_color";

		public static ColorWheelDialog NewInstance(string selectedColorValue, int titleResourceId)
		{
			Bundle b = new Bundle(2);
			b.PutInt(TITLE_RESOURCE_ID, titleResourceId);
			b.PutString(SELECTED_COLOR_KEY, selectedColorValue);
			return new ColorWheelDialog { Arguments = b };
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			titleId = Arguments.GetInt(TITLE_RESOURCE_ID);
			selectedColorValue = Arguments.GetString(SELECTED_COLOR_KEY);
		}

		public void SetOnColorSelectedListener(ColorDialog.IOnColorSelectedListener listener)
		{
			this.colorSelectedListener = listener;
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			View view = LayoutInflater.From(Activity).Inflate(Resource.Layout.colorwheeldialog, null);
			
			CardView selectedColorView = view.FindViewById<CardView>(Resource.Id.selected_color);
			GradientSeekBar seekBar = view.FindViewById<GradientSeekBar>(Resource.Id.brightness_seek_bar);
			ColorWheel wheel = view.FindViewById<ColorWheel>(Resource.Id.color_wheel);

			// Color.ParseColor throws on a string it cannot parse, so the stored value must be in
			// a form it accepts.
			Color color = Color.ParseColor(selectedColorValue);
			wheel.Rgb = (int)color;
			selectedColorView.SetCardBackgroundColor(color);
			seekBar.SetBlackToColor(wheel.Rgb);

			// The ratio of each start channel to the wheel's channel estimates where the start
			// color sits on the bar. For example, with a start color of 100,50,0 and a wheel color
			// of 200,100,0, red and green each give 0.5. Blue is 0/0, so it is dropped, and the
			// offset is (0.5+0.5+0)/2 = 0.5.
			Color colorWheelColor = new Color(wheel.Rgb);
			int count = 3;
			float red = (float)color.R / (float)colorWheelColor.R;
			float green = (float)color.G / (float)colorWheelColor.G;
			float blue = (float)color.B / (float)colorWheelColor.B;
			if (float.IsNaN(red))
			{
				red = 0;
				count--;
			}
			if (float.IsNaN(green))
			{
				green = 0;
				count--;
			}
			if (float.IsNaN(blue))
			{
				blue = 0;
				count--;
			}
			seekBar.Offset = (red + green + blue) / count;

			wheel.SetColorChangeListener(rgb =>
			{
				selectedColorView.SetCardBackgroundColor(rgb);
				seekBar.SetBlackToColor(rgb);
			});
			seekBar.SetOnColorChangeListener((offset, argb) =>
			{
				selectedColorView.SetCardBackgroundColor(argb);
			});

			return new MaterialAlertDialogBuilder(Activity).SetBackgroundInsetTop(0).SetBackgroundInsetBottom(0).SetTitle(titleId).SetView(view)
				.SetNegativeButton(Resource.String.cancel, delegate
				{
				})
				.SetPositiveButton(Resource.String.ok, (o, e) =>
				{
					// The bar's color, not the wheel's, is reported, so the brightness chosen on
					// the bar is part of the result.
					string newHex = Tools.ToHex(new Android.Graphics.Color(seekBar.Argb).ToSystemColor(), true);
					colorSelectedListener?.OnColorSelected(newHex);
				}).Create();
		}

		public override void OnAttach(Context context)
		{
			base.OnAttach(context);
			if (context is ColorDialog.IOnColorSelectedListener clickListener)
			{
				colorSelectedListener = clickListener;
			}
		}
	}
}
