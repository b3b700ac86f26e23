using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>Une station du ruban de la Passe : la boîte verticale, l'objet de la récompense, ses montants, sa pilule
    /// « RÉCLAMER », son état réclamable / réclamée. Les gestes (clic, survol, focus, déplacement, validation) sont délégués
    /// au ruban, qui décide.</summary>
    [DisallowMultipleComponent]
    public sealed class UI2StationDuPasse : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler,
        IDeselectHandler, IMoveHandler, ISubmitHandler, IPointerClickHandler
    {
        public bool premium;
        public RectTransform boite;        // la silhouette de la station
        public Selectable cible;           // la boîte CIBLE : c'est elle qui prend le focus et reçoit les navigations
        public CanvasGroup groupe;         // l'opacité
        public Image halo;
        public RectTransform levee;        // ce qui se lève au focus / survol
        public UI2MedaillonDuPasse medaillon;
        public Image flaque;               // la lueur fixe du cœur de la station
        public Image touche;               // l'éclat de rareté posé sur la boîte
        public Image ombre;
        public RectTransform objet;        // l'OBJET de la récompense
        public Image vignette;
        public RectTransform art;          // l'illustration d'identité / de pièce de Studio
        public Image monnaieA;
        public Image monnaieB;
        public RectTransform montants;
        public Button pilule;              // le BOUTON « RÉCLAMER »
        public UI2Surface fondDePilule;
        public Image lueurDePilule;
        public TextMeshProUGUI motDePilule;
        public RectTransform coche;        // l'accusé « réclamée »
        public RectTransform motReclame;   // le mot « RÉCLAMÉ »
        public TextMeshProUGUI texteReclame;
        public GameObject fantomeObjet;    // l'attente pendant le chargement
        public GameObject fantomeMontants;

        [NonSerialized] public UI2RubanDuPasse ruban;            // le ruban hôte (l'orchestrateur)
        [NonSerialized] public UI2ModeleDuPasse.Ref reference;   // le palier et la voie
        [NonSerialized] public bool reclamable;
        [NonSerialized] public bool survolee; // le pointeur est sur la station
        string signatureDeLObjet; // l'objet tel qu'il est PEINT — inchangé, il ne se repeint pas
        float leveeVisee;
        float leveePosee;
        Vector2 basDeLevee;
        bool basDeLeveeConnu;
        Tween tweenDEclair;
        float eclair;
        bool haloDesigne;
        bool haloSurvol;
        Tween tweenDeLueur;
        float lueurVisee;
        float lueurPosee;
        float cibleDeLueur;
        Tween tweenDeLevee;
        float cibleDuTween;

        public bool PorteUneMiniScene { get; private set; } // la vignette du cosmétique est peinte par une mini-scène
        public bool ScenePermise { get; private set; }      // la mini-scène du cosmétique est permise à l'instant de la pose
        public float echelle = 1f;
        public float hauteurDePilule = 52f;
        public float retraitDePilule = 11f;
        public Image[] iconesDeMontant = new Image[0];
        public TextMeshProUGUI[] textesDeMontant = new TextMeshProUGUI[0];
        public float jourDesMontants = 12f;
        public float jourDeLIcone = 4f;

        /// <summary>L'état visuel d'une pose, décidé par l'orchestrateur.</summary>
        public struct Visuel
        {
            public bool designee;
            public bool jaune;
            public bool horsLigne;
            public bool chargement;      // la scène reste posée, sans récompense
            public bool motReclame;      // le mot « RÉCLAMÉ » remplace la pilule
            public bool focusManette;
            public bool miniScenePermise;
        }

        /// <summary>PEINT la station. Un palier sans case (hors chargement) éteint la station. L'objet ne se reconstruit pas à
        /// chaque pose (signature), les montants si. `langue` résout les libellés statiques.</summary>
        public void Peindre(UI2ModeleDuPasse.Case c, Visuel v, Sprite[] piecesDesMonnaies, Sprite jeton, string langue,
            TMP_FontAsset policeDeLArt)
        {
            reference = new UI2ModeleDuPasse.Ref(c.palier, c.premium);
            ScenePermise = v.miniScenePermise;
            // An empty tier hides the station, but during loading even an empty tier stays shown
            // so the placeholder can appear.
            bool vide = c.EstVide && !v.chargement;
            // Only toggles when the state differs, so repeated paints do not fire enable and
            // disable callbacks.
            if (gameObject.activeSelf == vide) gameObject.SetActive(!vide);
            if (vide)
            {
                ViderLObjet();
                return;
            }
            reclamable = c.etat == UI2ModeleDuPasse.EtatDeCase.Reclamable && !v.chargement;

            // ── Le fantôme : l'attente pendant le chargement ──
            Allumer(fantomeObjet, v.chargement);
            Allumer(fantomeMontants, v.chargement);

            // ── L'objet : un chargement ne garde PAS l'objet déjà peint ──
            if (v.chargement)
            {
                // Clearing during loading also resets the signature, so the reward is rebuilt once
                // loading ends even if it is the same one.
                ViderLObjet();
                Allumer(objet != null ? objet.gameObject : null, false);
            }
            else
            {
                Allumer(objet != null ? objet.gameObject : null, true);
                PoserLObjet(c, v.miniScenePermise, piecesDesMonnaies, jeton, langue, policeDeLArt);
            }

            // ── Les montants. En chargement : aucun ──
            PoserLesMontants(v.chargement ? null : c.montants, piecesDesMonnaies, jeton);

            // ── L'éclat de rareté posé sur la boîte — jamais en chargement ──
            if (touche != null)
            {
                bool allumer = c.rarete > 0 && c.PorteUnObjet && !v.chargement;
                Allumer(touche.gameObject, allumer);
                if (allumer)
                {
                    Color teinte = UI2CarteBoutique.CouleurDeRarete(c.rarete);
                    teinte.a = 0.3f;
                    touche.color = teinte;
                }
            }

            // La lueur fixe du CŒUR de la station : pas en chargement.
            if (flaque != null) Allumer(flaque.gameObject, !v.chargement && c.PorteUnObjet);

            // ── La pilule « RÉCLAMER » ──
            bool montrerLaPilule = reclamable && !v.motReclame;
            Allumer(pilule != null ? pilule.gameObject : null, montrerLaPilule);
            if (montrerLaPilule) PeindreLaPilule(v.jaune, v.horsLigne, langue);

            // ── L'accusé : la coche (réclamée ou déjà possédée) · le mot « RÉCLAMÉ » ──
            bool reclamee = c.etat == UI2ModeleDuPasse.EtatDeCase.Reclamee && !v.chargement;
            // A reward already owned but never claimed through the track still gets a mark, in the
            // discreet colour rather than the claimed one.
            bool servieSansReclamation = c.possedee && !reclamee && !v.chargement;
            Allumer(coche != null ? coche.gameObject : null, reclamee || servieSansReclamation);
            if (coche != null && (reclamee || servieSansReclamation))
            {
                var coched = ((Component)coche).GetComponent<Image>();
                if (coched != null) coched.color = reclamee ? UI2Clair.Passe.CocheBas : UI2Clair.Passe.CocheDiscrete;
            }
            Allumer(motReclame != null ? motReclame.gameObject : null, reclamee && v.motReclame);
            if (texteReclame != null && reclamee && v.motReclame)
                texteReclame.text = UI2Strings.Resolve("ui2_passe_r_reclame", langue, "Claimed");
            // The designated highlight is suppressed when the stop is claimable, under gamepad
            // focus or loading, so the pill or the focus visuals carry the emphasis instead.
            bool designee = v.designee && !reclamable && !v.focusManette && !v.chargement;
            PoserLeHalo(designee, survolee && !v.chargement);
            lueurVisee = survolee && !v.chargement ? 1f : 0f;
            AllerALaLueur();
            // The lift follows either designation or hover; both are needed because designation
            // alone drives no glow.
            leveeVisee = designee || (survolee && !v.chargement) ? 1f : 0f;
            // The medallion is told the premium state only when not loading and a track is
            // attached.
            if (medaillon != null) medaillon.Poser(!v.chargement && ruban != null && ruban.PremiumPris, leveeVisee, v.chargement);
            // Disabling the target during loading also blocks clicks, since OnPointerClick checks
            // its interactable flag.
            if (cible != null) cible.interactable = !v.chargement;
            AllerALaLevee();
        }

        // L'objet de la récompense : la vignette (et la mini-scène) d'un cosmétique, l'art d'une identité ou d'une pièce de
        // Studio, ou les pièces d'un don de monnaies.
        void PoserLObjet(UI2ModeleDuPasse.Case c, bool miniScenePermise, Sprite[] pieces, Sprite jeton, string langue, TMP_FontAsset policeDeLArt)
        {
            // The signature covers genre, key, the first two currencies, mini-scene permission and
            // language, so any of these changing forces a repaint; amounts alone do not, since
            // they are laid out on every call.
            string signature = c.genre + "|" + c.cle + "|" + (c.montants != null && c.montants.Length > 0 ? c.montants[0].monnaie.ToString() : "") + "|" +
                (c.montants != null && c.montants.Length > 1 ? c.montants[1].monnaie.ToString() : "") + "|" + miniScenePermise + "|" + langue;
            // An unchanged signature skips the whole rebuild, including thumbnail loading and
            // mini-scene setup; clearing the signature to null is the only way to force a repaint
            // of the same reward.
            if (signature == signatureDeLObjet) return;
            signatureDeLObjet = signature;

            bool etaitCosmetique = c.genre == UI2ModeleDuPasse.Genre.Accessoire;
            bool etaitIdentite = c.genre == UI2ModeleDuPasse.Genre.Identite || c.genre == UI2ModeleDuPasse.Genre.PieceDeStudio;
            bool etaitMonnaie = c.genre == UI2ModeleDuPasse.Genre.Monnaies;

            if (vignette != null)
            {
                Allumer(vignette.gameObject, etaitCosmetique);
                PorteUneMiniScene = false;
                if (etaitCosmetique)
                {
                    vignette.sprite = UI2CosmeticThumbnails.Charger(c.cle, c.chapeau);
                    vignette.color = vignette.sprite != null ? Color.white : Color.clear;
                    vignette.enabled = vignette.sprite != null;
                    // The mini-scene is attached only when permitted, and the flag records whether
                    // the attach actually succeeded.
                    PorteUneMiniScene = miniScenePermise && UI2MiniScene.PoserSurLeRepli(vignette, c.cle, c.chapeau);
                    // When not permitted, any previous mini-scene left on the thumbnail is removed
                    // so the static sprite shows.
                    if (!miniScenePermise) UI2MiniScene.ViderSur(vignette);
                }
                else UI2MiniScene.ViderSur(vignette);
            }
            if (art != null)
            {
                Allumer(art.gameObject, etaitIdentite);
                // The art component is created only for identity rewards; for other kinds an
                // existing one is fetched just to be cleared.
                var peint = etaitIdentite ? UI2ArtDeRecompense.Assurer(art, policeDeLArt) : art.GetComponent<UI2ArtDeRecompense>();
                if (peint != null) peint.Vider();
                if (etaitIdentite && peint != null)
                {
                    if (UI2OffresDeRecompenses.TryPieceDeStudio(c.cle, out var icone, out int rangPiece))
                        peint.PoserUnePieceDeStudio(c.cle, icone, rangPiece);
                    else
                    {
                        if (!UI2OffresDeRecompenses.TryEntreeDIdentite(c.cle, out var entree))
                            // Entrée inconnue : une entrée minimale sur la clé.
                            entree = new UI2EditeurDeCarte.Entree { id = c.cle, kind = string.Empty, cle = c.cle, rang = 0 };
                        peint.Poser(entree.kind, entree.cle, entree.forme, entree.rang, false, UI2CartesDeJoueurs.Locale, 0f, langue);
                    }
                }
            }

            // At most two coins are drawn; for 3 amounts, col is 2 and the third is listed only in
            // the amount rows.
            int col = etaitMonnaie && c.montants != null ? Mathf.Min(2, c.montants.Length) : 0;
            // The first coin uses the paired layout when a second coin exists, otherwise the
            // single centred layout.
            PoserUneMonnaie(monnaieA, col >= 1 ? c.montants[0].monnaie : default(UI2Monnaie), col >= 1, col >= 2, false, pieces, jeton);
            PoserUneMonnaie(monnaieB, col >= 2 ? c.montants[1].monnaie : default(UI2Monnaie), col >= 2, true, true, pieces, jeton);
        }

        void PoserUneMonnaie(Image image, UI2Monnaie m, bool allumee, bool double_, bool seconde, Sprite[] pieces, Sprite jeton)
        {
            if (image == null) return;
            Allumer(image.gameObject, allumee);
            if (!allumee) return;
            image.sprite = SpriteDeMonnaie(m, pieces, jeton);
            image.color = m == UI2Monnaie.CristalBleu && jeton != null && image.sprite == jeton ? UI2Clair.Bleu : Color.white;
            var rt = image.rectTransform;
            float d = objet != null ? objet.rect.height : rt.rect.height;
            // Offsets scale with the reward box height: for d = 100, a single coin sits 6 units
            // down at 0.8 scale.
            if (!double_) { rt.anchoredPosition = new Vector2(0, -d * 0.06f); rt.localScale = Vector3.one * 0.8f; return; }
            // Paired layout: first coin left at x = -32, second right and lower at x = 34, y = -10
            // for d = 100, slightly smaller so they overlap.
            if (!seconde) { rt.anchoredPosition = new Vector2(-d * 0.32f, -d * 0.04f); rt.localScale = Vector3.one * 0.7f; }
            else { rt.anchoredPosition = new Vector2(d * 0.34f, -d * 0.1f); rt.localScale = Vector3.one * 0.64f; }
        }

        public static Sprite SpriteDeMonnaie(UI2Monnaie m, Sprite[] pieces, Sprite jeton)
        {
            // Le Cristal Bleu prend le jeton quand il y en a un ; sinon : Or → 0, Cristal Violet → 1, le reste → 2.
            if (m == UI2Monnaie.CristalBleu && jeton != null) return jeton;
            // Any currency other than gold and violet crystal, including blue crystal without a
            // token, falls to index 2; a short array yields null.
            int indice = m == UI2Monnaie.Or ? 0 : m == UI2Monnaie.CristalViolet ? 1 : 2;
            return pieces != null && indice < pieces.Length ? pieces[indice] : null;
        }

        // Les montants = (icône de la monnaie + nombre) en lignes de 2. Chaque ligne est CENTRÉE, l'icône avant le nombre.
        void PoserLesMontants(UI2ModeleDuPasse.Montant[] liste, Sprite[] pieces, Sprite jeton)
        {
            int n = liste != null ? liste.Length : 0;
            Allumer(montants != null ? montants.gameObject : null, n > 0);
            // Slots beyond the shorter of the two arrays are ignored, and amounts beyond the slot
            // count are not shown.
            int creneaux = Mathf.Min(iconesDeMontant.Length, textesDeMontant.Length);
            // All icons are assumed the width of the first one.
            float l = creneaux > 0 && iconesDeMontant[0] != null ? iconesDeMontant[0].rectTransform.rect.width : 0f;
            // Row pitch: icon width plus 6 scaled units; a 24-wide icon at scale 1 gives 30
            // between rows.
            float net = l + 6f * echelle;
            float[] largeurs = new float[creneaux];
            for (int i = 0; i < creneaux; i++)
            {
                bool actif = i < n;
                Allumer(iconesDeMontant[i] != null ? iconesDeMontant[i].gameObject : null, actif);
                Allumer(textesDeMontant[i] != null ? textesDeMontant[i].gameObject : null, actif);
                if (!actif || textesDeMontant[i] == null) continue;
                textesDeMontant[i].text = "+" + UI2HubScreen.Nombre(liste[i].nombre);
                if (iconesDeMontant[i] != null)
                {
                    iconesDeMontant[i].sprite = SpriteDeMonnaie(liste[i].monnaie, pieces, jeton);
                    iconesDeMontant[i].color = liste[i].monnaie == UI2Monnaie.CristalBleu && jeton != null ? UI2Clair.Bleu : Color.white;
                }
                // A row item's width is icon + gap + text width, measured from the text just
                // assigned.
                largeurs[i] = l + jourDeLIcone * echelle + textesDeMontant[i].GetPreferredValues(textesDeMontant[i].text).x;
            }
            // Empile par 2 : une ligne par paire.
            for (int ligne = 0; ligne * 2 < Mathf.Min(n, creneaux); ligne++)
            {
                int p = ligne * 2;
                // q equals p on an odd last item, so a lone final amount is centred by itself.
                int q = Mathf.Min(p + 1, Mathf.Min(n, creneaux) - 1);
                // Starting x is half the row's total width to the left, which centres the row:
                // widths 50 and 40 with a 12 gap start at -51.
                float x = -(largeurs[p] + (q > p ? jourDesMontants * echelle + largeurs[q] : 0f)) * 0.5f;
                for (int k = p; k <= q; k++)
                {
                    float y = -ligne * net;
                    if (iconesDeMontant[k] != null) iconesDeMontant[k].rectTransform.anchoredPosition = new Vector2(x + l * 0.5f, y);
                    var txt = textesDeMontant[k].rectTransform;
                    // Left pivot so the text begins right after the icon regardless of its length.
                    txt.pivot = new Vector2(0f, 0.5f);
                    txt.anchoredPosition = new Vector2(x + l + jourDeLIcone * echelle, y);
                    txt.sizeDelta = new Vector2(largeurs[k] - l, txt.sizeDelta.y);
                    x += largeurs[k] + jourDesMontants * echelle;
                }
            }
        }

        // La pilule « RÉCLAMER » : jaune quand elle est mise en avant, éteinte hors ligne ; sa largeur suit le texte.
        void PeindreLaPilule(bool jaune, bool horsLigne, string langue)
        {
            if (motDePilule != null)
            {
                motDePilule.text = UI2Strings.Resolve("ui2_passe_k_reclamer", langue, "CLAIM");
                motDePilule.color = horsLigne ? UI2Clair.Passe.EncreEteinte : UI2Clair.Encre;
            }
            if (fondDePilule != null)
            {
                var preset = (!jaune || horsLigne) ? UI2Surface.Preset.Cream : UI2Surface.Preset.ActionBonus;
                // The preset is reapplied only on change, to avoid restyling on every paint.
                if (fondDePilule.preset != preset) fondDePilule.PoserLePreset(preset, true);
                var teinte = fondDePilule.GetComponent<Image>();
                if (teinte != null) teinte.color = (jaune && !horsLigne) ? Color.white : (horsLigne ? UI2Clair.Passe.PiluleEteinte : UI2Clair.Passe.PiluleCreme);
            }
            Allumer(lueurDePilule != null ? lueurDePilule.gameObject : null, jaune && !horsLigne);
            if (pilule != null)
            {
                pilule.interactable = !horsLigne;
                var rt = (RectTransform)pilule.transform;
                float texteLargeur = motDePilule != null ? motDePilule.GetPreferredValues(motDePilule.text).x : rt.sizeDelta.x;
                // Rounded up so the text never clips: a text 60.3 wide with 11 inset at scale 1
                // gives width 83.
                rt.sizeDelta = new Vector2(Mathf.Ceil(texteLargeur + 2f * retraitDePilule * echelle), hauteurDePilule);
            }
        }

        // Le halo : la couleur désignée, sinon un blanc dont l'opacité suit la lueur ; l'éclair de pose le blanchit.
        void PoserLeHalo(bool designe, bool survol)
        {
            haloDesigne = designe; haloSurvol = survol;
            if (halo == null) return;
            // The white glow peaks at 0.7 opacity when the glow is fully up.
            float alpha = 0.7f * lueurPosee;
            // The halo stays active while the flash is fading even with no hover or designation.
            bool allumee = designe || alpha > 0.001f || eclair > 0f;
            Allumer(halo.gameObject, allumee);
            if (!allumee) return;
            Color c = designe ? UI2Clair.Passe.HaloDesigne : new Color(1f, 1f, 1f, alpha);
            if (eclair > 0f)
            {
                c = Color.Lerp(c, Color.white, eclair);
                // The flash raises opacity to at least 0.95 of its strength so it is visible over
                // a faint glow.
                c.a = Mathf.Max(c.a, eclair * 0.95f);
            }
            halo.color = c;
        }

        public void Eclairer()
        {
            // A new flash restarts from full; stopping first repaints the halo without the old
            // flash.
            ArreterLEclair();
            // With animation off or motion disabled, no flash is shown at all.
            if (halo == null || !UI2Mouvement.Anime || UI2Motion.RegimeClair == UI2Motion.Regime.Desactive) return;
            eclair = 1f;
            PoserLeHalo(haloDesigne, haloSurvol);
            tweenDEclair = UI2Mouvement.Preparer(DOTween.To(() => eclair, v => { eclair = v; PoserLeHalo(haloDesigne, haloSurvol); }, 0f, 0.12f).SetEase(Ease.InQuad), gameObject);
        }
        void ArreterLEclair()
        {
            if (tweenDEclair != null && tweenDEclair.IsActive()) tweenDEclair.Kill(false);
            tweenDEclair = null;
            if (eclair > 0f) { eclair = 0f; PoserLeHalo(haloDesigne, haloSurvol); }
        }

        // Les MOUVEMENTS : la levée et la lueur vont vers leur cible (0,1 s en montée, 0,08 s en descente).
        void AllerALaLevee()
        {
            bool ouvert = UI2Motion.RegimeClair == UI2Motion.Regime.Complet;
            float cible = ouvert ? leveeVisee : 0f; // hors régime complet : jamais de levée
            // Retargeting to the same destination leaves the running tween alone, so repeated
            // paints do not restart it.
            if (tweenDeLevee != null && tweenDeLevee.IsActive() && Mathf.Abs(cibleDuTween - cible) < 0.001f)
                return; // le lever s'y rend déjà
            if (tweenDeLevee != null && tweenDeLevee.IsActive()) tweenDeLevee.Kill(false);
            tweenDeLevee = null;
            // Snaps instead of animating when already there, when animation is off, or outside
            // full motion mode.
            if (Mathf.Abs(leveePosee - cible) < 0.001f || !UI2Mouvement.Anime || !ouvert)
            {
                bool bouge = Mathf.Abs(leveePosee - cible) >= 0.001f;
                leveePosee = cible;
                PoserLaLevee();
                // Texts are repositioned only when the lift really moved, since they depend on the
                // box position.
                if (bouge) ReposerLesTextesDeLObjet(); // la levée déplace l'objet
                return;
            }
            bool monte = cible > leveePosee;
            cibleDuTween = cible;
            tweenDeLevee = UI2Mouvement.Preparer(DOTween.To(() => leveePosee, v => { leveePosee = v; PoserLaLevee(); }, cible, monte ? 0.1f : 0.08f)
                .SetEase(monte ? Ease.OutQuart : Ease.InQuad)
                .OnComplete(ReposerLesTextesDeLObjet), gameObject);
        }

        // La levée déplace la station : on repose le texte de l'objet une fois le mouvement fini.
        void ReposerLesTextesDeLObjet()
        {
            if (objet != null) UI2ReposDeTexte.Reposer(objet, "passe-levee");
        }

        void AllerALaLueur()
        {
            float cible = lueurVisee;
            if (tweenDeLueur != null && tweenDeLueur.IsActive() && Mathf.Abs(cibleDeLueur - cible) < 0.001f) return;
            if (tweenDeLueur != null && tweenDeLueur.IsActive()) tweenDeLueur.Kill(false);
            tweenDeLueur = null;
            if (Mathf.Abs(lueurPosee - cible) < 0.001f || !UI2Mouvement.Anime || UI2Motion.RegimeClair == UI2Motion.Regime.Desactive)
            {
                lueurPosee = cible;
                PoserLeHalo(haloDesigne, haloSurvol);
                return;
            }
            bool monte = cible > lueurPosee;
            cibleDeLueur = cible;
            tweenDeLueur = UI2Mouvement.Preparer(DOTween.To(() => lueurPosee, v => { lueurPosee = v; PoserLeHalo(haloDesigne, haloSurvol); }, cible, monte ? 0.1f : 0.08f)
                .SetEase(monte ? Ease.OutQuart : Ease.InQuad), gameObject);
        }
        void ArreterLaLueur(bool auCible)
        {
            if (tweenDeLueur != null && tweenDeLueur.IsActive()) tweenDeLueur.Kill(false);
            tweenDeLueur = null;
            // Stopping can either land on the target or drop the glow to zero.
            lueurPosee = auCible ? lueurVisee : 0f;
            PoserLeHalo(haloDesigne, haloSurvol);
        }

        /// <summary>Coupe les animations en cours : l'éclair tombe, la lueur et la levée se posent sur leur cible.</summary>
        public void ArreterLaLevee()
        {
            ArreterLEclair();
            ArreterLaLueur(true);
            if (tweenDeLevee == null || !tweenDeLevee.IsActive()) return;
            tweenDeLevee.Kill(false);
            tweenDeLevee = null;
            // A killed lift jumps to where it was heading, so no half-raised state remains.
            leveePosee = cibleDuTween;
            PoserLaLevee();
            ReposerLesTextesDeLObjet();
        }

        void PoserLaLevee()
        {
            if (levee == null) return;
            // The rest position is captured on the first lift, so layout changes made later to the
            // lift rect are not picked up.
            if (!basDeLeveeConnu) { basDeLevee = levee.anchoredPosition; basDeLeveeConnu = true; }
            // Full lift raises by 4 scaled units and grows the reward to 1.06 times.
            levee.anchoredPosition = basDeLevee + new Vector2(0f, 4f * echelle * leveePosee);
            if (objet != null) objet.localScale = Vector3.one * Mathf.Lerp(1f, 1.06f, leveePosee);
        }

        /// <summary>
        /// Tweens are killed on disable so none keeps writing to an inactive station; the lift
        /// value stays where it stopped.
        /// </summary>
        void OnDisable()
        {
            if (tweenDeLevee != null && tweenDeLevee.IsActive()) tweenDeLevee.Kill(false);
            tweenDeLevee = null;
            ArreterLEclair();
            if (tweenDeLueur != null && tweenDeLueur.IsActive()) tweenDeLueur.Kill(false);
            tweenDeLueur = null;
        }

        /// <summary>L'état neutre des stations vides (palier sans case / chargement) : plus d'objet, plus de montant.</summary>
        public void ViderLObjet()
        {
            signatureDeLObjet = null;
            if (tweenDeLevee != null && tweenDeLevee.IsActive()) tweenDeLevee.Kill(false);
            tweenDeLevee = null;
            ArreterLEclair();
            lueurVisee = 0f;
            ArreterLaLueur(false);
            // The lift is reset without animation so a reused station starts at rest.
            leveeVisee = leveePosee = 0f;
            PoserLaLevee();
            PorteUneMiniScene = false;
            if (vignette != null) UI2MiniScene.ViderSur(vignette);
            var r = art != null ? art.GetComponent<UI2ArtDeRecompense>() : null;
            if (r != null) r.Vider();
        }

        /// <summary>L'opacité de la station ; au-dessous de la moitié, elle ne reçoit plus les rayons ni les interactions.</summary>
        public void PoserLOpacite(float alpha)
        {
            if (groupe == null) return;
            groupe.alpha = alpha;
            // Exactly 0.5 already counts as inactive.
            bool actif = alpha > 0.5f;
            // Both flags are written together and only on change.
            if (groupe.blocksRaycasts != actif)
            {
                groupe.blocksRaycasts = actif;
                groupe.interactable = actif;
            }
        }

        static void Allumer(GameObject cible, bool actif) { if (cible != null && cible.activeSelf != actif) cible.SetActive(actif); }

        // ── Le pointage : les gestes passent par le Ruban, qui décide. ──
        void Awake() { if (pilule != null) pilule.onClick.AddListener(SurLeClicDeLaPilule); }
        void OnDestroy() { if (pilule != null) pilule.onClick.RemoveListener(SurLeClicDeLaPilule); }
        /// <summary>
        /// Only left clicks are forwarded, and not while the target is non-interactable.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) { if (ruban != null && eventData.button == PointerEventData.InputButton.Left && (cible == null || cible.interactable)) ruban.SurLeGesteDUneStation(this, UI2RubanDuPasse.Geste.Station); }
        void SurLeClicDeLaPilule() { if (ruban != null) ruban.SurLeGesteDUneStation(this, UI2RubanDuPasse.Geste.Pilule); }
        /// <summary>
        /// The hover flag is set before notifying the track, which may repaint using it.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData) { survolee = true; if (ruban != null) ruban.SurLeSurvol(this, true); }
        public void OnPointerExit(PointerEventData eventData) { survolee = false; if (ruban != null) ruban.SurLeSurvol(this, false); }
        // EstSousUnHubCache : une station sous un hub caché n'annonce pas son focus.
        public void OnSelect(BaseEventData eventData) { if (!UI2MenuBase.EstSousUnHubCache(this) && ruban != null) ruban.SurLeFocus(this, true); }
        public void OnDeselect(BaseEventData eventData)
        {
            if (!UI2MenuBase.EstSousUnHubCache(this) && ruban != null) ruban.SurLeFocus(this, false);
        }
        /// <summary>
        /// The event is consumed only when the track handles the move, letting default navigation
        /// proceed otherwise.
        /// </summary>
        public void OnMove(AxisEventData eventData) { if (ruban != null && ruban.SurLeDeplacement(this, eventData.moveDir)) eventData.Use(); }
        public void OnSubmit(BaseEventData eventData) { if (ruban != null) { ruban.SurLeGesteDUneStation(this, UI2RubanDuPasse.Geste.Validation); eventData.Use(); } }
    }
}
