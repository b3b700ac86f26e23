/*
 * Drives a Unity menu screen where the player adjusts where cosmetic pieces sit on a posed
 * creature, and adjusts that creature's face, before saving the result to the backend. Callers
 * store a requested creature and slot in static fields through DemanderLEmplacement. Init consumes
 * them, empties both drafts and enters Chargement; each OnUpdate then polls the read, the scene,
 * shortcuts, camera framing, the sliced preview, the flash and the legend. Line, tab and button
 * events write into the per-slot placement draft or the face draft, mark the preview dirty and
 * refresh the commands. Nothing reaches the service until Confirmer, which sends placements and
 * then the face; every reply first checks that the screen is alive and still shows the same
 * creature.
 */
using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Events;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Ajuster : un mannequin par creature, sept lignes de reglage par emplacement, un onglet
    /// pour le visage, et Annuler / Retablir / Reinitialiser / Confirmer. Seul Confirmer envoie
    /// les placements au service.
    /// </summary>
    public sealed class UI2AjustementScreen : UI2HubScreen, IUI2VoieDuBandeau
    {
        /// <summary>
        /// Lifecycle of the screen. Init and Cleanup both reset it to Chargement, ApplyData moves
        /// it on once the read resolves, and Confirmer moves Reglage to Enregistrement until a
        /// verdict brings it back to Reglage. Almost every handler returns early unless the value
        /// is Reglage.
        /// </summary>
        public enum Etat
        {
            /// <summary>La lecture de la valeur active n'a pas encore rendu sa decision.</summary>
            Chargement,
            /// <summary>La lecture est impossible ou a expire.</summary>
            Indisponible,
            /// <summary>La creature a ete lue : aucun emplacement ne porte de piece reglable.</summary>
            AucunEmplacement,
            /// <summary>
            /// The slot is chosen and the lines are live. This is the only state in which value
            /// changes, gestures, undo, redo, reset, confirm and keyboard shortcuts have any
            /// effect.
            /// </summary>
            Reglage,
            /// <summary>Le depot est envoye, la reponse attendue.</summary>
            Enregistrement,
        }

        /// <summary>Nom de la rangee d'onglets des sections compactes.</summary>
        public const string NomSections = "Sections";

        /// <summary>
        /// Cached tab row of the compact variant, found by name under contenuDuPanneau. It stays
        /// null on the full layout, which makes every compact-section method a no-op there.
        /// </summary>
        UI2OngletsClair sectionsCompactes;
        /// <summary>
        /// Set once the compact tabs have listeners, so a second WireButtons does not bind them
        /// twice.
        /// </summary>
        bool sectionsCablees;

        /// <summary>La section compacte d'un axe : Position, Rotation ou Taille.</summary>
        public static int SectionDeLAxe(int axe)
        {
            // Maps the seven line indices onto three groups: axes 0–2 give 0, axes 3–5 give 1, and
            // axis 6 or any higher index gives 2. For example, axis 4 is in section 1.
            return axe < 3 ? 0 : axe < 6 ? 1 : 2;
        }

        /// <summary>Rang de l'axe dans sa section compacte.</summary>
        public static int RangDansSaSection(int axe)
        {
            // Position inside the group: axis 1 gives 1, axis 4 gives 4 − 3 = 1, and axis 6 (or
            // any index from 6 up) gives 0, because the last section holds a single axis.
            return axe < 3 ? axe : axe < 6 ? axe - 3 : 0;
        }

        /// <summary>
        /// Called from WireButtons. It binds each compact tab to its section and then opens section
        /// 0, so the screen starts on the first group of axes.
        /// </summary>
        void CablerLesSectionsCompactes()
        {
            // If the tabs are not found this returns without setting the flag, so a later
            // WireButtons call tries again.
            if (sectionsCablees || !TrouverLesSectionsCompactes()) return;

            sectionsCablees = true;
            for (int i = 0; i < sectionsCompactes.onglets.Count; i++)
            {
                // A per-iteration copy, so each delegate captures its own tab index instead of the
                // loop variable's final value.
                int section = i;
                Lier(Bouton(sectionsCompactes.onglets[i]), delegate { ChoisirLaSectionCompacte(section); });
            }
            // Opening section 0 hides the rotation and size lines until another tab is chosen.
            ChoisirLaSectionCompacte(0);
        }

        /// <summary>Cherche les onglets des sections, seulement sur la variante compacte.</summary>
        bool TrouverLesSectionsCompactes()
        {
            // The lookup runs only while nothing is cached, and only when the panel content exists
            // and the screen is the compact variant.
            if (sectionsCompactes == null && contenuDuPanneau != null
                && UI2VarianteCompacte.EstUneVariante(this))
            {
                Transform trouve = contenuDuPanneau.transform.Find(NomSections);
                sectionsCompactes = trouve != null
                    ? trouve.GetComponent<UI2OngletsClair>()
                    : null;
            }
            // True once the tab row is cached; a failed search leaves the field null and is
            // retried on the next call.
            return sectionsCompactes != null;
        }

        /// <summary>
        /// La section s'ouvre a la place des axes : ceux des autres groupes se cachent, avec
        /// leurs en-tetes.
        /// </summary>
        public void ChoisirLaSectionCompacte(int section)
        {
            // Returns before touching SectionCompacte, so on the full layout it keeps its initial
            // −1.
            if (!TrouverLesSectionsCompactes()) return;
            // Out-of-range requests are clamped to the three names: −5 becomes 0 and 9 becomes 2.
            SectionCompacte = Mathf.Clamp(section, 0, NomsDesSections.Length - 1);

            // Each line is shown only if its axis falls in the chosen section. Indices at or
            // beyond NombreDeLignes are left as they are.
            for (int i = 0; i < lignes.Length && i < NombreDeLignes; i++)
            {
                if (lignes[i] == null) continue;
                bool visible = SectionDeLAxe(i) == SectionCompacte;
                // SetActive is called only on an actual change, so repeated calls do not
                // re-trigger activation.
                if (lignes[i].gameObject.activeSelf != visible) lignes[i].gameObject.SetActive(visible);
            }
            Transform panneau = contenuDuPanneau.transform;
            for (int i = 0; i < NomsDesSections.Length; i++)
            {
                bool visible = i == SectionCompacte;
                // Each section may own a header and a rule, looked up by name; for section 0 these
                // are "EnTetePosition" and "EnTetePositionFilet". A name that is not found is
                // skipped.
                string[] noms = { "EnTete" + NomsDesSections[i], "EnTete" + NomsDesSections[i] + "Filet" };
                for (int n = 0; n < noms.Length; n++)
                {
                    Transform item = panneau.Find(noms[n]);
                    if (item != null && item.gameObject.activeSelf != visible) item.gameObject.SetActive(visible);
                }
            }
            for (int i = 0; i < sectionsCompactes.onglets.Count; i++)
            {
                UI2ButtonStyle style = sectionsCompactes.onglets[i];
                if (style == null) continue;
                // actifPermanent keeps the chosen tab drawn as selected; ApplyVisualState repaints
                // it immediately.
                style.actifPermanent = i == SectionCompacte;
                style.ApplyVisualState();
            }
            // Lets the tab row re-lay itself out after the styles change.
            sectionsCompactes.Poser();
        }

        // ------------- Les lignes et les gestes -------------

        void SurValeur(int axe, int valeurAffichee)
        {
            // Live value from line axe while it moves. It is ignored outside Reglage or when no
            // slot is shown. Clearing a previous refusal reverts the Confirm label from "try
            // again".
            if (etat != Etat.Reglage || emplacementCourant.Length == 0) return;
            OublierLeRefus();
            // The line shows a screen value; DepuisLEcran converts it back to the stored unit for
            // this slot and axis before the draft keeps it.
            brouillon.PoserLaValeur(emplacementCourant, axe,
                UI2AjustementBrouillon.DepuisLEcran(emplacementCourant, axe, valeurAffichee));
            // After an explicit value the preview takes the draft value, not whatever the line is
            // displaying mid-glide.
            glissementDApercu = false;
            // The preview is only flagged here and computed later in AppliquerLApercu, so several
            // value events in one frame cost a single preview.
            DemanderLApercu();
            PoserLesCommandes();
        }

        /// <summary>
        /// A line reports the end of a drag together with the value it showed before the drag
        /// began, so the draft can record one undo step for the whole gesture.
        /// </summary>
        void SurGesteTermine(int axe, int avantAffiche)
        {
            // gestesIgnores is raised by TerminerLesGestes(false), so drags that are cut short
            // during cleanup or a forced slot change leave no undo step.
            if (gestesIgnores || etat != Etat.Reglage || emplacementCourant.Length == 0) return;
            brouillon.TerminerLeGeste(emplacementCourant, axe,
                UI2AjustementBrouillon.DepuisLEcran(emplacementCourant, axe, avantAffiche));
            // The line may still be gliding to rest, so the preview follows the displayed value
            // until the glide ends.
            glissementDApercu = true;
            PoserLesCommandes();
        }

        /// <summary>
        /// Forces every placement line and face line to end its current drag. With emettre true the
        /// ends are recorded as usual; with false they are swallowed.
        /// </summary>
        void TerminerLesGestes(bool emettre)
        {
            // The flag is read by SurGesteTermine and SurGesteDuVisageTermine, which the lines
            // call back synchronously from TerminerLeGeste.
            gestesIgnores = !emettre;
            // finally restores the flag even if a line throws, so later genuine gestures are not
            // ignored for good.
            try
            {
                for (int i = 0; i < lignes.Length; i++)
                {
                    if (lignes[i] != null) lignes[i].TerminerLeGeste();
                }
                TerminerLesGestesDuVisage();
                // The face draft is told separately because the face lines' callback is suppressed
                // while gestesIgnores is true.
                if (emettre) brouillonVisage.TerminerLeGeste();
            }
            finally
            {
                gestesIgnores = false;
            }
        }

        /// <summary>
        /// True while any placement line or face line is being dragged. ApplyData checks it so a
        /// data refresh does not yank a line from under the player's finger.
        /// </summary>
        bool UnGesteEstEnCours()
        {
            for (int i = 0; i < lignes.Length; i++)
            {
                if (lignes[i] != null && lignes[i].GesteEnCours) return true;
            }
            return UnGesteDuVisageEstEnCours();
        }

        /// <summary>
        /// Tab index as laid out in the panel: the indices of Emplacements map to their slots, and
        /// the index equal to its length is the face tab. With three slots, index 3 opens the face
        /// and −1 or 4 is ignored.
        /// </summary>
        public void ChoisirLOnglet(int index)
        {
            if (index == Emplacements.Length)
            {
                ChangerDEmplacement(EmplacementVisage);
                return;
            }
            if (index < 0 || index >= Emplacements.Length) return;
            ChangerDEmplacement(Emplacements[index]);
        }

        void ChangerDEmplacement(string slot)
        {
            // Nothing happens outside Reglage, when the slot is already shown, or when the slot
            // cannot be adjusted on this creature right now.
            if (etat != Etat.Reglage || string.Equals(slot, emplacementCourant, StringComparison.Ordinal)
                || !EstReglableIci(slot)) return;
            // Commit any drag in progress so it becomes an undo step of the old slot. Then settle
            // the old slot's preview on its draft value without announcing a limit for a slot that
            // is being left.
            TerminerLesGestes(true);
            SolderLApercu(false);
            // Everything below reads emplacementCourant, so it must change first: tabs, info line,
            // animated lines, commands, camera framing and the new slot's limit message.
            emplacementCourant = slot;
            glissementDApercu = false;
            PoserLesOnglets();
            PoserLaLigneDInformation(true);
            PoserLesLignes(false);
            PoserLesCommandes();
            DemanderLeCadrage(slot);
            DireLaLimiteDeLEmplacementMontre();
        }

        /// <summary>
        /// Steps through the slots in a ring that puts the face last, skipping slots that cannot be
        /// adjusted. With three slots nombre is 4; from index 0 with sens −1 the first candidate is
        /// ((0 − 1) % 4 + 4) % 4 = 3, the face.
        /// </summary>
        void EmplacementVoisin(int sens)
        {
            int nombre = Emplacements.Length + 1;
            // −1 when the current slot is neither in the list nor the face (for example empty),
            // and then nothing moves.
            int courant = VisageMontre ? Emplacements.Length : Array.IndexOf(Emplacements, emplacementCourant);
            if (courant < 0) return;
            // At most nombre − 1 steps, so the loop stops after one full turn without coming back
            // to the current slot.
            for (int pas = 1; pas < nombre; pas++)
            {
                int rang = ((courant + sens * pas) % nombre + nombre) % nombre;
                string slot = rang == Emplacements.Length ? EmplacementVisage : Emplacements[rang];
                if (EstReglableIci(slot))
                {
                    ChangerDEmplacement(slot);
                    return;
                }
            }
        }

        // ------------- Les boutons et les raisons -------------

        public void Annuler()
        {
            // Commits any current drag first, so the undo removes the step the player just made
            // rather than the one before it.
            if (etat != Etat.Reglage) return;
            TerminerLesGestes(true);
            // On the face tab the face draft handles the undo; a false result plays the button's
            // refusal.
            if (VisageMontre)
            {
                if (!GesteGlobalDuVisage(-1)) Refuser(boutonAnnuler);
                return;
            }
            // The preview is settled on the current draft before the draft moves, so the stage and
            // draft agree when the lines start gliding.
            SolderLApercu(true);
            // A false result from the draft makes the button play its refusal animation, and the
            // screen state is left untouched.
            if (!brouillon.Annuler(emplacementCourant))
            {
                Refuser(boutonAnnuler);
                return;
            }
            ApresUnGesteGlobal();
        }

        public void Retablir()
        {
            // Same order as Annuler: commit the drag, divert to the face draft on the face tab,
            // settle the preview, then step the draft forward.
            if (etat != Etat.Reglage) return;
            TerminerLesGestes(true);
            if (VisageMontre)
            {
                if (!GesteGlobalDuVisage(1)) Refuser(boutonRetablir);
                return;
            }
            SolderLApercu(true);
            if (!brouillon.Retablir(emplacementCourant))
            {
                Refuser(boutonRetablir);
                return;
            }
            ApresUnGesteGlobal();
        }

        public void Reinitialiser()
        {
            // Same order as Annuler, but the draft is reset for the current slot (or the face)
            // instead of stepped.
            if (etat != Etat.Reglage) return;
            TerminerLesGestes(true);
            if (VisageMontre)
            {
                if (!GesteGlobalDuVisage(0)) Refuser(boutonReinitialiser);
                return;
            }
            SolderLApercu(true);
            if (!brouillon.Reinitialiser(emplacementCourant))
            {
                Refuser(boutonReinitialiser);
                return;
            }
            ApresUnGesteGlobal();
        }

        /// <summary>
        /// Shared tail of undo, redo and reset on a piece slot. Each line glides over 0.18 s to the
        /// draft's new value. Because glissementDApercu is true, the preview follows the lines
        /// during the glide; AppliquerLApercu then settles on the draft once they stop.
        /// </summary>
        void ApresUnGesteGlobal()
        {
            OublierLeRefus();
            glissementDApercu = true;
            for (int i = 0; i < lignes.Length && i < NombreDeLignes; i++)
            {
                if (lignes[i] != null)
                    lignes[i].GlisserVers(UI2AjustementBrouillon.VersLEcran(emplacementCourant, i,
                        brouillon.Valeur(emplacementCourant, i)), 0.18f);
            }
            DemanderLApercu();
            PoserLesCommandes();
        }

        public void Confirmer()
        {
            if (etat != Etat.Reglage) return;
            TerminerLesGestes(true);
            SolderLApercu(true);
            bool placements = brouillon.Modifie();
            bool visage = brouillonVisage.Modifie;
            // With nothing changed in either draft, the button refuses and no request is sent.
            if (!placements && !visage)
            {
                Refuser(boutonConfirmer);
                return;
            }
            // Only the face changed: the placement request is skipped and the face is sent on its
            // own. Its verdict goes straight to RecevoirLeVerdict.
            if (!placements)
            {
                OublierLeRefus();
                etat = Etat.Enregistrement;
                PoserLEtat();
                PoserLesLignes(true);
                EnvoyerLeVisage(creature);
                return;
            }
            // Only the slots whose draft differs, keyed by slot.
            Dictionary<string, CosmeticPlacement> modifications = brouillon.Modifications();
            foreach (KeyValuePair<string, CosmeticPlacement> modification in modifications)
            {
                // Every modified slot must still hold the same piece the draft was built on (the
                // comparison ignores case). Otherwise the save is refused locally with a
                // non-retryable reason, and RecevoirLeVerdict then re-reads the wardrobe.
                if (!string.Equals(UI2Cosmetiques.PieceReglableDe(creature, modification.Key),
                        brouillon.ObjetDe(modification.Key), StringComparison.OrdinalIgnoreCase))
                {
                    RecevoirLeVerdict(creature, UI2Cosmetiques.VerdictDePlacement.Refus("placement_piece_non_equipee", false));
                    return;
                }
            }
            OublierLeRefus();
            etat = Etat.Enregistrement;
            PoserLEtat();
            PoserLesLignes(true);
            // Captured so the callback can tell whether the screen has moved on to another
            // creature in the meantime.
            string creatureDuGeste = creature;
            Debug.Log("[BBBUI2] UI2_AJUSTER confirmer creature=" + creatureDuGeste + " emplacements=" + modifications.Count);
            // The reply arrives later through a callback. When the face also changed and the
            // placements were accepted, the placement draft is accepted and the face is sent next;
            // the face verdict then closes the save. Any other reply is handled at once.
            UI2Cosmetiques.DemanderLesPlacements(creatureDuGeste, modifications, verdict =>
            {
                // this != null uses Unity's overloaded comparison, which is false once the
                // component is destroyed. The state and creature checks drop replies that arrive
                // after a reset or after the creature has changed.
                if (visage && verdict.reussi && this != null && etat == Etat.Enregistrement
                    && string.Equals(creatureDuGeste, creature, StringComparison.OrdinalIgnoreCase))
                {
                    brouillon.Accepter();
                    EnvoyerLeVisage(creatureDuGeste);
                    return;
                }
                RecevoirLeVerdict(creatureDuGeste, verdict);
            });
        }

        void RecevoirLeVerdict(string creatureDuGeste, UI2Cosmetiques.VerdictDePlacement verdict)
        {
            // Every verdict path starts here, so a destroyed screen or a different creature
            // silently drops the reply.
            if (this == null || !string.Equals(creatureDuGeste, creature, StringComparison.OrdinalIgnoreCase)) return;
            if (verdict.reussi)
            {
                // A success counts only while still saving. Both drafts then take their current
                // values as the new baseline, and the screen returns to Reglage before leaving.
                if (etat != Etat.Enregistrement) return;
                brouillon.Accepter();
                brouillonVisage.Accepter();
                etat = Etat.Reglage;
                Debug.Log("[BBBUI2] UI2_AJUSTER confirmer resultat=succes creature=" + creatureDuGeste);
                // The success toast is shown even if the screen is inactive; only Quitter depends
                // on the screen being active.
                UI2Toasts.MontrerQuandLaPileSePose(UI2Toast.Type.Succes,
                    Mot("ui2_ajuster_succes_titre", "Adjustment saved"),
                    Mot("ui2_ajuster_succes_texte", "Others will see it next match."));
                if (gameObject.activeInHierarchy) Quitter();
                return;
            }
            // On a refusal, Reglage returns so the player can edit again. An empty reason becomes
            // cosmetique_refus_inconnu, and the retryable flag turns the Confirm label into "try
            // again" in PoserLesCommandes.
            etat = Etat.Reglage;
            refusDEcriture = string.IsNullOrEmpty(verdict.raison) ? "cosmetique_refus_inconnu" : verdict.raison;
            refusRetentable = verdict.retentable;
            Debug.Log("[BBBUI2] UI2_AJUSTER confirmer resultat=refus raison=" + refusDEcriture + " retentable=" + refusRetentable);
            // If the screen is inactive the refusal is only stored; the visuals are refreshed when
            // it is shown again.
            if (!gameObject.activeInHierarchy) return;
            PoserLEtat();
            PoserLesLignes(true);
            // The next refusal of the Confirm button announces this server reason once, through
            // DireLeRefusDeVerdict, instead of the generic "no change" message.
            refusDeVerdict = true;
            Refuser(boutonConfirmer);
            // The piece changed under the draft, so the wardrobe is re-read; ApplyData then
            // reconciles the draft with what is really equipped.
            if (refusDEcriture == "placement_piece_non_equipee") RelireLeVestiaire(false);
        }

        /// <summary>
        /// Clears the stored refusal, which reverts the Confirm label and hides the reason text the
        /// next time the info line is drawn.
        /// </summary>
        void OublierLeRefus()
        {
            refusDEcriture = string.Empty;
            refusRetentable = false;
        }

        /// <summary>
        /// Plays the button's refusal feedback; that in turn raises onRefuse, which
        /// QuandUneEntreeRefuse turns into a message.
        /// </summary>
        void Refuser(UI2ButtonStyle style)
        {
            if (style != null) style.Refuse();
        }

        bool DireLeRefusDeVerdict(UI2ButtonStyle style)
        {
            // One-shot: true only for the Confirm button right after a server refusal. The flag is
            // cleared so later refusals fall back to the generic reasons.
            if (!refusDeVerdict || style != boutonConfirmer) return false;
            refusDeVerdict = false;
            UI2Bandeau.AnnoncerLaRaison(refusDEcriture, HoteDuBandeau());
            return true;
        }

        protected override void OnUpdate()
        {
            // Per-frame order: resolve the read, notice pieces appearing or disappearing, read
            // shortcuts, advance framing, push at most one preview slice, then the flash and the
            // legend.
            base.OnUpdate();
            SurveillerLaLecture();
            SurveillerLaScene();
            LireLesRaccourcis();
            AvancerLeCadrage();
            AppliquerLApercu();
            AvancerLeFlash();
            PoserLaLegende();
        }

        void SurveillerLaLecture()
        {
            // Runs only while loading. The && terms bind first, so loading ends when the
            // placements are read, the stage has the creature and no creations are still loading;
            // or when reading is impossible; or after DelaiDeLecture seconds.
            if (etat != Etat.Chargement) return;
            if (PlacementsLus(creature) && SceneALaCreature() && !CreationsEnChargement()
                || LectureImpossible() || Time.unscaledTime - debutDeLaLecture > DelaiDeLecture)
            {
                ApplyData();
                ResoudreEntreeInitiale();
                return;
            }
            // The loading indicator appears only after 0.4 s of waiting, so quick reads never
            // flash it.
            if (Time.unscaledTime - debutDeLaLecture >= 0.4f) MontrerLeChargement();
        }

        void SurveillerLaScene()
        {
            // Each frame, whether each slot can be adjusted is recomputed from the service flag
            // and the stage. The first difference from the cached values re-runs ApplyData, which
            // picks a slot again and refreshes the tabs.
            if (etat != Etat.Reglage && etat != Etat.AucunEmplacement) return;
            for (int i = 0; i < Emplacements.Length && i < reglables.Length; i++)
            {
                bool reglable = reglablesParLeService[i] && stage != null && stage.PorteUnePieceReglable(Emplacements[i]);
                if (reglable != reglables[i])
                {
                    ApplyData();
                    return;
                }
            }
        }

        void LireLesRaccourcis()
        {
            if (etat != Etat.Reglage) return;
            Gamepad pad = Gamepad.current;
            // The keyboard is ignored while a text field has focus, so typing letters does not
            // trigger shortcuts; the gamepad stays active.
            Keyboard clavier = UI2MenuBase.UneSaisieDeTexteALaMain() ? null : Keyboard.current;
            bool ctrl = clavier != null && clavier.ctrlKey.isPressed;
            bool shift = clavier != null && clavier.shiftKey.isPressed;
            PiloterLaRotation(pad);
            // Previous or next slot comes from the tab actions, or from the page keys when Ctrl is
            // not held.
            if (UI2MenuBase.ReadActionDown(TabLeftAction) || !ctrl && UI2PadGlyphes.Current.ClavierPresse(ClePiecePrecedente))
                EmplacementVoisin(-1);
            else if (UI2MenuBase.ReadActionDown(TabRightAction) || !ctrl && UI2PadGlyphes.Current.ClavierPresse(ClePieceSuivante))
                EmplacementVoisin(1);

            // Undo is the restore action or Ctrl+Z without Shift. Redo is the view action, Ctrl+Y
            // or Ctrl+Shift+Z. If both fire in the same frame, undo wins.
            bool annuler = UI2MenuBase.ReadActionDown(RestoreAction)
                || ctrl && !shift && clavier != null && clavier.zKey.wasPressedThisFrame;
            bool retablir = UI2MenuBase.ReadActionDown(ActionVue)
                || ctrl && clavier != null && (clavier.yKey.wasPressedThisFrame || shift && clavier.zKey.wasPressedThisFrame);
            if (annuler) Annuler();
            else if (retablir) Retablir();

            // Confirm is the gamepad west button or Ctrl+S. It runs after the undo and redo checks
            // in the same frame.
            if (pad != null && pad.buttonWest.wasPressedThisFrame
                || ctrl && clavier != null && clavier.sKey.wasPressedThisFrame)
                Confirmer();
        }

        void PoserLaLegende()
        {
            // The slot-change legend names keys and buttons, so it is hidden while the current
            // input device is touch.
            bool visible = UI2Peripherique.Courant != UI2Peripherique.Genre.Tactile;
            if (legendeEmplacement != null && legendeEmplacement.gameObject.activeSelf != visible)
                legendeEmplacement.gameObject.SetActive(visible);
        }

        static string Mot(string terme, string repli)
        {
            // Localized text for a term in the current language, with repli used when the term is
            // not resolved.
            return UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), repli);
        }

        /// <summary>
        /// Key names read through the glyph map for previous and next piece; they are checked only
        /// when Ctrl is up.
        /// </summary>
        public const string ClePiecePrecedente = "souspage.gauche";
        public const string ClePieceSuivante = "souspage.droit";
        /// <summary>
        /// The input action used for redo.
        /// </summary>
        public const string ActionVue = "UISelect";

        /// <summary>La piece portee par un slot. Le visage n'en a pas : il a son repere.</summary>
        public const string EmplacementVisage = "face";

        /// <summary>
        /// Reason returned by VisageReglableIci when the posed model has no face controller.
        /// </summary>
        public const string RaisonVisageAbsent = "ui2_ajuster_raison_visage_absent";

        /// <summary>
        /// Tab, modified-dot and panel for the face. The face panel is shown in place of
        /// contenuDuPanneau when the face slot is current.
        /// </summary>
        public UI2ButtonStyle ongletVisage;
        public GameObject pointVisage;
        public GameObject contenuVisage;

        /// <summary>
        /// Sprites for the eye-shaped visibility buttons, chosen from the face draft's on/off state
        /// for each element.
        /// </summary>
        public Sprite glypheVisible;
        public Sprite glypheMasque;

        /// <summary>
        /// Mirror switch. While it is on, edits to one eye are copied to the other.
        /// </summary>
        public UI2Switch interrupteurMiroir;
        public GameObject ligneMiroir;

        /// <summary>
        /// Marker placed at the projected centre of the current face element; when unset, repere is
        /// used.
        /// </summary>
        public RectTransform repereDuVisage;

        /// <summary>
        /// Face element being edited, 0 to 2. EteintParDefaut reads 0 as the left eye, 1 as the
        /// right eye, and any other value as the mouth.
        /// </summary>
        int elementCourant;

        /// <summary>Dite une fois par geste, pas a chaque pas refuse.</summary>
        bool buteeDiteCeGeste;

        /// <summary>
        /// Catalog name and prefab path, presumably used by the menu system to find and load the
        /// screen.
        /// </summary>
        public const string CatalogName = "UI2AjustementScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2AjustementScreen";
        public const string Tag = "UI2_AJUSTER";
        /// <summary>
        /// Number of placement lines and axes. Loops over lignes stop at this count even if more
        /// lines are assigned.
        /// </summary>
        public const int NombreDeLignes = 7;
        /// <summary>
        /// Stage that poses the creature, computes previews and supplies renderers, zones and
        /// rotation. Most methods do nothing or fall back when it is null.
        /// </summary>
        public UI2CreatureStage stage;
        public UI2SoclePeint socle;
        /// <summary>
        /// Fallback framing windows used by FenetreDansLaBoite when the free screen area cannot be
        /// computed: one for feet and one for the head.
        /// </summary>
        public RectTransform fenetreTete;
        public RectTransform fenetrePieds;
        public TextMeshProUGUI titreEcran;
        public TextMeshProUGUI sousTitreEcran;
        public RectTransform panneau;
        public GameObject contenuDuPanneau;
        public UI2OngletsClair rangeeDOnglets;
        public UI2CosmeticThumbnailView infoVignette;
        public UnityEngine.UI.Image infoGlyphe;
        public TextMeshProUGUI infoNom;
        public TextMeshProUGUI infoNote;
        // La ligne dit pourquoi avant de rayer le bouton.
        public UI2BlocDeRefus infoRefus;
        public TextMeshProUGUI infoRefusTexte;
        public UI2ButtonStyle boutonAnnuler;
        public UI2ButtonStyle boutonRetablir;
        public UI2ButtonStyle boutonReinitialiser;
        public UI2ButtonStyle boutonConfirmer;
        /// <summary>
        /// Icon on the Confirm button, switched between the confirm and retry sprites and hidden
        /// while saving.
        /// </summary>
        public UnityEngine.UI.Image glypheDeConfirmer;
        public Sprite glypheConfirmer;
        public Sprite glypheReessayer;
        /// <summary>Le glyphe du bandeau quand la creature limite un placement.</summary>
        public Sprite glypheLimite;
        /// <summary>
        /// Shown when the creature has no adjustable slot; its button opens or returns to the
        /// collection.
        /// </summary>
        public GameObject etatVide;
        public UI2ButtonStyle boutonCollection;
        /// <summary>
        /// Shown when the read fails or times out; its button calls ReessayerLaLecture.
        /// </summary>
        public GameObject etatIndisponible;
        public UI2ButtonStyle boutonReessayer;
        /// <summary>
        /// Slot-change legend that PoserLaLegende hides on touch devices.
        /// </summary>
        public RectTransform legendeEmplacement;
        public RectTransform legendeTourner;
        public UI2AjustementDisposition disposition;
        /// <summary>
        /// Current screen state.
        /// </summary>
        Etat etat;
        /// <summary>
        /// Whether the last server refusal may be retried. Set together with refusDEcriture and
        /// cleared by OublierLeRefus.
        /// </summary>
        bool refusRetentable;
        /// <summary>
        /// Seconds of loading after which ApplyData and SurveillerLaLecture give up and show the
        /// unavailable state.
        /// </summary>
        public const float DelaiDeLecture = 8f;
        /// <summary>
        /// Unscaled time when the current read began. Init and ReessayerLaLecture reset it; a
        /// failed immediate re-read backdates it.
        /// </summary>
        float debutDeLaLecture;
        /// <summary>
        /// Tracks whether UI2Chargement was shown by this screen, so Cacher is called only to match
        /// a successful Montrer.
        /// </summary>
        bool chargementMontre;

        /// <summary>
        /// Static request from DemanderLEmplacement, copied into strict by Init and then cleared.
        /// </summary>
        static bool strictDemande;
        /// <summary>
        /// Strict opening: ApplyData opens only the requested slot, or no slot at all, and never
        /// falls back to another one.
        /// </summary>
        bool strict;
        /// <summary>
        /// Ensures a strict opening announces why its slot is unavailable only once per opening.
        /// </summary>
        bool raisonStricteDite;

        /// <summary>
        /// Main marker and a second marker (used for the other shoe), plus two sparks placed on
        /// either side of the piece.
        /// </summary>
        public RectTransform repere;
        public RectTransform repereSecond;
        public RectTransform eclatGauche;
        public RectTransform eclatDroit;
        /// <summary>
        /// Studio floor and light/particle décor. Their scale and horizontal position follow the
        /// framing.
        /// </summary>
        public UI2PlateauDeStudio plateau;
        public RectTransform lumiere;
        public RectTransform particules;
        /// <summary>
        /// Render camera given to PoserLeRepere; when null, the canvas camera is used for
        /// projection.
        /// </summary>
        Camera cameraDuRepere;
        /// <summary>
        /// Renderer buffers reused for the current piece and for the hat box while glasses are
        /// shown, so neither query overwrites the other.
        /// </summary>
        readonly List<Renderer> rendusDuRepere = new List<Renderer>();
        readonly List<Renderer> rendusDeLaTete = new List<Renderer>();
        /// <summary>
        /// Eight-corner buffer reused by BoiteProjetee to avoid allocating each frame.
        /// </summary>
        readonly Vector3[] coinsMonde = new Vector3[8];

        /// <summary>Les silhouettes levees, pour ne pas recalculer chaque frame.</summary>
        readonly Dictionary<Renderer, Vector3[]> silhouettes = new Dictionary<Renderer, Vector3[]>();
        /// <summary>
        /// Slot the marker was last placed for. Empty means hidden, so the next placement jumps
        /// instead of gliding.
        /// </summary>
        string repereSlot = string.Empty;
        /// <summary>
        /// Elapsed time of the marker glide, or −1 when no glide is running.
        /// </summary>
        float repereTemps = -1f;
        /// <summary>
        /// Start positions captured when a glide begins; each frame interpolates from them to the
        /// new targets.
        /// </summary>
        Vector2 repereDepart, repereSecondDepart, eclatGaucheDepart, eclatDroitDepart;
        /// <summary>
        /// Whether the piece markers were visible on the last placement. A glide starts only from a
        /// visible marker.
        /// </summary>
        bool repereVisible;
        /// <summary>
        /// Last on-screen box of the current piece in the marker parent's local space, set each
        /// time the marker finds one.
        /// </summary>
        public Rect BoiteDeLaPiece { get; private set; }

        /// <summary>
        /// Framing applied to the stage now. It starts as the wide shot and is interpolated during
        /// a glide.
        /// </summary>
        UI2AjustementCadrage cadrageCourant = UI2AjustementCadrage.PlanLarge;

        // La destination et le depart du glissement.
        UI2AjustementCadrage cadrageDepart;
        /// <summary>
        /// End, duration and elapsed time of the framing glide. cadrageTemps is −1 when no glide
        /// runs.
        /// </summary>
        UI2AjustementCadrage cadrageCible;
        float cadrageDuree;
        float cadrageTemps = -1f;
        /// <summary>
        /// Creature root in box space, known once a studio framing has been computed; the décor
        /// follows it.
        /// </summary>
        Vector2 racineDuStudio;
        bool racineDuStudioConnue;
        /// <summary>
        /// Full-body factor from the last studio framing. Until one is computed,
        /// FacteurEnPiedOuEstime estimates it from the root height.
        /// </summary>
        bool facteurEnPiedCalcule;
        float facteurEnPied = 1f;
        /// <summary>Ouverture de l'ecran : le cadrage attend la fin de l'animation d'ouverture.</summary>
        float instantDOuverture;
        /// <summary>
        /// Pending framing request: null means none, an empty string means the wide shot, otherwise
        /// the slot to frame.
        /// </summary>
        string cadrageDemandePour;
        /// <summary>
        /// Outfit posed on the stage by this screen, so PoserLaCreature skips reposing the same
        /// outfit and RendreLaScene restores the served one.
        /// </summary>
        UI2Tenue tenueServiePosee;
        bool tenuePosee;
        /// <summary>
        /// Four-corner buffer shared by the window and screen-rect conversions.
        /// </summary>
        readonly Vector3[] coinsDeFenetre = new Vector3[4];
        /// <summary>
        /// Rotation controller of the stage, fetched lazily; its automatic return to front is
        /// turned off while the screen is open.
        /// </summary>
        UI2CreatureRotation rotation;

        /// <summary>La vitrine qui accepte un cadrage ; lue une fois, l'absence se dit une fois.</summary>
        IUI2VitrineCadrable cadrable;
        /// <summary>
        /// Static, so the missing-vitrine log is written once for all instances, not once per
        /// opening.
        /// </summary>
        static bool attenteDuCadrageDite;

        /// <summary>
        /// Raised only inside TerminerLesGestes(false), so gesture-end callbacks fired during a
        /// forced stop are ignored.
        /// </summary>
        bool gestesIgnores;

        /// <summary>Pendant un glissement de ligne, l'apercu suit la valeur affichee.</summary>
        bool glissementDApercu;

        /// <summary>
        /// Set after a server refusal so the next refusal of Confirm announces that reason.
        /// </summary>
        bool refusDeVerdict;

        /// <summary>
        /// Dirty flag for the preview, consumed by AppliquerLApercu. glissementEnCours remembers
        /// whether a line was gliding last frame, to detect the end of a glide.
        /// </summary>
        bool apercuDemande;
        bool glissementEnCours;
        /// <summary>
        /// Slot whose creature limit was last announced. It keeps the message to one per time the
        /// limit is reached.
        /// </summary>
        string limiteDitePour;

        /// <summary>
        /// A preview that takes longer than 0.012 s is slow; the next preview then waits for the
        /// time it took, at most 0.1 s.
        /// </summary>
        public const float SeuilDApercuLent = 0.012f;
        public const float ReposDApercuMax = 0.1f;
        /// <summary>
        /// realtimeSinceStartup before which AppliquerLApercu does nothing.
        /// </summary>
        float reposDApercuJusqua;

        /// <summary>
        /// True when the last framing targeted the head (hats or glasses). Switching between head
        /// slots then keeps the camera where it is.
        /// </summary>
        bool cadrageDeLaTete;

        /// <summary>La taille de la racine au dernier cadrage : un changement redemande le cadrage.</summary>
        Vector2 tailleDuCadrage;

        /// <summary>Recadrage d'un glissement de disposition : la camera saute, le mannequin ne bouge pas.</summary>
        bool recadrageSansMouvement;

        /// <summary>
        /// Slot to flash once the framing glide has arrived, or null.
        /// </summary>
        string flashApresCadrage;
        /// <summary>
        /// Property block reused on every frame of the flash.
        /// </summary>
        MaterialPropertyBlock blocDeTravail;

        // ------------- Le repere de la piece -------------

        public void PoserLeRepere(bool immediat)
        {
            // Places the marker without a render camera, so projection uses the canvas camera.
            PoserLeRepere(immediat, null);
        }

        /// <summary>
        /// Called per frame from outside this screen. It projects the current piece's silhouette
        /// into the marker parent, places the marker, the second marker and the sparks, and glides
        /// them for 0.2 s when the slot changes. On the face slot it places the face marker
        /// instead.
        /// </summary>
        public void PoserLeRepere(bool immediat, Camera cameraDeRendu)
        {
            if (repere == null) return;
            cameraDuRepere = cameraDeRendu;
            RectTransform parent = repere.parent as RectTransform;
            if (VisageMontre)
            {
                PoserLeRepereDuVisage(parent);
                return;
            }
            // The face marker is hidden whenever a piece slot is shown.
            Allumer(repereDuVisage, false);
            string slot = emplacementCourant;
            // Markers show only while editing or saving, or outside play mode so the layout stays
            // visible in the editor.
            bool actif = etat == Etat.Reglage || etat == Etat.Enregistrement || !Application.isPlaying;
            Rect boite = default;
            Vector2 attache = Vector2.zero;
            Vector2 second = Vector2.zero;
            bool deux = false;
            // When no box can be found, the markers hide and the slot is forgotten, so the next
            // success places them directly instead of gliding from a stale spot.
            if (!actif || parent == null || stage == null || string.IsNullOrEmpty(slot)
                || !BoiteEcranDeLaPiece(slot, parent, out boite, out attache, out second, out deux))
            {
                MontrerLeRepere(false, false);
                repereSlot = string.Empty;
                return;
            }
            BoiteDeLaPiece = boite;
            // Default layout: sparks 16 units outside the box, at 45 % of the box height down from
            // its top.
            Rect largeur = boite;
            float ecart = 16f;
            float hauteur = 0.45f;
            // For glasses the sparks span the hat too when one is worn, centred on the glasses.
            // With glasses from x 100 to 140 and a hat from 80 to 170, demi is 45, so the sparks
            // sit around 75 and 165, pushed 38 units further out.
            if (slot == "glasses")
            {
                // The hat query fills rendusDeLaTete, leaving the glasses' renderers in
                // rendusDuRepere untouched.
                if (stage.PorteUnePieceReglable("hats")
                    && BoiteEcranDeLaPiece("hats", parent, out Rect chapeau, out _, out _, out _, rendusDeLaTete))
                {
                    float demi = (Mathf.Max(boite.xMax, chapeau.xMax) - Mathf.Min(boite.xMin, chapeau.xMin)) * 0.5f;
                    largeur = Rect.MinMaxRect(boite.center.x - demi, boite.yMin, boite.center.x + demi, boite.yMax);
                }
                ecart = 38f;
                hauteur = 0.15f;
            }
            else if (slot == "shoes")
            {
                hauteur = 0.7f;
            }
            // With a box from y 0 to 200 and hauteur 0.45, the sparks sit at y 110. Shoes use 0.7,
            // so 60.
            float y = boite.yMax - boite.height * hauteur;
            Vector2 gauche = new Vector2(largeur.xMin - ecart, y);
            Vector2 droite = new Vector2(largeur.xMax + ecart, y);
            // A glide starts only on a real slot change in play mode, from a visible marker, with
            // full motion enabled. immediat or any other case snaps to the target.
            bool glisse = !immediat && Application.isPlaying && repereVisible && repereSlot.Length > 0
                && !string.Equals(repereSlot, slot, StringComparison.Ordinal)
                && UI2Motion.RegimeClair == UI2Motion.Regime.Complet;
            if (glisse)
            {
                // Start positions come from the current anchored positions. A missing piece takes
                // its target instead, so it does not move.
                repereDepart = repere.anchoredPosition;
                repereSecondDepart = repereSecond != null ? repereSecond.anchoredPosition : attache;
                eclatGaucheDepart = eclatGauche != null ? eclatGauche.anchoredPosition : gauche;
                eclatDroitDepart = eclatDroit != null ? eclatDroit.anchoredPosition : droite;
                repereTemps = 0f;
            }
            repereSlot = slot;
            float progression = 1f;
            // The glide advances by one frame's unscaled time per call, eases its progress, and
            // returns to −1 once complete.
            if (repereTemps >= 0f)
            {
                repereTemps += Time.unscaledDeltaTime;
                float duree = UI2Motion.DureeClaire(0.2f);
                // A zero duration under reduced motion gives brute = 1, so the glide completes in
                // one call.
                float brute = duree > 0f ? Mathf.Clamp01(repereTemps / duree) : 1f;
                progression = UI2Motion.ProgressionDouce(brute);
                if (brute >= 1f) repereTemps = -1f;
            }
            MontrerLeRepere(true, deux);
            // LerpUnclamped lets an easing curve overshoot past the target if it does so.
            Poser(repere, parent, progression < 1f ? Vector2.LerpUnclamped(repereDepart, attache, progression) : attache);
            if (repereSecond != null && deux)
                Poser(repereSecond, parent, progression < 1f ? Vector2.LerpUnclamped(repereSecondDepart, second, progression) : second);
            Poser(eclatGauche, parent, progression < 1f ? Vector2.LerpUnclamped(eclatGaucheDepart, gauche, progression) : gauche);
            Poser(eclatDroit, parent, progression < 1f ? Vector2.LerpUnclamped(eclatDroitDepart, droite, progression) : droite);
        }

        /// <summary>
        /// Face slot: the marker sits on the projected world centre of the current face element,
        /// with no sparks and no glide.
        /// </summary>
        void PoserLeRepereDuVisage(RectTransform parent)
        {
            CreatureFaceController face = ControleurDuVisage();
            bool actif = etat == Etat.Reglage || etat == Etat.Enregistrement || !Application.isPlaying;
            // A hidden element, a missing controller or a centre that cannot be found hides every
            // marker.
            bool allume = brouillonVisage.EstAllume(elementCourant, EteintParDefaut(elementCourant));
            Vector3 centre = Vector3.zero;
            if (!actif || parent == null || face == null || !allume
                || !face.TryCentreDElementMonde(elementCourant, out centre))
            {
                MontrerLeRepere(false, false);
                Allumer(repereDuVisage, false);
                repereSlot = string.Empty;
                return;
            }
            // The render camera given to PoserLeRepere wins over the canvas camera.
            Camera camera = cameraDuRepere != null ? cameraDuRepere : CameraDuCanevas(parent);
            Vector2 local = Projeter(centre, parent, camera);
            MontrerLeRepere(false, false);
            repereSlot = EmplacementVisage;
            // Any piece glide in progress is dropped, so returning to a piece slot starts without
            // leftover motion.
            repereTemps = -1f;
            RectTransform marque = repereDuVisage != null ? repereDuVisage : repere;
            Allumer(marque, true);
            Poser(marque, parent, local);
        }

        void MontrerLeRepere(bool visible, bool deux = false)
        {
            // Records visibility for the next glide test and toggles the four pieces; the second
            // marker needs both visible and deux.
            repereVisible = visible;
            Allumer(repere, visible);
            Allumer(repereSecond, visible && deux);
            Allumer(eclatGauche, visible);
            Allumer(eclatDroit, visible);
        }

        static void Allumer(RectTransform piece, bool visible)
        {
            // Null-safe and changes activation only when needed.
            if (piece != null && piece.gameObject.activeSelf != visible) piece.gameObject.SetActive(visible);
        }

        static void Poser(RectTransform piece, RectTransform parent, Vector2 local)
        {
            // Anchors are centred, and the point is offset by the parent rect's centre. This turns
            // a parent-local point into an anchoredPosition measured from the centre anchor.
            if (piece == null) return;
            Vector2 centre = new Vector2(0.5f, 0.5f);
            piece.anchorMin = piece.anchorMax = centre;
            piece.anchoredPosition = local - parent.rect.center;
        }

        bool BoiteEcranDeLaPiece(string slot, RectTransform parent, out Rect boite, out Vector2 attache, out Vector2 second, out bool deux)
        {
            // Uses the marker's own renderer buffer.
            return BoiteEcranDeLaPiece(slot, parent, out boite, out attache, out second, out deux, rendusDuRepere);
        }

        bool BoiteEcranDeLaPiece(string slot, RectTransform parent, out Rect boite, out Vector2 attache, out Vector2 second, out bool deux, List<Renderer> tampon)
        {
            // Outputs start empty, so every false return leaves a zero box and zero anchors.
            boite = default;
            attache = second = Vector2.zero;
            deux = false;
            // False when the stage cannot list the slot's renderers or lists none.
            if (!stage.TryRenderersDuSlot(slot, tampon) || tampon.Count == 0) return false;

            // World bounds of the visible renderers only; disabled, inactive or destroyed ones are
            // skipped.
            Bounds union = default;
            bool vide = true;
            for (int i = 0; i < tampon.Count; i++)
            {
                Renderer rendu = tampon[i];
                if (rendu == null || !rendu.enabled || !rendu.gameObject.activeInHierarchy) continue;
                if (vide)
                {
                    union = rendu.bounds;
                    vide = false;
                }
                else
                {
                    union.Encapsulate(rendu.bounds);
                }
            }
            if (vide) return false;

            // For an overlay canvas CameraDuCanevas returns null, which RectTransformUtility
            // treats as screen space.
            Camera camera = cameraDuRepere != null ? cameraDuRepere : CameraDuCanevas(parent);
            // The box comes from the projected silhouette, and BoiteDeLaSilhouette falls back to
            // the projected bounds when needed.
            if (!BoiteDeLaSilhouette(tampon, union, parent, camera, out boite)) return false;

            // Shoes are split into left and right by comparing each renderer's world x with the
            // union's centre x. With both sides present there are two anchors, one per shoe.
            if (slot == "shoes")
            {
                Bounds gauche = default;
                Bounds droite = default;
                bool aGauche = false;
                bool aDroite = false;
                for (int i = 0; i < tampon.Count; i++)
                {
                    Renderer rendu = tampon[i];
                    if (rendu == null || !rendu.enabled || !rendu.gameObject.activeInHierarchy) continue;
                    Bounds bornes = rendu.bounds;
                    if (bornes.center.x < union.center.x)
                    {
                        if (!aGauche)
                        {
                            gauche = bornes;
                            aGauche = true;
                        }
                        else
                        {
                            gauche.Encapsulate(bornes);
                        }
                    }
                    else if (!aDroite)
                    {
                        droite = bornes;
                        aDroite = true;
                    }
                    else
                    {
                        droite.Encapsulate(bornes);
                    }
                }
                // Both sides found: each anchor is a quarter of the way up its own shoe's bounds.
                if (aGauche && aDroite)
                {
                    deux = true;
                    attache = Projeter(PointBas(gauche), parent, camera);
                    second = Projeter(PointBas(droite), parent, camera);
                    return true;
                }
                // All renderers on one side: a single anchor on the union.
                attache = Projeter(PointBas(union), parent, camera);
                return true;
            }

            // Anchor height as a fraction of the piece from its bottom: 0.75 for glasses, 0.34 for
            // hats, 0.5 for anything else.
            float part = slot == "glasses" ? 0.75f : slot == "hats" ? 0.34f : 0.5f;
            // The point is taken on the largest mesh's own axis when possible; otherwise on the
            // screen box, at the same fraction above its bottom.
            attache = PointSurLAxeDeLaPiece(tampon, part, out Vector3 monde)
                ? Projeter(monde, parent, camera)
                : new Vector2(boite.center.x, boite.yMin + boite.height * part);
            return true;
        }

        /// <summary>Un point sur l'axe du plus gros maillage de la piece, a la hauteur demandee.</summary>
        static bool PointSurLAxeDeLaPiece(List<Renderer> rendus, float part, out Vector3 monde)
        {
            // Picks the renderer whose mesh has the largest world-scaled volume and returns a
            // point on its local vertical axis. This follows the piece's own rotation rather than
            // a world-aligned box.
            monde = Vector3.zero;
            Transform repereDuMaillage = null;
            Bounds bornesDuMaillage = default;
            float plusGrandVolume = -1f;
            for (int i = 0; i < rendus.Count; i++)
            {
                Renderer rendu = rendus[i];
                if (rendu == null || !rendu.enabled || !rendu.gameObject.activeInHierarchy) continue;
                Bounds bornes;
                Transform porteur = rendu.transform;
                // Skinned meshes give their bounds in the root bone's space, or the renderer's own
                // space when there is no root bone.
                SkinnedMeshRenderer peau = rendu as SkinnedMeshRenderer;
                if (peau != null)
                {
                    bornes = peau.localBounds;
                    porteur = peau.rootBone != null ? peau.rootBone : rendu.transform;
                }
                else
                {
                    MeshFilter filtre = rendu.GetComponent<MeshFilter>();
                    // A plain renderer without a mesh filter or shared mesh is skipped.
                    if (filtre == null || filtre.sharedMesh == null) continue;
                    bornes = filtre.sharedMesh.bounds;
                }
                // Local size is scaled by the carrier's lossy scale. For example, a 1×1×1 mesh
                // scaled by 2 has volume 8 and beats a 3×1×1 mesh at scale 1 (volume 3).
                Vector3 taille = Vector3.Scale(bornes.size, porteur.lossyScale);
                float volume = Mathf.Abs(taille.x * taille.y * taille.z);
                if (volume > plusGrandVolume)
                {
                    plusGrandVolume = volume;
                    repereDuMaillage = porteur;
                    bornesDuMaillage = bornes;
                }
            }
            if (repereDuMaillage == null) return false;
            // Centred in x and z, at part of the height up from the bottom, then taken to world
            // space by the carrier.
            Vector3 local = new Vector3(bornesDuMaillage.center.x,
                bornesDuMaillage.min.y + bornesDuMaillage.size.y * part, bornesDuMaillage.center.z);
            monde = repereDuMaillage.TransformPoint(local);
            return true;
        }

        static Vector3 PointBas(Bounds bornes)
        {
            // A quarter of the height up from the bottom of the bounds, at their centre.
            Vector3 point = bornes.center;
            point.y = bornes.min.y + bornes.size.y * 0.25f;
            return point;
        }

        /// <summary>
        /// Screen box built from silhouette points of each visible renderer, which is tighter than
        /// projecting the eight corners of an axis-aligned world box.
        /// </summary>
        bool BoiteDeLaSilhouette(List<Renderer> rendus, Bounds union, RectTransform parent, Camera camera, out Rect rect)
        {
            float xMin = float.MaxValue;
            float yMin = float.MaxValue;
            float xMax = float.MinValue;
            float yMax = float.MinValue;
            // One renderer without a silhouette makes the whole piece fall back to the projected
            // union bounds.
            bool sansSilhouette = false;
            for (int i = 0; i < rendus.Count; i++)
            {
                Renderer rendu = rendus[i];
                if (rendu == null || !rendu.enabled || !rendu.gameObject.activeInHierarchy) continue;
                Vector3[] points = Silhouette(rendu);
                if (points == null)
                {
                    sansSilhouette = true;
                    continue;
                }
                Matrix4x4 versLeMonde = rendu.localToWorldMatrix;
                for (int p = 0; p < points.Length; p++)
                {
                    Vector2 local = Projeter(versLeMonde.MultiplyPoint3x4(points[p]), parent, camera);
                    xMin = Mathf.Min(xMin, local.x);
                    yMin = Mathf.Min(yMin, local.y);
                    xMax = Mathf.Max(xMax, local.x);
                    yMax = Mathf.Max(yMax, local.y);
                }
            }
            // xMin > xMax means no point was projected (no visible renderer had points).
            if (sansSilhouette || xMin > xMax) return BoiteProjetee(union, parent, camera, out rect);
            rect = Rect.MinMaxRect(xMin, yMin, xMax, yMax);
            // Boxes half a unit wide or high, or smaller, are rejected as empty.
            return rect.width > 0.5f && rect.height > 0.5f;
        }

        Vector3[] Silhouette(Renderer rendu)
        {
            // Cached per renderer; a cached null is returned too, so a mesh is examined once.
            if (silhouettes.TryGetValue(rendu, out Vector3[] points)) return points;
            points = null;
            // Only MeshRenderer meshes are sampled; skinned or other renderers get null and
            // trigger the fallback box.
            MeshFilter filtre = rendu is MeshRenderer ? rendu.GetComponent<MeshFilter>() : null;
            Mesh maillage = filtre != null ? filtre.sharedMesh : null;
            // For a readable mesh it keeps the vertex furthest along each of the 26 directions of
            // a 3×3×3 grid, plus every pas-th vertex. A 4,600-vertex mesh gives pas = 20, so 230
            // samples plus 26 extremes.
            if (maillage != null && maillage.isReadable)
            {
                Vector3[] sommets = maillage.vertices;
                if (sommets != null && sommets.Length != 0)
                {
                    List<Vector3> retenus = new List<Vector3>(256);
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            for (int dz = -1; dz <= 1; dz++)
                            {
                                if (dx == 0 && dy == 0 && dz == 0) continue;
                                Vector3 direction = new Vector3(dx, dy, dz);
                                float meilleur = float.MinValue;
                                int rang = 0;
                                for (int s = 0; s < sommets.Length; s++)
                                {
                                    float projete = Vector3.Dot(sommets[s], direction);
                                    if (projete > meilleur)
                                    {
                                        meilleur = projete;
                                        rang = s;
                                    }
                                }
                                retenus.Add(sommets[rang]);
                            }
                        }
                    }
                    // Integer division keeps the sample count near 230; for fewer than 230
                    // vertices pas is 1, so every vertex is taken.
                    int pas = Mathf.Max(1, sommets.Length / 230);
                    for (int s = 0; s < sommets.Length; s += pas)
                    {
                        retenus.Add(sommets[s]);
                    }
                    points = retenus.ToArray();
                }
            }
            else if (maillage != null)
            {
                // Vertices of an unreadable mesh cannot be read, so three rings of 16 points on
                // the bounds' ellipse stand in: 48 points.
                Bounds bornes = maillage.bounds;
                List<Vector3> anneaux = new List<Vector3>(48);
                for (int niveau = 0; niveau < 3; niveau++)
                {
                    // niveau × 0.5 puts the rings at the bottom, the middle and the top of the
                    // bounds.
                    float y = bornes.min.y + bornes.size.y * niveau * 0.5f;
                    for (int k = 0; k < 16; k++)
                    {
                        float angle = k * Mathf.PI * 2f / 16f;
                        anneaux.Add(new Vector3(bornes.center.x + bornes.extents.x * Mathf.Cos(angle), y,
                            bornes.center.z + bornes.extents.z * Mathf.Sin(angle)));
                    }
                }
                points = anneaux.ToArray();
            }
            // The cache is emptied once it holds more than 64 renderers, which bounds its size
            // when pieces change.
            if (silhouettes.Count > 64) silhouettes.Clear();
            silhouettes[rendu] = points;
            return points;
        }

        /// <summary>
        /// Projects the eight corners of world bounds and keeps their screen-local extent. Bits 0,
        /// 1 and 2 of i choose the sign on x, y and z; for example i = 5 gives +x, −y, +z.
        /// </summary>
        bool BoiteProjetee(Bounds bornes, RectTransform parent, Camera camera, out Rect rect)
        {
            Vector3 centre = bornes.center;
            Vector3 demi = bornes.extents;
            float xMin = float.MaxValue;
            float yMin = float.MaxValue;
            float xMax = float.MinValue;
            float yMax = float.MinValue;
            for (int i = 0; i < 8; i++)
            {
                coinsMonde[i] = centre + new Vector3((i & 1) == 0 ? -demi.x : demi.x,
                    (i & 2) == 0 ? -demi.y : demi.y, (i & 4) == 0 ? -demi.z : demi.z);
                Vector2 local = Projeter(coinsMonde[i], parent, camera);
                xMin = Mathf.Min(xMin, local.x);
                yMin = Mathf.Min(yMin, local.y);
                xMax = Mathf.Max(xMax, local.x);
                yMax = Mathf.Max(yMax, local.y);
            }
            rect = Rect.MinMaxRect(xMin, yMin, xMax, yMax);
            return rect.width > 0.5f && rect.height > 0.5f;
        }

        /// <summary>
        /// World point → screen pixel → local point of parent. The same camera is used both ways,
        /// and null means an overlay canvas.
        /// </summary>
        static Vector2 Projeter(Vector3 monde, RectTransform parent, Camera camera)
        {
            Vector2 ecran = RectTransformUtility.WorldToScreenPoint(camera, monde);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, ecran, camera, out Vector2 local);
            return local;
        }

        /// <summary>Repart d'un etat neuf a chaque ouverture.</summary>
        void PreparerLaScene()
        {
            // La page s'ouvre sur le plan large, sans glissement.
            instantDOuverture = Time.unscaledTime;
            // Resets every per-opening value so nothing carries over from a previous session: no
            // pending framing, no preview debt, no remembered limit, no cached root or
            // silhouettes.
            cadrageDemandePour = null;
            cadrageTemps = -1f;
            tenuePosee = false;
            apercuDemande = false;
            reposDApercuJusqua = 0f;
            ApercusCalcules = 0;
            glissementEnCours = false;
            limiteDitePour = null;
            facteurEnPied = 1f;
            facteurEnPiedCalcule = false;
            racineDuStudioConnue = false;
            cadrageDeLaTete = false;
            tailleDuCadrage = Vector2.zero;
            recadrageSansMouvement = false;
            // Cached silhouettes belong to the previous pieces' renderers.
            silhouettes.Clear();
            repereSlot = string.Empty;
            repereTemps = -1f;
            cadrageCourant = UI2AjustementCadrage.PlanLarge;
            // The wide shot is applied immediately, without a glide.
            AppliquerLeCadrage();
            rotation = stage != null ? stage.Rotation : null;
            if (rotation != null)
            {
                // Automatic return is disabled so the player's rotation stays put; the creature
                // starts facing front.
                rotation.retourAutomatique = false;
                rotation.PoserDeFace();
            }
        }

        void RendreLaScene()
        {
            // Restores the flashed renderers' original property blocks before leaving.
            ArreterLeFlash();
            flashApresCadrage = null;
            cadrageDemandePour = null;
            cadrageDeLaTete = false;
            cadrageTemps = -1f;
            // pas de glide à chaud
            cadrageCourant = UI2AjustementCadrage.PlanLarge;
            AppliquerLeCadrage();
            // Drops sliced previews still in progress, tagged with the reason for closing.
            if (stage != null) stage.AbandonnerLesApercusDecoupes("fermeture-ecran");
            // Puts back the creature's served outfit only if this screen posed one, so the stage
            // no longer shows draft placements.
            if (stage != null && tenuePosee && stage.AUneCreature && !String.IsNullOrEmpty(creature))
            {
                stage.ChangerDeTenue(UI2Tenue.De(creature));
            }
            tenuePosee = false;
            // Removes the face preview so the served face shows again.
            if (stage != null) stage.PoserLApercuDuVisage(null);
        }

        void PoserLaCreature()
        {
            // Reposes only when the wanted outfit differs from the one this screen last posed.
            if (stage == null || String.IsNullOrEmpty(creature)) return;
            UI2Tenue voulue = UI2Tenue.De(creature);
            if (tenuePosee && voulue.Equals(tenueServiePosee)) return;
            // Poses at the featured size, applies the tint, and makes the mannequin follow the
            // account's face.
            stage.Poser(creature, UI2TailleCreature.Vedette, voulue);
            stage.AppliquerTeinte(UI2Cosmetiques.CouleurDeTeinte(creature));
            // Le regard du mannequin est le tien : meme contrat que le volet Rotation.
            stage.SuivreLeVisageDuCompte();
            tenueServiePosee = voulue;
            tenuePosee = true;
        }

        bool SceneALaCreature()
        {
            return stage != null && stage.AUneCreature;
        }

        // ------------- Le mannequin et les fenetres -------------

        void ReconcilierLeBrouillon()
        {
            // Un slot sans reglage possible est oublie ; les autres sont reconcilies avec la
            // piece reglable de la creature reglee et le placement servi.
            for (int i = 0; i < Emplacements.Length; i++)
            {
                string slot = Emplacements[i];
                // Not adjustable per the service: the slot's draft is dropped.
                if (!UI2Cosmetiques.EstReglable(creature, slot))
                {
                    brouillon.Oublier(slot);
                    continue;
                }
                // Otherwise the draft is reconciled with the piece currently adjustable and the
                // placement the service holds, so a changed piece or served value reaches the
                // draft.
                brouillon.Reconcilier(slot,
                    UI2Cosmetiques.PieceReglableDe(creature, slot),
                    UI2Cosmetiques.PlacementServi(creature, slot));
            }
        }

        /// <summary>
        /// Pushes every open draft slot onto the stage at once (not sliced), skipping slots whose
        /// posed placement already matches or whose piece is not worn.
        /// </summary>
        void AppliquerLesApercusDuBrouillon()
        {
            if (stage == null || !stage.AUneCreature) return;
            for (int i = 0; i < Emplacements.Length; i++)
            {
                string slot = Emplacements[i];
                if (!brouillon.EstOuvert(slot) || !stage.PorteUnePieceReglable(slot)) continue;
                CosmeticPlacement courant = brouillon.Courant(slot);
                if (stage.PlacementPose(slot) != courant) stage.ApercuDuPlacement(slot, courant);
            }
        }

        // ------------- L'apercu : un calcul au mouvement, jamais une simulation -------------

        void DemanderLApercu()
        {
            // Flag only; the work happens in AppliquerLApercu on the next update.
            apercuDemande = true;
        }

        /// <summary>
        /// At most one slow preview per frame. It runs when something requested it or while the
        /// shown slot's line glides, and never during the rest window after a slow preview.
        /// </summary>
        void AppliquerLApercu()
        {
            bool glisse = false;
            for (int i = 0; i < lignes.Length; i++)
            {
                if (lignes[i] != null && lignes[i].EnGlissement)
                {
                    glisse = true;
                    break;
                }
            }
            // The frame a glide stops, one more preview is requested so the stage settles on the
            // draft value.
            if (glissementEnCours && !glisse) apercuDemande = true;
            glissementEnCours = glisse;
            bool suivre = glisse && glissementDApercu;
            if (!apercuDemande && !suivre) return;
            // Waiting leaves apercuDemande set, so the work resumes once the rest window ends.
            if (Time.realtimeSinceStartup < reposDApercuJusqua) return;
            apercuDemande = false;
            // The request is consumed even if the state or stage rules out a preview.
            if ((etat != Etat.Reglage && etat != Etat.Enregistrement) || stage == null || !stage.AUneCreature) return;

            bool enCalcul = false;
            for (int i = 0; i < Emplacements.Length; i++)
            {
                string slot = Emplacements[i];
                // Only the shown slot follows the displayed values during a glide; other slots use
                // their drafts.
                bool montre = suivre && slot == emplacementCourant;
                if (!stage.PorteUnePieceReglable(slot)) continue;
                if (!montre && !brouillon.EstOuvert(slot)) continue;
                CosmeticPlacement voulu = montre ? PlacementMontre() : brouillon.Courant(slot);
                if (stage.PlacementPose(slot) == voulu) continue;
                // Sliced computation. A slow result ends the frame and keeps the request alive,
                // unless it was the last slot. With three slots, a slow slot 0 leaves slots 1 and
                // 2 for the next frame after the rest.
                if (CalculerLApercu(slot, voulu, true, true, ref enCalcul) && i < Emplacements.Length - 1)
                {
                    apercuDemande = true;
                    return;
                }
            }
            // A slice still computing keeps the request alive, so it is polled again next frame.
            if (enCalcul) apercuDemande = true;
        }

        /// <summary>
        /// Synchronous settle: every open slot is previewed at its draft value right away, not
        /// sliced. Any pending follow-the-line preview is cancelled.
        /// </summary>
        void SolderLApercu(bool direLaLimite = true)
        {
            apercuDemande = false;
            glissementDApercu = false;
            if (stage == null || !stage.AUneCreature) return;
            for (int i = 0; i < Emplacements.Length; i++)
            {
                string slot = Emplacements[i];
                if (!brouillon.EstOuvert(slot) || !stage.PorteUnePieceReglable(slot)) continue;
                CosmeticPlacement courant = brouillon.Courant(slot);
                if (stage.PlacementPose(slot) != courant) CalculerLApercu(slot, courant, direLaLimite);
            }
        }

        bool CalculerLApercu(string slot, CosmeticPlacement voulu, bool direLaLimite = true)
        {
            bool enCalcul = false;
            // Non-sliced path: a throwaway flag, since a synchronous preview never reports "still
            // computing".
            return CalculerLApercu(slot, voulu, direLaLimite, false, ref enCalcul);
        }

        /// <summary>Pose un apercu et dit s'il a coute assez pour laisser souffler la frame suivante.</summary>
        bool CalculerLApercu(string slot, CosmeticPlacement voulu, bool direLaLimite, bool decoupe, ref bool enCalcul)
        {
            // Measures the preview call in real time to decide whether the next frame should rest.
            float debut = Time.realtimeSinceStartup;
            if (decoupe)
            {
                // A sliced preview may report EnCalcul, which tells AppliquerLApercu to ask again
                // next frame.
                if (stage.ApercuDuPlacementDecoupe(slot, voulu) == CosmeticAttach.EtatDuPlacementDecoupe.EnCalcul)
                    enCalcul = true;
            }
            else
            {
                stage.ApercuDuPlacement(slot, voulu);
            }
            float cout = Time.realtimeSinceStartup - debut;
            // Cost and count are exposed through public properties, presumably for diagnostics.
            DernierCoutDApercuMs = cout * 1000f;
            ApercusCalcules++;
            // The limit is checked only for the shown slot, and only once the stage has really
            // posed the wanted placement.
            if (direLaLimite && slot == emplacementCourant && stage.PlacementPose(slot) == voulu)
                DireLaLimiteSiAtteinte(slot, voulu);
            // A cost of 0.03 s rests 0.03 s; a cost of 0.5 s rests only 0.1 s.
            if (cout > SeuilDApercuLent)
            {
                reposDApercuJusqua = Time.realtimeSinceStartup + Mathf.Min(cout, ReposDApercuMax);
                return true;
            }
            return false;
        }

        public int ApercusCalcules { get; private set; }
        public float DernierCoutDApercuMs { get; private set; }

        /// <summary>
        /// Compares what the player asked for with what the stage really applied. Any difference
        /// means the creature clamped an axis.
        /// </summary>
        void DireLaLimiteSiAtteinte(string slot, CosmeticPlacement voulu)
        {
            CosmeticPlacement effectif = stage.PlacementEffectif(slot);
            if (effectif == voulu)
            {
                // Back within limits: the latch is released so the next time the limit is reached
                // it is announced again.
                if (limiteDitePour == slot) limiteDitePour = null;
                return;
            }
            if (limiteDitePour == slot) return;   // une fois par atteinte, ni a chaque frame
            limiteDitePour = slot;
            // Seuls les curseurs des axes refuses se secouent.
            for (int i = 0; i < lignes.Length && i < NombreDeLignes; i++)
            {
                // Axis by axis, the effective and wanted placements are compared; only the lines
                // whose axis was clamped pulse.
                if (lignes[i] != null && lignes[i].curseur != null && effectif[i] != voulu[i])
                    lignes[i].curseur.Battre();
            }
            UI2Bandeau.Annoncer("ui2_ajuster_raison_limite_creature", "Limit reached for this creature.", glypheLimite,
                HoteDuBandeau());
        }

        void DireLaLimiteDeLEmplacementMontre()
        {
            // Rechecks the shown slot's limit after a slot change or data refresh, but only if the
            // stage already shows the draft value.
            if (etat != Etat.Reglage || stage == null || emplacementCourant.Length == 0
                || !stage.PorteUnePieceReglable(emplacementCourant)) return;
            CosmeticPlacement courant = brouillon.Courant(emplacementCourant);
            if (stage.PlacementPose(emplacementCourant) == courant) DireLaLimiteSiAtteinte(emplacementCourant, courant);
        }

        // ------------- Bouger sur du reel -------------

        readonly int[] valeursAffichees = new int[NombreDeLignes];

        /// <summary>Le placement que les lignes affichent, ou celui du brouillon s'il n'est pas valide.</summary>
        CosmeticPlacement PlacementMontre()
        {
            // Each axis takes the line's displayed value converted back from screen units; a
            // missing line falls back to the draft value.
            for (int i = 0; i < valeursAffichees.Length; i++)
            {
                valeursAffichees[i] = i < lignes.Length && lignes[i] != null
                    ? UI2AjustementBrouillon.DepuisLEcran(emplacementCourant, i, lignes[i].ValeurAffichee)
                    : brouillon.Valeur(emplacementCourant, i);
            }
            // If the combination is rejected by TryCreate, the draft's placement is used, so the
            // preview never shows something invalid.
            if (!CosmeticPlacement.TryCreate(valeursAffichees, out CosmeticPlacement montre, out string _))
                return brouillon.Courant(emplacementCourant);
            return montre;
        }

        // ------------- Le cadrage -------------

        void PiloterLaRotation(Gamepad pad)
        {
            // The stage's rotation may appear after opening, so it is fetched here if
            // PreparerLaScene found none.
            if (rotation == null && stage != null)
            {
                rotation = stage.Rotation;
                if (rotation != null) rotation.retourAutomatique = false;
            }
            if (rotation == null) return;

            // The right stick turns the mannequin every frame; pressing the stick brings it back
            // to front.
            rotation.PiloterAuStickDroit();
            if (pad != null && pad.rightStickButton.wasPressedThisFrame) rotation.RevenirDeFace();
        }

        void DemanderLeCadrage(string slot)
        {
            // Le visage se cadre comme les lunettes.
            if (slot == EmplacementVisage)
            {
                // The face uses the glasses framing. If the head is already framed and nothing is
                // pending, nothing changes. The face never flashes.
                if (cadrageDeLaTete && cadrageDemandePour == null) return;
                cadrageDemandePour = "glasses";
                flashApresCadrage = null;
                return;
            }
            // Moving between hat and glasses while already framed on the head keeps the camera and
            // only flashes the new piece.
            if ((slot == "hats" || slot == "glasses") && cadrageDeLaTete && cadrageDemandePour == null)
            {
                flashApresCadrage = slot;
                return;
            }
            // A null slot becomes an empty request (the wide shot) and clears the flash; a named
            // slot asks for a flash after arrival.
            cadrageDemandePour = slot ?? string.Empty;
            flashApresCadrage = string.IsNullOrEmpty(slot) ? null : slot;
        }

        /// <summary>
        /// Une taille de racine qui change sans changement d'emplacement redemande le cadrage,
        /// pose sans glissement.
        /// </summary>
        void SurveillerLaTailleDeLEcran()
        {
            // Only after a first framing, with no request pending and a slot shown.
            if (tailleDuCadrage == Vector2.zero || cadrageDemandePour != null || emplacementCourant.Length == 0) return;
            RectTransform racine = Wrapper != null ? Wrapper : transform.Find(WrapperName) as RectTransform;
            // A size change under one unit squared is ignored. Otherwise the current slot is
            // reframed, snapped without a glide.
            if (racine == null || (racine.rect.size - tailleDuCadrage).sqrMagnitude < 1f) return;

            cadrageDemandePour = emplacementCourant;
            recadrageSansMouvement = true;
        }

        void RelevelaTailleDuCadrage()
        {
            // The size the framing was computed for; the next size check compares against it.
            RectTransform racine = Wrapper != null ? Wrapper : transform.Find(WrapperName) as RectTransform;
            tailleDuCadrage = racine != null ? racine.rect.size : Vector2.zero;
        }

        void AvancerLeCadrage()
        {
            // A resized screen may add a request before it is processed below.
            SurveillerLaTailleDeLEcran();
            // The request waits for the opening animation to finish and for CalculerLeCadrage to
            // succeed. Until both hold, it stays pending and is retried every frame.
            if (cadrageDemandePour != null
                // On attend la fin de l'ouverture : la taille de la racine s'etablit apres.
                && Time.unscaledTime - instantDOuverture >= UI2Motion.DureeClaire(0.22f)
                && CalculerLeCadrage(cadrageDemandePour, out UI2AjustementCadrage destination))
            {
                // Remembered so that head-to-head slot changes keep this framing.
                cadrageDeLaTete = cadrageDemandePour == "hats" || cadrageDemandePour == "glasses";
                cadrageDemandePour = null;
                RelevelaTailleDuCadrage();
                // A resize snaps straight to the new framing; a slot change glides there.
                if (recadrageSansMouvement)
                {
                    // La disposition a change : la camera est posee a sa nouvelle boite tout de suite.
                    recadrageSansMouvement = false;
                    cadrageTemps = -1f;
                    cadrageCourant = destination;
                    AppliquerLeCadrage();
                }
                else
                {
                    LancerLeCadrage(destination);
                }
            }
            // No glide is running: this is where a pending flash fires, once no request is pending
            // either.
            if (cadrageTemps < 0f)
            {
                // Le reglage flashe une fois, quand le cadrage est arrive.
                if (cadrageDemandePour == null && flashApresCadrage != null)
                {
                    string pourLeFlash = flashApresCadrage;
                    flashApresCadrage = null;
                    // The flash fires only if its slot is still the one shown; a slot change in
                    // the meantime drops it.
                    if (string.Equals(pourLeFlash, emplacementCourant, StringComparison.Ordinal))
                        LancerLeFlash(pourLeFlash);
                }
                return;
            }

            // Unscaled time, so the glide keeps running while game time is paused.
            cadrageTemps += Time.unscaledDeltaTime;
            float progression = cadrageDuree > 0f ? Mathf.Clamp01(cadrageTemps / cadrageDuree) : 1f;
            cadrageCourant = UI2AjustementCadrage.Entre(cadrageDepart, cadrageCible, UI2Motion.ProgressionDouce(progression));
            AppliquerLeCadrage();
            if (progression >= 1f) cadrageTemps = -1f;
        }

        /// <summary>Le cadrage d'un slot : le studio d'abord, sinon la fenetre du slot.</summary>
        bool CalculerLeCadrage(string slot, out UI2AjustementCadrage cible)
        {
            // The face borrows the glasses framing.
            if (string.Equals(slot, EmplacementVisage, StringComparison.Ordinal)) slot = "glasses";
            cible = UI2AjustementCadrage.PlanLarge;
            // An empty slot or a missing stage resolves at once to the wide shot.
            if (string.IsNullOrEmpty(slot) || stage == null) return true;
            // false keeps the request pending until the stage has a creature.
            if (!stage.AUneCreature) return false;
            // The studio framing is tried first; if it fails, CalculerLeCadrageJ2 frames from the
            // slot's window and always returns true.
            if (CalculerLeCadrageDuStudio(slot, out UI2AjustementCadrage duStudio))
            {
                cible = duStudio;
                return true;
            }
            return CalculerLeCadrageJ2(slot, out cible);
        }

        /// <summary>
        /// Cadrage en pied depuis la racine nominale et la zone de la tete ; les chaussures
        /// ajoutent un zoom sur les pieds.
        /// </summary>
        bool CalculerLeCadrageDuStudio(string slot, out UI2AjustementCadrage cible)
        {
            // Needs the creature's nominal root and height, the reserved and actual head zones,
            // and the studio's free area in the stage box. Any of these missing makes it fail.
            cible = UI2AjustementCadrage.PlanLarge;
            if (!stage.TryRacineNominale(out Vector2 racine, out float hauteurNominale)) return false;
            if (!ZoneNominaleDeLaTete(true, out Rect teteReservee) || !ZoneNominaleDeLaTete(false, out Rect tete)) return false;

            RectTransform boite = stage.Boite();
            Camera camera = CameraDuCanevas(boite);
            if (!StudioDansLaBoite(camera, boite, out Rect libre, out Vector2 sol, out float unites)) return false;

            UI2AjustementCadrage enPied = UI2AjustementCadrage.CalculerEnPied(racine, hauteurNominale, teteReservee, tete,
                sol, libre, bornesDuHautDansLaBoite, 4f, 24f, 0.245f * unites, 0.6f);
            // The full-body factor is floored at 0.01 and kept, together with the root, for the
            // floor scale and the décor.
            facteurEnPied = Mathf.Max(0.01f, enPied.facteur);
            facteurEnPiedCalcule = true;
            racineDuStudio = racine;
            racineDuStudioConnue = true;
            // Any slot other than shoes uses the full-body framing as is.
            if (slot != "shoes")
            {
                cible = enPied;
                return true;
            }
            // Shoes without a zone fall back to full-body framing.
            if (!stage.TryRectDeZoneDuSlot(slot, out Rect zone))
            {
                cible = enPied;
                return true;
            }
            // The stage reports zones under the framing currently applied; VersLeNominal takes
            // them back to the unframed layout that the calculations expect.
            zone = UI2AjustementCadrage.VersLeNominal(cadrageCourant, zone);
            // Pixel margins scale with the box height in units; at one unit or less the scale is
            // 1.
            float echelle = unites > 1f ? unites / 1080f : 1f;
            Vector2 pieds = new Vector2(
                UI2AjustementCadrage.AxeDesPieds(libre, bornesDuHautDansLaBoite, sol.x, 24f * echelle), sol.y);
            // Without a glasses zone the head zone stands in.
            if (!stage.TryRectDeZoneDuSlot("glasses", false, out Rect lunettes)) lunettes = tete;
            else lunettes = UI2AjustementCadrage.VersLeNominal(cadrageCourant, lunettes);
            float zoom = UI2AjustementCadrage.ZoomDesPieds(racine, lunettes, tete, pieds, libre.yMax, 24f * echelle,
                facteurEnPied, 1.3f, 1.9f, 1.7f, 86f);
            // The feet framing multiplies the full-body factor by the feet zoom.
            float facteur = enPied.facteur * zoom;
            cible = UI2AjustementCadrage.CalculerPourLesPieds(racine, zone,
                UI2AjustementCadrage.SolDesPieds(pieds, zoom, 1.7f, 86f), zone.width * facteur, facteur, facteur);
            return true;
        }

        /// <summary>La zone nominale de la tete : l'union des zones des chapeaux et des lunettes.</summary>
        bool ZoneNominaleDeLaTete(bool reserver, out Rect tete)
        {
            // Union of the hat and glasses zones, with the reserved or actual zones depending on
            // reserver. False when neither slot has a zone.
            tete = default;
            bool trouvee = false;
            for (int limite = 0; limite < 2; limite++)
            {
                string slot = limite == 0 ? "hats" : "glasses";
                if (!stage.TryRectDeZoneDuSlot(slot, reserver, out Rect rect)) continue;

                rect = UI2AjustementCadrage.VersLeNominal(cadrageCourant, rect);

                tete = trouvee
                    ? Rect.MinMaxRect(Mathf.Min(tete.xMin, rect.xMin), Mathf.Min(tete.yMin, rect.yMin),
                        Mathf.Max(tete.xMax, rect.xMax), Mathf.Max(tete.yMax, rect.yMax))
                    : rect;
                trouvee = true;
            }
            return trouvee;
        }

        /// <summary>La zone libre du studio, son sol et sa hauteur, en coordonnees locales de la boite.</summary>
        bool StudioDansLaBoite(Camera camera, RectTransform boite, out Rect libre, out Vector2 sol, out float unites)
        {
            // Converts the root, minus the right and bottom panels, into a free area, a floor
            // point and a height in the stage box's local units. As a side effect it places the
            // décor on the studio's axis.
            libre = default;
            sol = Vector2.zero;
            unites = 0f;
            RectTransform racine = Wrapper != null ? Wrapper : transform.Find(WrapperName) as RectTransform;
            if (racine == null || bornesDeDroite == null || bornesDeDroite.Length == 0) return false;

            Rect ecran = RectALEcran(racine, camera);
            // Screen pixels per root unit, used to scale the pixel margins. A root one unit wide
            // or less uses 1.
            float echelle = racine.rect.width > 1f ? ecran.width / racine.rect.width : 1f;
            UI2AjustementDisposition.Insets(racine, out float gauche, out float _);
            BornesALEcran(bornesDeDroite, camera, bornesDroiteALEcran);
            BornesALEcran(bornesDuBas, camera, bornesBasALEcran);
            BornesALEcran(bornesDuHaut, camera, bornesHautALEcran);
            // Without a visible right panel there is nothing to measure against, so the studio
            // framing fails.
            if (bornesDroiteALEcran.Count == 0) return false;

            // Top panels are not subtracted here; they are converted to box space below and passed
            // to CalculerEnPied, which handles them itself.
            bornesHautVides.Clear();
            if (!UI2AjustementCadrage.ZoneLibre(ecran, bornesHautVides, bornesDroiteALEcran, bornesBasALEcran,
                    (24f + gauche) * echelle, 0f, 24f * echelle, 0f, out Rect zone)) return false;

            float axe = zone.center.x;
            // The floor sits 86 scaled pixels above the bottom of the free zone, on its centre
            // axis.
            float hauteurDuSol = zone.yMin + 86f * echelle;
            // Each screen point must land in the box; otherwise the computation fails.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(boite, zone.min, camera, out Vector2 coinBas)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(boite, zone.max, camera, out Vector2 coinHaut)
                || !RectTransformUtility.ScreenPointToLocalPointInRectangle(boite, new Vector2(axe, hauteurDuSol), camera, out Vector2 solLocal))
                return false;

            libre = Rect.MinMaxRect(Mathf.Min(coinBas.x, coinHaut.x), Mathf.Min(coinBas.y, coinHaut.y),
                Mathf.Max(coinBas.x, coinHaut.x), Mathf.Max(coinBas.y, coinHaut.y));
            sol = solLocal;
            bornesDuHautDansLaBoite.Clear();
            for (int i = 0; i < bornesHautALEcran.Count; i++)
            {
                Rect borne = bornesHautALEcran[i];
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(boite, borne.min, camera, out Vector2 a)
                    && RectTransformUtility.ScreenPointToLocalPointInRectangle(boite, borne.max, camera, out Vector2 b))
                {
                    bornesDuHautDansLaBoite.Add(Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
                        Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y)));
                }
            }
            // Height of the whole root measured in box units along the studio axis; when either
            // point cannot be converted, the root's own height is used.
            unites = RectTransformUtility.ScreenPointToLocalPointInRectangle(boite, new Vector2(axe, ecran.yMin), camera, out Vector2 bas)
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(boite, new Vector2(axe, ecran.yMax), camera, out Vector2 haut)
                ? Mathf.Abs(haut.y - bas.y)
                : racine.rect.height;
            PoserLeDecor(camera, racine, axe);
            return libre.width > 1f && libre.height > 1f;
        }

        void PoserLeDecor(Camera camera, RectTransform ecran, float axeALEcran)
        {
            RectTransform parent = lumiere != null ? lumiere.parent as RectTransform
                : particules != null ? particules.parent as RectTransform : null;
            if (parent == null) return;

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, new Vector2(axeALEcran, 0f), camera, out Vector2 locale)) return;
            // x is measured from the parent's left edge, since the light and particles are
            // positioned from there.
            float x = locale.x - parent.rect.xMin;

            // The light is placed at a fixed −500 in y and the particles at 0; only x follows the
            // axis.
            if (lumiere != null) lumiere.anchoredPosition = new Vector2(x, -500f);
            if (particules != null) particules.anchoredPosition = new Vector2(x, 0f);
        }

        /// <summary>Cadrage derive de la fenetre du slot ; a defaut, le plan large.</summary>
        bool CalculerLeCadrageJ2(string slot, out UI2AjustementCadrage cible)
        {
            // Always true: when no zone or window can be found, the wide shot is kept.
            cible = UI2AjustementCadrage.PlanLarge;
            if (!stage.TryRectDeZoneDuSlot(slot, out Rect zoneNominale)) return true;
            if (!FenetreDansLaBoite(slot, out Rect fenetre)) return true;

            cible = UI2AjustementCadrage.CalculerPourUnRectangle(
                UI2AjustementCadrage.VersLeNominal(cadrageCourant, zoneNominale), fenetre, 1.35f, 0.6f, 2.6f);
            return true;
        }

        /// <summary>La fenetre laissee libre dans la boite, en coordonnees locales.</summary>
        bool FenetreDansLaBoite(string slot, out Rect fenetre)
        {
            // Stage-box rect that the framing may fill. It is computed from the free screen area
            // when possible; otherwise from the head or feet window marker.
            fenetre = default;
            RectTransform boite = stage != null ? stage.Boite() : null;
            if (boite == null) return false;

            Camera camera = CameraDuCanevas(boite);
            if (ZoneLibreALEcran(camera, out Rect libre))
            {
                // For shoes the top fifth of the free area is dropped, leaving a lower window.
                if (slot == "shoes") libre.yMax -= libre.height * 0.2f;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(boite, libre.min, camera, out var coiny)
                    && RectTransformUtility.ScreenPointToLocalPointInRectangle(boite, libre.max, camera, out var coinz))
                {
                    fenetre = Rect.MinMaxRect(Mathf.Min(coiny.x, coinz.x), Mathf.Min(coiny.y, coinz.y),
                        Mathf.Max(coiny.x, coinz.x), Mathf.Max(coiny.y, coinz.y));
                    return fenetre.width > 1f && fenetre.height > 1f;
                }
            }

            // Fallback: the feet marker for shoes, the head marker for any other slot.
            RectTransform marqueur = slot == "shoes" ? fenetrePieds : fenetreTete;
            if (marqueur == null) return false;

            // Corners 0 and 2 are opposite (bottom-left and top-right), which is enough for an
            // axis-aligned rect.
            marqueur.GetWorldCorners(coinsDeFenetre);
            Vector3 coin0 = boite.InverseTransformPoint(coinsDeFenetre[0]);
            Vector3 coin2 = boite.InverseTransformPoint(coinsDeFenetre[2]);
            fenetre = Rect.MinMaxRect(Mathf.Min(coin0.x, coin2.x), Mathf.Min(coin0.y, coin2.y),
                Mathf.Max(coin0.x, coin2.x), Mathf.Max(coin0.y, coin2.y));
            return fenetre.width > 1f && fenetre.height > 1f;
        }

        /// <summary>
        /// Champ utile en pixels d'ecran : la racine moins les panneaux du haut, de droite et du bas.
        /// </summary>
        bool ZoneLibreALEcran(Camera camera, out Rect libre)
        {
            // Free screen area: the root's screen rect minus the top, right and bottom panels,
            // with scaled margins. Unlike StudioDansLaBoite, the top panels are subtracted here.
            libre = default;
            RectTransform racine = Wrapper != null ? Wrapper : transform.Find(WrapperName) as RectTransform;
            if (racine == null || bornesDeDroite == null || bornesDeDroite.Length == 0) return false;

            Rect ecran = RectALEcran(racine, camera);
            float echelle = racine.rect.width > 1f ? ecran.width / racine.rect.width : 1f;
            UI2AjustementDisposition.Insets(racine, out float gauche, out float _);
            BornesALEcran(bornesDuHaut, camera, bornesHautALEcran);
            BornesALEcran(bornesDeDroite, camera, bornesDroiteALEcran);
            BornesALEcran(bornesDuBas, camera, bornesBasALEcran);
            if (bornesDroiteALEcran.Count == 0) return false;

            // Margins are given in root units and scaled to pixels; the left margin adds the
            // layout's left inset.
            return UI2AjustementCadrage.ZoneLibre(ecran, bornesHautALEcran, bornesDroiteALEcran, bornesBasALEcran,
                (24f + gauche) * echelle, 16f * echelle, 24f * echelle, 4f * echelle, out libre);
        }

        /// <summary>Convertit les bornes des panneaux visibles en rectangles d'ecran.</summary>
        void BornesALEcran(RectTransform[] bornes, Camera camera, List<Rect> sortie)
        {
            // The output list is cleared first, so a null array yields an empty list.
            sortie.Clear();
            if (bornes == null) return;
            for (int i = 0; i < bornes.Length; i++)
            {
                // Only panels active in the hierarchy limit the free area.
                if (bornes[i] != null && bornes[i].gameObject.activeInHierarchy)
                    sortie.Add(RectALEcran(bornes[i], camera));
            }
        }

        Rect RectALEcran(RectTransform boite, Camera camera)
        {
            // Projects all four corners and keeps their extremes, so a rotated or scaled rect
            // still gets its full screen bounds.
            boite.GetWorldCorners(coinsDeFenetre);   // ordre bas-gauche, haut-gauche, haut-droite, bas-droite
            var a = new Vector2(float.MaxValue, float.MaxValue);
            var b = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++)
            {
                Vector2 ecran = RectTransformUtility.WorldToScreenPoint(camera, coinsDeFenetre[i]);
                a = Vector2.Min(a, ecran);
                b = Vector2.Max(b, ecran);
            }
            return Rect.MinMaxRect(a.x, a.y, b.x, b.y);
        }

        static Camera CameraDuCanevas(Transform dans)
        {
            // The root canvas decides: an overlay canvas needs a null camera, while other modes
            // use the canvas's world camera.
            Canvas canvas = dans != null ? dans.GetComponentInParent<Canvas>() : null;
            if (canvas == null) return null;
            canvas = canvas.rootCanvas;
            return canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
        }

        // ------------- Glissement, flash et changement de piece -------------

        void LancerLeCadrage(UI2AjustementCadrage cible)
        {
            // Sans vitrine cadrable, le plan large reste ; l'absence se dit une seule fois.
            if (!VitrineCadrable())
            {
                // Unnumbered request above; without a framable vitrine the request is dropped and
                // the wide shot stays. The log is written once for the whole process, because the
                // flag is static.
                if (!attenteDuCadrageDite)
                {
                    attenteDuCadrageDite = true;
                    Debug.Log("[BBBUI2] UI2_AJUSTER cadrage=en-attente raison=vitrine-sans-opt-in-de-cadrage consequence=plan-large (opt-in UI2CreatureStage, phase Unity)");
                }
                return;
            }

            // Reduced motion gives a zero duration, and outside play mode the framing is also
            // applied at once.
            float duree = UI2Motion.RegimeClair == UI2Motion.Regime.Complet ? UI2Motion.DureeClaire(0.36f) : 0f;
            if (duree <= 0f || !Application.isPlaying)
            {
                cadrageCourant = cible;
                cadrageTemps = -1f;
                AppliquerLeCadrage();
                return;
            }
            // The glide starts from the framing in force, even if an earlier glide was still
            // moving.
            cadrageDepart = cadrageCourant;
            cadrageCible = cible;
            cadrageDuree = duree;
            cadrageTemps = 0f;
        }

        bool VitrineCadrable()
        {
            // The vitrine component is looked up once and cached.
            if (cadrable == null && stage != null) cadrable = stage.GetComponent<IUI2VitrineCadrable>();
            return cadrable != null;
        }

        /// <summary>Pose le cadrage sur la vitrine, le socle, le plateau et le decor.</summary>
        void AppliquerLeCadrage()
        {
            // Without a framable vitrine the socle and floor scale stay at 1, so nothing looks
            // zoomed.
            bool fenetre = VitrineCadrable();
            if (fenetre) cadrable.PoserLeCadrage(cadrageCourant.facteur, cadrageCourant.decalage);

            if (socle != null) socle.echelle = fenetre ? cadrageCourant.facteur : 1f;
            // The floor scales with the framing relative to the full-body factor, capped at 1.7. A
            // factor of 2.4 over 1.5 gives 1.6; a factor of 3 gives 2, which is capped to 1.7.
            if (plateau != null)
                plateau.echelle = fenetre ? Mathf.Min(cadrageCourant.facteur / Mathf.Max(0.01f, FacteurEnPiedOuEstime()), 1.7f) : 1f;
            if (fenetre) PoserLeDecorSurLaCreature();
        }

        public UI2AjustementCadrage CadrageCourant => cadrageCourant;

        /// <summary>Le decor suit le mannequin : lumiere et particules a l'aplomb de sa racine.</summary>
        void PoserLeDecorSurLaCreature()
        {
            // Needs a known creature root from a studio framing and at least one décor element.
            if (!racineDuStudioConnue || (lumiere == null && particules == null) || stage == null) return;
            RectTransform scene = stage.Boite();
            RectTransform fenetre = Wrapper != null ? Wrapper : transform.Find(WrapperName) as RectTransform;
            if (scene == null || fenetre == null) return;

            Camera camera = CameraDuCanevas(scene);
            // Root x under the current framing: factor times nominal x plus the offset.
            float axeX = cadrageCourant.facteur * racineDuStudio.x + cadrageCourant.decalage.x;
            Vector2 axe = RectTransformUtility.WorldToScreenPoint(camera, scene.TransformPoint(new Vector3(axeX, 0f, 0f)));
            PoserLeDecor(camera, fenetre, axe.x);
        }

        /// <summary>
        /// Le facteur en pied calcule par CalculerLeCadrageDuStudio ; a defaut, une estimation
        /// depuis la hauteur de la racine et la hauteur nominale.
        /// </summary>
        float FacteurEnPiedOuEstime()
        {
            // Once a studio framing has run its factor is used; with no stage the stored default 1
            // is used.
            if (facteurEnPiedCalcule || stage == null) return facteurEnPied;
            RectTransform racine = Wrapper != null ? Wrapper : transform.Find(WrapperName) as RectTransform;
            // Estimate with the same 0.245 coefficient that CalculerLeCadrageDuStudio passes:
            // 0.245 × root height ÷ nominal height.
            if (racine != null && stage.TryRacineNominale(out Vector2 _, out float hauteur) && hauteur > 0.0001f)
                return 0.245f * racine.rect.height / hauteur;
            return facteurEnPied;
        }

        /// <summary>
        /// Brief highlight of a piece after its framing arrives. Only in play mode with full
        /// motion, and only for renderers whose material has a rim, base-colour or colour property.
        /// </summary>
        void LancerLeFlash(string slot)
        {
            ArreterLeFlash();
            if (!Application.isPlaying || stage == null || UI2Motion.RegimeClair != UI2Motion.Regime.Complet) return;
            // Any flash in progress has already been stopped above, so only one piece flashes at a
            // time.
            if (!stage.TryRenderersDuSlot(slot, tamponDeRendus)) return;

            for (int i = 0; i < tamponDeRendus.Count; i++)
            {
                Renderer rendu = tamponDeRendus[i];
                Material materiau = rendu != null ? rendu.sharedMaterial : null;
                if (materiau == null) continue;

                // The rim property is preferred; otherwise base colour, then colour. A material
                // with none of them is skipped.
                int propriete;
                bool lisere = materiau.HasProperty(ProprieteLisere);
                if (lisere) propriete = ProprieteLisere;
                else if (materiau.HasProperty(ProprieteCouleurDeBase)) propriete = ProprieteCouleurDeBase;
                else if (materiau.HasProperty(ProprieteCouleur)) propriete = ProprieteCouleur;
                else continue;

                // A fresh block per renderer keeps that renderer's original properties, so
                // ArreterLeFlash can restore them exactly.
                MaterialPropertyBlock bloc = new MaterialPropertyBlock();
                bool avaitBloc = rendu.HasPropertyBlock();
                rendu.GetPropertyBlock(bloc);
                // The starting colour comes from an existing override if there is one, otherwise
                // from the shared material.
                Color origine = bloc.HasColor(propriete) ? bloc.GetColor(propriete) : materiau.GetColor(propriete);
                rendusEclaires.Add(new RenduEclaire
                {
                    rendu = rendu,
                    propriete = propriete,
                    lisere = lisere,
                    origine = origine,
                    avaitUnBloc = avaitBloc,
                    bloc = bloc,
                });
            }
            // The buffer is cleared so it holds no renderer references once the flash is set up.
            tamponDeRendus.Clear();
            // The timer starts only if something can flash.
            if (rendusEclaires.Count > 0) flashTemps = 0f;
        }

        void AvancerLeFlash()
        {
            // −1 means no flash.
            if (flashTemps < 0f) return;
            flashTemps += Time.unscaledDeltaTime;

            const float dureeDuFlash = 0.45f;
            if (flashTemps >= dureeDuFlash) { ArreterLeFlash(); return; }
            // Intensity rises and falls once: 0 at the start, 1 at 0.225 s, 0 again at 0.45 s.
            float intensite = Mathf.Sin(Mathf.PI * Mathf.Clamp01(flashTemps / dureeDuFlash));

            // Un seul bloc de travail pour toutes les frames du flash.
            if (blocDeTravail == null) blocDeTravail = new MaterialPropertyBlock();
            for (int i = 0; i < rendusEclaires.Count; i++)
            {
                RenduEclaire eclaire = rendusEclaires[i];
                if (eclaire.rendu == null) continue;

                // A rim glows in the primary colour at alpha 0.85; other properties move 30 %
                // toward white and keep their alpha.
                Color eclairee = eclaire.lisere
                    ? new Color(UI2Clair.Primaire.r, UI2Clair.Primaire.g, UI2Clair.Primaire.b, 0.85f)
                    : Color.Lerp(eclaire.origine, Color.white, 0.3f);
                if (!eclaire.lisere) eclairee.a = eclaire.origine.a;

                // The block is read back first so other properties set on the renderer survive the
                // write.
                eclaire.rendu.GetPropertyBlock(blocDeTravail);
                blocDeTravail.SetColor(eclaire.propriete, Color.Lerp(eclaire.origine, eclairee, intensite));
                eclaire.rendu.SetPropertyBlock(blocDeTravail);
            }
        }

        void ArreterLeFlash()
        {
            for (int i = 0; i < rendusEclaires.Count; i++)
            {
                RenduEclaire eclaire = rendusEclaires[i];
                if (eclaire.rendu == null) continue;
                // L'etat initial du rendu revient : son bloc d'origine, ou aucun.
                eclaire.rendu.SetPropertyBlock(eclaire.avaitUnBloc ? eclaire.bloc : null);
            }
            rendusEclaires.Clear();
            flashTemps = -1f;
        }

        /// <summary>
        /// What a flashed renderer needs in order to be animated and then restored.
        /// </summary>
        struct RenduEclaire
        {
            public Renderer rendu;
            public int propriete;
            public bool lisere;
            public Color origine;
            public bool avaitUnBloc;
            public MaterialPropertyBlock bloc;
        }

        /// <summary>
        /// Shader property IDs are computed once rather than hashing names every frame.
        /// </summary>
        static readonly int ProprieteLisere = Shader.PropertyToID("_Lisere");
        static readonly int ProprieteCouleurDeBase = Shader.PropertyToID("_BaseColor");
        static readonly int ProprieteCouleur = Shader.PropertyToID("_Color");
        readonly List<RenduEclaire> rendusEclaires = new List<RenduEclaire>();
        readonly List<Renderer> tamponDeRendus = new List<Renderer>();
        float flashTemps = -1f;
        /// <summary>
        /// Scratch lists reused by the framing code, so conversions do not allocate each frame.
        /// </summary>
        readonly List<Rect> bornesDuHautDansLaBoite = new List<Rect>();
        readonly List<Rect> bornesHautVides = new List<Rect>();
        readonly List<Rect> bornesHautALEcran = new List<Rect>();
        readonly List<Rect> bornesDroiteALEcran = new List<Rect>();
        readonly List<Rect> bornesBasALEcran = new List<Rect>();
        /// <summary>
        /// Cached host for banner messages; when it is not found, the wrapper is used.
        /// </summary>
        RectTransform avantPlanDuBandeau;

        // ------------- Visage et miroir -------------

        public UI2AjustementBrouillonVisage BrouillonVisage => brouillonVisage;

        /// <summary>
        /// Face draft, kept separate from the placement draft and given its own undo history.
        /// </summary>
        readonly UI2AjustementBrouillonVisage brouillonVisage = new UI2AjustementBrouillonVisage();
        /// <summary>
        /// Mirror is on by default and at every opening.
        /// </summary>
        bool miroir = true;
        public int ElementCourant => elementCourant;
        public bool MiroirAllume => miroir;

        /// <summary>
        /// True when the face is the shown slot; placement code branches on it.
        /// </summary>
        bool VisageMontre => string.Equals(emplacementCourant, EmplacementVisage, StringComparison.Ordinal);

        public static readonly int[] AxesDesLignesDuVisage = { 1, 2, 3, 4 };

        [Header("Les bornes du géométreur — objets hors du panneau")]
        public UI2ButtonStyle[] cartesDElement = Array.Empty<UI2ButtonStyle>();
        public UI2ButtonStyle[] boutonsDeVisibilite = Array.Empty<UI2ButtonStyle>();
        public Image[] glyphesDeVisibilite = Array.Empty<Image>();
        public UI2LigneDAjustement[] lignesDuVisage = Array.Empty<UI2LigneDAjustement>();
        [Header("L'enveloppe : borne le geometreur au rectangle de la photo d'aujourd'hui")]
        public RectTransform[] bornesDuHaut = Array.Empty<RectTransform>();
        public RectTransform[] bornesDeDroite = Array.Empty<RectTransform>();
        public RectTransform[] bornesDuBas = Array.Empty<RectTransform>();
        [Header("Panneau — rangee d'onglets et etat d'emplacement")]
        public UI2ButtonStyle[] onglets = Array.Empty<UI2ButtonStyle>();
        public GameObject[] pointsModifies = Array.Empty<GameObject>();
        public Sprite[] glyphesDEmplacement = Array.Empty<Sprite>();
        /// <summary>
        /// Placement lines, one per axis, used up to NombreDeLignes.
        /// </summary>
        public UI2LigneDAjustement[] lignes = Array.Empty<UI2LigneDAjustement>();
        public string collectionScreenCible = "UI2CollectionScreen";

        /// <summary>La section compacte ouverte, -1 tant qu'aucune ne l'est.</summary>
        public int SectionCompacte { get; private set; } = -1;

        /// <summary>
        /// Order of adjustable slots from the protocol. It sets tab order, fallback order and the
        /// preview loop.
        /// </summary>
        public static readonly string[] Emplacements = CosmeticPlacementSlots.Reglables;

        readonly UI2AjustementBrouillon brouillon = new UI2AjustementBrouillon();
        /// <summary>
        /// Creature being adjusted, set at Init from the request or the current card.
        /// </summary>
        string creature = string.Empty;

        /// <summary>Le slot montre : une piece (hats, glasses, shoes) ou « face ».</summary>
        string emplacementCourant = string.Empty;
        /// <summary>
        /// Last server refusal reason, or empty. While it is set, the info line shows the reason
        /// text instead of the note.
        /// </summary>
        string refusDEcriture = string.Empty;
        /// <summary>
        /// Adjustability per slot, as last drawn by PoserLesOnglets: the service flag alone, and
        /// the flag combined with the stage. SurveillerLaScene compares against them.
        /// </summary>
        readonly bool[] reglables = new bool[3];
        readonly bool[] reglablesParLeService = new bool[3];

        /// <summary>
        /// Static requests written by DemanderLEmplacement and consumed by Init.
        /// </summary>
        static string emplacementDemande = string.Empty;
        static string creatureDemandee = string.Empty;

        public Etat EtatCourant => etat;
        public string EmplacementCourant => emplacementCourant;
        public string Creature => creature;
        public UI2AjustementBrouillon Brouillon => brouillon;

        // -------- La porte d'entree --------
        //
        // L'appelant pose la creature et l'emplacement demandes ; Init() les consomme.

        public static void DemanderLEmplacement(string creature, string slot)
        {
            // Non-strict request: if the slot is unavailable, another one may open.
            DemanderLEmplacement(creature, slot, false);
        }

        public static void DemanderLEmplacement(string creature, string slot, bool strict)
        {
            // A null creature is stored as empty, and Init then falls back to the current card.
            creatureDemandee = creature ?? string.Empty;
            bool visage = string.Equals(slot, EmplacementVisage, StringComparison.Ordinal);
            // Only an adjustable slot or the face is kept; anything else becomes empty.
            emplacementDemande = CosmeticPlacementSlots.EstReglable(slot) || visage ? slot : string.Empty;
            // Strict mode only makes sense with a slot, so it is dropped when none was kept.
            strictDemande = strict && emplacementDemande.Length > 0;
        }

        /// <summary>L'ouverture stricte n'ouvre que l'emplacement demande.</summary>
        public bool OuvertureStricte => strict;

        /// <summary>
        /// Read-and-clear, so a request serves a single opening.
        /// </summary>
        static string ConsommerLEmplacementDemande()
        {
            string demande = emplacementDemande;
            emplacementDemande = string.Empty;
            return demande;
        }

        static bool ConsommerLaStricte()
        {
            bool demandee = strictDemande;
            strictDemande = false;
            return demandee;
        }

        static string ConsommerLaCreatureDemandee()
        {
            string demandee = creatureDemandee;
            creatureDemandee = string.Empty;
            if (!string.IsNullOrEmpty(demandee)) return demandee;

            // No explicit creature: the one on the current card is used, or empty.
            return UI2Cosmetiques.CreatureDeLaFiche ?? string.Empty;
        }

        /// <summary>
        /// Section names used to build the header object names.
        /// </summary>
        static readonly string[] NomsDesSections = { "Position", "Rotation", "Taille" };

        /// <summary>Premier emplacement du slot demande puis repli dans l'ordre du protocole.</summary>
        public static string PremierEmplacementReglable(string creature, string voulu)
        {
            return PremierEmplacementReglable(creature, voulu, out _);
        }

        /// <summary>
        /// Le meme choix, avec la raison de l'absence d'accessoire. Sans piece reglable, le
        /// visage est rendu.
        /// </summary>
        public static string PremierEmplacementReglable(string creature, string voulu, out string raison)
        {
            // Empty creature: the default reason stays and no slot is returned.
            raison = RaisonAucunAccessoire;   // le defaut est celui des slots vides
            if (string.IsNullOrEmpty(creature)) return string.Empty;

            string pourquoi;
            // The requested slot wins when it is an adjustable slot and the service allows it for
            // this creature.
            if (CosmeticPlacementSlots.EstReglable(voulu)
                && UI2Cosmetiques.EstReglable(creature, voulu, out pourquoi))
            {
                raison = string.Empty;
                return voulu;
            }

            // Otherwise the first slot in protocol order that the service allows.
            for (int i = 0; i < Emplacements.Length; i++)
            {
                if (UI2Cosmetiques.EstReglable(creature, Emplacements[i], out pourquoi))
                {
                    raison = string.Empty;
                    return Emplacements[i];
                }
                // The first specific reason seen is kept, ignoring the "no piece" and "not
                // adjustable" reasons.
                if (raison == RaisonAucunAccessoire
                    && !string.IsNullOrEmpty(pourquoi)
                    && pourquoi != "placement_aucune_piece"
                    && pourquoi != "placement_non_reglable")
                {
                    raison = pourquoi;
                }
            }

            // With no adjustable piece the face is returned and the reason is cleared, so the
            // caller announces nothing.
            raison = string.Empty;
            return EmplacementVisage;
        }

        /// <summary>Annonce la raison pour laquelle l'entree n'ouvre aucun emplacement.</summary>
        public static void AnnoncerLaRaisonDeLEntree(string raison, RectTransform hote)
        {
            // Nothing to say for an empty reason.
            if (string.IsNullOrEmpty(raison)) return;
            if (raison == RaisonAucunAccessoire)
            {
                UI2Bandeau.Annoncer(RaisonAucunAccessoire, "Equip a hat, glasses or shoes to adjust them.", true, hote);
                return;
            }
            UI2Bandeau.AnnoncerLaRaison(raison, hote);
        }

        public override void Init()
        {
            // La demande est consommee ici, avant base.Init().
            string emplacementDemande = ConsommerLEmplacementDemande();
            // The requests are read-and-clear, and must be taken before base.Init, which may
            // already run refresh code.
            strict = ConsommerLaStricte();
            raisonStricteDite = false;
            // Both drafts start empty; ApplyData later reconciles them with the served data.
            brouillon.Vider();
            OuvrirLeVisage();
            creature = ConsommerLaCreatureDemandee();
            emplacementCourant = emplacementDemande;
            refusDEcriture = string.Empty;
            refusRetentable = false;
            // Every opening starts in Chargement with its timer reset, and with no slot marked
            // adjustable until the tabs are drawn.
            etat = Etat.Chargement;
            debutDeLaLecture = Time.unscaledTime;
            for (int i = 0; i < reglables.Length; i++)
            {
                reglables[i] = false;
                reglablesParLeService[i] = false;
            }
            // Wide shot, front-facing, all caches cleared, before the base class shows the screen.
            PreparerLaScene();
            base.Init();
        }

        public override void Cleanup()
        {
            // Drags in progress end without undo steps, and the loading indicator is released if
            // this screen showed it.
            TerminerLesGestes(false);
            CacherLeChargement();
            // The stage gets back the served outfit and face before the drafts are emptied.
            RendreLaScene();
            brouillon.Vider();
            brouillonVisage.Vider();
            etat = Etat.Chargement;
            base.Cleanup();
        }

        protected override void WireButtons()
        {
            base.WireButtons();
            for (int i = 0; i < onglets.Length; i++)
            {
                // Copies for closures, so each tab and line delegate keeps its own index.
                int index = i;
                Lier(Bouton(onglets[i]), delegate { ChoisirLOnglet(index); });
                LierLeRefus("onglet" + i, onglets[i]);
            }
            for (int i = 0; i < lignes.Length && i < NombreDeLignes; i++)
            {
                UI2LigneDAjustement ligne = lignes[i];
                if (ligne == null) continue;
                int axe = i;
                // Each line's value, gesture-end and refusal events go to the handlers with its
                // axis.
                Lier("ligne" + i + ".valeur", ligne.surValeur, delegate(int v) { SurValeur(axe, v); });
                Lier("ligne" + i + ".geste", ligne.surGesteTermine, delegate(int avant) { SurGesteTermine(axe, avant); });
                Lier("ligne" + i + ".refus", ligne.surRefus, delegate(int sens) { SurRefusDeLigne(axe, sens); });
            }
            Lier(Bouton(boutonAnnuler), Annuler);
            Lier(Bouton(boutonRetablir), Retablir);
            Lier(Bouton(boutonReinitialiser), Reinitialiser);
            Lier(Bouton(boutonConfirmer), Confirmer);
            Lier(Bouton(boutonCollection), OuvrirLaCollection);
            Lier(Bouton(boutonReessayer), ReessayerLaLecture);
            // Compact sections are wired here too, because that is when their buttons exist.
            CablerLesSectionsCompactes();
            LierLeRefus("annuler", boutonAnnuler);
            LierLeRefus("retablir", boutonRetablir);
            LierLeRefus("reinitialiser", boutonReinitialiser);
            LierLeRefus("confirmer", boutonConfirmer);
            // Face tab, element cards, visibility buttons, mirror and face lines.
            LierLeVisage();
        }

        void LierLeRefus(string nom, UI2ButtonStyle style)
        {
            if (style == null) return;
            // Registered as a named event with bind and unbind actions. Bind removes the handler
            // before adding it, so binding twice does not duplicate messages.
            LierEvenement(nom + ".refus", delegate
            {
                style.onRefuse -= QuandUneEntreeRefuse;
                style.onRefuse += QuandUneEntreeRefuse;
            }, delegate
            {
                style.onRefuse -= QuandUneEntreeRefuse;
            });
        }

        protected override void ApplyCapabilities()
        {
            base.ApplyCapabilities();
            // The collection button follows the capability for the collection screen.
            ApplyEntry(boutonCollection, "collection", collectionScreenCible, true);
        }

        protected override void ApplyData()
        {
            // While saving, only the command buttons are refreshed, so a data refresh cannot
            // change the slot or lines before the verdict.
            if (etat == Etat.Enregistrement)
            {
                PoserLesCommandes();
                return;
            }
            // The creature is posed first, since the checks below read the stage.
            PoserLaCreature();
            // Without served placements or a posed creature, the state becomes unavailable once
            // reading is impossible or timed out, and stays loading otherwise.
            if (!PlacementsLus(creature) || !SceneALaCreature())
            {
                etat = LectureImpossible() || Time.unscaledTime - debutDeLaLecture > DelaiDeLecture
                    ? Etat.Indisponible
                    : Etat.Chargement;
                PoserLEtat();
                PoserLesLignes(true);
                return;
            }
            // Creations still loading keep the screen in loading until the timeout.
            if (etat == Etat.Chargement && CreationsEnChargement() && Time.unscaledTime - debutDeLaLecture <= DelaiDeLecture)
            {
                PoserLEtat();
                PoserLesLignes(true);
                return;
            }
            // A strict opening waits for its own slot until the timeout, instead of settling for
            // nothing at once.
            if (strict && etat == Etat.Chargement && !EstReglableIci(emplacementCourant)
                && Time.unscaledTime - debutDeLaLecture <= DelaiDeLecture)
            {
                PoserLEtat();
                PoserLesLignes(true);
                return;
            }
            // Remembered before the state changes: the first successful read snaps the lines and
            // asks for framing.
            bool premiereLecture = etat == Etat.Chargement || etat == Etat.Indisponible;
            // The drafts are reconciled with served data, the previews pushed and the face
            // reconciled before a slot is chosen.
            ReconcilierLeBrouillon();
            AppliquerLesApercusDuBrouillon();
            ReconcilierLeVisage();
            // Strict keeps the requested slot or none; otherwise the requested slot, then the
            // first adjustable one, then the face, then none.
            string choisi = strict ? ChoisirStrictement(emplacementCourant) : ChoisirLEmplacement(emplacementCourant);
            bool change = !string.Equals(choisi, emplacementCourant, StringComparison.Ordinal);
            // A slot change drops drags without recording them, since they belonged to the old
            // slot.
            if (change) TerminerLesGestes(false);
            emplacementCourant = choisi;
            etat = emplacementCourant.Length > 0 ? Etat.Reglage : Etat.AucunEmplacement;
            PoserLEtat();
            // Lines are reset on the first read or on a slot change; otherwise only when no drag
            // is in progress.
            if (premiereLecture || change || !UnGesteEstEnCours()) PoserLesLignes(true);
            if (premiereLecture || change) DemanderLeCadrage(emplacementCourant);
            DireLaLimiteDeLEmplacementMontre();
        }

        protected override Selectable[] OrdreDeFocus()
        {
            // Unnumbered entries below may be null; presumably the base class skips them. The
            // first face line leads only when the face is shown.
            return new Selectable[]
            {
                VisageMontre && lignesDuVisage.Length != 0 && lignesDuVisage[0] != null ? lignesDuVisage[0].curseur : null,
                lignes.Length != 0 && lignes[0] != null ? lignes[0].curseur : null,
                Sel(OngletDe(emplacementCourant)),
                Sel(boutonConfirmer),
                Sel(boutonCollection),
                Sel(boutonReessayer),
            };
        }

        protected override void OnCancel()
        {
            // Back is ignored while saving.
            if (etat == Etat.Enregistrement) return;
            TerminerLesGestes(true);
            // Unchanged drafts leave at once; otherwise a three-way modal offers keep, discard or
            // continue.
            if (!brouillon.Modifie() && !brouillonVisage.Modifie)
            {
                Quitter();
                return;
            }
            if (!UI2ConfirmModal.DemanderTroisGestes("ui2_ajuster_garder_titre", "ui2_ajuster_garder_message",
                    "ui2_ajuster_garder", GarderEtSortir, "ui2_ajuster_abandonner", Quitter, "ui2_ajuster_continuer"))
            {
                // When the modal cannot be shown, the screen stays open and a warning is logged.
                Debug.LogWarning("[BBBUI2] UI2_AJUSTER retour=refuse raison=modale-absente consequence=le-mode-reste-ouvert");
            }
        }

        void Quitter()
        {
            // The scene is restored before closing, finishing any exit transition already under
            // way.
            RendreLaScene();
            UI2Transitions.TerminerLaSortieEnCours();
            UI2Menus.CloseTop();
        }

        void GarderEtSortir()
        {
            // Keep-and-leave is Confirmer; the screen leaves only when the verdict succeeds.
            Confirmer();
        }

        static bool PlacementsLus(string creature)
        {
            // Read only if the backend is online, cosmetics have loaded, and they are for this
            // creature. Both ids are converted to their backend form and compared without case.
            if (string.IsNullOrEmpty(creature) || !UI2Stubs.BackendEnLigne) return false;
            UI2BackendSnapshot instantane = UI2Stubs.BackendSnapshot;
            return instantane != null && instantane.CosmeticsLoaded
                && string.Equals(UI2Cosmetiques.IdentifiantDeCreaturePourLeBackend(instantane.CosmeticsCreature),
                    UI2Cosmetiques.IdentifiantDeCreaturePourLeBackend(creature), StringComparison.OrdinalIgnoreCase);
        }

        bool CreationsEnChargement()
        {
            // True while the stage still builds player creations.
            return stage != null && stage.CreationsEnChargement;
        }

        static bool LectureImpossible()
        {
            // Offline, with no client, or with a dead session, reading cannot succeed.
            if (!UI2Stubs.BackendEnLigne) return true;
            UI2BackendClient client = UI2BackendClient.Courant;
            return client == null || !client.SessionVivante;
        }

        public void ReessayerLaLecture()
        {
            // Restarts the timeout, goes back to loading, and asks for a fresh wardrobe read.
            debutDeLaLecture = Time.unscaledTime;
            etat = Etat.Chargement;
            ApplyData();
            RelireLeVestiaire(true);
        }

        void RelireLeVestiaire(bool echecImmediat)
        {
            // Captured so a reply for a different creature is ignored.
            string creatureDuGeste = creature;
            if (string.IsNullOrEmpty(creatureDuGeste)) return;
            UI2Cosmetiques.RelireLeVestiaire(creatureDuGeste, lu =>
            {
                // Ignored if the screen is destroyed, hidden or showing another creature.
                if (this == null || !gameObject.activeInHierarchy
                    || !string.Equals(creatureDuGeste, creature, StringComparison.OrdinalIgnoreCase)) return;
                // A failed immediate retry backdates the start past the timeout: with
                // DelaiDeLecture 8, elapsed becomes 9, so ApplyData shows unavailable at once.
                if (!lu && echecImmediat && etat == Etat.Chargement)
                    debutDeLaLecture = Time.unscaledTime - DelaiDeLecture - 1f;
                ApplyData();
            });
        }

        public void OuvrirLaCollection()
        {
            // If the collection is already underneath, leaving returns to it instead of opening
            // another one.
            if (LaCollectionEstDessous())
            {
                Quitter();
                return;
            }
            // The hats category is requested before the collection opens.
            UI2Cosmetiques.DemanderLaCategorie("hats");
            OpenScreen(collectionScreenCible);
        }

        bool LaCollectionEstDessous()
        {
            // True when the collection screen exists and is open.
            UI2MenuBase collection = UI2Menus.Get(collectionScreenCible);
            return collection != null && UI2Menus.IsScreenOpen(collection);
        }

        bool EstReglableIci(string slot)
        {
            return EstReglableIci(slot, out _);
        }

        bool EstReglableIci(string slot, out string raison)
        {
            raison = string.Empty;
            // The face has its own test; a piece slot needs the service's approval and the worn
            // piece on the stage.
            if (string.Equals(slot, EmplacementVisage, StringComparison.Ordinal)) return VisageReglableIci(out raison);
            if (string.IsNullOrEmpty(slot) || !UI2Cosmetiques.EstReglable(creature, slot, out raison))
            {
                // A refusal without a reason gets placement_non_reglable, so a message can always
                // be picked.
                if (string.IsNullOrEmpty(raison)) raison = "placement_non_reglable";
                return false;
            }
            // A slot approved by the service but not yet worn on the stage gives false with an
            // empty reason.
            return stage != null && stage.PorteUnePieceReglable(slot);
        }

        string ChoisirStrictement(string voulu)
        {
            // The requested slot or nothing. The reason for nothing is announced once per opening.
            if (EstReglableIci(voulu)) return voulu;
            if (!raisonStricteDite && !string.IsNullOrEmpty(voulu))
            {
                raisonStricteDite = true;
                DireLaRaisonDeLEmplacement(voulu);
            }
            return string.Empty;
        }

        string ChoisirLEmplacement(string voulu)
        {
            // Fallback order: requested slot, slots in protocol order, face, then empty for none.
            if (EstReglableIci(voulu)) return voulu;
            for (int i = 0; i < Emplacements.Length; i++)
            {
                if (EstReglableIci(Emplacements[i])) return Emplacements[i];
            }
            return EstReglableIci(EmplacementVisage) ? EmplacementVisage : string.Empty;
        }

        void DireLaRaisonDeLEmplacement(string slot)
        {
            // Picks the most specific message: missing face, missing piece per slot, a service
            // reason, a creation's reason, the content state phrase, then a generic one.
            if (EstReglableIci(slot, out string raison)) return;
            if (raison == RaisonVisageAbsent)
            {
                Dire(RaisonVisageAbsent, "This creature has no adjustable face.");
                return;
            }
            if (raison == "placement_aucune_piece")
            {
                if (slot == "glasses")
                {
                    Dire("ui2_ajuster_raison_vide_lunettes", "Equip glasses first.");
                    return;
                }
                if (slot == "shoes")
                {
                    Dire("ui2_ajuster_raison_vide_chaussures", "Equip shoes first.");
                    return;
                }
                Dire("ui2_ajuster_raison_vide_chapeau", "Equip a hat first.");
                return;
            }
            if (!string.IsNullOrEmpty(raison))
            {
                UI2Bandeau.AnnoncerLaRaison(raison, HoteDuBandeau());
                return;
            }
            // No reason given: the creation worn in the slot may explain it.
            string creation = UI2Cosmetiques.CreationPorteeDans(creature, slot);
            string raisonDeCreation = creation.Length > 0 ? UI2GabaritsDeCreations.RaisonDe(creation) : string.Empty;
            if (raisonDeCreation.Length > 0)
            {
                UI2Bandeau.AnnoncerLaRaison(raisonDeCreation, HoteDuBandeau());
                return;
            }
            // Otherwise the phrase describing the item's content state, if any.
            string phrase = UI2Resultat.PhraseDuContenu(UI2Resultat.EtatDuContenuDe(UI2Cosmetiques.ObjetDe(creature, slot)));
            if (!string.IsNullOrEmpty(phrase))
            {
                Dire(phrase, string.Empty);
                return;
            }
            Dire("ui2_ajuster_raison_non_reglable", "This accessory can't be adjusted here yet.");
        }

        void Dire(string terme, string repli)
        {
            // Announces a term with its fallback text on this screen's banner host.
            UI2Bandeau.Annoncer(terme, repli, true, HoteDuBandeau());
        }

        RectTransform HoteDuBandeau()
        {
            // Inactive screens have no host, so the banner picks its own place.
            if (!gameObject.activeInHierarchy) return null;
            if (avantPlanDuBandeau == null)
            {
                // The vitrine foreground is searched once, including inactive children, and
                // cached.
                UI2AvantPlanDeVitrine avantPlan = GetComponentInChildren<UI2AvantPlanDeVitrine>(true);
                avantPlanDuBandeau = avantPlan != null ? avantPlan.transform as RectTransform : null;
            }
            return avantPlanDuBandeau != null ? avantPlanDuBandeau : Wrapper;
        }

        /// <summary>La voie du bandeau : entre la rangee du bas et les panneaux de droite.</summary>
        public bool LireLaVoieDuBandeau(RectTransform hote, out float gauche, out float droite, out Rect rangee)
        {
            // Unnumbered signature above; the lane runs from the bottom row's right edge to the
            // left of the right panels. False when there is no bottom row or no room.
            gauche = droite = 0f;
            rangee = default;
            bool trouvee = false;
            for (int i = 0; bornesDuBas != null && i < bornesDuBas.Length; i++)
            {
                if (bornesDuBas[i] == null || !UI2Bandeau.LireLaBoite(hote, bornesDuBas[i], out Rect boite)) continue;
                rangee = trouvee
                    ? Rect.MinMaxRect(Mathf.Min(rangee.xMin, boite.xMin), Mathf.Min(rangee.yMin, boite.yMin),
                        Mathf.Max(rangee.xMax, boite.xMax), Mathf.Max(rangee.yMax, boite.yMax))
                    : boite;
                trouvee = true;
            }
            if (!trouvee) return false;

            // Without right panels the lane ends 64 units before the host's right edge.
            float bord = hote.rect.xMax - 64f;
            for (int i = 0; bornesDeDroite != null && i < bornesDeDroite.Length; i++)
            {
                if (bornesDeDroite[i] != null && UI2Bandeau.LireLaBoite(hote, bornesDeDroite[i], out Rect boite))
                    bord = Mathf.Min(bord, boite.xMin);
            }
            // With a bottom row ending at 400 and panels starting at 900, the lane runs from 416
            // to 884.
            gauche = rangee.xMax + 16f;
            droite = bord - 16f;
            return droite > gauche;
        }

        void SurRefusDeLigne(int axe, int sens)
        {
            // During saving or loading, the line says why it does not move.
            if (etat == Etat.Enregistrement)
            {
                Dire("ui2_ajuster_raison_enregistrement", "Saving in progress…");
                return;
            }
            if (etat != Etat.Reglage)
            {
                Dire("ui2_ajuster_raison_chargement", "Loading your adjustments…");
                return;
            }
            UI2LigneDAjustement ligne = axe >= 0 && axe < lignes.Length ? lignes[axe] : null;
            // Equal minimum and maximum means this axis is locked for the piece. A face line
            // passes −1, skips this test and gets the limit message.
            if (ligne != null && ligne.Minimum == ligne.Maximum)
            {
                Dire("ui2_ajuster_raison_axe_verrouille", "Not adjustable for this accessory.");
                return;
            }
            Dire("ui2_ajuster_raison_butee", "Limit of the zone reached.");
        }

        void QuandUneEntreeRefuse(UI2ButtonStyle style)
        {
            // A pending server refusal is announced first, for Confirm only.
            if (style == null || DireLeRefusDeVerdict(style)) return;
            if (etat == Etat.Enregistrement)
            {
                Dire("ui2_ajuster_raison_enregistrement", "Saving in progress…");
                return;
            }
            if (etat == Etat.Chargement)
            {
                Dire("ui2_ajuster_raison_chargement", "Loading your adjustments…");
                return;
            }
            if (etat == Etat.Indisponible)
            {
                Dire("ui2_ajuster_indisponible", "Adjustments unavailable");
                return;
            }
            // A refused slot tab announces why that slot cannot be adjusted.
            for (int i = 0; i < onglets.Length && i < Emplacements.Length; i++)
            {
                if (onglets[i] == style)
                {
                    DireLaRaisonDeLEmplacement(Emplacements[i]);
                    return;
                }
            }
            if (style == ongletVisage)
            {
                DireLaRaisonDeLEmplacement(EmplacementVisage);
                return;
            }
            // Past the tabs, only Reglage explains the command buttons; any other state says
            // loading.
            if (etat != Etat.Reglage)
            {
                Dire("ui2_ajuster_raison_chargement", "Loading your adjustments…");
                return;
            }
            if (style == boutonAnnuler)
            {
                Dire("ui2_ajuster_raison_rien_a_annuler", "Nothing to undo.");
                return;
            }
            if (style == boutonRetablir)
            {
                Dire("ui2_ajuster_raison_rien_a_retablir", "Nothing to redo.");
                return;
            }
            if (style == boutonReinitialiser)
            {
                if (VisageMontre)
                {
                    Dire("ui2_ajuster_raison_visage_au_defaut", "This face is already the original one.");
                    return;
                }
                Dire("ui2_ajuster_raison_deja_au_defaut", "This slot is already at its default.");
                return;
            }
            if (style == boutonConfirmer)
            {
                Dire("ui2_ajuster_raison_rien_a_enregistrer", "No change to save.");
            }
        }

        void PoserLEtat()
        {
            // Saving counts as editing for the info line, but edits stay locked.
            bool reglage = etat == Etat.Reglage || etat == Etat.Enregistrement;
            // The placement panel and the face panel swap with the face tab; both hide when there
            // is no slot or reading failed.
            if (contenuDuPanneau != null)
                contenuDuPanneau.SetActive(etat != Etat.AucunEmplacement && etat != Etat.Indisponible && !VisageMontre);
            if (contenuVisage != null)
                contenuVisage.SetActive(etat != Etat.AucunEmplacement && etat != Etat.Indisponible && VisageMontre);
            PoserLeSousTitre();
            if (etatVide != null) etatVide.SetActive(etat == Etat.AucunEmplacement);
            // The empty-state button says "back" when the collection is already underneath.
            if (etat == Etat.AucunEmplacement && boutonCollection != null && boutonCollection.label != null)
            {
                boutonCollection.label.text = LaCollectionEstDessous()
                    ? Mot("ui2_ajuster_retour_collection", "BACK TO THE COLLECTION")
                    : Mot("ui2_ajuster_ouvrir_collection", "OPEN THE COLLECTION");
            }
            if (etatIndisponible != null) etatIndisponible.SetActive(etat == Etat.Indisponible);
            // The loader appears after 0.4 s of loading and hides in every other state.
            if (etat == Etat.Chargement)
            {
                if (Time.unscaledTime - debutDeLaLecture >= 0.4f) MontrerLeChargement();
            }
            else
            {
                CacherLeChargement();
            }
            PoserLesOnglets();
            PoserLaLigneDInformation(reglage);
            PoserLesCommandes();
        }

        void PoserLesOnglets()
        {
            // Each tab's service and stage checks are cached for SurveillerLaScene. A tab is
            // usable only when both pass and no save is running.
            for (int i = 0; i < onglets.Length && i < Emplacements.Length; i++)
            {
                UI2ButtonStyle onglet = onglets[i];
                if (onglet == null) continue;
                string slot = Emplacements[i];
                bool parLeService = etat != Etat.Chargement && etat != Etat.Indisponible
                    && UI2Cosmetiques.EstReglable(creature, slot, out _);
                bool reglable = parLeService && stage != null && stage.PorteUnePieceReglable(slot);
                reglablesParLeService[i] = parLeService;
                reglables[i] = reglable;
                onglet.SetUsable(reglable && etat != Etat.Enregistrement);
                onglet.actifPermanent = string.Equals(slot, emplacementCourant, StringComparison.Ordinal);
                onglet.ApplyVisualState();
            }
            if (ongletVisage != null)
            {
                // The face tab needs a posed face controller and a finished read.
                bool visage = etat != Etat.Chargement && etat != Etat.Indisponible && VisageReglableIci(out _);
                ongletVisage.SetUsable(visage && etat != Etat.Enregistrement);
                ongletVisage.actifPermanent = VisageMontre;
                ongletVisage.ApplyVisualState();
            }
            PoserLesPointsModifies();

            // Navigation: the first line goes up to the current tab, or the first tab, and the
            // tabs go down to the first line, the face card or the state button.
            Selectable ongletCourant = Sel(OngletDe(emplacementCourant));
            if (ongletCourant == null && onglets.Length != 0) ongletCourant = Sel(onglets[0]);
            Selectable premiereLigne = lignes.Length != 0 && lignes[0] != null ? lignes[0].curseur : null;
            if (premiereLigne != null) UI2GrapheDeListe.RelierVersLeHaut(premiereLigne, ongletCourant);
            Selectable sousLesOnglets = etat == Etat.AucunEmplacement ? Sel(boutonCollection)
                : etat == Etat.Indisponible ? Sel(boutonReessayer) : premiereLigne;
            if (VisageMontre && etat != Etat.AucunEmplacement && etat != Etat.Indisponible)
                sousLesOnglets = cartesDElement.Length != 0 ? Sel(cartesDElement[0]) : sousLesOnglets;
            for (int i = 0; i < onglets.Length; i++)
            {
                UI2GrapheDeListe.RelierVersLeBas(Sel(onglets[i]), sousLesOnglets);
            }
            UI2GrapheDeListe.RelierVersLeBas(Sel(ongletVisage), sousLesOnglets);
            UI2GrapheDeListe.RelierVersLeHaut(Sel(boutonCollection), ongletCourant);
            UI2GrapheDeListe.RelierVersLeHaut(Sel(boutonReessayer), ongletCourant);
        }

        void PoserLesPointsModifies()
        {
            // Dots show which slots and the face differ from their baselines.
            for (int i = 0; i < pointsModifies.Length && i < Emplacements.Length; i++)
            {
                if (pointsModifies[i] == null) continue;
                bool modifie = brouillon.Modifie(Emplacements[i]);
                if (pointsModifies[i].activeSelf != modifie) pointsModifies[i].SetActive(modifie);
            }
            if (pointVisage != null && pointVisage.activeSelf != brouillonVisage.Modifie)
                pointVisage.SetActive(brouillonVisage.Modifie);
        }

        /// <summary>Le nom affiche de la piece reglee ; une creation du joueur se dit « ta creation ».</summary>
        public static string NomDeLaPieceReglee(string objet)
        {
            // A generated piece reads "your creation" when it belongs to the player, its served
            // name otherwise, and "—" when not found. Other items use the catalogue name, or "—".
            if (UI2Cosmetiques.EstUnePieceGeneree(objet))
            {
                if (!UI2CreationsServies.TryTrouver(objet, out UI2CreationsServies.Creation creation)) return "—";
                if (!creation.EstDuJoueur) return UI2CreationsServies.NomDe(objet);
                return UI2Strings.Resolve(TermeTaCreation, UI2Strings.CurrentLanguageCode(), "Your creation");
            }
            if (!UI2Stubs.TryGetCosmetique(objet, out UI2Stubs.Cosmetique cosmetique) || string.IsNullOrEmpty(cosmetique.nom))
                return "—";
            return cosmetique.nom;
        }

        void PoserLaLigneDInformation(bool reglage)
        {
            // No item outside editing or on the face; the name then reads "—".
            string objet = reglage && !VisageMontre ? UI2Cosmetiques.PieceReglableDe(creature, emplacementCourant) : string.Empty;
            bool generee = UI2Cosmetiques.EstUnePieceGeneree(objet);
            UI2Stubs.Cosmetique cosmetique = default;
            bool connu = !generee && UI2Stubs.TryGetCosmetique(objet, out cosmetique);
            if (infoNom != null) infoNom.text = NomDeLaPieceReglee(objet);
            int rang = Array.IndexOf(Emplacements, emplacementCourant);
            if (infoGlyphe != null && rang >= 0 && rang < glyphesDEmplacement.Length && glyphesDEmplacement[rang] != null)
                infoGlyphe.sprite = glyphesDEmplacement[rang];
            bool vignettePosee = false;
            if (infoVignette != null)
            {
                // The thumbnail replaces the slot icon only when it was actually posed.
                vignettePosee = connu && infoVignette.Poser(cosmetique.cle, cosmetique.chapeau);
                if (!connu) infoVignette.Vider();
            }
            if (infoGlyphe != null) infoGlyphe.gameObject.SetActive(!vignettePosee);
            bool refus = refusDEcriture.Length > 0;
            if (infoRefusTexte != null)
            {
                infoRefusTexte.text = refus ? UI2Capabilities.ReasonText(refusDEcriture) : string.Empty;
                infoRefusTexte.gameObject.SetActive(refus);
            }
            if (infoRefus != null) infoRefus.Appliquer();
            if (infoNote != null) infoNote.gameObject.SetActive(!refus);
            // Without a note object, the name hides while a refusal reason shows.
            if (infoNom != null && infoNote == null && infoNom.gameObject.activeSelf == refus)
                infoNom.gameObject.SetActive(!refus);
        }

        void PoserLesCommandes()
        {
            // Undo, redo and reset follow the shown draft; Confirm needs a change in either draft.
            // All of them require Reglage.
            bool reglage = etat == Etat.Reglage;
            bool enregistrement = etat == Etat.Enregistrement;
            if (boutonAnnuler != null)
                boutonAnnuler.SetUsable(reglage && (VisageMontre ? brouillonVisage.PeutAnnuler : brouillon.PeutAnnuler(emplacementCourant)));
            if (boutonRetablir != null)
                boutonRetablir.SetUsable(reglage && (VisageMontre ? brouillonVisage.PeutRetablir : brouillon.PeutRetablir(emplacementCourant)));
            if (boutonReinitialiser != null)
                boutonReinitialiser.SetUsable(reglage && !(VisageMontre ? brouillonVisage.AuDefaut : brouillon.AuDefaut(emplacementCourant)));
            if (boutonConfirmer != null)
            {
                boutonConfirmer.SetUsable(reglage && (brouillon.Modifie() || brouillonVisage.Modifie));
                // The retry label and icon appear only for a retryable refusal with a stored
                // reason.
                bool reessayer = refusRetentable && refusDEcriture.Length > 0;
                if (boutonConfirmer.label != null)
                {
                    string terme = enregistrement ? "ui2_ajuster_enregistrement" : reessayer ? "ui2_ajuster_reessayer" : "ui2_ajuster_confirmer";
                    string repli = enregistrement ? "SAVING…" : reessayer ? "TRY AGAIN" : "CONFIRM";
                    boutonConfirmer.label.text = UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), repli);
                }
                if (glypheDeConfirmer != null)
                {
                    Sprite glyphe = reessayer ? glypheReessayer : glypheConfirmer;
                    if (glyphe != null && glypheDeConfirmer.sprite != glyphe) glypheDeConfirmer.sprite = glyphe;
                    // The Confirm icon hides while saving.
                    if (glypheDeConfirmer.gameObject.activeSelf == enregistrement)
                        glypheDeConfirmer.gameObject.SetActive(!enregistrement);
                }
            }
            // While saving, every tab is disabled, even ones PoserLesOnglets left usable.
            for (int i = 0; i < onglets.Length; i++)
            {
                if (onglets[i] != null && enregistrement) onglets[i].SetUsable(false);
            }
            if (ongletVisage != null && enregistrement) ongletVisage.SetUsable(false);
            PoserLesPointsModifies();
        }

        void PoserLesLignes(bool immediat)
        {
            // The face uses its own lines.
            if (VisageMontre)
            {
                PoserLeVisage(immediat);
                return;
            }
            // The slot kind selects the envelope of useful ranges; an unknown kind leaves the
            // lines locked.
            bool connu = CosmeticPlacementEnvelope.TryKindDuSlot(emplacementCourant, out CosmeticPlacementKind genre);
            CosmeticPlacementEnvelope enveloppe = connu ? CosmeticPlacementEnvelope.Pour(genre) : null;
            bool verrouille = etat != Etat.Reglage;
            // Hat ranges also depend on the stage's headwear factor for the slot; other kinds use
            // 1.
            float coiffe = connu && genre == CosmeticPlacementKind.Hat && stage != null
                ? stage.FacteurDeCoiffeDuSlot(emplacementCourant)
                : 1f;
            for (int i = 0; i < lignes.Length && i < NombreDeLignes; i++)
            {
                UI2LigneDAjustement ligne = lignes[i];
                if (ligne == null) continue;
                // Default range when there is no envelope.
                int minimum = -100;
                int maximum = 100;
                if (enveloppe != null) enveloppe.PlageUtile(i, coiffe, out minimum, out maximum);
                // Ranges and value are converted to screen units for this slot and axis.
                UI2AjustementBrouillon.PlageDEcran(emplacementCourant, i, minimum, maximum, out int minEcran, out int maxEcran);
                int valeur = UI2AjustementBrouillon.VersLEcran(emplacementCourant, i, brouillon.Valeur(emplacementCourant, i));
                // Immediate posing jumps to the value; otherwise the line keeps its displayed
                // value under the new range and glides over 0.22 s.
                if (immediat || !Application.isPlaying)
                {
                    ligne.Poser(valeur, minEcran, maxEcran, verrouille || !connu);
                }
                else
                {
                    ligne.Poser(ligne.ValeurAffichee, minEcran, maxEcran, verrouille || !connu);
                    ligne.GlisserVers(valeur, 0.22f);
                }
            }
        }

        void MontrerLeChargement()
        {
            // Shown once, only in play mode and with a panel, and recorded only if UI2Chargement
            // returned something.
            if (chargementMontre || !Application.isPlaying || panneau == null) return;
            chargementMontre = UI2Chargement.Montrer(panneau) != null;
        }

        void CacherLeChargement()
        {
            // Hides only what this screen showed.
            if (!chargementMontre) return;
            chargementMontre = false;
            UI2Chargement.Cacher();
        }

        UI2ButtonStyle OngletDe(string slot)
        {
            // The face tab for the face, otherwise the tab at the slot's index, or null.
            if (string.Equals(slot, EmplacementVisage, StringComparison.Ordinal)) return ongletVisage;
            int rang = Array.IndexOf(Emplacements, slot);
            if (rang < 0 || rang >= onglets.Length) return null;
            return onglets[rang];
        }

        static Button Bouton(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<Button>() : null;
        }

        static Selectable Sel(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<Selectable>() : null;
        }

        void OuvrirLeVisage()
        {
            // The face starts with an empty draft, the first element and mirror on.
            brouillonVisage.Vider();
            elementCourant = 0;
            miroir = true;
        }

        void LierLeVisage()
        {
            if (ongletVisage != null)
            {
                Lier(Bouton(ongletVisage), delegate { ChangerDEmplacement(EmplacementVisage); });
                LierLeRefus("ongletVisage", ongletVisage);
            }
            for (int i = 0; i < cartesDElement.Length; i++)
            {
                int element = i;
                Lier(Bouton(cartesDElement[i]), delegate { ChoisirLElement(element); });
            }
            for (int i = 0; i < boutonsDeVisibilite.Length; i++)
            {
                int element = i;
                Lier(Bouton(boutonsDeVisibilite[i]), delegate { BasculerLaVisibilite(element); });
            }
            if (interrupteurMiroir != null && interrupteurMiroir.toggle != null)
                Lier("visage.miroir", interrupteurMiroir.toggle.onValueChanged, SurMiroir);
            for (int i = 0; i < lignesDuVisage.Length; i++)
            {
                UI2LigneDAjustement ligne = lignesDuVisage[i];
                if (ligne == null) continue;
                int indice = i;
                Lier("visage" + i + ".valeur", ligne.surValeur, delegate(int v) { SurValeurDuVisage(indice, v); });
                Lier("visage" + i + ".geste", ligne.surGesteTermine, delegate(int avant) { SurGesteDuVisageTermine(); });
                // Face lines report refusals with axis −1, which skips the locked-axis message.
                Lier("visage" + i + ".refus", ligne.surRefus, delegate(int sens) { SurRefusDeLigne(-1, sens); });
            }
        }

        // ------------- Resolution du visage -------------

        bool VisageReglableIci(out string raison)
        {
            raison = string.Empty;
            // Le controleur est cherche aussi sur les objets desactives.
            Character corps = stage != null ? stage.ModelePose : null;
            if (corps == null || corps.GetComponentInChildren<CreatureFaceController>(true) == null)
            {
                raison = RaisonVisageAbsent;
                return false;
            }
            return true;
        }

        CreatureFaceController ControleurDuVisage()
        {
            Character corps = stage != null ? stage.ModelePose : null;
            return corps != null ? corps.GetComponentInChildren<CreatureFaceController>(true) : null;
        }

        /// <summary>L'etat qu'un element a quand on ne le reveille pas, lu sur CE corps.</summary>
        bool EteintParDefaut(int element)
        {
            // Without a controller, every element is treated as on by default.
            CreatureFaceController face = ControleurDuVisage();
            if (face == null) return false;
            CreatureFaceController.DefautsDuVisage d = face.Defauts;
            switch (element)
            {
                case 1: return d.oeilDroitEteint;
                case 0: return d.oeilGaucheEteint;
                default: return d.boucheEteinte;
            }
        }

        void ReconcilierLeVisage()
        {
            // The draft reconciles with the served face and the stage shows the result.
            brouillonVisage.Reconcilier(UI2Cosmetiques.VisageServi(creature));
            AppliquerLApercuDuVisage();
        }

        void AppliquerLApercuDuVisage()
        {
            // An open face draft is previewed; otherwise null clears the preview.
            if (stage != null) stage.PoserLApercuDuVisage(
                brouillonVisage.EstOuvert ? (ReglagesDuVisageV30?)brouillonVisage.Courant : null);
        }

        void PoserLeSousTitre()
        {
            if (sousTitreEcran == null) return;
            string terme = VisageMontre ? "ui2_ajuster_soustitre_visage" : "ui2_ajuster_soustitre";
            string repli = VisageMontre ? "Place your eyes and mouth the way you like." : "Place your accessories the way you like.";
            // The Localize term is updated too, so a later relocalization keeps the right
            // subtitle.
            Localize localize = sousTitreEcran.GetComponent<Localize>();
            if (localize != null) localize.mTerm = terme;
            string chargee = UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), repli);
            if (sousTitreEcran.text != chargee) sousTitreEcran.text = chargee;
            // Footer navigation is rewired whenever the subtitle changes, which includes every
            // face/piece switch.
            RecoudreLePied();
        }

        /// <summary>Relie Annuler/Retablir/Reinitialiser/Confirmer au curseur de la derniere ligne.</summary>
        void RecoudreLePied()
        {
            // The four footer buttons go up to the last line of the panel shown; with no last line
            // nothing changes.
            UI2LigneDAjustement[] axes = VisageMontre ? lignesDuVisage : lignes;
            UI2LigneDAjustement derniere = axes.Length > 0 ? axes[axes.Length - 1] : null;
            if (derniere == null) return;
            UI2ButtonStyle[] boutons = { boutonAnnuler, boutonRetablir, boutonReinitialiser, boutonConfirmer };
            for (int i = 0; i < boutons.Length; i++)
            {
                UI2GrapheDeListe.RelierVersLeHaut(Sel(boutons[i]), derniere.curseur);
            }
        }

        void PoserLeVisage(bool immediat)
        {
            // Cards, visibility buttons, mirror and lines are locked outside Reglage.
            bool verrouille = etat != Etat.Reglage;

            for (int i = 0; i < cartesDElement.Length; i++)
            {
                if (cartesDElement[i] == null) continue;
                cartesDElement[i].actifPermanent = i == elementCourant;
                cartesDElement[i].SetUsable(!verrouille);
                cartesDElement[i].ApplyVisualState();
            }
            for (int i = 0; i < boutonsDeVisibilite.Length; i++)
            {
                bool allume = brouillonVisage.EstAllume(i, EteintParDefaut(i));
                if (i < glyphesDeVisibilite.Length && glyphesDeVisibilite[i] != null)
                {
                    Sprite glyphe = allume ? glypheVisible : glypheMasque;
                    if (glyphe != null && glyphesDeVisibilite[i].sprite != glyphe)
                        glyphesDeVisibilite[i].sprite = glyphe;
                }
                if (boutonsDeVisibilite[i] != null) boutonsDeVisibilite[i].SetUsable(!verrouille);
            }

            // The mirror is usable only for an element that has another eye.
            bool miroirUtile = UI2AjustementBrouillonVisage.AutreOeil(elementCourant) >= 0;
            if (interrupteurMiroir != null)
            {
                // The switch is set without an event, so redrawing does not call SurMiroir.
                interrupteurMiroir.PoserSansEvenement(miroir);
                if (interrupteurMiroir.toggle != null)
                    interrupteurMiroir.toggle.interactable = !verrouille && miroirUtile;
            }

            for (int i = 0; i < lignesDuVisage.Length && i < AxesDesLignesDuVisage.Length; i++)
            {
                UI2LigneDAjustement ligne = lignesDuVisage[i];
                if (ligne == null) continue;
                // Face values already use the −100..100 screen range, so no conversion is needed.
                int canon = brouillonVisage.Valeur(elementCourant, AxesDesLignesDuVisage[i]);
                if (immediat || !Application.isPlaying)
                {
                    ligne.Poser(canon, -100, 100, verrouille);
                }
                else
                {
                    ligne.Poser(ligne.ValeurAffichee, -100, 100, verrouille);
                    ligne.GlisserVers(canon, 0.22f);
                }
            }
        }

        void SurValeurDuVisage(int indice, int valeur)
        {
            // Only in Reglage on the face tab, for a valid line index.
            if (etat != Etat.Reglage || !VisageMontre
                || indice < 0 || indice >= AxesDesLignesDuVisage.Length) return;
            OublierLeRefus();
            int axe = AxesDesLignesDuVisage[indice];
            // The draft may refuse the value, and then nothing is previewed or redrawn.
            if (!brouillonVisage.PoserLaValeur(elementCourant, axe, valeur, miroir)) return;
            AppliquerLApercuDuVisage();
            // The limit check runs for axes 1 to 4, which covers every axis the face lines drive.
            if (axe == 1 || axe == 2 || axe == 3 || axe == 4) DireLaButeeDuVisage();
            PoserLesCommandes();
        }

        void SurGesteDuVisageTermine()
        {
            // Ignored during forced gesture ends and outside the face tab.
            if (gestesIgnores || etat != Etat.Reglage || !VisageMontre) return;
            brouillonVisage.TerminerLeGeste();
            PoserLesCommandes();
        }

        /// <summary>Dit la butee quand le controleur du visage retient l'element au bord.</summary>
        void DireLaButeeDuVisage()
        {
            // Announced once per gesture while the controller holds the element at the edge;
            // released when it no longer does.
            CreatureFaceController face = ControleurDuVisage();
            if (face == null || !face.DecalageRetenuAuBord(elementCourant)) { buteeDiteCeGeste = false; return; }
            if (buteeDiteCeGeste) return;
            buteeDiteCeGeste = true;
            Dire("ui2_ajuster_raison_butee", "Limit of the zone reached.");
        }

        public void ChoisirLElement(int element)
        {
            // Elements 0 to 2 only; reselecting the current one does nothing.
            if (etat != Etat.Reglage || element < 0 || element >= 3 || element == elementCourant) return;
            // Drags are committed first so they belong to the previous element.
            TerminerLesGestes(true);
            elementCourant = element;
            // A new element can announce its limit again.
            buteeDiteCeGeste = false;
            PoserLeVisage(immediat: false);
            PoserLesCommandes();
        }

        public void BasculerLaVisibilite(int element)
        {
            if (etat != Etat.Reglage || element < 0 || element >= 3) return;
            TerminerLesGestes(true);
            OublierLeRefus();
            // Toggles from the effective state, using this body's default, and makes that element
            // current.
            bool defaut = EteintParDefaut(element);
            brouillonVisage.PoserLaVisibilite(element, !brouillonVisage.EstAllume(element, defaut), defaut);
            elementCourant = element;
            AppliquerLApercuDuVisage();
            PoserLeVisage(immediat: false);
            PoserLesCommandes();
        }

        void SurMiroir(bool valeur)
        {
            if (etat != Etat.Reglage) return;
            TerminerLesGestes(true);
            miroir = valeur;
            // Allumer recopie l'element courant sur l'autre oeil.
            if (miroir && brouillonVisage.RecopierEnMiroir(elementCourant)) AppliquerLApercuDuVisage();
            PoserLeVisage(immediat: false);
            PoserLesCommandes();
        }

        bool GesteGlobalDuVisage(int geste)
        {
            // −1 undo, +1 redo, 0 reset, all on the face draft.
            bool bouge = geste < 0 ? brouillonVisage.Annuler() : geste > 0 ? brouillonVisage.Retablir() : brouillonVisage.Reinitialiser();
            if (bouge)
            {
                OublierLeRefus();
                AppliquerLApercuDuVisage();
                for (int i = 0; i < lignesDuVisage.Length && i < AxesDesLignesDuVisage.Length; i++)
                {
                    if (lignesDuVisage[i] != null)
                        lignesDuVisage[i].GlisserVers(brouillonVisage.Valeur(elementCourant, AxesDesLignesDuVisage[i]), 0.18f);
                }
                // Lines glide over 0.18 s to the new values; cards, eye icons and mirror redraw at
                // once.
                PoserLeVisage(immediat: true);
                PoserLesCommandes();
            }
            return bouge;
        }

        void EnvoyerLeVisage(string creatureDuGeste)
        {
            // Sends the face draft; the verdict follows the same path as placements.
            Debug.Log("[BBBUI2] UI2_AJUSTER confirmer-visage creature=" + creatureDuGeste + " reglages=" + brouillonVisage.Courant);
            UI2Cosmetiques.DemanderLeVisage(creatureDuGeste, brouillonVisage.Courant, verdict =>
            {
                RecevoirLeVerdict(creatureDuGeste, verdict);
            });
        }

        bool UnGesteDuVisageEstEnCours()
        {
            // True while any face line is being dragged.
            for (int i = 0; i < lignesDuVisage.Length; i++)
            {
                if (lignesDuVisage[i] != null && lignesDuVisage[i].GesteEnCours) return true;
            }
            return false;
        }

        void TerminerLesGestesDuVisage()
        {
            // Ends every face line's drag; whether it is recorded depends on gestesIgnores.
            for (int i = 0; i < lignesDuVisage.Length; i++)
            {
                if (lignesDuVisage[i] != null) lignesDuVisage[i].TerminerLeGeste();
            }
        }

        /// <summary>Dit pourquoi l'emplacement est vide.</summary>
        public const string RaisonAucunAccessoire = "ui2_ajuster_raison_aucun_accessoire";

        /// <summary>
        /// Term for a player's own creation in the info line.
        /// </summary>
        public const string TermeTaCreation = "ui2_ajuster_ta_creation";
    }
}
