/*
 * Drives one squad seat in Unity UI, showing either the "+" medallion, an ally or a companion held
 * outside, each with a creature stage, a footer plate laid out left to right, a speech bubble and
 * a lit base. PoserLibre, PoserAmi and PoserEnAttente set the occupant and account, then refresh
 * the stage, the plate, the bubble, the loading spinner and the light. A new ally can play a timed
 * entrance: a jump, a rising and pulsing base glow, a plate fade-in and a medallion fade, all
 * computed by pure static functions of elapsed seconds and the motion regime. In-progress
 * animations are marked by start times that are NaN when idle. Update advances them on unscaled
 * real time, and Avancer advances them on the bench clock when the bench drives. Disabling,
 * suspending or hiding the seat under the cache snaps every animation to its rest state.
 */
namespace SOLVEDEX.UI2
{
    using System;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>Un siège de l'escouade : le médaillon « + », un ami ou un compagnon en attente, sa plaque de pied et son socle lumineux.</summary>
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public sealed class UI2SiegeDEscouade : MonoBehaviour, UI2Mouvement.ISource, IUI2SuspenduParLaCache
    {
        /// <summary>
        /// Prefix written into the debug log line when an entrance starts.
        /// </summary>
        public const string Tag = "UI2_SIEGE_ESCOUADE";

        /// <summary>Part de la durée mise à monter. Le saut retombe ensuite, mollement et rebondissant.</summary>
        public const float PartDeLaMonteeDuSaut = 0.45f;

        [Header("Le socle")]
        public RectTransform socle;
        /// <summary>
        /// The alpha of each light piece is its part field times the light level. Only the puddle
        /// and the ring also take the pulse scale.
        /// </summary>
        public Image flaque;
        public Image anneauDeLumiere;
        public Image faisceau;

        [Header("Le médaillon « + »")]
        public UI2ButtonStyle medaillon;

        [Header("L'ami")]
        public UI2CreatureStage scene;
        public RectTransform boiteDeLaScene;
        /// <summary>
        /// Reapplied to the stage as its resting yaw every time a creature is posed.
        /// </summary>
        public float lacet;
        /// <summary>
        /// Reapplied to the stage through ImposerLEchelleRelative every time a creature is posed.
        /// </summary>
        public float echelleRelative;

        [Header("La plaque de pied")]
        public RectTransform plaque;
        public CanvasGroup groupeDeLaPlaque;
        public TextMeshProUGUI plaquePseudo;
        public UI2CouronneDeMeneur couronne;
        public RectTransform plaqueTourniquet;
        public TextMeshProUGUI plaqueEnAttente;

        [Header("La bulle de parole")]
        public UI2ButtonStyle bulle;

        public UI2ButtonStyle cible;

        /// <summary>À quoi le siège est occupé.</summary>
        /// <remarks>
        /// <c>Libre</c> montre le médaillon (un siège ouvert au clic), <c>Ami</c> un allié et le prend,
        /// <c>EnAttente</c> un compagnon d'escouade qu'on a gardé dehors : il reste dessiné et passe, la
        /// plaque prend la rubrique « en attente » et le tourniquet la remplace.
        /// </remarks>
        public enum Occupant
        {
            Libre = 0,
            Ami = 1,
            EnAttente = 2,
        }

        /// <summary>L'occupant en cours.</summary>
        [NonSerialized] private Occupant occupant;

        public UI2SiegeDEscouade.Occupant OccupantPose
        {
            get { return occupant; }
        }

        /// <summary>Le compte posé, chaîne vide s'il en manque.</summary>
        public string ComptePose
        {
            get { return compte; }
        }

        /// <summary>Un ami est monté en place depuis peu et l'entrée en scène se joue.</summary>
        public bool ArriveeEnCours
        {
            get { return !float.IsNaN(debutDeLArrivee); }
        }

        /// <summary>L'arrivée est prête mais attend que la créature soit peinte dans la boîte de scène.</summary>
        public bool ArriveeArmee
        {
            get { return !float.IsNaN(arriveeArmeeDepuis); }
        }

        /// <summary>La hauteur du saut tel qu'il est posé. Zéro au repos.</summary>
        public float SautPose { get; private set; }

        /// <summary>Le chargement est montré. Le test le lit au lieu de chercher la plaque de tourniquet des yeux.</summary>
        public bool ChargementVisible
        {
            get { return chargementPose; }
        }

        /// <summary>L'intensité posée du socle, de 0 au repos à 1. Le test la lit à la source.</summary>
        public float LumierePosee { get; private set; } = 0.35f;

        /// <summary>
        /// Kept non-null: every assignment falls back to an empty string.
        /// </summary>
        [NonSerialized] private string compte = string.Empty;
        /// <summary>
        /// NaN means no entrance is playing. Otherwise it holds the Horloge time at which the
        /// entrance started.
        /// </summary>
        [NonSerialized] private float debutDeLArrivee = float.NaN;
        /// <summary>
        /// NaN means not armed. Otherwise it holds Time.unscaledTime when arming began, which
        /// Update uses for the 2 s timeout.
        /// </summary>
        [NonSerialized] private float arriveeArmeeDepuis = float.NaN;
        /// <summary>
        /// Level the entrance glow rises from, captured from the light before PoserAmi changed it
        /// and capped at 1.
        /// </summary>
        [NonSerialized] private float lumiereDeDepart = 0.35f;
        /// <summary>
        /// Start time of the medallion fade. It is only read while medaillonSEfface is true.
        /// </summary>
        [NonSerialized] private float debutDuMedaillon = float.NaN;
        /// <summary>
        /// NaN while the plate width is not animating.
        /// </summary>
        [NonSerialized] private float debutDeLaLargeur = float.NaN;
        /// <summary>
        /// Last applied spinner state, so PoserLeChargement(false) can skip work when nothing
        /// changed.
        /// </summary>
        [NonSerialized] private bool chargementPose;

        /// <summary>
        /// Example: at the free-seat level 0.35 the puddle alpha is 0.85 × 0.35 = 0.2975; at full
        /// level it is 0.85.
        /// </summary>
        public float partFlaque = 0.85f;
        public float partAnneau = 0.55f;
        public float partFaisceau = 0.3f;
        /// <summary>
        /// Plate layout: margin on each side, cap on total width, then the gap placed before the
        /// crown, the spinner and the waiting text.
        /// </summary>
        public float margeX = 26f;
        public float largeurMax = 460f;
        public float couronneJour = 8f;
        public float tourniquetJour = 22f;
        public float attenteJour = 15f;

        [Header("Le saut")]
        public float sautHauteur = 46f;

        /// <summary>La plaque s'élargit vers sa largeur visée.</summary>
        public bool LargeurEnCours
        {
            get { return !float.IsNaN(debutDeLaLargeur); }
        }

        /// <summary>Rend le siège au médaillon « + ».</summary>
        public void PoserLibre()
        {
            // Any entrance or width animation is snapped to rest first, so no timed step keeps
            // writing after the seat is reset.
            ArreterLArrivee();
            FinirLaLargeur();
            occupant = Occupant.Libre;
            compte = string.Empty;
            Activer(medaillon != null ? medaillon.gameObject : null, true);
            // Restores full opacity in case an interrupted fade left the medallion's graphics
            // partly transparent.
            RendreLeMedaillon();
            if (scene != null) scene.Vider();
            Activer(plaque != null ? plaque.gameObject : null, false);
            Activer(bulle != null ? bulle.gameObject : null, false);
            if (couronne != null) couronne.Poser(false, false);
            // With the occupant now Libre, the spinner resolves to hidden.
            this.PoserLeChargement(true);
            this.PoserLaLumiere(0.35f, 1f);
        }

        /// <summary>Pose un ami : sa créature, sa tenue et son texte.</summary>
        /// <remarks>
        /// <paramref name="arrivee"/> demande l'entrée en scène : le médaillon s'efface et la créature monte
        /// sur le socle. Ne la demander que sur la promotion (un allié qui prend un siège vide), jamais à chaque
        /// rafraîchissement d'état, sinon la révision d'une valeur rejoue l'entrée.
        /// </remarks>
        public void PoserAmi(
            string solvedexId,
            string creature,
            string creatureDeBase,
            UI2Tenue tenue,
            string texte,
            bool meneur,
            bool popDeCouronne,
            bool avecBulle,
            bool arrivee)
        {
            // True when a different account takes the seat or the seat held no ally. This gates
            // both the entrance and the crown pop.
            bool changeCompte = occupant != Occupant.Ami
                || !string.Equals(compte, solvedexId, StringComparison.Ordinal);
            // Read before anything changes, so the entrance glow starts where the base was, for
            // example 0.35 from a free seat.
            float lumiereAvant = this.LumierePosee;
            // The medallion fades out only when it was actually on screen over a free seat; in
            // every other case it is hidden at once.
            bool medailonVisible = occupant == Occupant.Libre
                && medaillon != null && medaillon.gameObject.activeSelf;
            occupant = Occupant.Ami;
            compte = solvedexId ?? string.Empty;
            this.PoserLaScene(creature, creatureDeBase, tenue);
            // The crown only pops for the same account being refreshed. A newcomer gets its crown
            // without the pop.
            this.PoserLaPlaque(texte, meneur, popDeCouronne && !changeCompte, false, null);
            Activer(bulle != null ? bulle.gameObject : null, avecBulle);
            this.PoserLeChargement(true);
            if (arrivee && changeCompte)
            {
                // Under the Desactive regime the duration is 0, so the medallion is hidden
                // outright instead of fading.
                if (medailonVisible && DureeDeLArrivee(UI2Motion.RegimeClair) > 0f)
                {
                    medaillonSEfface = true;
                    debutDuMedaillon = Horloge;
                    // At t = 0 the fade opacity is 1, so the medallion starts fully visible.
                    this.PoserLeMedaillonA(0f);
                }
                else this.CacherLeMedaillon();
                // Returns early because the entrance now owns the light, the plate alpha and the
                // bubble alpha.
                DemarrerLArrivee(lumiereAvant);
                return;
            }
            else if (!arrivee || changeCompte)
            {
                ArreterLArrivee();
                this.CacherLeMedaillon();
            }
            else if (!medaillonSEfface)
            {
                this.CacherLeMedaillon();
            }
            // Rest values are written only when no entrance is driving the light, the plate and
            // the bubble.
            if (!ArriveeEnCours && !ArriveeArmee)
            {
                this.PoserLaLumiere(1f, 1f);
                OpaciteDe(Rendus(ref rendusDeLaBulle, bulle), 1f);
            }
        }

        /// <summary>Pose un compagnon d'escouade resté dehors.</summary>
        /// <remarks>
        /// Il garde son siège, et la plaque prend la rubrique « en attente » sur le rang du tourniquet.
        /// Le socle prend sa pleine lueur et aucune entrée en scène ne joue.
        /// </remarks>
        public void PoserEnAttente(
            string solvedexId,
            string creatureDeBase,
            UI2Tenue tenue,
            string texte,
            string texteDAttente)
        {
            ArreterLArrivee();
            FinirLaLargeur();
            occupant = Occupant.EnAttente;
            compte = solvedexId ?? string.Empty;
            this.CacherLeMedaillon();
            // The base creature is posed as the creature itself, with no separate base.
            this.PoserLaScene(creatureDeBase, null, tenue);
            this.PoserLaPlaque(texte, false, false, true, texteDAttente);
            Activer(bulle != null ? bulle.gameObject : null, false);
            // For EnAttente, PoserLeChargement records the state but leaves the spinner active, as
            // PoserLaPlaque showed it on the waiting row.
            this.PoserLeChargement(true);
            this.PoserLaLumiere(1f, 1f);
        }

        /// <summary>
        /// Ends the fade, deactivates the medallion and resets its alpha to 1, so a later
        /// PoserLibre shows it at full opacity.
        /// </summary>
        private void CacherLeMedaillon()
        {
            medaillonSEfface = false;
            debutDuMedaillon = float.NaN;
            Activer(medaillon != null ? medaillon.gameObject : null, false);
            RendreLeMedaillon();
        }

        private void RendreLeMedaillon()
        {
            OpaciteDe(Rendus(ref rendusDuMedaillon, medaillon), 1f);
        }

        /// <summary>
        /// t is in seconds since the fade began. Example: t = 0.06 gives opacity 0.5. From 0.12 s
        /// the opacity is 0 and the medallion is hidden, which also ends the fade.
        /// </summary>
        private void PoserLeMedaillonA(float t)
        {
            float opaciteLeMedaillon = OpaciteDuMedaillon(t, UI2Motion.RegimeClair);
            if (opaciteLeMedaillon <= 0f)
            {
                this.CacherLeMedaillon();
                return;
            }
            OpaciteDe(Rendus(ref rendusDuMedaillon, medaillon), opaciteLeMedaillon);
        }

        /// <summary>Les Graphic d'une pièce, relevés une fois : GetComponentsInChildren alloue un tableau,
        /// et l'entrée en scène le rappelle à chaque image tant le fondu dure.</summary>
        private static UnityEngine.UI.Graphic[] Rendus(ref UnityEngine.UI.Graphic[] releves, Component piece)
        {
            // Filled on the first call, including inactive children, and then reused from the
            // caller's field.
            if (releves == null && piece != null) releves = piece.GetComponentsInChildren<UnityEngine.UI.Graphic>(true);
            return releves;
        }

        /// <summary>
        /// Sets the CanvasRenderer alpha only where it differs, skipping null entries.
        /// </summary>
        private static void OpaciteDe(UnityEngine.UI.Graphic[] rendus, float alpha)
        {
            if (rendus == null) return;
            for (int indice = 0; indice < rendus.Length; indice++)
            {
                if (rendus[indice] != null && !Mathf.Approximately(rendus[indice].canvasRenderer.GetAlpha(), alpha))
                    rendus[indice].canvasRenderer.SetAlpha(alpha);
            }
        }

        private void PoserLaScene(string creature, string creatureDeBase, UI2Tenue tenue)
        {
            if (scene == null) return;
            scene.PoserLeLacetDeRepos(lacet);
            scene.ImposerLEchelleRelative(echelleRelative);
            scene.plafondSurLeSommetRendu = true;
            scene.anneauDeSiegeParLHote = true;
            // When no creature is named or PoserPourUnSiege returns false, the stage is emptied.
            if (!string.IsNullOrEmpty(creature) && scene.PoserPourUnSiege(creature, creatureDeBase, UI2TailleCreature.Vedette, tenue))
                return;
            scene.Vider();
        }

        private void PoserLaPlaque(
            string texte,
            bool meneur,
            bool popDeCouronne,
            bool attente,
            string texteDAttente)
        {
            if (plaque == null) return;
            // Snapshots taken before any change: whether the plate was already shown, whether the
            // crown was visible, and the old width.
            bool dejaMontree = plaque.gameObject.activeSelf;
            bool couronneVoulue = couronne != null && couronne.Visible;
            float largeurAvant = plaque.sizeDelta.x;
            Activer(plaque.gameObject, true);
            if (plaquePseudo != null)
            {
                plaquePseudo.richText = true;
                // The text is written only when it differs under ordinal comparison, to avoid
                // redundant updates.
                if (!string.Equals(plaquePseudo.text, texte ?? string.Empty, StringComparison.Ordinal))
                    plaquePseudo.text = texte ?? string.Empty;
            }
            if (couronne != null) couronne.Poser(meneur, popDeCouronne);
            // The spinner is shown here only for a waiting companion. For an ally,
            // PoserLeChargement decides next.
            Activer(plaqueTourniquet != null ? plaqueTourniquet.gameObject : null, attente);
            if (plaqueEnAttente != null)
            {
                Activer(plaqueEnAttente.gameObject, attente);
                if (attente && !string.Equals(plaqueEnAttente.text, texteDAttente ?? string.Empty, StringComparison.Ordinal))
                    plaqueEnAttente.text = texteDAttente ?? string.Empty;
            }
            // Forced opaque unless an entrance is driving the plate's alpha.
            if (groupeDeLaPlaque != null && !ArriveeEnCours && !ArriveeArmee) groupeDeLaPlaque.alpha = 1f;
            this.MettreEnPageLaPlaque();
            // The width is animated only when: a crown pop was asked for, the plate was already
            // shown, the crown has just appeared, no width animation is running, the regime is
            // Complet, and the width moved by more than half a pixel.
            if (popDeCouronne && dejaMontree && !couronneVoulue && couronne != null && couronne.Visible
                && !LargeurEnCours && UI2Motion.RegimeClair == UI2Motion.Regime.Complet
                && Mathf.Abs(plaque.sizeDelta.x - largeurAvant) > 0.5f)
            {
                // The new layout width becomes the target. PoserLaLargeurA(0) then snaps back to
                // the old width so the plate grows from there.
                largeurVisee = plaque.sizeDelta.x;
                largeurDeDepart = largeurAvant;
                debutDeLaLargeur = Horloge;
                this.PoserLaLargeurA(0f);
            }
        }

        private void PoserLeChargement(bool forcer)
        {
            // Only an ally with a stage shows loading. In play mode it follows AnneauDeSiegeVoulu;
            // in the editor it follows SiegeEnAttente.
            bool visible = occupant == Occupant.Ami
                && scene != null
                && (Application.isPlaying ? scene.AnneauDeSiegeVoulu : scene.SiegeEnAttente);
            if (!forcer && visible == chargementPose) return;
            chargementPose = visible;
            // For EnAttente, the state is recorded without touching the spinner, which marks the
            // waiting row.
            if (occupant == Occupant.EnAttente) return;
            Activer(plaqueTourniquet != null ? plaqueTourniquet.gameObject : null, visible);
            // Relays the plate because the spinner's width is part of the plate's width.
            if (plaque != null && plaque.gameObject.activeSelf) this.MettreEnPageLaPlaque();
        }

        /// <summary>
        /// Example with margin 26, cap 460 and a 40 px crown: 48 px go to the crown, 360 are left
        /// for the name, so a 100 px name gives a 200 px plate. The name sits at x 26, and the
        /// crown is centred at 26 + 100 + 8 + 20 = 154.
        /// </summary>
        public void MettreEnPageLaPlaque()
        {
            if (plaque == null || plaquePseudo == null) return;
            bool rang = couronne != null && couronne.Visible;
            bool queue = plaqueTourniquet != null && plaqueTourniquet.gameObject.activeSelf;
            bool attendre = plaqueEnAttente != null && plaqueEnAttente.gameObject.activeSelf;
            float largeurRang = rang ? ((RectTransform)couronne.transform).sizeDelta.x : 0f;
            float largeurQueue = queue ? plaqueTourniquet.sizeDelta.x : 0f;
            float largeurAttendre = attendre ? Mathf.Ceil(plaqueEnAttente.GetPreferredValues(plaqueEnAttente.text).x) : 0f;
            float avantPseudo = (rang ? couronneJour + largeurRang : 0f)
                + (queue ? tourniquetJour + largeurQueue : 0f)
                + (attendre ? attenteJour + largeurAttendre : 0f);
            float largeurPseudo = Mathf.Ceil(plaquePseudo.GetPreferredValues(plaquePseudo.text).x);
            float disponible = Mathf.Max(0f, largeurMax - 2f * margeX - avantPseudo);
            // Le prénom se mesure mais ne s'élargit pas au-delà de la place : un prénom démesuré reste coupé.
            float largeurLaPlaque = Mathf.Min(largeurPseudo, disponible);
            float largeurDemandee = Mathf.Ceil(2f * margeX + largeurLaPlaque + avantPseudo);
            // While the width is animating, the new size becomes the target instead of being
            // applied at once.
            if (LargeurEnCours) largeurVisee = largeurDemandee;
            else if (Mathf.Abs(plaque.sizeDelta.x - largeurDemandee) > 0.5f) plaque.sizeDelta = new Vector2(largeurDemandee, plaque.sizeDelta.y);
            float x = margeX;
            // Order from left to right: name, crown, spinner, waiting text.
            PoserEnLigne(plaquePseudo.rectTransform, x, largeurLaPlaque, false);
            x += largeurLaPlaque;
            if (rang)
            {
                x += couronneJour;
                PoserEnLigne((RectTransform)couronne.transform, x, largeurRang, true);
                x += largeurRang;
            }
            if (queue)
            {
                x += tourniquetJour;
                PoserEnLigne(plaqueTourniquet, x, largeurQueue, true);
                x += largeurQueue;
            }
            if (!attendre) return;
            x += attenteJour;
            PoserEnLigne(plaqueEnAttente.rectTransform, x, largeurAttendre, false);
        }

        /// <summary>La largeur posée de la plaque à l'instant t de la montée.</summary>
        public static float LargeurDeLaPlaque(float t, float depart, float visee, UI2Motion.Regime regime)
        {
            // Outside Complet the target width applies at once. Otherwise it eases out over 0.16
            // s; for example, t = 0.08 gives u = 0.5, which is 75% of the way.
            if (regime != UI2Motion.Regime.Complet) return visee;
            float u = Mathf.Clamp01(t / 0.16f);
            return Mathf.Lerp(depart, visee, 1f - (1f - u) * (1f - u));
        }

        private void PoserLaLargeurA(float t)
        {
            if (plaque == null)
            {
                debutDeLaLargeur = float.NaN;
                return;
            }
            // From 0.16 s on, the width snaps to the target and the animation ends.
            if (t >= 0.16f)
            {
                FinirLaLargeur();
                return;
            }
            float largeur = LargeurDeLaPlaque(t, largeurDeDepart, largeurVisee, UI2Motion.RegimeClair);
            plaque.sizeDelta = new Vector2(largeur, plaque.sizeDelta.y);
        }

        /// <summary>
        /// Applies the target width at once and clears the animation. It does nothing when no width
        /// animation is running.
        /// </summary>
        private void FinirLaLargeur()
        {
            if (!LargeurEnCours) return;
            debutDeLaLargeur = float.NaN;
            if (plaque != null) plaque.sizeDelta = new Vector2(largeurVisee, plaque.sizeDelta.y);
        }

        /// <summary>Pose un élément à un x depuis le côté gauche de la plaque ; les carrés se centrent sur leur x.</summary>
        private static void PoserEnLigne(RectTransform r, float x, float largeur, bool rond)
        {
            // Anchors x to the plate's left edge and keeps the vertical anchors.
            if (r == null) return;
            r.anchorMin = new Vector2(0f, r.anchorMin.y);
            r.anchorMax = new Vector2(0f, r.anchorMax.y);
            // Round pieces such as the crown and the spinner are only moved so that they centre on
            // their slot. Their size is left untouched.
            if (rond)
            {
                Vector2 enCentre = new Vector2(x + largeur * 0.5f, r.anchoredPosition.y);
                if ((r.anchoredPosition - enCentre).sqrMagnitude > 0.01f) r.anchoredPosition = enCentre;
                return;
            }
            // Other pieces get a left pivot and are resized to their slot width.
            r.pivot = new Vector2(0f, r.pivot.y);
            if (Mathf.Abs(r.sizeDelta.x - largeur) > 0.5f) r.sizeDelta = new Vector2(largeur, r.sizeDelta.y);
            Vector2 enAncrage = new Vector2(x, r.anchoredPosition.y);
            if ((r.anchoredPosition - enAncrage).sqrMagnitude > 0.01f) r.anchoredPosition = enAncrage;
        }

        /// <summary>
        /// The level scales the alpha of the three light pieces. The scale multiplies the rest
        /// scale of the puddle and the ring only.
        /// </summary>
        private void PoserLaLumiere(float niveau, float echelle)
        {
            this.LumierePosee = niveau;
            Alpha(flaque, partFlaque * niveau);
            Alpha(anneauDeLumiere, partAnneau * niveau);
            Alpha(faisceau, partFaisceau * niveau);
            // The rest scales are captured before the first write, so pulses multiply the original
            // scale rather than compounding.
            this.ReleverLesEchelles();
            if (flaque != null) flaque.rectTransform.localScale = echelleFlaque * echelle;
            if (anneauDeLumiere != null) anneauDeLumiere.rectTransform.localScale = echelleAnneau * echelle;
        }

        [NonSerialized] private bool echellesRelevees;
        [NonSerialized] private Vector3 echelleFlaque;
        [NonSerialized] private Vector3 echelleAnneau;

        private void ReleverLesEchelles()
        {
            // Runs once for the component's lifetime.
            if (echellesRelevees) return;
            echellesRelevees = true;
            echelleFlaque = flaque != null ? flaque.rectTransform.localScale : Vector3.one;
            echelleAnneau = anneauDeLumiere != null ? anneauDeLumiere.rectTransform.localScale : Vector3.one;
        }

        private static void Alpha(Image g, float a)
        {
            if (g == null) return;
            Color couleur = g.color;
            // Clamped because the pulsing glow can exceed 1.
            float voulue = Mathf.Clamp01(a);
            if (!Mathf.Approximately(couleur.a, voulue))
            {
                couleur.a = voulue;
                g.color = couleur;
            }
        }

        // -------------------------------------------------------------------
        // L'animation d'arrivée.
        //
        // Quand un ami prend un siège vide : la créature monte et saute, le médaillon s'efface, la lueur
        // du socle monte en pulsant et la plaque se révèle. La montée occupe les premiers 45 % du saut,
        // puis la créature retombe en rebondissant. L'état de repos revient intact à la fin.
        // -------------------------------------------------------------------

        public static float DureeDeLArrivee(UI2Motion.Regime regime)
        {
            // Complet returns 0.5 s, the largest of the 0.35 s jump, the 0.5 s pulse and the plate
            // fade ending at 0.1575 + 0.22 = 0.3775 s. Desactive returns 0, which means no
            // entrance plays.
            switch (regime)
            {
                case UI2Motion.Regime.Complet:
                    return Mathf.Max(0.35f, Mathf.Max(0.5f, 0.3775f));
                case UI2Motion.Regime.Reduit:
                    return 0.16f;
                default:
                    return 0f;
            }
        }

        /// <summary>La hauteur du saut à l'instant t, de 0 à 1 (1 = le sommet du bond). Nulle hors Complet.</summary>
        public static float HauteurDuSaut(float t, UI2Motion.Regime regime)
        {
            const float duree = 0.35f;
            // The rise takes 0.1575 s on an ease-out quad to 1. The fall takes the remaining
            // 0.1925 s as 1 − OutBack, which dips slightly below rest before settling. Example: t
            // = 0.1 gives about 0.867.
            if (regime != UI2Motion.Regime.Complet || t <= 0f || t >= duree) return 0f;
            float debutDeLaRetombee = duree * PartDeLaMonteeDuSaut;
            if (t < debutDeLaRetombee)
            {
                float u = t / debutDeLaRetombee;
                return 1f - (1f - u) * (1f - u);
            }
            float v = (t - debutDeLaRetombee) / (duree - debutDeLaRetombee);
            return 1f - OutBack(v, 1.6f);
        }

        /// <summary>La lueur du socle à l'instant t, de la lueur de départ jusqu'au plein.</summary>
        public static float LumiereDuSocle(float t, UI2Motion.Regime regime, float depart)
        {
            const float plein = 1f;
            // Desactive returns full glow immediately, and Reduit ramps linearly over 0.16 s.
            if (regime == UI2Motion.Regime.Desactive) return plein;
            float u = Mathf.Clamp01(t / 0.16f);
            if (regime == UI2Motion.Regime.Reduit) return Mathf.Lerp(depart, plein, u);
            float monte = Mathf.Lerp(depart, plein, 1f - (1f - u) * (1f - u));
            // Example with a start of 0.35 at t = 0.08: the ease gives 0.8375, and the pulse
            // factor 1.058 gives about 0.886. The pulse adds up to 12% at 0.25 s.
            return monte * (1f + 0.12f * Pulsation(t));
        }

        /// <summary>L'échelle relative de la lueur du socle seule, pour que la pulsation ne déplace pas la flaque.</summary>
        public static float EchelleDeLaLumiere(float t, UI2Motion.Regime regime)
        {
            // Peaks at 1.12 at t = 0.25 s in Complet and stays at 1 in every other regime.
            return regime != UI2Motion.Regime.Complet ? 1f : 1f + 0.12f * Pulsation(t);
        }

        /// <summary>L'opacité de la plaque de pied à l'instant t, sans pulsation : elle reste lisible.</summary>
        public static float OpaciteDeLaPlaque(float t, UI2Motion.Regime regime)
        {
            // In Complet, the plate stays invisible until the top of the jump at 0.1575 s, then
            // rises linearly to 1 at 0.3775 s.
            return regime switch
            {
                UI2Motion.Regime.Complet => Mathf.Clamp01((t - 0.1575f) / 0.22f),
                UI2Motion.Regime.Reduit => Mathf.Clamp01(t / 0.16f),
                _ => 1f,
            };
        }

        /// <summary>L'opacité du médaillon « + », 1 au repos puis effacée en ouvrant l'arrivée.</summary>
        public static float OpaciteDuMedaillon(float t, UI2Motion.Regime regime)
        {
            // Desactive gives 0 at once, so PoserLeMedaillonA hides the medallion on its first
            // call.
            if (regime == UI2Motion.Regime.Desactive) return 0f;
            return 1f - Mathf.Clamp01(t / 0.12f);
        }

        /// <summary>Une demi-période de sinus sur 500 ms.</summary>
        private static float Pulsation(float t)
        {
            // 0 at t = 0 and from 0.5 s on, 1 at 0.25 s.
            float u = Mathf.Clamp01(t / 0.5f);
            return Mathf.Sin(Mathf.PI * u);
        }

        /// <summary>Le easing out back de la retombée : un léger dépassement de la cible.</summary>
        public static float OutBack(float v, float s)
        {
            // Gives 0 at v = 0 and 1 at v = 1, overshooting in between. With s = 1.6, v = 0.8
            // gives 1.0432, which becomes a dip of about 2 px at a jump height of 46.
            v = Mathf.Clamp01(v);
            float u = v - 1f;
            return 1f + (s + 1f) * u * u * u + s * u * u;
        }

        /// <summary>L'horloge du banc quand il pilote, sinon le temps réel non mis à l'échelle.</summary>
        private static float Horloge
        {
            // Every animation start time is taken from this clock.
            get { return UI2Mouvement.PiloteParLeBanc ? UI2Mouvement.TempsDuBanc : Time.unscaledTime; }
        }

        private void DemarrerLArrivee(float lumiereAvant)
        {
            // Captures the box's rest position before any jump offset is added to it.
            this.ReleverLaPositionDeLaBoite();
            this.lumiereDeDepart = Mathf.Min(lumiereAvant, 1f);
            // Arms instead of starting only in play mode, outside the bench, when a stage exists
            // but has no creature yet, and when the duration is non-zero. Meanwhile the plate and
            // bubble stay hidden and the light holds its start level.
            if (Application.isPlaying && !UI2Mouvement.PiloteParLeBanc
                && scene != null && !scene.AUneCreature
                && DureeDeLArrivee(UI2Motion.RegimeClair) > 0f)
            {
                arriveeArmeeDepuis = Time.unscaledTime;
                debutDeLArrivee = float.NaN;
                if (groupeDeLaPlaque != null) groupeDeLaPlaque.alpha = 0f;
                OpaciteDe(Rendus(ref rendusDeLaBulle, bulle), 0f);
                this.PoserLaLumiere(this.lumiereDeDepart, 1f);
                return;
            }
            LancerLArrivee();
        }

        private void LancerLArrivee()
        {
            arriveeArmeeDepuis = float.NaN;
            var regime = UI2Motion.RegimeClair;
            // With zero duration, rest is applied directly, but the arrival sound still plays.
            if (DureeDeLArrivee(regime) <= 0f)
            {
                debutDeLArrivee = float.NaN;
                FinirLArrivee();
                UI2Sons.Jouer("event:/ui/add_bot");
                return;
            }
            debutDeLArrivee = Horloge;
            // The first frame is applied at once, so the jump, light and plate values are
            // consistent before the next Update.
            this.PoserLArriveeA(0f, regime);
            UI2Sons.Jouer("event:/ui/add_bot");
            Debug.Log($"[BBBUI2] {UI2SiegeDEscouade.Tag} arrivee compte={compte} regime={regime}");
        }

        private void ArreterLArrivee()
        {
            // Does nothing when no entrance is running or armed, so repeated calls from PoserAmi,
            // PoserLibre, suspension or disabling write nothing.
            if (!ArriveeEnCours && !ArriveeArmee) return;
            debutDeLArrivee = float.NaN;
            arriveeArmeeDepuis = float.NaN;
            FinirLArrivee();
        }

        /// <summary>
        /// Rest state: no jump, light at 0.35 for a free seat and 1 otherwise, plate and bubble
        /// opaque, and a fading medallion hidden if the seat is occupied.
        /// </summary>
        private void FinirLArrivee()
        {
            this.PoserLeSaut(0f);
            this.PoserLaLumiere(occupant == Occupant.Libre ? 0.35f : 1f, 1f);
            if (groupeDeLaPlaque != null) groupeDeLaPlaque.alpha = 1f;
            OpaciteDe(Rendus(ref rendusDeLaBulle, bulle), 1f);
            if (medaillonSEfface && occupant != Occupant.Libre) this.CacherLeMedaillon();
        }

        private void PoserLArriveeA(float t, UI2Motion.Regime regime)
        {
            // Past the regime's duration, the entrance clears itself and settles to rest.
            if (t >= DureeDeLArrivee(regime))
            {
                debutDeLArrivee = float.NaN;
                FinirLArrivee();
                return;
            }
            this.PoserLeSaut(HauteurDuSaut(t, regime) * sautHauteur);
            this.PoserLaLumiere(LumiereDuSocle(t, regime, lumiereDeDepart), EchelleDeLaLumiere(t, regime));
            float opaciteLaPlaque = OpaciteDeLaPlaque(t, regime);
            if (groupeDeLaPlaque != null) groupeDeLaPlaque.alpha = opaciteLaPlaque;
            // The bubble fades in together with the plate.
            OpaciteDe(Rendus(ref rendusDeLaBulle, bulle), opaciteLaPlaque);
        }

        private void ReleverLaPositionDeLaBoite()
        {
            // Captured once, then reused as the base for every jump offset.
            if (positionReleve || boiteDeLaScene == null) return;
            positionReleve = true;
            positionDeLaBoite = boiteDeLaScene.anchoredPosition;
        }

        private void PoserLeSaut(float decalage)
        {
            // Recorded even without a box, so a reader of SautPose sees the computed height.
            SautPose = decalage;
            if (boiteDeLaScene == null) return;
            this.ReleverLaPositionDeLaBoite();
            Vector2 voulue = positionDeLaBoite + new Vector2(0f, decalage);
            if ((boiteDeLaScene.anchoredPosition - voulue).sqrMagnitude > 0.0001f)
                boiteDeLaScene.anchoredPosition = voulue;
        }
        [NonSerialized] private bool positionReleve;
        [NonSerialized] private Vector2 positionDeLaBoite;

        public string Nom { get { return "SiegeDEscouade"; } }
        public UI2Mouvement.Famille Famille { get { return UI2Mouvement.Famille.Moment; } }
        /// <summary>
        /// True only while the component is active and enabled and some timed animation is still
        /// pending.
        /// </summary>
        public bool Vivante { get { return this.isActiveAndEnabled && (ArriveeEnCours || ArriveeArmee || LargeurEnCours || medaillonSEfface); } }

        private void OnEnable()
        {
            Allumer();
            // The returned host is kept so OnDisable can unregister from it.
            hoteDeCache = UI2MenuBase.InscrireSousLaCache(this, this);
        }

        private void OnDisable()
        {
            if (hoteDeCache != null)
            {
                hoteDeCache.DesinscrireSousLaCache(this);
                hoteDeCache = null;
            }
            // Cleared so that re-enabling starts outside the cache state.
            sousLaCache = false;
            Eteindre();
        }

        private void Allumer() { UI2Mouvement.Inscrire(this); }

        private void Eteindre()
        {
            // Unregisters from motion, then snaps the entrance, the width and the medallion fade
            // to their rest states.
            UI2Mouvement.Retirer(this);
            ArreterLArrivee();
            FinirLaLargeur();
            this.FinirLeMedaillon();
        }

        private void Update()
        {
            // Runs only in play mode, and not while the bench drives (Avancer takes over) or while
            // hidden under the cache.
            if (!Application.isPlaying || UI2Mouvement.PiloteParLeBanc || sousLaCache) return;
            // Polled every frame for an ally. With forcer false, only changes are applied.
            if (occupant == Occupant.Ami) this.PoserLeChargement(false);
            if (LargeurEnCours) this.PoserLaLargeurA(Time.unscaledTime - debutDeLaLargeur);
            if (medaillonSEfface) this.PoserLeMedaillonA(Time.unscaledTime - debutDuMedaillon);
            if (ArriveeArmee)
            {
                // An armed entrance launches once the creature is painted, when no stage exists,
                // or after 2 s, and waits until the next frame to advance.
                if (scene == null || scene.AUneCreature || Time.unscaledTime - arriveeArmeeDepuis >= 2f)
                    LancerLArrivee();
                return;
            }
            if (ArriveeEnCours) this.PoserLArriveeA(Time.unscaledTime - debutDeLArrivee, UI2Motion.RegimeClair);
        }

        public void Avancer(float pas)
        {
            // Elapsed times are measured on TempsDuBanc against start times taken from Horloge.
            if (ArriveeEnCours) this.PoserLArriveeA(UI2Mouvement.TempsDuBanc - debutDeLArrivee, UI2Motion.RegimeClair);
            if (LargeurEnCours) this.PoserLaLargeurA(UI2Mouvement.TempsDuBanc - debutDeLaLargeur);
            if (medaillonSEfface) this.PoserLeMedaillonA(UI2Mouvement.TempsDuBanc - debutDuMedaillon);
        }

        public void Suspendre(bool suspendue)
        {
            // Resuming restores nothing, because suspension already snapped every animation to
            // rest.
            if (!suspendue) return;
            ArreterLArrivee();
            FinirLaLargeur();
            this.FinirLeMedaillon();
        }

        public bool SousLaCache { get { return sousLaCache; } }

        public void SuspendreSousLaCache()
        {
            // Idempotent. Hiding unregisters from motion and ends the animations.
            if (sousLaCache) return;
            sousLaCache = true;
            Eteindre();
        }

        public void ReprendreApresLaCache()
        {
            if (!sousLaCache) return;
            sousLaCache = false;
            // Re-registers only when the component is still active and enabled. Finished
            // animations do not resume.
            if (this.isActiveAndEnabled) Allumer();
        }

        private void FinirLeMedaillon()
        {
            // Hides the medallion only on an occupied seat; on a free seat it stays.
            if (medaillonSEfface && occupant != Occupant.Libre) this.CacherLeMedaillon();
        }
        /// <summary>
        /// True while the medallion fade runs. Update, Avancer and Vivante read it.
        /// </summary>
        [NonSerialized] private bool medaillonSEfface;
        [NonSerialized] private float largeurDeDepart;
        [NonSerialized] private float largeurVisee;
        /// <summary>
        /// Caches filled by Rendus on first use.
        /// </summary>
        [NonSerialized] private UnityEngine.UI.Graphic[] rendusDuMedaillon;
        [NonSerialized] private UnityEngine.UI.Graphic[] rendusDeLaBulle;
        [NonSerialized] private UI2MenuBase hoteDeCache;
        [NonSerialized] private bool sousLaCache;

        private static void Activer(GameObject go, bool actif)
        {
            // Calls SetActive only when the state actually changes.
            if (go != null && go.activeSelf != actif) go.SetActive(actif);
        }
    }
}
