/*
 * Asks for a WebDAV address, user name and password and passes them to the callback given at
 * construction. The callback gets null instead when the dialog is cancelled or destroyed first.
 * InvokeCallback clears the callback, so it fires at most once.
 */
using System;
using Android.App;
using Android.OS;
using Android.Views;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using Google.Android.Material.Dialog;
using Google.Android.Material.TextField;

namespace SubTotal
{
	public class WebDavDialog : AndroidX.Fragment.App.DialogFragment
	{
		private bool recreated;
		private Action<WebDavCredentials> callback;

		public WebDavDialog(Action<WebDavCredentials> callback)
		{
			this.callback = callback;
		}

		/// <summary>
		/// Android uses this constructor when it recreates the fragment, and the callback is then
		/// gone. Such an instance dismisses itself at once and builds only a bare default dialog.
		/// </summary>
		public WebDavDialog()
		{
			recreated = true;
		}

		public override void SetupDialog(Dialog dialog, int style)
		{
			base.SetupDialog(dialog, style);
			if (recreated)
			{
				DismissAllowingStateLoss();
			}
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			InvokeCallback(null);
		}

		public override Dialog OnCreateDialog(Bundle savedInstanceState)
		{
			if (recreated)
			{
				return base.OnCreateDialog(savedInstanceState);
			}

			View view = LayoutInflater.From(Activity).Inflate(Resource.Layout.webdavdialog, null);
			TextInputEditText urlBox = view.FindViewById<TextInputEditText>(Resource.Id.url);
			TextInputEditText usernameBox = view.FindViewById<TextInputEditText>(Resource.Id.username);
			TextInputEditText passwordBox = view.FindViewById<TextInputEditText>(Resource.Id.password);

			// Back presses and outside taps cannot close the dialog, so the user must pick a
			// button; destruction still reports null through OnDestroy.
			Cancelable = false;

			return new MaterialAlertDialogBuilder(Activity)
				.SetBackgroundInsetTop(0)
				.SetBackgroundInsetBottom(0)
				.SetTitle("WebDAV")
				.SetView(view)
				.SetNegativeButton(Resource.String.cancel, delegate
				{
					InvokeCallback(null);
				})
				.SetPositiveButton(Resource.String.ok, delegate
				{
					InvokeCallback(new WebDavCredentials { URL = urlBox.Text, Username = usernameBox.Text, Password = passwordBox.Text });
				})
				.Create();
		}

		private void InvokeCallback(WebDavCredentials result)
		{
			callback?.Invoke(result);
			callback = null;
		}
	}
}
