using Xamarin.Forms;

namespace Talk.Views
{
    /// <summary>
    /// Tablet layout of the congregations, like DiscorsoTabletView: the list stays as master and
    /// the chosen congregation's speakers, or the form for a new congregation, fill the detail.
    /// </summary>
    public class CongregazioneTabletView : TabletSplitView
    {
        public CongregazioneTabletView() : this(new CongregazioneView())
        {
        }

        CongregazioneTabletView(CongregazioneView congregazioneView) : base("Congregazioni", congregazioneView, "Seleziona una Congregazione")
        {
            congregazioneView.ItemSelected = congregazione => MostraDettaglio(new OratoreView(congregazione));
            congregazioneView.NuovaSelected = () => MostraDettaglio(new NuovaCongregazioneView(null));

            // OratoreView sends this on tablets once it has deleted the congregation shown here.
            MessagingCenter.Subscribe<string>(this, "SvuotaCongregazione", (sender) => Svuota());
        }
    }
}
