/*
 * Wraps a Realm database with the app's scheduling data: congregations, speakers, talks, the talks
 * each speaker holds, scheduled programs and exclusion preferences. LoadRealmAsync opens the
 * synced realm, or LoadRealmLocal opens the default local one, and stores it in vRealmDb; every
 * other method reads that shared instance. LogOut disposes it and sets it to null, so most readers
 * check for null first. Each write method opens its own write transaction and commits it before
 * returning. The availability checks VerificaUscita and VerificaRotazione feed ListaOratoreData,
 * which builds the candidate list shown when a speaker is picked for a date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Com.OneSignal;
using Realms;
using Realms.Exceptions;
using Realms.Logging;
using Realms.Sync;
using Rg.Plugins.Popup.Services;
using Talk.Interfaces;
using Talk.Models;
using Talk.Models.Helper;
using Talk.Utils;
using Xamarin.Essentials;
using Xamarin.Forms;
using static Talk.Models.Congregazione;
using static Talk.Models.Discorso;
using static Talk.Utils.Settings;


namespace Talk.Services {
    /// <summary>
    /// One instance holds one open realm at a time; the static progress reporter and delete flag
    /// are shared by all instances.
    /// </summary>
    public class RealmDataStore {

        /// <summary>
        /// Set by LoadRealmAsync or LoadRealmLocal and set to null by LogOut; methods without a
        /// null guard throw if called while it is null.
        /// </summary>
        public Realms.Realm vRealmDb;
        /// <summary>
        /// Built only on the async path of LoadRealmAsync; the synchronous path and the
        /// DELETE_REALM deletion both reuse whatever this holds.
        /// </summary>
        public SyncConfiguration config;
        /// <summary>
        /// Set to false when a load starts and to true only after the realm opened; timerThreadRun
        /// reads it after its 30 second wait.
        /// </summary>
        public bool IsConnect = false;
        /// <summary>
        /// Set by LogOut so that a pending timeout thread does not report a lost connection after
        /// the user has left.
        /// </summary>
        public bool IsPressExit;

        /// <summary>
        /// Receives progress steps 10 to 100 during LoadRealmAsync; every call goes through ?. so
        /// it may stay unset.
        /// </summary>
        static IProgressReporter ProgressReporter;
        /// <summary>
        /// Set when a sync download failed; the outer catch of LoadRealmAsync then closes the
        /// application so the realm is deleted on the next launch.
        /// </summary>
        static bool DeleteRealm = false;

        public static void SetProgressReporter(IProgressReporter progressReporter) {
            ProgressReporter = progressReporter;
        }

        /// <summary>
        /// Opens the default local realm. Any failure is only written to the console, leaving
        /// vRealmDb unchanged, and in that case LoadRealmCheck is not sent.
        /// </summary>
        public void LoadRealmLocal() {
            try {
                vRealmDb = Realms.Realm.GetInstance();
                System.Console.WriteLine("Realm is located at: " + vRealmDb.Config.DatabasePath);
                // When Settings.DBInstall is set, phone numbers are cleaned by SanaMail before the
                // rest of the app is told the realm is ready.
                if (Settings.DBInstall) {
                    SanaMail();
                }
                MessagingCenter.Send(this, "LoadRealmCheck");
            } catch (Exception e) {
                System.Console.WriteLine(e);
            }
            
        }

        internal void CambiaPassword(Oratore oratore, string password) {
            Realms.Transaction transaction = vRealmDb.BeginWrite();
            oratore.Password = password;
            transaction.Commit();
        }

        /// <summary>
        /// The hymn text loses dots and commas before parsing, so "1.234" becomes 1234. Text that
        /// does not parse, or a null value, makes the parse throw inside the try and stores 0.
        /// </summary>
        internal void ImpostaTemaVisita(Programma programma, string tema, string cantico) {
            Realms.Transaction transaction = vRealmDb.BeginWrite();
            programma.TeamVisita = tema;
            try {
                programma.Cantico = int.Parse(cantico.Replace(".", "").Replace(",", ""));
            } catch (Exception) {
                programma.Cantico = 0;
            }
            transaction.Commit();
        }

        internal void ImpostaCantico(OratoreDiscorso oratoreDiscorso, int cantico) {
            Realms.Transaction transaction = vRealmDb.BeginWrite();
            oratoreDiscorso.Cantico = cantico;
            transaction.Commit();
        }

        /// <summary>
        /// Moves programma1 to a new date and, if given, places programma2 on programma1's old
        /// date. programma2 has to be updated first, because programma1.Data is overwritten on the
        /// next line.
        /// </summary>
        internal void ScambiaProgramma(Programma programma1, DateTimeOffset data, Programma programma2, bool isProvvisorio) {
            Realms.Transaction transaction = vRealmDb.BeginWrite();
            if (programma2 != null) {
                programma2.Data = programma1.Data;
            }               
            programma1.Data = data;
            programma1.IsProvvisorio = isProvvisorio;
            transaction.Commit();
        }

        internal List<CongregazioneEsclusa> ListaCongregazioniEscluse(Oratore oratore) {
            return vRealmDb.All<CongregazioneEsclusa>().Where(ce => ce.Oratore == oratore).ToList();
        }

        internal List<PrenotazioneEsclusa> ListaPrenotazioniEscluse() {
            return vRealmDb.All<PrenotazioneEsclusa>().ToList();
        }

        /// <summary>
        /// An internal search matches the home congregation and an external one matches
        /// CongregazioneEsterna. Both need the exact same date, and only the first match is
        /// returned, or null.
        /// </summary>
        internal Programma CercaProgramma(Congregazione congregazione, bool isInterno, DateTimeOffset data) {
            if (isInterno) {
                var dati = vRealmDb.All<Programma>().Where(p => p.Congregazione == congregazione && p.Data == data);
                if (dati.Count() > 0) {
                    return dati.First();
                }
            } else {
                var dati = vRealmDb.All<Programma>().Where(p => p.CongregazioneEsterna == congregazione && p.Data == data);
                if (dati.Count() > 0) {
                    return dati.First();
                }
            }
            return null;
        }

        internal List<Programma> CercaProgrammiEsterni(Congregazione congregazione, DateTimeOffset data) {
            return vRealmDb.All<Programma>().Where(p => p.CongregazioneEsterna == congregazione && p.Data == data).ToList();
        }

        /// <summary>
        /// Moves the speaker to congregation c and rewrites his programs dated after now. A program
        /// whose home congregation is c becomes a home talk with no external congregation; every
        /// other future program records c as the speaker's external congregation. Past programs
        /// keep their values.
        /// </summary>
        internal void CambiaCongregazione(Oratore oratore, Congregazione c) {
            Realms.Transaction transaction = vRealmDb.BeginWrite();
            oratore.Congregazione = c;
            var dataOggi = ((DateTimeOffset)DateTime.Now);
            foreach (Programma p in vRealmDb.All<Programma>().Where(p => p.Oratore == oratore && p.Data > dataOggi)) {
                if (p.Congregazione != null && p.Congregazione.CoId == c.CoId) {
                    p.CongregazioneEsterna = null;
                } else {
                    p.CongregazioneEsterna = c;
                }
            }
            transaction.Commit();
        }

        /// <summary>
        /// Coordinates are stored only when both are given; if either is null, neither is set.
        /// </summary>
        internal Congregazione InserisciCongregazione(string nome, string indirizzo, string giorno, string ora,double? latitudine, double? longitudine) {
            Realms.Transaction transaction = vRealmDb.BeginWrite();
            Congregazione c = new Congregazione() { Nome = nome, Indirizzo = indirizzo, Giorno = giorno, Ora = ora };
            if (latitudine != null && longitudine != null) {
                c.Latitudine = latitudine.Value;
                c.Longitudine = longitudine.Value;
            }
            vRealmDb.Add(c);
            transaction.Commit();
            return c;
        }

        /// <summary>
        /// Sets the Pdf field of talks 146 to 149, one write transaction per talk. Find returns
        /// null for an id that does not exist, which would make the assignment throw.
        /// </summary>
        private void AppendDisc() {
            Realms.Transaction transaction = vRealmDb.BeginWrite();
            var disc = vRealmDb.Find<Discorso>(146);
            disc.Pdf = "https://files.example/s/146.pdf";
            transaction.Commit();

            transaction = vRealmDb.BeginWrite();
            disc = vRealmDb.Find<Discorso>(147);
            disc.Pdf = "https://files.example/s/147.pdf";
            transaction.Commit();

            transaction = vRealmDb.BeginWrite();
            disc = vRealmDb.Find<Discorso>(148);
            disc.Pdf = "https://files.example/s/148.pdf";
            transaction.Commit();

            transaction = vRealmDb.BeginWrite();
            disc = vRealmDb.Find<Discorso>(149);
            disc.Pdf = "https://files.example/s/149.pdf";
            transaction.Commit();
        }

        /// <summary>
        /// Replaces every booking exclusion: all PrenotazioneEsclusa records are deleted, then one
        /// is added for each congregation not marked Preferita. HaPrenotazione reads this list.
        /// </summary>
        internal void AggiornaPrenotazioneEsclusa(List<PreferenzaCongregazione> list) {
            Realms.Transaction transaction = vRealmDb.BeginWrite();
            vRealmDb.RemoveAll<PrenotazioneEsclusa>();
            foreach (PreferenzaCongregazione pc in list) {
                if (!pc.Preferita) {
                    var pe = new PrenotazioneEsclusa() { Congregazione = pc.Congregazione };
                    vRealmDb.Add(pe);
                }                   
            }
            transaction.Commit();
        }

        /// <summary>
        /// Same replace-all pattern as AggiornaPrenotazioneEsclusa, but limited to one speaker:
        /// only his CongregazioneEsclusa records are removed and rebuilt from the non-preferred
        /// entries.
        /// </summary>
        internal void AggiornaCongregazioneEsclusa(Oratore oratore, List<PreferenzaCongregazione> list) {
            Realms.Transaction transaction = vRealmDb.BeginWrite();
            vRealmDb.RemoveRange(vRealmDb.All<CongregazioneEsclusa>().Where(pc => pc.Oratore == oratore));
            foreach (PreferenzaCongregazione pc in list) {
                if (!pc.Preferita) {
                    var ce = new CongregazioneEsclusa() { Congregazione = pc.Congregazione, Oratore = oratore };
                    vRealmDb.Add(ce);
                }
            }
            transaction.Commit();
        }

        /// <summary>
        /// When indisponibile is false, both unavailability dates are cleared, so VerificaUscita no
        /// longer blocks any date for this speaker.
        /// </summary>
        internal void AggiornaOratorePreferenze(Oratore oratore, int mesi, bool indisponibile, DateTimeOffset dateMin, DateTimeOffset dateMax) {
            Realms.Transaction transaction = vRealmDb.BeginWrite();
            oratore.MesiEsterni = mesi;
            if (indisponibile) {
                oratore.DataMinIndisponibilita = dateMin;
                oratore.DataMaxIndisponibilita = dateMax;
            } else {
                oratore.DataMinIndisponibilita = null;
                oratore.DataMaxIndisponibilita = null;
            }
            transaction.Commit();
        }

        /// <summary>
        /// Any exception during the query is swallowed and turned into null, the same result as
        /// when no talk has that id.
        /// </summary>
        internal Discorso CercaDiscorso(int diId) {
            try {
                var ris = vRealmDb.All<Discorso>().Where(ds => ds.DiId == diId);
                return ris.Count() > 0 ? ris.First() : null;
            } catch (Exception) {
                return null;
            }
        }

        internal void SetPrivacy(Oratore oratore) {
            Realms.Transaction transaction = vRealmDb.BeginWrite();
            oratore.PrivacyOk = true;
            transaction.Commit();
        }

        /// <summary>
        /// True when at least one OratoreDiscorso link joins this speaker and talk.
        /// </summary>
        internal bool OratoreHaDiscorso(Oratore oratore, Discorso d) {
            return vRealmDb.All<OratoreDiscorso>().Where(od => od.Oratore == oratore && od.Discorso == d).Count() > 0;
        }

        /// <summary>
        /// Seeds one congregation, a coordinator speaker linked both ways to it, and one talk, all
        /// in a single write transaction.
        /// </summary>
        private void InstallCong() {
            Realms.Transaction transaction = vRealmDb.BeginWrite();
            Congregazione c = new Congregazione() { CoId = "C1", Nome = "Anagrafica 1" };
            vRealmDb.Add(c);

            Oratore o = new Oratore() { OrId = "ORA0001", Nome = "Mario", Cognome = "Bianchi", Congregazione = c, IsSM = false, IsAnziano = true, IsCoordinatore = true, Mail = "utente@mail.example", Telefono = "5550100100" };
            c.Coordinatore = o;
            vRealmDb.Add(o);

            Discorso d = new Discorso() { DiId = 1, Tema = "Tema lungo di prova per il primo discorso inserito nel programma" };
            vRealmDb.Add(d);

            transaction.Commit();
        }

        /// <summary>
        /// Marking a program as notified removes it from the results of DiscorsoVicino and
        /// DiscorsiVicini, which only return programs with IsNotify false.
        /// </summary>
        public void ImpostaNotificaOk(Programma Programma) {
            Realms.Transaction transaction = vRealmDb.BeginWrite();
            Programma.IsNotify = true;
            transaction.Commit();
        }

        /// <summary>
        /// Turns a provisional program into a confirmed one and records the confirmation time as
        /// the current local time.
        /// </summary>
        public void ConfermaProgramma(Programma Programma) {
            Realms.Transaction transaction = vRealmDb.BeginWrite();
            Programma.IsProvvisorio = false;
            Programma.DataConferma = (DateTimeOffset)DateTime.Now;
            transaction.Commit();
        }

        /// <summary>
        /// Loads the links to a list, then counts only the speakers not marked IsEliminato.
        /// </summary>
        internal int ContaOratoriDiscorso(Discorso discorso) {
            List<OratoreDiscorso> ods = vRealmDb.All<OratoreDiscorso>().Where(od => od.Discorso == discorso).ToList();
            int i = 0;
            foreach (OratoreDiscorso od in ods) {
                if (!od.Oratore.IsEliminato) {
                    i++;
                }
            }
            return i;
        }

        internal int ContaOratori(Congregazione congregazione) {
            return vRealmDb.All<Oratore>().Where(o => o.Congregazione == congregazione && !o.IsEliminato).Count();
        }

        internal int ContaDiscorsi(Oratore oratore) {
            return vRealmDb.All<OratoreDiscorso>().Where(od => od.Oratore == oratore).Count();
        }

        /// <summary>
        /// Picks the highest OrId by string order and returns the next one, padded to four digits.
        /// Example: "ORA0042" gives "0042", then 42, then 43, then "43", padded to "0043", so the
        /// result is "ORA0043". String order finds the true maximum only while all ids keep the
        /// same width.
        /// </summary>
        internal string MaxOrId() {
            var ris = vRealmDb.All<Oratore>().OrderByDescending(d => d.OrId);
            if (ris != null && ris.Count() > 0) {
                // The first three characters are the prefix; a suffix that is not a number makes
                // int.Parse throw out of this method.
                int ProssimoOrId = int.Parse(ris.First().OrId.Substring(3));
                ProssimoOrId++;
                var s = (ProssimoOrId + "") ?? "";
                // The checks run in sequence: after one of them pads, the string is already four
                // characters long, so the later checks no longer match. A five-digit number gets
                // no padding.
                if (s.Length == 1) {
                    s = "000" + s;
                }
                if (s.Length == 2) {
                    s = "00" + s;
                }
                if (s.Length == 3) {
                    s = "0" + s;
                }
                return "ORA" + s;
            } else {
                // With no speakers yet, numbering starts at ORA0001.
                return "ORA0001";
            }          
        }

        /// <summary>
        /// Same scheme as MaxOrId, but only for CoId values that start with "CON", and padded to
        /// three digits. Example: "CON009" becomes 9, then 10, then "010", giving "CON010". A
        /// suffix that does not parse counts as 0, so the result is "CON001".
        /// </summary>
        internal string MaxCoId() {
            var ris = vRealmDb.All<Congregazione>().Where(c => c.CoId.StartsWith("CON", StringComparison.Ordinal)).OrderByDescending(c => c.CoId);
            if (ris != null && ris.Count() > 0) {
                var s = ris.First().CoId.Substring(3);
                var i = 0;
                try {
                    i = int.Parse(s);
                } catch (Exception) {
                    i = 0;
                } 
                i++;
                var r = (i + "") ?? "";
                if (r.Length == 1) {
                    r = "00" + r;
                }
                if (r.Length == 2) {
                    r = "0" + r;
                }
                return "CON" + r;
            } else {
                return "CON001";
            }            
        }

        /// <summary>
        /// Deletes a congregation and all records that point to it, in one write transaction
        /// committed at the end. For each of its speakers, the talk links and exclusions go first;
        /// then the speakers, the booking exclusions, the exclusions naming the congregation, the
        /// programs where it is home or external congregation, and finally the congregation itself.
        /// </summary>
        internal void EliminaCongregazione(Congregazione congregazione) {
            Realms.Transaction transaction = vRealmDb.BeginWrite();
            IQueryable<Oratore> dataO = vRealmDb.All<Oratore>().Where(o => o.Congregazione == congregazione);
            foreach (Oratore oratore in dataO) {
                IQueryable<OratoreDiscorso> dataOD = vRealmDb.All<OratoreDiscorso>().Where(od => od.Oratore == oratore);
                vRealmDb.RemoveRange(dataOD);
                IQueryable<CongregazioneEsclusa> dataCE = vRealmDb.All<CongregazioneEsclusa>().Where(od => od.Oratore == oratore);
                vRealmDb.RemoveRange(dataCE);
            }                
            // The speakers are removed only after the loop, which still needs each speaker to find
            // its dependent records.
            vRealmDb.RemoveRange(dataO);  
            IQueryable<PrenotazioneEsclusa> dataPE = vRealmDb.All<PrenotazioneEsclusa>().Where(pe => pe.Congregazione == congregazione);
            vRealmDb.RemoveRange(dataPE);
            vRealmDb.RemoveRange(vRealmDb.All<CongregazioneEsclusa>().Where(ce => ce.Congregazione == congregazione));
            IQueryable<Programma> dataP = vRealmDb.All<Programma>().Where(p => p.Congregazione == congregazione || p.CongregazioneEsterna == congregazione);
            vRealmDb.RemoveRange(dataP);
            vRealmDb.Remove(congregazione);
            transaction.Commit();
        }

        /// <summary>
        /// A speaker can be deleted only when no program for him is dated after now; past programs
        /// do not block it.
        /// </summary>
        internal bool ControllaEliminabilitaOratore(Oratore oratore) {
            var dataOggi = ((DateTimeOffset)DateTime.Now);
            return vRealmDb.All<Programma>().Where(p => p.Oratore == oratore && p.Data > dataOggi).Count() == 0;
        }

        internal void AggiornaLogin(Oratore oratore) {
            using (Realms.Transaction transaction = vRealmDb.BeginWrite()) {
                oratore.DataUltimoLogin = DateTimeOffset.Now;
                transaction.Commit();
            }
        }

        /// <summary>
        /// Used by InserisciOratore to keep each generated Codice unique among speakers.
        /// </summary>
        internal bool EsisteCodice(int n) {
            var result = vRealmDb.All<Oratore>().Where(o => o.Codice == n);
            if (result != null && result.Count() > 0) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates a speaker with a random login code. Any exception, including a null congregation
        /// when the coordinator flag is set, returns null with nothing committed.
        /// </summary>
        internal Oratore InserisciOratore(Congregazione congregazione, string nome, string cognome, string telefono, string mail, bool isToggleSM, bool isToggleAnziano, bool isToggleCoord, bool isToogleInterno, bool isToggledAssistente) {
            try {
                int rdnum = 0;
                bool stop = false;
                using (RandomNumberGenerator rdn = RandomNumberGenerator.Create()) {
                    byte[] buffer = new byte[4];
                    while (!stop) {
                        rdn.GetBytes(buffer);
                        // Maps four random bytes into 123456789 to 987654320: the unsigned value
                        // modulo 864197532 is added to 123456789. The loop draws again while
                        // EsisteCodice finds the code in use. A generated code is therefore never
                        // 0, which ListaOratoriZero relies on.
                        rdnum = 123456789 + (int)(BitConverter.ToUInt32(buffer, 0) % (987654321 - 123456789));
                        stop = !EsisteCodice(rdnum);
                    }
                }
                using (Realms.Transaction transaction = vRealmDb.BeginWrite()) {
                    Oratore oratore = new Oratore() { Nome = nome, Cognome = cognome, Telefono = telefono, Mail = mail, IsAnziano = isToggleAnziano, IsSM = isToggleSM, IsCoordinatore = isToggleCoord, IsInterno = isToogleInterno, IsAssistente = isToggledAssistente, Congregazione = congregazione, Codice = rdnum };
                    // A congregation has one coordinator: the previous one loses the flag and the
                    // new speaker takes the congregation's Coordinatore link.
                    if (isToggleCoord) {
                        if (congregazione.Coordinatore != null) {
                            congregazione.Coordinatore.IsCoordinatore = false;
                        }
                        oratore.Congregazione.Coordinatore = oratore;
                    }
                    vRealmDb.Add(oratore);
                    transaction.Commit();
                    return oratore;
                }
            } catch (Exception) {
                return null;
            }
        }

        internal void ImpostaRiserva(Oratore oratore, bool isToggled) {
            using (Realms.Transaction transaction = vRealmDb.BeginWrite()) {
                oratore.IsRiserva = isToggled;
                transaction.Commit();
            }
        }

        /// <summary>
        /// True when the congregation has no PrenotazioneEsclusa record, that is, when
        /// AggiornaPrenotazioneEsclusa last saw it as preferred.
        /// </summary>
        internal bool HaPrenotazione(Congregazione congregazione) {
            return vRealmDb.All<PrenotazioneEsclusa>().Where(pe => pe.Congregazione == congregazione).Count() <= 0;
        }

        /// <summary>
        /// Writes the booking settings to the object held in App.Circoscrizione, inside vRealmDb's
        /// write transaction.
        /// </summary>
        internal void ImpostaPrenotazione(bool isToggled, bool isToggledObbligatorio, int n) {
            using (Realms.Transaction transaction = vRealmDb.BeginWrite()) {
                App.Circoscrizione.Prenotazione = isToggled;
                App.Circoscrizione.PrenotazioneObbligatoria = isToggledObbligatorio;
                App.Circoscrizione.GiorniScadenzaPrenotazione = n;
                transaction.Commit();
            }
        }

        /// <summary>
        /// Hides or restores a speaker. In both directions, every program of his dated after now is
        /// deleted first.
        /// </summary>
        internal void ImpostaVisibilitaOratore(Oratore oratore, bool elimina) {
            using (Realms.Transaction transaction = vRealmDb.BeginWrite()) {
                var dataOggi = ((DateTimeOffset)DateTime.Now);
                var programmas = vRealmDb.All<Programma>().Where(p => p.Oratore == oratore && p.Data > dataOggi);
                if (programmas.Count() > 0) {
                    vRealmDb.RemoveRange(programmas);
                }
                oratore.IsEliminato = elimina;
                transaction.Commit();
            }
        }

        /// <summary>
        /// Runs as async void, so callers cannot await it or see its exceptions. The current
        /// partition code is saved before the data is wiped, because App.CodCircoscrizione is
        /// switched to PUBLIC_PARTITION and the realm is reloaded. The matching
        /// CircoscrizioneConfig is then removed from the public realm, if it exists there.
        /// </summary>
        internal async void RemoveApp() {
            var cod = App.CodCircoscrizione;
            using (Realms.Transaction transaction = vRealmDb.BeginWrite()) {
                vRealmDb.RemoveAll();
                transaction.Commit();
            }
            App.CodCircoscrizione = PUBLIC_PARTITION;
            await LoadRealmAsync();
            var circoscrizioneConfig = (from x in vRealmDb.All<CircoscrizioneConfig>() where x.Codice == cod select x).FirstOrDefault();
            if (circoscrizioneConfig == null) {
                return;
            }
            Realms.Transaction transaction2 = vRealmDb.BeginWrite();
            vRealmDb.Remove(circoscrizioneConfig);
            transaction2.Commit();
        }

        /// <summary>
        /// Passing -1 for n changes only the on/off flag and keeps the current minimum number of
        /// congregations.
        /// </summary>
        internal void ImpostaRotazione(bool isToggled, int n) {
            using (Realms.Transaction transaction = vRealmDb.BeginWrite()) {
                App.Circoscrizione.Rotazione = isToggled;
                if (n != -1) {
                    App.Circoscrizione.RotazioneNumeroMinimo = n;
                }
                transaction.Commit();
            }
        }

        internal void SetAppAdmin(Oratore oratore) {
            using (Realms.Transaction transaction = vRealmDb.BeginWrite()) {
                oratore.IsAdmin = true;
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns the live query of speakers with PrivacyOk false; SetPrivacy removes a speaker
        /// from it.
        /// </summary>
        internal IEnumerable<Oratore> OratoriNoPrivacy() {
            return vRealmDb.All<Oratore>().Where(o => o.PrivacyOk == false);
        }

        /// <summary>
        /// Walks the non-deleted speakers in congregation order and returns the first whose OrId
        /// hash, made non-negative, equals the value given. A match on the hash of "C" plus OrId
        /// also sets App.Collaboratore.
        /// </summary>
        internal Oratore CercaOratoreHashOld(int hash)
        {
            if (vRealmDb == null) {
                return null;
            }
            var ris = ListaOratoriOrdinatiCongregazione();
            Congregazione c = null;
            foreach (Oratore o in ris)
            {
                if (Math.Abs(o.OrId.GetHashCode()) == hash)
                {
                    return o;
                }
                else if (Math.Abs(("C" + o.OrId).GetHashCode()) == hash)
                {
                    App.Collaboratore = true;
                    return o;
                }
                else
                {
                    if (c == null || !c.Equals(o.Congregazione))
                    {
                        c = o.Congregazione;                        
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only the speaker's OratoreDiscorso links are removed together with him, in one
        /// transaction.
        /// </summary>
        internal void EliminaOratore(Oratore oratore) {
            using (Realms.Transaction transaction = vRealmDb.BeginWrite()) {
                IQueryable<OratoreDiscorso> dataOD = vRealmDb.All<OratoreDiscorso>().Where(od => od.Oratore == oratore);
                vRealmDb.RemoveRange(dataOD);
                vRealmDb.Remove(oratore);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Login lookup. A speaker matches when both Codice and StrongPassword are equal;
        /// otherwise, a match on the non-negative hash of "C" plus OrId together with a fixed
        /// password literal returns that speaker and sets App.Collaboratore. The first speaker in
        /// ListaOratoriOrdinatiCongregazione order wins, and null means no match.
        /// </summary>
        internal Oratore CercaOratoreHash(int hash, string password) {
            if (vRealmDb == null) {
                return null;
            }
            var ris = ListaOratoriOrdinatiCongregazione();
            Congregazione c = null;
            foreach (Oratore o in ris) {
                if (o.Codice == hash && o.StrongPassword == password) {
                    return o;
                } else if (Math.Abs(("C" + o.OrId).GetHashCode()) == hash && password.Equals("<COLLABORATOR_PASSWORD>")) {
                    App.Collaboratore = true;
                    return o;
                } else {
                    if (c == null || !c.Equals(o.Congregazione)) {
                        c = o.Congregazione;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first non-deleted speaker marked IsAdmin, or null when there is none or no
        /// realm is open.
        /// </summary>
        internal Oratore CercaOratoreAdmin() {
            if (vRealmDb == null) {
                return null;
            }
            var ora = vRealmDb.All<Oratore>().Where(o => o.IsAdmin && !o.IsEliminato);
            if (ora.Count() == 0) {
                return null;
            } else {
                return ora.First();
            }
        }

        /// <summary>
        /// Rotation rule: before going back to congregationArrivo, the speaker must have visited
        /// RotazioneNumeroMinimo other congregations. The candidate set holds all congregations
        /// except his excluded ones, the arrival and his own. His programs are then walked from the
        /// newest back.
        /// </summary>
        internal OratoreData VerificaRotazione(OratoreData od, Congregazione congregazioneArrivo) {
            var cesc = vRealmDb.All<CongregazioneEsclusa>().Where(ce => ce.Oratore == od.Oratore);
            var cs = vRealmDb.All<Congregazione>().ToList();
            foreach (CongregazioneEsclusa ce in cesc) {
                cs.Remove(ce.Congregazione);
            }
            cs.Remove(congregazioneArrivo);
            cs.Remove(od.Oratore.Congregazione);
            var ps = vRealmDb.All<Programma>().Where(p => p.Oratore == od.Oratore).OrderByDescending(p => p.Data);
            int i = 0;
            foreach (Programma p in ps) {
                // Reaching a program at the arrival while candidates remain means he came back too
                // early, so he is marked unavailable with ROTAZIONE_KO. This is not a hard block
                // (IndisponibileSecco is false). Once every candidate has been visited, a return
                // to the arrival no longer blocks.
                if (p.Congregazione != null && p.Congregazione.CoId == congregazioneArrivo.CoId && cs.Count() > 0) {
                    od.Indisponibile = true;
                    od.Motivazione = ROTAZIONE_KO;
                    od.IndisponibileSecco = false;
                    return od;
                } else {
                    // Only the first visit to each candidate counts. Example with a minimum of 2
                    // and programs, newest first, at A, B and then the arrival: A makes i = 1, B
                    // makes i = 2, and the speaker passes before the arrival is reached.
                    if (cs.Remove(p.Congregazione)) {
                        i++;
                        if (i == App.Circoscrizione.RotazioneNumeroMinimo) {
                            return od;
                        }
                    }
                }                
            }
            return od;
        }

        /// <summary>
        /// Checks whether the date falls too close to another program of the speaker, and reports
        /// exclusions and unavailable dates. A speaker may give one talk within a window of
        /// MesiEsterni months, and a value of 0 is treated as 1. Windows are whole calendar months
        /// ending on the last day of each month.
        /// </summary>
        internal OratoreData VerificaUscita(Oratore o, DateTimeOffset dataDiscorso, Congregazione congregazioneArrivo) {
            int mesi = o.MesiEsterni;
            if (mesi == 0) {
                mesi = 1;
            }
            // dataInizio and dataFine frame the calendar month of the proposed talk, for example 1
            // March to 31 March.
            var dataInizio = (DateTimeOffset)new DateTime(dataDiscorso.Year, dataDiscorso.Month, 1);
            var dataFine = dataInizio.AddMonths(1).AddDays(-1);
            // ps holds programs on or after the date, oldest first; psd holds the earlier ones,
            // newest first. Only the first element of each is used.
            var ps = vRealmDb.All<Programma>().Where(p => p.Oratore == o && p.Data >= dataDiscorso).OrderBy(p => p.Data).ToList();
            var psd = vRealmDb.All<Programma>().Where(p => p.Oratore == o && p.Data < dataDiscorso).OrderByDescending(p => p.Data).ToList();
            bool isUscitaAvanti = false;
            bool isUscitaDietro = false;
            Programma last = null;
            if (ps.Count() > 0) {
                last = ps.ElementAt(0);
                // The next program's time is shifted by two hours before its month is taken. It
                // blocks when its month end is earlier than dataFine plus mesi months. Example
                // with the talk on 15 March: with mesi = 1, a program in March blocks (31 Mar < 30
                // Apr) but one in April does not (30 Apr < 30 Apr is false); with mesi = 2, April
                // blocks too (30 Apr < 31 May).
                var dataDiscorso2 = (DateTimeOffset)ps.ElementAt(0).Data.DateTime.AddHours(2);
                var dataInizio2 = (DateTimeOffset)new DateTime(dataDiscorso2.Year , dataDiscorso2.Month, 1);
                var dataFine2 = dataInizio2.AddMonths(1).AddDays(-1);
                isUscitaAvanti = (dataFine2 < dataFine.AddMonths(mesi));
            }
            Programma lastd = null;
            if (psd.Count() > 0) {
                lastd = psd.ElementAt(0);
                var dataDiscorso2d = (DateTimeOffset)psd.ElementAt(0).Data.DateTime.AddHours(2);
                var dataInizio2d = (DateTimeOffset)new DateTime(dataDiscorso2d.Year , dataDiscorso2d.Month, 1);
                var dataFine2d = dataInizio2d.AddMonths(1).AddDays(-1); 
                // Mirror test for the previous program. Example with mesi = 1 and the talk in
                // March: a talk earlier in March blocks (31 Mar < 30 Apr); one in February does
                // not (31 Mar < 28 Mar is false).
                isUscitaDietro = (dataFine < dataFine2d.AddMonths(mesi));
            }
            OratoreData odAvantiIndietro = new OratoreData() { Oratore = o, DataUltimoDiscorso = null, Color = Color.Gray };
            // A congregation the speaker excluded, or a date inside his unavailability range, is a
            // hard block. The outcome, Indisponibile with IndisponibileSecco true, is set before
            // the spacing check and is kept by it.
            if (vRealmDb.All<CongregazioneEsclusa>().Where(ce => ce.Oratore == o && ce.Congregazione == congregazioneArrivo).Count() > 0) {
                odAvantiIndietro.Indisponibile = true;
                odAvantiIndietro.Motivazione = NON_DISPONIBILE.Replace("#1",congregazioneArrivo.Nome);
                odAvantiIndietro.IndisponibileSecco = true;
            } else if (o.DataMinIndisponibilita != null && o.DataMaxIndisponibilita != null && o.DataMinIndisponibilita <= dataDiscorso && dataDiscorso <= o.DataMaxIndisponibilita) {
                odAvantiIndietro.Indisponibile = true;
                odAvantiIndietro.Motivazione = NON_DISPONIBILE_DATA;
                odAvantiIndietro.IndisponibileSecco = true;
            }

            if (isUscitaDietro || isUscitaAvanti) {

                // When both neighbours block, the later program is reported, unless the proposed
                // talk is in the same month as the previous program; then the previous one is
                // reported.
                Programma lastScelto = isUscitaAvanti ? last : lastd;
                if (isUscitaDietro && isUscitaAvanti) {
                    int meseMin = dataDiscorso.Month;
                    int meseMax1 = last.Data.Month;
                    int meseMax2 = lastd.Data.Month;
                    if (meseMin == meseMax2) {
                        lastScelto = lastd;
                    }
                }
                odAvantiIndietro.CongregazioneEsterna = lastScelto.Congregazione == null ? lastScelto.CongregazioneExtra : lastScelto.Congregazione.Nome;
                odAvantiIndietro.DataUltimoDiscorso = lastScelto.Data.DateTime.AddHours(2);
                odAvantiIndietro.Color = Color.Red;
                odAvantiIndietro.MesiEsterni = mesi;
                // The spacing reason is written only when no hard block was found, and it is a
                // soft block (IndisponibileSecco false). The text depends on whether the window is
                // one month or several.
                if (!odAvantiIndietro.Indisponibile) {
                    odAvantiIndietro.Indisponibile = true;
                    odAvantiIndietro.IndisponibileSecco = false;
                    if (mesi == 1) {
                        odAvantiIndietro.Motivazione = TROPPE_USCITE_1;
                    } else {
                        odAvantiIndietro.Motivazione = TROPPE_USCITE_N.Replace("#1",mesi + "");
                    }
                }
                odAvantiIndietro.Discorso = lastScelto.Discorso;
            } else if (lastd != null || last != null) {
                Programma lastScelto = last != null ? last : lastd;
                odAvantiIndietro.CongregazioneEsterna = lastScelto.Congregazione == null ? lastScelto.CongregazioneExtra : lastScelto.Congregazione.Nome;
                odAvantiIndietro.Congregazione = lastScelto.Congregazione;
                odAvantiIndietro.DataUltimoDiscorso = lastScelto.Data.DateTime.AddHours(2);
                odAvantiIndietro.MesiEsterni = mesi;
                odAvantiIndietro.Discorso = lastScelto.Discorso;
            }
            return odAvantiIndietro;
        }

        /// <summary>
        /// Nominativo and Numero are copied from the speaker and the talk so that the link can be
        /// sorted by Numero, as in ListaDiscorsiOratore, without following the talk reference.
        /// </summary>
        internal void AggiungiDiscorsoOratore(Oratore oratore, Discorso discorso) {
            using (Realms.Transaction transaction = vRealmDb.BeginWrite()) {
                vRealmDb.Add(new OratoreDiscorso() { Oratore = oratore, Discorso = discorso, Nominativo = oratore.Nominativo, Numero = discorso.DiId });
                transaction.Commit();
            }
        }

        void RemoveAll() {
            using (Realms.Transaction transaction = vRealmDb.BeginWrite()) {
                transaction.Commit();
            }
        }

        /// <summary>
        /// Finds the speaker's latest program whose home congregation is c and copies its date,
        /// talk, rating and notes. With no such program, an empty OratoreData is returned.
        /// </summary>
        internal OratoreData DataUltimoDiscorso(Oratore o, Congregazione c) {
            var oUltimoDiscorso = new OratoreData();
            var discorsi = vRealmDb.All<Programma>().Where(p => p.Oratore == o && p.Congregazione == c).OrderByDescending(p => p.Data);
            if (discorsi.Count() > 0) {
                var ultimoDiscorso = discorsi.First();
                var dataOra = ultimoDiscorso.Data.DateTime;
                oUltimoDiscorso.DataUltimoDiscorsoInterno = dataOra;
                oUltimoDiscorso.DiscorsoInterno = ultimoDiscorso.Discorso;
                oUltimoDiscorso.ValutazioneInterna = ultimoDiscorso.Valutazione;
                oUltimoDiscorso.Note = ultimoDiscorso.Note;
            }
            return oUltimoDiscorso;
        }

        void SanaMail() {
            using (Realms.Transaction transaction = vRealmDb.BeginWrite()) {
                foreach(Oratore o in ListaOratori()) {
                    if (o.Telefono != null && o.Telefono.Contains("@")) {
                        string s = o.Telefono;
                        s = s.Remove(0, 1);
                        o.Telefono = s;
                    }
                }
                transaction.Commit();
            }
        }

        internal void EliminaDiscorsoDaOratore(OratoreDiscorso od) {
            using (Realms.Transaction transaction = vRealmDb.BeginWrite()) {
                vRealmDb.Remove(od);
                transaction.Commit();
            }
        }

        internal void EliminaProgramma(Programma p) {
            using (Realms.Transaction transaction = vRealmDb.BeginWrite()) {
                vRealmDb.Remove(p);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Counts the speaker's programs with this talk inside the window from
        /// MESI_VALUTAZIONE_INDIETRO months before now to MESI_VALUTAZIONE_AVANTI months after.
        /// </summary>
        internal int ValutazioneDiscorso(Oratore o, Discorso d) {
            DateTimeOffset dateTimeMin = (DateTimeOffset)DateTime.Now.AddMonths(-MESI_VALUTAZIONE_INDIETRO);
            DateTimeOffset dateTimeMax = (DateTimeOffset)DateTime.Now.AddMonths(MESI_VALUTAZIONE_AVANTI);
            var result = vRealmDb.All<Programma>().Where(p => p.Oratore == o && p.Discorso == d && p.Data >= dateTimeMin && p.Data <= dateTimeMax);
            return result.Count();
        }

        /// <summary>
        /// Temporary talks never have a last date; for others, the newest program with this talk at
        /// the congregation is returned, or null.
        /// </summary>
        internal Programma DataUltimoDiscorsoNumero(Discorso discorso, Congregazione congregazione) {
            if (discorso.IsTemp) {
                return null;
            }
            var discorsi = vRealmDb.All<Programma>().Where(p => p.Discorso == discorso && p.Congregazione == congregazione).OrderByDescending(p => p.Data);
            if (discorsi.Count() > 0) {
                return discorsi.First();
            }
            return null;
        }

        /// <summary>
        /// Next program of the same home congregation after the given program's date, or null when
        /// it is the last one.
        /// </summary>
        internal Programma ProgrammaSuccessivo(Programma programma) {
            var programmi = vRealmDb.All<Programma>().Where(p => p.Congregazione == programma.Congregazione && p.Data > programma.Data).OrderBy(p => p.Data);
            if (programmi.Count() > 0) {
                return programmi.First();
            } else {
                return null;
            }
        }

        /// <summary>
        /// With no realm open, an empty list is returned rather than null. With no congregation,
        /// all programs are returned. Non-coordinators see only their own external programs.
        /// </summary>
        public IEnumerable<Programma> ListaDateSearch(Congregazione Congregazione, bool IsInterno, bool IsCoordinatore, Oratore oratore) {
            List<Programma> ris = new List<Programma>();
            if (vRealmDb == null) {
                return ris;
            }
            if (Congregazione == null) {
                return vRealmDb.All<Programma>();
            }
            if (IsInterno) {
                return vRealmDb.All<Programma>().Where(p => p.Congregazione == Congregazione);
            } else {
                if (IsCoordinatore) {
                    return vRealmDb.All<Programma>().Where(p => p.CongregazioneEsterna == Congregazione);
                } else {
                    return vRealmDb.All<Programma>().Where(p => p.CongregazioneEsterna == Congregazione && p.Oratore == oratore);
                }
            }
        }

        /// <summary>
        /// Updates a speaker's fields and keeps the coordinator link consistent. Becoming
        /// coordinator demotes any other coordinator of the congregation to assistant. Losing the
        /// flag clears the congregation's link only if it pointed at this speaker. Any exception,
        /// such as a speaker with no congregation, returns false, and the using block disposes the
        /// uncommitted transaction.
        /// </summary>
        internal bool AggiornaOratore(Oratore Oratore, string Nome, string Cognome, string Telefono, string Mail, bool SM, bool Anziano, bool Coordinatore, bool Interno, bool Assistente) {
            try {
                using (Realms.Transaction transaction = vRealmDb.BeginWrite()) {
                    Oratore.Nome = Nome;
                    Oratore.Cognome = Cognome;
                    Oratore.Telefono = Telefono;
                    Oratore.Mail = Mail;
                    Oratore.IsAnziano = Anziano;
                    Oratore.IsSM = SM;
                    Oratore.IsInterno = Interno;
                    Oratore.IsCoordinatore = Coordinatore;
                    Oratore.IsAssistente = Assistente;
                    if (Coordinatore) {
                        if (Oratore.Congregazione.Coordinatore != null && !Oratore.Congregazione.Coordinatore.OrId.Equals(Oratore.OrId)) {
                            Oratore.Congregazione.Coordinatore.IsCoordinatore = false;
                            Oratore.Congregazione.Coordinatore.IsAssistente = true;
                        }
                        Oratore.Congregazione.Coordinatore = Oratore;
                    } else {
                        if (Oratore.Congregazione.Coordinatore != null && Oratore.Congregazione.Coordinatore.OrId.Equals(Oratore.OrId)) {
                            Oratore.Congregazione.Coordinatore = null;
                        }
                    }
                    transaction.Commit();
                }
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// With Futuri set, the lower bound is now minus one day, so programs from the last 24
        /// hours are still listed. Results are newest first; null means no realm is open.
        /// </summary>
        internal System.Collections.IEnumerable ListaProgrammaOratore(Oratore oratore, bool Futuri) {
            if (vRealmDb == null) {
                return null;
            }
            if (Futuri) {
                var dataIeri = (DateTimeOffset)DateTime.Now.AddDays(-1);
                return vRealmDb.All<Programma>().Where(p => p.Oratore == oratore && p.Data > dataIeri).OrderByDescending(p => p.Data);
            } else {
                return vRealmDb.All<Programma>().Where(p => p.Oratore == oratore).OrderByDescending(p => p.Data);
            }
        }

        /// <summary>
        /// Earliest program of the speaker not yet notified and dated before now plus seven days.
        /// There is no lower bound, so an overdue program that was never notified is returned
        /// first.
        /// </summary>
        public Programma DiscorsoVicino(Oratore Oratore) {
            DateTimeOffset dataConfronto = (DateTimeOffset)DateTime.Now.AddDays(7);
            var programmiVicini = vRealmDb.All<Programma>().Where(p => p.Oratore == Oratore && p.IsNotify == false && p.Data < dataConfronto).OrderBy(p => p.Data);
            if (programmiVicini != null && programmiVicini.Count() > 0) {
                return programmiVicini.First();
            }
            return null;
        }

        /// <summary>
        /// Returns the first Circoscrizione record in the realm, or null when there is none or no
        /// realm is open.
        /// </summary>
        public Circoscrizione Circoscrizione() {
            if(vRealmDb==null) {
                return null;
            }
            var queryCir = vRealmDb.All<Circoscrizione>();
            if (queryCir.Count() == 0) {
                return null;
            }
            return queryCir.First();
        }


        /// <summary>
        /// First throws when no talk has the id DISCORSO_DA_STABILIRE; that case becomes null.
        /// </summary>
        public Discorso DiscorsoDaStabilire() {
            Discorso result = null;
            try {
                result = vRealmDb.All<Discorso>().Where(d => d.DiId == DISCORSO_DA_STABILIRE).First();
            } catch (Exception) {
                return null;
            }
            return result;
        }

        /// <summary>
        /// Unlike DiscorsoVicino, covers all speakers and only dates strictly between now and seven
        /// days ahead.
        /// </summary>
        public IEnumerable<Programma> DiscorsiVicini() {
            DateTimeOffset dataConfronto = (DateTimeOffset)DateTime.Now.AddDays(7);
            DateTimeOffset dataOggi = (DateTimeOffset)DateTime.Now;
            var programmiVicini = vRealmDb.All<Programma>().Where(p => p.IsNotify == false && p.Data>dataOggi && p.Data < dataConfronto).OrderBy(p => p.Data);
            return programmiVicini;
        }

        /// <summary>
        /// Provisional programs where the congregation is the external one, from the last 24 hours
        /// onward, newest first.
        /// </summary>
        internal System.Collections.IEnumerable ListaPrenotazioniEsterne(Congregazione congregazione) {
            if (vRealmDb == null) {
                return null;
            }
            var dataIeri = (DateTimeOffset)DateTime.Now.AddDays(-1);
            return vRealmDb.All<Programma>().Where(p => p.CongregazioneEsterna == congregazione && p.IsProvvisorio && p.Data > dataIeri).OrderByDescending(p => p.Data); 
        }

        /// <summary>
        /// Any exception returns false. The transaction is not wrapped in a using block, so it is
        /// not disposed on that path.
        /// </summary>
        public bool AggiornaCongregazione(Congregazione Congregazione, string Nome, string Indirizzo, string Giorno, string Ora, string Video) {
            try {
                var transaction = vRealmDb.BeginWrite();
                Congregazione.Nome = Nome;
                Congregazione.Indirizzo = Indirizzo;
                Congregazione.Giorno = Giorno;
                Congregazione.Ora = Ora;
                Congregazione.Video = Video;
                transaction.Commit();
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Unlike InserisciCongregazione, null coordinates are written as they are, clearing any
        /// stored position.
        /// </summary>
        public bool AggiornaCongregazioneFull(Congregazione Congregazione, string Nome, string Indirizzo, string Giorno, string Ora, double? Latitudine, double? Longitudine) {
            try {
                var transaction = vRealmDb.BeginWrite();
                Congregazione.Nome = Nome;
                Congregazione.Indirizzo = Indirizzo;
                Congregazione.Giorno = Giorno;
                Congregazione.Ora = Ora;
                Congregazione.Latitudine = Latitudine;
                Congregazione.Longitudine = Longitudine;
                transaction.Commit();
                return true;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Body of the timeout thread started by LoadRealmAsync. It waits 30 seconds, then reports
        /// LoadRealmNOConnect on the main thread only if the load has not succeeded and LogOut was
        /// not called meanwhile.
        /// </summary>
        public void timerThreadRun() {
            IsPressExit = false;
            Thread.Sleep(TimeSpan.FromSeconds(30));
            if (!IsConnect && !IsPressExit) { 
                Device.BeginInvokeOnMainThread(() => {
                    MessagingCenter.Send(this, "LoadRealmNOConnect");
                });
            }
        }

        /// <summary>
        /// A failure while disposing is only logged. The instance is then left with no realm, and
        /// IsPressExit stops a pending timeout from reporting.
        /// </summary>
        public void LogOut() {
            if (vRealmDb != null) {
                try {
                    vRealmDb.Dispose();
                } catch (Exception e) {
                    System.Console.WriteLine(e);
                }
            }            
            IsPressExit = true;
            vRealmDb = null;
            IsConnect = false;
        }

        /// <summary>
        /// Opens the realm with the existing config field and no login, so an earlier
        /// LoadRealmAsync(true) must have set it.
        /// </summary>
        public async Task LoadRealmSync() {
            await LoadRealmAsync(false);
        }
        /// <summary>
        /// Opens the synced realm for App.CodCircoscrizione, reporting progress and results through
        /// MessagingCenter: LoadRealmCheck on success, LoadRealmKO and LoadRealmNOConnect on
        /// failure. Without internet access, it reports failure without trying.
        /// </summary>
        public async Task LoadRealmAsync(bool isAsync = true) {
            if (Connectivity.NetworkAccess == NetworkAccess.Internet) {
                try {                    
                    IsConnect = false;
                    // The timeout thread runs next to the load and is aborted on every success
                    // path and on the version-check exit.
                    Thread timeOutThread = new Thread(new ThreadStart(timerThreadRun));
                    timeOutThread.Start();
                    if (isAsync) {
                        if (Settings.IsTest) {
                            await App.TalkRealmAppTest();
                        } else {
                            await App.TalkRealmApp();
                        }
                        ProgressReporter?.SendProgress(10);
                        // If initializing the app produced App.MessaggioErrore, the load stops
                        // here and CheckVersion is sent instead of any realm message.
                        if (App.MessaggioErrore != null) {
                            timeOutThread.Abort();
                            MessagingCenter.Send(this, "CheckVersion");
                            return;
                        }
                        var myAppConfig = new AppConfiguration(App.RealmApp) { MetadataPersistenceMode = MetadataPersistenceMode.NotEncrypted };
                        ProgressReporter?.SendProgress(20);
                        var realmApp = Realms.Sync.App.Create(myAppConfig);
                        ProgressReporter?.SendProgress(30);
                        var user = await realmApp.LogInAsync(Realms.Sync.Credentials.EmailPassword("<REALM_USER_EMAIL>", "<REALM_USER_PASSWORD>"));
                        ProgressReporter?.SendProgress(40);
                        // The partition is App.CodCircoscrizione, which RemoveApp switches to
                        // PUBLIC_PARTITION before reloading.
                        config = new Realms.Sync.SyncConfiguration(App.CodCircoscrizione, user);
                    }                                        
                    ProgressReporter?.SendProgress(50);
                    if (isAsync) {
                        try {
                            // DELETE_REALM is a persisted flag left by an earlier failed download.
                            // The local file is deleted before opening, and the flag is cleared
                            // only after the open succeeds, so a failed attempt keeps it for the
                            // next try.
                            if(Application.Current.Properties.ContainsKey("DELETE_REALM")) {
                                Realms.Realm.DeleteRealm(config);
                            }
                            this.vRealmDb = await Realms.Realm.GetInstanceAsync(config);
                            if (Application.Current.Properties.ContainsKey("DELETE_REALM")) {
                                Application.Current.Properties.Remove("DELETE_REALM");
                            }
                            ProgressReporter?.SendProgress(100);
                            timeOutThread.Abort();
                        }
                        catch(RealmException re) {
                            // A RealmException whose inner message contains "DOWNLOAD", compared
                            // in upper case, sets the persisted flag and DeleteRealm before it is
                            // rethrown to the outer catch.
                            if (re.InnerException != null && re.InnerException.Message.ToUpper().Contains("DOWNLOAD")) {
                                Application.Current.Properties["DELETE_REALM"] = "S";
                                await Application.Current.SavePropertiesAsync();
                                DeleteRealm = true;
                            }
                            Console.WriteLine("Errore realm:" + config.DatabasePath);
                            throw  (re);
                        }                        
                    } else {
                        this.vRealmDb = Realms.Realm.GetInstance(config);
                        ProgressReporter?.SendProgress(100);
                        timeOutThread.Abort();
                    }
                    IsConnect = true;
                    System.Console.WriteLine("Realm App is:" + App.RealmApp);
                    System.Console.WriteLine("Realm is located at: " + vRealmDb.Config.DatabasePath);
                    MessagingCenter.Send(this, "LoadRealmCheck");
                } catch (Exception e) {
                    // After a failed download the application is closed, so that the next launch
                    // deletes the realm through the persisted flag.
                    if (DeleteRealm) {
                        DependencyService.Get<ICloseApplication>()?.closeApplication();
                    }
                    // The error text is sent as OneSignal tags and logged. Then any open popup is
                    // closed, ignoring a failure to do so, before the failure messages are sent.
                    OneSignal.Current.SendTag("Errore", e.Message);
                    System.Console.WriteLine(e.Message);
                    if (e.InnerException != null) {
                        OneSignal.Current.SendTag("Errore Inner", e.InnerException.Message);
                        System.Console.WriteLine(e.InnerException.Message);
                    }
                    try {
                        await PopupNavigation.Instance.PopAsync(true);
                    } catch(Exception ) {                        
                    }
                    MessagingCenter.Send(this, "LoadRealmKO");
                    MessagingCenter.Send(this, "LoadRealmNOConnect");
                }
            } else {
                MessagingCenter.Send(this, "LoadRealmKO");
                MessagingCenter.Send(this, "LoadRealmNOConnect");
            }
        }

        internal void ImpostaCalendario(Programma programma) {
            Realms.Transaction transaction = vRealmDb.BeginWrite();
            programma.IsCalendar = true;
            transaction.Commit();
        }

        /// <summary>
        /// A filter that parses as an integer also matches the talk with that id; otherwise iFiltro
        /// stays 0. The theme test is a case-insensitive substring match, temporary talks are
        /// excluded, and results are sorted by id.
        /// </summary>
        public IQueryable<Discorso> ListaDiscorsiSearch(string filtro) {
            int iFiltro = 0;
            try {
                iFiltro = Int32.Parse(filtro);
            } catch {

            }
            if (vRealmDb == null) {
                return null;
            }
            return vRealmDb.All<Discorso>().Where(d => !d.IsTemp && (d.Tema.Contains(filtro, StringComparison.OrdinalIgnoreCase) || d.DiId == iFiltro)).OrderBy(d => d.DiId);
        }

        /// <summary>
        /// Runs one query per talk, keeping the talks that are neither temporary nor hidden
        /// (IsOscurato) and that the speaker has no OratoreDiscorso link for.
        /// </summary>
        internal List<Discorso> ListaDiscorsiMancanti(Oratore o) {
            if (vRealmDb == null) {
                return null;
            }
            List<Discorso> mancanti = new List<Discorso>();
            var result = vRealmDb.All<Discorso>().Where(d => !d.IsTemp&&!d.IsOscurato).OrderBy(d => d.DiId);

            foreach(Discorso d in result) {
                if(vRealmDb.All<OratoreDiscorso>().Where(od => od.Oratore == o && od.Discorso == d).Count()==0) {
                    mancanti.Add(d);
                }
            }

            return mancanti;
        }

        /// <summary>
        /// The filter is split on spaces and only the first three words are used; missing ones
        /// become empty strings. Each word has to appear in the surname or the name, ignoring case,
        /// and deleted speakers are left out.
        /// </summary>
        public IQueryable<Oratore> ListaOratoriSearch(string filtro) {
            string[] parole = filtro.Split(' ');
            string filtro0 = parole.Length > 0 ? parole[0] : "";
            string filtro1 = parole.Length > 1 ? parole[1] : "";
            string filtro2 = parole.Length > 2 ? parole[2] : "";
            if(vRealmDb==null) {
                return null;
            }
            return vRealmDb.All<Oratore>()
                .Where(o => !o.IsEliminato && (o.Cognome.Contains(filtro0, StringComparison.OrdinalIgnoreCase) || o.Nome.Contains(filtro0, StringComparison.OrdinalIgnoreCase))
                && (o.Cognome.Contains(filtro1, StringComparison.OrdinalIgnoreCase) || o.Nome.Contains(filtro1, StringComparison.OrdinalIgnoreCase))
                && (o.Cognome.Contains(filtro2, StringComparison.OrdinalIgnoreCase) || o.Nome.Contains(filtro2, StringComparison.OrdinalIgnoreCase))
                ).OrderBy(o => o.Cognome).ThenBy(o => o.Nome);
        }

        /// <summary>
        /// With a congregation, programs are loaded to a list and matched in memory within 12 hours
        /// either side of Data. Example: Data on Sunday at 10:00 matches a program on Sunday at
        /// 18:00, since 06:00 &lt;= 10:00 &lt;= Monday 06:00. Without a congregation, the date has
        /// to match exactly.
        /// </summary>
        public IEnumerable<Programma> ListaProgrammaSearch(Congregazione Congregazione, DateTimeOffset? Data, bool interni, bool isCoordinatore, Oratore oratore) {
            if (vRealmDb == null) {
                return null;
            }
            if (Congregazione == null) {
                return vRealmDb.All<Programma>().Where(p => p.Data == Data);
            }
            else {
                if (interni) {
                    List<Programma> ris1 = vRealmDb.All<Programma>().Where(p => p.Congregazione == Congregazione).ToList();
                    List<Programma> result = ris1.Where(p => p.Data.AddHours(-12) <= Data && Data <=p.Data.AddHours(12)).ToList();
                    return result;
                } else {
                    if (isCoordinatore) {
                        List<Programma> ris1 = vRealmDb.All<Programma>().Where(p => p.CongregazioneEsterna == Congregazione).ToList();
                        List<Programma> result = ris1.Where(p => p.Data.AddHours(-12) <= Data && Data <= p.Data.AddHours(12)).ToList();
                        return result;
                    } else {
                        List<Programma> ris1 = vRealmDb.All<Programma>().Where(p => p.CongregazioneEsterna == Congregazione).ToList();
                        // Non-coordinators get only their own programs, compared by OrId; programs
                        // with no speaker are skipped.
                        List<Programma> result = ris1.Where(p => p.Data.AddHours(-12) <= Data && Data <= p.Data.AddHours(12) && p.Oratore!=null && p.Oratore.OrId == oratore.OrId).ToList();
                        return result;
                    }
                    
                }
            }
        }

        /// <summary>
        /// Programs from Data onward, oldest first. For external lists, a given speaker selects his
        /// programs at any congregation and the congregation argument is ignored.
        /// </summary>
        public IQueryable<Programma> ListaProgrammaPdf(Congregazione Congregazione, DateTimeOffset? Data, bool interni, Oratore oratore) {
            if (vRealmDb == null) {
                return null;
            }
            if (interni) {
                return vRealmDb.All<Programma>().Where(p => p.Congregazione == Congregazione && p.Data >= Data).OrderBy(p => p.Data);
            } else {
                if (oratore != null) {
                    return vRealmDb.All<Programma>().Where(p => p.Data >= Data && p.Oratore == oratore).OrderBy(p => p.Data);
                } else {
                    return vRealmDb.All<Programma>().Where(p => p.CongregazioneEsterna == Congregazione && p.Data >= Data).OrderBy(p => p.Data);
                }
            }
        }
        
        /// <summary>
        /// Writes congregations and talks as text to the console, each block starting with the
        /// header of its type.
        /// </summary>
        public void Export() {
            var result = vRealmDb.All<Congregazione>();
            string s = "\n" + Congregazione.Header();
            foreach (Congregazione c in result) {
                s = s + c + "\n";
                
            }
            System.Console.WriteLine(s);
            var resultD = vRealmDb.All<Discorso>();
            s = "\n" + Discorso.Header() + "\n";
            foreach (Discorso d in resultD) {
                s = s + d.ToExport() + "\n";
            }
            System.Console.WriteLine(s);
        }

        public IQueryable<OratoreDiscorso> ListaDiscorsiOratore(Oratore oratore) {
            if (vRealmDb == null) {
                return null;
            }
            return vRealmDb.All<OratoreDiscorso>().Where(od => od.Oratore == oratore).OrderBy(od => od.Numero);
        }

        /// <summary>
        /// Same order as ListaDiscorsiOratore, filtered in memory to the talks not marked
        /// IsOscurato.
        /// </summary>
        public List<OratoreDiscorso> ListaDiscorsiOratoreNonOscurati(Oratore oratore) {
            if (vRealmDb == null) {
                return null;
            }
            var ods = vRealmDb.All<OratoreDiscorso>().Where(od => od.Oratore == oratore).OrderBy(od => od.Numero);
            List<OratoreDiscorso> ris = new List<OratoreDiscorso>();
            foreach (OratoreDiscorso od in ods) {
                if (!od.Discorso.IsOscurato) {
                    ris.Add(od);
                }
            }
            return ris;
        }

        public List<Discorso> ListaDiscorsiPerOratore(Oratore oratore) {
            if (vRealmDb == null) {
                return null;
            }
            List<OratoreDiscorso> ods = ListaDiscorsiOratoreNonOscurati(oratore);
            List<Discorso> ris = new List<Discorso>();
            foreach (OratoreDiscorso od in ods) {
                ris.Add(od.Discorso);
            }
            return ris;
        }

        public IQueryable<Congregazione> ListaCongregazioni() {
            if (vRealmDb == null) {
                return null;
            }
            return vRealmDb.All<Congregazione>().OrderBy(c => c.Nome);
        }

        public List<Congregazione> ListaCongregazioniList() {
            if (vRealmDb == null) {
                return null;
            }
            return vRealmDb.All<Congregazione>().OrderBy(c => c.Nome).ToList();
        }

        public IQueryable<Oratore> ListaOratoriCongregazione(Congregazione congregazione) {
            if (vRealmDb == null) {
                return null;
            }
            return vRealmDb.All<Oratore>().Where(o => !o.IsEliminato && o.Congregazione == congregazione).OrderBy(o => o.Cognome).ThenBy(o => o.Nome);
        }

        public IQueryable<Oratore> ListaOratoriEliminatiCongregazione(Congregazione congregazione) {
            if (vRealmDb == null) {
                return null;
            }
            return vRealmDb.All<Oratore>().Where(o => o.IsEliminato && o.Congregazione == congregazione).OrderBy(o => o.Cognome).ThenBy(o => o.Nome);
        }

        /// <summary>
        /// Candidate speakers for a talk. With no home congregation: non-internal speakers of other
        /// congregations plus all speakers of the arrival. When home equals arrival: only home
        /// speakers. Otherwise: only the non-internal speakers of the home congregation. Deleted
        /// speakers are always left out.
        /// </summary>
        public List<Oratore> ListaOratoriCongregazioneInUscita(Discorso discorso, Congregazione congregazioneAppartenenza, Congregazione congregazioneArrivo) {
            if (vRealmDb == null) {
                return null;
            }         
            List<Oratore> oratoriGiaInLista = new List<Oratore>();
            if (discorso != null) {
                foreach (OratoreDiscorso od in vRealmDb.All<OratoreDiscorso>().Where(od => od.Discorso == discorso).ToList()) {
                    if (!od.Oratore.IsEliminato) {
                        oratoriGiaInLista.Add(od.Oratore);
                    }
                }
                oratoriGiaInLista = oratoriGiaInLista.OrderBy(o => o.Cognome).ThenBy(o => o.Nome).ToList();
            }
            IQueryable<Oratore> oratoriEsterni;
            IQueryable<Oratore> oratoriInterni;
            List<Oratore> listaEsterni;
            List<Oratore> listaInterni;
            if (congregazioneAppartenenza == null) {
                listaEsterni = vRealmDb.All<Oratore>().Where(o => !o.IsEliminato && !o.IsInterno && o.Congregazione != congregazioneArrivo).ToList();
                listaInterni = vRealmDb.All<Oratore>().Where(o => !o.IsEliminato && o.Congregazione == congregazioneArrivo).ToList();
                // The lists are read into memory and wrapped with AsQueryable, so Union, ordering
                // and Intersect run on in-memory lists.
                oratoriEsterni = listaEsterni.AsQueryable();
                oratoriInterni = listaInterni.AsQueryable();
            } else {
                if (congregazioneArrivo != null && congregazioneArrivo.CoId == congregazioneAppartenenza.CoId) {
                    //devo far vedere solo gli interni
                    listaEsterni = new List<Oratore>();
                    listaInterni = vRealmDb.All<Oratore>().Where(o => !o.IsEliminato && o.Congregazione == congregazioneAppartenenza).ToList();
                    oratoriEsterni = listaEsterni.AsQueryable();
                    oratoriInterni = listaInterni.AsQueryable();
                } else {
                    listaEsterni = vRealmDb.All<Oratore>().Where(o => !o.IsEliminato && !o.IsInterno && o.Congregazione == congregazioneAppartenenza).ToList();
                    oratoriEsterni = listaEsterni.AsQueryable();
                    oratoriInterni = new List<Oratore>().AsQueryable();
                }
            }
            var ris = oratoriEsterni.Union(oratoriInterni).OrderBy(o => o.Cognome).ThenBy(o => o.Nome).ToList();
            if (discorso != null) {
                // With a talk given, the candidates are narrowed to the non-deleted speakers who
                // hold it, compared with IOratoreComparer.
                ris = ris.Intersect(oratoriGiaInLista, new IOratoreComparer()).ToList();
            }
            return ris;
        }

        public List<OratoreDiscorso> ListaOratoriDiscorso(Discorso discorso) {
            if (vRealmDb == null) {
                return null;
            }
            var oratori = vRealmDb.All<OratoreDiscorso>().Where(od => od.Discorso == discorso).OrderBy(od => od.Oratore.Cognome).ThenBy(od => od.Oratore.Nome);
            List<OratoreDiscorso> ods = new List<OratoreDiscorso>();
            foreach (OratoreDiscorso od in oratori) {
                if (!od.Oratore.IsEliminato) {
                    ods.Add(od);
                }
            }
            return ods;
        }

        /// <summary>
        /// First throws when the speaker has no link to this talk. ListaOratoreData calls it only
        /// for candidates already narrowed to holders of the talk.
        /// </summary>
        public OratoreDiscorso TrovaOratoreDiscorso(Oratore oratore, Discorso discorso) {
            return vRealmDb.All<OratoreDiscorso>().Where(odi => odi.Oratore == oratore && odi.Discorso == discorso).First();
        }

        /// <summary>
        /// Builds one OratoreData per candidate from ListaOratoriCongregazioneInUscita, read
        /// through App.realmDataStore. It merges the last internal talk from DataUltimoDiscorso
        /// into the spacing result of VerificaUscita, applies the rotation check, and filters the
        /// result by availability and by reserve status.
        /// </summary>
        public List<OratoreData> ListaOratoreData(Discorso discorso, DateTimeOffset data, Congregazione congregazioneAppartenenza, Congregazione congregazioneArrivo, bool soloDisponibili, bool soloRiserva = false) {
            List<OratoreData> ris = new List<OratoreData>();
            foreach (Oratore o in App.realmDataStore.ListaOratoriCongregazioneInUscita(discorso, congregazioneAppartenenza, congregazioneArrivo)) {
                OratoreData uod = DataUltimoDiscorso(o, congregazioneArrivo);
                // The last internal talk's time is shifted by two hours, the same shift
                // VerificaUscita applies to program dates.
                DateTime? dataUltimoInterno = uod.DataUltimoDiscorsoInterno?.AddHours(2);
                OratoreData ovd = VerificaUscita(o, data, congregazioneArrivo);
                ovd.Congregazione = congregazioneArrivo;
                ovd.DataUltimoDiscorsoInterno = dataUltimoInterno;
                ovd.ValutazioneInterna = uod.ValutazioneInterna;
                ovd.Note = uod.Note;
                ovd.DiscorsoInterno = uod.DiscorsoInterno;
                // Rotation is checked only for speakers not already unavailable, only while
                // rotation is enabled, only for non-internal speakers, and only when the arrival
                // is not the speaker's home congregation.
                if (!ovd.Indisponibile && App.Circoscrizione.Rotazione && !ovd.Oratore.IsInterno) {
                    if (congregazioneAppartenenza == null || congregazioneArrivo.CoId != congregazioneAppartenenza.CoId) {
                        ovd = VerificaRotazione(ovd, congregazioneArrivo);
                    }
                }                
                // soloDisponibili drops unavailable speakers; soloRiserva keeps only speakers
                // marked IsRiserva.
                if (!soloDisponibili || (soloDisponibili && !ovd.Indisponibile)) {
                    if(discorso!=null) {
                        OratoreDiscorso odisc = TrovaOratoreDiscorso(o, discorso);
                        ovd.ColoreDiscorso = odisc.Colore;
                        ovd.ValutazioneDiscorso = odisc.ValutazioneDiscorso;
                    }      
                    if (!soloRiserva || (soloRiserva && ovd.Oratore.IsRiserva)) {
                        ris.Add(ovd);
                    }
                }
            }
            return ris;
        }

        public IQueryable<Oratore> ListaOratori() {
            if (vRealmDb == null) {
                return null;
            }
            return vRealmDb.All<Oratore>().Where(o => !o.IsEliminato).OrderBy(o => o.Cognome).ThenBy(o => o.Nome);
        }

        public IQueryable<Oratore> ListaOratoriEliminati() {
            if (vRealmDb == null) {
                return null;
            }
            return vRealmDb.All<Oratore>().Where(o => o.IsEliminato).OrderBy(o => o.Cognome).ThenBy(o => o.Nome);
        }

        public IQueryable<Oratore> ListaOratoriZero() {
            if (vRealmDb == null) {
                return null;
            }
            // InserisciOratore never generates 0, so these are speakers with no generated login
            // code.
            return vRealmDb.All<Oratore>().Where(o => o.Codice == 0);
        }

        public IQueryable<Oratore> ListaOratoriOrdinatiCongregazione() {
            if (vRealmDb == null) {
                return null;
            }
            // Login lookups in CercaOratoreHash and CercaOratoreHashOld go through this order, so
            // it decides which speaker matches first.
            return vRealmDb.All<Oratore>().Where(o => !o.IsEliminato).OrderBy(o => o.Congregazione).ThenBy(o => o.Cognome).ThenBy(o => o.Nome);
        }

        /// <summary>
        /// all = true includes hidden (IsOscurato) talks; temporary talks are always left out.
        /// </summary>
        public IQueryable<Discorso> ListaDiscorsi(bool all = false) {
            if (vRealmDb == null) {
                return null;
            }
            if (all) {
                return vRealmDb.All<Discorso>().Where(d => !d.IsTemp).OrderBy(d => d.DiId);
            }
            return vRealmDb.All<Discorso>().Where(d => !d.IsTemp &&!d.IsOscurato).OrderBy(d => d.DiId);
        }

        public Oratore CercaOratore(string OrId) {
            if (vRealmDb == null) {
                return null;
            }
            // Looks the speaker up by primary key; Find returns null when no speaker has this
            // OrId.
            return vRealmDb.Find<Oratore>(OrId);
        }

        /// <summary>
        /// False after LogOut, before any load, or once the realm has been closed.
        /// </summary>
        public bool isAlive() {
            return vRealmDb != null && !vRealmDb.IsClosed;
        }
    }


}
