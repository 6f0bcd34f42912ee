using System;
using System.Collections.Generic;
using System.Linq;
using Talk.Models;
using Talk.Models.Helper;
using Talk.Utils;
using Xunit;

namespace Talk.Tests
{
    // The rules in the models' own members that the jobs rest on.
    [Collection("Forms")]
    public class ModelRuleTests : RealmTest
    {
        // An outline's colour and count: how often the speaker gives it from
        // MESI_VALUTAZIONE_INDIETRO months ago to MESI_VALUTAZIONE_AVANTI ahead; up to 1 yellow,
        // 2-3 orange, 4 or more red.
        [Fact]
        public void OratoreDiscorsoColourFollowsHowOftenTheOutlineIsGiven()
        {
            var c = Cong("A");
            var o = Ora(c, "Rossi");
            var d = Add(new Discorso { DiId = 7, Tema = "Tema" });
            rds.AggiungiDiscorsoOratore(o, d);
            var od = rds.TrovaOratoreDiscorso(o, d);
            var now = DateTimeOffset.Now;
            Prog(o, c, null, now.AddMonths(-Settings.MESI_VALUTAZIONE_INDIETRO).AddDays(-2), d);
            Prog(o, c, null, now.AddMonths(Settings.MESI_VALUTAZIONE_AVANTI).AddDays(2), d);
            var bande = new List<string>();
            foreach (int mesi in new[] { 1 - Settings.MESI_VALUTAZIONE_INDIETRO, -1, 1, Settings.MESI_VALUTAZIONE_AVANTI - 1, 0 })
            {
                bande.Add(od.Colore + " " + od.ValutazioneDiscorso);
                Prog(o, c, null, now.AddMonths(mesi), d);
            }
            Assert.Equal(new[] { "0", "1", "2", "3", "4" }.Select((n, i) => (i < 2 ? Settings.COLORE_GIALLO : i < 4 ? Settings.COLORE_ARANCIO : Settings.COLORE_ROSSO) + " " + n), bande);
        }

        // The preference pages mark a congregation excluded by List.Contains of a new record, so
        // equality is by congregation (GestionePrenotazioniView) or speaker and congregation
        // (PreferenzeOratore), for the records saved and read back.
        [Fact]
        public void ExclusionsAreFoundByANewRecordOfTheSameCongregation()
        {
            var a = Cong("A");
            var b = Cong("B");
            var o = Ora(a, "Rossi");
            var altro = Ora(b, "Bianchi");
            var scelte = Escluse(b);
            scelte.Add(new PreferenzaCongregazione { Congregazione = a, Preferita = true });
            rds.AggiornaPrenotazioneEsclusa(scelte);
            rds.AggiornaCongregazioneEsclusa(o, scelte);

            var prenotazioni = rds.ListaPrenotazioniEscluse();
            Assert.True(prenotazioni.Contains(new PrenotazioneEsclusa { Congregazione = b }));
            Assert.False(prenotazioni.Contains(new PrenotazioneEsclusa { Congregazione = a }));
            var escluse = rds.ListaCongregazioniEscluse(o);
            Assert.True(escluse.Contains(new CongregazioneEsclusa { Congregazione = b, Oratore = o }));
            Assert.False(escluse.Contains(new CongregazioneEsclusa { Congregazione = a, Oratore = o }));
            Assert.False(escluse.Contains(new CongregazioneEsclusa { Congregazione = b, Oratore = altro }));
        }
    }
}
