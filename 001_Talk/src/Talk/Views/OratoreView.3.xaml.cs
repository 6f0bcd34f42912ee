using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Talk.Messaggi;
using Talk.OrariService;
using Talk.Dialog;
using Talk.Impostazioni;
using Talk.OrariService.Messaggi;
using Talk.Layout;
using Talk.Dialog.Models;

namespace Talk.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OratoreView : ContentPage
    {
        public OratoreView()
        {
            InitializeComponent();
            
            // Every instance subscribes in its constructor. Call requests and edit requests both
            // go through this handler, including the ones this page sends itself.
            AppMessages.Subscribe<OrariMsg>(this, (sender, args) =>
            {
                if (args.AM == OrariMsg.ActionMsg.ApreChiamata) openTelefono(args.O);
                else if (args.AM == OrariMsg.ActionMsg.ApreScreenModificaOratore) {
                    // The main page is cast directly to MasterDetailPage. Any other main page type
                    // throws InvalidCastException here.
                    MasterDetailPage mdPg = (MasterDetailPage)Application.Current.MainPage;
                    Page pg = mdPg.Detail;
                    // A NavigationPage detail pushes on the main page's navigation. A TabbedPage
                    // detail pushes on the current tab, so the editor stays in that tab's back
                    // stack. Any other detail type opens nothing.
                    if (pg is NavigationPage) Application.Current.MainPage.Navigation.PushAsync(new OratoreDetailView(args.O));
                    else if (pg is TabbedPage) (((TabbedPage)pg).CurrentPage).Navigation.PushAsync(new OratoreDetailView(args.O));
                }

            });
        }

        /// <summary>
        /// The template is built in code. Each cell is a 5-row by 4-column grid bound to an
        /// OratoreMsg item.
        /// </summary>
        private DataTemplate CreateOratoreItemTemplate()
        {
            return new DataTemplate(() =>
            {
                object res;
                // The converter is looked up in page resources first, then in application
                // resources. If neither has it, res stays null and the cast gives a null
                // converter, so the bindings get OrId unconverted.
                if (!Resources.TryGetValue("converter", out res))
                    Application.Current.Resources.TryGetValue("converter", out res);
                IValueConverter converter = (IValueConverter)res;

                Grid grid = new Grid { Margin = new Thickness(5, 0, 5, 5) };
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The star widths split the row 4 : 0.6 : 1.1 : 0.3, out of 6. For example, 350
                // units of width gives about 233, 35, 64 and 18.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.6, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.3, GridUnitType.Star) });

                // Nome e cognome
                StackLayout nomeLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
                Grid.SetRow(nomeLayout, 0);
                Grid.SetColumn(nomeLayout, 0);
                // The name spans the first three columns, so column 3 stays free for the detail
                // button.
                Grid.SetColumnSpan(nomeLayout, 3);
                Label nome = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18 };
                nome.SetBinding(Label.TextProperty, "Nome");
                nomeLayout.Children.Add(nome);
                Label cognome = new Label { FontAttributes = FontAttributes.Bold, FontSize = 18 };
                cognome.SetBinding(Label.TextProperty, "Cognome");
                nomeLayout.Children.Add(cognome);
                grid.Children.Add(nomeLayout);

                Label congregazione = new Label { TextColor = Color.Teal, FontSize = 12 };
                Grid.SetRow(congregazione, 1);
                Grid.SetColumn(congregazione, 0);
                congregazione.SetBinding(Label.TextProperty, "Congregazione.Nome");
                grid.Children.Add(congregazione);

                Label discorsi = new Label { TextColor = Color.Maroon, FontSize = 12 };
                // The talk count and the detail button both use the same OrId converter to decide
                // visibility.
                discorsi.SetBinding(VisualElement.IsVisibleProperty, new Binding("OrId", converter: converter));
                Grid.SetRow(discorsi, 2);
                Grid.SetColumn(discorsi, 0);
                discorsi.SetBinding(Label.TextProperty, "NumeroDiscorsi");
                grid.Children.Add(discorsi);

                // Telefono
                StackLayout telLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
                Grid.SetRow(telLayout, 3);
                Grid.SetColumn(telLayout, 0);
                telLayout.Children.Add(new Label { TextColor = Color.Gray, Text = "Telefono", FontSize = 12 });
                Label telefono = new Label { FontSize = 12 };
                telefono.SetBinding(Label.TextProperty, "Telefono");
                telLayout.Children.Add(telefono);
                grid.Children.Add(telLayout);

                // Email
                StackLayout mailLayout = new StackLayout { Orientation = StackOrientation.Horizontal };
                Grid.SetRow(mailLayout, 4);
                Grid.SetColumn(mailLayout, 0);
                // The e-mail spans two columns so long addresses fit beside the role badges in
                // column 2.
                Grid.SetColumnSpan(mailLayout, 2);
                mailLayout.Children.Add(new Label { TextColor = Color.Gray, Text = "Email", FontSize = 12 });
                Label mail = new Label { TextColor = Color.Black, FontSize = 12 };
                mail.SetBinding(Label.TextProperty, "Mail");
                mailLayout.Children.Add(mail);
                grid.Children.Add(mailLayout);

                Button telButton = new Button
                {
                    BorderColor = Color.Transparent,
                    BackgroundColor = Color.Transparent,
                    WidthRequest = 40,
                    HorizontalOptions = LayoutOptions.Start,
                    Image = "icon_telefono"
                };
                Grid.SetRow(telButton, 1);
                Grid.SetColumn(telButton, 1);
                // The call button spans rows 1 to 3, next to congregation, talk count and phone.
                Grid.SetRowSpan(telButton, 3);
                // CommandParameter carries the phone number, but TelClick reads the whole item
                // from BindingContext.
                telButton.SetBinding(Button.CommandParameterProperty, "Telefono");
                telButton.Clicked += TelClick;
                grid.Children.Add(telButton);

                Button mailButton = new Button
                {
                    BorderColor = Color.Transparent,
                    BackgroundColor = Color.Transparent,
                    WidthRequest = 30,
                    HorizontalOptions = LayoutOptions.End,
                    Image = "icon_mail"
                };
                Grid.SetRow(mailButton, 1);
                Grid.SetColumn(mailButton, 2);
                Grid.SetRowSpan(mailButton, 3);
                mailButton.SetBinding(Button.CommandParameterProperty, "Mail");
                mailButton.Clicked += MailClick;
                grid.Children.Add(mailButton);

                // Ruoli
                StackLayout ruoliLayout = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.End,
                    Orientation = StackOrientation.Horizontal,
                    VerticalOptions = LayoutOptions.EndAndExpand
                };
                // Role badges share the last row with the e-mail and are aligned to the end. Each
                // one shows only when its flag is true.
                Grid.SetRow(ruoliLayout, 4);
                Grid.SetColumn(ruoliLayout, 2);
                Label anziano = new Label { FontAttributes = FontAttributes.Bold, BackgroundColor = Color.Teal, TextColor = Color.White, Text = " A ", FontSize = 12 };
                anziano.SetBinding(VisualElement.IsVisibleProperty, "IsAnziano");
                ruoliLayout.Children.Add(anziano);
                Label sm = new Label { FontAttributes = FontAttributes.Bold, BackgroundColor = Color.Navy, TextColor = Color.White, Text = " SM ", FontSize = 12 };
                sm.SetBinding(VisualElement.IsVisibleProperty, "IsSM");
                ruoliLayout.Children.Add(sm);
                Label coordinatore = new Label { FontAttributes = FontAttributes.Bold, BackgroundColor = Color.Maroon, TextColor = Color.White, Text = "ADM", FontSize = 12 };
                coordinatore.SetBinding(VisualElement.IsVisibleProperty, "IsCoordinatore");
                ruoliLayout.Children.Add(coordinatore);
                Label assistente = new Label { FontAttributes = FontAttributes.Bold, BackgroundColor = Color.Gray, TextColor = Color.White, Text = "ASS", FontSize = 12 };
                assistente.SetBinding(VisualElement.IsVisibleProperty, "IsAssistente");
                ruoliLayout.Children.Add(assistente);
                grid.Children.Add(ruoliLayout);

                Button detailButton = new Button
                {
                    BorderColor = Color.Transparent,
                    BackgroundColor = Color.Transparent,
                    WidthRequest = 40,
                    Image = "icon_detail"
                };
                detailButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("OrId", converter: converter));
                Grid.SetRow(detailButton, 0);
                Grid.SetColumn(detailButton, 3);
                // The detail button spans all five rows in the narrow last column.
                Grid.SetRowSpan(detailButton, 5);
                detailButton.SetBinding(Button.CommandParameterProperty, ".");
                detailButton.Clicked += DetailClick;
                grid.Children.Add(detailButton);

                ViewCell cell = new ViewCell { StyleId = "none" };
                cell.View = grid;
                return cell;
            });
        }

        public void openTelefono(OratoreMsg o)
        {
            String phone = o.Telefono;
            MessageService mes = new MessageService();
            String teltype = mes.GetRifTel(phone);

            // When the speaker is the signed-in user, the number is dialled on this device.
            // Otherwise a TelEvent is published so the call is placed through the shared line on
            // the subscriber's behalf.
            if (o != null && o.UserIsMe(Settings.CurrentUser.UserName))
            {
                try
                {
                    // The dial string has the form "Telephone/<teltype>/<phone>". A failure to
                    // open the dialer is swallowed, so the page stays as it was.
                    PhoneDialer.Open("Telephone/" + teltype + "/" + phone);
                }
                catch (Exception ex)
                {
                }
            }
            else
            {
                // The event carries the app name, database and user name so the receiving line can
                // route the call.
                DataPublisher.Instance.newEvent(new TelEvent("CALLLINE: " + Settings.AppName, telefono: phone, type: teltype, app: Settings.AppDB, subscriber: Settings.CurrentUser.UserName, action: TelEvent.ActionType.CHIAMATA));
            }
        }

        async public void TelClick(object sender, EventArgs e)
        {
            // With AskBeforeCall off, the call starts at once.
            if (Settings.AskBeforeCall)
            {
                // DisplayAlert returns true only for the "Telefono" button. "chiudi" cancels
                // without calling.
                if (await DisplayAlert("Conferma chiamata!", "(Appuser avanti se non si vuole piu' ricevere questa richiesta!)", "Telefono", "chiudi"))
                {
                    openTelefono((OratoreMsg)((Button)sender).BindingContext);
                }

            }
            else
            {
                openTelefono((OratoreMsg)((Button)sender).BindingContext);
            }
        }
        async public void MailClick(object sender, EventArgs e)
        {
            OratoreMsg o = (OratoreMsg)((Button)sender).BindingContext;
            String phone = o.Telefono;
            MessageService mes = new MessageService();
            // The message is prepared from the speaker's phone number. The item itself is passed
            // when it is opened.
            MessageCompose messaggio = mes.PrepareMessageOratori(phone);
            try
            {
                // Failures to open the composer are swallowed.
                messaggio.Apri(o);
            }
            catch (Exception ex)
            {
            }
        }
        async public void DetailClick(object sender, EventArgs e)
        {
            // The whole item comes from CommandParameter, bound with "." in the template. Tel and
            // Mail read BindingContext instead, which holds the same item.
            OratoreMsg o = (OratoreMsg)((Button)sender).CommandParameter;
            String phone = o.Telefono;
            String mail = o.Mail;
            MessageService mes = new MessageService();
            String teltype = mes.GetRifTel(phone);

            try
            {
                // The editor is not pushed here. The message comes back to the constructor's
                // subscription, which picks the navigation stack.
                AppMessages.SendMessage(new OrariMsg(ao:OrariMsg.ActionMsg.ApreScreenModificaOratore, o:o));
            }
            catch (Exception ex)
            {
            }
        }
    }
}
