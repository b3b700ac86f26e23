// Ecran « Profil » et courrier de récompenses.
//   - L'arène affichée est la carte résolue de la partie, jamais le nom de l'historique.
//   - Le titre d'une récompense se résout d'un seul code, `termeTitre` (ADR 0088, optionnel) : tant que le dictionnaire
//     courant ne livre pas ce code, la ligne verse dans le repli que le serveur nomme lui-même.
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.Replays;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed class UI2LigneHistorique : MonoBehaviour
    {
        public Image fond;
        public Image pastilleMode;
        public Image emblemeMode;            // l'emblème porté, selon le mode de la partie
        public TextMeshProUGUI libelleMode;
        public TextMeshProUGUI nomDArene;
        public TextMeshProUGUI resultat;
        public TextMeshProUGUI date;
        public bool clair;                   // la ligne se lit en tenue clair (UI2-13 §4.4, §4.6)
        public const string OrdinalSansGlypheTag = "UI2_ORDINAL_SANS_GLYPHE";       // la police retenue ne sait pas dessiner le suffixe ordinal, repli exposé au sélecteur
        public string ReplayHistoryId { get; private set; }        // l'identifiant de l'enregistrement, nul pour une ligne synthétique de profil
        public bool ReplayDisponible => UI2ReplayHistoryEntry.CanOpen(ReplayHistoryId);

        public bool OuvrirReplay()
        {
            // la case du replay : la ligne devient une entrée, ouverte après le même contrôle que la salle d'historique
            return UI2ReplayHistoryEntry.TryOpen(ReplayHistoryId);
        }

        public void Montrer(UI2Profil.EntreeDHistorique entree, int index, string langue,
            Sprite emblemeFfa, Sprite emblemeSquads)
        {
            var p = UI2Palette.Current;
            // The replay identifier is replaced on each call, so a reused row never opens the
            // previous entry's replay.
            ReplayHistoryId = entree.historyId;
            bool ffa = entree.mode == UI2Profil.ModeDePartie.FreeForAll;
            if (libelleMode != null) libelleMode.text = UI2Strings.Resolve(ffa ? "ui2_profil_ffa" : "ui2_profil_squads", langue, ffa ? "FREE-FOR-ALL" : "SQUADS");
            if (nomDArene != null) UI2Handle.PoserLeTexteDAutrui(nomDArene, entree.mapName);
            if (pastilleMode != null) pastilleMode.color = ffa ? p.teamCoralVif : p.teamFernVif;
            if (emblemeMode != null)
            {
                emblemeMode.sprite = ffa ? emblemeFfa : emblemeSquads;
                emblemeMode.color = ffa ? Color.white : p.teamFernVif;
            }
            if (resultat != null)
            {
                resultat.text = TexteDeResultat(entree, langue, resultat);
                if (clair)
                {
                    // le résultat d'un Top 1 ou d'un Squad Win se lit sur une cantine pâle (UI2-13 §4.4)
                    var cantine = resultat.transform.parent != null ? resultat.transform.parent.GetComponent<Image>() : null;
                    if (cantine != null)
                    {
                        bool gain = entree.resultat == UI2Profil.ResultatDePartie.Top1
                            || entree.resultat == UI2Profil.ResultatDePartie.SquadWin;
                        // Every other result resets the container to white, so a reused row does
                        // not keep a previous win's pale tint.
                        cantine.color = gain ? UI2Clair.SuccesPale : Color.white;
                    }
                }
                else resultat.color = CouleurDeResultat(entree, p);
            }
            if (date != null) date.text = UI2Dates.Jour(entree.occurredAt, langue); // la date officielle du modèle (T-13)
            // Odd indices get the background and even ones do not, so the first row is always
            // plain.
            if (fond != null) fond.enabled = index % 2 == 1;                         // une ligne sur deux
            // The compact layout is applied after the content is set and on every call, so its
            // sizes follow the current scale.
            if (UI2VarianteCompacte.EstUneVariante(this)) PoserEnCompact();
        }

        // La rangée en colonne étroite (UI2-13 §4.4) : les repères de la maquette sont convertis en pixels courants ;
        // le résultat et le mode sur la première ligne, l'arène et la date sur la seconde.
        void PoserEnCompact()
        {
            var rect = (RectTransform)transform;
            var canvas = GetComponentInParent<Canvas>();
            // The row's world scale divided by the canvas's world scale gives the row's scale
            // inside the canvas; design pixels are divided by it so the row keeps its mock-up size
            // on screen.
            float reference = canvas != null ? Mathf.Abs(transform.lossyScale.x /
                canvas.transform.lossyScale.x) : 1f;
            // The floor of 0.01 keeps the divisions below finite when the row or canvas is scaled
            // to zero; with no canvas the mock-up values are used as they stand.
            reference = Mathf.Max(reference, 0.01f);
            const float HauteurCompacte = 72f;
            // For example, at a relative scale of 0.5 the 72-pixel mock-up height becomes a
            // 144-unit row.
            float hauteurPg = HauteurCompacte / reference;
            var groupe = GetComponent<HorizontalLayoutGroup>();
            // The layout group would otherwise move the children back and undo the absolute
            // anchors set below.
            if (groupe != null) groupe.enabled = false;            // la disposition en deux colonnes prend le relais
            var dimension = GetComponent<LayoutElement>();
            if (dimension == null) dimension = gameObject.AddComponent<LayoutElement>();
            // Both layout hints and the rect are set, so a parent layout and the rect itself agree
            // on the height.
            dimension.minHeight = dimension.preferredHeight = hauteurPg;
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, hauteurPg);
            float bord = UI2Clair.ProfilCollection.HistoriqueRetrait.x / reference;       // un retrait égal à gauche et à droite
            float milieu = UI2Clair.ProfilCollection.HistoriqueRetrait.y / reference; // l'espacement vertical
            float hauteurDeLigne = 28f / reference; // la hauteur d'une ligne de texte compacte
            // The width is read after the height change; both columns are fractions of it (60 % on
            // the left, 40 % on the right), each minus the side margin.
            float largeur = rect.rect.width;
            PoserTexteCompact(libelleMode, new Vector2(0.4f, 1f), new Vector2(0f, -milieu),
                new Vector2(largeur * 0.60f - bord, hauteurDeLigne), reference, false);
            PoserTexteCompact(nomDArene, new Vector2(0f, 1f), new Vector2(bord, -(milieu + hauteurDeLigne)),
                new Vector2(largeur * 0.60f - bord, hauteurDeLigne), reference, false);
            PoserTexteCompact(date, new Vector2(1f, 1f), new Vector2(-bord, -(milieu + hauteurDeLigne)),
                new Vector2(largeur * 0.40f - bord, hauteurDeLigne), reference, true);
            if (resultat != null)
            {
                var cantine = resultat.transform.parent as RectTransform;
                // The result is only repositioned when it sits in its own container; if its parent
                // is the row itself, moving that rect would move the whole row.
                if (cantine != null && cantine != rect)
                {
                    cantine.anchorMin = cantine.anchorMax = new Vector2(0f, 1f);
                    cantine.pivot = new Vector2(0f, 1f);
                    cantine.anchoredPosition = new Vector2(bord, -milieu);
                    cantine.sizeDelta = new Vector2(largeur * 0.36f, hauteurDeLigne);
                }
                // la ligne de résultat demeure dans une colonne étroite, d'une taille qui n'y déborde pas
                resultat.fontSize = 17f / reference;
            }
        }

        static void PoserTexteCompact(TextMeshProUGUI texte, Vector2 ancre, Vector2 position,
            Vector2 taille, float echelle, bool droite)
        {
            if (texte == null) return;
            var rect = texte.rectTransform;
            rect.anchorMin = rect.anchorMax = ancre;
            rect.pivot = new Vector2(droite ? 1f : 0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = taille;
            texte.fontSize = 17f / echelle;
            texte.alignment = droite ? TextAlignmentOptions.Right : TextAlignmentOptions.Left;
        }

        public static string TexteDeResultat(UI2Profil.EntreeDHistorique entree, string langue) =>
            TexteDeResultat(entree, langue, null);
        public static string TexteDeResultat(UI2Profil.EntreeDHistorique entree, string langue, TMP_Text cible)
        {
            switch (entree.resultat)
            {
                case UI2Profil.ResultatDePartie.Top1: return UI2Strings.Resolve("ui2_profil_resultat_top1", langue, "TOP 1");
                case UI2Profil.ResultatDePartie.SquadWin: return UI2Strings.Resolve("ui2_profil_resultat_squad", langue, "SQUAD WIN");
                default: return Ordinal(entree.placement, langue, cible);
            }
        }
        static Color CouleurDeResultat(UI2Profil.EntreeDHistorique entree, UI2Palette p)
        {
            switch (entree.resultat)
            {
                case UI2Profil.ResultatDePartie.Top1: return p.goldBright;
                case UI2Profil.ResultatDePartie.SquadWin: return p.teamFernVif;
                default: return p.goldText;                          // un rang honorable reste doré
            }
        }

        // le rang en ordinal : « 5TH » en anglais, « 5ᵉ » en français
        public static string Ordinal(int rang, string langue) => Ordinal(rang, langue, null);

        // la marque ᵉ n'est employée que si la police de la cible la sait dessiner, sinon le suffixe ordinal ASCII
        // (`6e`) est conservé et l'écart journalisé ; la résolution sans cible n'exige aucune police.
        public static string Ordinal(int rang, string langue, TMP_Text cible)
        {
            // A zero or negative placement yields an empty string rather than "0TH", so an entry
            // with no rank shows a blank result.
            if (rang <= 0) return string.Empty;
            string chiffres = rang.ToString(CultureInfo.InvariantCulture);
            if (UI2Strings.IsFrenchLanguageCode(langue))
            {
                // Rank 1 takes a longer marker than every other rank, and the ASCII fallback below
                // mirrors that with "er" against "e".
                string marque = rang == 1 ? "\u1D49\u02B3" : "\u1D49";
                if (SaitDessiner(cible, marque)) return chiffres + marque;
                // The warning is only logged when a real target was given; the text-only overloads
                // never log, because with no target there is no font to check.
                if (cible != null) Debug.LogWarning($"[BBBUI2] {OrdinalSansGlypheTag} police={(cible.font == null ? "(nulle)" : cible.font.name)} suffixe={marque} consequence=repli-ascii");
                return chiffres + (rang == 1 ? "er" : "e");
            }
            // forme anglaise uniquement
            int ds = rang % 100;
            if (ds >= 11 && ds <= 13) return chiffres + "TH";
            switch (rang % 10)
            {
                case 1: return chiffres + "ST";
                case 2: return chiffres + "ND";
                case 3: return chiffres + "RD";
                default: return chiffres + "TH";
            }
        }

        // la police racine de la cible, puis les replis du réglage global du projet ; sans cible ni police, aucun
        // écart n'est supposé
        public static bool SaitDessiner(TMP_Text cible, string texte)
        {
            // A null target, a missing font or empty text counts as drawable, so callers without a
            // font always get the marked form.
            if (cible == null || string.IsNullOrEmpty(texte)) return true;
            var racine = cible.font;
            if (racine == null) return true;
            for (int i = 0; i < texte.Length; i++)
                if (!racine.HasCharacter(texte[i], true, true) && !DansUnRepli(TMP_Settings.fallbackFontAssets, texte[i]))
                    return false;
            return true;
        }
        static bool DansUnRepli(List<TMP_FontAsset> replis, char caractere)
        {
            if (replis == null) return false;
            for (int i = 0; i < replis.Count; i++)
                if (replis[i] != null && replis[i].HasCharacter(caractere, true, true)) return true;
            return false;
        }
    }

    public sealed class UI2LigneLivraison : MonoBehaviour
    {
        public Image vignette;                                 // la vignette statique de la nature : vignette de creature, tas d'or (repli)
        public UI2CosmeticThumbnailView scene;                 // la scène 3D du courrier : inactive pour un support statique
        public TextMeshProUGUI titre;                          // le terme résolu du serveur, replié sur le texte par défaut
        public TextMeshProUGUI valeur;                         // un chiffre seulement au singulier : « 1 élu », jamais « 1 élus »
        public UI2ButtonStyle boutonReclamer;                  // « Récupérer » tant que la livraison attend
        public GameObject marqueurPris;                        // le marqueur « pris » quand la livraison a été réclamée
        public Sprite tasOrCuit;                               // le repli d'or
        public Sprite[] iconesDeNature;                        // index = NatureDeValeur croissant ; case vide ou absente = vignette de repli

        public void Montrer(UI2Social.Livraison livraison, string langue)
        {
            bool prise = UI2Social.EstLivree(livraison);
            if (titre != null)
            {
                string terme = UI2Strings.Resolve(livraison.termeTitre, langue, livraison.repliTitre);
                // Without a sender the resolved term is shown as it stands; with one, the term is
                // used as a format string whose {0} takes the sender.
                titre.text = string.IsNullOrEmpty(livraison.expediteur) ? terme : string.Format(terme, livraison.expediteur);
            }
            if (valeur != null) valeur.text = TexteDeValeurRendue(livraison, langue);
            if (boutonReclamer != null)
            {
                // A claimed delivery hides the button entirely, while an unclaimed one that cannot
                // be drawn keeps the button visible but unusable.
                boutonReclamer.gameObject.SetActive(!prise);
                boutonReclamer.SetUsable(SaitRendre(livraison));
            }
            if (marqueurPris != null) marqueurPris.SetActive(prise);   // le marqueur est le seul état de la ligne réclamée
            PoserLaVignette(livraison, prise);
        }

        void PoserLaVignette(UI2Social.Livraison livraison, bool prise)
        {
            bool cosmetique = livraison.support == UI2Progression.Support.Cosmetique3D;
            if (scene != null)
            {
                // la scène 3D du courrier, pour un support cosmétique
                scene.gameObject.SetActive(cosmetique);
                // The 3D scene is only filled when the cosmetic reference resolves; otherwise it
                // stays active with whatever it already showed.
                if (cosmetique && UI2Stubs.TryGetCosmetique(livraison.reference, out var apercu)) scene.Poser(apercu.cle, apercu.chapeau);
            }
            // The scene is handled before this early return, so a row without a static thumbnail
            // still shows its 3D preview.
            if (vignette == null) return;          // une scène distincte peut exister sans vignette statique
            vignette.gameObject.SetActive(!cosmetique);
            if (cosmetique) return;
            // la vignette seulement quand la nature a la sienne : aucune icône hors index
            var sprite = IconeDe(livraison.nature);
            vignette.sprite = sprite;
            // The image is disabled rather than left with an empty sprite, so a nature without an
            // icon shows nothing instead of a blank block.
            vignette.enabled = sprite != null;
            // A claimed delivery dims its thumbnail to grey; an unclaimed one is reset to white so
            // reused rows lose the dimming.
            vignette.color = prise ? new Color(0.42f, 0.42f, 0.42f, 1f) : Color.white;
        }

        // l'icône de la nature, par son index
        public Sprite IconeDe(UI2Progression.NatureDeValeur nature)
        {
            var sprite = UI2LeaderboardRow.PieceCuite(iconesDeNature, (int)nature);
            if (sprite != null) return sprite;
            // le repli d'or, mais pour l'or seulement : une icône absente des autres natures reste absente
            return nature == UI2Progression.NatureDeValeur.Or ? tasOrCuit : null;
        }

        public bool SaitRendre(UI2Social.Livraison livraison)
        {
            // Cosmetic 3D support counts as drawable whatever its nature's icon, since the preview
            // replaces the thumbnail.
            if (livraison.support == UI2Progression.Support.Cosmetique3D) return true;     // le support cosmétique se rend en 3D
            return IconeDe(livraison.nature) != null;                                      // la nature a son image
        }

        // une livraison qui ne se rend pas montre la raison de l'incapacité (M-72).
        public string TexteDeValeurRendue(UI2Social.Livraison livraison, string langue)
        {
            // The capability reason replaces the amount text whenever the row cannot be drawn, so
            // the value never describes something the row cannot show.
            if (!SaitRendre(livraison)) return UI2Capabilities.ReasonText("reward_kind_unsupported");
            return TexteDeValeur(livraison, langue);
        }

        public static string TexteDeValeur(UI2Social.Livraison livraison, string langue)
        {
            switch (livraison.nature)
            {
                case UI2Progression.NatureDeValeur.Or:
                    // The singular or plural key is chosen from the quantity and language, and the
                    // number itself is formatted separately and inserted at {0}.
                    return string.Format(UI2Strings.AuSingulier(livraison.quantite, langue)
                        ? UI2Strings.Resolve("ui2_courrier_or_un", langue, "{0} gold")
                        : UI2Strings.Resolve("ui2_courrier_or", langue, "{0} gold"), UI2HubScreen.Nombre(livraison.quantite));
                case UI2Progression.NatureDeValeur.CristalViolet:
                    return string.Format(UI2Strings.AuSingulier(livraison.quantite, langue)
                        ? UI2Strings.Resolve("ui2_courrier_cristaux_un", langue, "{0} crystal")
                        : UI2Strings.Resolve("ui2_courrier_cristaux", langue, "{0} crystals"), UI2HubScreen.Nombre(livraison.quantite));
                case UI2Progression.NatureDeValeur.JetonDeCreation:
                    return string.Format(UI2Strings.AuSingulier(livraison.quantite, langue)
                        ? UI2Strings.Resolve("ui2_courrier_jetons_un", langue, "{0} creation token")
                        : UI2Strings.Resolve("ui2_courrier_jetons", langue, "{0} creation tokens"), UI2HubScreen.Nombre(livraison.quantite));
                case UI2Progression.NatureDeValeur.XpDeSaison:
                    // Season XP has a single key with no singular form.
                    return string.Format(UI2Strings.Resolve("ui2_courrier_xp", langue, "{0} season XP"), UI2HubScreen.Nombre(livraison.quantite));
                case UI2Progression.NatureDeValeur.Cosmetique:
                    {
                        // ADR 0130 : la référence d'une cosmétique donne son nom
                        var nom = UI2Stubs.NomDuCosmetique(livraison.reference);
                        // An unknown cosmetic reference or an empty name shows the unsupported
                        // reason instead of a blank label.
                        return string.IsNullOrEmpty(nom)
                            ? UI2Capabilities.ReasonText("reward_kind_unsupported") : nom;
                    }
                case UI2Progression.NatureDeValeur.Creature:
                    // la référence d'une livraison de création est le nom de la créature livrée (ADR 0131)
                    return string.IsNullOrEmpty(livraison.reference)
                        ? UI2Capabilities.ReasonText("reward_kind_unsupported") : livraison.reference;
                // Any nature not listed here, including new values, shows the unsupported reason.
                default: return UI2Capabilities.ReasonText("reward_kind_unsupported");
            }
        }
    }
}
