using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Le coeur du canal temps réel : il ouvre le flux d'événements quand la capacité est offerte
    /// et la session vivante, lit le hello (les sujets couverts) et les événements, et après une
    /// perte se rouvre avec un recul qui double jusqu'à son plafond. Un refus d'accès passe par
    /// une rotation du jeton. Tout se joue dans <see cref="Pomper"/>, une fois par image.
    /// </summary>
    public sealed class SolvedexTempsReelEtat
    {
        public const string Tag = "SOLVEDEX_TEMPS_REEL";
        public const string Route = "/realtime/events";
        public const double ReculInitialSecondes = 2d;
        public const double ReculMaximumSecondes = 120d;
        public const int LongueurPropreMaximum = 48;

        private enum Phase { Repos, Connexion, Ouvert, Rotation, Arrete }

        private readonly SolvedexTempsReelDependances d;
        private readonly HashSet<string> sujets = new HashSet<string>(StringComparer.Ordinal);
        private Phase phase = Phase.Repos;
        private bool enPause;
        private bool helloRecu;
        private int echecs;
        private int generationOuverte;
        private double prochaineTentative;
        private string evenementLu = string.Empty;
        private readonly StringBuilder donneesLues = new StringBuilder();
        private string derniereRaison = string.Empty;

        public SolvedexTempsReelEtat(SolvedexTempsReelDependances dependances)
        {
            d = dependances ?? new SolvedexTempsReelDependances();
        }

        /// <summary>Vrai quand le hello de la connexion ouverte a nommé ce sujet.</summary>
        public bool CouvreLeSujet(string sujet)
        {
            return phase == Phase.Ouvert && helloRecu && !string.IsNullOrEmpty(sujet) && sujets.Contains(sujet);
        }

        public void Pomper()
        {
            if (phase == Phase.Arrete || phase == Phase.Rotation) return;
            double maintenant = Maintenant();
            bool permis = !enPause && Vrai(d.CapaciteOuverte) && Vrai(d.SessionVivante);
            if (!permis)
            {
                if (phase != Phase.Repos) Fermer(enPause ? "pause" : "sans-session-ou-capacite", false);
                return;
            }
            if (phase == Phase.Repos)
            {
                if (maintenant >= prochaineTentative) Ouvrir(maintenant);
                return;
            }
            // Une session changée pendant le flux : il se rouvre pour la nouvelle.
            if (d.GenerationDeSession != null && d.GenerationDeSession() != generationOuverte)
            {
                Fermer("session-changee", false);
                prochaineTentative = maintenant;
                return;
            }
            string ligne;
            while (d.Transport != null && d.Transport.TryLireUneLigne(out ligne)) Lire(ligne, maintenant);
            if (d.Transport == null || !d.Transport.Termine) return;
            long statut = d.Transport.Statut;
            if (statut == 401 && d.Rotation != null)
            {
                Fermer("acces-refuse", false);
                phase = Phase.Rotation;
                d.Rotation(reussie =>
                {
                    phase = Phase.Repos;
                    if (reussie) prochaineTentative = Maintenant();
                    else Reculer(Maintenant(), "rotation-refusee");
                });
                return;
            }
            bool avaitParle = helloRecu;
            string raison = statut > 0 ? "http-" + statut.ToString(CultureInfo.InvariantCulture)
                : string.IsNullOrEmpty(d.Transport.Erreur) ? "fin-du-flux" : "panne";
            Fermer(raison, false);
            Reculer(maintenant, raison);
            if (avaitParle && d.Perte != null) d.Perte(maintenant);
        }

        public void NoterLaPause(bool pause)
        {
            enPause = pause;
            if (pause) Fermer("pause", false);
            else if (phase == Phase.Repos) prochaineTentative = Maintenant();
        }

        public void Arreter(string raison)
        {
            Fermer(raison, true);
        }

        public string Etat()
        {
            var inv = CultureInfo.InvariantCulture;
            double maintenant = Maintenant();
            return "phase=" + phase
                + " hello=" + (helloRecu ? 1 : 0)
                + " sujets=" + (sujets.Count > 0 ? Propre(string.Join(",", sujets)) : "-")
                + " echecs=" + echecs
                + " prochaine=" + (phase == Phase.Repos ? Math.Max(0d, prochaineTentative - maintenant).ToString("0.0", inv) + "s" : "-")
                + " pause=" + (enPause ? 1 : 0)
                + " raison=" + Propre(derniereRaison);
        }

        /// <summary>Un texte servi rendu sûr pour le journal : lettres, chiffres et « _-:.,/ », borné.</summary>
        public static string Propre(string texte)
        {
            if (string.IsNullOrEmpty(texte)) return "-";
            var sortie = new StringBuilder(Math.Min(texte.Length, LongueurPropreMaximum));
            for (int i = 0; i < texte.Length && sortie.Length < LongueurPropreMaximum; i++)
            {
                char c = texte[i];
                bool sur = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '_' || c == '-' || c == ':' || c == '.' || c == ',' || c == '/';
                sortie.Append(sur ? c : '?');
            }
            return sortie.ToString();
        }

        private void Ouvrir(double maintenant)
        {
            string baseUrl = d.BaseUrl != null ? d.BaseUrl() : null;
            string bearer = d.Bearer != null ? d.Bearer() : null;
            if (d.Transport == null || string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(bearer))
            {
                Reculer(maintenant, "sans-adresse-ou-jeton");
                return;
            }
            generationOuverte = d.GenerationDeSession != null ? d.GenerationDeSession() : 0;
            sujets.Clear();
            helloRecu = false;
            evenementLu = string.Empty;
            donneesLues.Length = 0;
            d.Transport.Ouvrir(baseUrl.TrimEnd('/') + Route, bearer, d.DeviceId != null ? d.DeviceId() : string.Empty);
            phase = Phase.Connexion;
            Detail("ouverture");
        }

        // Le flux suit la forme des événements serveur : « event: », « data: », une ligne vide clôt l'événement.
        private void Lire(string ligne, double maintenant)
        {
            if (phase == Phase.Connexion) phase = Phase.Ouvert;
            if (ligne.Length == 0)
            {
                Distribuer(evenementLu, donneesLues.ToString(), maintenant);
                evenementLu = string.Empty;
                donneesLues.Length = 0;
                return;
            }
            if (ligne[0] == ':') return;
            int deuxPoints = ligne.IndexOf(':');
            string champ = deuxPoints < 0 ? ligne : ligne.Substring(0, deuxPoints);
            string valeur = deuxPoints < 0 ? string.Empty : ligne.Substring(deuxPoints + 1).TrimStart(' ');
            if (champ == "event") evenementLu = valeur;
            else if (champ == "data")
            {
                if (donneesLues.Length > 0) donneesLues.Append('\n');
                donneesLues.Append(valeur);
            }
        }

        private void Distribuer(string evenement, string donnees, double maintenant)
        {
            JObject objet;
            try { objet = string.IsNullOrEmpty(donnees) ? null : JObject.Parse(donnees); }
            catch (Exception) { Detail("evenement-illisible type=" + Propre(evenement)); return; }
            if (evenement == "hello")
            {
                sujets.Clear();
                var lus = new List<string>();
                JArray servis = objet != null ? objet["topics"] as JArray : null;
                if (servis != null)
                    for (int i = 0; i < servis.Count; i++)
                        if (servis[i].Type == JTokenType.String && sujets.Add((string)servis[i])) lus.Add((string)servis[i]);
                helloRecu = true;
                echecs = 0;
                Journaliser("hello sujets=" + (lus.Count > 0 ? Propre(string.Join(",", lus)) : "-"));
                if (d.Hello != null) d.Hello(lus.ToArray(), maintenant);
                return;
            }
            if (objet == null) return;
            string sujet = objet["topic"] != null && objet["topic"].Type == JTokenType.String ? (string)objet["topic"] : string.Empty;
            if (sujet.Length == 0) return;
            string raison = objet["reason"] != null && objet["reason"].Type == JTokenType.String ? (string)objet["reason"] : string.Empty;
            string salon = objet["room"] != null && objet["room"].Type == JTokenType.String ? (string)objet["room"] : string.Empty;
            if (d.Evenement != null) d.Evenement(sujet, raison, salon);
        }

        private void Reculer(double maintenant, string raison)
        {
            echecs++;
            double plafond = Math.Min(ReculMaximumSecondes, ReculInitialSecondes * Math.Pow(2d, Math.Min(echecs - 1, 16)));
            double tirage = 0.5d;
            if (d.Hasard != null)
            {
                try { tirage = d.Hasard(); } catch (Exception) { tirage = 0.5d; }
            }
            if (double.IsNaN(tirage) || tirage < 0d || tirage > 1d) tirage = 0.5d;
            // Le recul est tiré dans sa moitié haute, pour que les clients ne reviennent pas ensemble.
            prochaineTentative = maintenant + plafond * (0.5d + 0.5d * tirage);
            derniereRaison = raison ?? string.Empty;
            Journaliser("recul raison=" + Propre(raison) + " echecs=" + echecs
                + " attente=" + (prochaineTentative - maintenant).ToString("0.0", CultureInfo.InvariantCulture) + "s");
        }

        private void Fermer(string raison, bool definitif)
        {
            if (phase == Phase.Connexion || phase == Phase.Ouvert)
            {
                if (d.Transport != null) d.Transport.Fermer();
                Detail("fermeture raison=" + Propre(raison));
            }
            sujets.Clear();
            helloRecu = false;
            derniereRaison = raison ?? string.Empty;
            phase = definitif ? Phase.Arrete : Phase.Repos;
        }

        private double Maintenant() => d.Horloge != null ? d.Horloge() : 0d;

        private static bool Vrai(Func<bool> f) => f != null && f();

        private void Journaliser(string ligne)
        {
            if (d.Journal != null) d.Journal(Tag + " " + ligne);
        }

        private void Detail(string ligne)
        {
            if (d.JournalDeDetail != null) d.JournalDeDetail(Tag + " " + ligne);
        }
    }
}
