/*
 * Builds the page in code: Excel, PDF and add buttons plus the title go into the navigation title
 * view, followed by two segmented selectors, a bookings list, a personal list filtered by picker
 * and switch, and a calendar with internal and external lists inside a scroll view. Which section
 * shows is driven by bound flags such as IsPersonal and IsNotPersonal, while the handlers wired
 * here react to taps, dates and segment changes. Each named control is registered in the page's
 * name scope, reusing an existing scope if present, and gets that name as StyleId when it has
 * none.
 */
using System;
using System.Net.Http;
using Xamarin.Forms;
using XamForms.Controls;
using SegmentedControl.FormsPlugin.Abstractions;

using Talk.Models;
using Talk.Services;
using System.Net.NetworkInformation;
using Talk.Utils;
using Xamarin.Essentials;
using Plugin.Calendars.Abstractions;
using Plugin.Calendars;

namespace Talk.Views
{
    public partial class ProgrammaView : ContentPage
    {
        /// <summary>
        /// Holds this page so it can be registered under its own name.
        /// </summary>
        private ProgrammaView xProgrammaView;
        private Label LabelTitle;
        /// <summary>
        /// Both selectors share Handle_ValueChanged; the second adds a fourth Prenotazioni option,
        /// and IsSegment1 or IsSegment2 decides which one is shown.
        /// </summary>
        private SegmentedControl.FormsPlugin.Abstractions.SegmentedControl SegControl1;
        private SegmentedControl.FormsPlugin.Abstractions.SegmentedControl SegControl2;
        private ListView ListaPrenotazioni;
        private Picker PickerOratori;
        private Label LabelPeriodo;
        private Switch SwitchPeriodo;
        private ListView ListaProgrammaPersonale;
        private XamForms.Controls.Calendar Calendar;
        private ListView ListaProgrammaEsterno;
        private ListView ListaProgrammaInterno;

        /// <summary>
        /// Builds the page in code. Visibility of every section is bound to flags on the
        /// BindingContext, so nothing switches until a context exposing those properties is set.
        /// </summary>
        private void InitializeComponent()
        {
            xProgrammaView = this;
            Title = "Programma";

            // Barra del titolo
            var titolo = new Grid
            {
                RowDefinitions = { new RowDefinition { Height = GridLength.Star } },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = new GridLength(7, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };

            var pulsanteExcel = new Button
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                BorderColor = Color.Transparent,
                BackgroundColor = Color.Transparent,
                Image = "icon_excel"
            };
            pulsanteExcel.SetBinding(VisualElement.IsVisibleProperty, "IsExcel");
            Grid.SetRow(pulsanteExcel, 0);
            Grid.SetColumn(pulsanteExcel, 0);
            pulsanteExcel.Clicked += Handle_ProgrammaClickedExcel;
            titolo.Children.Add(pulsanteExcel);

            var pulsantePdf = new Button
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                BorderColor = Color.Transparent,
                BackgroundColor = Color.Transparent,
                Image = "icon_pdf"
            };
            pulsantePdf.SetBinding(VisualElement.IsVisibleProperty, "IsPdf");
            Grid.SetRow(pulsantePdf, 0);
            Grid.SetColumn(pulsantePdf, 1);
            pulsantePdf.Clicked += Handle_ProgrammaClickedPdf;
            titolo.Children.Add(pulsantePdf);

            LabelTitle = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontAttributes = FontAttributes.Bold,
                FontSize = 17,
                Text = "Programma",
                TextColor = Color.Black,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            Grid.SetRow(LabelTitle, 0);
            Grid.SetColumn(LabelTitle, 2);
            titolo.Children.Add(LabelTitle);

            var pulsanteAggiungi = new Button
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End,
                BorderColor = Color.Transparent,
                BackgroundColor = Color.Transparent,
                Image = "icon_aggiungi"
            };
            pulsanteAggiungi.SetBinding(VisualElement.IsVisibleProperty, "IsSave");
            Grid.SetRow(pulsanteAggiungi, 0);
            Grid.SetColumn(pulsanteAggiungi, 4);
            pulsanteAggiungi.Clicked += Handle_AggiungiClickedAsync;
            titolo.Children.Add(pulsanteAggiungi);

            NavigationPage.SetTitleView(this, titolo);

            var contenuto = new StackLayout();
            var coloreSelezionato = Color.FromRgb(60, 118, 184);

            // Selettori di segmento
            SegControl1 = new SegmentedControl.FormsPlugin.Abstractions.SegmentedControl
            {
                WidthRequest = 400,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 5, 0, 0),
                SelectedTextColor = coloreSelezionato,
                TintColor = Color.LightGray
            };
            SegControl1.SetBinding(VisualElement.IsVisibleProperty, "IsSegment1");
            SegControl1.ValueChanged += Handle_ValueChanged;
            SegControl1.Children.Add(new SegmentedControlOption { Text = "Interni" });
            SegControl1.Children.Add(new SegmentedControlOption { Text = "Esterni" });
            SegControl1.Children.Add(new SegmentedControlOption { Text = "Personali" });
            contenuto.Children.Add(SegControl1);

            SegControl2 = new SegmentedControl.FormsPlugin.Abstractions.SegmentedControl
            {
                WidthRequest = 400,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 5, 0, 0),
                SelectedTextColor = coloreSelezionato,
                TintColor = Color.LightGray
            };
            SegControl2.SetBinding(VisualElement.IsVisibleProperty, "IsSegment2");
            SegControl2.ValueChanged += Handle_ValueChanged;
            SegControl2.Children.Add(new SegmentedControlOption { Text = "Interni" });
            SegControl2.Children.Add(new SegmentedControlOption { Text = "Esterni" });
            SegControl2.Children.Add(new SegmentedControlOption { Text = "Personali" });
            SegControl2.Children.Add(new SegmentedControlOption { Text = "Prenotazioni" });
            contenuto.Children.Add(SegControl2);

            // Prenotazioni
            var stackPrenotazioni = new StackLayout();
            stackPrenotazioni.SetBinding(VisualElement.IsVisibleProperty, "IsPrenotazioni");

            ListaPrenotazioni = new ListView(ListViewCachingStrategy.RetainElement)
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = true,
                IsPullToRefreshEnabled = false
            };
            ListaPrenotazioni.ItemSelected += OnItemSelected;
            var templatePrenotazioni = CreaTemplatePrenotazioni();
            ListaPrenotazioni.ItemTemplate = templatePrenotazioni;
            ListaPrenotazioni.Footer = CreaFooter();
            stackPrenotazioni.Children.Add(ListaPrenotazioni);
            contenuto.Children.Add(stackPrenotazioni);

            // Programma personale
            var stackPersonale = new StackLayout();
            stackPersonale.SetBinding(VisualElement.IsVisibleProperty, "IsPersonal");

            var filtri = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(5, 5, 5, 5)
            };

            PickerOratori = new Picker();
            PickerOratori.SetBinding(VisualElement.IsEnabledProperty, "IsCoordinatore");
            PickerOratori.HorizontalOptions = LayoutOptions.FillAndExpand;
            PickerOratori.FontSize = 14;
            PickerOratori.Focused += Handle_Focused;
            PickerOratori.SelectedIndexChanged += Handle_OratSelectedIndexChanged;
            PickerOratori.Title = "Seleziona un Oratore";
            PickerOratori.SetBinding(Picker.SelectedItemProperty, ".");
            PickerOratori.SetBinding(Picker.ItemsSourceProperty, "ListaOratori");
            PickerOratori.ItemDisplayBinding = new Binding("Nominativo");
            filtri.Children.Add(PickerOratori);

            LabelPeriodo = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                TextColor = Color.Gray,
                FontSize = 14,
                Text = "Futuri",
                HorizontalOptions = LayoutOptions.EndAndExpand
            };
            filtri.Children.Add(LabelPeriodo);

            SwitchPeriodo = new Switch
            {
                HorizontalOptions = LayoutOptions.End,
                IsToggled = true
            };
            SwitchPeriodo.Toggled += Handle_Toggled;
            filtri.Children.Add(SwitchPeriodo);
            stackPersonale.Children.Add(filtri);

            ListaProgrammaPersonale = new ListView(ListViewCachingStrategy.RetainElement)
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = true,
                IsPullToRefreshEnabled = false
            };
            ListaProgrammaPersonale.ItemSelected += Handle_ItemSelected;
            var templatePersonale = CreaTemplatePersonale();
            ListaProgrammaPersonale.ItemTemplate = templatePersonale;
            ListaProgrammaPersonale.Footer = CreaFooter();
            stackPersonale.Children.Add(ListaProgrammaPersonale);
            contenuto.Children.Add(stackPersonale);

            // Calendario e programma interno/esterno
            var scroll = new ScrollView();
            scroll.SetBinding(VisualElement.IsVisibleProperty, "IsNotPersonal");
            var stackCalendario = new StackLayout();

            var coloreSfondo = Color.FromRgb(232, 232, 232);
            Calendar = new XamForms.Controls.Calendar
            {
                HeightRequest = 300
            };
            Calendar.LeftArrowClicked += Handle_LeftArrowClicked;
            Calendar.RightArrowClicked += Handle_RightArrowClicked;
            Calendar.DateClicked += Handle_DateClicked;
            Calendar.SetValue(XamForms.Controls.Calendar.SelectedBorderColorProperty, Color.Gray);
            Calendar.SetValue(XamForms.Controls.Calendar.SelectedFontSizeProperty, 12d);
            Calendar.SetValue(XamForms.Controls.Calendar.WeekdaysFontSizeProperty, 10d);
            Calendar.SetValue(XamForms.Controls.Calendar.TitleLabelFontSizeProperty, 12d);
            Calendar.SetValue(XamForms.Controls.Calendar.DatesFontSizeProperty, 14d);
            Calendar.SetValue(XamForms.Controls.Calendar.TitleRightArrowTextColorProperty, Color.Black);
            Calendar.SetValue(XamForms.Controls.Calendar.TitleLeftArrowTextColorProperty, Color.Black);
            Calendar.SetValue(XamForms.Controls.Calendar.DatesBackgroundColorProperty, coloreSfondo);
            Calendar.BackgroundColor = coloreSfondo;
            Calendar.SetValue(XamForms.Controls.Calendar.StartDayProperty, DayOfWeek.Monday);
            Calendar.SetValue(XamForms.Controls.Calendar.SelectedBorderWidthProperty, 4);
            Calendar.SetValue(XamForms.Controls.Calendar.DisabledBorderColorProperty, Color.Black);
            stackCalendario.Children.Add(Calendar);

            var labelAssente = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 0, 10, 0),
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Gray,
                Font = Font.SystemFontOfSize(12),
                Text = "Nessun Discorso programmato per questa data"
            };
            labelAssente.SetBinding(VisualElement.IsVisibleProperty, "IsAssente");
            stackCalendario.Children.Add(labelAssente);

            var stackStato = new StackLayout();
            var rigaStato = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            rigaStato.SetBinding(VisualElement.IsVisibleProperty, "IsPresente");

            var labelProvvisorio = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(10, 0, 0, 0),
                Text = "    ",
                Font = Font.SystemFontOfSize(10)
            };
            labelProvvisorio.SetBinding(VisualElement.IsVisibleProperty, "IsProvvisorio");
            labelProvvisorio.SetBinding(VisualElement.BackgroundColorProperty, new Binding(".", source: Talk.Utils.Settings.COLORE_DA_CONFERMARE));
            rigaStato.Children.Add(labelProvvisorio);

            var labelDaConfermare = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 0, 0, 0),
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Gray,
                Font = Font.SystemFontOfSize(12),
                Text = "da confermare"
            };
            labelDaConfermare.SetBinding(VisualElement.IsVisibleProperty, "IsProvvisorioEsterno");
            rigaStato.Children.Add(labelDaConfermare);

            var labelInAttesa = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 0, 0, 0),
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Gray,
                Font = Font.SystemFontOfSize(12),
                Text = "in attesa di conferma da "
            };
            labelInAttesa.SetBinding(VisualElement.IsVisibleProperty, "IsProvvisorioInterno");
            rigaStato.Children.Add(labelInAttesa);

            var labelCoordinatore = new Label
            {
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0, 0, 0, 0),
                FontAttributes = FontAttributes.Bold,
                TextColor = Color.Gray,
                Font = Font.SystemFontOfSize(12)
            };
            labelCoordinatore.SetBinding(VisualElement.IsVisibleProperty, "IsProvvisorioInterno");
            labelCoordinatore.SetBinding(Label.TextProperty, "NomeCoordinatoreAttesa");
            rigaStato.Children.Add(labelCoordinatore);

            stackStato.Children.Add(rigaStato);
            stackCalendario.Children.Add(stackStato);

            var stackPulsanti = new StackLayout();
            stackPulsanti.SetBinding(VisualElement.IsVisibleProperty, "IsCoordinatore");

            var listaPulsanti = new ListView();
            listaPulsanti.SetBinding(VisualElement.IsVisibleProperty, "IsAssente");
            listaPulsanti.SetBinding(ListView.ItemsSourceProperty, "ListaPulsanti");
            var templatePulsanti = CreateEntryTemplate();
            listaPulsanti.ItemTemplate = templatePulsanti;
            listaPulsanti.Footer = CreaFooter();
            stackPulsanti.Children.Add(listaPulsanti);
            stackCalendario.Children.Add(stackPulsanti);

            ListaProgrammaEsterno = new ListView(ListViewCachingStrategy.RetainElement)
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = true,
                IsPullToRefreshEnabled = false
            };
            ListaProgrammaEsterno.SetBinding(VisualElement.IsVisibleProperty, "IsEsterno");
            ListaProgrammaEsterno.ItemSelected += OnItemSelected;
            var templateEsterno = new DataTemplate(CreaCellaProgrammaEsterno);
            ListaProgrammaEsterno.ItemTemplate = templateEsterno;
            ListaProgrammaEsterno.Footer = CreaFooter();
            stackCalendario.Children.Add(ListaProgrammaEsterno);

            ListaProgrammaInterno = new ListView(ListViewCachingStrategy.RetainElement)
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasUnevenRows = true,
                IsPullToRefreshEnabled = false
            };
            ListaProgrammaInterno.SetBinding(VisualElement.IsVisibleProperty, "IsInterno");
            ListaProgrammaInterno.ItemSelected += OnItemSelected;
            var templateInterno = new DataTemplate(CreaCellaProgrammaInterno);
            ListaProgrammaInterno.ItemTemplate = templateInterno;
            ListaProgrammaInterno.Footer = CreaFooter();
            stackCalendario.Children.Add(ListaProgrammaInterno);

            scroll.Content = stackCalendario;
            contenuto.Children.Add(scroll);

            // Nomi degli elementi
            Xamarin.Forms.Internals.INameScope nameScope = Xamarin.Forms.Internals.NameScope.GetNameScope(this) ?? new Xamarin.Forms.Internals.NameScope();
            Xamarin.Forms.Internals.NameScope.SetNameScope(this, nameScope);

            void RegistraNome(string nome, Element elemento)
            {
                nameScope.RegisterName(nome, elemento);
                if (elemento.StyleId == null)
                    elemento.StyleId = nome;
            }

            RegistraNome("xProgrammaView", this);
            RegistraNome("LabelTitle", LabelTitle);
            RegistraNome("SegControl1", SegControl1);
            RegistraNome("SegControl2", SegControl2);
            RegistraNome("ListaPrenotazioni", ListaPrenotazioni);
            RegistraNome("PickerOratori", PickerOratori);
            RegistraNome("LabelPeriodo", LabelPeriodo);
            RegistraNome("SwitchPeriodo", SwitchPeriodo);
            RegistraNome("ListaProgrammaPersonale", ListaProgrammaPersonale);
            RegistraNome("Calendar", Calendar);
            RegistraNome("ListaProgrammaEsterno", ListaProgrammaEsterno);
            RegistraNome("ListaProgrammaInterno", ListaProgrammaInterno);

            Content = contenuto;
        }

        /// <summary>
        /// Each list gets its own footer because one view cannot sit in two parents.
        /// </summary>
        private static StackLayout CreaFooter()
        {
            var footer = new StackLayout();
            footer.Children.Add(new BoxView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 1,
                Color = Color.LightGray
            });
            // The blank labels leave empty space under the last row so it can scroll clear of the
            // screen edge.
            footer.Children.Add(new Label { Text = "  " });
            footer.Children.Add(new Label { Text = "  " });
            footer.Children.Add(new Label { Text = "  " });
            return footer;
        }
    }
}
