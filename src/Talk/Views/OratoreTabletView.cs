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

        OratoreTabletView(OratoreView oratoreView) : base("Oratori", oratoreView, "Seleziona un Oratore")
        {
            oratoreView.ItemSelected = OratoreSelected;
        }

        void OratoreSelected(Oratore oratore)
        {
            MostraDettaglio(new DiscorsoView(oratore));
        }
    }
}
