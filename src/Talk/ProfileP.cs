/*
 * Drives a profile form page: the constructor fills the country and sex pickers from localized
 * names and from the saved profile in the shared view model, and event handlers track the chosen
 * country code, cap entry lengths and swap default avatars. Tapping OK validates the nickname and
 * age, then runs postProfile when no nickname is saved yet, or updateProfile otherwise. Both first
 * upload any picked photo through UploadImageTask, which returns the hosted address or "-1". They
 * then post the form fields and, on a reply other than "KO", copy the values into the view model
 * and Settings. The static _mediaFile carries the photo picked in PictureSelect until a save
 * clears it.
 */
using Plugin.Geolocator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using TALK.Helpers;
using TALK.Resx;
using Xamarin.Forms;
using XLabs.Ioc;
using XLabs.Platform.Services.Media;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.IO;

namespace TALK
{
	public partial class ProfileP : ContentPage
	{
		/// <summary>
		/// Static, so a picked photo is shared across page instances until a save clears it; null
		/// means no new photo, so the save keeps the current picture or falls back to a default.
		/// </summary>
		public static MediaFile _mediaFile;
		/// <summary>
		/// Country code in "xx-yy" form, set only by countryPicker_SelectedIndexChanged; it stays
		/// empty, and is posted empty, if no country is ever selected.
		/// </summary>
		string _chosenCountry = "";
		/// <summary>
		/// Maps each localized country name shown in the picker to its lowercase "xx_yy" key; Add
		/// throws if two resources share the same text.
		/// </summary>
		Dictionary<string, string> _Clist = new Dictionary<string, string>();
		string pictureURL = "";
		/// <summary>
		/// Longer entries are trimmed by the text-changed handlers; 11 agrees with the "&lt; 12"
		/// check in OkButton_Clicked.
		/// </summary>
		int _maxPseudoLength = 11;
		int _maxDescLength = 70;

		// View model for profile
		private profileViewModel _profileVM = (profileViewModel)Application.Current.Resources["ProfileVM"];

		public ProfileP()
		{

			// Set before InitializeComponent so the XAML bindings resolve against the shared view
			// model.
			BindingContext = _profileVM;

			InitializeComponent();

			_Clist.Add(AppResources.ar_bh, "ar_bh");
			_Clist.Add(AppResources.ar_iq, "ar_iq");
			_Clist.Add(AppResources.ar_qa, "ar_qa");
			_Clist.Add(AppResources.ar_sa, "ar_sa");
			_Clist.Add(AppResources.bg_bg, "bg_bg");
			_Clist.Add(AppResources.cs_cz, "cs_cz");
			_Clist.Add(AppResources.da_dk, "da_dk");
			_Clist.Add(AppResources.de_at, "de_at");
			_Clist.Add(AppResources.de_ch, "de_ch");
			_Clist.Add(AppResources.de_de, "de_de");
			_Clist.Add(AppResources.el_gr, "el_gr");
			_Clist.Add(AppResources.en_au, "en_au");
			_Clist.Add(AppResources.en_ca, "en_ca");
			_Clist.Add(AppResources.en_gb, "en_gb");
			_Clist.Add(AppResources.en_ie, "en_ie");
			_Clist.Add(AppResources.en_in, "en_in");
			_Clist.Add(AppResources.en_nz, "en_nz");
			_Clist.Add(AppResources.en_ph, "en_ph");
			_Clist.Add(AppResources.en_sg, "en_sg");
			_Clist.Add(AppResources.en_us, "en_us");
			_Clist.Add(AppResources.en_za, "en_za");
			_Clist.Add(AppResources.es_ar, "es_ar");
			_Clist.Add(AppResources.es_cl, "es_cl");
			_Clist.Add(AppResources.es_co, "es_co");
			_Clist.Add(AppResources.es_cr, "es_cr");
			_Clist.Add(AppResources.es_es, "es_es");
			_Clist.Add(AppResources.es_mx, "es_mx");
			_Clist.Add(AppResources.es_pe, "es_pe");
			_Clist.Add(AppResources.es_ve, "es_ve");
			_Clist.Add(AppResources.et_ee, "et_ee");
			_Clist.Add(AppResources.fi_fi, "fi_fi");
			_Clist.Add(AppResources.fr_be, "fr_be");
			_Clist.Add(AppResources.fr_fr, "fr_fr");
			_Clist.Add(AppResources.he_il, "he_il");
			_Clist.Add(AppResources.hr_hr, "hr_hr");
			_Clist.Add(AppResources.hu_hu, "hu_hu");
			_Clist.Add(AppResources.id_id, "id_id");
			_Clist.Add(AppResources.is_is, "is_is");
			_Clist.Add(AppResources.it_it, "it_it");
			_Clist.Add(AppResources.ja_jp, "ja_jp");
			_Clist.Add(AppResources.kk_kz, "kk_kz");
			_Clist.Add(AppResources.ko_kr, "ko_kr");
			_Clist.Add(AppResources.lt_lt, "lt_lt");
			_Clist.Add(AppResources.lv_lv, "lv_lv");
			_Clist.Add(AppResources.ms_my, "ms_my");
			_Clist.Add(AppResources.nb_no, "nb_no");
			_Clist.Add(AppResources.nl_nl, "nl_nl");
			_Clist.Add(AppResources.pl_pl, "pl_pl");
			_Clist.Add(AppResources.pt_br, "pt_br");
			_Clist.Add(AppResources.pt_pt, "pt_pt");
			_Clist.Add(AppResources.ro_ro, "ro_ro");
			_Clist.Add(AppResources.ru_ru, "ru_ru");
			_Clist.Add(AppResources.sk_sk, "sk_sk");
			_Clist.Add(AppResources.sl_si, "sl_si");
			_Clist.Add(AppResources.sv_se, "sv_se");
			_Clist.Add(AppResources.th_th, "th_th");
			_Clist.Add(AppResources.tr_tr, "tr_tr");
			_Clist.Add(AppResources.uk_ua, "uk_ua");
			_Clist.Add(AppResources.vi_vn, "vi_vn");
			_Clist.Add(AppResources.zh_cn, "zh_cn");
			_Clist.Add(AppResources.zh_hk, "zh_hk");
			_Clist.Add(AppResources.zh_tw, "zh_tw");


			// Names are sorted in the current language, so picker indexes do not follow insertion
			// order; lookups always go back through the name.
			foreach (var item in _Clist.OrderBy(i => i.Key))
			{
				countryPicker.Items.Add(item.Key);
			}


			sexPicker.Items.Add(AppResources.fLabel);
			sexPicker.Items.Add(AppResources.hLabel);

			// Index 1 is the man entry added above; a missing sex or a saved "m" selects it, and
			// any other saved value selects 0.
			if (string.IsNullOrEmpty(_profileVM.myProfile.sexe))
			{
				sexPicker.SelectedIndex = 1;
			}
			else
			{
				if (_profileVM.myProfile.sexe == "m")
				{
					sexPicker.SelectedIndex = 1;
				}
				else
				{
					sexPicker.SelectedIndex = 0;
				}

				// Only a profile with a saved sex gets its stored picture shown here.
				pPic.Source = _profileVM.myProfile.picture;

			}

			if (!string.IsNullOrEmpty(_profileVM.myProfile.country))
			{
				// Saved codes use hyphens, so "en-US" becomes "en_us" before the reverse lookup;
				// with no match Key is null, IndexOf returns -1 and the picker stays unselected.
				var savedCountryName = _Clist.FirstOrDefault(entry => entry.Value == _profileVM.myProfile.country.Replace('-', '_').ToLower()).Key;
				countryPicker.SelectedIndex = countryPicker.Items.IndexOf(savedCountryName);
			}
			else
			{
				// With no saved country the device culture preselects one, e.g. "fr-FR" becomes
				// "fr_fr"; a culture missing from the list leaves the selection at -1.
				var culture = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
				var cultureCountryName = _Clist.FirstOrDefault(entry => entry.Value == culture.Name.Replace('-', '_').ToLower()).Key;
				countryPicker.SelectedIndex = countryPicker.Items.IndexOf(cultureCountryName);
			}

		}

		/// <summary>
		/// Sex picker selected index changed
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">Event args</param>
		void sexPicker_SelectedIndexChanged(System.Object sender, System.EventArgs e)
		{
			// Avatars swap only before a profile has been saved; once sexe is set, the current
			// picture is kept.
			if (string.IsNullOrEmpty(_profileVM.myProfile.sexe))
			{
				if (sexPicker.SelectedIndex == 0)
				{
					// picture holds the hosted default address sent to the server, while the page
					// shows the bundled image of the same name.
					_profileVM.myProfile.picture = "http://www.talkprofiles.example/Talk/anonym/woman.png";
					pPic.Source = "woman.png";
				}
				else
				{
					_profileVM.myProfile.picture = "http://www.talkprofiles.example/Talk/anonym/man.png";
					pPic.Source = "man.png";
				}
				
			}
		}

		/// <summary>
		/// Text changed for Pseudo entry
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="e">Event args</param>
		void PseudoTxt_TextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
		{
			string pseudo = ((Entry)sender).Text;
			// Removes only the last character; setting Text raises TextChanged again, so a longer
			// paste is trimmed one character per call until it fits.
			if (pseudo.Length > _maxPseudoLength)
			{
				pseudo = pseudo.Remove(pseudo.Length - 1);
				((Entry)sender).Text = pseudo;
			}
		}

		/// <summary>
		/// Text changed for Description Entry
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="e">Event args</param>
		void desc_TextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
		{
			string desc = ((Entry)sender).Text;
			// Same trimming as the nickname, with a cap of 70 characters.
			if (desc.Length > _maxDescLength)
			{
				desc = desc.Remove(desc.Length - 1);
				((Entry)sender).Text = desc;
			}
		}

		/// <summary>
		/// On Ok Button clicked
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="e">Event args</param>
		async void OkButton_Clicked(object sender, System.EventArgs e)
		{
			// When either Text is null, the tap does nothing and shows no alert.
			if (PseudoTxt.Text != null && BirthTxt.Text != null)
			{

				// Only ASCII letters and digits pass, so "Jo_1" shows nickLabel4.
				if (Regex.IsMatch(PseudoTxt.Text, "^[a-zA-Z0-9]+$"))
				{
					// Accepts lengths 2 to 11 inclusive.
					if (PseudoTxt.Text.Length >= 2 && PseudoTxt.Text.Length < 12)
					{
						// Digits only, so "-5" or "20.5" is rejected before Convert.ToInt32 runs.
						if (Regex.IsMatch(BirthTxt.Text, @"^[0-9]+$"))
						{
							// Ages from 13 to 110 inclusive are accepted.
							if (Convert.ToInt32(BirthTxt.Text) >= 13 && Convert.ToInt32(BirthTxt.Text) <= 110)
							{

								// An empty saved nickname means no server record yet, so a new one
								// is inserted; otherwise the existing id is updated. Both methods
								// are async void, so this handler does not wait for them.
								if (string.IsNullOrEmpty(_profileVM.myProfile.pseudo))
								{
									postProfile();
								}
								else
								{
									updateProfile();
								}


							}
							else
							{
								// Any failure while showing the alert is ignored.
								try
								{
									await DisplayAlert(AppResources.attentionLabel, AppResources.nickLabel6, "OK");
								}
								catch (Exception)
								{

								}
							}
						}
						else
						{
							try
							{
								await DisplayAlert(AppResources.attentionLabel, AppResources.nickLabel5, "OK");
							}
							catch (Exception)
							{

							}
						}

					}
					else
					{
						try
						{
							await DisplayAlert(AppResources.attentionLabel, AppResources.nickLabel2, "OK");
						}
						catch (Exception)
						{

						}
					}
				}
				else
				{
					try
					{
						await DisplayAlert(AppResources.attentionLabel, AppResources.nickLabel4, "OK");
					}
					catch (Exception)
					{

					}
				}
			}
		}

		/// <summary>
		/// Country picker selected index changed
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="e">Event args</param>
		void countryPicker_SelectedIndexChanged(System.Object sender, System.EventArgs e)
		{

			// The picker can fire with no selection (-1), and indexing Items with it would throw.
			if (countryPicker.SelectedIndex != -1)
			{
				// Converts the key back to hyphen form, e.g. "de_at" becomes "de-at", which is
				// what gets posted and saved.
				_chosenCountry = _Clist[countryPicker.Items[countryPicker.SelectedIndex]].Replace('_', '-');
			}

		}

		/// <summary>
		/// Lets the user pick a profile picture and shows it resized
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="args">Event args</param>
		private async void PictureSelect(object sender, EventArgs args)
		{
			try
			{
				// Resolved through the XLabs IoC container, so the platform must have registered
				// an IMediaPicker.
				var mediaPicker = Resolver.Resolve<IMediaPicker>();


				var options = new CameraMediaStorageOptions
				{
					DefaultCamera = CameraDevice.Front,
					MaxPixelDimension = 200
				};

				// Any failure here or below lands in the empty catch and leaves pPic unchanged.
				_mediaFile = await mediaPicker.SelectPhotoAsync(options);

				var exif = _mediaFile.Exif;
				var exWidth = exif.Width;
				var exHeight = exif.Height;
				var maxWidth = 300;
				// Keeps the EXIF aspect ratio at a width of 300: a 4000×3000 photo gives
				// 300*3000/4000 = 225, with integer division truncating; a zero width falls back
				// to a 300×300 box.
				var maxHeight = exWidth == 0 ? maxWidth : (maxWidth * exHeight) / exWidth;



				Func<Stream> sourceStream = () => _mediaFile.Source;
				StreamImageSource pictureSource = (StreamImageSource)ImageSource.FromStream(sourceStream);


				var ms = new MemoryStream();
				// The resizer takes a byte array, so the whole stream is copied into memory first.
				_mediaFile.Source.CopyTo(ms);

				// This resize is for the preview only; the upload redoes it from _mediaFile.
				var resizedImage = await ImageResizer.ResizeImage(ms.ToArray(), maxWidth, maxHeight);
				pPic.Source = ImageSource.FromStream(() => new MemoryStream(resizedImage));

			}
			catch (Exception ex)
			{

			}
		}

		/// <summary>
		/// Uploads the picked picture, resized
		/// </summary>
		/// <returns>The uploaded picture's address, or "-1" if the upload failed.</returns>
		public async Task<string> UploadImageTask()
		{

			try
			{
				// Repeats PictureSelect's sizing so the uploaded image matches the preview
				// dimensions.
				var exif = _mediaFile.Exif;
				var exWidth = exif.Width;
				var exHeight = exif.Height;
				var maxWidth = 300;
				var maxHeight = exWidth == 0 ? maxWidth : (maxWidth * exHeight) / exWidth;


				Func<Stream> sourceStream = () => _mediaFile.Source;
				StreamImageSource pictureSource = (StreamImageSource)ImageSource.FromStream(sourceStream);


				var ms = new MemoryStream();
				_mediaFile.Source.CopyTo(ms);

				var resizedImage = await ImageResizer.ResizeImage(ms.ToArray(), maxWidth, maxHeight);
				pPic.Source = ImageSource.FromStream(() => new MemoryStream(resizedImage));



				using var client = new HttpClient();
				client.BaseAddress = new Uri("http://www.talkprofiles.example/Talk/");



				var form = new MultipartFormDataContent();
				HttpContent content = new StringContent("fileToUpload");
				form.Add(content, "fileToUpload");

				// Sixteen GUID bytes encode to 24 Base64 characters; dropping "/", "+" and "="
				// leaves only letters and digits, so UrlEncode changes nothing before ".JPG" is
				// appended.
				var base64Guid = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
				base64Guid = base64Guid.Replace("/", "");
				base64Guid = base64Guid.Replace("+", "");
				base64Guid = base64Guid.Replace("=", "");
				base64Guid = WebUtility.UrlEncode(base64Guid) + ".JPG";



				// The image part reuses the field name "fileToUpload" and carries the generated
				// file name, which the returned address is also built from.
				content = new StreamContent(new MemoryStream(resizedImage));
				content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data")
				{
					Name = "fileToUpload",
					FileName = base64Guid
				};

				form.Add(content);

				var response = await client.PostAsync("upload.php", form);
				// A non-success status throws, and the catch turns it into "-1".
				response.EnsureSuccessStatusCode();
				var httpResponseBody = response.Content.ReadAsStringAsync().Result;



				// The address is assembled locally from the generated name; the response body is
				// not used.
				return "http://www.talkprofiles.example/Talk/ppic/" + base64Guid;

			}
			catch (Exception ex)
			{
				// "-1" is the failure value that postProfile and updateProfile check before
				// posting anything.
				return "-1";


			}
		}

		/// <summary>
		/// Post the profile
		/// </summary>
		public async void postProfile()
		{
			// isLoading is raised here and lowered at the end of every path below.
			_profileVM.isLoading = true;

			// This new GUID string becomes the profile's secure value, stored in Settings on
			// success.
			Guid mon_uid = System.Guid.NewGuid();
			string secureId = mon_uid.ToString();

			// Without a new photo, the default avatar matching the sex picker is used.
			if (_mediaFile != null)
			{
				_profileVM.myProfile.picture = await UploadImageTask();
			}
			else
			{
				if (sexPicker.SelectedIndex == 0)
				{
					_profileVM.myProfile.picture = "http://www.talkprofiles.example/Talk/anonym/woman.png";
				}
				else
				{
					_profileVM.myProfile.picture = "http://www.talkprofiles.example/Talk/anonym/man.png";
				}
			}

			// A failed upload skips the whole post: the page stays open and _mediaFile is kept, so
			// a retry uploads it again.
			if (_profileVM.myProfile.picture != "-1")
			{

				string sex = "m";

				if (sexPicker.SelectedIndex == 0)
				{
					sex = "f";
				}

				string countryCode = _chosenCountry;


				using HttpClient client = new HttpClient();
				client.BaseAddress = new Uri("http://www.talkprofiles.example/Talk/");


				// Field names are the server's short keys; "uid" carries the generated secure id.
				var content = new FormUrlEncodedContent(new[]
				{
				new KeyValuePair<string, string>("p", PseudoTxt.Text),
				new KeyValuePair<string, string>("d", descBox.Text),
				new KeyValuePair<string, string>("a", BirthTxt.Text),
				new KeyValuePair<string, string>("pi", _profileVM.myProfile.picture),
				new KeyValuePair<string, string>("s", sex),
				new KeyValuePair<string, string>("c", countryCode),
				new KeyValuePair<string, string>("uid", secureId),
			});
				HttpResponseMessage response = null;
				try
				{
					// A network error leaves response null, which skips all handling below, so the
					// page stays open with no message.
					response = await client.PostAsync("Pseudo_Insert.php", content);
				}
				catch (Exception)
				{
				}

				if (response != null && response.IsSuccessStatusCode)
				{
					var result = response.Content.ReadAsStringAsync().Result;

					// Any non-empty reply other than "KO" is taken as the new profile id, and each
					// value is written to both the view model and Settings.
					if (!string.IsNullOrEmpty(result) && result != "KO")
					{
						_profileVM.myProfile.pseudo = Settings.pseudo = PseudoTxt.Text;
						_profileVM.myProfile.id = Settings.id = result;
						_profileVM.myProfile.secure = Settings.secure = secureId;
						_profileVM.myProfile.sexe = Settings.sex = sex;

						Settings.picture = _profileVM.myProfile.picture;

						_profileVM.myProfile.age = Settings.age = BirthTxt.Text;

						_profileVM.myProfile.country = Settings.country = countryCode;

						_profileVM.myProfile.desc = Settings.desc = descBox.Text;
					}

					// An empty reply still closes the page without saving locally; "KO" shows the
					// ppris alert and then closes.
					if (result != "KO")
					{
						await Navigation.PopModalAsync();
					}
					else
					{
						try
						{
							await DisplayAlert(AppResources.attentionLabel, AppResources.ppris, "OK");
							await Navigation.PopModalAsync();
						}
						catch (Exception)
						{

						}
					}
				}
			}

			// Cleared whenever the upload did not fail, even if the post itself failed.
			if (_profileVM.myProfile.picture != "-1")
			{
				_mediaFile = null;
			}

			_profileVM.isLoading = false;
		}

		/// <summary>
		/// Updates the profile
		/// </summary>
		public async void updateProfile()
		{
			// Same flow as postProfile, but it posts the stored id as "i" to the update script and
			// sends no "uid".
			_profileVM.isLoading = true;

			Guid mon_uid = System.Guid.NewGuid();
			string secureId = mon_uid.ToString();

			if (_mediaFile != null)
			{
				// With no new photo, picture keeps its current value: the saved address or the
				// default set by the sex picker.
				_profileVM.myProfile.picture = await UploadImageTask();
			}


			if (_profileVM.myProfile.picture != "-1")
			{

				string sex = "m";

				if (sexPicker.SelectedIndex == 0)
				{
					sex = "f";
				}

				string countryCode = _chosenCountry;


				using HttpClient client = new HttpClient();
				client.BaseAddress = new Uri("http://www.talkprofiles.example/Talk/");


				var content = new FormUrlEncodedContent(new[]
				{
				new KeyValuePair<string, string>("p", PseudoTxt.Text),
				new KeyValuePair<string, string>("d", descBox.Text),
				new KeyValuePair<string, string>("a", BirthTxt.Text),
				new KeyValuePair<string, string>("pi", _profileVM.myProfile.picture),
				new KeyValuePair<string, string>("s", sex),
				new KeyValuePair<string, string>("i", _profileVM.myProfile.id),
				new KeyValuePair<string, string>("c", countryCode),
			});
				HttpResponseMessage response = null;
				try
				{
					response = await client.PostAsync("Pseudo_Update.php", content);
				}
				catch (Exception)
				{
				}

				if (response != null && response.IsSuccessStatusCode)
				{
					var result = response.Content.ReadAsStringAsync().Result;

					// On success the id and secure values are left as they were; only the editable
					// fields are refreshed.
					if (!string.IsNullOrEmpty(result) && result != "KO")
					{

						_profileVM.myProfile.pseudo = Settings.pseudo = PseudoTxt.Text;

						_profileVM.myProfile.sexe = Settings.sex = sex;

						Settings.picture = _profileVM.myProfile.picture;

						_profileVM.myProfile.age = Settings.age = BirthTxt.Text;

						_profileVM.myProfile.country = Settings.country = countryCode;

						_profileVM.myProfile.desc = Settings.desc = descBox.Text;
					}

					if (result != "KO")
					{
						await Navigation.PopModalAsync();
					}
					else
					{
						try
						{
							await DisplayAlert(AppResources.attentionLabel, AppResources.ppris, "OK");
							await Navigation.PopModalAsync();
						}
						catch (Exception)
						{

						}
					}

				}
			}

			if (_profileVM.myProfile.picture != "-1")
			{
				_mediaFile = null;
			}

			_profileVM.isLoading = false;
		}
	}
}
