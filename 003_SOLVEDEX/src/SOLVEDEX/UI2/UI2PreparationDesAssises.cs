// UI2PreparationDesAssises.cs
// Le calcul de pose des chapeaux des personnages est prepare pendant un menu au repos, jamais dans une partie (UI2_ASSISE_AU_REPOS).
//
// Le calcul est avance par pas bornes dans le temps, seulement sur une image legere et hors transition.
// Un calcul commence au repos peut etre repris par la pose (ReprendreLeCalculEnCours) au lieu d'etre refait.
namespace SOLVEDEX.UI2
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using Unity.Profiling;
    using UnityEngine;

    /// <summary>
    /// Prépare les points de pose des accessoires des personnages pendant un écran UI2.
    /// </summary>
    public static class UI2PreparationDesAssises
    {
        /// <summary>
        /// Gives the log tag used by this static class.
        /// </summary>
        public const string Tag = "UI2_ASSISE_AU_REPOS";
        /// <summary>
        /// The loop in AvancerAuRepos checks this 2.5 ms budget before each step and never stops a
        /// step part-way, so one frame can run past the budget by the length of its last step.
        /// </summary>
        public const float BudgetParImageMs = 2.5f;
        /// <summary>
        /// 1/40 s is 25 ms. A frame whose unscaledDeltaTime is longer counts as heavy, and no work
        /// starts or continues on it.
        /// </summary>
        public const float ImageLegereSecondes = 1f / 40f;

        /// <summary>
        /// Holds the sharedMesh instance IDs whose saved-pose computation has finished, had nothing
        /// to do, or failed. Both sets are cleared whenever the eviction count changes.
        /// </summary>
        private static readonly HashSet<int> pretes = new HashSet<int>();
        /// <summary>
        /// Holds the same kind of IDs for the Idle reference, kept apart so one mesh can be ready
        /// for one reference and not the other.
        /// </summary>
        private static readonly HashSet<int> pretesIdle = new HashSet<int>();
        /// <summary>
        /// Holds the single computation started at rest, or null. Only one exists at a time, and
        /// maillageEnCours and referenceEnCours say which mesh and reference it belongs to so
        /// ReprendreLeCalculDe can hand it over.
        /// </summary>
        private static IEnumerator<bool> enCours;
        private static int maillageEnCours;
        private static CosmeticAttach.ReferenceDePose referenceEnCours = CosmeticAttach.ReferenceDePose.PoseSauvee;
        /// <summary>
        /// Holds the last value of CosmeticCoiffe.SurfacesEvincees that RelireLesEvictions saw.
        /// </summary>
        private static int evictionsVues;

        /// <summary>
        /// These counters and worst-case timings are statistics only. Nothing in this class reads
        /// them back to make a decision.
        /// </summary>
        public static int AssisesPreparees;
        public static int PasJoues;
        public static double PireImageMs;
        public static double PireImageHorsGcMs;

        /// <summary>
        /// Caps how many frames AttendreLePrecuitPuisPreparer waits; after that it goes on even if
        /// the precooked work is still in flight.
        /// </summary>
        public const int ImagesDAttenteDuPrecuit = 30;

        public static bool EnCours { get { return enCours != null; } }

        /// <summary>
        /// Meant to be called every frame while a menu is idle. With nothing in progress it may
        /// start one computation and play its first step; otherwise it plays steps of the current
        /// one within the budget.
        /// </summary>
        public static void AvancerAuRepos(Character modele)
        {
            if (!Application.isPlaying) return;
            // Meme regle que la preparation des hubs : une partie ou une connexion en cours ne recoit pas
            // de morceau.
            if (UI2PreparationDesHubs.PartieOuChargementEnCours) return;
            if (enCours == null)
            {
                // A computation only starts on a light frame outside transitions, the same rule as
                // for continuing one.
                if (modele == null || Time.unscaledDeltaTime > ImageLegereSecondes || UI2Transitions.UneTransitionEstEnVol) return;
                // Evictions are reread before the ready sets are tested, so a mesh whose surfaces
                // were evicted is picked up again.
                RelireLesEvictions();
                int identite = IdentiteDeLAssise(modele.gameObject);
                // An identity of 0 means there is no body renderer or no shared mesh, so there is
                // nothing to key the work on.
                if (identite == 0) return;
                // The saved pose comes first. For example, on the first call for a mesh its ID is
                // not in pretes, so PoseSauvee is chosen; once that finishes, a later call picks
                // Idle.
                CosmeticAttach.ReferenceDePose reference = pretes.Contains(identite) ? CosmeticAttach.ReferenceDePose.Idle : CosmeticAttach.ReferenceDePose.PoseSauvee;
                // Idle work is only started for models wearing a studio hat, and only once per
                // mesh until the next eviction.
                if (reference == CosmeticAttach.ReferenceDePose.Idle
                    && (!PorteUnChapeauDeStudio(modele.gameObject) || pretesIdle.Contains(identite))) return;
                int gcAvant = System.GC.CollectionCount(0);
                Stopwatch chrono0 = Stopwatch.StartNew();
                // The first step runs right away inside PreparerLAssiseDesChapeaux, so this frame
                // pays for it outside the per-step budget loop.
                using (UI2MarqueursDOuverture.PreparationDeLAssise.Auto()) enCours = PreparerLAssiseDesChapeaux(modele.gameObject, reference);
                Noter("premier", chrono0.Elapsed.TotalMilliseconds, System.GC.CollectionCount(0) - gcAvant);
                // A null result means there is nothing more to do, or the work could not start or
                // failed. The mesh is marked ready either way so it is not retried every frame.
                if (enCours == null) { Retenir(identite, reference); return; } // rien a preparer
                maillageEnCours = identite;
                referenceEnCours = reference;
                return;
            }
            // Image trop lourde ou transition en vol : on attend l'image suivante.
            if (Time.unscaledDeltaTime > ImageLegereSecondes || UI2Transitions.UneTransitionEstEnVol) return;
            int gcAvant1 = System.GC.CollectionCount(0);
            Stopwatch chrono = Stopwatch.StartNew();
            using (UI2MarqueursDOuverture.PreparationDeLAssise.Auto())
            try
            {
                // Steps run back to back until 2.5 ms have passed.
                while (chrono.Elapsed.TotalMilliseconds < BudgetParImageMs)
                {
                    // MoveNext returning false means the work is done. The mesh is marked ready
                    // for its reference and the slot is freed for the next model.
                    if (!enCours.MoveNext())
                    {
                        enCours = null;
                        Retenir(maillageEnCours, referenceEnCours);
                        AssisesPreparees++;
                        UnityEngine.Debug.Log("[BBBUI2] UI2_ASSISE_AU_REPOS etat=prete maillage="
                            + maillageEnCours + " pas=" + PasJoues);
                        break;
                    }
                    // Only steps that yielded are counted; the final MoveNext that returns false
                    // is not.
                    PasJoues++;
                }
            }
            catch (Exception exception)
            {
                // On an exception the computation is dropped and the mesh is still marked ready,
                // so it is not tried again until the next eviction.
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_ASSISE_AU_REPOS etat=echec type=" + exception.GetType().Name
                    + " message=" + exception.Message + " consequence=assise-d-un-trait-comme-avant");
                enCours = null;
                Retenir(maillageEnCours, referenceEnCours);
            }
            // This records the whole frame's time, including the step that may have run past the
            // budget.
            Noter("calcul", chrono.Elapsed.TotalMilliseconds, System.GC.CollectionCount(0) - gcAvant1);
        }

        /// <summary>
        /// Logs when a measure exceeds 8 ms or when the hubs' JournaliserLesPas switch is on.
        /// PireImageHorsGcMs only counts measures during which the gen-0 collection count did not
        /// change, so garbage-collection pauses do not inflate it.
        /// </summary>
        private static void Noter(string pas, double ms, int gc)
        {
            if (ms > 8.0 || UI2PreparationDesHubs.JournaliserLesPas)
                UnityEngine.Debug.Log("[BBBUI2] UI2_ASSISE_AU_REPOS" + (ms > 8.0 ? " pas-lourd" : " pas") + " pas=" + pas + " ms="
                    + ms.ToString("0.0", CultureInfo.InvariantCulture) + " f=" + Time.frameCount + " gc=" + gc);
            if (ms > PireImageMs) PireImageMs = ms;
            if (gc == 0 && ms > PireImageHorsGcMs) PireImageHorsGcMs = ms;
        }

        /// <summary>Delegue le calcul a CosmeticAttach.</summary>
        internal static IEnumerator<bool> PreparerLAssiseDesChapeaux(GameObject porteur)
            => PreparerLAssiseDesChapeaux(porteur, CosmeticAttach.ReferenceDePose.PoseSauvee);

        /// <summary>
        /// Opens a pose computation on CosmeticAttach, finds the anchors on the object or any child
        /// (inactive included) and the body renderer, then plays the first step. It returns null if
        /// computing is not allowed, opening is refused, hatTop or the renderer is missing, the
        /// first step already ends the work, or an exception occurs.
        /// </summary>
        internal static IEnumerator<bool> PreparerLAssiseDesChapeaux(GameObject porteur, CosmeticAttach.ReferenceDePose reference)
        {
            if (porteur == null || !CosmeticAttach.CalculDePosePermis) return null;
            bool materielPrepare = false;
            IEnumerator<bool> travail = null;
            try
            {
                if (!CosmeticAttach.OuvrirLeCalcul(porteur, reference, out materielPrepare)) return null;
                CosmeticAnchors anchors = porteur.GetComponent<CosmeticAnchors>();
                if (anchors == null) anchors = porteur.GetComponentInChildren<CosmeticAnchors>(true);
                SkinnedMeshRenderer cible = CosmeticAttach.ResolveBodyRenderer(porteur, porteur.GetComponentInChildren<CreatureAvatar>(true));
                if (anchors == null || anchors.hatTop == null || cible == null) return null;
                travail = CosmeticAttach.PreparerCeQueLitLAssisePasAPas(anchors, cible);
                // A first MoveNext that returns false means the work finished at once; null tells
                // callers that nothing remains.
                if (travail != null && !travail.MoveNext()) travail = null;
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_ASSISE_AU_REPOS etat=echec-du-premier-pas porteur=" + porteur.name
                    + " type=" + exception.GetType().Name + " message=" + exception.Message
                    + " consequence=assise-d-un-trait-comme-avant");
                travail = null;
            }
            finally
            {
                // This runs on every exit of the try, including its early returns, with the flag
                // that OuvrirLeCalcul set. Steps taken later through the returned enumerator run
                // after this close.
                CosmeticAttach.FermerLeCalcul(materielPrepare);
            }
            return travail;
        }

        /// <summary>Point de pose du maillage équipé : termine d'abord le travail commencé dans le menu s'il s'y trouve.</summary>
        internal static IEnumerator<bool> PreparerAvantLaPose(
            GameObject porteur, bool aussiIdle = false, bool sansAttendreLePrecuit = false)
        {
            // Returns null so the caller has nothing to run.
            if (!Application.isPlaying || porteur == null) return null;
            // Si le chemin de CE modele est possede par un precuit encore en vol, on l'attend
            // brievement puis on reprend cet appel.
            string slug = sansAttendreLePrecuit ? null : CosmeticPerchoirPrecuit.SlugDeLaCoquille(AdresseDuModele(porteur));
            // If a precooked job for this model's path is still in flight, the call is retried
            // after a wait. The retry passes sansAttendreLePrecuit, so it waits at most once.
            if (slug != null && CosmeticPerchoirPrecuit.EnVol(slug))
                return AttendreLePrecuitPuisPreparer(porteur, aussiIdle, slug);
            RelireLesEvictions();
            // Idle work is built lazily here. Its body only runs after the saved-pose part has
            // been drained, one frame later, so its ready-set checks see the up-to-date state.
            IEnumerator<bool> apresLaPose = aussiIdle
                ? PreparerAvantLaPosePlusTard(porteur, CosmeticAttach.ReferenceDePose.Idle) : null;
            int identite = IdentiteDeLAssise(porteur);
            // A saved pose that is already ready leaves only the Idle part, which may be null.
            if (identite == 0 || pretes.Contains(identite)) return apresLaPose;
            // If the at-rest loop is working on this same mesh for the saved pose, its enumerator
            // is taken over rather than restarted from scratch.
            IEnumerator<bool> reprise = ReprendreLeCalculEnCours(identite);
            if (reprise != null) return apresLaPose == null ? reprise : Enchainer(reprise, apresLaPose);
            IEnumerator<bool> preparation;
            using (UI2MarqueursDOuverture.PreparationDeLAssise.Auto())
                preparation = PreparerLAssiseDesChapeaux(porteur);
            // The first step already did everything, or nothing could be done, so the mesh is
            // marked ready now.
            if (preparation == null) { pretes.Add(identite); return apresLaPose; }
            IEnumerator<bool> preparationMarquee = Suivre(identite,
                CosmeticAttach.ReferenceDePose.PoseSauvee, preparation);
            return apresLaPose == null ? preparationMarquee : Enchainer(preparationMarquee, apresLaPose);
        }

        /// <summary>Attend que le precuit de ce slug ne soit plus en vol, borne a 30 images, puis redemande
        /// la prise de pose si le modele est encore vivant.</summary>
        private static IEnumerator<bool> AttendreLePrecuitPuisPreparer(GameObject porteur, bool aussiIdle, string slug)
        {
            // Yields one frame at a time for up to 30 frames while the precooked job is in flight.
            for (int i = 0; i < ImagesDAttenteDuPrecuit && CosmeticPerchoirPrecuit.EnVol(slug); i++) yield return true;
            // A destroyed GameObject compares equal to null in Unity, so nothing is prepared for a
            // model destroyed during the wait.
            IEnumerator<bool> suite = porteur != null ? PreparerAvantLaPose(porteur, aussiIdle, sansAttendreLePrecuit: true) : null;
            if (suite == null) yield break;
            using (suite) while (suite.MoveNext()) yield return true;
        }

        /// <summary>Adresse d'un modele : le nom sans le segment (Clone), sous la racine des modeles.</summary>
        private static string AdresseDuModele(GameObject porteur)
        {
            // For example, "Robot (Clone)" is cut to "Robot " and then trimmed, giving
            // "Refonte/HermesCastRoster/Robot".
            string nom = porteur.name;
            int pasClone = nom.IndexOf("(Clone)", StringComparison.Ordinal);
            if (pasClone >= 0) nom = nom.Substring(0, pasClone);
            return "Refonte/HermesCastRoster/" + nom.Trim();
        }

        /// <summary>
        /// Mirrors the saved-pose path using pretesIdle and the Idle reference. Unlike
        /// AvancerAuRepos, it does not check for a studio hat.
        /// </summary>
        private static IEnumerator<bool> PreparerLaPoseIdleAvantLaPose(GameObject porteur)
        {
            int identite = IdentiteDeLAssise(porteur);
            if (identite == 0 || pretesIdle.Contains(identite)) return null;
            IEnumerator<bool> reprise = ReprendreLeCalculIdleEnCours(identite);
            if (reprise != null) return reprise;
            IEnumerator<bool> preparation;
            using (UI2MarqueursDOuverture.PreparationDeLAssise.Auto())
                preparation = PreparerLAssiseDesChapeaux(porteur, CosmeticAttach.ReferenceDePose.Idle);
            if (preparation == null) { pretesIdle.Add(identite); return null; }
            return Suivre(identite, CosmeticAttach.ReferenceDePose.Idle, preparation);
        }

        private static IEnumerator<bool> PreparerAvantLaPosePlusTard(GameObject porteur, CosmeticAttach.ReferenceDePose reference)
        {
            // The first yield pushes the Idle work to at least one frame later.
            yield return true;
            IEnumerator<bool> pas = porteur != null ? PreparerLaPoseIdleAvantLaPose(porteur) : null;
            if (pas == null) yield break;
            using (pas) while (pas.MoveNext()) yield return true;
        }

        /// <summary>
        /// Runs the first enumerator to its end, then the second, and disposes each one even if it
        /// throws.
        /// </summary>
        private static IEnumerator<bool> Enchainer(IEnumerator<bool> premier, IEnumerator<bool> second)
        {
            using (premier) while (premier.MoveNext()) yield return true;
            using (second) while (second.MoveNext()) yield return true;
        }

        private static void RelireLesEvictions()
        {
            // For example, if the count goes from 3 to 4, every mesh must be computed again for
            // both references.
            if (CosmeticCoiffe.SurfacesEvincees != evictionsVues)
            {
                pretes.Clear();
                pretesIdle.Clear();
                evictionsVues = CosmeticCoiffe.SurfacesEvincees;
            }
        }

        /// <summary>
        /// Puts the identity in the ready set that matches the reference.
        /// </summary>
        private static void Retenir(int identite, CosmeticAttach.ReferenceDePose reference)
        {
            (reference == CosmeticAttach.ReferenceDePose.Idle ? pretesIdle : pretes).Add(identite);
        }

        private static bool PorteUnChapeauDeStudio(GameObject modele)
        {
            // A model without a CosmeticAttach component counts as not wearing one.
            CosmeticAttach attach = modele != null ? modele.GetComponent<CosmeticAttach>() : null;
            return attach != null && attach.PorteUnChapeauDeStudio;
        }

        internal static IEnumerator<bool> ReprendreLeCalculEnCours(int identite)
        {
            return ReprendreLeCalculDe(identite, CosmeticAttach.ReferenceDePose.PoseSauvee);
        }

        private static IEnumerator<bool> ReprendreLeCalculIdleEnCours(int identite)
        {
            return ReprendreLeCalculDe(identite, CosmeticAttach.ReferenceDePose.Idle);
        }

        /// <summary>
        /// Hands over the at-rest computation only when both the mesh and the reference match. It
        /// clears enCours so AvancerAuRepos stops stepping it and may start another, and the caller
        /// then owns it.
        /// </summary>
        private static IEnumerator<bool> ReprendreLeCalculDe(int identite, CosmeticAttach.ReferenceDePose reference)
        {
            if (identite == 0 || enCours == null || maillageEnCours != identite || referenceEnCours != reference) return null;
            IEnumerator<bool> a_reprendre = enCours;
            enCours = null;
            maillageEnCours = 0;
            UnityEngine.Debug.Log("[BBBUI2] UI2_ASSISE_AU_REPOS etat=reprise-par-la-vitrine maillage=" + identite);
            return Suivre(identite, reference, a_reprendre);
        }

        private static IEnumerator<bool> Suivre(int identite, CosmeticAttach.ReferenceDePose reference, IEnumerator<bool> pas)
        {
            // The mesh is marked ready only if the enumeration runs to its end. A throw from the
            // work or an early dispose by the caller skips Retenir.
            using (pas) while (pas.MoveNext()) yield return true;
            Retenir(identite, reference);
            AssisesPreparees++;
            UnityEngine.Debug.Log("[BBBUI2] UI2_ASSISE_AU_REPOS etat=prete-avant-la-pose maillage=" + identite);
        }

        /// <summary>
        /// The identity is the instance ID of the body renderer's shared mesh, so models that share
        /// a mesh share readiness. It is 0 when there is no renderer or no mesh.
        /// </summary>
        internal static int IdentiteDeLAssise(GameObject porteur)
        {
            if (porteur == null) return 0;
            SkinnedMeshRenderer rendu = CosmeticAttach.ResolveBodyRenderer(porteur, porteur.GetComponentInChildren<CreatureAvatar>(true));
            return rendu != null && rendu.sharedMesh != null ? rendu.sharedMesh.GetInstanceID() : 0;
        }
    }
}
