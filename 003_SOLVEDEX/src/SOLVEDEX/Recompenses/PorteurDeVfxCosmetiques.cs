/*
 * Keeps client-side cosmetic effects (an aura, a dash trail and a shield) mounted on an actor's
 * current character every frame, and reapplies face and disc skins when they change. Brancher
 * attaches the component, then each LateUpdate runs MettreAJour: a new body or a new Signature
 * value first returns every piece through RendreTout, then the visible equipment for the actor's
 * player ID, the silent state and the resolved palette drive each Tenir method. Each piece keeps
 * its own cached prefab, instance and flags and compares them with the wanted key, so it only
 * mounts, hides, retints or returns an instance when something changes. The game's own dash trail
 * and shield bubble are hidden by switching their renderers off, and only when the cosmetic piece
 * carries the team colour and is not reduced. Jump detection runs last and empties the trail after
 * any long move.
 */
using System;
using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    /// <summary>
    /// Cadre unique de l'aura, de la tra&#238;n&#233;e de dash et du bouclier cosm&#233;tique.
    /// Les trois &#233;quipements ont le m&#234;me contrat: rester port&#233;es par l'entit&#233; propri&#233;taire, naviguer
    /// comme son personnage et jamais compter dans le jeu.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PorteurDeVfxCosmetiques : MonoBehaviour
    {
        /// <summary>Distance par image au-del&#224; de laquelle un d&#233;placement vide la tra&#238;n&#233;e.</summary>
        public const float SeuilDeSaut = 4f;

        /// <summary>
        /// Actor being followed; only Brancher sets it, and while it is null LateUpdate turns the
        /// component off.
        /// </summary>
        private Actor porteur;
        /// <summary>
        /// Last Signature() value; a different value returns every piece so all of them are
        /// remounted under the new settings.
        /// </summary>
        private int signature = int.MinValue;
        /// <summary>
        /// Character seen on the previous frame; when it changes all pieces are returned and jump
        /// detection starts over.
        /// </summary>
        private Character corps;

        /// <summary>
        /// Aura prefab and palette the current instance was mounted with; a change to either
        /// returns the instance so it is remounted.
        /// </summary>
        private GameObject auraPrefab;
        private GameObject auraInstance;
        private string auraPalette;

        /// <summary>
        /// Dash trail prefab, instance and palette, kept in the same way as the aura's.
        /// </summary>
        private GameObject dashPrefab;
        private GameObject dashInstance;
        private string dashPalette;
        /// <summary>
        /// True while emission is playing, so Jouer and CouperLEmission are only called when
        /// IsDashing changes.
        /// </summary>
        private bool dashEmet;
        /// <summary>R&#233;glages de la tra&#238;n&#233;e, lus au montage.</summary>
        private ParametresVfx dashParametres;
        /// <summary>&#201;chelle monde de la tra&#238;n&#233;e, calcul&#233;e au montage.</summary>
        private float dashEchelle;
        /// <summary>
        /// Particle renderers of the actor's own game trail, collected once; baseTue records
        /// whether they are switched off now.
        /// </summary>
        private ParticleSystemRenderer[] rendusDeBase;
        private bool baseTue;
        /// <summary>
        /// Set when the trail is mounted: whether it carries team-colour layers, whether its cap
        /// reduces it, the colour of its last tint and whether its colours are fixed.
        /// </summary>
        private bool dashPorteLEquipe;
        private bool dashReduite;
        private Color dashEquipe;
        private bool dashCouleursFixes;

        /// <summary>
        /// The game bubble is looked up once per attached actor; bulleTue records whether its
        /// renderers are off.
        /// </summary>
        private bool bulleLue;
        private GameObject bulle;
        private Renderer[] rendusDeLaBulle;
        private bool bulleTue;

        /// <summary>
        /// Shield model the instance came from; a different model returns the instance.
        /// </summary>
        private GameObject bouclierModele;
        private GameObject bouclierInstance;
        /// <summary>
        /// Cached result of PaletteResolue: the key when the catalogue knows it, else empty.
        /// </summary>
        private string paletteResolue = string.Empty;
        /// <summary>
        /// Shield flags, set at mount like the dash trail's ones.
        /// </summary>
        private bool bouclierPorteLEquipe;
        private bool bouclierReduit;
        private Color bouclierEquipe;
        private bool bouclierCouleursFixes;
        /// <summary>Derni&#232;re position connue du porteur, pour d&#233;tecter les sauts.</summary>
        private Vector3 dernierePosition;
        /// <summary>
        /// When false, the next DetecterUnSaut only stores the position and compares nothing.
        /// </summary>
        private bool positionConnue;

        /// <summary>Corps, cl&#233; et r&#233;glages du visage d&#233;j&#224; appliqu&#233;s.</summary>
        private Character corpsDuVisage;
        /// <summary>
        /// Key and settings last applied to corpsDuVisage, compared in TenirLeVisage.
        /// </summary>
        private string cleDuVisage;
        private SOLVEDEX.Net.Skeleton.ReglagesDuVisageV30 reglagesDuVisage;

        /// <summary>Palette lue au dernier balayage, invalid&#233;e au changement de catalogue.</summary>
        private bool paletteVue;
        /// <summary>
        /// Key and catalogue behind paletteResolue; the catalogue is compared by reference, so a
        /// new catalogue object resolves again.
        /// </summary>
        private string paletteCle;
        private CatalogueDeRecompenses paletteCatalogue;

        /// <summary>Corps dont les disques portent la skin.</summary>
        private Character corpsDesDisques;
        /// <summary>Cl&#233; et pr&#233;fab appliqu&#233;s; leur changement r&#233;applique la skin des disques.</summary>
        private string cleDesDisques;
        /// <summary>
        /// The prefab is compared as well, so a key whose lookup now returns another object also
        /// reapplies the skin.
        /// </summary>
        private GameObject prefabDesDisques;

        /// <summary>Attache le porteur &#224; l'acteur, c&#244;t&#233; client seulement.</summary>
        public static PorteurDeVfxCosmetiques Brancher(Actor acteur)
        {
            // Returns null for a null actor or on the server, so no component exists there.
            if (acteur == null || VfxCosmetiques.SurLeServeur) return null;
            PorteurDeVfxCosmetiques porteur = acteur.GetComponent<PorteurDeVfxCosmetiques>();
            if (porteur == null) porteur = acteur.gameObject.AddComponent<PorteurDeVfxCosmetiques>();
            // Re-pointed at another actor: the old bubble's renderers are switched back on and
            // forgotten, so TenirLeBouclier reads the new actor's bubble.
            if (porteur.porteur != acteur) porteur.OublierLaBulle();
            porteur.porteur = acteur;
            // Turns the component back on after LateUpdate may have disabled it.
            porteur.enabled = true;
            return porteur;
        }

        /// <summary>&#201;tat courant du personnage port&#233;.</summary>
        public EtatDuPorteur LireLEtat()
        {
            return LireLEtatDe(porteur);
        }

        /// <summary>&#201;tat de <paramref name="porteur"/>, lu sans d&#233;pendre d'un porteur attach&#233;.</summary>
        public static EtatDuPorteur LireLEtatDe(Actor porteur)
        {
            // A null actor or character gives the default state, with aUnCorps left false.
            EtatDuPorteur etat = new EtatDuPorteur();
            if (porteur == null || porteur.character == null) return etat;
            etat.aUnCorps = true;
            // Visible needs both the character's IsVisible flag and an active hierarchy.
            etat.visible = porteur.character.IsVisible && porteur.character.gameObject.activeInHierarchy;
            etat.mort = porteur.actorState == Actor.ActorState.Dead;
            // Players report hidden and disguised; decoys only hidden; any other actor reports
            // neither.
            Player joueur = porteur as Player;
            if (joueur != null)
            {
                etat.cache = joueur.IsHidden;
                etat.deguise = joueur.IsDisguised;
            }
            else
            {
                Decoy leurre = porteur as Decoy;
                etat.cache = leurre != null && leurre.IsHidden;
            }
            return etat;
        }

        /// <summary>
        /// Variante de <see cref="LireLEtatDe"/> qui ignore la visibilit&#233; du rendu et tient compte de l'ombre.
        /// </summary>
        public static EtatDuPorteur LireLEtatStableDe(Actor porteur)
        {
            // Unlike LireLEtatDe, IsVisible is ignored and decoys are never marked hidden.
            EtatDuPorteur etat = new EtatDuPorteur();
            if (porteur == null || porteur.character == null) return etat;
            etat.aUnCorps = true;
            etat.mort = porteur.actorState == Actor.ActorState.Dead;
            Player joueur = porteur as Player;
            // A player in the shadows counts as not visible; a non-player only needs an active
            // character.
            etat.visible = porteur.character.gameObject.activeInHierarchy && (joueur == null || !joueur.IsInTheShadows);
            if (joueur != null)
            {
                etat.cache = joueur.IsHidden;
                etat.deguise = joueur.IsDisguised;
            }
            return etat;
        }

        /// <summary>S'aligne apr&#232;s le mouvement et l'animation du personnage.</summary>
        private void LateUpdate()
        {
            // On the server or with no actor, the bubble renderers are switched back on and the
            // component turns itself off until Brancher runs again.
            if (VfxCosmetiques.SurLeServeur || porteur == null)
            {
                TaireLaBulleDeBase(false);
                enabled = false;
                return;
            }
            // An exception is reported instead of thrown, and the next frame tries again from the
            // same cached state.
            try
            {
                MettreAJour();
            }
            catch (Exception e)
            {
                VfxCosmetiques.DireLEchec("porteur", e);
            }
        }

        private void MettreAJour()
        {
            Character actuel = porteur.character;
            // Everything mounted belonged to the old body; resetting positionConnue keeps the body
            // swap from counting as a jump.
            if (actuel != corps)
            {
                RendreTout();
                corps = actuel;
                positionConnue = false;
            }
            // Compared after the body check, so a body change and a settings change in the same
            // frame still leave a single remount.
            int nouvelle = Signature();
            if (nouvelle != signature)
            {
                RendreTout();
                signature = nouvelle;
            }
            EquipementVisible equipement = SourcesDEquipementVisible.De(porteur.playerID);
            // One silent flag for this frame, shared by the aura and the trail, which hide their
            // instances rather than return them.
            bool muet = LireLEtat().DoitSeTaire;
            string palette = PaletteResolue(equipement.palette);
            TenirLAura(equipement.aura, muet, palette);
            TenirLaTraineeDeDash(equipement.dashTrail, muet, palette);
            // Runs after TenirLaTraineeDeDash, so it judges this frame's instance: the game trail
            // is silenced only if that instance exists, is active, carries the team colour and is
            // not reduced.
            TaireLaTraineeDeBase(LaBaseSeTait(dashInstance != null && dashInstance.activeSelf, dashPorteLEquipe, dashReduite));
            TenirLeBouclier();
            TenirLeVisage(equipement.faceplate, equipement.visage);
            TenirLesDisques(equipement.skinDeDisque, equipement.boomerang);
            // Runs after the pieces, comparing the actor's position with the one stored on the
            // previous frame.
            DetecterUnSaut();
        }

        /// <summary>
        /// R&#233;applique la skin des disques quand le corps, la cl&#233; ou le pr&#233;fab changent.
        /// </summary>
        private void TenirLesDisques(string cle, string cleDeLaTrainee)
        {
            // Pr&#233;charge le pr&#233;fab du boomerang &#233;quip&#233;.
            if (!string.IsNullOrEmpty(cleDeLaTrainee)) ChargeurDeRecompenses.Prefab("boomerang", cleDeLaTrainee);
            // Empty becomes null, so "" and null match the same cached key.
            if (string.IsNullOrEmpty(cle)) cle = null;
            GameObject prefab = cle != null ? ChargeurDeRecompenses.Prefab("boomerang", cle) : null;
            // Nothing to do when body, key and prefab all match the last pass.
            if (corps == corpsDesDisques && string.Equals(cle, cleDesDisques) && prefab == prefabDesDisques) return;
            corpsDesDisques = corps;
            cleDesDisques = cle;
            prefabDesDisques = prefab;
            // Reapplied for the whole actor; the caches above stop this from running every frame.
            DisqueDeSkin.RappliquerA(porteur);
        }

        /// <summary>
        /// Pose le visage sur le corps: la cl&#233; n'est repos&#233;e que si elle ou le corps change, les r&#233;glages
        /// &#224; chaque changement.
        /// </summary>
        private void TenirLeVisage(string cle, SOLVEDEX.Net.Skeleton.ReglagesDuVisageV30 reglages)
        {
            if (corps == null) return;
            // Empty becomes null, so "" and null count as the same missing key.
            if (string.IsNullOrEmpty(cle)) cle = null;
            if (corps == corpsDuVisage && string.Equals(cle, cleDuVisage) && reglages == reglagesDuVisage) return;
            // Example: same body and key with only new settings skips Poser and only calls
            // PoserLesReglages.
            bool cleDuVisageChange = corps != corpsDuVisage || !string.Equals(cle, cleDuVisage);
            corpsDuVisage = corps;
            cleDuVisage = cle;
            reglagesDuVisage = reglages;
            // Appliqu&#233;s dans l'ordre: la cl&#233; d'abord, ses r&#233;glages ensuite.
            if (cleDuVisageChange) VisagesDeCreature.Poser(corps.gameObject, cle);
            VisagesDeCreature.PoserLesReglages(corps.gameObject, reglages);
        }

        /// <summary>
        /// Signature des r&#233;glages qui imposent de remonter les pi&#232;ces: niveau de plafond, porteur local,
        /// effets des autres r&#233;duits.
        /// </summary>
        private int Signature()
        {
            // Packs the state into 4 × level + 2 × local + reduced; level 2, local and reduced
            // gives (2·2+1)·2+1 = 11, while level 2, not local, not reduced gives 8.
            return ((int)PlafondsVfx.NiveauCourant() * 2 + (VfxCosmetiques.EstLocal(porteur) ? 1 : 0)) * 2
                + (VfxCosmetiques.EffetsDesAutresReduits ? 1 : 0);
        }

        private void TenirLAura(string cle, bool muet, string palette)
        {
            // Null when there is no key or the loader finds no prefab.
            GameObject prefab = string.IsNullOrEmpty(cle) ? null : ChargeurDeRecompenses.Prefab("aura", cle);
            // Strings compare by value here; the old instance is returned before the new prefab
            // and palette are stored.
            if (prefab != auraPrefab || palette != auraPalette)
            {
                Rendre(ref auraInstance);
                auraPrefab = prefab;
                auraPalette = palette;
            }
            // With no prefab, the instance was already returned above and nothing is mounted.
            if (auraPrefab == null) return;
            // Muette, l'aura est masqu&#233;e sans &#234;tre rendue.
            if (muet)
            {
                // Only hidden, so coming back from silence reactivates it without mounting again.
                if (auraInstance != null && auraInstance.activeSelf) auraInstance.SetActive(false);
                return;
            }
            if (auraInstance == null)
            {
                // MonterSurLeCorps returns null without a body or anchor; the next frame tries
                // again.
                auraInstance = MonterSurLeCorps(auraPrefab, "aura", cle, PieceVfx.Aura);
            }
            else if (!auraInstance.activeSelf)
            {
                // Shown again and replayed after a silent period.
                auraInstance.SetActive(true);
                MonteurDeVfx.Jouer(auraInstance);
            }
        }

        private void TenirLaTraineeDeDash(string cle, bool muet, string palette)
        {
            GameObject prefab = string.IsNullOrEmpty(cle) ? null : ChargeurDeRecompenses.Prefab("dash_trail", cle);
            if (prefab != dashPrefab || palette != dashPalette)
            {
                Rendre(ref dashInstance);
                dashPrefab = prefab;
                dashPalette = palette;
                // A new instance must start with emission off.
                dashEmet = false;
            }
            if (dashPrefab == null) return;
            // Muette, la tra&#238;n&#233;e est arr&#234;t&#233;e et masqu&#233;e.
            if (muet)
            {
                if (dashInstance != null && dashInstance.activeSelf)
                {
                    // Stopped with true before being hidden, so no particles remain when it is
                    // shown again.
                    MonteurDeVfx.Arreter(dashInstance, true);
                    dashInstance.SetActive(false);
                }
                dashEmet = false;
                return;
            }
            if (dashInstance == null)
            {
                dashInstance = MonterSurLeCorps(dashPrefab, "dash_trail", cle, PieceVfx.TraineeDeDash);
                // Mounting failed: no emission control this frame, and the next frame tries again.
                if (dashInstance == null) return;
                CatalogueDeRecompenses catalogue = CatalogueDeRecompenses.Actuel;
                // Parameters read once here are reused every frame by SuivreLaTraineeDuJeu for
                // placement.
                dashParametres = catalogue != null ? catalogue.Vfx("dash_trail", cle) : CatalogueDeRecompenses.Defauts;
                PlafondVfx plafond = VfxCosmetiques.PlafondPour(PieceVfx.TraineeDeDash, porteur);
                dashEchelle = VfxCosmetiques.EchelleMonde(porteur, "dash_trail", cle, plafond);
                dashReduite = plafond.reduit;
                dashEquipe = CouleurDEquipe();
                dashCouleursFixes = dashParametres.couleursFixes;
                // With fixed colours, it counts the prefab's team layers that would render under
                // the cap; otherwise it counts the layers tinted now. Any count above zero marks
                // the trail as carrying the team colour.
                dashPorteLEquipe = dashCouleursFixes
                    ? MonteurDeVfx.CouchesDEquipeQuiRendront(dashPrefab, plafond, VfxCosmetiques.MouvementReduit, true) > 0
                    : MonteurDeVfx.TeinterLEquipe(dashInstance, dashPrefab, dashEquipe, plafond.alpha) > 0;
                // Emission is cut right after mounting; it only starts once the actor dashes.
                MonteurDeVfx.CouperLEmission(dashInstance);
                dashEmet = false;
            }
            else if (dashPorteLEquipe && !dashCouleursFixes && CouleurDEquipe() != dashEquipe)
            {
                dashEquipe = CouleurDEquipe();
                MonteurDeVfx.TeinterLEquipe(dashInstance, dashPrefab, dashEquipe, VfxCosmetiques.PlafondPour(PieceVfx.TraineeDeDash, porteur).alpha);
            }
            else if (!dashInstance.activeSelf)
            {
                // Shown again with particles stopped and dashEmet false, so the next dash plays
                // it.
                dashInstance.SetActive(true);
                MonteurDeVfx.Arreter(dashInstance, true);
                dashEmet = false;
            }
            // Placement runs every frame once an instance exists, silent or not.
            SuivreLaTraineeDuJeu();
            // L'&#233;mission suit l'&#233;tat de dash du porteur.
            bool diteQueLeDashTourne = porteur.IsDashing;
            // Jouer and CouperLEmission are called only on a change, so a long dash plays once and
            // is not restarted.
            if (diteQueLeDashTourne && !dashEmet)
            {
                MonteurDeVfx.Jouer(dashInstance);
                dashEmet = true;
            }
            else if (!diteQueLeDashTourne && dashEmet)
            {
                MonteurDeVfx.CouperLEmission(dashInstance);
                dashEmet = false;
            }
        }

        /// <summary>
        /// Point nominal de la tra&#238;n&#233;e du jeu dans le rep&#232;re du porteur.
        /// </summary>
        public static readonly Vector3 PointDeLaTraineeDuJeu = new Vector3(0f, -0.25f, -0.66f);

        /// <summary>Hauteur de r&#233;f&#233;rence du corps, multipli&#233;e par l'&#233;chelle monde.</summary>
        public const float HauteurDuCorpsDAuteur = 0.6f;

        /// <summary>
        /// Vide les particules de la tra&#238;n&#233;e et oublie la derni&#232;re position connue.
        /// </summary>
        public void ViderLesTrainees()
        {
            // Clears particles; resetting positionConnue keeps the next frame from seeing another
            // jump.
            if (dashInstance != null) MonteurDeVfx.Vider(dashInstance);
            positionConnue = false;
        }

        private void SuivreLaTraineeDuJeu()
        {
            Vector3 position;
            Quaternion rotation;
            // Moved by hand only when placement resolves to the root (a ground-anchored trail) and
            // the instance is still the root's child; trails on body anchors follow their parent.
            if (PoserUnePiecePersistante("dash_trail", dashParametres, porteur.transform,
                    corps != null ? corps.transform : null, TraineeDuJeuDe(porteur), dashEchelle, out position, out rotation)
                == porteur.transform && dashInstance.transform.parent == porteur.transform)
            {
                dashInstance.transform.SetPositionAndRotation(position, rotation);
            }
        }

        private Color CouleurDEquipe()
        {
            // White when there is no body.
            return corps != null ? corps.Color : Color.white;
        }

        /// <summary>
        /// L'effet du jeu se tait-il? Seulement si la cosm&#233;tique est mont&#233;e, porte la couleur d'&#233;quipe
        /// et n'est pas r&#233;duite.
        /// </summary>
        public static bool LaBaseSeTait(bool cosmetiqueMontee, bool porteLEquipe, bool affaiblie)
        {
            // Example: mounted, team-coloured but reduced gives false, so the game effect stays
            // shown.
            return cosmetiqueMontee && porteLEquipe && !affaiblie;
        }

        private void TaireLaTraineeDeBase(bool taire)
        {
            // Only a change of decision touches the renderers.
            if (taire == baseTue) return;
            // Collected once, inactive children included; with no game trail it stays null and
            // only the flag changes.
            if (rendusDeBase == null && porteur.dashTrail != null) rendusDeBase = porteur.dashTrail.GetComponentsInChildren<ParticleSystemRenderer>(true);
            // Null entries in the array are skipped.
            if (rendusDeBase != null) for (int i = 0; i < rendusDeBase.Length; i++) if (rendusDeBase[i] != null) rendusDeBase[i].enabled = !taire;
            baseTue = taire;
        }

        /// <summary>Instance du bouclier cosm&#233;tique, ou null.</summary>
        public GameObject Bouclier { get { return bouclierInstance; } }

        /// <summary>La bulle du jeu est-elle masqu&#233;e au profit du bouclier?</summary>
        public bool LaBulleDeBaseEstTue { get { return bulleTue; } }

        /// <summary>
        /// Le bouclier doit-il se taire? Oui sans corps actif, mort, cach&#233;, d&#233;guis&#233; ou dans l'ombre.
        /// </summary>
        public static bool LeBouclierSeTait(Actor porteur)
        {
            // Silent with no character, with an inactive character or with a dead actor.
            if (porteur == null || porteur.character == null || !porteur.character.gameObject.activeInHierarchy || porteur.actorState == Actor.ActorState.Dead)
                return true;
            Player joueur = porteur as Player;
            // A player is also silenced by hiding, a disguise or shadows; a decoy only by hiding.
            if (joueur != null) return joueur.IsHidden || joueur.IsDisguised || joueur.IsInTheShadows;
            Decoy leurre = porteur as Decoy;
            return leurre != null && leurre.IsHidden;
        }

        private void TenirLeBouclier()
        {
            // Read once per attachment; OublierLaBulle clears it so it is read again.
            if (!bulleLue)
            {
                bulle = VfxCosmetiques.BulleDe(porteur);
                rendusDeLaBulle = bulle != null ? bulle.GetComponentsInChildren<Renderer>(true) : null;
                bulleLue = true;
            }
            try
            {
                // Sans bulle active, pas de bouclier.
                GameObject modele = bulle != null && bulle.activeInHierarchy && !LeBouclierSeTait(porteur)
                    ? VfxCosmetiques.PieceDe(porteur.playerID, EvenementVfx.Bouclier) : null;
                // A new model returns the old instance before a new one is mounted.
                if (modele != bouclierModele)
                {
                    Rendre(ref bouclierInstance);
                    bouclierModele = modele;
                }
                if (modele == null)
                {
                    Rendre(ref bouclierInstance);
                }
                else if (bouclierInstance == null)
                {
                    // Mont&#233; au centre de la bulle, &#224; la taille de son rayon.
                    PlafondVfx plafond = VfxCosmetiques.PlafondPour(PieceVfx.Bouclier, porteur);
                    // Cap flags are stored before mounting, so the silencing decision at the end
                    // sees them even if mounting fails.
                    bouclierReduit = plafond.reduit;
                    bouclierPorteLEquipe = false;
                    // Fixed colours are read for the "boomerang" kind, which the shield uses as it
                    // stands.
                    bouclierCouleursFixes = VfxCosmetiques.CouleursFixes(porteur, "boomerang");
                    // Parented to the actor root at the bubble's centre, upright, sized by the
                    // bubble radius.
                    bouclierInstance = MonteurDeVfx.Monter(modele, porteur.transform, bulle.transform.position, MonteurDeVfx.RotationDebout, plafond,
                        VfxCosmetiques.RayonDeLaBulle(porteur), VfxCosmetiques.LayerDuCorps(porteur));
                    if (bouclierInstance != null)
                    {
                        bouclierEquipe = VfxCosmetiques.CouleurDEquipe(porteur);
                        if (!bouclierCouleursFixes) MonteurDeVfx.TeinterLEquipe(bouclierInstance, modele, bouclierEquipe, plafond.alpha);
                        VfxCosmetiques.TaireLesEclairs(bouclierInstance, VfxCosmetiques.MouvementReduit);
                        // Counted after tinting; above zero means the shield carries the team
                        // colour, which lets it silence the bubble.
                        bouclierPorteLEquipe = MonteurDeVfx.CouchesDEquipeQuiRendent(bouclierInstance, bouclierCouleursFixes) > 0;
                    }
                }
                else
                {
                    // Same retint rule as the dash trail.
                    if (bouclierPorteLEquipe && !bouclierCouleursFixes && VfxCosmetiques.CouleurDEquipe(porteur) != bouclierEquipe)
                    {
                        bouclierEquipe = VfxCosmetiques.CouleurDEquipe(porteur);
                        MonteurDeVfx.TeinterLEquipe(bouclierInstance, modele, bouclierEquipe, VfxCosmetiques.PlafondPour(PieceVfx.Bouclier, porteur).alpha);
                    }
                    // Suit le centre de la bulle, debout.
                    bouclierInstance.transform.SetPositionAndRotation(bulle.transform.position, MonteurDeVfx.RotationDebout);
                }
            }
            catch (Exception e)
            {
                // On failure the instance and model are cleared so the next frame mounts from
                // scratch; the bubble decision below still runs.
                Rendre(ref bouclierInstance);
                bouclierModele = null;
                VfxCosmetiques.DireLEchec("bouclier", e);
            }
            // Example: an active, team-coloured, unreduced shield switches the bubble off; a
            // reduced one leaves it shown.
            TaireLaBulleDeBase(LaBaseSeTait(bouclierInstance != null && bouclierInstance.activeInHierarchy, bouclierPorteLEquipe, bouclierReduit));
        }

        private void TaireLaBulleDeBase(bool taire)
        {
            // Only a change of decision touches the renderers.
            if (taire == bulleTue) return;
            if (rendusDeLaBulle != null) for (int i = 0; i < rendusDeLaBulle.Length; i++) if (rendusDeLaBulle[i] != null) rendusDeLaBulle[i].enabled = !taire;
            bulleTue = taire;
        }

        private void OublierLaBulle()
        {
            // Renderers are switched back on before being forgotten, otherwise they would stay off
            // with nothing left to restore them.
            TaireLaBulleDeBase(false);
            bulleLue = false;
            bulle = null;
            rendusDeLaBulle = null;
        }

        /// <summary>
        /// Leaves the game bubble shown while the component is off.
        /// </summary>
        private void OnDisable() { TaireLaBulleDeBase(false); }

        /// <summary>
        /// Un d&#233;placement plus long que <see cref="SeuilDeSaut"/> en une image vide la tra&#238;n&#233;e.
        /// </summary>
        private void DetecterUnSaut()
        {
            Vector3 actuelle = porteur.transform.position;
            // Squared distances: the threshold 4 becomes 16, so a 5-unit move in one frame (25)
            // empties the trail and a 3-unit move (9) does not.
            if (positionConnue && (actuelle - dernierePosition).sqrMagnitude > SeuilDeSaut * SeuilDeSaut)
                ViderLesTrainees();
            // Stored every frame, so only a single frame's move counts.
            dernierePosition = actuelle;
            positionConnue = true;
        }

        /// <summary>
        /// Monte un effet ponctuel &#224; la position du porteur.
        /// </summary>
        public bool JouerUnPonctuel(string kind, PieceVfx piece)
        {
            // Overload for callers that don't need to know if the game effect is silenced.
            bool liee;
            return JouerUnPonctuel(kind, piece, out liee);
        }

        /// <summary><paramref name="baseTue"/> sort vrai quand l'effet fait taire celui du jeu.</summary>
        public bool JouerUnPonctuel(string kind, PieceVfx piece, out bool baseTue)
        {
            // False for a missing actor, a missing key, a silent state or a missing prefab, with
            // nothing mounted.
            baseTue = false;
            if (porteur == null) return false;
            string cle = SourcesDEquipementVisible.De(porteur.playerID).Cle(kind);
            if (string.IsNullOrEmpty(cle) || LireLEtat().DoitSeTaire) return false;
            GameObject prefab = ChargeurDeRecompenses.Prefab(kind, cle);
            if (prefab == null) return false;
            PlafondVfx plafond = VfxCosmetiques.PlafondPour(piece, porteur);
            float echelle = VfxCosmetiques.EchelleMonde(porteur, kind, cle, plafond);
            // Mounted with no parent at the actor's position, so it stays where it started while
            // the actor moves.
            GameObject instance = MonteurDeVfx.Monter(prefab, null, porteur.transform.position, MonteurDeVfx.RotationDebout, plafond,
                echelle, VfxCosmetiques.LayerDuCorps(porteur), VfxCosmetiques.PalettePour(porteur, kind));
            if (instance != null)
            {
                VfxCosmetiques.TaireLesEclairs(instance, VfxCosmetiques.MouvementReduit);
                // Only a spawn effect is tinted and may silence the game's own effect.
                if (kind == "spawn_effect")
                {
                    bool fixes = VfxCosmetiques.CouleursFixes(porteur, kind);
                    if (!fixes) MonteurDeVfx.TeinterLEquipe(instance, prefab, VfxCosmetiques.CouleurDEquipe(porteur), plafond.alpha);
                    baseTue = VfxCosmetiques.LaPieceFaitTaireLaBase(prefab, plafond, fixes);
                }
                // Handed back for recycling according to the cap.
                MonteurDeVfx.RecyclerApres(instance, plafond);
            }
            return instance != null;
        }

        /// <summary>Cl&#233; de palette si le catalogue la conna&#238;t, vide sinon.</summary>
        private string PaletteResolue(string cle)
        {
            CatalogueDeRecompenses catalogue = CatalogueDeRecompenses.Actuel;
            // Reused while the key and the catalogue object are unchanged.
            if (paletteVue && string.Equals(cle, paletteCle) && ReferenceEquals(catalogue, paletteCatalogue)) return paletteResolue;
            paletteVue = true;
            paletteCle = cle;
            paletteCatalogue = catalogue;
            JeuDeCouleurs jeu;
            // Example: a key the catalogue lacks resolves to empty, so it counts as no palette for
            // the aura and the trail.
            paletteResolue = !string.IsNullOrEmpty(cle) && catalogue != null && catalogue.TryPalette(cle, out jeu) ? cle : string.Empty;
            return paletteResolue;
        }

        /// <summary>Monte une piece persistante vissee au corps du porteur (aura, trainee).</summary>
        private GameObject MonterSurLeCorps(GameObject prefab, string kind, string cle, PieceVfx piece)
        {
            CatalogueDeRecompenses catalogue = CatalogueDeRecompenses.Actuel;
            // Parameters fall back to the catalogue defaults when there is no current catalogue.
            ParametresVfx parametres = catalogue != null ? catalogue.Vfx(kind, cle) : CatalogueDeRecompenses.Defauts;
            if (corps == null) return null;
            PlafondVfx plafond = VfxCosmetiques.PlafondPour(piece, porteur);
            float echelle = VfxCosmetiques.EchelleMonde(porteur, kind, cle, plafond);
            Vector3 position;
            Quaternion rotation;
            // A null parent means no anchor could be placed, and nothing is mounted.
            Transform parent = PoserUnePiecePersistante(kind, parametres, porteur.transform, corps.transform,
                TraineeDuJeuDe(porteur), echelle, out position, out rotation);
            if (parent == null) return null;
            return MonteurDeVfx.Monter(prefab, parent, position, rotation, plafond,
                echelle, VfxCosmetiques.LayerDuCorps(porteur), VfxCosmetiques.PalettePour(porteur, kind));
        }

        /// <summary>
        /// Tra&#238;n&#233;e du jeu de l'acteur, si elle est enfant direct de l'acteur; null sinon.
        /// </summary>
        public static Transform TraineeDuJeuDe(Actor acteur)
        {
            if (acteur == null || acteur.dashTrail == null) return null;
            // A trail placed anywhere else gives null, and the nominal point is used.
            return acteur.dashTrail.transform.parent == acteur.transform ? acteur.dashTrail.transform : null;
        }

        /// <summary>
        /// Pose d'une pi&#232;ce persistante. Une tra&#238;n&#233;e de dash ancr&#233;e au sol se place derri&#232;re le
        /// porteur, au point de la tra&#238;n&#233;e du jeu, et reste enfant de la racine; les autres pi&#232;ces se
        /// posent sur l'ancre r&#233;solue du corps, d&#233;cal&#233;es de leur hauteur.
        /// </summary>
        public static Transform PoserUnePiecePersistante(string kind, ParametresVfx parametres, Transform racine, Transform corps,
            Transform traineeDuJeu, float echelleMonde, out Vector3 position, out Quaternion rotation)
        {
            // Outputs get defaults first, so every return leaves them set.
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (racine == null) return null;
            // Absolute x scale, so a mirrored root does not flip the offset's sign.
            float racineAbs = Mathf.Abs(racine.lossyScale.x);
            // Without parameters the anchor is "sol", the ground placement.
            string ancre = parametres != null ? parametres.ancre : "sol";
            float decalage = parametres != null ? parametres.hauteur : 0f;
            if (kind == "dash_trail" && (string.IsNullOrEmpty(ancre) || ancre == "sol"))
            {
                Vector3 derriere = -racine.forward;
                Vector3 trat = traineeDuJeu != null ? traineeDuJeu.position : racine.TransformPoint(PointDeLaTraineeDuJeu);
                // Example: scale 1, height 0.5 and world scale 1 give 0.5 − 0.6 = −0.1 along the
                // backward axis, so the trail sits 0.1 in front of the game trail point.
                position = trat + derriere * (decalage * racineAbs - HauteurDuCorpsDAuteur * echelleMonde);
                // The piece's forward axis points along the root's up and its up axis points
                // backward.
                rotation = Quaternion.LookRotation(racine.up, derriere);
                return racine;
            }
            // Other pieces go on the body anchor, offset along that anchor's up by the height
            // times the root scale.
            Transform parent = corps != null ? ResoudreLAncre(corps, ancre) : null;
            if (parent == null) return null;
            position = parent.position + parent.up * (decalage * racineAbs);
            rotation = parent.rotation;
            return parent;
        }

        /// <summary>Ancre nomm&#233;e du corps, sinon racine de l'avatar, sinon une ancre cr&#233;&#233;e sous le corps.</summary>
        public static Transform ResoudreLAncre(Transform corps, string nom)
        {
            if (corps == null) return null;
            CosmeticAnchors anchors = corps.GetComponentInChildren<CosmeticAnchors>(true);
            if (anchors != null)
            {
                Transform demande = null;
                // Any other name, "sol" included, or a missing named anchor falls back to
                // groundBase.
                switch (nom)
                {
                    case "dos": demande = anchors.backCenter; break;
                    case "cou": demande = anchors.neckBase; break;
                    case "tete": demande = anchors.hatTop; break;
                }
                if (demande == null) demande = anchors.groundBase;
                if (demande != null) return demande;
            }
            CreatureAvatar avatar = corps.GetComponentInChildren<CreatureAvatar>(true);
            // Then the avatar root, searched including inactive children.
            if (avatar != null && avatar.root != null) return avatar.root;
            // Ancre de repli, cr&#233;&#233;e une seule fois sous le corps.
            Transform ancre = corps.Find("VfxCosmetiqueAncre");
            if (ancre == null)
            {
                ancre = new GameObject("VfxCosmetiqueAncre").transform;
                ancre.SetParent(corps, false);
                // The local rotation turns the anchor's forward axis to −x and its up axis to −z
                // of the body.
                ancre.localRotation = Quaternion.LookRotation(new Vector3(-1, 0, 0), new Vector3(0, 0, -1));
            }
            return ancre;
        }

        /// <summary>Rend et oublie une instance persistante.</summary>
        private static void Rendre(ref GameObject instance)
        {
            if (instance != null)
            {
                // A hidden instance (silent aura or trail) is made active before it is handed to
                // Recycler.
                if (!instance.activeSelf) instance.SetActive(true);
                MonteurDeVfx.Recycler(instance);
            }
            // The reference is cleared even when the instance was already null.
            instance = null;
        }

        /// <summary>Rend toutes les pi&#232;ces persistantes, pour les remonter au prochain passage.</summary>
        public void RendreTout()
        {
            // Clearing the prefabs, palettes and flags forces each Tenir method to see a change
            // and mount again on the next pass; the bubble's renderers are switched back on now.
            Rendre(ref auraInstance);
            Rendre(ref dashInstance);
            Rendre(ref bouclierInstance);
            bouclierModele = null;
            bouclierPorteLEquipe = false;
            bouclierReduit = false;
            bouclierCouleursFixes = false;
            TaireLaBulleDeBase(false);
            auraPrefab = null;
            dashPrefab = null;
            auraPalette = null;
            dashPalette = null;
            dashEmet = false;
            dashPorteLEquipe = false;
            dashReduite = false;
            dashCouleursFixes = false;
        }
    }
}
