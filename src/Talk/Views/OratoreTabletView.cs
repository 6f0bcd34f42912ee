using Talk.Models;

namespace Talk.Views
{
    /// <summary>
    /// Tablet layout of the speakers, like DiscorsoTabletView: the list stays as master and the
    /// chosen speaker's page fills the detail.
    /// </summary>
    public class OratoreTabletView : TabletSplitView
    {
        public OratoreTabletView() : this(new OratoreView())
        {
        }

        OratoreTabletView(OratoreView oratore) : base("Oratori", oratore, "Seleziona un Oratore")
        {
            oratore.ItemSelected = OratoreSelected;
        }

        void OratoreSelected(Oratore oratore)
        {
            MostraDettaglio(new DiscorsoView(oratore));
        }
    }
}
