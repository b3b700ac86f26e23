/*
 * Lays out the Pass tiers as a horizontal track, scrolled by the offset `defilement`, in concept
 * units. PoserLeModele gives each tier a width (a full step when Garni, an empty step otherwise)
 * and a centre. Poser turns a window around the visible area into a set of wanted tiers and binds
 * pooled Colonne objects to them through `tenues` and `libres`. It then places them, hands out a
 * capped number of 3D mini-scenes, repaints the columns that changed and lays the progression
 * line. Dragging with inertia in Update, the wheel, focus, arrows and AllerA all move
 * `defilement`, and station events go to the IHote. Poser and Repeindre do nothing until
 * `profilPose` is true, and every input handler stops while the track is suspended under the
 * cache.
 */
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Motion = SOLVEDEX.UI2.UI2Motion;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La piste de la Passe : un ruban HORIZONTAL de paliers posés le long de la ligne de progression,
    /// gratuit dessous, Premium dessus. Les paliers garnis prennent un pas plein, les autres un pas vide.
    ///
    /// Trajet : |Δdéfilement| ≤ 2 largeurs visibles → tween InOutCubic (0,22 s, 0,3 s ou 0,4 s selon la distance) ;
    /// au-delà, fondu 0,08 s, saut à une largeur de la cible, puis tween de 0,3 s.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2RubanDuPasse : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler, IInitializePotentialDragHandler,
        IUI2SuspenduParLaCache
    {
        /// <summary>
        /// Callbacks to the owner screen. The track decides nothing about claiming or designating
        /// itself; it only forwards station gestures, hover, focus and window moves here.
        /// </summary>
        public interface IHote
        {
            /// <summary>
            /// `parLeFocus` is true when called from SurLeFocus and when a Validation gesture lands
            /// on a case that cannot be claimed.
            /// </summary>
            void DesignerDepuisLaPiste(UI2ModeleDuPasse.Ref r, bool parLeFocus);
            /// <summary>
            /// Called from SurLeGesteDUneStation only when the station reports itself claimable and
            /// the gesture counts as a direct press.
            /// </summary>
            void ReclamerDepuisLaPiste(UI2ModeleDuPasse.Ref r);
            /// <summary>
            /// Receives Ref.Aucune when the pointer leaves the station that was last hovered.
            /// </summary>
            void SurvolerDepuisLaPiste(UI2ModeleDuPasse.Ref r);
            /// <summary>Le focus quitte la piste par le haut ou le bas.</summary>
            bool SortirDeLaPiste(MoveDirection sens, UI2ModeleDuPasse.Ref depuis);
            /// <summary>La fenêtre visible a bougé.</summary>
            void FenetreDeplacee();
        }

        /// <summary>
        /// Kind of press a station reports. Pilule and Validation claim a claimable case. Station
        /// claims only when input follows the finger, and otherwise it designates.
        /// </summary>
        public enum Geste
        {
            Station,
            Pilule,
            Validation
        }

        /// <summary>
        /// One reusable column: a root, a free and a premium station, a medallion and a tier
        /// number. The non-serialized fields are runtime state set by the track.
        /// </summary>
        [System.Serializable]
        public sealed class Colonne
        {
            /// <summary>
            /// Deactivated when the column goes back to the pool and reactivated when it is
            /// painted. LiberTout skips columns whose root is null, so they never enter the pool.
            /// </summary>
            public RectTransform racine;
            public UI2StationDuPasse premium;
            public UI2StationDuPasse gratuite;
            public UI2MedaillonDuPasse perle;
            public TextMeshProUGUI numero;
            /// <summary>
            /// Tier currently shown, and the key of this column in `tenues`. Liberer resets it to
            /// 0, which VeutUneScene treats as "no scene".
            /// </summary>
            [System.NonSerialized] public int palier;
            /// <summary>
            /// Mini-scene attribution for the free face, recomputed from scratch by each
            /// AttribuerLesMiniScenes pass.
            /// </summary>
            [System.NonSerialized] public bool sceneGratuite;
            /// <summary>
            /// Same flag for the premium face. Poser compares both flags with the station's
            /// ScenePermise to decide whether to repaint.
            /// </summary>
            [System.NonSerialized] public bool scenePremium;
            /// <summary>
            /// Set when the column is popped from the pool, so the next Poser paints it even if
            /// nothing else changed.
            /// </summary>
            [System.NonSerialized] public bool neuve;
            /// <summary>
            /// Opacity computed by PlacerLaColonne. PeindreLaColonne multiplies it into the
            /// medallion and number colours.
            /// </summary>
            [System.NonSerialized] public float opacite = 1f;
        }

        /// <summary>
        /// Told whether premium is taken and where the ribbon ends. Both calls are skipped when it
        /// is null.
        /// </summary>
        public UI2BandeDuPasse bande;
        /// <summary>
        /// Receives the line geometry, the reward-less tier marks, the halo and the tier tab.
        /// PoserLaLigne does nothing without it.
        /// </summary>
        public UI2LigneDeProgression ligne;
        public TextMeshProUGUI legendePremium;
        public TextMeshProUGUI legendeActif;
        public TextMeshProUGUI legendeGratuit;
        public TextMeshProUGUI compte;
        public TextMeshProUGUI aReclamer;
        public RectTransform cadenas;
        public UnityEngine.UI.Graphic zone;
        public TMP_FontAsset policeDeLArt;
        /// <summary>
        /// While null, station gestures, hover, focus and moves are ignored.
        /// </summary>
        [System.NonSerialized] public IHote hote;
        /// <summary>
        /// Layout profile in concept units; `echelle` converts concept units to local UI pixels.
        /// </summary>
        [System.NonSerialized] public UI2Clair.Passe.Profil profil;
        /// <summary>
        /// Gate for Poser and Repeindre, so nothing is laid out before the profile is known.
        /// </summary>
        [System.NonSerialized] public bool profilPose;
        /// <summary>
        /// Scroll offset in concept units. The track's own code always clamps it to [0,
        /// DefilementMax].
        /// </summary>
        [System.NonSerialized] public float defilement;

        /// <summary>Les colonnes attachées aux paliers. Réutilisées, jamais
        /// recréées ; au repos, elles attendent dans un pool.</summary>
        public Colonne[] colonnes = new Colonne[0];

        /// <summary>Les icônes des monnaies, passées aux stations.</summary>
        public Sprite[] piecesDesMonnaies = new Sprite[3];

        /// <summary>Le contenu estompé pendant un saut.</summary>
        public CanvasGroup[] contenuDuSaut = new CanvasGroup[0];

        /// <summary>
        /// Replaced by PoserLeModele, which substitutes an empty model for null, so the rest of the
        /// code reads it without null checks.
        /// </summary>
        private UI2ModeleDuPasse modele = new UI2ModeleDuPasse();
        /// <summary>
        /// Tier centres before scrolling, indexed by tier − 1, rebuilt by PoserLeModele.
        /// </summary>
        private float[] centres = new float[0];
        /// <summary>
        /// Tier widths, indexed by tier − 1: pasPlein for rewarded tiers, pasVide for the others.
        /// </summary>
        private float[] largeurs = new float[0];
        /// <summary>
        /// Tier → column currently showing it. Only rewarded tiers inside the Poser window appear
        /// here.
        /// </summary>
        private readonly Dictionary<int, Colonne> tenues = new Dictionary<int, Colonne>();
        /// <summary>
        /// Pool of idle columns. Poser pops from it and Liberer pushes back.
        /// </summary>
        private readonly Stack<Colonne> libres = new Stack<Colonne>();
        /// <summary>
        /// Alpha applied to `contenuDuSaut` during a fade-and-jump. ArreterLeTrajet restores it to
        /// 1 when a trajectory is cut short.
        /// </summary>
        private float opaciteDuSaut = 1f;
        /// <summary>
        /// Language passed to strings and stations; set by PoserLeModele.
        /// </summary>
        private string langue = "fr";

        public bool PremiumPris => premiumPris;
        public UI2ModeleDuPasse Modele => modele;

        /// <summary>
        /// Concept-to-pixel factor, used by X, Y and all sizes.
        /// </summary>
        private float K => profil.echelle;

        /// <summary>Position X (concept) → local UI (pixels, point haut gauche à (0,0)).</summary>
        public float X(float xConcept) { return (xConcept - profil.origineX) * K; }
        /// <summary>
        /// Concept y grows downward and UI y upward, hence the negation. With echelle 2, yConcept
        /// 10 gives −20.
        /// </summary>
        public float Y(float yConcept) { return -yConcept * K; }
        /// <summary>
        /// Screen-space centre in concept units (content centre minus scroll). Returns NaN for a
        /// tier outside 1..total, which callers test with IsNaN. A centre of 500 with defilement
        /// 120 gives 380.
        /// </summary>
        public float CentreALEcran(int palier)
        {
            if (palier < 1 || palier > centres.Length) { return float.NaN; }
            return centres[palier - 1] - defilement;
        }
        /// <summary>Où le ruban peut finir à droite sur ce format.</summary>
        private float DroiteUtile => profil.telephone
            ? profil.bandeX1 - 20f
            : profil.format.x - 40f;

        /// <summary>
        /// Largest scroll: the right edge of the last tier plus a 28-unit margin, minus
        /// DroiteUtile, never below 0. For a last centre of 2000 with width 80, the end is 2068;
        /// with DroiteUtile 1240 the maximum is 828.
        /// </summary>
        public float DefilementMax
        {
            get
            {
                // With no tiers there is nothing to scroll.
                if (centres.Length == 0) { return 0f; }
                float dernier = centres[centres.Length - 1]
                    + largeurs[largeurs.Length - 1] * 0.5f + 28f;
                return Mathf.Max(0f, dernier - DroiteUtile);
            }
        }

        /// <summary>Largeur utile du trajet : de la tête au bord du fondu.</summary>
        private float LargeurVisible => Mathf.Max(1f, profil.fondu.x - profil.teteX1);

        /// <summary>Défilement qui amène le palier situé trois paliers avant le palier voulu
        /// au début de la piste.</summary>
        public float DefilementPour(int palier)
        {
            // An empty model keeps the track at the start.
            if (centres.Length == 0) { return 0f; }
            // Tier 10 gives tier 7 as the first; tier 2 clamps to tier 1.
            int premier = Mathf.Clamp(palier - 3, 1, centres.Length);
            // Puts that tier's left edge at `profil.debut`, clamped to the valid scroll range.
            return Mathf.Clamp(centres[premier - 1] - largeurs[premier - 1] * 0.5f - profil.debut,
                0f, DefilementMax);
        }

        /// <summary>Un palier tient-il en entier entre la tête et le fondu (ou le bout
        /// du ruban, quand il finit avant le bord).</summary>
        public bool EstVisible(int palier)
        {
            // NaN means the tier does not exist, so it is not visible.
            float centre = CentreALEcran(palier);
            if (float.IsNaN(centre)) { return false; }
            // Uses a full step as width for every tier, so this tests room for a rewarded column.
            float demi = profil.pasPlein * 0.5f;
            float droite = profil.fondu.x;
            // Guards against a null model; PoserLeModele itself never leaves one.
            int total = modele != null ? modele.total : 0;
            // The second check avoids indexing `largeurs` before it matches the model.
            if (total > 0 && largeurs.Length >= total)
            {
                // Same end formula as DefilementMax and the band's end: last right edge plus 28.
                float fin = CentreALEcran(total) + largeurs[total - 1] * 0.5f + 28f;
                // When the ribbon ends before the band (phone) or before 60 units past the format,
                // that end can extend the right limit beyond the fade.
                if (fin < (profil.telephone ? profil.bandeX1 : profil.format.x + 60f))
                {
                    droite = Mathf.Max(droite, fin);
                }
            }
            // A tolerance of 1 unit on each side keeps tiers that sit exactly on the head or the
            // fade counted as visible.
            return centre - demi >= profil.teteX1 - 1f && centre + demi <= droite + 1f;
        }

        /// <summary>Pose un nouveau modèle : recalcule les paliers et repose toutes les colonnes.</summary>
        public void PoserLeModele(UI2ModeleDuPasse m, string langueDeLEcran)
        {
            // A null model becomes an empty one, so total is 0 and the loops below do nothing.
            modele = m ?? new UI2ModeleDuPasse();
            langue = langueDeLEcran;
            // Cached so PremiumPris and PoserLaTete read the model's value without going through
            // it.
            premiumPris = modele.premiumPris;
            int total = modele.total;
            // Reallocates only when the tier count changes; otherwise every entry is overwritten
            // below.
            if (centres.Length != total)
            {
                centres = new float[total];
                largeurs = new float[total];
            }
            // Packs tiers left to right from `profil.debut`. With debut 40, pasPlein 80 and
            // pasVide 30, a rewarded tier 1 is centred at 80 and an empty tier 2 at 135, and the
            // next starts at 150.
            float x = profil.debut;
            for (int palier = 1; palier <= total; palier++)
            {
                float largeur = modele.Garni(palier) ? profil.pasPlein : profil.pasVide;
                largeurs[palier - 1] = largeur;
                centres[palier - 1] = x + largeur * 0.5f;
                x += largeur;
            }
            // Clamps because a shorter model can lower DefilementMax below the current offset.
            defilement = Mathf.Clamp(defilement, 0f, DefilementMax);
            if (bande != null) { bande.PoserLePremium(premiumPris); }
            // Returns every column to the pool, so Poser pops them again as new and paints them
            // against the new model.
            LiberTout();
            // Runs the glyph request once in the component's lifetime; later calls return at once.
            DemanderLeJeton();
            // peindre: true forces a repaint of every held column.
            Poser(peindre: true);
        }

        /// <summary>Pose l'état et repeint, sans déplacer le ruban.</summary>
        public void PoserLEtat(UI2ModeleDuPasse.Ref designeeVoulue,
                               UI2ModeleDuPasse.Ref focus,
                               bool horsLigneVoulu, bool chargementVoulu)
        {
            // Only state is stored here; Repeindre then repaints without placing columns or
            // scrolling.
            designee = designeeVoulue;
            focusManette = focus;
            horsLigne = horsLigneVoulu;
            chargement = chargementVoulu;
            Repeindre();
        }

        /// <summary>
        /// Shows the claimed marker on one case for 2 seconds of unscaled time; Update clears it
        /// and repaints afterwards.
        /// </summary>
        public void MontrerLeMotReclame(UI2ModeleDuPasse.Ref r)
        {
            motReclame = r;
            finDuMotReclame = Time.unscaledTime + 2f;
            Repeindre();
        }

        /// <summary>Jaune = la case focalisée à la manette, sinon celle que le hub désigne.</summary>
        private UI2ModeleDuPasse.Ref Jaune
        {
            get
            {
                // The gamepad focus wins over the hub's designation when it is valid.
                UI2ModeleDuPasse.Ref posee = focusManette.Valide ? focusManette : designee;
                // Yellow only marks a claimable case, and never while offline.
                if (!posee.Valide || modele.CaseDe(posee).etat != UI2ModeleDuPasse.EtatDeCase.Reclamable
                    || horsLigne)
                {
                    return UI2ModeleDuPasse.Ref.Aucune;
                }
                return posee;
            }
        }

        /// <summary>Pose les paliers visibles, la ligne et les chapitres. <paramref name="peindre"/>
        /// quand un changement qui n'est pas un mouvement a eu lieu (hors ligne, chargement, focus).</summary>
        public void Poser(bool peindre)
        {
            // Nothing is laid out before the profile is set.
            if (!profilPose || colonnes == null) { return; }
            int total = modele.total;
            // The window reaches two full steps beyond the head on the left and beyond fondu.y on
            // the right, so columns exist just before they scroll in.
            float gauche = profil.teteX1 - profil.pasPlein * 2f + defilement;
            float droite = profil.fondu.y + profil.pasPlein * 2f + defilement;
            // Reuses a member list, so a Poser call does not allocate a list.
            List<int> voulues = voulues_;
            voulues.Clear();
            for (int palier = 1; palier <= total; palier++)
            {
                // Only rewarded tiers get columns; reward-less tiers are drawn as marks by
                // PoserLaLigne.
                if (!modele.Garni(palier)) { continue; }
                float centre = centres[palier - 1];
                if (centre >= gauche && centre <= droite) { voulues.Add(palier); }
            }
            // Plus de paliers que de colonnes : on lâche les plus lointains.
            while (voulues.Count > colonnes.Length)
            {
                // Middle of the visible stretch, in content coordinates.
                float milieu = (profil.teteX1 + profil.fondu.x) * 0.5f + defilement;
                // `voulues` is in ascending tier order, so its ends are the extremes; whichever
                // end lies farther from the middle is dropped. With the middle at 1000, ends at
                // 600 and 1500 drop the 1500 end.
                voulues.RemoveAt(Mathf.Abs(centres[voulues[0] - 1] - milieu)
                    > Mathf.Abs(centres[voulues[voulues.Count - 1] - 1] - milieu) ? 0 : voulues.Count - 1);
            }

            // Departing tiers are collected first, because `tenues` cannot be modified while it is
            // enumerated.
            List<int> sorties = sorties_;
            sorties.Clear();
            foreach (KeyValuePair<int, Colonne> tenue in tenues)
            {
                if (!voulues.Contains(tenue.Key)) { sorties.Add(tenue.Key); }
            }
            for (int i = 0; i < sorties.Count; i++)
            {
                // Removed from `tenues` and sent back to the pool, cleared and hidden.
                Colonne sortie = tenues[sorties[i]];
                tenues.Remove(sorties[i]);
                Liberer(sortie);
            }

            for (int i = 0; i < voulues.Count; i++)
            {
                int palier = voulues[i];
                // A tier already held keeps its column; only new tiers take one from the pool.
                if (!tenues.TryGetValue(palier, out Colonne colonne))
                {
                    // The pool can run short when some entries of `colonnes` have no root, because
                    // LiberTout skips them; remaining tiers then go without a column.
                    if (libres.Count == 0) { break; }
                    colonne = libres.Pop();
                    colonne.palier = palier;
                    // Makes the repaint test below paint this column at least once.
                    colonne.neuve = true;
                    tenues[palier] = colonne;
                }
                // Runs for every held tier on each call, since scrolling moves them all and
                // changes their opacity.
                PlacerLaColonne(colonne);
            }

            // Runs after placement because it reads on-screen positions.
            AttribuerLesMiniScenes();
            foreach (KeyValuePair<int, Colonne> tenue in tenues)
            {
                Colonne colonne = tenue.Value;
                // A column is repainted when it is new, when forced, or when its station's
                // permitted scene differs from the new attribution.
                bool changee = colonne.neuve || peindre
                    || SceneAChange(colonne.gratuite, colonne.sceneGratuite)
                    || SceneAChange(colonne.premium, colonne.scenePremium);
                if (!changee) { continue; }
                colonne.neuve = false;
                PeindreLaColonne(colonne);
            }
            // The line is rebuilt on every call, since its extent and fill follow the scroll.
            PoserLaLigne();
            // Lets the owner react to the new window, for instance to reposition things tied to
            // stations.
            hote?.FenetreDeplacee();
        }

        /// <summary>Remet toutes les colonnes au pool.</summary>
        private void LiberTout()
        {
            // Clears both collections before refilling the pool, so no column is both held and
            // free.
            tenues.Clear();
            libres.Clear();
            // Iterating backwards pushes column 0 last, so it sits on top of the stack and is
            // popped first.
            for (int i = colonnes.Length - 1; i >= 0; i--)
            {
                Colonne colonne = colonnes[i];
                if (colonne == null || colonne.racine == null) { continue; }
                Liberer(colonne);
            }
        }

        /// <summary>
        /// Puts a column at tier 0, empties both stations' objects, clears their hover, hides the
        /// root and pushes it onto the pool.
        /// </summary>
        private void Liberer(Colonne c)
        {
            c.palier = 0;
            if (c.premium != null) { c.premium.ViderLObjet(); c.premium.survolee = false; }
            if (c.gratuite != null) { c.gratuite.ViderLObjet(); c.gratuite.survolee = false; }
            if (c.racine.gameObject.activeSelf) { c.racine.gameObject.SetActive(false); }
            libres.Push(c);
        }


        /// <summary>Répartit les mini-scènes 3D entre les cases, sous un plafond
        /// (5 sur téléphone, 11 ailleurs). Une case sans scène garde son visuel 2D.</summary>
        private void AttribuerLesMiniScenes()
        {
            // Cap on mini-scenes: 6 − 1 = 5 on phones and 12 − 1 = 11 elsewhere, counting each
            // face separately.
            int plafond = (profil.telephone ? 6 : 12) - 1;
            // Every pass starts from nothing; the stations' current ScenePermise is compared
            // afterwards in Poser.
            foreach (KeyValuePair<int, Colonne> tenue in tenues)
            {
                tenue.Value.sceneGratuite = tenue.Value.scenePremium = false;
            }
            int pris = 0;
            // D'abord les cases visibles qui portent déjà une scène, puis les autres visibles,
            // puis les cases hors écran qui portent déjà une scène.
            pris = Attribuer(pris, plafond, visibles: true, seulementCellesQuiLaTiennent: true);
            pris = Attribuer(pris, plafond, visibles: true, seulementCellesQuiLaTiennent: false);
            pris = Attribuer(pris, plafond, visibles: false, seulementCellesQuiLaTiennent: true);
            // Ce qui reste se répartit par proximité au centre de ce qui se voit.
            float repere = (profil.teteX1 + profil.fondu.x) * 0.5f;
            // Each round picks the off-screen held column nearest the middle that still wants a
            // scene on a face, gives the free face first and then the premium face if the cap
            // allows, and stops when no such column remains.
            while (pris < plafond)
            {
                Colonne choisie = null;
                float ecart = float.MaxValue;
                foreach (KeyValuePair<int, Colonne> tenue in tenues)
                {
                    Colonne colonne = tenue.Value;
                    // Visible columns were already served by the second pass; any left over lost
                    // out to the cap.
                    if (SeVoit(colonne.palier)) { continue; }
                    if ((VeutUneScene(colonne, false) && !colonne.sceneGratuite)
                        || (VeutUneScene(colonne, true) && !colonne.scenePremium))
                    {
                        float e = Mathf.Abs(CentreALEcran(colonne.palier) - repere);
                        if (e < ecart) { ecart = e; choisie = colonne; }
                    }
                }
                // No candidate left, so the loop ends below the cap.
                if (choisie == null) { break; }
                if (VeutUneScene(choisie, false) && !choisie.sceneGratuite)
                {
                    choisie.sceneGratuite = true;
                    pris++;
                }
                if (pris < plafond && VeutUneScene(choisie, true) && !choisie.scenePremium)
                {
                    choisie.scenePremium = true;
                    pris++;
                }
            }
        }

        /// <summary>Donne une scène aux cases visibles (ou non, selon <paramref name="visibles"/>)
        /// tant que le plafond n'est pas atteint. <paramref name="seulementCellesQuiLaTiennent"/> :
        /// seulement aux stations qui portent déjà une mini-scène.</summary>
        private int Attribuer(int pris, int plafond, bool visibles, bool seulementCellesQuiLaTiennent)
        {
            // Walks `tenues` in its enumeration order and returns the updated count. The cap is
            // checked before each column and again before the premium face.
            foreach (KeyValuePair<int, Colonne> tenue in tenues)
            {
                Colonne colonne = tenue.Value;
                if (pris >= plafond) { return pris; }
                // Keeps this pass to one side of the visible / off-screen split.
                if (SeVoit(colonne.palier) != visibles) { continue; }
                // With `seulementCellesQuiLaTiennent`, only stations already holding a mini-scene
                // qualify, which gives them priority in the order used by AttribuerLesMiniScenes.
                if (!colonne.sceneGratuite && VeutUneScene(colonne, false)
                    && (!seulementCellesQuiLaTiennent || colonne.gratuite.PorteUneMiniScene))
                {
                    colonne.sceneGratuite = true;
                    pris++;
                }
                if (pris < plafond && !colonne.scenePremium && VeutUneScene(colonne, true)
                    && (!seulementCellesQuiLaTiennent || colonne.premium.PorteUneMiniScene))
                {
                    colonne.scenePremium = true;
                    pris++;
                }
            }
            return pris;
        }

        /// <summary>Une case veut une scène quand sa récompense est un accessoire.</summary>
        private bool VeutUneScene(Colonne c, bool premium)
        {
            // No scene for a missing station, while loading, or for a pooled column (tier 0), even
            // when the case is an accessory.
            UI2StationDuPasse station = premium ? c.premium : c.gratuite;
            return station != null && !chargement && c.palier >= 1
                && modele.CaseDe(new UI2ModeleDuPasse.Ref(c.palier, premium)).genre
                    == UI2ModeleDuPasse.Genre.Accessoire;
        }

        /// <summary>La scène permise d'une station active ne correspond plus à l'attribution.</summary>
        private static bool SceneAChange(UI2StationDuPasse s, bool attribuee)
        {
            // Inactive stations never count as changed, so they never force a repaint.
            return s != null && s.gameObject.activeSelf && s.ScenePermise != attribuee;
        }

        /// <summary>Un palier est-il dans les paliers <b>qui se voient</b>.</summary>
        public bool SeVoit(int palier)
        {
            // Unlike EstVisible, this uses the tier's real width and any overlap. A tier half past
            // the head still counts as seen.
            float centre = CentreALEcran(palier);
            if (float.IsNaN(centre)) { return false; }
            float demi = largeurs[palier - 1] * 0.5f;
            // On phones the right limit is the band's start; elsewhere it is the far edge of the
            // fade.
            float droite = profil.telephone ? profil.bandeX1 : profil.fondu.y;
            return centre + demi > profil.teteX1 && centre - demi < droite;
        }

        /// <summary>Repeint sans rien bouger : la fenêtre est la même,
        /// mais un état a changé.</summary>
        public void Repeindre()
        {
            // Same gate as Poser, since stations need profile sizes.
            if (!profilPose) { return; }
            AttribuerLesMiniScenes();
            // Every held column is repainted, and `neuve` is cleared because this paint covers it.
            foreach (KeyValuePair<int, Colonne> tenue in tenues)
            {
                tenue.Value.neuve = false;
                PeindreLaColonne(tenue.Value);
            }
            PoserLaLigne();
        }

        /// <summary>Peint les deux stations, le médaillon et le numéro d'une colonne.</summary>
        private void PeindreLaColonne(Colonne c)
        {
            // Liberer hid the root, so a newly bound column is shown again here.
            if (!c.racine.gameObject.activeSelf) { c.racine.gameObject.SetActive(true); }
            c.racine.name = "Colonne" + c.palier;
            // Read once for both faces, since Jaune walks the model.
            UI2ModeleDuPasse.Ref jaune = Jaune;
            // Face 0 is free and face 1 premium, matching the Ref's bool built just below.
            for (int face = 0; face < 2; face++)
            {
                UI2StationDuPasse station = face == 0 ? c.gratuite : c.premium;
                if (station == null) { continue; }
                // Gives the station its track, so its gestures, hover, focus and moves come back
                // here.
                station.ruban = this;
                var reference = new UI2ModeleDuPasse.Ref(c.palier, face == 1);
                UI2ModeleDuPasse.Case etat = modele.CaseDe(reference);
                // The designated highlight yields to any hover. The claimed marker lasts until
                // `finDuMotReclame`.
                var vue = new UI2StationDuPasse.Visuel
                {
                    designee = designee.Equals(reference) && !survolee.Valide,
                    jaune = jaune.Equals(reference),
                    horsLigne = horsLigne,
                    chargement = chargement,
                    motReclame = motReclame.Equals(reference) && Time.unscaledTime < finDuMotReclame,
                    focusManette = focusManette.Valide,
                    miniScenePermise = face == 1 ? c.scenePremium : c.sceneGratuite
                };
                station.Peindre(etat, vue, piecesDesMonnaies, jeton, langue, policeDeLArt);
            }

            // Current and reached tiers are both ignored while loading, so nothing is highlighted.
            bool courant = c.palier == modele.courant && !chargement;
            bool atteint = c.palier <= modele.courant && !chargement;
            if (c.perle != null)
            {
                RectTransform t = c.perle.rectTransform;
                // The profile gives a radius, so the diameter is radius × 2 × K.
                float d = (courant ? profil.perleCourante : profil.perle) * 2f * K;
                t.sizeDelta = new Vector2(d, d);
                c.perle.rayonDuMedaillon = courant ? profil.perleCourante : profil.perle;
                Color encre = atteint ? UI2Clair.Passe.PerleBas : UI2Clair.Passe.PerleAVenirBas;
                // Colours are rebuilt from the palette, so the column opacity is multiplied in
                // here.
                encre.a *= c.opacite;
                c.perle.color = encre;
                c.perle.forceDOmbre = atteint ? 0.16f : 0.08f;
                c.perle.Poser(false, courant ? 1f : 0f);
                c.perle.SetVerticesDirty();
            }
            if (c.numero != null)
            {
                // The number is hidden while loading and toggled only when its state differs.
                if (c.numero.gameObject.activeSelf == chargement) { c.numero.gameObject.SetActive(!chargement); }
                c.numero.text = UI2HubScreen.Nombre(c.palier);
                c.numero.fontSize = (courant ? profil.corpsPerleCourante : profil.corpsPerle) * K;
                c.numero.fontStyle = courant ? FontStyles.Bold : FontStyles.Normal;
                Color encre = atteint ? UI2Clair.Encre : UI2Clair.EncreDouce;
                encre.a *= c.opacite;
                c.numero.color = encre;
            }
        }

        /// <summary>
        /// Places a column by x only and fades it at two edges: the profile's content opacity, and
        /// a fade over the first half step right of the head. With pasPlein 80, a centre 20 past
        /// the head gets 20 / 40 = 0.5.
        /// </summary>
        private void PlacerLaColonne(Colonne c)
        {
            float centre = CentreALEcran(c.palier);
            c.racine.anchoredPosition = new Vector2(X(centre), 0f);
            float opacite = UI2Clair.Passe.OpaciteDuContenu(profil, centre)
                            * Mathf.Clamp01((centre - profil.teteX1) / (profil.pasPlein * 0.5f));
            c.opacite = opacite;
            if (c.premium != null) { c.premium.PoserLOpacite(opacite); }
            if (c.gratuite != null) { c.gratuite.PoserLOpacite(opacite); }
            if (c.perle != null)
            {
                // Only alpha changes here; PeindreLaColonne later rebuilds full colours with
                // `c.opacite`.
                Color alpha = c.perle.color;
                alpha.a = opacite;
                c.perle.color = alpha;
            }
            if (c.numero != null)
            {
                Color alpha = c.numero.color;
                alpha.a = opacite;
                c.numero.color = alpha;
            }
        }

        /// <summary>Pose la ligne de progression sur les paliers proches de l'écran, ses repères
        /// pour les paliers sans récompense, le halo et l'onglet du palier courant, et le bout
        /// de la bande.</summary>
        private void PoserLaLigne()
        {
            // Nothing to draw without a line or without tiers.
            if (ligne == null || modele.total == 0) { return; }
            int total = modele.total;
            float niveau = Y(profil.ligne);
            int premier = 0, dernier = 0;
            // Finds the first and last tiers overlapping from just left of the head to one full
            // step past the format's right edge.
            for (int palier = 1; palier <= total; palier++)
            {
                float centre = CentreALEcran(palier);
                if (centre + largeurs[palier - 1] * 0.5f < profil.teteX1 - 2f
                    || centre - largeurs[palier - 1] * 0.5f > profil.format.x + profil.pasPlein)
                {
                    continue;
                }
                if (premier == 0) { premier = palier; }
                dernier = palier;
            }
            // No tier in range, so the line is collapsed to zero length.
            if (premier == 0) { ligne.PoserLaLigne(niveau, 0f, 0f, 0f, false); return; }

            // When tier 1 is out of range the line starts just after the head; otherwise it starts
            // 10 units before tier 1's centre.
            float deFond = premier > 1 ? profil.teteX1 + 4f : CentreALEcran(1) - 10f;
            // The line runs 40 units past the last tier in range unless that is the final tier,
            // capped at the band (phone) or 20 past the format.
            float defin = Mathf.Min(CentreALEcran(dernier) + (dernier < total ? 40f : 0f),
                profil.telephone ? profil.bandeX1 : profil.format.x + 20f);

            int courant = modele.courant;
            float positif;
            // While loading, the fill stays at the start.
            if (chargement) { positif = deFond; }
            else if (courant >= premier && courant <= dernier)
            {
                // Le palier courant est rempli au pro rata de l'xp.
                float part = modele.xpPourLePalier > 0
                    ? Mathf.Clamp01((float)modele.xpDansLePalier / (float)modele.xpPourLePalier)
                    : 0f;
                // XP fill goes from the current centre toward the next one. Tier 4 with 30 / 120
                // XP sits a quarter of the way from centre 4 to centre 5; the final tier stops on
                // its own centre.
                positif = courant < total
                    ? Mathf.Lerp(CentreALEcran(courant), CentreALEcran(courant + 1), part)
                    : CentreALEcran(courant);
            }
            else if (courant > dernier) { positif = defin; }
            else { positif = deFond; }

            // All x positions are converted from concept units to pixels.
            ligne.PoserLaLigne(niveau, X(deFond), X(positif), X(defin), !chargement);
            // Marks are only drawn between Commencer and Finir; here they go on reward-less tiers
            // in range.
            ligne.CommencerLesReperes();
            for (int palier = premier; palier <= dernier; palier++)
            {
                if (modele.Garni(palier)) { continue; }
                float centre = CentreALEcran(palier);
                // Marks fade in over one empty step past the head, unlike columns, which use half
                // a full step.
                float opacite = UI2Clair.Passe.OpaciteDuContenu(profil, centre)
                                * Mathf.Clamp01((centre - profil.teteX1) / profil.pasVide);
                ligne.PoserUnRepere(palier, X(centre), niveau, palier <= courant && !chargement,
                    !chargement, opacite);
            }
            ligne.FinirLesReperes();

            // Le halo suit le médaillon du palier courant.
            bool halo_a_faire = !chargement && courant >= 1 && courant <= total && EstVisible(courant);
            float centreDuHalo = halo_a_faire ? CentreALEcran(courant) : 0f;
            // Supplies the vertical span around the current medallion; the halo extends it by 14
            // units at each end.
            UI2Clair.Passe.Bords(profil, centreDuHalo, out float niveauDuHalo, out float basDuHalo);
            ligne.PoserLeHalo(halo_a_faire, X(centreDuHalo),
                Y(niveauDuHalo + 14f), Y(basDuHalo - 14f), (profil.pasPlein - 10f) * K,
                UI2Clair.Passe.OpaciteDuContenu(profil, centreDuHalo));
            // The current tier at or past the last one switches the tab to its final text.
            bool finale = courant >= total;
            ligne.PoserTonPalier(halo_a_faire, TexteDeTonPalier(finale),
                X(centreDuHalo), Y(niveauDuHalo - profil.ongletEcart),
                X(profil.telephone ? profil.bandeX1 - 20f : profil.format.x - 40f));
            // Le bout de la bande suit le dernier palier quand il tombe avant le bord.
            if (bande != null)
            {
                // The ribbon's right end. When it lies beyond the band or the format edge, 0 is
                // passed instead.
                float fin = CentreALEcran(total) + largeurs[total - 1] * 0.5f + 28f;
                bande.PoserLeBout(fin < (profil.telephone ? profil.bandeX1 : profil.format.x + 60f)
                    ? fin : 0f);
            }
        }

        /// <summary>Cache du texte de l'onglet : refait seulement quand la langue, l'xp,
        /// le seuil ou l'état final changent.</summary>
        private string texteDeTonPalier;
        /// <summary>
        /// Inputs of the last built tab text, compared on each call.
        /// </summary>
        private string tonPalierLangue;
        private bool tonPalierFinal;
        private int tonPalierXp;
        private int tonPalierSeuil;
        /// <summary>
        /// Rebuilds the tab text only when the final state, the XP, the threshold or the language
        /// changed, so repeated Poser calls reuse the same string.
        /// </summary>
        private string TexteDeTonPalier(bool final)
        {
            if (texteDeTonPalier == null || final != tonPalierFinal
                || modele.xpDansLePalier != tonPalierXp
                || modele.xpPourLePalier != tonPalierSeuil
                || !string.Equals(langue, tonPalierLangue, System.StringComparison.Ordinal))
            {
                tonPalierFinal = final;
                tonPalierXp = modele.xpDansLePalier;
                tonPalierSeuil = modele.xpPourLePalier;
                tonPalierLangue = langue;
                texteDeTonPalier = final
                    ? UI2Strings.Resolve("ui2_passe_r_palier_final", langue, "Final tier reached")
                    : UI2Strings.Format("ui2_passe_r_ton_palier_xp", langue, "Your tier · {0} / {1} XP",
                        UI2HubScreen.Nombre(tonPalierXp), UI2HubScreen.Nombre(tonPalierSeuil));
            }
            return texteDeTonPalier;
        }

        /// <summary>Pose les légendes de la tête de piste et le compte des récompenses à réclamer.</summary>
        public void PoserLaTete()
        {
            // Read once; it drives both the count and the phrase.
            int nombreAReclamer = modele.AReclamer;
            if (legendePremium != null) { legendePremium.text = UI2Strings.Resolve("ui2_passe_r_premium", langue, "Premium"); }
            if (legendeActif != null)
            {
                // The "active" badge shows only once premium is taken; the lock below shows only
                // before.
                if (legendeActif.gameObject.activeSelf != premiumPris) { legendeActif.gameObject.SetActive(premiumPris); }
                legendeActif.text = UI2Strings.Resolve("ui2_passe_r_actif", langue, "active");
            }
            if (cadenas != null && cadenas.gameObject.activeSelf == premiumPris) { cadenas.gameObject.SetActive(!premiumPris); }
            if (legendeGratuit != null) { legendeGratuit.text = UI2Strings.Resolve("ui2_passe_r_gratuit", langue, "Free"); }
            // The block appears when something is claimable or the model is in grace, never while
            // loading. With 0 to claim in grace, only the "everything claimed" phrase shows.
            bool montrer = !chargement && (nombreAReclamer > 0 || modele.EnGrace);
            if (compte != null)
            {
                if (compte.gameObject.activeSelf != (montrer && nombreAReclamer > 0)) { compte.gameObject.SetActive(montrer && nombreAReclamer > 0); }
                compte.text = UI2HubScreen.Nombre(nombreAReclamer);
            }
            if (aReclamer != null)
            {
                if (aReclamer.gameObject.activeSelf != montrer) { aReclamer.gameObject.SetActive(montrer); }
                aReclamer.text = nombreAReclamer > 0
                    ? UI2Strings.Resolve("ui2_passe_r_a_reclamer", langue, "to claim")
                    : UI2Strings.Resolve("ui2_passe_r_tout_reclame", langue, "Everything\nclaimed");
            }
            // Both legends are hidden while loading.
            bool pose = !chargement;
            if (legendePremium != null && legendePremium.gameObject.activeSelf != pose)
            {
                legendePremium.gameObject.SetActive(pose);
            }
            if (legendeGratuit != null && legendeGratuit.gameObject.activeSelf != pose)
            {
                legendeGratuit.gameObject.SetActive(pose);
            }
        }

        /// <summary>La station peinte pour cette référence — la bonne
        /// colonne, la bonne face.</summary>
        public UI2StationDuPasse StationDe(UI2ModeleDuPasse.Ref r)
        {
            // Null for an invalid ref, a tier with no held column, or a station not active in the
            // hierarchy.
            if (!r.Valide) { return null; }
            if (!tenues.TryGetValue(r.palier, out Colonne col)) { return null; }
            UI2StationDuPasse s = r.premium ? col.premium : col.gratuite;
            return s != null && s.gameObject.activeInHierarchy ? s : null;
        }
        /// <summary>
        /// The station's box, or null under the same conditions as StationDe.
        /// </summary>
        public RectTransform BoiteDe(UI2ModeleDuPasse.Ref r)
        {
            UI2StationDuPasse s = StationDe(r);
            return s != null ? s.boite : null;
        }

        /// <summary>Geste reçu d'une station : réclame la case si elle est réclamable
        /// (pilule, validation, ou touche sur la station au doigt), sinon la désigne.</summary>
        public void SurLeGesteDUneStation(UI2StationDuPasse s, Geste geste)
        {
            // Any running trajectory is cut, so a press never fights an animation.
            if (suspendue || hote == null || s == null) { return; }
            ArreterLeTrajet();
            // `&&` binds before `||`: touch input, or a phone with anything but a gamepad.
            bool suitLeDoigt = UI2Peripherique.Courant == UI2Peripherique.Genre.Tactile
                               || profil.telephone && UI2Peripherique.Courant != UI2Peripherique.Genre.Manette;
            bool effacerLeSurvol = geste == Geste.Pilule || geste == Geste.Validation
                                   || (geste == Geste.Station && suitLeDoigt);
            // Claims only claimable cases; any other press designates, marked as focus-driven only
            // for Validation.
            if (effacerLeSurvol && s.reclamable) { hote.ReclamerDepuisLaPiste(s.reference); }
            else { hote.DesignerDepuisLaPiste(s.reference, geste == Geste.Validation); }
        }

        /// <summary>Le survol d'une station est transmis à l'hôte.</summary>
        public void SurLeSurvol(UI2StationDuPasse s, bool dedans)
        {
            // Only the station that set the hover can clear it, so leaving one station after
            // entering another keeps the newer hover.
            if (suspendue || hote == null) { return; }
            if (dedans) { survolee = s.reference; hote.SurvolerDepuisLaPiste(s.reference); }
            else if (survolee.Equals(s.reference))
            {
                survolee = UI2ModeleDuPasse.Ref.Aucune;
                hote.SurvolerDepuisLaPiste(UI2ModeleDuPasse.Ref.Aucune);
            }
        }
        /// <summary>
        /// Only gaining focus matters; losing it is ignored.
        /// </summary>
        public void SurLeFocus(UI2StationDuPasse s, bool pris)
        {
            if (suspendue || hote == null || !pris) { return; }
            // Pendant un trajet, le focus ne relance pas de déplacement.
            if (!TrajetEnCours) { AmenerALaVue(s.reference.palier, anime: true); }
            // The owner is told even when no scroll started.
            hote.DesignerDepuisLaPiste(s.reference, parLeFocus: true);
        }

        /// <summary>Flèches d'une station : gauche/droite vers la case voisine, haut/bas vers
        /// l'autre rang ou hors de la piste.</summary>
        public bool SurLeDeplacement(UI2StationDuPasse s, MoveDirection sens)
        {
            // Returning true while suspended consumes the move, so no other navigation runs.
            if (suspendue) { return true; }
            if (s == null || hote == null) { return false; }
            UI2ModeleDuPasse.Ref reference = s.reference;
            UI2ModeleDuPasse.Ref cible = UI2ModeleDuPasse.Ref.Aucune;
            // Left and right walk the model's neighbours. Up from free goes to premium and down
            // from premium to free; up from premium or down from free leaves the track through the
            // owner.
            switch (sens)
            {
                case MoveDirection.Right: cible = modele.Voisine(reference, +1); break;
                case MoveDirection.Left: cible = modele.Voisine(reference, -1); break;
                case MoveDirection.Up:
                    if (!reference.premium) { cible = modele.AutreRang(reference); }
                    else { return hote.SortirDeLaPiste(sens, reference); }
                    break;
                case MoveDirection.Down:
                    if (reference.premium) { cible = modele.AutreRang(reference); }
                    else { return hote.SortirDeLaPiste(sens, reference); }
                    break;
            }
            // No target: vertical moves hand focus to the owner, and horizontal moves at the
            // line's end are consumed.
            if (!cible.Valide)
            {
                // Haut/bas : l'hôte reprend le focus. Gauche/droite au bout de la ligne : rien.
                if (sens == MoveDirection.Up || sens == MoveDirection.Down)
                { return hote.SortirDeLaPiste(sens, reference); }
                return true;
            }
            Focaliser(cible);
            return true;
        }

        /// <summary>Amène la case à l'écran et donne le focus à sa station.</summary>
        public void Focaliser(UI2ModeleDuPasse.Ref r)
        {
            // The scroll starts first, then the station is selected.
            AmenerALaVue(r.palier, anime: true);
            // With an animated scroll, a tier outside the Poser window has no held column yet, so
            // no selection is made.
            UI2StationDuPasse s = StationDe(r);
            if (s != null && EventSystem.current != null)
            { EventSystem.current.SetSelectedGameObject(s.gameObject); }
        }

        // ---------------------------------------------------------------------
        // Défilement

        public void PoserLaFenetre(int premierPalier)
        {
            // Out-of-range tiers are ignored.
            if (premierPalier < 1 || premierPalier > centres.Length) { return; }
            // Places the window at once: any trajectory and momentum are stopped, and no animation
            // is used.
            ArreterLeTrajet();
            vitesse = 0f;
            // Same placement rule as DefilementPour, but for the given tier itself rather than
            // three before.
            defilement = Mathf.Clamp(
                centres[premierPalier - 1] - largeurs[premierPalier - 1] * 0.5f - profil.debut,
                0f, DefilementMax);
            Poser(peindre: false);
        }

        /// <summary>Ramène une case entre la tête et le fondu par le plus court trajet.</summary>
        public void AmenerALaVue(int palier, bool anime)
        {
            // Scrolls only as far as needed: a tier past the head aligns its left edge with the
            // head, and one past the fade aligns its right edge with the fade. With a centre of
            // 1000, width 80, head 100 and defilement 900, the left edge is at 60, so the target
            // becomes 860.
            if (palier < 1 || palier > centres.Length) { return; }
            float demi = largeurs[palier - 1] * 0.5f;
            float centre = centres[palier - 1];
            float cible = defilement;
            if (centre - demi - defilement < profil.teteX1) { cible = centre - demi - profil.teteX1; }
            else if (centre + demi - defilement > profil.fondu.x) { cible = centre + demi - profil.fondu.x; }
            AllerA(cible, anime);
        }

        /// <summary>Va droit à un palier (voir <see cref="DefilementPour"/>), en saut.</summary>
        public void SauterA(int palier, bool anime)
        {
            // Marked as a jump, so it still animates in Reduced mode.
            AllerA(DefilementPour(palier), anime, saut: true);
        }

        /// <summary>Tween si la distance est raisonnable, saut après fondu sinon.</summary>
        public void AllerA(float cible, bool anime)
        {
            // An ordinary move, not a jump.
            AllerA(cible, anime, false);
        }

        private void AllerA(float cible, bool anime, bool saut)
        {
            // Clamped first, so the distance and the jump start below are measured within the
            // valid range.
            cible = Mathf.Clamp(cible, 0f, DefilementMax);
            ArreterLeTrajet();
            vitesse = 0f;
            float deplacement = Mathf.Abs(cible - defilement);
            // Under half a unit nothing moves, though the trajectory and momentum are already
            // stopped.
            if (deplacement < 0.5f) { return; }
            // En mode Réduit, seul un saut s'anime, par un fondu de 0,08 s.
            Motion.Regime regime = UI2Motion.RegimeClair;
            // No animation, motion disabled, or Reduced mode without a jump: the track snaps to
            // the target.
            if (!anime || !UI2Mouvement.Anime || regime == Motion.Regime.Desactive
                || (regime == Motion.Regime.Reduit && !saut))
            {
                defilement = cible; Poser(peindre: false); return;
            }
            // Reduced jump: fade out for 0.08 s, snap to the target, fade back in.
            if (regime == Motion.Regime.Reduit)
            {
                const float fondu = 0.08f;
                Sequence sequence = Motion.Sequence(gameObject);
                sequence.Append(DOTween.To(() => opaciteDuSaut, PoserLOpaciteDuSaut, 0f, fondu).SetEase(Ease.InQuad));
                sequence.AppendCallback(() => { defilement = cible; Poser(peindre: false); });
                sequence.Append(DOTween.To(() => opaciteDuSaut, PoserLOpaciteDuSaut, 1f, fondu).SetEase(Ease.OutQuart));
                trajet = sequence; return;
            }
            // Jusqu'à deux largeurs visibles : tween direct, d'autant plus long que la distance est grande.
            float fenetre = LargeurVisible;
            // Tween duration grows with distance: up to half a width takes 0.22 s, up to one width
            // 0.30 s, and up to two widths 0.40 s.
            if (deplacement <= fenetre * 2f)
            {
                float duree = deplacement <= fenetre * 0.5f ? 0.22f
                    : deplacement <= fenetre ? 0.30f : 0.40f;
                trajet = UI2Mouvement.Preparer(DOTween.To(() => defilement, v => { defilement = v; Poser(false); }, cible, duree).SetEase(Ease.InOutCubic), gameObject);
                return;
            }
            // Longer moves restart one visible width short of the target. With a width of 800,
            // defilement 0 and target 3000, the restart is at 2200, followed by a 0.3 s tween.
            float depart = cible - Mathf.Sign(cible - defilement) * fenetre;
            const float palede = 0.08f;
            Sequence suite = Motion.Sequence(gameObject);
            suite.Append(DOTween.To(() => opaciteDuSaut, PoserLOpaciteDuSaut, 0f, palede).SetEase(Ease.InQuad));
            suite.AppendCallback(() => { defilement = depart; Poser(peindre: false); });
            suite.Append(DOTween.To(() => defilement, v => { defilement = v; Poser(false); }, cible, 0.30f).SetEase(Ease.InOutCubic));
            // Join runs the fade-in alongside the start of that 0.3 s tween.
            suite.Join(DOTween.To(() => opaciteDuSaut, PoserLOpaciteDuSaut, 1f, palede).SetEase(Ease.OutQuart));
            trajet = suite;
        }

        /// <summary>Un trajet animé est en cours.</summary>
        public bool TrajetEnCours => trajet != null && trajet.IsActive();

        /// <summary>
        /// Killing a fade mid-way would leave content dimmed, so the alpha is put back to 1.
        /// </summary>
        private void ArreterLeTrajet()
        {
            if (trajet != null && trajet.IsActive()) { trajet.Kill(); }
            trajet = null;
            if (opaciteDuSaut < 1f) { PoserLOpaciteDuSaut(1f); }
        }

        // ---------------------------------------------------------------------
        // Le geste — glisser, molette et inertie

        private void PoserLOpaciteDuSaut(float v)
        {
            opaciteDuSaut = v;
            // Null entries in `contenuDuSaut` are skipped.
            for (int i = 0; i < contenuDuSaut.Length; i++)
            {
                if (contenuDuSaut[i] != null) { contenuDuSaut[i].alpha = v; }
            }
        }

        /// <summary>
        /// Any touch on the track cancels animation and momentum, before the drag threshold is even
        /// crossed.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            if (suspendue) { return; }
            eventData.useDragThreshold = true;
            ArreterLeTrajet();
            vitesse = 0f;
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (suspendue) { return; }
            // While `glisse` is set, Update applies no inertia.
            glisse = true;
            ArreterLeTrajet();
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (suspendue) { return; }
            // Converts screen pixels to concept units through the canvas scale factor × echelle. A
            // 30-pixel delta at 1.5 gives 20 units; dragging right lowers the offset.
            float deltaEcran = eventData.delta.x / Mathf.Max(0.0001f, EchelleALEcran());
            float avant = defilement;
            defilement = Mathf.Clamp(defilement - deltaEcran, 0f, DefilementMax);
            float dt = Mathf.Max(0.0001f, Time.unscaledDeltaTime);
            // Velocity comes from the clamped change, so pushing against an end yields 0. It feeds
            // the inertia after release.
            vitesse = (defilement - avant) / dt;
            Poser(peindre: false);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            // Not gated by suspension, so a drag ended while suspended still clears the flag.
            glisse = false;
        }

        public void OnScroll(PointerEventData eventData)
        {
            if (suspendue) { return; }
            ArreterLeTrajet();
            vitesse = 0f;
            // The dominant axis wins. Vertical scrolling is negated, so scrolling down moves the
            // track right, and each unit of scroll delta is 120 concept units.
            float cran = Mathf.Abs(eventData.scrollDelta.x) > Mathf.Abs(eventData.scrollDelta.y)
                ? eventData.scrollDelta.x : -eventData.scrollDelta.y;
            AllerA(defilement + cran * 120f, anime: true);
        }

        private float EchelleALEcran()
        {
            // Falls back to factor 1 when no parent canvas exists.
            Canvas c = GetComponentInParent<Canvas>();
            float factor = c != null ? c.scaleFactor : 1f;
            return factor * profil.echelle;
        }

        private void Update()
        {
            if (suspendue) { return; }
            // Inertia runs only after release, above 20 units per second, and never during a
            // tween.
            if (!glisse && Mathf.Abs(vitesse) > 20f && (trajet == null || !trajet.IsActive()))
            {
                float dt = UI2Mouvement.PasDeTemps;
                defilement = Mathf.Clamp(defilement + vitesse * dt, 0f, DefilementMax);
                // Decay of e^(−6·dt): at 60 fps each frame keeps about 90 % of the speed.
                vitesse *= Mathf.Exp(-6f * dt);
                // Hitting either end kills the momentum instead of pressing into the clamp.
                if (defilement <= 0f || defilement >= DefilementMax) { vitesse = 0f; }
                Poser(peindre: false);
            }
            // Clears the claimed marker once its 2 seconds have passed.
            if (motReclame.Valide && Time.unscaledTime >= finDuMotReclame)
            {
                motReclame = UI2ModeleDuPasse.Ref.Aucune;
                Repeindre();
            }
        }

        private void OnEnable()
        {
            // Registers with the menu cache, which can later suspend and resume this track.
            hoteDeCache = UI2MenuBase.InscrireSousLaCache(this, this);
        }

        private void OnDisable()
        {
            if (hoteDeCache != null) { hoteDeCache.DesinscrireSousLaCache(this); hoteDeCache = null; }
            // Clears any suspension, so a re-enabled track starts responsive.
            suspendue = false;
            Arreter();
        }

        /// <summary>
        /// Stops every motion: trajectory, momentum, drag state and each station's rise.
        /// </summary>
        private void Arreter()
        {
            ArreterLeTrajet();
            vitesse = 0f;
            glisse = false;
            foreach (Colonne colonne in colonnes)
            {
                if (colonne == null) { continue; }
                if (colonne.gratuite != null) { colonne.gratuite.ArreterLaLevee(); }
                if (colonne.premium != null) { colonne.premium.ArreterLaLevee(); }
            }
        }

        // ---------------------------------------------------------------------
        // IUI2SuspenduParLaCache

        public void SuspendreSousLaCache() { suspendue = true; Arreter(); }
        /// <summary>
        /// Resuming only lifts the flag; motion stopped by the suspension does not restart.
        /// </summary>
        public void ReprendreApresLaCache() { suspendue = false; }
        private bool suspendue;
        public bool Suspendue => suspendue;

        // ---------------------------------------------------------------------
        // Internes

        private DG.Tweening.Tween trajet;
        /// <summary>
        /// Inertia speed in concept units per second, set by OnDrag and decayed in Update.
        /// </summary>
        private float vitesse;
        private bool glisse;

        /// <summary>
        /// Token glyph filled in asynchronously; stations are painted without it until it arrives.
        /// </summary>
        private Sprite jeton;
        private bool jetonDemande;
        private UI2MenuBase hoteDeCache;
        /// <summary>
        /// Case designated by the hub, set by PoserLEtat.
        /// </summary>
        private UI2ModeleDuPasse.Ref designee;
        private UI2ModeleDuPasse.Ref focusManette;
        /// <summary>
        /// Currently hovered case; while valid, it suppresses the designated highlight.
        /// </summary>
        private UI2ModeleDuPasse.Ref survolee;
        private UI2ModeleDuPasse.Ref motReclame;
        /// <summary>
        /// Unscaled time at which the claimed marker expires.
        /// </summary>
        private float finDuMotReclame;
        private bool horsLigne;
        private bool chargement;
        private bool premiumPris;

        /// <summary>
        /// Reused by every Poser call, so laying out allocates no lists.
        /// </summary>
        private readonly List<int> voulues_ = new List<int>(16);
        private readonly List<int> sorties_ = new List<int>(16);

        private void DemanderLeJeton()
        {
            if (jetonDemande) { return; }
            jetonDemande = true;
            UI2GlyphesDesJetons.Demander(glyphes =>
            {
                // Unity's overloaded == reports a destroyed component as null, so a late callback
                // after destruction does nothing.
                if (this == null || glyphes == null || glyphes.glyphe == null) { return; }
                jeton = glyphes.glyphe;
                Repeindre();
            });
        }
    }
}
