/*
 * Chat page for a private conversation with one partner profile. A timer repeatedly asks the
 * shared message view model to reload the messages between the partner and the current user. Text,
 * emoticon and photo messages all end in sendMsg, which posts a form to the chat server. Photos
 * are first resized and uploaded, then sent as a picture URL. Sends are serialized through the
 * view model's isSendingPriv flag. An empty messagesp list marks a conversation with no messages
 * yet, so send_conv is called before the first send, and the list is cleared when the page
 * disappears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using Xamarin.Forms;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using System.Net.Http;
using XLabs.Platform.Services.Media;
using XLabs.Ioc;
using System.Net;


namespace TALK
{
    public partial class privateConv2 : ContentPage
    {


        /// <summary>
        /// Static, so the last picked photo is held at class level and shared by every instance of
        /// this page.
        /// </summary>
        public static MediaFile _mediaFile;
        Timer RefreshTimer = new Timer(2);

        profile partner;
        /// <summary>
        /// Instances are taken from the application resources, so each page of this type works on
        /// the same view models, lists and flags.
        /// </summary>
        messageViewModel _messageVM = (messageViewModel)Application.Current.Resources["messageVM"];
        profileViewModel _ProfileVM =
           (profileViewModel)Application.Current.Resources["ProfileVM"];
        /// <summary>
        /// The partner profile drives both the header binding and every request, so it must be
        /// non-null with an id.
        /// </summary>
        public privateConv2(profile partnerProfile)
        {
            InitializeComponent();
            this.Disappearing += PrivateConv2_Disappearing;
            partner = partnerProfile;
            descPanel.BindingContext = partner;


            RefreshTimer.Start();
            // The handler is attached after Start, so any tick raised before this line reaches no
            // handler.
            RefreshTimer.Elapsed += RefreshTimer_Elapsed;
        }

        void MessageText_Tapped(object sender, EventArgs args)
        {
            if (sender != null)
            {
                string txt = ((Label)sender).Text;

                Regex hyperlinkParser = new Regex(@"(http[^\s]+)", RegexOptions.IgnoreCase);
                var result = hyperlinkParser.Match(txt);

                if (result.Success)
                {
                    Device.OpenUri(new Uri(result.Value));
                }
            }
        }

        /// <summary>
        /// Stops polling and empties the shared private message list. The next page then starts
        /// with a count of 0, which is the condition that triggers send_conv.
        /// </summary>
        void PrivateConv2_Disappearing(object sender, EventArgs e)
        {
            RefreshTimer.Stop();
            _messageVM.messagesp.Clear();
        }

        /// <summary>
        /// Each emoN handler sends a message whose only content is the URL of gif N, with empty
        /// text and audio, then hides the emoticon panel. These handlers never call send_conv,
        /// unlike the photo and text paths.
        /// </summary>
        void emo0(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/0.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo1(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/1.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo2(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/2.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo3(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/3.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo4(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/4.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo5(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/5.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo6(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/6.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo7(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/7.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo8(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/8.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo9(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/9.gif", "");
            emoPanel.IsVisible = false;
        }
        void emo10(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/10.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo11(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/11.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo12(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/12.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo13(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/13.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo14(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/14.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo15(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/15.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo16(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/16.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo17(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/17.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo18(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/18.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo19(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/19.gif", "");
            emoPanel.IsVisible = false;
        }
        void emo20(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/20.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo21(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/21.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo22(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/22.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo23(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/23.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo24(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/24.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo25(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/25.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo26(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/26.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo27(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/27.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo28(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/28.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo29(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/29.gif", "");
            emoPanel.IsVisible = false;
        }
        void emo30(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/30.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo31(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/31.gif", "");
            emoPanel.IsVisible = false;
        }

        void emo32(object sender, EventArgs args)
        {
            sendMsg("", "http://www.chatserver.example/Talk/emo/32.gif", "");
            emoPanel.IsVisible = false;
        }

        /// <summary>
        /// Toggles the emoticon panel. Choosing an emoticon always hides it again.
        /// </summary>
        void EmoticonButton_Clicked(object sender, EventArgs e)
        {
            emoPanel.IsVisible = !emoPanel.IsVisible;
        }

        /// <summary>
        /// Picks a photo, resizes it, uploads it under a generated file name, then sends that
        /// file's URL as a picture message.
        /// </summary>
        async void PhotoButton_Clicked(object sender, EventArgs e)
        {

            // A conversation with no loaded messages is registered first, before the picker even
            // opens.
            if (_messageVM.messagesp.Count == 0)
            {
                _ProfileVM.send_conv(_ProfileVM.myProfile.id, partner.id);
            }




            try
            {
                var mediaPicker = Resolver.Resolve<IMediaPicker>();
                _mediaFile = await mediaPicker.SelectPhotoAsync(new CameraMediaStorageOptions
                {
                    DefaultCamera = CameraDevice.Front,
                    MaxPixelDimension = 200
                });

                var exif = _mediaFile.Exif;

                int width = exif.Width, height = exif.Height;

                int resizedWidth = 300;
                // Keeps the aspect ratio at a width of 300. For example, 400x200 gives 300*200/400
                // = 150. Multiplying before dividing avoids integer truncation to 0 for small
                // ratios, and a width of 0 falls back to 300 to avoid dividing by zero.
                int resizedHeight = width == 0 ? 300 : 300 * height / width;


                ImageSource.FromStream(() => _mediaFile.Source);


                using (var memoryStream = new MemoryStream())
                {
                    // Copies the picked stream into memory because the resizer takes a byte array.
                    _mediaFile.Source.CopyTo(memoryStream);

                    var resizedImageSrc = await ImageResizer.ResizeImage(memoryStream.ToArray(), resizedWidth, resizedHeight);

                    using var httpClient = new HttpClient();
                    httpClient.BaseAddress = new Uri("http://www.chatserver.example/Talk/");

                    using var form = new MultipartFormDataContent();

                    // A plain string part named fileToUpload is added before the real file part,
                    // which uses the same field name.
                    HttpContent content = new StringContent("fileToUpload");
                    form.Add(content, "fileToUpload");
                    var guid = Guid.NewGuid().ToByteArray();
                    // 16 GUID bytes become 24 Base64 characters ending in "==". Removing '/', '+'
                    // and '=' leaves only letters and digits, so the URL encoding leaves the name
                    // unchanged before ".JPG" is appended.
                    string base64Guid = Convert.ToBase64String(guid);
                    base64Guid = base64Guid.Replace(@"/", string.Empty);
                    base64Guid = base64Guid.Replace(@"+", string.Empty);
                    base64Guid = base64Guid.Replace(@"=", string.Empty);
                    base64Guid = WebUtility.UrlEncode(base64Guid) + ".JPG";

                    content = new StreamContent(new MemoryStream(resizedImageSrc));
                    // Gives the file part its field name and generated file name. The same name is
                    // reused in the picture URL sent below.
                    content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data")
                    {
                        Name = "fileToUpload",
                        FileName = base64Guid
                    };
                    form.Add(content);
                    HttpResponseMessage response = await httpClient.PostAsync("uploadPrivate.php", form);
                    // A non-success status throws here, so no picture message is sent unless the
                    // upload succeeded.
                    response.EnsureSuccessStatusCode();
                    string answer = response.Content.ReadAsStringAsync().Result;


                    // The message carries no text, only the picture URL under the pppic folder.
                    sendMsg("", "http://www.chatserver.example/Talk/pppic/" + base64Guid, "");
                }


            }
            catch (Exception)
            { }

        }

        /// <summary>
        /// Sends the entry's text when the user completes it.
        /// </summary>
        void Entry_Completed(object sender, EventArgs e)
        {
            // send_conv runs whenever the list is empty, even if the text turns out to be empty
            // and nothing is sent.
            if (_messageVM.messagesp.Count == 0)
            {
                _ProfileVM.send_conv(_ProfileVM.myProfile.id, partner.id);
            }
            var entry = (Entry)sender;
            string message = entry.Text;
            // Sending needs both non-empty text and a non-empty pseudo on the user's profile. The
            // entry is cleared only when a send was started.
            if (!string.IsNullOrEmpty(message) && !string.IsNullOrEmpty(_ProfileVM.myProfile.pseudo))
            {
                _messageVM.isSending = true;
                sendMsg(message, "", "");
                _messageVM.isSending = false;
                entry.Text = "";

            }
        }


        /// <summary>
        /// Posts one message from the current user to the partner with fields f, t, m, pi and wa.
        /// Callers fill only one of text, picture URL or audio URL and pass empty strings for the
        /// rest.
        /// </summary>
        public async void sendMsg(string msg, string picUrl, string wavUrl)
        {
            // Doubles single quotes before encoding, so "It's" is sent as "It''s". The loop then
            // waits in 50 ms steps until no other private send holds the shared flag.
            msg = msg.Replace("'", "''");
            while (_messageVM.isSendingPriv) await System.Threading.Tasks.Task.Delay(50);

            _messageVM.isSendingPriv = true;
            try
            {
                using var httpClient = new HttpClient();
                httpClient.BaseAddress = new Uri("http://www.chatserver.example/Talk/");
                HttpContent content = new FormUrlEncodedContent(new[]
                                {
                    new KeyValuePair<string,string>("f",_ProfileVM.myProfile.id),
                    new KeyValuePair<string,string>("t",partner.id),
                     
new KeyValuePair<string,string>("m",WebUtility.UrlEncode(msg)),
                    new KeyValuePair<string,string>("pi",picUrl),
                    new KeyValuePair<string,string>("wa",wavUrl),
                });


                // The response body is read on success but not used.
                HttpResponseMessage response = await httpClient.PostAsync("chatPrivateInsert.php", content);
                if (response.IsSuccessStatusCode)
                {
                    string answer = response.Content.ReadAsStringAsync().Result;
                }
            }
            catch
            {
                // Network or request failures show an alert built from the localized attention and
                // send-error strings.
                await DisplayAlert(TALK.Resx.AppResources.attentionLabel, TALK.Resx.AppResources.sendError, "OK");
            }
            finally
            {
                // Clears the flag even after a failure, so waiting sends are not blocked.
                _messageVM.isSendingPriv = false;
            }
        }

        /// <summary>
        /// Each tick reloads the conversation, passing the partner id first and the user's own id
        /// second.
        /// </summary>
        void RefreshTimer_Elapsed(object sender, EventArgs e)
        {

            _messageVM.GetMessagesPrivate(partner.id.ToString(), _ProfileVM.myProfile.id.ToString());

        }

        /// <summary>
        /// Plays a selected audio message.
        /// </summary>
        void MessagesList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                // When the selection is cleared, SelectedItem is null. Reading isWav then throws,
                // and the empty catch below ignores it, as it does any playback failure.
                message selectedMessage = (message)e.SelectedItem;
                if (selectedMessage.isWav)
                {
                    var audio = XLabs.Ioc.Resolver.Resolve<IAudio>();
                    audio.PlayWavFile(selectedMessage.wav);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
