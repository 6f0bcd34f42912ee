/*
 * Code-behind for the main chat page, which shows a global message feed, a list of online users
 * and a list of private conversations, each filterable by age, country, sex and name. The UI
 * handlers only write filter fields and flags. A repeating timer hands those values on every tick
 * to shared view models taken from the application resources, and the view models do the fetching.
 * Presence, position, the security check, the new-message count, sending and photo upload are
 * plain HTTP form posts to scripts under the server's Talk base address, and their failures are
 * mostly swallowed. Emoticons and photos are sent as messages whose picture URL points back at
 * that server.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Xamarin.Forms;

using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;

using Android.Media;

using XLabs.Forms.Controls;
using XLabs.Platform.Services.Media;
using XLabs.Ioc;
using ExifLib;
using TALK.Helpers;
using XLabs;



namespace TALK
{
	public partial class MainPage : ContentPage
	{
		int newMessage;
		AudioRecord _recorder;
		int scrollPos;
		double _latitude;
		double _longitude;
		int page;
		double sco_divide;
		/// <summary>
		/// Static, so one picked photo is shared by every instance of the page; PhotoButton_Clicked
		/// overwrites it on each pick.
		/// </summary>
		public static MediaFile _mediaFile;
		/// <summary>
		/// Maps each localized country name shown in the pickers to its code, such as "fr_fr". The
		/// pickers hold only the display names, so this dictionary is the way back from a selection
		/// to a code.
		/// </summary>
		Dictionary<string, string> Clist = new Dictionary<string, string>();
		bool showingInvite;
		ObservableCollection<Employee> employees = new ObservableCollection<Employee>();
		/// <summary>
		/// The three view models are looked up by key in the application resources, so this page
		/// shares the same instances as any other page that reads those keys. A missing key or a
		/// wrong type throws while the page is being constructed.
		/// </summary>
		messageViewModel _messageVM = (messageViewModel)Application.Current.Resources["messageVM"];
		onlineViewModel _onlineVM = (onlineViewModel)Application.Current.Resources["onlineVM"];
		profileViewModel _ProfileVM = (profileViewModel)Application.Current.Resources["ProfileVM"];
		/// <summary>
		/// Each Elapsed event runs RefreshTimer_Elapsed, which re-reads every filter field below.
		/// Filter changes therefore take effect on the next tick, not at once.
		/// </summary>
		Timer RefreshTimer = new Timer(2);
		private bool showAll = true;
		private bool showAllConvs = true;
		private bool showAll2 = true;
		/// <summary>
		/// An empty string means no filter. The online filters apply to the online list and the
		/// conv filters apply to the private conversation list.
		/// </summary>
		private string onlineAgeFilter = "";
		private string onlineCountryFilter = "";
		private string onlineSexFilter = "";
		private string onlineUserFilter = "";
		private string convAgeFilter = "";
		private string convCountryFilter = "";
		private string convSexFilter = "";
		private string convUserFilter = "";
		int oldCon;

		/// <summary>
		/// Fills the pickers, resets them to "-" and starts the refresh timer last, after every
		/// filter field has its initial value.
		/// </summary>
		public MainPage()
		{
			InitializeComponent();
			this.welcomeTxt.Text = TALK.Resx.AppResources.welcomeLabel + " " + _ProfileVM.myProfile.pseudo;
			this.Appearing += MainPage_Appearing;
			this.Disappearing += MainPage_Disappearing;
		
			// Index positions matter: SexPicker_SelectedIndexChanged maps index 1 to "f" and index
			// 2 to "m".
			sexPicker.Items.Add("-"); //0
			sexPicker.Items.Add(TALK.Resx.AppResources.fLabel); //1
			sexPicker.Items.Add(TALK.Resx.AppResources.hLabel); //2

			sexPicker2.Items.Add("-"); 
			sexPicker2.Items.Add(TALK.Resx.AppResources.fLabel); 
			sexPicker2.Items.Add(TALK.Resx.AppResources.hLabel); 

			// Keys are the localized display names, so two resources with the same text would make
			// Add throw a duplicate-key exception here.
			Clist.Add(TALK.Resx.AppResources.ar_bh, "ar_bh");
			Clist.Add(TALK.Resx.AppResources.ar_iq, "ar_iq");
			Clist.Add(TALK.Resx.AppResources.ar_qa, "ar_qa");
			Clist.Add(TALK.Resx.AppResources.ar_sa, "ar_sa");
			Clist.Add(TALK.Resx.AppResources.bg_bg, "bg_bg");
			Clist.Add(TALK.Resx.AppResources.cs_cz, "cs_cz");
			Clist.Add(TALK.Resx.AppResources.da_dk, "da_dk");
			Clist.Add(TALK.Resx.AppResources.de_at, "de_at");
			Clist.Add(TALK.Resx.AppResources.de_ch, "de_ch");
			Clist.Add(TALK.Resx.AppResources.de_de, "de_de");
			Clist.Add(TALK.Resx.AppResources.el_gr, "el_gr");
			Clist.Add(TALK.Resx.AppResources.en_au,"en_au");
			Clist.Add(TALK.Resx.AppResources.en_ca,"en_ca");
			Clist.Add(TALK.Resx.AppResources.en_gb,"en_gb");
			Clist.Add(TALK.Resx.AppResources.en_ie,"en_ie");
			Clist.Add(TALK.Resx.AppResources.en_in,"en_in");
			Clist.Add(TALK.Resx.AppResources.en_nz,"en_nz");
			Clist.Add(TALK.Resx.AppResources.en_ph,"en_ph");
			Clist.Add(TALK.Resx.AppResources.en_sg,"en_sg");
			Clist.Add(TALK.Resx.AppResources.en_us,"en_us");
			Clist.Add(TALK.Resx.AppResources.en_za,"en_za");
			Clist.Add(TALK.Resx.AppResources.es_ar, "es_ar");
			Clist.Add(TALK.Resx.AppResources.es_cl, "es_cl");
			Clist.Add(TALK.Resx.AppResources.es_co, "es_co");
			Clist.Add(TALK.Resx.AppResources.es_cr, "es_cr");
			Clist.Add(TALK.Resx.AppResources.es_es, "es_es");
			Clist.Add(TALK.Resx.AppResources.es_mx, "es_mx");
			Clist.Add(TALK.Resx.AppResources.es_pe, "es_pe");
			Clist.Add(TALK.Resx.AppResources.es_ve, "es_ve");
			Clist.Add(TALK.Resx.AppResources.et_ee, "et_ee");
			Clist.Add(TALK.Resx.AppResources.fi_fi, "fi_fi");
			Clist.Add(TALK.Resx.AppResources.fr_be, "fr_be");
			Clist.Add(TALK.Resx.AppResources.fr_fr, "fr_fr");
			Clist.Add(TALK.Resx.AppResources.he_il, "he_il");
			Clist.Add(TALK.Resx.AppResources.hr_hr, "hr_hr");
			Clist.Add(TALK.Resx.AppResources.hu_hu, "hu_hu");
			Clist.Add(TALK.Resx.AppResources.id_id, "id_id");
			Clist.Add(TALK.Resx.AppResources.is_is,"is_is");
			Clist.Add(TALK.Resx.AppResources.it_it,"it_it");
			Clist.Add(TALK.Resx.AppResources.ja_jp, "ja_jp");
			Clist.Add(TALK.Resx.AppResources.kk_kz, "kk_kz");
			Clist.Add(TALK.Resx.AppResources.ko_kr, "ko_kr");
			Clist.Add(TALK.Resx.AppResources.lt_lt, "lt_lt");
			Clist.Add(TALK.Resx.AppResources.lv_lv,"lv_lv");
			Clist.Add(TALK.Resx.AppResources.ms_my,"ms_my");
			Clist.Add(TALK.Resx.AppResources.nb_no, "nb_no");
			Clist.Add(TALK.Resx.AppResources.nl_nl, "nl_nl");
			Clist.Add(TALK.Resx.AppResources.pl_pl, "pl_pl");
			Clist.Add(TALK.Resx.AppResources.pt_br, "pt_br");
			Clist.Add(TALK.Resx.AppResources.pt_pt, "pt_pt");
			Clist.Add(TALK.Resx.AppResources.ro_ro, "ro_ro");
			Clist.Add(TALK.Resx.AppResources.ru_ru, "ru_ru");
			Clist.Add(TALK.Resx.AppResources.sk_sk, "sk_sk");
			Clist.Add(TALK.Resx.AppResources.sl_si, "sl_si");
			Clist.Add(TALK.Resx.AppResources.sv_se, "sv_se");
			Clist.Add(TALK.Resx.AppResources.th_th, "th_th");
			Clist.Add(TALK.Resx.AppResources.tr_tr, "tr_tr");
			Clist.Add(TALK.Resx.AppResources.uk_ua, "uk_ua");
			Clist.Add(TALK.Resx.AppResources.vi_vn,"vi_vn");
			Clist.Add(TALK.Resx.AppResources.zh_cn, "zh_cn");
			Clist.Add(TALK.Resx.AppResources.zh_hk, "zh_hk");
			Clist.Add(TALK.Resx.AppResources.zh_tw, "zh_tw");


			// Deferred query: each foreach below re-sorts Clist, and both pickers get the same
			// alphabetical order after the leading "-".
			var sortedDict = from entry in Clist orderby entry.Key ascending select entry;

			countryPicker2.Items.Add("-");
			foreach (var item in sortedDict)
			{
				countryPicker2.Items.Add(item.Key);
			}

			countryPicker.Items.Add("-");
			foreach (var item in sortedDict)
			{
				countryPicker.Items.Add(item.Key);
			}


			sexPicker.SelectedIndex = 0;
			agePicker.SelectedIndex = 0;
			sexPicker2.SelectedIndex = 0;
			agePicker2.SelectedIndex = 0;
			countryPicker.SelectedIndex = 0;
			countryPicker2.SelectedIndex = 0;
			RefreshTimer.Elapsed += RefreshTimer_Elapsed;
			RefreshTimer.Start();
		}

		/// <summary>
		/// Posting "0" when the page leaves mirrors the "1" that MainPage_Appearing posts.
		/// </summary>
		private void MainPage_Disappearing(object sender, EventArgs e)
		{
			onlineUpdate("0");
		}

		/// <summary>
		/// Posts the presence state and the profile id. Any failure, including a non-success
		/// status, is silently ignored.
		/// </summary>
		public async void onlineUpdate(string onlineState)
		{
			try
			{
				using var httpClient = new HttpClient();

				httpClient.BaseAddress = new Uri("http://www.chat-service.example/Talk/");

				var content = new FormUrlEncodedContent(new[] {
							new KeyValuePair<string, string>("o", onlineState),
							new KeyValuePair<string, string>("i", _ProfileVM.myProfile.id),
						});
				var result = await httpClient.PostAsync("Online.php", content);
				if (result.IsSuccessStatusCode)
				{
					string resultContent = result.Content.ReadAsStringAsync().Result;
				}
			}
			catch (Exception)
			{
			}

		}

		async void MainScroll_Scrolled(object sender, ScrolledEventArgs e)
		{
		}



		void MessageText_Tapped(object sender, EventArgs args)
		{

			if (sender != null)
			{
				string content = ((Label)sender).Text;
				Regex urlRx = new Regex(@"(http[^\s]+)", RegexOptions.IgnoreCase);
				Match match = urlRx.Match(content);
				if (match.Success)
				{
					Device.OpenUri(new Uri(match.Value));
				}
			}
		}

		async void WelcomeTxt_Tapped(object sender, EventArgs args)
		{
			await Navigation.PushModalAsync(new ProfileP());
		}



		/// <summary>
		/// Each emoN handler sends a message with empty text and the picture URL of emoticon N.gif,
		/// then closes the panel. The handlers cover 0 to 32 and differ only in that number.
		/// </summary>
		void emo0(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/0.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo1(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/1.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo2(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/2.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo3(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/3.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo4(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/4.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo5(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/5.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo6(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/6.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo7(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/7.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo8(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/8.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo9(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/9.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo10(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/10.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo11(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/11.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo12(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/12.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo13(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/13.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo14(object sender, EventArgs args)
		{
			this.sendMsg("","http://www.chat-service.example/Talk/emo/14.gif","");
			this.emoPanel.IsVisible = false;
		}

		void emo15(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/15.gif", "");
			this.emoPanel.IsVisible = false;

		}

		void emo16(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/16.gif", "");
			this.emoPanel.IsVisible = false;

		}

		void emo17(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/17.gif", "");
			this.emoPanel.IsVisible = false;

		}

		void emo18(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/18.gif", "");
			this.emoPanel.IsVisible = false;

		}

		void emo19(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/19.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo20(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/20.gif", "");
			this.emoPanel.IsVisible = false;

		}

		void emo21(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/21.gif", "");
			this.emoPanel.IsVisible = false;

		}

		void emo22(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/22.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo23(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/23.gif", "");
			this.emoPanel.IsVisible = false;

		}

		void emo24(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/24.gif", "");
			this.emoPanel.IsVisible = false;

		}

		void emo25(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/25.gif", "");
			this.emoPanel.IsVisible = false;

		}

		void emo26(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/26.gif", "");
			this.emoPanel.IsVisible = false;

		}

		void emo27(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/27.gif", "");
			this.emoPanel.IsVisible = false;

		}

		void emo28(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/28.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo29(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/29.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo30(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/30.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo31(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/31.gif", "");
			this.emoPanel.IsVisible = false;
		}

		void emo32(object sender, EventArgs args)
		{
			this.sendMsg("", "http://www.chat-service.example/Talk/emo/32.gif", "");
			this.emoPanel.IsVisible = false;
		}

		/// <summary>
		/// Only locate == 1 asks the device for a fix, with a desired accuracy of 50 and a
		/// 10-second timeout. Any other value, or any failure, sets both coordinates to 0. The
		/// finally block always posts whatever ended up in the fields, so the server receives 0,0
		/// when no fix was obtained.
		/// </summary>
		async void getLocation(int locate)
		{
			try
			{

				if (locate == 1)
				{
					var locator = CrossGeolocator.Current;
					locator.DesiredAccuracy = 50;

					var position = await locator.GetPositionAsync(timeoutMilliseconds: 10000);
					this._latitude = position.Latitude;
					this._longitude = position.Longitude;
				}
				else
				{
					this._latitude = 0;
					this._longitude = 0;
				}
			}
			catch (Exception)
			{
				this._latitude = 0;
				this._longitude = 0;
			}
			finally
			{
				this.positionUpdate();
			}
		}

		/// <summary>
		/// Sends the coordinates currently held in the fields. double.ToString uses the current
		/// culture, so the decimal separator follows the device's locale.
		/// </summary>
		public async void positionUpdate()
		{
			try
			{
				using var httpClient = new HttpClient();

				httpClient.BaseAddress = new Uri("http://www.chat-service.example/Talk/");

				var content = new FormUrlEncodedContent(new[] {
							new KeyValuePair<string, string>("la", this._latitude.ToString()),
							new KeyValuePair<string, string>("lo", this._longitude.ToString()),
							new KeyValuePair<string, string>("id", _ProfileVM.myProfile.id),
						});
				var result = await httpClient.PostAsync("Position.php", content);
				if (result.IsSuccessStatusCode)
				{
					// The coordinates are stored in Settings only after the server accepts them.
					Settings.Latitude = _latitude;
					Settings.Longitude = _longitude;
					string resultContent = result.Content.ReadAsStringAsync().Result;

				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// securCheck is not awaited and runs alongside the rest of this method. A profile without
		/// a pseudo is sent to the profile page first. Only a profile with a pseudo announces
		/// presence, sends its position and checks for new messages.
		/// </summary>
		async void MainPage_Appearing(object sender, EventArgs e)
		{
			securCheck();
			this.welcomeTxt.Text = TALK.Resx.AppResources.welcomeLabel + " " + _ProfileVM.myProfile.pseudo;
			if(string.IsNullOrEmpty(_ProfileVM.myProfile.pseudo))
			{
				await Navigation.PushModalAsync(new ProfileP());
			}
			else
			{
				this.onlineUpdate("1");
				this.getLocation(1);
				this.checkNewMessage();
			}

		}

		private void Pro_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			var item = (profile)e.SelectedItem; 
		}

		/// <summary>
		/// A voice message is played through the IAudio service from the XLabs resolver. Any other
		/// message copies the sender's pseudo into the online search box and filter, so the next
		/// timer tick narrows the online list to names containing it.
		/// </summary>
		private async void MessagesList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			try
			{
				if (this.messagesList.SelectedItem != null)
				{
					message selectedMessage = (message)e.SelectedItem;
					if (selectedMessage.isWav)
					{
						IAudio audio = Resolver.Resolve<IAudio>();
						audio.PlayWavFile(selectedMessage.wav);
					}
					else
					{
						this.search1.Text = selectedMessage.pseudo;
						this.onlineUserFilter = "%" + search1.Text + "%";
					}
					
				}
			}
			catch (Exception)
			{
			}
			
		}


		/// <summary>
		/// The shared private-message collection is emptied before the conversation page opens, so
		/// it does not show another conversation's messages.
		/// </summary>
		private async void OnlineList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			if (this.onlineList.SelectedItem != null)
			{
				profile selectedProfile = (profile)e.SelectedItem;
				_messageVM.messagesp.Clear();
				await Navigation.PushModalAsync(new privateConv2(selectedProfile));
			}
		}
		
		private async void ListConv_ItemSelected(object sender, SelectedItemChangedEventArgs e)
		{
			try
			{
				if (this.listConv.SelectedItem != null)
				{
					profile selectedProfile = (profile)e.SelectedItem;
					_messageVM.messagesp.Clear();
					await Navigation.PushModalAsync(new privateConv2(selectedProfile));
				}
			}
			catch (Exception)
			{
			}
	
		}

		

		/// <summary>
		/// When checked, showAll becomes false. It is passed as the last argument to GetOnlines on
		/// each tick.
		/// </summary>
		private void OnLineCheck_CheckedChanged(object sender, EventArgs e)
		{
			try
			{
				if (onLineCheck.Checked)
				{
					showAll = false;
				}
				else
				{
					showAll = true;
				}
			}
			catch (Exception) {
			}
		}


		private void ReadCheck_CheckedChanged(object sender, EventArgs e)
		{
			try
			{
				if (readCheck.Checked)
				{
					showAllConvs = false;
				}
				else
				{
					showAllConvs = true;
				}
			}
			catch (Exception)
			{
			}
		}



		/// <summary>
		/// Runs on every timer tick in this order: online users with their filters, the global
		/// messages, then the private conversations with theirs. An exception in one call skips the
		/// calls after it for that tick.
		/// </summary>
		private void RefreshTimer_Elapsed(object sender, EventArgs e)
		{
			try
			{
				_onlineVM.GetOnlines(onlineAgeFilter, onlineCountryFilter, onlineSexFilter, _ProfileVM.myProfile.pseudo, onlineUserFilter, showAll);
				_messageVM.GetMessages();
				_messageVM.GetPrivateConv(_ProfileVM.myProfile.id, convSexFilter, convCountryFilter, convAgeFilter, convUserFilter, showAllConvs);
			}
			catch (Exception)
			{
			}

		}

		/// <summary>
		/// Sets the view model's extend flag and wraps the text in percent signs. An empty box
		/// therefore gives "%%", not the empty no-filter value.
		/// </summary>
		private void Search1_SearchButtonPressed(object sender, EventArgs e)
		{
			try
			{
				_onlineVM.extend = true;
				onlineUserFilter = "%" + search1.Text + "%";
			}
			catch (Exception)
			{
			}


		}


		/// <summary>
		/// Typing does not change the filter. Only clearing the box resets it, and only a search
		/// press sets it.
		/// </summary>
		private void Search1_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (string.IsNullOrEmpty(search1.Text))
			{
				onlineUserFilter = "";
			}
		}

		private void Search2_SearchButtonPressed(object sender, EventArgs e)
		{
			convUserFilter = "%" + search2.Text + "%";
		}

		/// <summary>
		/// The text goes through two encodings: single quotes are doubled and the result is
		/// URL-encoded, then FormUrlEncodedContent encodes it again. For "a b", UrlEncode gives
		/// "a+b" and the form body carries "a%2Bb". A non-success status is ignored, and only an
		/// exception shows the send-error alert.
		/// </summary>
		public async void sendMsg(string msg,string picUrl,string wavUrl)
		{
			try
			{
				msg = msg.Replace("'", "''");
				using var httpClient = new HttpClient();
				httpClient.BaseAddress = new Uri("http://www.chat-service.example/Talk/");
				var content = new FormUrlEncodedContent(new[] {

							new KeyValuePair<string, string>("p", _ProfileVM.myProfile.pseudo),
							new KeyValuePair<string, string>("m", System.Net.WebUtility.UrlEncode(msg)),
							new KeyValuePair<string, string>("pi", picUrl),
				      		new KeyValuePair<string, string>("wa", wavUrl),
							new KeyValuePair<string, string>("se", _ProfileVM.myProfile.secure),

						});
				var result = await httpClient.PostAsync("chatGlobalInsert.php", content);
				if (result.IsSuccessStatusCode)
				{
					string resultContent = result.Content.ReadAsStringAsync().Result;
				}
			}
			catch (Exception)
			{
				await this.DisplayAlert(TALK.Resx.AppResources.attentionLabel, TALK.Resx.AppResources.sendError, "OK");
			}

		}

		/// <summary>
		/// Sends only when both the typed text and the profile pseudo are non-empty. sendMsg is
		/// async void and returns at its first await, so isSending is back to false before the post
		/// completes.
		/// </summary>
		private void Entry_Completed(object sender, EventArgs e)
		{
			
			try {
				string typedText = ((Entry)sender).Text;
				if (!String.IsNullOrEmpty(typedText) && !String.IsNullOrEmpty(_ProfileVM.myProfile.pseudo))
				{
					_messageVM.isSending = true;
					sendMsg(typedText, "", "");
					_messageVM.isSending = false;
					((Entry)sender).Text = "";
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Index 0 is "-" and clears the filter. Any other index turns the display name back into
		/// its code with hyphens, for example "fr_fr" becomes "fr-fr".
		/// </summary>
		private void countryPicker_SelectedIndexChanged(object sender, EventArgs e)
		{
			try
			{
				if (countryPicker.SelectedIndex > 0)
				{
					onlineCountryFilter = Clist[countryPicker.Items[countryPicker.SelectedIndex]].Replace('_', '-');
				}
				else
				{
					onlineCountryFilter = "";
				}
			}
			catch (Exception)
			{
			}
		}

		private void countryPicker_SelectedIndexChanged2(object sender, EventArgs e)
		{
			try
			{
				if (countryPicker2.SelectedIndex > 0)
				{
					convCountryFilter = Clist[countryPicker2.Items[countryPicker2.SelectedIndex]].Replace('_', '-');
				}
				else
				{
					convCountryFilter = "";
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// The default branch covers index 0 ("-") and any index other than 1 or 2, such as -1 when
		/// nothing is selected.
		/// </summary>
		private void SexPicker_SelectedIndexChanged(object sender, EventArgs e)
		{
			try
			{
				switch (sexPicker.SelectedIndex)
				{
					default:
						onlineSexFilter = ""; //All
						break;
					case 1:
						onlineSexFilter = "f"; 
						break;
					case 2:
						onlineSexFilter = "m";
						break;
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Each entry is a "low AND high" string passed to GetOnlines unchanged. An index outside 0
		/// to 6, such as -1, leaves the previous value in place.
		/// </summary>
		private void AgePicker_SelectedIndexChanged(object sender, EventArgs e)
		{
			try
			{
				switch (agePicker.SelectedIndex)
				{
					case 0:
						onlineAgeFilter = "";
						break;
					case 1:
						onlineAgeFilter = "13 AND 25";
						break;
					case 2:
						onlineAgeFilter = "25 AND 35";
						break;
					case 3:
						onlineAgeFilter = "35 AND 45";
						break;
					case 4:
						onlineAgeFilter = "45 AND 65";
						break;
					case 5:
						onlineAgeFilter = "65 AND 85";
						break;
					case 6:
						onlineAgeFilter = "85 AND 110";
						break;
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Same mapping as SexPicker_SelectedIndexChanged, written to the conversation filter.
		/// </summary>
		private void SexPicker_SelectedIndexChanged2(object sender, EventArgs e)
		{
			try
			{
				switch (sexPicker2.SelectedIndex)
				{
					default:
						convSexFilter = ""; //All
						break;
					case 1:
						convSexFilter = "f";
						break;
					case 2:
						convSexFilter = "m";
						break;
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Same ranges as AgePicker_SelectedIndexChanged, written to the conversation filter.
		/// </summary>
		private void AgePicker_SelectedIndexChanged2(object sender, EventArgs e)
		{
			try
			{
				switch (agePicker2.SelectedIndex)
				{
					case 0:
						convAgeFilter = "";
						break;
					case 1:
						convAgeFilter = "13 AND 25";
						break;
					case 2:
						convAgeFilter = "25 AND 35";
						break;
					case 3:
						convAgeFilter = "35 AND 45";
						break;
					case 4:
						convAgeFilter = "45 AND 65";
						break;
					case 5:
						convAgeFilter = "65 AND 85";
						break;
					case 6:
						convAgeFilter = "85 AND 110";
						break;
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// The sender must be a WebView. Any other sender makes the cast throw, and the exception
		/// is swallowed.
		/// </summary>
		public void ProductSizechange(object sender, EventArgs e)
		{
			try
			{
				var webView = (WebView)sender;
				this.ForceLayout();
				var prodHeight = webView.Height;
				var prodWidth = webView.Width;
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// When the last item of the online list scrolls into view, the static limitOnlines rises
		/// by 50 each time. An empty list makes the index -1, which throws and is swallowed.
		/// </summary>
		private void OnlineList_ItemAppearing(object sender, ItemVisibilityEventArgs e)
		{
			try{
				var appearingProfile = (profile)e.Item;
				if (_onlineVM.onlines[_onlineVM.onlines.Count-1] == appearingProfile)
				{
					onlineViewModel.limitOnlines += 50;
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Records from the microphone at 8000 Hz, mono, 16-bit PCM, with a 50000-byte buffer. That
		/// buffer holds about 50000 / (8000 × 2) ≈ 3.1 seconds. Recording is stopped right after
		/// starting, then up to 50000 bytes are read and the recorder is released.
		/// </summary>
		void MicroButton_Clicked(object sender, EventArgs e)
		{
			_recorder = new AudioRecord(AudioSource.Mic, 8000, ChannelIn.Mono, Android.Media.Encoding.Pcm16bit, 50000);
			_recorder.StartRecording();

			_recorder.Stop();
			var buffer = new byte[50000];
			_recorder.Read(buffer, 0, 50000);
			_recorder.Release();

		}

		/// <summary>
		/// A fresh GUID goes with every request as uid, so no two requests carry the same body. The
		/// reply must parse as an integer: "3" scrolls to the new-message element, while "0",
		/// non-numeric text or a failed request does nothing.
		/// </summary>
		private async void checkNewMessage()
		{
			try
			{
				using var httpClient = new HttpClient();
				httpClient.BaseAddress = new Uri("http://www.chat-service.example/Talk/");
				var content = new FormUrlEncodedContent(new[] {
								new KeyValuePair<string, string>("id", _ProfileVM.myProfile.id.ToString()),
								new KeyValuePair<string, string>("uid", System.Guid.NewGuid().ToString()),

							});
				var result = await httpClient.PostAsync("onlineNumber2.php", content);
				String answer = "";
				if (result.IsSuccessStatusCode)
				{
					answer = result.Content.ReadAsStringAsync().Result;
				}
				else
				{
					return;
				}
				int newMessageCount;
				if (!int.TryParse(answer, out newMessageCount))
				{
					return;
				}
				if (newMessageCount > 0)
				{
					await mainScroll.ScrollToAsync(NewMessageElement,ScrollToPosition.Start,true);
				}
			}
			catch (Exception)
			{
			}

		}

		void EmoticonButton_Clicked(object sender, EventArgs e)
		{
			this.emoPanel.IsVisible = !this.emoPanel.IsVisible;
		}

		/// <summary>
		/// Only the exact reply "KO" hides the main grid and shows the security alert. "OK", any
		/// other text or a failed request leaves the page as it is.
		/// </summary>
		public async void securCheck()
		{
			try
			{
				using var httpClient = new HttpClient();
				httpClient.BaseAddress = new Uri("http://www.chat-service.example/Talk/");
				var content = new FormUrlEncodedContent(new[] {
							new KeyValuePair<string, string>("i", _ProfileVM.myProfile.id),
							new KeyValuePair<string, string>("s", _ProfileVM.myProfile.secure),
							new KeyValuePair<string, string>("uid", System.Guid.NewGuid().ToString()),

						});
				var result = await httpClient.PostAsync("securitycheck.php", content);
				if (result.IsSuccessStatusCode)
				{
					string answer = result.Content.ReadAsStringAsync().Result;
					if (answer != "OK")
					{
						try
						{
							if (answer == "KO")
							{
								this.MainGrid.IsVisible = false;
								await this.DisplayAlert(TALK.Resx.AppResources.attentionLabel, TALK.Resx.AppResources.secureInfo, "OK");
							}
						}
						catch (Exception)
						{
						}

					}
				}
			}
			catch (Exception)
			{

			}
		}

		/// <summary>
		/// Finds the conversation id through the layout: the button's parent must be a StackLayout
		/// holding a Label named convIdLabel. If that structure differs, the cast or lookup throws
		/// and is swallowed, and nothing is deleted.
		/// </summary>
		private async void DeleteConvButton_Clicked(object sender, EventArgs e)
		{
			try
			{
				bool answer = await DisplayAlert(TALK.Resx.AppResources.attentionLabel, TALK.Resx.AppResources.deleteConvLabel, TALK.Resx.AppResources.yesLabel, TALK.Resx.AppResources.noLabel);
				if (answer)
				{
					StackLayout row = (StackLayout)((XLabs.Forms.Controls.ImageButton)sender).Parent;
					string convId = row.FindByName<Label>("convIdLabel").Text;
					_messageVM.delete_conv(convId, this._ProfileVM.myProfile.id);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Picks a photo, resizes it to 300 pixels wide, uploads it under a generated file name,
		/// and only after an upload with a success status sends a chat message pointing at it.
		/// </summary>
		async void PhotoButton_Clicked(object sender, EventArgs e)
		{
			try
			{
				var mediaPicker = XLabs.Ioc.Resolver.Resolve<IMediaPicker>();
				var options = new CameraMediaStorageOptions
				{
					DefaultCamera = CameraDevice.Front
				};
				options.MaxPixelDimension = 200;

				_mediaFile = await mediaPicker.SelectPhotoAsync(options);
				var exif = _mediaFile.Exif;
				var originalWidth = exif.Width;
				var originalHeight = exif.Height;
				var resizedWidth = 300;
				// Integer arithmetic keeps the aspect ratio: a 4000×3000 photo gives 300 × 3000 /
				// 4000 = 225. A width of 0 falls back to a 300×300 square.
				var resizedHeight = originalWidth == 0 ? 300 : 300 * originalHeight / originalWidth;

				ImageSource.FromStream(() => _mediaFile.Source);

				MemoryStream photoStream = new MemoryStream();
				_mediaFile.Source.CopyTo(photoStream);

				var resizedImage = await ImageResizer.ResizeImage(photoStream.ToArray(), resizedWidth, resizedHeight);
				var client = new System.Net.Http.HttpClient();
				client.BaseAddress = new System.Uri("http://www.chat-service.example/Talk/");

				// The form carries two parts named fileToUpload: a string part first, then the
				// image stream with its file name.
				var formData = new MultipartFormDataContent();
				HttpContent httpContent = new StringContent("fileToUpload");
				formData.Add(httpContent, "fileToUpload");

				// A GUID is 16 bytes, which is 24 Base64 characters ending in "==". Removing "/",
				// "+" and "=" leaves at most 22 letters and digits, so UrlEncode leaves them as
				// they are before ".JPG" is appended.
				string base64Guid = Convert.ToBase64String(System.Guid.NewGuid().ToByteArray());
				base64Guid = base64Guid.Replace("/", "");
				base64Guid = base64Guid.Replace("+", "");
				base64Guid = base64Guid.Replace("=", "");
				base64Guid = System.Net.WebUtility.UrlEncode(base64Guid) + ".JPG";

				httpContent = new StreamContent(new MemoryStream(resizedImage));
				httpContent.Headers.ContentDisposition =
						new ContentDispositionHeaderValue("form-data")
						{
							Name = "fileToUpload",
							FileName = base64Guid
						};

				formData.Add(httpContent);

				var response = await client.PostAsync("uploadGlobal.php", formData);
				// A non-success status throws here and lands in the catch, so no message is sent
				// for a failed upload.
				response.EnsureSuccessStatusCode();

				string uploadAnswer = response.Content.ReadAsStringAsync().Result;
				// The message links to the uploaded file by the same generated name under the
				// server's pgpic folder.
				sendMsg("", "http://www.chat-service.example/Talk/pgpic/"+base64Guid,"");
			}
			catch (Exception)
			{
			}
		}

		async void CountryButton_Clicked(object sender, EventArgs e)
		{
			try
			{
				await Navigation.PushModalAsync(new CountryChooser());
			}
			catch (Exception)
			{
			}
		}
	}
}
