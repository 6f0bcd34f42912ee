using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Realms;
using Realms.Sync;
using Talk.Models;
using Talk.Models.Helper;
using Talk.Services;
using Talk.Utils;
using Xunit;

namespace Talk.Tests
{
    // A realm of the Realm stand-in in a data folder of its own, the RealmDataStore on it, and
    // what the tests build with. App's statics (CodCircoscrizione, realmDataStore, Circoscrizione)
    // are shared state, hence the "Forms" collection of the tests.
    public abstract class RealmTest : IDisposable
    {
        protected readonly string folder = Path.Combine(Path.GetTempPath(), "talk-rds-" + Guid.NewGuid().ToString("N"));
        protected readonly RealmDataStore rds = new RealmDataStore();

        protected RealmTest()
        {
            Environment.SetEnvironmentVariable("TALK_DATA", folder);
            App.CodCircoscrizione = "RULES";
            App.Collaboratore = false;
            rds.vRealmDb = Realm.GetInstance(new SyncConfiguration(App.CodCircoscrizione, new User()));
            App.realmDataStore = rds;
        }

        public void Dispose()
        {
            rds.LogOut();
            App.realmDataStore = null;
            App.Circoscrizione = null;
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        protected Congregazione Cong(string nome) => rds.InserisciCongregazione(nome, "Via " + nome, "Domenica", "10:00", null, null);

        protected Oratore Ora(Congregazione c, string cognome, bool coord = false, bool interno = false) =>
            rds.InserisciOratore(c, "N" + cognome, cognome, "555", cognome + "@mail.example", false, true, coord, interno, false);

        protected T Add<T>(T obj) where T : RealmObject
        {
            using (var t = rds.vRealmDb.BeginWrite())
            {
                rds.vRealmDb.Add(obj);
                t.Commit();
            }
            return obj;
        }

        protected Programma Prog(Oratore o, Congregazione dove, Congregazione esterna, DateTimeOffset data, Discorso d = null) =>
            Add(new Programma { Oratore = o, Congregazione = dove, CongregazioneEsterna = esterna, Data = data, Discorso = d });

        protected static DateTimeOffset D(int m, int d) => new DateTimeOffset(2030, m, d, 10, 0, 0, TimeSpan.Zero);

        protected static List<PreferenzaCongregazione> Escluse(params Congregazione[] cs) =>
            cs.Select(c => new PreferenzaCongregazione { Congregazione = c, Preferita = false }).ToList();
    }

    // The rules of RealmDataStore the jobs rest on.
    [Collection("Forms")]
    public class RealmDataStoreTests : RealmTest
    {
        // The login: the code the user types is UserName, split on '-' as ImpostazioniView and App
        // split it; a new speaker's password is the app's default one until CambiaPassword; the
        // collaborator code is ImpostazioniView's ("C"+OrId) hash with the collaborator password.
        [Fact]
        public void LoginLookupMatchesCodeAndPasswordOrCollaboratorHash()
        {
            var c = Cong("Centro");
            Ora(c, "Bianchi");
            var o = Ora(c, "Rossi");
            var parts = o.UserName.Split('-');
            Assert.Equal(new[] { o.Codice.ToString(), "RULES" }, parts);
            int hash = int.Parse(parts[0]);
            Assert.Same(o, rds.CercaOratoreHash(hash, "<DEFAULT_PASSWORD>"));
            rds.CambiaPassword(o, "nuova1");
            Assert.Same(o, rds.CercaOratoreHash(hash, o.StrongPassword));
            Assert.Null(rds.CercaOratoreHash(hash, "<DEFAULT_PASSWORD>"));
            Assert.Null(rds.CercaOratoreHash(hash, "sbagliata"));

            int collaboratore = Math.Abs(("C" + o.OrId).GetHashCode());
            Assert.Null(rds.CercaOratoreHash(collaboratore, "nuova1"));
            Assert.False(App.Collaboratore);
            Assert.Same(o, rds.CercaOratoreHash(collaboratore, "<COLLABORATOR_PASSWORD>"));
            Assert.True(App.Collaboratore);
        }

        // Why a speaker cannot go out: an excluded congregation, an unavailable period, or another
        // talk out within MesiEsterni months (the month before or after).
        [Fact]
        public void VerificaUscitaGivesTheReasonASpeakerCannotGo()
        {
            var a = Cong("Centro");
            var b = Cong("Nord");
            var sud = Cong("Sud");
            var o = Ora(a, "Rossi");
            Prog(o, sud, a, D(6, 20));

            var libero = rds.VerificaUscita(o, D(5, 15), b);
            Assert.False(libero.Indisponibile);
            Assert.Equal("Sud", libero.CongregazioneEsterna);
            Assert.Equal(Settings.TROPPE_USCITE_1, rds.VerificaUscita(o, D(6, 5), b).Motivazione);
            rds.AggiornaOratorePreferenze(o, 2, false, D(1, 1), D(1, 1));
            var troppe = rds.VerificaUscita(o, D(5, 15), b);
            Assert.True(troppe.Indisponibile);
            Assert.False(troppe.IndisponibileSecco);
            Assert.Equal(Settings.TROPPE_USCITE_N.Replace("#1", "2"), troppe.Motivazione);
            Assert.True(rds.VerificaUscita(o, D(7, 25), b).Indisponibile);
            Assert.False(rds.VerificaUscita(o, D(8, 25), b).Indisponibile);

            rds.AggiornaCongregazioneEsclusa(o, Escluse(b));
            var esclusa = rds.VerificaUscita(o, D(10, 15), b);
            Assert.True(esclusa.IndisponibileSecco);
            Assert.Equal(Settings.NON_DISPONIBILE.Replace("#1", "Nord"), esclusa.Motivazione);

            rds.AggiornaOratorePreferenze(o, 1, true, D(10, 1), D(10, 31));
            var date = rds.VerificaUscita(o, D(10, 15), sud);
            Assert.True(date.IndisponibileSecco);
            Assert.Equal(Settings.NON_DISPONIBILE_DATA, date.Motivazione);
            Assert.False(rds.VerificaUscita(o, D(11, 15), sud).Indisponibile);
        }

        // Rotation: back to the arriving congregation only after RotazioneNumeroMinimo others, of
        // those the speaker has not excluded.
        [Fact]
        public void VerificaRotazioneRefusesAReturnBeforeTheOthers()
        {
            App.Circoscrizione = new Circoscrizione { Rotazione = true, RotazioneNumeroMinimo = 2 };
            var a = Cong("A");
            var b = Cong("B");
            var c = Cong("C");
            var d = Cong("D");
            var o = Ora(a, "Rossi");
            Func<bool> ko = () => rds.VerificaRotazione(new OratoreData { Oratore = o }, b).Motivazione == Settings.ROTAZIONE_KO;

            Prog(o, b, a, D(1, 10));
            Assert.True(ko());
            Prog(o, c, a, D(2, 10));
            var inD = Prog(o, d, a, D(3, 10));
            Assert.False(ko());
            rds.EliminaProgramma(inD);
            Assert.True(ko());
            rds.AggiornaCongregazioneEsclusa(o, Escluse(d));
            Assert.False(ko());
        }

        // The speakers offered for a talk out: a congregation's own (only its internal ones for a
        // talk at home), or everyone's, never the hidden ones; with an outline, only who gives it.
        [Fact]
        public void ListaOratoriCongregazioneInUscitaPicksTheRightSpeakers()
        {
            var a = Cong("A");
            var b = Cong("B");
            var a1 = Ora(a, "Alfa");
            var a2 = Ora(a, "Beta", interno: true);
            rds.ImpostaVisibilitaOratore(Ora(a, "Gamma"), true);
            var b1 = Ora(b, "Delta");
            var d = Add(new Discorso { DiId = 7, Tema = "Tema" });
            rds.AggiungiDiscorsoOratore(a1, d);

            Assert.Equal(new[] { a1 }, rds.ListaOratoriCongregazioneInUscita(null, a, b));
            Assert.Equal(new[] { a1, a2 }, rds.ListaOratoriCongregazioneInUscita(null, a, a));
            Assert.Equal(new[] { a1, b1 }, rds.ListaOratoriCongregazioneInUscita(null, null, b));
            Assert.Equal(new[] { a1 }, rds.ListaOratoriCongregazioneInUscita(d, null, b));
        }

        // A day's programme: at home by Congregazione, out by CongregazioneEsterna (a plain speaker
        // sees only their own), within 12 hours of the day chosen.
        [Fact]
        public void ListaProgrammaSearchFindsTheDaysTalks()
        {
            var a = Cong("A");
            var b = Cong("B");
            var c = Cong("C");
            var b1 = Ora(b, "Uno");
            var b2 = Ora(b, "Due");
            var p1 = Prog(b1, a, b, D(3, 10));
            var p2 = Prog(b2, c, b, D(3, 10).AddHours(6));
            Prog(b1, a, b, D(3, 12));

            Assert.Equal(new[] { p1 }, rds.ListaProgrammaSearch(a, D(3, 10).AddHours(3), true, false, null));
            Assert.Equal(new[] { p1, p2 }, rds.ListaProgrammaSearch(b, D(3, 10), false, true, null));
            Assert.Equal(new[] { p2 }, rds.ListaProgrammaSearch(b, D(3, 10), false, false, b2));
            Assert.Equal(new[] { p1 }, rds.ListaProgrammaSearch(null, D(3, 10), false, false, null));
        }

        // Deleting a congregation takes with it its speakers and what hangs on them or on it, and
        // leaves no exclusion without its congregation (PreferenzeOratore compares them).
        [Fact]
        public void EliminaCongregazioneRemovesWhatHangsOnIt()
        {
            var a = Cong("A");
            var b = Cong("B");
            var a1 = Ora(a, "Alfa");
            var b1 = Ora(b, "Beta", coord: true);
            var d = Add(new Discorso { DiId = 7, Tema = "Tema" });
            rds.AggiungiDiscorsoOratore(b1, d);
            rds.AggiornaCongregazioneEsclusa(b1, Escluse(a));
            rds.AggiornaCongregazioneEsclusa(a1, Escluse(b));
            rds.AggiornaPrenotazioneEsclusa(Escluse(a, b));
            Prog(b1, a, b, D(3, 10));
            Prog(a1, b, a, D(3, 17));
            var resta = Prog(a1, a, null, D(3, 24));

            rds.EliminaCongregazione(b);

            var realm = rds.vRealmDb;
            Assert.Equal(new[] { a }, realm.All<Congregazione>());
            Assert.Equal(new[] { a1 }, realm.All<Oratore>());
            Assert.Empty(realm.All<OratoreDiscorso>());
            Assert.Empty(realm.All<CongregazioneEsclusa>());
            Assert.Equal(new[] { a }, realm.All<PrenotazioneEsclusa>().Select(pe => pe.Congregazione));
            Assert.Equal(new[] { resta }, realm.All<Programma>());
            Assert.False(rds.ListaCongregazioniEscluse(a1).Contains(new CongregazioneEsclusa { Congregazione = a, Oratore = a1 }));
        }

        // A new speaker gets a login code of its own (never 0, which "Sana Codici" lists), and a new
        // coordinator takes the congregation from the old one.
        [Fact]
        public void InserisciOratoreMakesAUniqueCodeAndANewCoordinator()
        {
            var c = Cong("Centro");
            var o1 = Ora(c, "Rossi", coord: true);
            Assert.Same(o1, c.Coordinatore);
            var o2 = Ora(c, "Bianchi", coord: true);
            Assert.Same(o2, c.Coordinatore);
            Assert.False(o1.IsCoordinatore);
            Assert.True(o2.IsCoordinatore);
            Assert.NotEqual(o1.Codice, o2.Codice);
            Assert.InRange(o1.Codice, 123456789, 987654321);
            Assert.True(rds.EsisteCodice(o2.Codice));
            Assert.Empty(rds.ListaOratoriZero());
        }
    }
}
