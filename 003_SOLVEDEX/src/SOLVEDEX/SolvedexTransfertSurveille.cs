using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX
{
    /// <remarks>
    /// L'arrêt d'un téléchargement ou d'un dépôt qui ne finit ni n'échoue : UnityWebRequest n'a pas de vitesse minimale.
    /// Deux plafonds : l'un d'inactivité, l'autre de durée, tiré de la taille retenue et d'un débit-plancher. Le chronomètre démarre au Send et suit l'horloge à l'image.
    /// </remarks>
    public static class SolvedexTransfertSurveille
    {
        /// <summary>Plafond d'inactivité par défaut, en secondes.</summary>
        public const double InactiviteParDefautSecondes = 10d;

        /// <summary>Débit-plancher par défaut en bit/s, retenu quand aucun débit valable n'est donné.</summary>
        public const double DebitPlancherParDefautBitsParSeconde = 2000000d;

        // Valeurs en vigueur, réglables à l'exécution.
        public static double InactiviteSecondes = InactiviteParDefautSecondes;
        public static double DebitPlancherBitsParSeconde = DebitPlancherParDefautBitsParSeconde;

        public const string MotifLent = "telechargement_lent";
        public const string MotifInterrompu = "telechargement_interrompu";

        /// <summary>Le plafond de taille effectif : Content-Length, sinon taille connue, sinon budget de réception ; le budget l'emporte quand il est dépassé ou que rien n'est connu. Jamais négatif.</summary>
        public static long TailleDuPlafond(long contentLength, long tailleConnue, long plafondDeReception)
        {
            // A known Content-Length comes first, then the known size, then the budget; zero or
            // negative values are skipped.
            long taille = contentLength > 0 ? contentLength
                : tailleConnue > 0 ? tailleConnue
                : plafondDeReception;
            // The budget caps the size: Content-Length 50 MB with a 10 MB budget gives 10 MB.
            if (plafondDeReception > 0 && (taille <= 0 || taille > plafondDeReception))
            {
                taille = plafondDeReception;
            }
            return Math.Max(0, taille);
        }

        public static double PlafondSecondes(long taille, double inactivite, double plancherBitsParSeconde)
        {
            double plancher = plancherBitsParSeconde > 0 ? plancherBitsParSeconde : DebitPlancherParDefautBitsParSeconde;
            // The time limit is the silence allowance plus the size at the floor rate: 10 MB at 2
            // Mbit/s with 10 s gives 10 + 40 = 50 s.
            return Math.Max(0d, inactivite) + Math.Max(0L, taille) * 8d / plancher;
        }

        /// <summary>Le motif du résultat, ou null pour un résultat qu'UnityWebRequest rend déjà à lui seul. Une coupure par silence avant toute réponse rend null.</summary>
        public static string Motif(Issue issue)
        {
            if (issue == null)
            {
                return null;
            }
            switch (issue.Etat)
            {
                case Etat.Lent:
                    return MotifLent;
                case Etat.Interrompu:
                    // Silence before any answer is returned as null and left to the
                    // UnityWebRequest result, so a connection failure is not called an
                    // interruption.
                    return issue.ReponseCommencee ? MotifInterrompu : null;
                case Etat.Termine:
                    bool cessationDetectee = issue.Resultat == UnityWebRequest.Result.ConnectionError
                        || issue.Resultat == UnityWebRequest.Result.DataProcessingError;
                    // A connection or processing error after some bytes have arrived means the
                    // stream stopped partway through.
                    return cessationDetectee && issue.Octets > 0 ? MotifInterrompu : null;
                default:
                    return null;
            }
        }

        /// <summary>Un transfert armé, suivi à l'image : <see cref="Observer"/> rend l'état, l'appelant ferme la requête.</summary>
        public sealed class Surveillance
        {
            private readonly double debut;
            private readonly long tailleConnue;
            private readonly long plafondDeReception;
            private double derniereActivite;
            private long derniersOctets;
            private bool reponseVue;

            public readonly double Inactivite;
            public readonly double PlancherBitsParSeconde;

            public Surveillance(double debut, long tailleConnue, long plafondDeReception, double inactivite, double plancherBitsParSeconde)
            {
                this.debut = debut;
                this.tailleConnue = tailleConnue;
                this.plafondDeReception = plafondDeReception;
                // Zero or negative arguments fall back to the defaults, so neither limit can be
                // switched off here.
                Inactivite = inactivite > 0 ? inactivite : InactiviteParDefautSecondes;
                PlancherBitsParSeconde = plancherBitsParSeconde > 0 ? plancherBitsParSeconde : DebitPlancherParDefautBitsParSeconde;
                derniereActivite = debut;
                // Before headers arrive the limit comes from the known size or the budget alone;
                // Observer raises or lowers it once a Content-Length is seen.
                TailleRetenue = TailleDuPlafond(-1, tailleConnue, plafondDeReception);
                Plafond = PlafondSecondes(TailleRetenue, Inactivite, PlancherBitsParSeconde);
            }

            public long TailleRetenue { get; private set; }
            public double Plafond { get; private set; }

            /// <summary>La réponse a commencé : un statut reçu ou un octet décodé.</summary>
            public bool ReponseCommencee => reponseVue || derniersOctets > 0;

            public double Ecoule(double maintenant)
            {
                return maintenant - debut;
            }

            public Etat Observer(double maintenant, long octets, long statut, long contentLength)
            {
                // Des octets qui montent, ou le premier statut : voilà l'activité.
                if (octets > derniersOctets || (statut > 0 && !reponseVue))
                {
                    derniereActivite = maintenant;
                }
                derniersOctets = Math.Max(derniersOctets, octets);
                reponseVue |= statut > 0;
                if (contentLength > 0)
                {
                    TailleRetenue = TailleDuPlafond(contentLength, tailleConnue, plafondDeReception);
                    Plafond = PlafondSecondes(TailleRetenue, Inactivite, PlancherBitsParSeconde);
                }
                // Silence is checked before slowness, so a stalled transfer is reported as
                // interrupted even when it has also run past its time limit.
                if (maintenant - derniereActivite >= Inactivite)
                {
                    return Etat.Interrompu;
                }
                if (maintenant - debut >= Plafond)
                {
                    return Etat.Lent;
                }
                return Etat.EnCours;
            }
        }

        /// <summary>L'état d'un transfert surveillé.</summary>
        public enum Etat : byte
        {
            EnCours = 0,
            Termine = 1,
            Abandonne = 2,
            Interrompu = 3,
            Lent = 4,
        }

        /// <summary>Ce que l'envoi a fini par livrer : le résultat UnityWebRequest et le verdict du transfert.</summary>
        public sealed class Issue
        {
            public Etat Etat;
            public long Octets;
            public long Statut;
            public double Secondes;
            public double PlafondSecondes;
            public long TailleRetenue;
            public bool ReponseCommencee;
            public UnityWebRequest.Result Resultat;
        }

        /// <summary>L'envoi d'une requête sous surveillance : son propre timeout est mis à zéro, et elle est arrêtée (<see cref="UnityWebRequest.Abort"/>) dès qu'un plafond est atteint ou qu'un abandon est demandé. <see cref="Motif"/> rend le verdict.</summary>
        public static IEnumerator Envoyer(
            UnityWebRequest requete,
            long tailleConnue,
            long plafondDeReception,
            Func<bool> abandonDemande,
            Action<Issue> fini,
            Func<double> horloge = null)
        {
            Func<double> heure = horloge ?? (() => Time.realtimeSinceStartupAsDouble);
            Surveillance surveillance = new Surveillance(heure(), tailleConnue, plafondDeReception, InactiviteSecondes, DebitPlancherBitsParSeconde);
            // The request's own timeout would race the two limits; setting it to zero leaves the
            // cut-off to this loop.
            requete.timeout = 0;
            UnityWebRequestAsyncOperation envoi = requete.SendWebRequest();
            Etat etat = Etat.EnCours;
            while (!envoi.isDone)
            {
                if (abandonDemande != null && abandonDemande())
                {
                    etat = Etat.Abandonne;
                }
                else
                {
                    long contentLength = -1;
                    // A missing or unreadable header stays at -1, which Observer ignores and which
                    // leaves the current limit in place.
                    string valeur = requete.GetResponseHeader("Content-Length");
                    if (!string.IsNullOrEmpty(valeur) && long.TryParse(valeur, NumberStyles.Integer, CultureInfo.InvariantCulture, out long recu))
                    {
                        contentLength = recu;
                    }
                    etat = surveillance.Observer(heure(), (long)requete.downloadedBytes, requete.responseCode, contentLength);
                }
                if (etat != Etat.EnCours)
                {
                    requete.Abort();
                    break;
                }
                yield return null;
            }
            double fin = heure();
            Issue resultat = new Issue
            {
                Etat = etat == Etat.EnCours ? Etat.Termine : etat,
                Octets = (long)requete.downloadedBytes,
                Statut = requete.responseCode,
                Secondes = surveillance.Ecoule(fin),
                PlafondSecondes = surveillance.Plafond,
                TailleRetenue = surveillance.TailleRetenue,
                ReponseCommencee = surveillance.ReponseCommencee || requete.downloadedBytes > 0,
                Resultat = requete.result,
            };
            fini?.Invoke(resultat);
        }

        public static string Decrire(Issue issue)
        {
            if (issue == null)
            {
                return "(aucune)";
            }
            return "etat=" + issue.Etat
                + " octets=" + issue.Octets.ToString(CultureInfo.InvariantCulture)
                + " taille=" + issue.TailleRetenue.ToString(CultureInfo.InvariantCulture)
                + " statut=" + issue.Statut.ToString(CultureInfo.InvariantCulture)
                + " secondes=" + issue.Secondes.ToString("0.000", CultureInfo.InvariantCulture)
                + " plafond=" + issue.PlafondSecondes.ToString("0.0", CultureInfo.InvariantCulture) + "s"
                + " inactivite=" + InactiviteSecondes.ToString("0.0", CultureInfo.InvariantCulture) + "s"
                + " plancher=" + DebitPlancherBitsParSeconde.ToString("0", CultureInfo.InvariantCulture) + "bit/s";
        }
    }
}
