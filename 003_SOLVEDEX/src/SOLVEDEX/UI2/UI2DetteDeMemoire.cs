/*
 * Keeps a running count of memory bytes owed and pays it off through UI2CreatureCatalog.Balayer.
 * Contracter adds to the debt, subscribes once to Application.lowMemory and arms a per-frame
 * watcher. The watcher pays at once after a low-memory signal. Otherwise it pays when
 * UI2EcrinScreen is on top, input has been idle long enough, the debt reaches the platform
 * threshold and the last payment is old enough. A refused payment opens a deferral that is logged
 * when it ends, and all state is static and shared.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace SOLVEDEX.UI2
{
    public static class UI2DetteDeMemoire
    {
        public const string Tag = "UI2_DETTE_MEMOIRE";

        // Silence avant le payement au repos de l'accueil.
        public const double SecondesDeRepos = 30d;

        // Deux payements a moins de cinq minutes, c'est deux fois le meme geste.
        public const double SecondesEntreDeuxBalayages = 300d;

        // En deca, on ne vide pas un grenier par peur d'un fantome.
        public const long SeuilPcOctets = 64L * 1024 * 1024;
        public const long SeuilTelephoneOctets = 32L * 1024 * 1024;

        private static long octetsDus;
        private static int paiements;
        private static double dernierGeste;
        private static bool memoireBasse;
        private static bool abonne;
        private static bool guetteurArme;
        /// <summary>
        /// Only ResetForTests increments this; a watcher whose captured value no longer matches
        /// stops on its next frame and leaves guetteurArme untouched.
        /// </summary>
        private static int generation;
        private static string dernierMoment = string.Empty;
        /// <summary>
        /// Negative infinity makes the gap since the last payment infinite, so the five-minute rule
        /// never holds back the first rest payment.
        /// </summary>
        private static double dernierPaiement = double.NegativeInfinity;

        // Tests et debogage pilotent le seuil sans se travestir en appareil mobile.
        public static bool ForcerLeProfilTelephone;

        public static long OctetsDus => octetsDus;
        public static int Paiements => paiements;
        public static string DernierMoment => dernierMoment;

        public static bool Telephone => ForcerLeProfilTelephone || MobilePlateforme.EstMobile;

        public static long Seuil(bool telephone)
        {
            return telephone ? SeuilTelephoneOctets : SeuilPcOctets;
        }

        /// <summary>
        /// Non-positive amounts are ignored. The lowMemory subscription is made once and kept,
        /// since ResetForTests does not clear abonne. Each call re-arms the watcher, which does
        /// nothing if one is already running.
        /// </summary>
        public static void Contracter(long octets, string raison)
        {
            if (octets <= 0)
            {
                return;
            }

            octetsDus += octets;
            Debug.Log($"[BBBUI2] {Tag} action=contractee octets={octets} du={octetsDus} raison={raison}");
            if (!abonne)
            {
                abonne = true;
                Application.lowMemory += SurMemoireBasse;
            }

            Armer();
        }

        public static bool PayerAuChargementDUnePartie()
        {
            return Payer("chargement-de-partie");
        }

        /// <summary>
        /// Returns false when nothing is owed or when Balayer refuses, and a refusal leaves the
        /// debt in place for a later try. The first refusal records its frame and opens a deferral,
        /// and later refusals only add to the count. On success the deferral is closed before the
        /// debt is cleared, and the low-memory flag is dropped.
        /// </summary>
        public static bool Payer(string moment)
        {
            if (octetsDus <= 0)
            {
                return false;
            }

            string refus;
            if (!UI2CreatureCatalog.Balayer(moment, out refus))
            {
                if (refusDepuis < 0)
                {
                    refusDepuis = Time.frameCount;
                    refusRepetes = 0;
                    Debug.Log($"[BBBUI2] {Tag} action=differee raison={refus} moment={moment} du={octetsDus}");
                }

                refusRepetes++;
                return false;
            }

            Clore("payee", moment);
            Debug.Log($"[BBBUI2] {Tag} action=payee octets={octetsDus} moment={moment}");
            octetsDus = 0;
            paiements++;
            dernierMoment = moment;
            dernierPaiement = Time.realtimeSinceStartupAsDouble;
            memoireBasse = false;
            return true;
        }

        public static bool PaiementDiffere => refusDepuis >= 0;

        private static int refusDepuis = -1;
        private static int refusRepetes;

        /// <summary>
        /// Ends an open deferral and logs how many refusals and frames it lasted; without an open
        /// deferral it does nothing.
        /// </summary>
        private static void Clore(string issue, string moment)
        {
            if (refusDepuis < 0)
            {
                return;
            }

            Debug.Log($"[BBBUI2] {Tag} action=fin-du-report issue={issue} moment={moment} refus={refusRepetes} images={Time.frameCount - refusDepuis}");
            refusDepuis = -1;
            refusRepetes = 0;
        }

        /// <summary>
        /// All four conditions must hold. Example: on a phone with 40 MiB owed, 31 s idle and no
        /// payment yet, it returns true because 40 MiB ≥ 32 MiB, 31 ≥ 30 and the gap is infinite.
        /// The same case on PC returns false because 40 MiB is under 64 MiB.
        /// </summary>
        public static bool DoitPayerAuRepos(bool accueilAuSommet, double secondesSansGeste, long octets, double secondesDepuisLeDernierBalayage, bool telephone)
        {
            return accueilAuSommet
                && secondesSansGeste >= SecondesDeRepos
                && octets >= Seuil(telephone)
                && secondesDepuisLeDernierBalayage >= SecondesEntreDeuxBalayages;
        }

        // Le systeme signale une memoire basse : la dette est payee au plus tot.
        private static void SurMemoireBasse()
        {
            // The flag stays set until a payment succeeds, so a signal that arrives with no debt
            // is acted on by the next watcher that runs.
            memoireBasse = true;
            Debug.Log($"[BBBUI2] {Tag} action=memoire-basse du={octetsDus}");
            Armer();
        }

        private static void Armer()
        {
            // Allows one watcher at a time and starts none outside play mode or when nothing is
            // owed. Guetter is not awaited, so Armer returns immediately.
            if (guetteurArme || !Application.isPlaying || octetsDus <= 0)
            {
                return;
            }

            guetteurArme = true;
            Guetter(generation);
        }

        private static async Task Guetter(int sienne)
        {
            try
            {
                // The idle clock starts when the watcher is armed, not at the user's real last
                // input.
                dernierGeste = Time.realtimeSinceStartupAsDouble;
                while (Application.isPlaying && sienne == generation && octetsDus > 0)
                {
                    await Awaitable.NextFrameAsync();
                    // Generation is checked again after the wait because ResetForTests may have
                    // run during the frame.
                    if (!Application.isPlaying || sienne != generation)
                    {
                        return;
                    }

                    double maintenant = Time.realtimeSinceStartupAsDouble;
                    if (UnGesteEnCours())
                    {
                        dernierGeste = maintenant;
                    }

                    if (memoireBasse)
                    {
                        Payer("memoire-basse");
                        // A refused low-memory payment is retried every frame until it succeeds.
                        continue;
                    }

                    if (DoitPayerAuRepos(
                        AccueilAuSommet(),
                        maintenant - dernierGeste,
                        octetsDus,
                        maintenant - dernierPaiement,
                        Telephone))
                    {
                        Payer("repos-accueil");
                        continue;
                    }

                    // Reached on any frame where neither rule calls for payment, so a deferral
                    // opened by a refusal is closed once the calm moment has passed.
                    Clore("abandonnee", "plus-de-moment-calme");
                }
            }
            finally
            {
                // A stale watcher must not clear a flag that may now belong to a newer watcher.
                if (sienne == generation)
                {
                    guetteurArme = false;
                }
            }
        }

        /// <summary>
        /// A pressed primary touch, or whatever UI2Peripherique reports as gamepad or
        /// keyboard/mouse use, resets the idle clock.
        /// </summary>
        private static bool UnGesteEnCours()
        {
            Touchscreen tactile = Touchscreen.current;
            if (tactile != null && tactile.primaryTouch.press.isPressed)
            {
                return true;
            }

            if (UI2Peripherique.LaManetteEstEmployee())
            {
                return true;
            }

            return UI2Peripherique.LeClavierOuLaSourisEstEmploye();
        }

        private static bool AccueilAuSommet()
        {
            UI2MenuBase sommet = UI2Menus.SommetOuvert();
            // Counts only when UI2EcrinScreen is on top and not in its exit transition.
            return sommet is UI2EcrinScreen && !UI2Transitions.EstEnSortie(sommet);
        }

        public static void ResetForTests()
        {
            // Incrementing generation retires any running watcher; the lowMemory subscription
            // stays.
            generation++;
            guetteurArme = false;
            octetsDus = 0;
            paiements = 0;
            dernierMoment = string.Empty;
            dernierPaiement = double.NegativeInfinity;
            memoireBasse = false;
            ForcerLeProfilTelephone = false;
            refusDepuis = -1;
            refusRepetes = 0;
        }
    }
}
