/*
 * Builds the settings page in code as one scrolling stack: speaker login fields, then a section
 * shown only while connected holding speaker details, admin circuit and booking options,
 * super-admin actions and data deletion, then a privacy link and the version label. The login
 * entries follow IsDisconnect, so the code and password can be edited only while logged out.
 * Nested sections stack their own visibility bindings, so admin content needs both IsConnect and
 * IsAdmin. Small static factories give link buttons, switch rows and notes the same look.
 */
using Rg.Plugins.Popup.Services;
using System;
using System.Diagnostics;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Talk.Views
{
    public partial class ImpostazioniView : ContentPage
	{
		/// <summary>
		/// Shared text color for every button made by CreateLinkButton, so all link-style actions
		/// look alike.
		/// </summary>
		private static readonly Color LinkColor = Color.FromRgb(60, 118, 184);

		private Entry EntryCodice;
		private Entry EntryPwd;
		private Entry EntryNome;
		private Entry EntryCognome;
		/// <summary>
		/// Created already toggled on.
		/// </summary>
		private Xamarin.Forms.Switch SwitchRiserva;
		private Entry EntryCollaboratore;
		private Xamarin.Forms.Switch SwitchPrenotazione;
		private Xamarin.Forms.Switch SwitchPrenotazioneObbligatoria;
		/// <summary>
		/// SelectedItem is bound to the whole binding context through the "." path, and choices are
		/// handled in Handle_NumeroGiorniSelectedIndexChanged.
		/// </summary>
		private Picker PickerNumeroGiorni;
		private Xamarin.Forms.Switch SwitchRotazione;
		private Picker PickerNumeroCong;
		/// <summary>
		/// Lists ListaOratori by Nominativo; Handle_Focused and Handle_OratSelectedIndexChanged
		/// react to focus and to a choice.
		/// </summary>
		private Picker PickerOratori;

		/// <summary>
		/// Builds the whole page in code; visibility and enabled state come from bindings to
		/// IsConnect, IsDisconnect, IsAccedi, IsOratore, IsViewCollaboratore, IsAdmin and
		/// IsSuperAdmin on the binding context.
		/// </summary>
		private void InitializeComponent()
		{
			Title = "Impostazioni";

			var titleLabel = new Label
			{
				FontSize = 14,
				Margin = new Thickness(5, 10, 0, 5),
				HorizontalOptions = LayoutOptions.Center,
				Text = "Identificazione Oratore",
				TextColor = Color.Gray
			};

			EntryCodice = new Entry
			{
				FontSize = 14,
				Margin = new Thickness(5, 5, 5, 0),
				Placeholder = "Codice fornito dal Coordinatore"
			};
			EntryCodice.SetBinding(VisualElement.IsEnabledProperty, "IsDisconnect");

			EntryPwd = new Entry
			{
				Margin = new Thickness(5, 5, 5, 0),
				IsPassword = true,
				FontSize = 14,
				Placeholder = "Password"
			};
			EntryPwd.SetBinding(VisualElement.IsVisibleProperty, "IsDisconnect");
			EntryPwd.SetBinding(VisualElement.IsEnabledProperty, "IsDisconnect");

			var accediButton = CreateLinkButton("Accedi", Handle_ClickedAccedi);
			accediButton.SetBinding(VisualElement.IsEnabledProperty, "IsAccedi");
			accediButton.SetBinding(VisualElement.IsVisibleProperty, "IsDisconnect");

			var esciButton = CreateLinkButton("Esci", Handle_ClickedEsci);
			esciButton.SetBinding(VisualElement.IsVisibleProperty, "IsConnect");

			var cambiaPwdButton = CreateLinkButton("Cambia Password", Handle_CambiaPwd);
			cambiaPwdButton.SetBinding(VisualElement.IsVisibleProperty, "IsOratore");

			EntryNome = new Entry
			{
				FontSize = 14,
				IsEnabled = false,
				Margin = new Thickness(5, 5, 5, 0),
				Placeholder = "Nome"
			};
			EntryNome.SetBinding(Entry.TextProperty, new Binding("Oratore.Nome", BindingMode.OneWay));

			EntryCognome = new Entry
			{
				FontSize = 14,
				IsEnabled = false,
				Margin = new Thickness(5, 5, 5, 0),
				Placeholder = "Cognome"
			};
			EntryCognome.SetBinding(Entry.TextProperty, new Binding("Oratore.Cognome", BindingMode.OneWay));

			var entryCongregazione = new Entry
			{
				FontSize = 14,
				IsEnabled = false,
				Margin = new Thickness(5, 5, 5, 0),
				Placeholder = "Congregazione"
			};
			entryCongregazione.SetBinding(Entry.TextProperty, "Oratore.Congregazione.Nome");

			SwitchRiserva = CreateSwitch(true, Handle_ToggledRiserva);

			var riservaFrame = new Frame
			{
				Margin = new Thickness(6, 5, 6, 0),
				HasShadow = false,
				Content = new StackLayout
				{
					Children =
					{
						CreateSwitchRow("Disponibile come Oratore di Riserva", SwitchRiserva, new Thickness(0, 0, -10, -8)),
						CreateNoteLabel("Quando questa opzione è attiva sarai disponibile per le sostituzioni", new Thickness(0, 10, 0, 0))
					}
				}
			};
			riservaFrame.SetBinding(VisualElement.IsVisibleProperty, "IsOratore");

			var collaboratoreLabel = new Label
			{
				Margin = new Thickness(0, 10, 0, 0),
				Font = Font.SystemFontOfSize(14),
				HorizontalOptions = LayoutOptions.Center,
				Text = "Codice Collaboratore",
				TextColor = Color.Gray
			};
			collaboratoreLabel.SetBinding(VisualElement.IsVisibleProperty, "IsViewCollaboratore");

			EntryCollaboratore = new Entry
			{
				IsEnabled = false,
				FontSize = 14,
				Margin = new Thickness(5, 5, 5, 0)
			};
			EntryCollaboratore.SetBinding(VisualElement.IsVisibleProperty, "IsViewCollaboratore");

			var collaboratoreTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
			collaboratoreTap.Tapped += Handle_Tapped;
			var collaboratoreLayout = new StackLayout
			{
				Children = { EntryCollaboratore }
			};
			collaboratoreLayout.GestureRecognizers.Add(collaboratoreTap);

			var oratoreLayout = new StackLayout
			{
				Children =
				{
					new Label
					{
						Margin = new Thickness(0, 10, 0, 0),
						Font = Font.SystemFontOfSize(14),
						HorizontalOptions = LayoutOptions.Center,
						Text = "Oratore",
						TextColor = Color.Gray
					},
					EntryNome,
					EntryCognome,
					entryCongregazione,
					riservaFrame,
					collaboratoreLabel,
					collaboratoreLayout
				}
			};

			var entryCircoscrizione = new Entry
			{
				FontSize = 14,
				Margin = new Thickness(0, 5, 0, 5),
				Placeholder = "Nome Circoscrizione"
			};
			entryCircoscrizione.SetBinding(Entry.TextProperty, "Circoscrizione.Nome");

			var entrySorvegliante = new Entry
			{
				FontSize = 14,
				Margin = new Thickness(0, 5, 0, 5),
				Placeholder = "Nome e Cognome Sorvegliante"
			};
			entrySorvegliante.SetBinding(Entry.TextProperty, "Circoscrizione.Sorvegliante");

			SwitchPrenotazione = CreateSwitch(false, Handle_ToggledPrenotazione);
			SwitchPrenotazioneObbligatoria = CreateSwitch(false, Handle_ToggledPrenotazione);

			PickerNumeroGiorni = new Picker
			{
				Margin = new Thickness(0, 5, 0, 0),
				FontSize = 14,
				Title = "Giorni scadenza",
				ItemDisplayBinding = new Binding(".")
			};
			PickerNumeroGiorni.SelectedIndexChanged += Handle_NumeroGiorniSelectedIndexChanged;
			PickerNumeroGiorni.SetBinding(Picker.SelectedItemProperty, ".");

			var prenotazioniButton = new Button
			{
				BorderColor = Color.Transparent,
				BackgroundColor = Color.Transparent,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				WidthRequest = 40,
				Image = "icon_detail"
			};
			prenotazioniButton.Clicked += Handle_ClickedPrenotazioni;

			var prenotazioneFrame = new Frame
			{
				HasShadow = false,
				Content = new StackLayout
				{
					Children =
					{
						CreateSwitchRow("Attiva meccanismo di Prenotazione", SwitchPrenotazione, new Thickness(0, 0, -10, -8)),
						CreateSwitchRow("Prenotazione obbligatoria dopo 15gg", SwitchPrenotazioneObbligatoria, new Thickness(0, 10, -10, -8)),
						new Label
						{
							Margin = new Thickness(0, 20, 0, 0),
							Text = "Giorni scadenza prenotazione",
							FontSize = 14,
							TextColor = Color.Gray
						},
						PickerNumeroGiorni,
						CreateNoteLabel("Le prenotazioni non confermate vengono rimosse automaticamente trascorso il numero indicato di giorni.", new Thickness(0)),
						new StackLayout
						{
							Margin = new Thickness(0, 10, -10, -8),
							Orientation = StackOrientation.Horizontal,
							Children =
							{
								CreateRowLabel("Congregazioni con Prenotazione"),
								prenotazioniButton
							}
						}
					}
				}
			};

			SwitchRotazione = CreateSwitch(false, Handle_ToggledRotazione);

			PickerNumeroCong = new Picker
			{
				Margin = new Thickness(0, 5, 0, 0),
				FontSize = 14,
				Title = "Numero di congregazioni",
				ItemDisplayBinding = new Binding(".")
			};
			PickerNumeroCong.SelectedIndexChanged += Handle_NumeroCongSelectedIndexChanged;
			PickerNumeroCong.SetBinding(Picker.SelectedItemProperty, ".");

			var rotazioneFrame = new Frame
			{
				Margin = new Thickness(0, 5, 0, 0),
				HasShadow = false,
				Content = new StackLayout
				{
					Children =
					{
						CreateSwitchRow("Attiva Warning di Rotazione", SwitchRotazione, new Thickness(0, 0, -10, 10)),
						new Label
						{
							Margin = new Thickness(0, 20, 0, 0),
							Text = "Numero Congregazioni da ruotare",
							FontSize = 14,
							TextColor = Color.Gray
						},
						PickerNumeroCong,
						CreateNoteLabel("Sono escluse dal conteggio la congregazione di appertenenza e quella di arrivo.", new Thickness(0)),
						CreateNoteLabel("Di conseguenza il numero massimo di congregazioni in cui ruotare è il totale della circoscrizione -2.", new Thickness(0)),
						CreateNoteLabel("Il minimo è 1/3 delle congregazioni.", new Thickness(0))
					}
				}
			};
			rotazioneFrame.SetBinding(VisualElement.IsVisibleProperty, "IsAdmin");

			PickerOratori = new Picker
			{
				Margin = new Thickness(0, 20, 0, 0),
				FontSize = 14,
				Title = "Seleziona un Oratore da impersonificare",
				ItemDisplayBinding = new Binding("Nominativo")
			};
			PickerOratori.Focused += Handle_Focused;
			PickerOratori.SelectedIndexChanged += Handle_OratSelectedIndexChanged;
			PickerOratori.SetBinding(Picker.SelectedItemProperty, ".");
			PickerOratori.SetBinding(Picker.ItemsSourceProperty, "ListaOratori");

			var adminLayout = new StackLayout
			{
				Margin = new Thickness(7, 20, 7, 20),
				Children =
				{
					new Label
					{
						FontSize = 14,
						HorizontalOptions = LayoutOptions.Center,
						Text = "App Admin",
						TextColor = Color.Gray
					},
					entryCircoscrizione,
					new Label
					{
						FontSize = 14,
						HorizontalOptions = LayoutOptions.Center,
						Text = "Sorvegliante",
						TextColor = Color.Gray
					},
					entrySorvegliante,
					prenotazioneFrame,
					rotazioneFrame,
					PickerOratori
				}
			};
			adminLayout.SetBinding(VisualElement.IsVisibleProperty, "IsAdmin");

			var superAdminLayout = new StackLayout
			{
				Margin = new Thickness(7, 5, 7, 20),
				Children =
				{
					CreateLinkButton("Notifica Discorsi", Handle_ClickedInvia),
					CreateLinkButton("Genera Lista Inactive", Handle_ClickedInactive),
					CreateLinkButton("Sana Codici", Handle_ClickedSanaCodici),
					CreateLinkButton("Oscura Codici", Handle_OscuraCodici),
					CreateLinkButton("Ripristina Codici", Handle_RipristinaCodici),
					CreateLinkButton("Refresh", Handle_Refresh)
				}
			};
			superAdminLayout.SetBinding(VisualElement.IsVisibleProperty, "IsSuperAdmin");

			var eliminaLayout = new StackLayout
			{
				Margin = new Thickness(7, 5, 7, 20),
				Children =
				{
					CreateLinkButton("Elimina Dati App", Handle_ClickedEliminaDatiApp)
				}
			};
			eliminaLayout.SetBinding(VisualElement.IsVisibleProperty, "IsAdmin");

			var connectedLayout = new StackLayout
			{
				Children =
				{
					esciButton,
					cambiaPwdButton,
					oratoreLayout,
					adminLayout,
					superAdminLayout,
					eliminaLayout
				}
			};
			connectedLayout.SetBinding(VisualElement.IsVisibleProperty, "IsConnect");

			var privacyTap = new TapGestureRecognizer();
			privacyTap.Tapped += Handle_TappedPrivacy;
			var privacyFrame = new Frame
			{
				HasShadow = false,
				Margin = new Thickness(5, 5, 5, 5),
				Content = new StackLayout
				{
					Orientation = StackOrientation.Horizontal,
					Children =
					{
						new Label
						{
							Margin = new Thickness(0),
							HorizontalOptions = LayoutOptions.StartAndExpand,
							Text = "Privacy Policy",
							FontSize = 14
						},
						new Label
						{
							Margin = new Thickness(0),
							HorizontalOptions = LayoutOptions.EndAndExpand,
							Text = ">",
							FontSize = 14,
							TextColor = Color.Gray
						}
					}
				}
			};
			privacyFrame.SetBinding(VisualElement.IsVisibleProperty, "IsConnect");
			privacyFrame.GestureRecognizers.Add(privacyTap);

			var versionLabel = new Label
			{
				Margin = new Thickness(0, 10, 0, 10),
				Font = Font.SystemFontOfSize(14),
				HorizontalOptions = LayoutOptions.Center,
				TextColor = Color.Gray
			};
			versionLabel.SetBinding(Label.TextProperty, "Version");

			Content = new ScrollView
			{
				Content = new StackLayout
				{
					BackgroundColor = Color.FromRgb(232, 232, 232),
					Children =
					{
						titleLabel,
						EntryCodice,
						EntryPwd,
						accediButton,
						connectedLayout,
						privacyFrame,
						versionLabel
					}
				}
			};
		}

		private static Button CreateLinkButton(string text, EventHandler clicked)
		{
			// Link buttons are centred and transparent so only the coloured text shows.
			var button = new Button
			{
				TextColor = LinkColor,
				BorderColor = Color.Transparent,
				BackgroundColor = Color.Transparent,
				Text = text,
				HorizontalOptions = LayoutOptions.Center
			};
			button.Clicked += clicked;
			return button;
		}

		/// <summary>
		/// Both booking switches share Handle_ToggledPrenotazione, so that handler receives toggles
		/// from either one.
		/// </summary>
		private static Xamarin.Forms.Switch CreateSwitch(bool isToggled, EventHandler<ToggledEventArgs> toggled)
		{
			// IsToggled is set before the handler is attached, so the starting value does not
			// raise Toggled.
			var toggle = new Xamarin.Forms.Switch
			{
				VerticalOptions = LayoutOptions.Center,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				IsToggled = isToggled
			};
			toggle.Toggled += toggled;
			return toggle;
		}

		private static Label CreateRowLabel(string text)
		{
			return new Label
			{
				Margin = new Thickness(0),
				VerticalOptions = LayoutOptions.Center,
				FontSize = 14,
				HorizontalOptions = LayoutOptions.Start,
				Text = text
			};
		}

		/// <summary>
		/// The negative right margin passed by callers pulls the switch toward the frame edge.
		/// </summary>
		private static StackLayout CreateSwitchRow(string text, Xamarin.Forms.Switch toggle, Thickness margin)
		{
			// The label sits at the start and the switch's EndAndExpand pushes it to the far end
			// of the row.
			return new StackLayout
			{
				Margin = margin,
				Orientation = StackOrientation.Horizontal,
				Children =
				{
					CreateRowLabel(text),
					toggle
				}
			};
		}

		/// <summary>
		/// Font size 10 keeps explanatory notes smaller than the 14 used elsewhere.
		/// </summary>
		private static Label CreateNoteLabel(string text, Thickness margin)
		{
			return new Label
			{
				Margin = margin,
				Text = text,
				FontSize = 10,
				TextColor = Color.Gray
			};
		}
    }
}
