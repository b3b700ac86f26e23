using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// UNE aide de regle dans une page : un morceau d'interface qui dit "appuie la".
    ///
    /// Elle trouve le bouton dans la liaison de touches au lieu de le ressaisir :
    /// ce qu'on montre est ce qui serait reellement pris. Et comme les apparences
    /// sont portees par l'appareil (UI2Peripherique), elle suit d'elle-meme.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2AideDeTouche : MonoBehaviour
    {
        /// <summary>Etiquette de l'avertissement d'une aide qui n'a aucune piece a montrer.</summary>
        public const string SansPieceTag = "UI2_AIDE_DE_TOUCHE_SANS_PIECE";

        /// <summary>
        /// Cle de l'action. Une seule des deux cles peut etre vide.
        /// </summary>
        public string cle = string.Empty;

        /// <summary>
        /// Deuxieme action d'une meme ligne, affichee a la suite avec un separateur.
        /// Vide pour une aide a une seule action.
        /// </summary>
        public string cleDeux = string.Empty;

        public UI2TailleDAide taille;

        /// <summary>Hauteur de texte, en pixels du panneau. Negative : 48 pour une grande aide, 34 sinon.</summary>
        public float hauteur = -1f;

        /// <summary>Sans corps : seuls la lettre et les symboles sont poses.</summary>
        public bool imprimee;

        /// <summary>
        /// Une aide sur un appareil tactile ne se montre que si elle le demande.
        /// </summary>
        public bool auToucherMontre;

        /// <summary>
        /// Montree meme quand les rappels sont coupes.
        /// </summary>
        public bool essentielle;

        /// <summary>
        /// Posee depuis le bord gauche, hors du layout, au lieu d'etre centree.
        /// </summary>
        public bool depuisLaGauche;

        /// <summary>Le parent des pieces, cache quand l'aide est masquee.</summary>
        public RectTransform pieces;

        /// <summary>Le separateur pose entre les deux actions d'une ligne.</summary>
        public TMP_Text separateur;

        public UI2PieceVue[] vues = new UI2PieceVue[0];

        public UI2AideResolue Montree { get { return montree; } }

        public bool Visible { get { return visible; } }
        public Vector2 Boite { get { return boite; } }
        public UI2MenuBase Ecran { get { return monEcran; } }
        /// <summary>Un texte a change : son maillage est a reconstruire.</summary>
        public bool AReposer { get { return aReposer; } }

        public float Hauteur
        {
            get
            {
                if (hauteur > 0f) return hauteur;
                return taille != UI2TailleDAide.Grande ? 34f : 48f;
            }
        }

        [NonSerialized] private UI2AideResolue montree;
        [NonSerialized] private bool dejaPosee;
        [NonSerialized] private bool visible;
        [NonSerialized] private bool imprimeePosee;
        [NonSerialized] private bool aReposer;
        [NonSerialized] private Vector2 boite;
        [NonSerialized] private UI2MenuBase monEcran;
        [NonSerialized] private LayoutElement mesure;
        [NonSerialized] private float hauteurPosee = -1f;

        private void OnEnable()
        {
            monEcran = GetComponentInParent<UI2MenuBase>(true);
            UI2AidesDeTouche.Inscrire(this);
            Appliquer(false);
        }

        private void OnDisable()
        {
            UI2AidesDeTouche.Retirer(this);
        }

        public void PoserLaCle(string cleNeuve, string cleDeuxNeuve = null)
        {
            cle = cleNeuve ?? string.Empty;
            cleDeux = cleDeuxNeuve ?? string.Empty;
            Appliquer(true);
        }

        public void Rafraichir()
        {
            Appliquer(true);
        }

        /// <summary>
        /// Largeur que prendrait l'aide pour cette resolution, a sa hauteur ;
        /// l'etat courant est repose ensuite.
        /// </summary>
        public float LargeurPour(UI2AideResolue r)
        {
            // Poser changes the real views and the box; Appliquer(true) afterwards restores what
            // the current state should show.
            Poser(r, Hauteur);
            var largeur = boite.x;
            Appliquer(true);
            return largeur;
        }

        internal void QuandLAppareilChange()
        {
            Appliquer(false);
        }

        /// <summary>
        /// Reconstruit tout de suite les maillages des textes changes depuis la derniere pose.
        /// </summary>
        internal void Reposer()
        {
            // The flag is cleared before the rebuild, so an exception in one mesh does not repeat
            // the rebuild on the next call.
            if (!aReposer) return;
            aReposer = false;
            for (var i = 0; i < vues.Length; i++)
            {
                var t = vues[i] != null ? vues[i].lettre : null;
                if (t != null && t.isActiveAndEnabled) t.ForceMeshUpdate();
            }
            if (separateur != null && separateur.isActiveAndEnabled) separateur.ForceMeshUpdate();
        }

        private void Appliquer(bool forcer)
        {
            var r = UI2TableDesAides.Resoudre(cle, cleDeux);
            var montrer = DoitMontrer(r);
            var h = Hauteur;
            // The early return needs all five to hold: same resolution, same visibility, same
            // height, same printed flag and an earlier pose. Any other change reposes; forcer
            // always does.
            if (!forcer && dejaPosee && r.MemeQue(montree) && montrer == visible && Mathf.Approximately(h, hauteurPosee) && imprimee == imprimeePosee) return;

            // Only an empty resolution is traced, before montree is overwritten, so the warning
            // reports what was resolved for this call.
            if (r.Nombre == 0) UI2AidesDeTouche.TracerSiInconnue(this, r);

            // These are stored even when the aide ends up hidden, so a later non-forced call with
            // the same inputs skips the work.
            montree = r;
            dejaPosee = true;
            hauteurPosee = h;
            imprimeePosee = imprimee;

            if (!montrer)
            {
                Masquer();
                return;
            }

            Poser(r, h);
        }

        private bool DoitMontrer(UI2AideResolue r)
        {
            if (r.Nombre == 0) return false;
            if (r.Genre == UI2Peripherique.Genre.Tactile && !auToucherMontre) return false;
            return essentielle || UI2BadgeTouche.RappelsActifs;
        }

        private LayoutElement Mesure()
        {
            if (mesure == null) mesure = GetComponent<LayoutElement>();
            return mesure;
        }

        private void Masquer()
        {
            visible = false;
            boite = Vector2.zero;
            // The layout element is told to ignore the aide and its width is zeroed, so a hidden
            // aide takes no room in a layout group.
            if (pieces != null && pieces.gameObject.activeSelf) pieces.gameObject.SetActive(false);

            var element = Mesure();
            if (element != null)
            {
                element.ignoreLayout = true;
                element.preferredWidth = element.minWidth = 0f;
            }

            var rt = (RectTransform)transform;
            rt.sizeDelta = new Vector2(0f, rt.sizeDelta.y);
        }

        private void Poser(UI2AideResolue r, float h)
        {
            visible = true;
            if (pieces != null && !pieces.gameObject.activeSelf) pieces.gameObject.SetActive(true);

            // The text size scales from the default small height: at h = 34 the body is 27.25, at
            // h = 48 it is about 38.5.
            var corps = h * 27.25f / 34f;
            // Pieces beyond the available views are dropped silently; a resolution of 4 with 3
            // views shows 3.
            var nombre = Mathf.Min(r.Nombre, vues.Length);
            var total = 0f;

            // Chaque piece a SA taille : elles sont mesurees une a une.
            for (var i = 0; i < vues.Length; i++)
            {
                var vue = vues[i];
                if (vue == null || vue.racine == null) continue;

                var actif = i < nombre;
                if (vue.racine.gameObject.activeSelf != actif) vue.racine.gameObject.SetActive(actif);
                if (!actif) continue;

                total += PoserLaPiece(vue, r[i], h, corps);
            }

            // A cut at 0 or at nombre would put the separator at an edge, so it only counts
            // strictly inside the shown pieces.
            var coupure = r.Coupure > 0 && r.Coupure < nombre && separateur != null;
            var largeurSeparateur = 0f;
            if (separateur != null)
            {
                if (separateur.gameObject.activeSelf != coupure) separateur.gameObject.SetActive(coupure);
                if (coupure)
                {
                    separateur.fontSize = corps * 0.8f;
                    largeurSeparateur = Mathf.Ceil(separateur.GetPreferredValues(separateur.text).x);
                    separateur.rectTransform.sizeDelta = new Vector2(largeurSeparateur, h);
                }
            }

            var espace = Mathf.Round(0.14f * h);
            // The separator replaces one regular gap. With 3 pieces and a cut the count is 1, plus
            // the separator and its 8 + 8 margins.
            var espaces = Mathf.Max(0, nombre - 1 - (coupure ? 1 : 0));
            total += espaces * espace;
            if (coupure) total += largeurSeparateur + 16f;

            // Centered, x starts at minus half the total width. From the left it starts half a
            // height left of the origin.
            var x = depuisLaGauche ? -h * 0.5f : -total * 0.5f;
            for (var i = 0; i < nombre; i++)
            {
                var vue = vues[i];
                if (vue == null || vue.racine == null) continue;

                // The separator takes the place of the gap before the first piece of the second
                // action, with 8 on each side.
                if (coupure && i == r.Coupure)
                {
                    x += 8f;
                    separateur.rectTransform.anchoredPosition = new Vector2(x + largeurSeparateur * 0.5f, 0f);
                    x += largeurSeparateur + 8f;
                }
                else if (i > 0) x += espace;

                // The width read here is the one PoserLaPiece just wrote, so this loop must run
                // after the measuring loop.
                var piece = vue.racine.sizeDelta.x;
                vue.racine.anchoredPosition = new Vector2(x + piece * 0.5f, 0f);
                x += piece;
            }

            // C'est la boite que l'aide occupe dans le panneau.
            boite = new Vector2(total, h);
            ((RectTransform)transform).sizeDelta = boite;

            var element2 = Mesure();
            if (element2 != null)
            {
                // Placed from the left, the aide stays out of the layout but still reports its
                // size.
                element2.ignoreLayout = depuisLaGauche;
                element2.preferredWidth = element2.minWidth = total;
                element2.preferredHeight = element2.minHeight = h;
            }
        }

        private float PoserLaPiece(UI2PieceVue vue, UI2PieceDAide piece, float h, float corps)
        {
            var forme = piece.Forme;
            var gachette = forme == UI2FormeDAide.Gachette;

            // 1. Le corps : pilule pour les touches et la souris, plaque pour le reste.
            //    La gachette n'en a pas : elle a son propre corps.
            var corpsActif = !imprimee && !gachette && forme != UI2FormeDAide.Aucune;
            if (vue.corps != null)
            {
                Activer(vue.corps.gameObject, corpsActif);
                if (corpsActif)
                {
                    var pilule = forme == UI2FormeDAide.Touche || forme == UI2FormeDAide.Souris;
                    var preset = pilule ? UI2Surface.Preset.BoutonNavPasse : UI2Surface.Preset.FondPage;
                    // A negative radius is passed for plates instead of a pill radius.
                    var rayon = pilule ? h * 0.24f : -1f;

                    // The preset is also reposed when the body's pill flag matches the pill shape,
                    // which is the case that the second argument changes.
                    if (vue.corps.preset != preset || vue.corps.pilule == pilule) vue.corps.PoserLePreset(preset, !pilule);
                    if (!Mathf.Approximately(vue.corps.rayonElement, rayon))
                    {
                        vue.corps.rayonElement = rayon;
                        var graphic = vue.corps.GetComponent<Graphic>();
                        if (graphic != null) graphic.SetVerticesDirty();
                    }
                }
            }
            // The trigger has its own body, which is dropped when the aide is printed.
            if (vue.corpsGachette != null) Activer(vue.corpsGachette.gameObject, gachette && !imprimee);

            // 2. La lettre, et elle seule pese sur la largeur de la piece.
            var largeurLettre = 0f;
            var aLettre = !string.IsNullOrEmpty(piece.Lettre) && vue.lettre != null;
            if (vue.lettre != null)
            {
                Activer(vue.lettre.gameObject, aLettre);
                if (aLettre)
                {
                    var taille = CorpsDeLettre(forme, h, corps);
                    if (!Mathf.Approximately(vue.lettre.fontSize, taille)) vue.lettre.fontSize = taille;
                    if (!string.Equals(vue.lettre.text, piece.Lettre, StringComparison.Ordinal))
                    {
                        vue.lettre.text = piece.Lettre;
                        // Only a changed text marks a mesh rebuild for Reposer.
                        aReposer = true;
                    }
                    // The width is measured on the string being set, not the displayed one, so it
                    // holds before the mesh is rebuilt.
                    largeurLettre = Mathf.Ceil(vue.lettre.GetPreferredValues(piece.Lettre).x);
                }
            }

            // 3. Le symbole graphique : glyphe, bille, ou icone.
            var symbole = piece.Symbole;
            var glyphe = symbole != UI2SymboleDAide.Aucun && symbole != UI2SymboleDAide.Icone && vue.symbole != null;
            if (vue.symbole != null)
            {
                Activer(vue.symbole.gameObject, glyphe);
                if (glyphe)
                {
                    UI2Glyphes.Poser(vue.symbole, MateriauDuSymbole(symbole));

                    // L'anneau est pose a 20 % d'opacite.
                    var couleur = UI2Clair.Encre;
                    // Alpha is changed on a copy of the ink colour, which is a struct, so the
                    // shared value is left as is.
                    if (symbole == UI2SymboleDAide.Anneau) couleur.a = 0.2f;
                    if (vue.symbole.color != couleur) vue.symbole.color = couleur;

                    var dimension = Mathf.Round(h * PartDuSymbole(symbole));
                    vue.symbole.rectTransform.sizeDelta = new Vector2(dimension, dimension);
                }
            }

            var bille = symbole == UI2SymboleDAide.Anneau && vue.bille != null;
            if (vue.bille != null)
            {
                Activer(vue.bille.gameObject, bille);
                if (bille)
                {
                    var dimension = Mathf.Round(h * 0.5f);
                    vue.bille.rectTransform.sizeDelta = new Vector2(dimension, dimension);
                }
            }

            var icone = symbole == UI2SymboleDAide.Icone && !string.IsNullOrEmpty(piece.Icone) && vue.icone != null;
            if (vue.icone != null)
            {
                Activer(vue.icone.gameObject, icone);
                if (icone)
                {
                    var dimension = Mathf.Round(h * 0.62f);
                    vue.icone.rectTransform.sizeDelta = new Vector2(dimension, dimension);
                    PoserLIcone(vue, piece.Icone);
                }
            }

            // 4. La largeur selon la forme.
            var largeur = h;
            // A key is at least square and grows with its letter: a 40 px letter at h = 34 gives
            // ceil(40 + 21.08) = 62.
            if (forme == UI2FormeDAide.Touche) largeur = Mathf.Max(h, Mathf.Ceil(largeurLettre + 0.62f * h));
            else if (forme == UI2FormeDAide.Gachette) largeur = Mathf.Max(h, Mathf.Ceil(largeurLettre + 0.82f * h));
            else if (forme == UI2FormeDAide.Epaule || (forme == UI2FormeDAide.Stick && aLettre)) largeur = Mathf.Max(Mathf.Ceil(1.5f * h), Mathf.Ceil(largeurLettre + 0.62f * h));

            vue.racine.sizeDelta = new Vector2(largeur, h);

            if (aLettre)
            {
                var posee = vue.lettre.rectTransform;
                posee.anchoredPosition = Vector2.zero;
                // The letter box is at least as tall as the piece, and 1.4 times the font size
                // when that is taller.
                posee.sizeDelta = new Vector2(largeur, Mathf.Max(h, vue.lettre.fontSize * 1.4f));
            }

            return largeur;
        }

        private static float CorpsDeLettre(UI2FormeDAide forme, float h, float corps)
        {
            return forme == UI2FormeDAide.Touche ? corps : corps * 1f;
        }

        private static float PartDuSymbole(UI2SymboleDAide symbole)
        {
            switch (symbole)
            {
                case UI2SymboleDAide.SourisGauche:
                case UI2SymboleDAide.SourisDroite:
                case UI2SymboleDAide.Souris: return 0.84f;
                case UI2SymboleDAide.Anneau: return 1f;
                case UI2SymboleDAide.Partager: return 0.72f;
                default: return 0.62f;
            }
        }

        /// <summary>
        /// Le nom du materiau de glyphe d'un symbole. Un symbole sans glyphe repond null.
        /// </summary>
        public static string MateriauDuSymbole(UI2SymboleDAide symbole)
        {
            switch (symbole)
            {
                case UI2SymboleDAide.Croix: return "UI2Glyphe_CroixManette";
                case UI2SymboleDAide.Rond: return "UI2Glyphe_Anneau";
                case UI2SymboleDAide.Carre: return "UI2Glyphe_CarreCreux";
                case UI2SymboleDAide.Triangle: return "UI2Glyphe_TriangleCreux";
                case UI2SymboleDAide.TroisTraits: return "UI2Glyphe_TroisTraits";
                case UI2SymboleDAide.DeuxCarres: return "UI2Glyphe_Vue";
                case UI2SymboleDAide.Partager: return "UI2Glyphe_Partager";
                case UI2SymboleDAide.SourisGauche: return "UI2Glyphe_SourisGauche";
                case UI2SymboleDAide.SourisDroite: return "UI2Glyphe_SourisDroite";
                case UI2SymboleDAide.Souris: return "UI2Glyphe_Souris";
                case UI2SymboleDAide.Anneau: return "UI2Glyphe_Anneau";
                case UI2SymboleDAide.Plus: return "UI2Glyphe_CroixPleine";
                default: return null;
            }
        }

        private static void PoserLIcone(UI2PieceVue vue, string id)
        {
            var image = vue.icone;
            // A repeat request for the same icon is skipped only once a sprite has actually
            // arrived.
            if (string.Equals(vue.iconeDemandee, id, StringComparison.Ordinal) && image.sprite != null) return;
            // The requested id is written before the request, so a late answer for an older id is
            // dropped by the callback.
            vue.iconeDemandee = id;

            // Le sprite n'est ecrit que si l'image est toujours la et que c'est
            // encore l'icone demandee.
            UI2Sprites.Demander(id, image, s =>
            {
                if (image == null || !string.Equals(vue.iconeDemandee, id, StringComparison.Ordinal)) return;
                image.sprite = s;
                // The image is hidden when no sprite came back, rather than drawing an empty
                // sprite.
                image.enabled = s != null;
            });
        }

        private static void Activer(GameObject go, bool actif)
        {
            if (go.activeSelf != actif) go.SetActive(actif);
        }
    }

    /// <summary>
    /// Le registre global des aides actives : les aides s'inscrivent dans leur OnEnable et
    /// sont servies quand l'appareil change ou quand l'etat final d'une page est pose.
    /// </summary>
    public static class UI2AidesDeTouche
    {
        /// <summary>Etiquette de l'erreur d'une aide isolee pendant un parcours.</summary>
        public const string EchecTag = "UI2_AIDES_DE_TOUCHE_ECHEC";
        public const string DossierDesIcones = "Assets/UI2/Sprites/";

        private enum Geste { Appareil, Rafraichir, Reposer }

        private static readonly List<UI2AideDeTouche> inscrits = new List<UI2AideDeTouche>();
        private static readonly List<UI2AideDeTouche> tampon = new List<UI2AideDeTouche>();
        private static readonly HashSet<string> tracees = new HashSet<string>(StringComparer.Ordinal);
        private static bool abonne;

        public static int Inscrits { get { return inscrits.Count; } }
        /// <summary>Le registre est abonne aux changements d'appareil et aux fins de transition.</summary>
        public static bool Abonne { get { return abonne; } }

        public static void Inscrire(UI2AideDeTouche aide)
        {
            // Duplicates are refused, so an aide registered twice is still served once per pass.
            if (aide == null || inscrits.Contains(aide)) return;
            inscrits.Add(aide);
            Abonner();
        }

        public static void Retirer(UI2AideDeTouche aide)
        {
            if (aide == null) return;
            inscrits.Remove(aide);
            // When the last aide leaves, the events are unsubscribed so nothing is called with an
            // empty registry.
            if (inscrits.Count == 0) Desabonner();
        }

        public static void ToutRafraichir()
        {
            Parcourir(null, Geste.Rafraichir);
        }

        /// <summary>
        /// L'etat final d'une page est pose : les textes de ses aides qui ont change sont
        /// reconstruits tout de suite.
        /// </summary>
        public static void QuandLEtatFinalEstPose(UI2MenuBase ecran)
        {
            if (ecran == null) return;
            Parcourir(ecran, Geste.Reposer);
        }

        /// <summary>
        /// Charge a l'avance le modele d'aide, les materiaux des glyphes et quelques icones,
        /// pour que l'affichage d'une aide ne cause pas d'a-coup.
        /// </summary>
        public static void Prechauffer()
        {
            // The glyph and surface materials are warmed even when the prefab fails to load; only
            // the icons need it.
            var aide = UI2Bricks.Load("AideDeTouche");
            var materiaux = UI2Glyphes.APrechauffer;
            for (var i = 0; i < materiaux.Length; i++) UI2Surface.MateriauPartage(materiaux[i]);
            UI2Surface.MateriauPartage("UI2Surface_" + UI2Surface.Preset.ChipPeintArrondie.ToString());
            if (aide == null) return;
            var noms = new[] { "UI2_IcoClair_Frisbee", "UI2_IcoClair_HandFist", "UI2_IcoClair_Dash", "UI2_IcoClair_Pause" };
            // The prefab is passed only as the request target; the sprites are thrown away, so
            // only the load is kept.
            for (var i = 0; i < noms.Length; i++) UI2Sprites.Demander(noms[i], aide, IgnorerLeSprite);
        }

        private static void IgnorerLeSprite(Sprite _) { }

        public static UI2AideDeTouche Creer(Transform parent, string cle,
            UI2TailleDAide taille, bool auToucherMontre, bool essentielle)
        {
            var prefab = UI2Bricks.Load("AideDeTouche");
            // No prefab or no parent gives null, so callers must check the result.
            if (prefab == null || parent == null) return null;

            var racine = UnityEngine.Object.Instantiate(prefab, parent, false);
            racine.name = "AideDeTouche";
            var aide = racine.GetComponent<UI2AideDeTouche>();
            if (aide == null) return null;

            aide.cle = cle ?? string.Empty;
            aide.cleDeux = string.Empty;
            aide.taille = taille;
            aide.auToucherMontre = auToucherMontre;
            aide.essentielle = essentielle;
            // Rafraichir forces a pose, because OnEnable already ran during Instantiate with the
            // prefab's keys.
            aide.Rafraichir();
            return aide;
        }

        /// <summary>Avertissement unique par cle.</summary>
        internal static void TracerSiInconnue(UI2AideDeTouche aide, UI2AideResolue r)
        {
            // The first unknown non-empty key is reported. If both keys are empty, the empty
            // string is reported once. If both keys are known but give no piece, nothing is
            // logged.
            var cle = !string.IsNullOrEmpty(aide.cle) && !UI2TableDesAides.Connait(aide.cle) ? aide.cle
                : !string.IsNullOrEmpty(aide.cleDeux) && !UI2TableDesAides.Connait(aide.cleDeux) ? aide.cleDeux
                : string.IsNullOrEmpty(aide.cle) && string.IsNullOrEmpty(aide.cleDeux) ? string.Empty
                : null;
            // HashSet.Add returns false for a key already seen, which keeps this to one warning
            // per key for the session.
            if (cle == null || !tracees.Add(cle)) return;

            Debug.LogWarning("[BBBUI2] " + UI2AideDeTouche.SansPieceTag + " cle=" + cle
                + " genre=" + r.Genre + " famille=" + r.Famille
                + " objet=" + aide.name + " consequence=aide-masquee");
        }

        /// <summary>Les tests repartent d'un registre vide.</summary>
        public static void ResetForTests()
        {
            inscrits.Clear();
            tampon.Clear();
            tracees.Clear();
            Desabonner();
        }

        private static void Abonner()
        {
            // Unsubscribing first makes Abonner safe to call on every registration without
            // stacking handlers.
            UI2Peripherique.Change -= QuandLePeripheriqueChange;
            UI2Peripherique.Change += QuandLePeripheriqueChange;
            UI2Transitions.EtatFinalPose -= QuandLEtatFinalEstPose;
            UI2Transitions.EtatFinalPose += QuandLEtatFinalEstPose;
            abonne = true;
        }

        private static void Desabonner()
        {
            UI2Peripherique.Change -= QuandLePeripheriqueChange;
            UI2Transitions.EtatFinalPose -= QuandLEtatFinalEstPose;
            abonne = false;
        }

        private static void QuandLePeripheriqueChange()
        {
            Parcourir(null, Geste.Appareil);
        }

        /// <summary>
        /// La lecture se fait sur une copie : refresher une aide peut la retirer du
        /// registre (son GameObject detruit) sans ecraser les nouveaux venus.
        /// </summary>
        private static void Parcourir(UI2MenuBase ecran, Geste geste)
        {
            tampon.Clear();
            // The walk runs backwards so destroyed aides can be removed in place without skipping
            // entries.
            for (var i = inscrits.Count - 1; i >= 0; i--)
            {
                var aide = inscrits[i];
                if (aide == null) { inscrits.RemoveAt(i); continue; }
                // With a screen, only aides under that screen are served; with null, all of them
                // are.
                if (ecran != null && aide.Ecran != ecran) continue;
                tampon.Add(aide);
            }

            for (var i = 0; i < tampon.Count; i++)
            {
                var aide = tampon[i];
                if (aide == null) continue;
                // Une aide qui jette n'emporte pas celles qui suivent.
                try
                {
                    switch (geste)
                    {
                        case Geste.Appareil: aide.QuandLAppareilChange(); break;
                        case Geste.Rafraichir: aide.Rafraichir(); break;
                        case Geste.Reposer: aide.Reposer(); break;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("[BBBUI2] " + EchecTag + " geste=" + geste + " cle=" + aide.cle
                        + " type=" + e.GetType().Name + " message=" + e.Message
                        + " consequence=les-autres-aides-sont-quand-meme-servies");
                }
            }
            tampon.Clear();
        }
    }

    /// <summary>
    /// Les cles des actions de la table des aides.
    /// </summary>
    public static class UI2CleDAide
    {
        public const string Deplacer = "jeu.deplacer";
        public const string Viser = "jeu.viser";
        public const string Lancer = "jeu.lancer";
        public const string Frapper = "jeu.frapper";
        public const string Foncer = "jeu.foncer";
        public const string Rattraper = "jeu.rattraper";
        public const string Pouvoir = "jeu.pouvoir";
        public const string Retour = "retour";
        public const string Valider = "valider";
        public const string Pause = "pause";
        public const string Scores = "scores";
        public const string OngletGauche = "onglet.gauche";
        public const string OngletDroit = "onglet.droit";
        public const string SousPageGauche = "souspage.gauche";
        public const string SousPageDroite = "souspage.droit";

        public const string PrefixeDuJeu = "jeu.";

        /// <summary>
        /// L'action du jeu, par son numero, vers sa cle de table. Null pour les autres actions.
        /// </summary>
        public static string DeLActionDuJeu(int actionRewired)
        {
            // Action numbers not listed here have no key and give null.
            switch (actionRewired)
            {
                case 2: return Foncer;
                case 3: return Frapper;
                case 4: return Lancer;
                default: return null;
            }
        }
    }
}
