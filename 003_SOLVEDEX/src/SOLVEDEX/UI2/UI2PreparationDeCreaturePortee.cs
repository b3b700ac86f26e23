/*
 * Decides, on each read of Attendue, whether the shell screen must keep waiting for the selected
 * generated creature, and drives that wait. The getter resets its tracking when the session
 * generation changes, asks for the character package at most every half second, and derives
 * package, body and refusal flags. It passes them to Suivi, a state machine that closes once, on
 * ready, cast, refusal or an elapsed budget. While waiting with the package ready, it starts one
 * body load per id on the backend's coroutine runner. Fraction and Texte read the same Suivi to
 * drive the bar and the label.
 */
using System;
using System.Collections;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La préparation de la créature portée, affichée sur l'écran de l'écrin : elle attend
    /// le paquet puis le corps du personnage généré choisi, dans un budget de temps borné.
    /// </summary>
    public static class UI2PreparationDeCreaturePortee
    {
        /// <summary>L'étape réellement atteinte.</summary>
        public enum Etape { Identite = 0, Paquet = 1, Corps = 2, Prete = 3, Cast = 4, Bornee = 5, Refusee = 6 }

        private static Suivi suivi;
        private static int generation = -1;
        /// <summary>
        /// A refusal counts only for the id whose build was requested here, so switching creatures
        /// discards the previous refusal.
        /// </summary>
        private static string fabricationDemandee = string.Empty;
        private static double prochaineAcquisition;
        private static bool fabricationRefusee;

        /// <summary>Vrai tant que l'écran doit attendre la créature portée ; recrée le
        /// suivi à chaque session.</summary>
        public static bool Attendue
        {
            get
            {
                // Outside play mode or without a live session nothing is awaited and no tracking
                // state is touched.
                if (!Application.isPlaying || !UI2Auth.SessionVivante)
                    return false;
                // A new session restarts the clock from this read, so the budget counts from here.
                // It also clears the pending build and the throttle, so the package is requested
                // at once.
                if (generation != UI2Stubs.GenerationDeSession || suivi == null)
                {
                    generation = UI2Stubs.GenerationDeSession;
                    suivi = new Suivi(Time.realtimeSinceStartupAsDouble);
                    fabricationDemandee = string.Empty;
                    fabricationRefusee = false;
                    prochaineAcquisition = 0d;
                }
                // Once closed, the tracker answers false until the next session builds a fresh
                // one.
                if (suivi.Terminee)
                    return false;

                UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
                bool identite = snapshot != null && snapshot.AccountLoaded;
                string id = identite ? snapshot.SelectedCreature : string.Empty;
                bool generee = UI2PersonnagesRuntime.EstUnPersonnageGenere(id);

                // Le paquet du personnage généré est demandé au plus toutes les 0,5 s :
                // depuis le contenu s'il le connaît, sinon par son identifiant.
                if (generee && Time.realtimeSinceStartupAsDouble >= prochaineAcquisition)
                {
                    // Throttle example: a request at t=10.0 blocks the next one until t=10.5.
                    prochaineAcquisition = Time.realtimeSinceStartupAsDouble + 0.5d;
                    UI2Loadout.PersonnageGenere personnage = UI2Resultat.PersonnageDuContenu(id);
                    if (personnage.Valide)
                    {
                        string vue = UI2Cosmetiques.CreatureDeBasePour(id);
                        UI2PaquetsDePersonnage.MemoriserPourAffichage(personnage, vue);
                        UI2PaquetsDePersonnage.Acquerir(personnage);
                    }
                    else
                    {
                        UI2PaquetsDePersonnage.AcquerirParIdentifiant(id);
                    }
                }

                bool paquetPret = generee && UI2PaquetsDePersonnage.EtatDe(id)
                    == UI2PaquetsDePersonnage.Etat.Pret;
                string adresse = generee ? UI2PersonnagesRuntime.AdressePour(id) : string.Empty;
                // The body is ready only when the package is ready, the catalog holds the address,
                // and its fingerprint is not contradicted.
                bool corpsPret = paquetPret && UI2CreatureCatalog.EstResidente(adresse)
                    && !UI2PersonnagesRuntime.EmpreinteContredite(adresse);

                // Une fabrication refusée ou un refus durable du paquet est un refus net,
                // pas une attente jusqu'au budget.
                bool fabricationTentee = fabricationRefusee && fabricationDemandee == id;
                // && binds tighter than ||, so a durable refusal needs the Refuse state and a
                // non-temporary refusal, while a failed build alone is enough.
                bool refuse = generee && (fabricationTentee
                    || UI2PaquetsDePersonnage.EtatDe(id)
                        == UI2PaquetsDePersonnage.Etat.Refuse
                    && !UI2PaquetsDePersonnage.EstUnRefusTemporaire(id));
                Etape avant = suivi.Phase;
                bool attendre = suivi.Avancer(
                    Time.realtimeSinceStartupAsDouble, identite, id, paquetPret, corpsPret,
                    refuse, generee ? UI2PersonnagesRuntime.ProgressionDe(id) : 0f,
                    UI2PrechauffageDeStudio.BudgetDeLEtapeDuTitreSecondes, attenteIdentite: 3d);
                // Logged only on a phase change, not on every read.
                if (suivi.Phase != avant)
                    Debug.Log("UI2_CREATURE_PORTEE_TITRE creature=" + suivi.Id
                        + " etape=" + suivi.Phase);

                // The id is recorded before the coroutine starts, so later reads do not start a
                // second load. With no backend, the build is retried on a later read.
                if (attendre && paquetPret && fabricationDemandee != id)
                {
                    var backend = UI2BackendClient.Courant;
                    if (backend != null)
                    {
                        fabricationDemandee = id;
                        fabricationRefusee = false;
                        backend.StartCoroutine(Preparer(adresse, generation, id));
                    }
                }
                return attendre;
            }
        }

        private static IEnumerator Preparer(string adresse, int session, string id)
        {
            yield return UI2CreatureCatalog.Charger(adresse, corps =>
            {
                // The session and id checks stop a late result from an older session, or for
                // another creature, from marking a refusal. A null body is picked up as refuse on
                // the next read.
                if (session == generation && fabricationDemandee == id)
                    fabricationRefusee = corps == null;
            }, true);
        }

        /// <summary>Vrai tant que le suivi n'est pas terminé.</summary>
        public static bool EnCours => suivi != null && !suivi.Terminee;

        /// <summary>0 à 1 — alimente la barre de l'écran.</summary>
        public static float Fraction => suivi == null ? 0f : suivi.Fraction;

        /// <summary>Le libellé visible de la préparation.</summary>
        public static string Texte
        {
            get
            {
                string code = UI2Strings.CurrentLanguageCode();
                string libelle = UI2Strings.Resolve("ui2_chargement_creatures", code,
                    "CREATURES");
                // Until the identity is known, only the label and an ellipsis are shown.
                if (suivi == null || suivi.Phase == Etape.Identite)
                    return libelle + " …";
                libelle += " 1/1";
                if (suivi.Phase == Etape.Paquet)
                {
                    long octets = UI2PaquetsDePersonnage.OctetsRecus(suivi.Id);
                    if (octets <= 0)
                        return libelle + " …";
                    // Math.Round rounds halves to even, so 2,621,440 bytes (2.5 MB) shows as 2 MB.
                    double mo = System.Math.Round(octets / (1024.0 * 1024.0));
                    return libelle + " · " + mo.ToString("0", CultureInfo.InvariantCulture)
                        + " " + UI2Strings.Resolve("ui2_chargement_mo", code, "MB");
                }
                // Reached in the body phase and after closing, where Fraction is 1 and shows 100
                // %.
                return libelle + " · " + Mathf.RoundToInt(Fraction * 100f) + " %";
            }
        }

        /// <summary>L'automate pur, seul à porter la règle du budget total.</summary>
        public sealed class Suivi
        {
            /// <summary>L'étape atteinte.</summary>
            public Etape Phase { get; private set; }
            public float Fraction { get; private set; }
            public bool Terminee { get; private set; }
            public string Id { get; private set; } = string.Empty;

            private readonly double debut;

            public Suivi(double maintenant) { debut = maintenant; }

            /// <summary>Rend vrai tant que l'écran doit attendre encore.</summary>
            public bool Avancer(double maintenant, bool identiteConnue, string id,
                bool paquetPret, bool corpsPret, bool refuse, float progression,
                double budget, double attenteIdentite)
            {
                if (Terminee)
                    return false;
                if (!identiteConnue)
                {
                    // Without an identity the wait is capped by attenteIdentite, 3 s from the
                    // getter, then closes as Bornee.
                    if (maintenant - debut >= attenteIdentite)
                        Clore(Etape.Bornee);
                    return !Terminee;
                }
                Id = id ?? string.Empty;
                if (!UI2PersonnagesRuntime.EstUnPersonnageGenere(Id))
                {
                    // A creature that is not generated has nothing to wait for and closes at once.
                    Clore(Etape.Cast);
                    return false;
                }
                // The body check comes before refusal and budget, so a body that becomes ready on
                // the read where the budget runs out still counts as Prete.
                if (corpsPret)
                {
                    Clore(Etape.Prete);
                    return false;
                }
                if (refuse)
                {
                    Clore(Etape.Refusee);
                    return false;
                }
                // The budget is measured from the tracker's creation and covers all phases
                // together.
                if (maintenant - debut >= budget)
                {
                    Clore(Etape.Bornee);
                    return false;
                }
                Phase = paquetPret ? Etape.Corps : Etape.Paquet;
                // Package phase holds 0.1; body phase maps progress 0.5 to 0.25 + 0.35 = 0.60,
                // topping at 0.95, since 1 is left to Clore.
                Fraction = paquetPret ? 0.25f + 0.70f * Mathf.Clamp01(progression) : 0.1f;
                return true;
            }

            private void Clore(Etape phase)
            {
                // Closing is final: Terminee makes every later Avancer return false without
                // changing Phase or Fraction.
                Phase = phase;
                Terminee = true;
                Fraction = 1f;
            }
        }
    }
}
