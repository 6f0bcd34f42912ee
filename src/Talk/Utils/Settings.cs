using System;
using Xamarin.Forms;

namespace Talk.Utils
{
    /// <summary>
    /// The app's constants and settings: colours, messages, document names and service addresses.
    /// </summary>
    public static class Settings
    {
        public static readonly bool DBInstall = false;

        // Set at login when the code ends in "-test": the configuration then comes from the test
        // service.
        public static bool IsTest = false;

        public static bool ProgrammaAttivo = false;

        public const string OneSignalAppId = "00000000-0000-0000-0000-000000000000";

        // The partition of the realm that holds the CircoscrizioneConfig records.
        public const string PUBLIC_PARTITION = "PUBLIC";

        // DiId of the outline "da stabilire" (IsTemp), used while the talk is not yet chosen.
        public const int DISCORSO_DA_STABILIRE = 999;

        // How many months before and after today count towards how often a speaker gives an
        // outline (OratoreDiscorso.ValutazioneDiscorso).
        public const int MESI_VALUTAZIONE_INDIETRO = 12;
        public const int MESI_VALUTAZIONE_AVANTI = 6;

        // Frequency of an outline: low, medium, high.
        public const string COLORE_GIALLO = "#F9C80E";
        public const string COLORE_ARANCIO = "#F86624";
        public const string COLORE_ROSSO = "#D7263D";

        public static readonly Color COLORE_DA_CONFERMARE = Color.FromHex("#F5A623");

        // Why a speaker cannot be chosen (OratoreData.Motivazione); #1 is replaced by the caller.
        public const string ROTAZIONE_KO = "Rotazione non rispettata: ha già tenuto un discorso in questa congregazione prima di ruotare nelle altre";
        public const string NON_DISPONIBILE = "Non disponibile per la congregazione #1";
        public const string NON_DISPONIBILE_DATA = "Non disponibile nel periodo indicato";
        public const string TROPPE_USCITE_1 = "Ha già un discorso in uscita nello stesso mese";
        public const string TROPPE_USCITE_N = "Ha già un discorso in uscita nell'arco di #1 mesi";

        // Each name is sent as the document service's "document" field and is the file name of
        // the answer in the cache.
        public const string TALK_ACCOUNT_PDF_NAME = "CredenzialiAccesso.pdf";
        public const string TALK_PROGRAM_PDF_NAME = "ProgrammaDiscorsi.pdf";
        public const string TALK_PROMEMORIA_PDF_NAME = "PromemoriaDiscorsi.pdf";
        public const string TALK_LIST_PDF_NAME = "ElencoOratori.pdf";
        public const string TALK_PROG_INTERNI_EXCEL_NAME_INTERNI = "ProgrammaDiscorsiInterni.xlsx";
        public const string TALK_PROG_INTERNI_EXCEL_NAME_ESTERNI = "ProgrammaDiscorsiEsterni.xlsx";

        public static string TALK_REALM_CONF_PROD => Indirizzo("https://config.example/AppProd/TalkRealmConf");
        public static string TALK_REALM_CONF_PROD_BACKUP => Indirizzo("https://config-backup.example/talkrealmconfprod");
        public static string TALK_REALM_CONF_TEST => Indirizzo("https://config.example/AppTest/TalkRealmConf");
        public static string TALK_REALM_CONF_TEST_BACKUP => Indirizzo("https://config-backup.example/talkrealmconftest");
        public static string TALK_NOTIFICATION_SERVICE => Indirizzo("https://config.example/TalkNotification");
        public static string TALK_DOCUMENT_PDF_SERVICE => Indirizzo("https://config.example/TalkDocumentPdf");
        public static string TALK_DOCUMENT_EXCEL_SERVICE => Indirizzo("https://config.example/TalkDocumentExcel");

        /// <summary>
        /// The address as given, or, when the environment variable TALK_SERVER is set (e.g.
        /// "http://127.0.0.1:8765"), the same path on that server.
        /// </summary>
        static string Indirizzo(string indirizzo)
        {
            var server = Environment.GetEnvironmentVariable("TALK_SERVER");
            if (string.IsNullOrEmpty(server))
                return indirizzo;
            return server.TrimEnd('/') + new Uri(indirizzo).PathAndQuery;
        }
    }
}
