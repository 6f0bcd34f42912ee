/*
 * Hosts the Xamarin.Forms app on Android and opens documents it is sent. OnCreate sets up Forms,
 * its plugins and the app, then subscribes to the "ViewPdf" message and asks for storage
 * permissions. Each message leads to DownloadPdfFile, which writes the bytes to the cache folder,
 * closes the top popup and hands a content URI to another app. If that fails, an alert is shown
 * and permissions are requested again. OnDestroy removes the subscription.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Java.IO;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Talk.Droid
{
    /// <summary>
    /// With ScreenSize and Orientation listed, rotating the device does not recreate the activity,
    /// so the subscription made in OnCreate is not repeated.
    /// </summary>
    [Activity(Label = "Talk", Icon = "@drawable/icon_app", MainLauncher = false, LaunchMode = Android.Content.PM.LaunchMode.SingleTop, ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Orientation, Theme = "@style/MainTheme")]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Both layouts must be set before base.OnCreate, which reads them when building the
            // Forms chrome.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(savedInstanceState);

            // Forms must be initialised before the plugin Init calls and before LoadApplication
            // creates the App.
            Xamarin.Forms.Forms.Init(this, savedInstanceState);

            //Controls Calandar
            XamForms.Controls.Droid.Calendar.Init();

            //Popup
            Rg.Plugins.Popup.Popup.Init(this);

            //Segment Control
            SegmentedControl.FormsPlugin.Android.SegmentedControlRenderer.Init();

            LoadApplication(new App());

            // The message carries the document bytes and its file name; the handler stays
            // subscribed for the life of this activity and is removed in OnDestroy.
            Xamarin.Forms.MessagingCenter.Subscribe<byte[], string>(this, "ViewPdf", async (item, name) =>
            {
                await DownloadPdfFile(item, name);
            });

            // Runs on every creation and returns early when both permissions are already held.
            RequestAppPermissions();

        }

        public async System.Threading.Tasks.Task DownloadPdfFile(byte[] bytes, string Name)
        {
            try
            {
                // Files go in the private cache folder, so a second document with the same name
                // overwrites the first.
                var path = Android.App.Application.Context.CacheDir.Path;
                var filePath = System.IO.Path.Combine(path, Name);

                System.IO.File.WriteAllBytes(filePath, bytes);

                // A private cache file cannot be read by another app through a plain file path, so
                // FileProvider turns it into a content URI; GrantReadUriPermission below lets the
                // viewer open it.
                var uri = FileProvider.GetUriForFile(Android.App.Application.Context, "com.garrabex.fileprovider", new Java.IO.File(filePath));
                var intent = new Intent(Intent.ActionView);
                // The type is picked by substring, so a name such as "report.xlsx" gets the Excel
                // type and any other name is treated as PDF.
                intent.SetDataAndType(uri, Name.Contains("xlsx")? "application/vnd.ms-excel" : "application/pdf");
                // NewTask is required because the intent is started from the application context
                // rather than from this activity.
                intent.AddFlags(ActivityFlags.NewTask);
                intent.AddFlags(ActivityFlags.GrantReadUriPermission);

                // PopUp pulisce tutto
                await PopupNavigation.Instance.PopAsync(true);
                Android.App.Application.Context.StartActivity(intent);

            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex);
                // Any failure in the try block ends here, including a write error and
                // StartActivity finding no app for the type; the alert uses the activity as its
                // context.
                Android.App.AlertDialog.Builder alert = new AlertDialog.Builder(this);
                AlertDialog myalert = alert.Create();
                if (Name.Contains("xlsx"))
                {
                    myalert.SetTitle("Excel Viewer");
                    myalert.SetMessage("Verificare che nel sistema sia installato un Excel Viewer (es. Microsoft Excel)");
                }
                else
                {
                    myalert.SetTitle("Pdf Viewer");
                    myalert.SetMessage("Verificare che nel sistema sia installato un PDF Viewer (es. Adobe Reader)");

                }

                myalert.SetButton("Ok", (c, ev) =>
                {
                    // Ok pressed
                });
                myalert.Show();
                // The popup may already be gone, so any error from closing it is swallowed to keep
                // it from escaping this catch block.
                try
                {
                    await PopupNavigation.Instance.PopAsync(true);
                }
                catch (Exception)
                {
                }
                //Esegue ancora la richiesta delle autorizzazioni fino ad ottenimento
                RequestAppPermissions();
            }
        }

        // ********************** Permessi per salvare su Download in Android (Per le attività di Stampa o Esporta)*****************************
        void RequestAppPermissions()
        {
            // Below Lollipop the method returns without asking for anything.
            if (Build.VERSION.SdkInt < BuildVersionCodes.Lollipop)
            {
                return;
            }

            if (HasReadPermissions() && HasWritePermissions())
            {
                return;
            }

            // Both storage permissions are requested together under request code 1.
            ActivityCompat.RequestPermissions(this, new string[] { Android.Manifest.Permission.ReadExternalStorage, Android.Manifest.Permission.WriteExternalStorage }, 1);
        }

        bool HasReadPermissions()
        {
            return ContextCompat.CheckSelfPermission(Android.App.Application.Context, Android.Manifest.Permission.ReadExternalStorage) == Android.Content.PM.Permission.Granted;
        }

        bool HasWritePermissions()
        {
            return ContextCompat.CheckSelfPermission(Android.App.Application.Context, Android.Manifest.Permission.WriteExternalStorage) == Android.Content.PM.Permission.Granted;
        }

        /// <summary>
        /// The popup plugin gets the back press first and falls back to the normal activity
        /// behaviour when no popup handles it.
        /// </summary>
        public override void OnBackPressed()
        {
            
            //Popup
            Rg.Plugins.Popup.Popup.SendBackPressed(base.OnBackPressed);
            
            
        }

        protected override void OnDestroy()
        {
            try
            {
                // Unsubscribing before base.OnDestroy keeps later "ViewPdf" messages from reaching
                // a destroyed activity.
                Xamarin.Forms.MessagingCenter.Unsubscribe<byte[], string>(this, "ViewPdf");
                // the only thing that works proper is to catch and swallow the ILSE
                base.OnDestroy();
            }
            catch (Java.Lang.IllegalStateException e)
            {
                System.Console.WriteLine("MainActivity.OnDestroy " + e.Message);
            }
        }
        

    }

}
