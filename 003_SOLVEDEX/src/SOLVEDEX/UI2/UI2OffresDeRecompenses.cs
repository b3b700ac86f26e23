using System;
using SOLVEDEX.Recompenses;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les règles d'affichage d'une offre de récompense dans la boutique : clé de contenu,
    /// forme, titre, description et dessin.
    ///
    /// Ce qui s'affiche se dit dans la langue du joueur. Le compte est consulté d'abord,
    /// le catalogue ensuite.
    /// </summary>
    public static class UI2OffresDeRecompenses
    {
        public const string SuffixeDHote = "_ArtRecompense";

        public static bool EstUneOffre(UI2Boutique.Article article)
        {
            return article.nature == UI2Boutique.NatureDArticle.Recompense
                || article.nature == UI2Boutique.NatureDArticle.PieceDeStudio;
        }

        public static bool EstUnePieceDeStudio(UI2Boutique.Article article)
        {
            return article.nature == UI2Boutique.NatureDArticle.PieceDeStudio;
        }

        /// <summary>
        /// La clé de contenu que présente l'article.
        ///
        /// <see cref="UI2Boutique.Article.cleDeContenu"/> d'abord, la clé du compte
        /// ensuite, puis celle du catalogue, et à défaut la référence de l'article.
        /// </summary>
        public static string CleDe(UI2Boutique.Article article)
        {
            // Studio pieces and articles without a reference never have a content key; the empty
            // string tells callers so.
            if (EstUnePieceDeStudio(article) || string.IsNullOrEmpty(article.reference))
            {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(article.cleDeContenu))
            {
                return article.cleDeContenu;
            }
            UI2RecompensesDuCompte.Objet o;
            if (UI2RecompensesDuCompte.TryObjet(article.reference, out o)
                && !string.IsNullOrEmpty(o.cle))
            {
                return o.cle;
            }
            UI2CatalogueDesRecompenses.Article a;
            if (UI2CatalogueDesRecompenses.TryArticle(article.reference, out a)
                && !string.IsNullOrEmpty(a.cle))
            {
                return a.cle;
            }
            // As a last resort the reference itself stands in as the key, so the result is never
            // empty for a non-studio article that has a reference.
            return article.reference;
        }

        /// <summary>
        /// L'identifiant de dessin que porte l'article.
        ///
        /// Celui du compte, puis celui du catalogue. Rien n'est inventé : sans forme,
        /// une chaîne vide.
        /// </summary>
        public static string FormeDe(UI2Boutique.Article article)
        {
            UI2RecompensesDuCompte.Objet o;
            if (UI2RecompensesDuCompte.TryObjet(article.reference, out o) && !string.IsNullOrEmpty(o.forme))
            {
                return o.forme;
            }
            UI2CatalogueDesRecompenses.Article a;
            // A null catalogue shape gives an empty string, while an empty one is returned as is;
            // either way the caller gets a non-null string.
            if (!UI2CatalogueDesRecompenses.TryArticle(article.reference, out a) || a.forme == null)
            {
                return string.Empty;
            }
            return a.forme;
        }

        /// <summary>
        /// L'article sous forme d'une entrée de la carte partagée.
        /// </summary>
        public static UI2EditeurDeCarte.Entree Entree(UI2Boutique.Article article)
        {
            bool anime = false;
            UI2CatalogueDesRecompenses.Article a;
            if (UI2CatalogueDesRecompenses.TryArticle(article.reference, out a))
            {
                anime = a.anime;
            }
            return new UI2EditeurDeCarte.Entree
            {
                id = article.reference,
                kind = article.familleDeRecompense,
                cle = CleDe(article),
                rang = article.rarete,
                possede = UI2Boutique.EstPossede(article),
                achetable = true,
                anime = anime,
                forme = FormeDe(article),
                prixCredits = article.prix,
                prixBaps = article.prixBaps,
            };
        }

        /// <summary>
        /// Le titre de l'article.
        ///
        /// Une pièce de studio se nomme d'après ses propres fichiers. Le contenu se dit
        /// sinon par la carte partagée, dans la langue du joueur. A défaut, le repli de
        /// l'article ou sa référence.
        /// </summary>
        public static string Nom(UI2Boutique.Article article, string langue)
        {
            // The fallback is computed once and used by both branches; with no repli and a null
            // reference it is the empty string.
            string repli = !string.IsNullOrEmpty(article.repli) ? article.repli : (article.reference ?? string.Empty);
            if (EstUnePieceDeStudio(article))
            {
                string id = article.reference;
                // The delegate runs only when the served titles give nothing for the language; id
                // and repli are captured for that later call.
                return UI2TextesServis.Resoudre(article.titres, langue, delegate
                {
                    UI2PiecesDeStudio.Piece piece;
                    if (UI2PiecesDeStudio.TryTrouver(id, out piece))
                    {
                        string nom = piece.Nom(langue);
                        if (!string.IsNullOrEmpty(nom))
                        {
                            return nom;
                        }
                    }
                    return repli;
                });
            }
            UI2EditeurDeCarte.Entree e = Entree(article);
            string trouve = UI2EditeurDeCarte.Nom(e, langue);
            // A name equal to the content key means the shared card found no translated text and
            // gave back the key, so the fallback is used instead.
            if (!string.IsNullOrEmpty(trouve) && !string.Equals(trouve, e.cle, StringComparison.Ordinal))
            {
                return trouve;
            }
            return repli;
        }

        /// <summary>
        /// Ce qui se promet de la récompense, dit dans la langue du joueur.
        /// </summary>
        public static string Description(UI2Boutique.Article article, string langue)
        {
            if (EstUnePieceDeStudio(article))
            {
                return UI2Strings.Resolve("ui2_boutique_description_studio", langue,
                    "A studio accessory for your creature.");
            }
            // With no translation the description is empty rather than showing the term.
            return UI2Strings.Resolve(TermeDeDescription(article.familleDeRecompense,
                CleDe(article)), langue, string.Empty);
        }

        /// <summary>
        /// <see cref="TermeDeDescription(string)"/> en tenant compte de ce qu'est la récompense
        /// elle-même.
        ///
        /// La famille <c>boomerang</c> recouvre le frisbee et les traînées des disques : une
        /// clé de contenu qui n'est pas un skin de disque reçoit le terme de la traînée.
        /// </summary>
        public static string TermeDeDescription(string kind, string cleDeContenu)
        {
            // This check must come before the one-argument lookup, which would give every
            // boomerang the frisbee text.
            if (kind == "boomerang"
                && !string.IsNullOrEmpty(cleDeContenu)
                && !DisqueDeSkin.EstUnSkinDeDisque(cleDeContenu))
            {
                return "ui2_boutique_description_trainee_disque";
            }
            return TermeDeDescription(kind);
        }

        public static string TermeDeDescription(string kind)
        {
            if (kind == "icon")
            {
                return "ui2_boutique_description_icone";
            }
            if (kind == "frame")
            {
                return "ui2_boutique_description_cadre";
            }
            if (kind == "banner")
            {
                return "ui2_boutique_description_banniere";
            }
            if (kind == "title")
            {
                return "ui2_boutique_description_titre";
            }
            if (kind == "medal")
            {
                return "ui2_boutique_description_medaille";
            }
            if (kind == "emote")
            {
                return "ui2_boutique_description_emote";
            }
            if (kind == "boomerang")
            {
                return "ui2_boutique_description_frisbee";
            }
            if (kind == "aura")
            {
                return "ui2_boutique_description_aura";
            }
            if (kind == "dash_trail")
            {
                return "ui2_boutique_description_trainee";
            }
            if (kind == "spawn_effect")
            {
                return "ui2_boutique_description_apparition";
            }
            if (kind == "victory_effect")
            {
                return "ui2_boutique_description_victoire";
            }
            if (kind == "palette")
            {
                return "ui2_boutique_description_palette";
            }
            if (kind == "faceplate")
            {
                return "ui2_boutique_description_visage";
            }
            // Any unknown family, null included, gets the generic cosmetic text.
            return "ui2_boutique_description_cosmetique";
        }

        /// <summary>
        /// Si la récompense se voit sur la créature du joueur : emote, palette ou effet en partie.
        /// </summary>
        public static bool SeJoueSurLaCreature(string kind)
        {
            if (kind == "emote" || kind == "palette")
            {
                return true;
            }
            return RecompenseFamilles.EstUnEffetEnPartie(kind);
        }

        /// <summary>
        /// L'entrée de la carte partagée qui dessine l'objet que porte un identifiant.
        ///
        /// Les identifiants de studio en sont exclus. Le compte est consulté d'abord,
        /// le catalogue ensuite.
        /// </summary>
        public static bool TryEntreeDIdentite(string id, out UI2EditeurDeCarte.Entree e)
        {
            e = null;
            // Studio identifiers are turned away here so they go through TryPieceDeStudio and the
            // studio files instead.
            if (string.IsNullOrEmpty(id) || UI2CreationsServies.IdentifiantRecevable(id))
            {
                return false;
            }
            UI2RecompensesDuCompte.Objet o;
            if (UI2RecompensesDuCompte.TryObjet(id, out o))
            {
                e = new UI2EditeurDeCarte.Entree
                {
                    id = o.id,
                    kind = o.kind,
                    cle = o.cle,
                    rang = UI2RaretesDeRecompenses.RangDeLaLettre(o.rarete),
                    possede = true,
                    forme = o.forme,
                    anime = o.anime,
                    source = o.source,
                };
                return true;
            }
            UI2CatalogueDesRecompenses.Article a;
            if (UI2CatalogueDesRecompenses.TryArticle(id, out a))
            {
                e = new UI2EditeurDeCarte.Entree
                {
                    id = a.id,
                    kind = a.kind,
                    cle = a.cle,
                    rang = UI2RaretesDeRecompenses.RangDeLaLettre(a.rarete),
                    forme = a.forme,
                    anime = a.anime,
                    nonAchetable = a.nonAchetable,
                };
                return true;
            }
            return false;
        }

        /// <summary>
        /// Que l'identifiant désigne une pièce de studio, et de quel rang.
        /// </summary>
        public static bool TryPieceDeStudio(string id, out string emplacement, out int rang)
        {
            emplacement = string.Empty;
            rang = 0;
            // An identifier that passes the studio check is a studio piece even when no file holds
            // it; the slot then stays empty and the rank stays 0.
            if (!UI2CreationsServies.IdentifiantRecevable(id))
            {
                return false;
            }
            UI2PiecesDeStudio.Piece piece;
            if (UI2PiecesDeStudio.TryTrouver(id, out piece))
            {
                emplacement = piece.emplacement;
                rang = UI2RaretesDeRecompenses.RangDeLaLettre(piece.rarete);
            }
            return true;
        }

        /// <summary>
        /// Le titre que porte un identifiant, dit dans la langue du joueur.
        ///
        /// Une pièce de studio se résout d'après ses propres fichiers. A défaut de titre,
        /// le repli, puis l'identifiant.
        /// </summary>
        public static string NomDIdentite(string id, string langue, string repli)
        {
            if (string.IsNullOrEmpty(id))
            {
                return repli ?? string.Empty;
            }
            UI2EditeurDeCarte.Entree e;
            if (UI2CreationsServies.IdentifiantRecevable(id))
            {
                UI2PiecesDeStudio.Piece piece;
                string nom = UI2PiecesDeStudio.TryTrouver(id, out piece) ? piece.Nom(langue) : null;
                // A studio piece without a name falls back to repli and then to the identifier;
                // here an empty repli is returned as is, unlike the final line.
                return string.IsNullOrEmpty(nom) ? (repli ?? id) : nom;
            }
            if (TryEntreeDIdentite(id, out e))
            {
                string nom = UI2EditeurDeCarte.Nom(e, langue);
                // As in Nom, a returned name that equals the content key counts as no name.
                if (!string.IsNullOrEmpty(nom) && !string.Equals(nom, e.cle, StringComparison.Ordinal))
                {
                    return nom;
                }
            }
            // Unlike the studio branch, an empty repli also gives way to the identifier.
            return string.IsNullOrEmpty(repli) ? id : repli;
        }

        /// <summary>
        /// La famille de récompense a-t-elle sa place dans la carte partagée ?
        /// </summary>
        public static bool EstUnObjetDeLaCarte(string kind)
        {
            // Comparison is by exact string, so case and spelling must match the shared card's
            // families.
            return Array.IndexOf(UI2EditeurDeCarte.Familles, kind) >= 0;
        }

        /// <summary>
        /// Pose le dessin de récompense sur un hôte placé à côté de l'image, aux mêmes
        /// ancres et dimensions qu'elle.
        /// </summary>
        public static UI2ArtDeRecompense PoserLArtSur(Graphic place, UI2Boutique.Article article,
            TMP_FontAsset police, string langue)
        {
            RectTransform hote = HoteSur(place, true);
            if (hote == null)
            {
                return null;
            }
            // Assurer reuses the art component already on the host or adds one, so posing again on
            // the same image does not stack components.
            UI2ArtDeRecompense art = UI2ArtDeRecompense.Assurer(hote, police);
            if (EstUnePieceDeStudio(article))
            {
                art.PoserUnePieceDeStudio(article.reference, article.familleDeRecompense, article.rarete);
            }
            else
            {
                UI2EditeurDeCarte.Entree entree = Entree(article);
                art.Poser(entree.kind, entree.cle, entree.forme, entree.rang, false,
                    UI2CartesDeJoueurs.Locale, 0f, langue);
            }
            return art;
        }

        /// <summary>
        /// Eteint le dessin, s'il a été posé.
        /// </summary>
        public static void EteindreLArtSur(Graphic place)
        {
            RectTransform hote = HoteSur(place, false);
            if (hote == null)
            {
                return;
            }
            UI2ArtDeRecompense art = hote.GetComponent<UI2ArtDeRecompense>();
            if (art != null)
            {
                art.Vider();
            }
            // Only the active flag is changed; the host stays in the hierarchy and is found again
            // by name on the next pose.
            if (hote.gameObject.activeSelf)
            {
                hote.gameObject.SetActive(false);
            }
        }

        public static RectTransform HoteSur(Graphic place, bool creer)
        {
            if (place == null || place.transform.parent == null)
            {
                return null;
            }
            RectTransform image = place.rectTransform;
            Transform parent = image.parent;
            // The host is found by name among the image's siblings, so each image gets at most one
            // host, e.g. "Portrait" becomes "Portrait_ArtRecompense". Renaming the image after the
            // host exists orphans the old host.
            string nom = image.name + SuffixeDHote;
            RectTransform hote = parent.Find(nom) as RectTransform;
            if (hote == null)
            {
                if (!creer)
                {
                    return null;
                }
                hote = new GameObject(nom, typeof(RectTransform)).transform as RectTransform;
                // The host takes the image's layer so the same cameras and raycasters see both.
                hote.gameObject.layer = place.gameObject.layer;
                // worldPositionStays is false so the host keeps its local values under the parent
                // instead of being offset to hold its world position.
                hote.SetParent(parent, false);
            }
            // A lookup without creation returns the host as found, leaving its place, layout and
            // active state untouched so that clearing never moves or relaxes it.
            if (!creer)
            {
                return hote;
            }
            // The host goes right after the image among its siblings so it draws on top of it;
            // Mathf.Min keeps the index valid when the image is last, e.g. 5 children with the
            // image at index 4 gives min(4, 5) = 4.
            hote.SetSiblingIndex(Mathf.Min(parent.childCount - 1, image.GetSiblingIndex() + 1));
            hote.anchorMin = image.anchorMin;
            hote.anchorMax = image.anchorMax;
            hote.pivot = image.pivot;
            hote.sizeDelta = image.sizeDelta;
            hote.anchoredPosition = image.anchoredPosition;
            // The scale is reset to one and not copied, so the art always has the image's anchors
            // and size at unit scale.
            hote.localScale = Vector3.one;
            if (!hote.gameObject.activeSelf)
            {
                hote.gameObject.SetActive(true);
            }
            return hote;
        }

        /// <summary>
        /// Met la créature dans la zone « ZoneVitrine » de la carte verticale.
        ///
        /// La greffe ne se tente qu'une fois ; sa hauteur se mesure au-dessus du bas de la
        /// zone, et rien n'est greffé si elle ne dépasse pas un point.
        /// </summary>
        public static void PoserLaCreatureDansLaCarte(UI2CarteVerticale carte, ref UI2CreatureStage greffe,
            ref bool tentee, string creature)
        {
            if (carte == null || string.IsNullOrEmpty(creature))
            {
                return;
            }
            RectTransform fenetre = carte.transform as RectTransform;
            RectTransform zone = fenetre.Find("ZoneVitrine") as RectTransform;
            // The graft is tried only once per card: tentee is set before measuring, so a failed
            // or too-short attempt is not retried on later calls, even when greffe is still null.
            if (greffe == null && !tentee && zone != null)
            {
                tentee = true;
                Vector3[] coins = new Vector3[4];
                zone.GetWorldCorners(coins);
                // Corners come in the order bottom-left, top-left, top-right, bottom-right; the
                // top is the higher of the two top corners in the card's space, which still holds
                // when the zone is rotated.
                float zoneHaut = Mathf.Max(fenetre.InverseTransformPoint(coins[1]).y,
                    fenetre.InverseTransformPoint(coins[2]).y);
                float sol = fenetre.InverseTransformPoint(coins[0]).y;
                float hauteur = UI2VitrineDeSiege.HauteurQuiTientAuDessusDe(UI2TailleCreature.Carte,
                    zoneHaut, sol);
                // A height of one unit or less leaves no room for the creature, so nothing is
                // grafted and greffe stays null.
                if (hauteur > 1f)
                {
                    Rect au = fenetre.rect;
                    greffe = UI2VitrineDeSiege.Greffer(fenetre, UI2TailleCreature.Carte,
                        new Rect(au.center.x - au.width * 0.5f, zoneHaut - hauteur, au.width, hauteur), true);
                }
                if (greffe != null)
                {
                    greffe.fenetreDeCarte = fenetre;
                    // The graft sits just after the zone so it draws above the zone's background.
                    greffe.transform.SetSiblingIndex(zone.GetSiblingIndex() + 1);
                }
            }
            // Pose and tint run on every call, not only after the graft, so a graft kept from an
            // earlier call follows a change of creature.
            if (greffe != null)
            {
                greffe.Poser(creature, UI2TailleCreature.Carte, UI2Tenue.De(creature));
                greffe.AppliquerTeinte(UI2Cosmetiques.CouleurDeTeinte(creature));
            }
        }
    }
}
