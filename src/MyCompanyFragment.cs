/*
 * Edits the active company's profile: its text fields, brand color and logo. Every edit is written
 * straight into the company object and sets changesMade. TrySaveCompany persists the object only
 * when that flag is set, and it runs on stop and before switching companies. Picking another
 * company or the add entry saves first, then replaces this fragment with a new instance, which
 * reads App.MyCompany again. A logo picked through the system content picker is downscaled if its
 * longest edge exceeds Helper.LogoMaxLongestEdge.
 */
using MeltaRo;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using Google.Android.Material.Button;
using Google.Android.Material.TextField;
using System;
using Xamarin.Essentials;
using static Android.Widget.AdapterView;
using Color = Android.Graphics.Color;
using AndroidX.Activity.Result;
using AndroidX.Activity.Result.Contract;
using Android.Net;
using System.Threading.Tasks;
using System.IO;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Content.Res;
using Application = Android.App.Application;

namespace SubTotal
{
    public class MyCompanyFragment : Fragment, ColorDialog.IOnColorSelectedListener
    {
        /// <summary>
        /// Read once, when the fragment instance is created; this is why a company switch shows a
        /// new MyCompanyFragment instead of refreshing this one.
        /// </summary>
        Company company = App.MyCompany;
        ActivityResultLauncher pickMediaLauncher;
        TextInputEditText name, address, contactInfo, paymentInfo;
        AutoCompleteTextView colorPicker, activeCompanyPicker;
        MaterialButton companyLogoBtn, removeLogoBtn;
        TextInputLayout colorPickerWrapper;
        /// <summary>
        /// Set by every edit and cleared by TrySaveCompany, so an unchanged company is never
        /// written back.
        /// </summary>
        bool changesMade;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_myCompany, container, false);

            activeCompanyPicker = view.FindViewById<AutoCompleteTextView>(Resource.Id.companyPicker);
            activeCompanyPicker.Adapter = new CompaniesAdapter(Context);
            activeCompanyPicker.Text = string.IsNullOrEmpty(company.Name) ? " " : company.Name;
            activeCompanyPicker.ItemClick += (s, e) =>
            {
                // Pending edits are saved before anything else, so they are not lost when another
                // company becomes active.
                TrySaveCompany();
                // A position equal to the company count is the row after the last company, which
                // adds a new company.
                if (e.Position == App.MyCompanies.Count)
                {
                    DatabaseHelper.AddCompany(new Company { Name = App.GetString(Resource.String.newCompanyAdded) });
                }
                else if (App.MyCompanies[e.Position] != company)
                {
                    App.SetActiveCompany(App.MyCompanies[e.Position]);
                }
                else
                {
                    // Picking the company already shown changes the field's text, so the name is
                    // restored and the fragment is not rebuilt.
                    activeCompanyPicker.Text = string.IsNullOrEmpty(company.Name) ? " " : company.Name;
                    return;
                }
                ((MainActivity)Activity).ShowFragment(new MyCompanyFragment(), true);
            };

            name = view.FindViewById<TextInputEditText>(Resource.Id.name);
            // Text is filled in before the handler is attached, so loading the fields does not set
            // changesMade; the same order holds for the fields below.
            name.Text = company.Name;
            name.TextChanged += EditText_TextChanged;

            address = view.FindViewById<TextInputEditText>(Resource.Id.address);
            address.Text = company.Address;
            address.TextChanged += EditText_TextChanged;

            contactInfo = view.FindViewById<TextInputEditText>(Resource.Id.contactInfo);
            contactInfo.Text = company.ContactInfo;
            contactInfo.TextChanged += EditText_TextChanged;

            paymentInfo = view.FindViewById<TextInputEditText>(Resource.Id.paymentInfo);
            paymentInfo.Text = company.PaymentInfo;
            paymentInfo.TextChanged += EditText_TextChanged;

            colorPickerWrapper = view.FindViewById<TextInputLayout>(Resource.Id.colorPickerWrapper);
            // Color.ParseColor throws if company.Color is not a valid color string.
            colorPickerWrapper.SetStartIconTintList(ColorStateList.ValueOf(Color.ParseColor(company.Color)));
            colorPicker = view.FindViewById<AutoCompleteTextView>(Resource.Id.colorPicker);
            colorPicker.Text = Tools.ToHex(ColorConverters.FromHex(company.Color));
            Tools.ConfigurePicker(colorPicker);
            colorPicker.Click += (s, e) =>
            {
                var dialog = ColorDialog.NewInstance(5, Tools.ColorPickerPalette.ToArray(), company.Color, Resource.String.customColor, true);
                // The dialog reports the pick to OnColorSelected on this fragment.
                dialog.SetOnColorSelectedListener(this);
                Tools.ShowAllowStateLoss(dialog, Activity.SupportFragmentManager, "picker");
            };

            removeLogoBtn = view.FindViewById<MaterialButton>(Resource.Id.btnRemoveLogo);
            removeLogoBtn.Click += (s, e) =>
            {
                changesMade = true;
                company.Logo = null;
                UpdateButtonImage();
            };

            companyLogoBtn = view.FindViewById<MaterialButton>(Resource.Id.btnCompanyLogo);
            companyLogoBtn.Click += CompanyLogoBtn_Click;

            UpdateButtonImage();

            // Cancelling the picker leaves Data null, so nothing changes. If compression returns
            // null, the previous logo is kept, although changesMade is still set.
            pickMediaLauncher = RegisterForActivityResult(new ActivityResultContracts.StartActivityForResult(), new ActivityResultCallback(async result =>
            {
                Android.Net.Uri selectedImage = result.Data?.Data;
                if (selectedImage != null)
                {
                    changesMade = true;
                    company.Logo = await CompressAndSaveImage(selectedImage) ?? company.Logo;
                    UpdateButtonImage();
                }
            }));

            return view;
        }

        private void UpdateButtonImage()
        {
            // With a logo, the stored bytes are decoded and shown untinted, without text, so the
            // image keeps its own colors. Without one, a tinted placeholder icon and a prompt are
            // shown. The remove button appears only while a logo exists.
            if (company.Logo != null)
            {
                Bitmap bitmap = BitmapFactory.DecodeByteArray(company.Logo, 0, company.Logo.Length);
                companyLogoBtn.Icon = new BitmapDrawable(Resources, bitmap);
                companyLogoBtn.IconTint = null;
                companyLogoBtn.Text = null;
            }
            else
            {
                companyLogoBtn.SetIconResource(Resource.Drawable.ic_image);
                companyLogoBtn.SetIconTintResource(Resource.Color.textColorSecondary);
                companyLogoBtn.Text = App.GetString(Resource.String.pickImage);
            }
            removeLogoBtn.Visibility = Tools.SetVisible(company.Logo != null);
        }

        private static async Task<byte[]> CompressAndSaveImage(Android.Net.Uri uri)
        {
            using var assetFileDescriptor = Application.Context.ContentResolver.OpenAssetFileDescriptor(uri, "r");
            var fileDescriptor = assetFileDescriptor.FileDescriptor;

            // A bounds-only decode fills OutWidth and OutHeight without allocating pixels.
            var options = new BitmapFactory.Options { InJustDecodeBounds = true };

            await BitmapFactory.DecodeFileDescriptorAsync(fileDescriptor, null, options);

            float realImageSize = Math.Max(options.OutHeight, options.OutWidth);

            // ratio is the longest edge divided by the limit; a value of 1 or less means the image
            // already fits.
            double ratio = realImageSize / Helper.LogoMaxLongestEdge;

            if (ratio <= 1)
            {
                // An image that fits is returned as the picked file's bytes, without re-encoding.
                return await IOUtil.ReadPickedFile(uri);
            }

            // Both sides are divided by the same ratio, which keeps the aspect ratio and brings
            // the longest edge down to the limit, truncated to an integer.
            int newWidth = (int)(options.OutWidth / ratio);
            int newHeight = (int)(options.OutHeight / ratio);

            int inSampleSize = 1;

            if (options.OutHeight > newHeight || options.OutWidth > newWidth)
            {
                int halfHeight = (int)(options.OutHeight / 2f);
                int halfWidth = (int)(options.OutWidth / 2f);

                // Doubles the sample size while both halved sides still exceed the target. For
                // example, with a 4000x3000 image and a ratio of 8, the target is 500x375; halves
                // are 2000 and 1500; 2000>500 and 1500>375 give 2, 1000>500 and 750>375 give 4,
                // then 375>375 fails, so the image decodes at 1000x750.
                while (halfHeight / inSampleSize > newHeight && halfWidth / inSampleSize > newWidth)
                {
                    inSampleSize *= 2;
                }
            }

            options.InSampleSize = inSampleSize;

            options.InJustDecodeBounds = false;

            Bitmap bitmapFile = await BitmapFactory.DecodeFileDescriptorAsync(fileDescriptor, null, options);
            // A failed full decode returns null, and the caller then keeps the old logo.
            if (bitmapFile == null) return null;

            // The subsampled bitmap is then scaled to the exact target size before PNG encoding.
            bitmapFile = Bitmap.CreateScaledBitmap(bitmapFile, newWidth, newHeight, true);

            using var stream = new MemoryStream();
            await bitmapFile.CompressAsync(Bitmap.CompressFormat.Png, 60, stream);

            return stream.ToArray();
        }

        private void CompanyLogoBtn_Click(object sender, EventArgs e)
        {
            App.LastPickerTime = DateTime.Now;
            // The openable category limits choices to content that can be opened as a stream,
            // which the ContentResolver descriptor read in CompressAndSaveImage relies on.
            pickMediaLauncher.Launch(new Intent(Intent.ActionGetContent)
                                        .AddCategory(Intent.CategoryOpenable)
                                        .PutExtra(Intent.ExtraMimeTypes, new string[] { "image/*" })
                                        .SetType("image/*"));
        }

        /// <summary>
        /// Stores the new color and updates both the start icon tint and the displayed text.
        /// </summary>
        public void OnColorSelected(string newColor)
        {
            changesMade = true;
            company.Color = newColor;
            colorPickerWrapper.SetStartIconTintList(ColorStateList.ValueOf(Color.ParseColor(newColor)));
            colorPicker.Text = Tools.ToHex(ColorConverters.FromHex(newColor));
        }

        /// <summary>
        /// One handler serves all four fields, and sender tells which property to update. Name
        /// edits are also mirrored into the company picker, with an empty name shown as a single
        /// space, as in OnCreateView.
        /// </summary>
        private void EditText_TextChanged(object sender, TextChangedEventArgs e)
        {
            changesMade = true;
            if (sender == name)
            {
                company.Name = name.Text;
                activeCompanyPicker.Text = string.IsNullOrEmpty(company.Name) ? " " : company.Name;
            }
            else if (sender == address)
            {
                company.Address = address.Text;
            }
            else if (sender == contactInfo)
            {
                company.ContactInfo = contactInfo.Text;
            }
            else if (sender == paymentInfo)
            {
                company.PaymentInfo = paymentInfo.Text;
            }
        }

        /// <summary>
        /// Saving on stop persists edits when the user leaves the screen or the app goes to the
        /// background.
        /// </summary>
        public override void OnStop()
        {
            base.OnStop();
            TrySaveCompany();
        }

        public void TrySaveCompany()
        {
            if (changesMade) DatabaseHelper.UpdateCompany(company);
            // The flag is cleared even when nothing was written, so repeated calls only write once
            // per batch of edits.
            changesMade = false;
        }
    }
}
