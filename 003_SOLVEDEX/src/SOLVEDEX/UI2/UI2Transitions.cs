/*
 * Animates the opening and closing of UI2 screens with DOTween and tracks per-screen transition
 * state in the static `etats` dictionary. JouerLEntree builds a paused entry sequence, and
 * DemarrerLEntreeEnAttente or PoserLEtatFinalSiEnAttente must follow to play it or snap it to its
 * final state. JouerLaSortie fades a screen out and calls its `apres` callback once, on completion
 * or kill. When a full screen gives way to another, MuterAvecFantome temporarily hooks
 * UIManager.DesactivationDifferee so the outgoing screen stays visible as a non-interactive
 * "fantome" that fades out over the incoming one until Finir removes it. Static flags such as
 * `sortieEnCours`, `voileRelaye` and the test-bench switches tie these paths together, and
 * ResetForTests clears all of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // Transitions d'ouverture/fermeture des écrans UI2 : fondu du contenu, glissement
    // éventuel, fondu du voile. Un écran plein qui part peut rester en fantôme le temps
    // que l'écran d'après apparaisse.
    public static class UI2Transitions
    {
        /// <summary>
        /// Prefix used in the error log written when lifting a ghost screen's chrome fails in
        /// Prendre.
        /// </summary>
        public const string FantomeTag = "UI2_FANTOME_DE_SORTIE";
        public const string SortieOrphelineTag = "UI2_TRANSITION_SORTIE_ORPHELINE";
        public const string EtatTag = "UI2_TRANSITION_ETAT";

        // Sous ce seuil d'alpha, le contenu du hub n'est pas considéré comme affiché.
        public const float SeuilDuContenuAffiche = 0.5f;

        /// <summary>
        /// The screen whose animated or simulated exit is running. JouerLaSortie and
        /// ArmerUneSortieDiffereeSimulee set it; the exit's own callback or a forced termination
        /// clears it. While it is set, UneTransitionEstEnVol reports true.
        /// </summary>
        private static UI2MenuBase sortieEnCours;

        /// <summary>
        /// One-shot mark set by RelayerLeVoileALEntree. The next JouerLEntree of that same screen
        /// consumes it and shows the veil at its authored alpha at once instead of fading it in.
        /// </summary>
        private static UI2MenuBase voileRelaye;
        /// <summary>
        /// True only while JouerLaSortie applies a relayed closing under a ghost. A non-modal entry
        /// played during that window snaps to its final state, so the screen revealed underneath
        /// appears already in place.
        /// </summary>
        private static bool revelationSousLeFantome;

        /// <summary>
        /// Test override for UneTransitionEstEnVol; null means the value is computed from the live
        /// state.
        /// </summary>
        private static bool? transitionEnVolForceePourLesBancs;
        /// <summary>
        /// When true, exits are not animated: JouerLaSortie arms a simulated deferred exit, and
        /// both the ghost and relay paths refuse to start.
        /// </summary>
        private static bool sortiesDiffereesPourLesBancs;
        /// <summary>
        /// The pending simulated exit. It runs its callback at most once and is fired by
        /// TerminerLaSortieSeule.
        /// </summary>
        private static Action sortieDiffereeSimulee;

        public static int FantomesEnVol => fantomes.Count;
        /// <summary>
        /// Counts every ghost taken since the last reset. Finishing a ghost does not decrease it;
        /// only OublierLesFantomes sets it back to 0.
        /// </summary>
        public static int FantomesPris { get; private set; }
        /// <summary>
        /// Compares by reference against every live ghost, relay or not.
        /// </summary>
        public static bool EstUnFantome( UIMenuBase ecran )
        {
            if( ecran == null ) return false;
            for( int i = 0; i < fantomes.Count; i++ )
                if( ReferenceEquals( fantomes[ i ].ecran, ecran ) ) return true;
            return false;
        }

        // Un écran plein : ni overlay de jeu, ni modale, ni porteur d'un voile modal.
        public static bool EstUnEcranPlein( UI2MenuBase ecran ) =>
            ecran != null && !ecran.EstUnOverlayDeJeu && !EstUneModale( ecran )
            && ecran.GetComponentInChildren<UI2VoileModal>( true ) == null;

        /// <summary>
        /// Decides whether the outgoing screen can stay on as a ghost. Both screens must be present
        /// and distinct, bench deferral must be off, animation must be on, and the outgoing screen
        /// must be active, not already a ghost, and a full screen. The incoming screen may be a
        /// modal, but it must not be a game overlay or carry a modal veil.
        /// </summary>
        public static bool SortieEnFantomePossible( UI2MenuBase sortant, UI2MenuBase entrant )
        {
            if( sortant == null || entrant == null || sortant == entrant || sortiesDiffereesPourLesBancs )
                return false;
            if( !UI2Mouvement.Anime || !sortant.isActiveAndEnabled || EstUnFantome( sortant ) )
                return false;
            // 0.13 s is the same default the ghost fade uses in DemarrerALImageSuivante. If
            // UI2Motion would pose that duration without animating, no ghost is taken.
            if( UI2Motion.PoserSansAnimer( UI2Motion.DureeClaire( 0.13f ) ) ) return false;
            return EstUnEcranPlein( sortant ) && !entrant.EstUnOverlayDeJeu
                && entrant.GetComponentInChildren<UI2VoileModal>( true ) == null;
        }

        // Applique la mutation en interceptant la désactivation du menu sortant pour le
        // poser en fantôme au lieu de le désactiver.
        public static bool MuterAvecFantome( UI2MenuBase sortant, Action mutation, bool relais )
        {
            // The previous hook is kept so it can be chained and then put back. The hook returns
            // true to mean "this deactivation is handled here".
            Func<UIMenuBase, bool> precedent = UIManager.DesactivationDifferee;
            bool pris = false;
            UIManager.DesactivationDifferee = menu =>
            {
                // Only the first deactivation of `sortant` during the mutation is intercepted. Any
                // other menu, or a second request for the same one, falls through to the previous
                // hook, or to false if there is none.
                if( ReferenceEquals( menu, sortant ) && !pris )
                {
                    pris = Prendre( sortant, relais );
                    return pris;
                }
                return precedent != null && precedent( menu );
            };
            try
            {
                mutation();
            }
            finally
            {
                // The hook is restored in `finally`, so a throwing mutation cannot leave the
                // interception installed for later deactivations.
                UIManager.DesactivationDifferee = precedent;
            }
            // The ghost is raised only after the mutation, so it ends on top of whatever sibling
            // order the mutation left.
            if( pris ) PasserAuDessus( sortant );
            return pris;
        }

        // Le retard de l'entrée : le temps que tient le premier fantôme hors relais posé
        // à l'image courante ou à la précédente ; 0 sinon.
        public static float RetardDEntreeEnCours()
        {
            // The delay applies only to a ghost stamped this frame or the previous one. For
            // example, a ghost taken at frame 100 delays an entry started at frame 101, but not
            // one started at frame 102.
            if( imageDuDernierFantome < 0 || UI2Mouvement.Image - imageDuDernierFantome > 1 ) return 0;
            for( int i = 0; i < fantomes.Count; i++ )
                if( !fantomes[ i ].relais )
                {
                    // Only the first non-relay ghost sets the delay. If its screen has a section
                    // passage, the delay is capped at 0.4523 of the passage's covered time; for
                    // example, a covered time of 0.1 s caps the delay at 0.04523 s.
                    float duree = UI2Motion.DureeClaire( 0.058799f );
                    if( fantomes[ i ].ecran != null && UI2PassageDeSection.DureeDuPassage(
                        fantomes[ i ].ecran, sortie: true, out float couvert ) )
                        duree = Mathf.Min( duree, couvert * 0.4523f );
                    return duree;
                }
            return 0;
        }

        // Clôt tous les fantômes maintenant.
        public static bool TerminerLesFantomes()
        {
            if( fantomes.Count == 0 ) return false;
            // Iterates over a copy because Finir removes each ghost from the list.
            foreach( Fantome f in fantomes.ToArray() )
            {
                // A relay ghost shares the exit sequence of JouerLaSortie, so it is completed
                // through UI2Motion.Terminer rather than killed. Finir kills only non-relay
                // sequences.
                if( f.relais && f.sequence != null && f.sequence.IsActive() ) UI2Motion.Terminer( f.sequence );
                Finir( f );
            }
            return true;
        }

        /// <summary>
        /// Registers each full ghost, other than the entering screen itself, as the outgoing side
        /// of a section passage toward this full screen. The entry is then told to wait for them.
        /// </summary>
        public static void InscrireLesFantomesAuPassage( UI2MenuBase entrant )
        {
            if( entrant == null || !EstUnEcranPlein( entrant ) ) return;
            for( int i = 0; i < fantomes.Count; i++ )
            {
                Fantome f = fantomes[ i ];
                if( f == null || f.ecran == null || ReferenceEquals( f.ecran, entrant )
                    || !EstUnEcranPlein( f.ecran ) )
                    continue;
                UI2PassageDeSection.PrendreLeSortant( f.ecran, f.groupe, entrantVenu: true );
            }
            UI2PassageDeSection.AttendreLeSortant( entrant );
        }

        // Un écran rouvert alors qu'il est encore en fantôme (hors relais) est repris entier.
        public static void ReprendreLeFantome( UI2MenuBase ecran )
        {
            // Walks backwards so that RemoveAt keeps the remaining indices valid. Relay ghosts are
            // left alone because their sequence is the running exit. Restaurer puts back alpha,
            // input and position, but, unlike Finir, never makes the screen leave the display.
            for( int i = fantomes.Count - 1; i >= 0; i-- )
            {
                Fantome f = fantomes[ i ];
                if( ReferenceEquals( f.ecran, ecran ) && !f.relais )
                {
                    fantomes.RemoveAt( i );
                    f.sequence = UI2Motion.Tuer( f.sequence );
                    Restaurer( f );
                }
            }
        }

        /// <summary>
        /// Debug summary, for example "fantomes=1 pris=3 [Name alpha=0.40 relais=0]".
        /// </summary>
        public static string DecrireLesFantomes()
        {
            if( fantomes.Count == 0 ) return "fantomes=0 pris=" + FantomesPris;
            var sb = new StringBuilder( "fantomes=" + fantomes.Count + " pris=" + FantomesPris );
            for( int i = 0; i < fantomes.Count; i++ )
            {
                Fantome f = fantomes[ i ];
                sb.Append( " [" ).Append( f.ecran != null ? f.ecran.ScreenName : "-" ).Append( " alpha=" ).Append( f.groupe != null ? f.groupe.alpha.ToString( "F2" ) : "-" ).Append( " relais=" ).Append( f.relais ? 1 : 0 ).Append( ']' );
            }
            return sb.ToString();
        }

        // Le relais au retour : un écran plein dont l'écran juste en dessous dans la pile
        // est caché ou inactif, ni overlay ni porteur d'un voile modal.
        private static bool RelaiAuRetourPossible( UI2MenuBase ecran, bool enModale )
        {
            // The screen directly below in the stack is the one a return would reveal. The `rang >
            // 0` guard discards the lookup at rank -1 when the screen is at the bottom.
            if( enModale || sortiesDiffereesPourLesBancs || !EstUnEcranPlein( ecran ) ) return false;
            int rang = UI2Menus.RangDansLaPile( ecran );
            UI2MenuBase sousLui = UI2Menus.EcranOuvertAuRang( rang - 1 );
            return rang > 0 && sousLui != null && ( !sousLui.gameObject.activeSelf || sousLui.EstCache )
                && !sousLui.EstUnOverlayDeJeu
                && sousLui.GetComponentInChildren<UI2VoileModal>( true ) == null;
        }

        /// <summary>
        /// Finishes every ghost of the screen. It walks backwards because Finir removes entries.
        /// </summary>
        private static void FinirLeFantomeDe( UI2MenuBase ecran )
        {
            for( int i = fantomes.Count - 1; i >= 0; i-- )
                if( ReferenceEquals( fantomes[ i ].ecran, ecran ) ) Finir( fantomes[ i ] );
        }

        // Place un écran en fantôme ; false s'il est absent ou inactif.
        private static bool Prendre( UI2MenuBase ecran, bool relais )
        {
            // Returning false here makes the DesactivationDifferee hook decline, so the normal
            // deactivation goes ahead.
            if( ecran == null || !ecran.gameObject.activeInHierarchy ) return false;
            var f = new Fantome { ecran = ecran, relais = relais, image = UI2Mouvement.Image };
            RectTransform wrapper = ecran.Wrapper;
            // Uses the same CanvasGroup carrier as PoserLeGroupeDEntree (the wrapper, otherwise
            // the root), so the ghost fades the same group that the entry animated.
            GameObject porteur = wrapper != null ? wrapper.gameObject : ecran.gameObject;
            f.groupe = porteur.GetComponent<CanvasGroup>();
            if( f.groupe == null ) f.groupe = porteur.AddComponent<CanvasGroup>();
            f.contenu = wrapper;
            if( wrapper != null ) f.positionNominale = wrapper.anchoredPosition;
            f.fond = ecran.fond;
            // The background alpha at capture time is kept so Restaurer can put it back after the
            // fade.
            f.alphaDuFond = f.fond != null ? f.fond.color.a : 0;
            // Le fantôme ne prend ni le pointeur ni le focus.
            f.groupe.blocksRaycasts = false;
            f.groupe.interactable = false;
            fantomes.Add( f );
            // This frame stamp is what RetardDEntreeEnCours uses to tell whether a fresh ghost
            // exists.
            imageDuDernierFantome = UI2Mouvement.Image;
            FantomesPris++;
            // Chrome is lifted for hubs and for screens whose wrapper carries chrome. A failure is
            // logged, and the ghost is still taken.
            if( ecran is UI2HubScreen || UI2RelaisDeChrome.ChromeDe( ecran.Wrapper ) != null )
            {
                try { UI2RelaisDeChrome.Relever( ecran ); }
                catch( Exception e )
                {
                    Debug.LogError( "[BBBUI2] " + FantomeTag + " releve-de-chrome ecran=" + ecran.ScreenName
                        + " type=" + e.GetType().Name + " message=" + e.Message );
                }
            }
            // A relay ghost takes no sequence of its own. It adopts the screen's active exit
            // sequence and fades the background over the remaining time; for example, a duration
            // of 0.13 s with 0.05 s elapsed gives 0.08 s. The 0.01 s floor avoids a zero-length
            // fade. If no exit sequence is active, the ghost is kept with no animation.
            if( relais )
            {
                // En relais, le fantôme suit la séquence déjà en cours de l'écran.
                if( etats.TryGetValue( ecran, out Etat entree ) && entree.sequence != null
                    && entree.sequence.IsActive() )
                {
                    f.sequence = entree.sequence;
                    float duree = Mathf.Max( 0.01f,
                        entree.sequence.Duration( false ) - entree.sequence.Elapsed( false ) );
                    if( f.fond != null && f.fond.color.a > 0 )
                        f.fond.DOFade( 0, duree ).SetEase( Ease.InQuad ).SetLink( ecran.gameObject,
                            LinkBehaviour.KillOnDestroy );
                }
                return true;
            }
            // A non-relay ghost's fade starts on the next frame through a coroutine launched by
            // UI2Mouvement.
            UI2Mouvement.Lancer( ecran, DemarrerALImageSuivante( f ) );
            return true;
        }

        // Fait passer l'écran en fantôme au-dessus de ses frères, en retenant son rang.
        private static void PasserAuDessus( UI2MenuBase ecran )
        {
            // Moves the ghost to the last sibling only if it is not already there. The old index
            // is stored in rangNominal so Restaurer can put it back.
            for( int i = 0; i < fantomes.Count; i++ )
            {
                Fantome f = fantomes[ i ];
                if( !ReferenceEquals( f.ecran, ecran ) || f.ecran == null ) continue;
                Transform t = f.ecran.transform;
                if( t.parent != null && t.GetSiblingIndex() != t.parent.childCount - 1 )
                {
                    f.rangNominal = t.GetSiblingIndex();
                    t.SetAsLastSibling();
                }
            }
        }

        /// <summary>
        /// Waits one frame, then gives up if the ghost was finished or its screen destroyed in the
        /// meantime. The group and background fade to 0 while the content drifts down by dX from
        /// its nominal Y, all in parallel. Completion calls Finir.
        /// </summary>
        private static IEnumerator DemarrerALImageSuivante( Fantome f )
        {
            yield return null;
            if( !fantomes.Contains( f ) || f.ecran == null ) yield break;
            if( !UI2PassageDeSection.DureeDuPassage( f.ecran, sortie: true, out float duree ) )
                duree = UI2Motion.DureeClaire( 0.13f );
            Sequence seq = UI2Motion.Sequence( f.ecran.gameObject );
            seq.Insert( 0, f.groupe.DOFade( 0, duree ).SetEase( Ease.OutQuad ) );
            if( f.fond != null )
                seq.Insert( 0, f.fond.DOFade( 0, duree ).SetEase( Ease.OutQuad ) );
            float dX = UI2Motion.DeplacementClair( 4f );
            if( f.contenu != null && dX != 0 )
                seq.Insert( 0, f.contenu.DOAnchorPosY( f.positionNominale.y - dX, duree )
                    .SetEase( Ease.OutQuad ) );
            UI2Transitions.Fantome capture = f;
            seq.OnComplete( () => Finir( capture ) );
            f.sequence = seq;
        }

        // Retire le fantôme, repose son état et quitte l'affichage s'il n'est pas le menu courant.
        private static void Finir( Fantome f )
        {
            // Remove returns false for a ghost that was already finished, which makes Finir
            // idempotent when several paths reach the same ghost.
            if( !fantomes.Remove( f ) ) return;
            // A relay ghost's sequence belongs to the exit in JouerLaSortie, so it is not killed
            // here.
            if( !f.relais ) f.sequence = UI2Motion.Tuer( f.sequence );
            Restaurer( f );
            UI2MenuBase ecran = f.ecran;
            if( ecran == null ) return;
            // If the screen has become the current menu again, it stays displayed. Otherwise, if
            // it is still active and not hidden, it leaves the display unless
            // PrendreSaDesactivation claims the deactivation.
            bool estLeMenuCourant = Singleton<UIManager>.InstanceExists
                && ReferenceEquals( Singleton<UIManager>.Instance.GetCurrentMenu(), ecran );
            if( !estLeMenuCourant && ecran.gameObject.activeSelf && !ecran.EstCache
                && !ecran.PrendreSaDesactivation() )
                ecran.QuitterLAffichage( false );
        }

        private static void Restaurer( Fantome f )
        {
            if( f.ecran == null ) return;
            UI2RelaisDeChrome.RelacherLesPiecesDuFantome( f.ecran );
            UI2PassageDeSection.FinirLeSortant( f.ecran );
            // Background tweens are killed before the alpha is reset, so a running fade cannot
            // overwrite the restored value.
            if( f.fond != null ) { f.fond.DOKill( false ); SetAlpha( f.fond, f.alphaDuFond ); }
            // Only non-relay ghosts get their group and content back here. For relay ghosts, the
            // exit callback restores the final state through Oublier.
            if( !f.relais )
            {
                if( f.groupe != null )
                {
                    f.groupe.alpha = 1;
                    f.groupe.blocksRaycasts = true;
                    f.groupe.interactable = true;
                }
                if( f.contenu != null ) f.contenu.anchoredPosition = f.positionNominale;
            }
            if( f.rangNominal >= 0 && f.ecran.transform.parent != null )
            {
                // The stored index is clamped to the current child count. For example, a stored
                // rank of 5 with 4 children gives index 3.
                f.ecran.transform.SetSiblingIndex( Mathf.Min( f.rangNominal, f.ecran.transform.parent.childCount - 1 ) );
                f.rangNominal = -1;
            }
        }

        /// <summary>
        /// Drops every ghost without restoring it. Relay sequences are only dereferenced, since the
        /// exit owns them, and the frame stamp and counter are reset.
        /// </summary>
        private static void OublierLesFantomes()
        {
            for( int i = 0; i < fantomes.Count; i++ )
                fantomes[ i ].sequence = fantomes[ i ].relais ? null : UI2Motion.Tuer( fantomes[ i ].sequence );
            fantomes.Clear();
            imageDuDernierFantome = -1;
            FantomesPris = 0;
        }

        /// <summary>
        /// A self-hiding hub that is hidden reports false. Other screens, and hubs with no retained
        /// state, report true. Otherwise the group's alpha decides; for example, alpha 0.3 partway
        /// through a fade-in reports false.
        /// </summary>
        public static bool ContenuDuHubAffiche( UI2MenuBase ecran )
        {
            if( ecran != null && ecran.EstUnHubQuiSeCache && ecran.EstCache ) return false;
            if( ecran == null || !ecran.EstUnHubQuiSeCache || !etats.TryGetValue( ecran, out Etat etat )
                || etat == null || etat.groupe == null )
                return true;
            return etat.groupe.alpha >= SeuilDuContenuAffiche;
        }

        // L'alpha du voile tel que créé, capturé à la première entrée si possible.
        public static float AlphaDAuthoringDuVoile( UI2MenuBase ecran )
        {
            if( ecran == null || ecran.fond == null ) return 0;
            if( etats.TryGetValue( ecran, out Etat etat ) && etat != null && etat.alphaDuVoileCapture )
                return etat.alphaDuVoile;
            return ecran.fond.color.a;
        }

        /// <summary>
        /// An "atmosphere" background is neither faded in on entry nor faded out on exit. Modals,
        /// game overlays and screens without a background never qualify.
        /// </summary>
        public static bool FondEstUneAtmosphere( UI2MenuBase ecran, bool enModale )
        {
            if( ecran == null || ecran.fond == null || enModale || ecran.EstUnOverlayDeJeu ) return false;
            return UI2DecorDeMenu.FondPortable( ecran.fond.sprite != null, ecran.fondEstUnAplat,
                AlphaDAuthoringDuVoile( ecran ) );
        }

        /// <summary>
        /// Only one screen can be marked at a time; a later call replaces the mark.
        /// </summary>
        public static void RelayerLeVoileALEntree( UI2MenuBase ecran )
        {
            voileRelaye = ecran;
        }

        /// <summary>
        /// Counts exits ended early by TerminerLaSortieSeule, whether simulated or animated.
        /// </summary>
        public static int SortiesTermineesDeForce { get; private set; }

        public static bool EstEnSortie( UI2MenuBase ecran )
        {
            if( ecran == null ) return false;
            // A simulated exit counts only for the screen it was armed for.
            if( sortieDiffereeSimulee != null && sortieEnCours == ecran ) return true;
            return etats.TryGetValue( ecran, out Etat etat ) && etat.enSortie;
        }

        public static UI2MenuBase SortieEnCours => sortieEnCours;

        private static readonly List<Fantome> fantomes = new List<Fantome>( 2 );
        private static int imageDuDernierFantome = -1;
        /// <summary>
        /// An entry is created by Preparer and removed only by Oublier or ResetForTests.
        /// </summary>
        private static readonly Dictionary<UI2MenuBase, Etat> etats = new Dictionary<UI2MenuBase, Etat>();

        private sealed class Fantome
        {
            public UI2MenuBase ecran;
            public Sequence sequence;
            public CanvasGroup groupe;
            public RectTransform contenu;
            public Vector2 positionNominale;
            public Image fond;
            public float alphaDuFond;
            /// <summary>
            /// A relay ghost rides the screen's exit sequence; a non-relay ghost has a fade
            /// sequence of its own.
            /// </summary>
            public bool relais;
            public int image;
            // Rang d'origine parmi les frères, -1 s'il n'a pas été déplacé.
            public int rangNominal = -1;
        }

        // L'état retenu d'un menu pendant ses transitions.
        private sealed class Etat
        {
            public CanvasGroup groupe;
            public RectTransform contenu;
            public bool alphaDuVoileCapture;
            public Vector2 positionNominale;
            public bool positionNominaleCapturee;
            public RectTransform piece;
            public Vector2 pieceNominale;
            public bool pieceNominaleCapturee;

            public Sequence sequence;
            /// <summary>
            /// Set for the duration of JouerLaSortie's animation; PoserLEtatFinal clears it.
            /// </summary>
            public bool enSortie;
            /// <summary>
            /// True while an entry sequence is built but paused. UneTransitionEstEnVol counts it as
            /// in flight.
            /// </summary>
            public bool enAttenteDeDemarrage;
            /// <summary>
            /// Written by JouerLEntree. EstUneModale reads it, so a screen that never entered is
            /// never reported as a modal.
            /// </summary>
            public bool estUneModale;

            /// <summary>
            /// Stays at 1 until JouerLEntree captures the real veil alpha; it is only applied once
            /// alphaDuVoileCapture is set.
            /// </summary>
            public float alphaDuVoile = 1;
        }

        /// <summary>
        /// An existing state is reused only while its group still exists. When the state is
        /// rebuilt, the positions read at that moment become the rest positions every later slide
        /// returns to.
        /// </summary>
        private static Etat Preparer( UI2MenuBase ecran )
        {
            if( etats.TryGetValue( ecran, out Etat etat ) && etat != null && etat.groupe != null )
                return etat;

            etat = new Etat();
            RectTransform wrapper = ecran.Wrapper;
            CanvasGroup groupe = PoserLeGroupeDEntree( ecran );
            etat.groupe = groupe;
            etat.contenu = wrapper;
            if( wrapper != null )
            {
                etat.positionNominale = wrapper.anchoredPosition;
                etat.positionNominaleCapturee = true;
            }
            RectTransform piece = ( ecran as UI2IGlissementPropre )?.PieceQuiGlisse;
            if( piece != null )
            {
                etat.piece = piece;
                etat.pieceNominale = piece.anchoredPosition;
                etat.pieceNominaleCapturee = true;
            }
            etats[ ecran ] = etat;
            // Coverage in UI2Menus is invalidated because the screen may have just gained a
            // CanvasGroup.
            UI2Menus.InvaliderRecouvrement();
            return etat;
        }

        // L'état final, sans rien animer.
        private static void PoserLEtatFinal( UI2MenuBase ecran, Etat etat )
        {
            // Snaps every retained property back: full alpha and input, unit scale, and nominal
            // content, piece and veil values where they were captured.
            using var marqueur = UI2MarqueursDOuverture.EtatFinal.Auto();
            if( etat == null ) return;
            if( etat.groupe != null ) { etat.groupe.alpha = 1; etat.groupe.blocksRaycasts = true; etat.groupe.interactable = true; }
            if( etat.contenu != null ) etat.contenu.localScale = Vector3.one;
            if( etat.contenu != null && etat.positionNominaleCapturee ) etat.contenu.anchoredPosition = etat.positionNominale;
            if( etat.piece != null && etat.pieceNominaleCapturee ) etat.piece.anchoredPosition = etat.pieceNominale;
            if( ecran != null && ecran.fond != null && etat.alphaDuVoileCapture )
                SetAlpha( ecran.fond, etat.alphaDuVoile );
            etat.enSortie = false;
            UI2PassageDeSection.EntreeFinie( ecran );
            UI2Menus.InvaliderRecouvrement();
            // Chaque abonné est appelé même si un autre échoue.
            if( EtatFinalPose != null && ecran != null )
            {
                // Each subscriber is called on its own, so one that throws is logged by its index
                // and the next is still called.
                Delegate[] abonnes = EtatFinalPose.GetInvocationList();
                for( int i = 0; i < abonnes.Length; i++ )
                    try { ( ( Action<UI2MenuBase> )abonnes[ i ] )( ecran ); }
                    catch( Exception e )
                    {
                        Debug.LogError( "[BBBUI2] UI2_ETAT_FINAL_ABONNE_ECHEC ecran=" + ecran.ScreenName
                            + " abonne=" + i + " type=" + e.GetType().Name + " message=" + e.Message
                            + " consequence=les-autres-abonnes-sont-quand-meme-appeles" );
                    }
            }
        }

        public static event Action<UI2MenuBase> EtatFinalPose;

        /// <summary>
        /// Drops the sequence reference without killing it. The next Preparer then captures fresh
        /// rest positions.
        /// </summary>
        private static void Oublier( UI2MenuBase ecran, bool restaurerLEtatFinal )
        {
            if( ecran == null || !etats.TryGetValue( ecran, out Etat etat ) ) return;
            if( restaurerLEtatFinal ) PoserLEtatFinal( ecran, etat );
            etat.sequence = null;
            etats.Remove( ecran );
        }

        private static void SetAlpha( Image image, float alpha )
        {
            Color couleur = image.color;
            couleur.a = alpha;
            image.color = couleur;
        }

        /// <summary>
        /// Kills every retained sequence and clears all static state, including the bench switches,
        /// ghosts, passages and EtatFinalPose subscribers.
        /// </summary>
        public static void ResetForTests()
        {
            foreach( KeyValuePair<UI2MenuBase, Etat> paire in etats )
                if( paire.Value != null ) UI2Motion.Tuer( paire.Value.sequence );
            etats.Clear();
            sortieEnCours = null;
            voileRelaye = null;
            revelationSousLeFantome = false;
            SortiesTermineesDeForce = 0;
            transitionEnVolForceePourLesBancs = null;
            sortiesDiffereesPourLesBancs = false;
            sortieDiffereeSimulee = null;
            OublierLesFantomes();
            UI2PassageDeSection.ToutOublier();
            EtatFinalPose = null;
        }

        public static bool UneTransitionEstEnVol
        {
            get
            {
                // Checked in order: the test override, then an exit in progress, then any entry
                // waiting to start or any active retained sequence.
                if( transitionEnVolForceePourLesBancs.HasValue )
                    return transitionEnVolForceePourLesBancs.Value;
                if( sortieEnCours != null ) return true;
                foreach( KeyValuePair<UI2MenuBase, Etat> paire in etats )
                {
                    Etat etat = paire.Value;
                    if( etat == null ) continue;
                    if( etat.enAttenteDeDemarrage ) return true;
                    if( etat.sequence != null && etat.sequence.IsActive() ) return true;
                }
                return false;
            }
        }

        public static void ForcerUneTransitionEnVolPourLesBancs( bool? valeur )
            => transitionEnVolForceePourLesBancs = valeur;

        /// <summary>
        /// Priority order: the screen's own duration (60% of it on exit, for example 0.3 becomes
        /// 0.18 before DureeClaire), then game overlays, modals, the section passage, and finally
        /// the 0.13/0.22 defaults.
        /// </summary>
        private static float DureeDuContenu( UI2MenuBase ecran, bool enModale, bool sortie )
        {
            // La durée propre d'un écran passe en premier.
            if( ecran is UI2IGlissementPropre glissement && glissement.DureeDEntreePropre > 0 )
                return UI2Motion.DureeClaire( sortie
                    ? glissement.DureeDEntreePropre * 0.6f
                    : glissement.DureeDEntreePropre );
            if( ecran != null && ecran.EstUnOverlayDeJeu )
                return UI2Motion.DureeClaire( sortie ? 0.09f : 0.12f );
            if( enModale ) return UI2Motion.DureeClaire( sortie ? 0.13f : 0.12f );
            if( UI2PassageDeSection.DureeDuPassage( ecran, sortie, out float passage ) )
                return passage;
            return UI2Motion.DureeClaire( sortie ? 0.13f : 0.22f );
        }

        /// <summary>
        /// The glide uses the screen's own duration in full. A non-modal screen reuses the content
        /// entry duration; a modal uses 0.22 by default.
        /// </summary>
        private static float DureeDuGlissementDEntree( UI2MenuBase ecran, bool enModale )
        {
            if( ecran is UI2IGlissementPropre glissement && glissement.DureeDEntreePropre > 0 )
                return UI2Motion.DureeClaire( glissement.DureeDEntreePropre );
            if( !enModale ) return DureeDuContenu( ecran, false, sortie: false );
            return UI2Motion.DureeClaire( 0.22f );
        }

        private static float DureeDuVoile( UI2MenuBase ecran, bool sortie )
        {
            if( ecran != null && ecran.EstUnOverlayDeJeu )
                return UI2Motion.DureeClaire( sortie ? 0.09f : 0.12f );
            return UI2Motion.DureeClaire( sortie ? 0.13f : 0.16f );
        }

        // Seules les modales qui déclarent leur propre amplitude glissent ; une surface
        // marchande ne glisse jamais.
        public static float AmplitudeDuGlissement( UI2MenuBase ecran, bool enModale )
        {
            // The guards run in order and any of them yields 0. Only a modal implementing
            // UI2IGlissementPropre, with modal gliding allowed, moves; the amplitude is added to
            // X.
            if( UI2Motion.EstUneSurfaceMarchande( ecran ) ) return 0;
            if( ecran == null || !enModale || ecran.EstUnOverlayDeJeu ) return 0;
            if( !UI2Motion.GlissementDeModaleAutorise ) return 0;
            if( !( ecran is UI2IGlissementPropre glissement ) ) return 0;
            return UI2Motion.DeplacementClair( glissement.AmplitudeDeGlissementPropre );
        }

        // L'entrée d'un écran : son et animation ensemble, sans rien bloquer. La séquence
        // est préparée en pause et démarrée par DemarrerLEntreeEnAttente.
        public static void JouerLEntree( UI2MenuBase ecran, bool enModale )
        {
            if( ecran == null || !UI2Mouvement.Anime ) return;
            UI2Sons.OuvertureDEcran( ecran, enModale );
            // Any ghost of this same screen is reclaimed first, so its restored values are then
            // overwritten by the entry setup below.
            ReprendreLeFantome( ecran );
            if( !enModale ) InscrireLesFantomesAuPassage( ecran );
            // The relay mark is consumed only by the screen it names.
            bool prenaitLeRelais = ReferenceEquals( voileRelaye, ecran );
            if( prenaitLeRelais ) voileRelaye = null;
            float dureeDuContenu = DureeDuContenu( ecran, enModale, sortie: false );
            float dureeDuGlissement = DureeDuGlissementDEntree( ecran, enModale );
            float dureeDuVoile = DureeDuVoile( ecran, sortie: false );
            float amplitude = AmplitudeDuGlissement( ecran, enModale );

            Etat etat = Preparer( ecran );
            // Any running sequence, such as an exit, is killed before the entry is built, and
            // enSortie is reset.
            etat.sequence = UI2Motion.Tuer( etat.sequence );
            etat.enSortie = false;
            etat.estUneModale = enModale;

            UnityEngine.UI.Image fond = ecran.fond;
            // The veil alpha is captured only once, so later entries start from the authored value
            // rather than from a faded one.
            if( fond != null && !etat.alphaDuVoileCapture )
            {
                etat.alphaDuVoile = fond.color.a;
                etat.alphaDuVoileCapture = true;
            }
            // The screen snaps instead of animating when UI2Motion poses the duration directly, or
            // during a relayed reveal under a ghost.
            if( UI2Motion.PoserSansAnimer( dureeDuContenu ) ||
                ( revelationSousLeFantome && !enModale ) )
            {
                PoserLEtatFinal( ecran, etat );
                return;
            }

            // Alpha starts at 0, but input is enabled at once, so the screen takes input while it
            // fades in.
            etat.groupe.alpha = 0;
            etat.groupe.blocksRaycasts = true;
            etat.groupe.interactable = true;
            // When a sliding piece exists, only the piece slides and the content stays in place.
            if( etat.contenu != null && amplitude != 0
                && etat.piece == null )
                etat.contenu.anchoredPosition = etat.positionNominale + new Vector2( amplitude, 0 );
            if( etat.piece != null && amplitude != 0 )
                etat.piece.anchoredPosition = etat.pieceNominale + new Vector2( amplitude, 0 );

            // Atmosphere backgrounds and relayed veils appear at their authored alpha immediately
            // and are not tweened. Any other background starts at 0 and fades to that alpha.
            bool fondEstUneAtmosphere = FondEstUneAtmosphere( ecran, enModale ) || prenaitLeRelais;
            if( fond != null )
                SetAlpha( fond, fondEstUneAtmosphere
                    ? etat.alphaDuVoile
                    : 0 );

            // Every tween is inserted at time 0, so the veil, content fade and slide run in
            // parallel. Completion poses the final state.
            Sequence seq = UI2Motion.Sequence( ecran.gameObject );
            if( fond != null && dureeDuVoile > 0 && !fondEstUneAtmosphere )
                seq.Insert( 0, fond.DOFade( etat.alphaDuVoile, dureeDuVoile ).SetEase( Ease.OutQuad ) );
            seq.Insert( 0, etat.groupe.DOFade( 1, dureeDuContenu ).SetEase( Ease.OutQuart ) );
            if( etat.contenu != null && amplitude != 0
                && etat.piece == null )
                seq.Insert( 0, etat.contenu.DOAnchorPosX( etat.positionNominale.x, dureeDuGlissement ).SetEase( Ease.OutQuart ) );
            if( etat.piece != null && amplitude != 0 )
                seq.Insert( 0, etat.piece.DOAnchorPosX( etat.pieceNominale.x, dureeDuGlissement )
                    .SetEase( Ease.OutQuart ) );
            UI2MenuBase capture = ecran;
            Etat captureEtat = etat;
            seq.OnComplete( () => PoserLEtatFinal( capture, captureEtat ) );
            etat.sequence = seq;
            // Built paused: nothing moves until DemarrerLEntreeEnAttente plays it or
            // PoserLEtatFinalSiEnAttente discards it.
            seq.Pause();
            etat.enAttenteDeDemarrage = true;
        }

        // Démarre l'entrée en attente ; si sa séquence n'est plus active, pose l'état final.
        public static bool DemarrerLEntreeEnAttente( UI2MenuBase ecran )
        {
            // Returns false when the screen has no waiting entry, and also when the entry was
            // already killed, in which case the final state is posed.
            if( ecran == null
                || !etats.TryGetValue( ecran, out Etat etat )
                || !etat.enAttenteDeDemarrage )
                return false;
            etat.enAttenteDeDemarrage = false;
            if( etat.sequence == null || !etat.sequence.IsActive() )
            {
                PoserLEtatFinal( ecran, etat );
                return false;
            }
            // A ghost taken this frame or the previous one pushes the start later by
            // RetardDEntreeEnCours. The interval lengthens the sequence; it does not shorten the
            // fades.
            float retard = RetardDEntreeEnCours();
            if( retard > 0 ) etat.sequence.PrependInterval( retard );
            etat.sequence.Play();
            return true;
        }

        /// <summary>
        /// Cancels a waiting entry and snaps the screen to its final state. It does nothing if no
        /// entry is waiting.
        /// </summary>
        public static void PoserLEtatFinalSiEnAttente( UI2MenuBase ecran )
        {
            if( ecran == null
                || !etats.TryGetValue( ecran, out Etat etat )
                || !etat.enAttenteDeDemarrage )
                return;
            etat.enAttenteDeDemarrage = false;
            etat.sequence = UI2Motion.Tuer( etat.sequence );
            PoserLEtatFinal( ecran, etat );
        }

        // La sortie : `apres` est rappelé quand l'animation est jouée jusqu'au
        // bout. Hors animations : false (l'appelant applique la fermeture lui-même).
        public static bool JouerLaSortie( UI2MenuBase ecran, Action apres )
        {
            using var marqueur = UI2MarqueursDOuverture.Sortie.Auto();
            // Returns false on null; otherwise the close sound plays even if a later check makes
            // this return false.
            if( ecran == null || apres == null ) return false;
            UI2Sons.FermetureDEcran( ecran );
            if( sortiesDiffereesPourLesBancs )
                return ArmerUneSortieDiffereeSimulee( ecran, apres );

            if( !UI2Mouvement.Anime ) return false;
            bool enModale = EstUneModale( ecran );
            float dureeDuContenu = DureeDuContenu( ecran, enModale, sortie: true );
            if( UI2Motion.PoserSansAnimer( dureeDuContenu ) ) return false;

            Etat etat = Preparer( ecran );
            etat.sequence = UI2Motion.Tuer( etat.sequence );
            etat.enSortie = true;
            // Replaces any previous sortieEnCours without ending it.
            sortieEnCours = ecran;
            try
            {
                // Exceptions from the screen's pre-exit hook are logged, and the exit continues.
                ecran.AvantLaSortieAnimee();
            }
            catch( Exception ex )
            {
                Debug.LogError( "[BBBUI2] UI2_RELAIS_CHROME ecran=" + ecran.ScreenName
                    + " geste=sortie type=" + ex.GetType().Name + " message=" + ex.Message
                    + " consequence=chrome-sortie-avec-l-ecran" );
            }
            // Input is cut at once, so the leaving screen ignores clicks during its fade.
            etat.groupe.blocksRaycasts = false;
            etat.groupe.interactable = false;

            // retourOmis marks a relayed return: the screen below is revealed immediately, and
            // this screen fades out as a ghost above it.
            bool retourOmis = RelaiAuRetourPossible( ecran, enModale ) && EstUnEcranPlein( ecran );
            UI2MenuBase retourmoteur = UI2Menus.EcranOuvertAuRang( UI2Menus.RangDansLaPile( ecran ) - 1 );
            // A full, non-modal screen registers as the outgoing side of a section passage when it
            // relays onto a full screen below, or when UI2PassageDeSection links the two.
            if( !enModale && EstUnEcranPlein( ecran ) &&
                ( ( retourOmis && EstUnEcranPlein( retourmoteur ) ) ||
                UI2PassageDeSection.Relie( ecran, retourmoteur ) ) )
            {
                UI2PassageDeSection.PrendreLeSortant( ecran, etat.groupe, entrantVenu: false );
            }
            Sequence seq = UI2Motion.Sequence( ecran.gameObject );
            // A relayed return eases out (fast start); a plain exit eases in (slow start).
            seq.Insert( 0, etat.groupe.DOFade( 0, dureeDuContenu )
                .SetEase( retourOmis ? Ease.OutQuad : Ease.InQuad ) );
            float glissementDeSortie = AmplitudeDuGlissement( ecran, enModale );
            if( etat.contenu != null && glissementDeSortie != 0
                && etat.piece == null )
                seq.Insert( 0, etat.contenu.DOAnchorPosX( etat.positionNominale.x + glissementDeSortie,
                    dureeDuContenu ).SetEase( Ease.InQuad ) );
            if( etat.piece != null && glissementDeSortie != 0 )
                seq.Insert( 0, etat.piece.DOAnchorPosX( etat.pieceNominale.x + glissementDeSortie,
                    dureeDuContenu ).SetEase( Ease.InQuad ) );
            UnityEngine.UI.Image fondDeSortie = ecran.fond;
            // Atmosphere backgrounds are not faded on exit.
            if( fondDeSortie != null && FondEstUneAtmosphere( ecran, enModale ) )
                fondDeSortie = null;
            if( fondDeSortie != null )
                seq.Insert( 0, fondDeSortie.DOFade( 0, DureeDeSortieDuVoile( DureeDuVoile( ecran, sortie: true ), dureeDuContenu ) )
                    .SetEase( Ease.InQuad ) );

            UI2MenuBase capture = ecran;
            // One-element arrays serve as mutable flags shared by the closure across both
            // callbacks.
            bool[] tire = new bool[ 1 ];
            bool[] relaye = new bool[ 1 ];
            // The first call ends the passage, restores the final state, clears sortieEnCours and
            // runs `apres`. Later calls do nothing, except that in relay mode the first later call
            // restores the screen and finishes its ghost.
            Action une = () =>
            {
                if( tire[ 0 ] )
                {
                    if( relaye[ 0 ] )
                    {
                        relaye[ 0 ] = false;
                        Oublier( capture, restaurerLEtatFinal: true );
                        FinirLeFantomeDe( capture );
                    }
                    return;
                }
                tire[ 0 ] = true;
                UI2PassageDeSection.FinirLeSortant( capture );
                Oublier( capture, restaurerLEtatFinal: true );
                if( ReferenceEquals( sortieEnCours, capture ) ) sortieEnCours = null;
                apres();
            };
            // Both completion and kill route to `une`, so killing the sequence still closes the
            // screen exactly once.
            seq.OnComplete( () => une() );
            seq.OnKill( () => une() );
            etat.sequence = seq;
            // En relais, la fermeture est appliquée tout de suite sous le fantôme.
            if( retourOmis )
            {
                // `tire` is set before `apres` runs here, so the sequence's own completion does
                // not run `apres` a second time.
                tire[ 0 ] = true;
                if( ReferenceEquals( sortieEnCours, capture ) ) sortieEnCours = null;
                revelationSousLeFantome = true;
                // `apres` runs inside MuterAvecFantome, so the screen's deactivation is
                // intercepted and it stays on as a relay ghost riding this sequence. The `finally`
                // guarantees the reveal flag is lowered even if `apres` throws.
                try { relaye[ 0 ] = MuterAvecFantome( capture, apres, relais: true ); }
                finally { revelationSousLeFantome = false; }
                // If no ghost was taken (for example, the screen was already inactive), the
                // passage and state are settled now; the sequence still plays, but `une` returns
                // early.
                if( !relaye[ 0 ] )
                {
                    UI2PassageDeSection.FinirLeSortant( capture );
                    Oublier( capture, restaurerLEtatFinal: true );
                }
            }
            return true;
        }

        // Le voile sortant ne finit jamais avant le contenu.
        public static float DureeDeSortieDuVoile( float dureeDuVoile, float dureeDuContenu ) =>
            Mathf.Max( dureeDuVoile, dureeDuContenu );

        public static bool SortiesDiffereesPourLesBancs
        {
            get => sortiesDiffereesPourLesBancs;
            set => sortiesDiffereesPourLesBancs = value;
        }

        /// <summary>
        /// Any exit already pending is ended first, so at most one simulated exit waits at a time.
        /// Returning true tells the caller that `apres` will come later.
        /// </summary>
        private static bool ArmerUneSortieDiffereeSimulee( UI2MenuBase ecran, Action apres )
        {
            TerminerLaSortieEnCours();
            sortieEnCours = ecran;
            UI2MenuBase capture = ecran;
            Action suite = apres;
            bool[] tire = new bool[ 1 ];
            sortieDiffereeSimulee = () =>
            {
                if( tire[ 0 ] ) return;
                tire[ 0 ] = true;
                if( ReferenceEquals( sortieEnCours, capture ) ) sortieEnCours = null;
                suite();
            };
            return true;
        }

        // Termine de force la sortie en cours et les fantômes.
        public static bool TerminerLaSortieEnCours()
        {
            using var marqueur = UI2MarqueursDOuverture.TerminerLaSortie.Auto();
            // Both calls are made before combining the results, so the ghosts are finished even
            // when an exit was ended.
            System.Boolean sortieTerminee = TerminerLaSortieSeule();
            System.Boolean fantomesTermines = TerminerLesFantomes();
            return sortieTerminee || fantomesTermines;
        }

        private static bool TerminerLaSortieSeule()
        {
            // A simulated exit is cleared before it is invoked, so re-entrant calls cannot run it
            // twice.
            Action simulee = sortieDiffereeSimulee;
            if( simulee != null )
            {
                sortieDiffereeSimulee = null;
                SortiesTermineesDeForce++;
                simulee();
                return true;
            }
            UI2MenuBase sortant = sortieEnCours;
            if( sortant == null ) return false;
            // sortieEnCours is cleared in every branch; the result is false when there was no
            // retained sequence to end.
            if( !etats.TryGetValue( sortant, out Etat etat ) || etat.sequence == null )
            {
                sortieEnCours = null;
                return false;
            }
            SortiesTermineesDeForce++;
            // The result reports what UI2Motion.Terminer returned for the exit sequence.
            bool ok = UI2Motion.Terminer( etat.sequence );
            sortieEnCours = null;
            return ok;
        }

        public static string DecrireEtat( UI2MenuBase ecran )
        {
            if( ecran == null ) return "ecran=AUCUN";
            bool aEtat = etats.TryGetValue( ecran, out Etat etat ) && etat != null;
            // Uses the retained group and content when state exists; otherwise it searches the
            // hierarchy, including inactive children.
            CanvasGroup groupe = aEtat ? etat.groupe : ecran.GetComponentInChildren<CanvasGroup>( true );
            RectTransform contenu = aEtat ? etat.contenu : ecran.Wrapper;
            Image fond = ecran.fond;
            return "ecran=" + ecran.ScreenName
                + " alphaContenu=" + ( groupe != null ? groupe.alpha.ToString( "F3" ) : "-" )
                + " echelleContenu=" + ( contenu != null ? contenu.localScale.x.ToString( "F4" ) : "-" )
                + " decalageX=" + ( aEtat && etat.positionNominaleCapturee && contenu != null
                    ? ( contenu.anchoredPosition.x - etat.positionNominale.x ).ToString( "F1" ) : "-" )
                + " decalagePiece=" + ( aEtat && etat.pieceNominaleCapturee && etat.piece != null
                    ? ( etat.piece.anchoredPosition.x - etat.pieceNominale.x ).ToString( "F1" ) : "-" )
                + " alphaVoile=" + ( fond != null ? fond.color.a.ToString( "F3" ) : "-" )
                + " raycasts=" + ( groupe != null ? ( groupe.blocksRaycasts ? "1" : "0" ) : "-" )
                + " enSortie=" + ( aEtat && etat.enSortie ? "1" : "0" )
                + " anime=" + ( aEtat && etat.sequence != null && etat.sequence.IsActive() ? "1" : "0" )
                + " ecoule=" + ( aEtat && etat.sequence != null && etat.sequence.IsActive()
                    ? etat.sequence.Elapsed( false ).ToString( "F3" ) : "-" )
                + " duree=" + ( aEtat && etat.sequence != null && etat.sequence.IsActive()
                    ? etat.sequence.Duration( false ).ToString( "F3" ) : "-" )
                + " dt=" + ( Time.unscaledDeltaTime * 1000f ).ToString( "F1" )
                + " regime=" + UI2Motion.RegimeClair;
        }

        // Un écran s'ouvre en modale si un autre menu courant, actif, visible et qui n'est
        // pas un fantôme, est déjà au-dessus.
        public static bool DetecterModaleALOuverture( UI2MenuBase ecran )
        {
            // Returns false without a UIManager instance. A hidden screen or a ghost on top does
            // not make the new screen a modal.
            if( ecran == null || !Singleton<UIManager>.InstanceExists ) return false;
            UIMenuBase au_dessus = Singleton<UIManager>.Instance.GetCurrentMenu();
            return au_dessus != null && !ReferenceEquals( au_dessus, ecran )
                && au_dessus.gameObject.activeSelf && !UI2MenuBase.EstUnEcranCache( au_dessus ) && !EstUnFantome( au_dessus );
        }

        /// <summary>
        /// Gives the content's captured rest position, or zero and false if none was captured.
        /// </summary>
        public static bool PoseNominaleDuContenu( UI2MenuBase ecran, out Vector2 position )
        {
            if( ecran != null && etats.TryGetValue( ecran, out Etat etat )
                && etat != null && etat.positionNominaleCapturee )
            {
                position = etat.positionNominale;
                return true;
            }
            position = Vector2.zero;
            return false;
        }

        public static bool EstUneModale( UI2MenuBase ecran )
        {
            return ecran != null && etats.TryGetValue( ecran, out Etat etat ) && etat.estUneModale;
        }

        /// <summary>
        /// Reuses the CanvasGroup on the wrapper, or on the root when there is no wrapper, and adds
        /// one when it is missing.
        /// </summary>
        public static CanvasGroup PoserLeGroupeDEntree( UI2MenuBase ecran )
        {
            if( ecran == null ) return null;
            RectTransform wrapper = ecran.Wrapper;
            GameObject porteur = wrapper != null ? wrapper.gameObject : ecran.gameObject;
            CanvasGroup groupe = porteur.GetComponent<CanvasGroup>();
            if( groupe == null ) groupe = porteur.AddComponent<CanvasGroup>();
            return groupe;
        }
    }
}
