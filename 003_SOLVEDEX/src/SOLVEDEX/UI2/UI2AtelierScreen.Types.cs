/*
 * Groups the Unity inspector references for each page and overlay of the atelier screen, and
 * defines its private request, focus and page-state types. It also provides a helper that records
 * screen-set texts and restores them later. The serializable classes only hold references, and
 * their fixed array lengths set how many slots each page exposes. The helper is used in two steps:
 * Relever records pairs of texts and values, and Rendre writes back any values that were changed
 * and then empties the record.
 */
using System;
using System.Collections.Generic;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2AtelierScreen : UI2MenuBase
    {
        /// <summary>
        /// Serializable so Unity fills these references from the inspector. The array initializers
        /// only set lengths for a fresh instance, and serialized data replaces them. Each array of
        /// three has one slot per token.
        /// </summary>
        [Serializable]
        public sealed class SurfaceAide
        {
            public GameObject racine;
            public TextMeshProUGUI principe;
            public GameObject colonnes, fiche;
            public Button ficheToucher;
            public UI2ButtonStyle ficheFermer, obtenir, fermer;
            public Image ficheImage, ficheTicket;
            public TextMeshProUGUI ficheNom, ficheExemple, ficheDemande;
            public TextMeshProUGUI livraison, qualite, sourceFermee;
            public Image[] jetonGlyphes = new Image[3];
            public TextMeshProUGUI[] noms = new TextMeshProUGUI[3], accroches = new TextMeshProUGUI[3];
            // Trois jetons, quatre cases chacun.
            public TextMeshProUGUI[] cases = new TextMeshProUGUI[3 * 4];
            public UI2ButtonStyle[] exemplesBoutons = new UI2ButtonStyle[3];
            public Image[] exemples = new Image[3];
            public TextMeshProUGUI[] parExemple = new TextMeshProUGUI[3], demandes = new TextMeshProUGUI[3];
        }

        /// <summary>
        /// Serializable reference group for the form page. Its per-token arrays are parallel, each
        /// with three slots.
        /// </summary>
        [Serializable]
        public sealed class PageFormulaire
        {
            public RectTransform racine, categories;
            public UI2ButtonStyle genreCreature, genreObjet;
            /// <summary>
            /// Two slots, the same count as the two genre buttons declared just above.
            /// </summary>
            public GameObject[] genreMarques = new GameObject[2];
            public UI2ButtonStyle[] categorie = new UI2ButtonStyle[3];
            /// <summary>
            /// Three slots, the same length as the categorie button array.
            /// </summary>
            public GameObject[] categorieMarques = new GameObject[3];
            public TMP_InputField idee;
            public TextMeshProUGUI compteur;
            public UI2ButtonStyle aide;
            public UI2ButtonStyle relire;
            public TextMeshProUGUI etatDuBrouillon, raison;
            // Trois jetons glyphe + phrase d'accroche.
            public UI2ButtonStyle[] jetons = new UI2ButtonStyle[3];
            public TextMeshProUGUI[] jetonNoms = new TextMeshProUGUI[3];
            public TextMeshProUGUI[] jetonDetails = new TextMeshProUGUI[3];
            public Image[] jetonGlyphes = new Image[3];
            public Image[] jetonExemples = new Image[3];
            public TextMeshProUGUI[] jetonAccroches = new TextMeshProUGUI[3];
            public GameObject[] jetonMarques = new GameObject[3];
            public UI2RegionDeFocus region;
        }

        /// <summary>
        /// Serializable reference group for the receipt page. The three RectTransform blocks are
        /// separate containers that the screen can toggle on their own.
        /// </summary>
        [Serializable]
        public sealed class PageRecu
        {
            public RectTransform racine;
            public TMP_InputField nom;
            public TextMeshProUGUI idee;
            public TextMeshProUGUI resume;
            public UI2ButtonStyle modifier;
            public RectTransform blocEnvoi;
            public TextMeshProUGUI seraReserve, ideeFigee;
            public UI2ButtonStyle envoyer;
            public TextMeshProUGUI apresDisponibles, apresReserves;
            public RectTransform blocRefus;
            public TextMeshProUGUI refusTitre, refusTexte;
            public UI2ButtonStyle compte, aideRecu;
            public RectTransform blocEnCours;
            public TextMeshProUGUI enCoursTexte;
            public UI2ButtonStyle verifier;
            public UI2RegionDeFocus region;
        }

        // ----- Page CONFLIT -----
        [Serializable]
        public sealed class PageConflit
        {
            public RectTransform racine;
            public UI2ButtonStyle versionAppareil, versionCompte, fermer, reprendre;
            public TextMeshProUGUI etat;
            public UI2RegionDeFocus region;
            /// <summary>
            /// These five arrays each have two slots, the same count as the two version buttons
            /// versionAppareil and versionCompte.
            /// </summary>
            public GameObject[] marques = new GameObject[2];
            public TextMeshProUGUI[] dates = new TextMeshProUGUI[2];
            public TextMeshProUGUI[] noms = new TextMeshProUGUI[2];
            public TextMeshProUGUI[] resumes = new TextMeshProUGUI[2];
            public TextMeshProUGUI[] idees = new TextMeshProUGUI[2];
        }

        // ----- Page DESSINS -----
        [Serializable]
        public sealed class PageDessins
        {
            public RectTransform racine;
            public TextMeshProUGUI titre, etat;
            public UI2VueProposition grande;
            public UI2ButtonStyle precedent, suivant, agrandirGrande, comparer, nouvelleSerie, confirmer;
            public TextMeshProUGUI aucuneSerie;
            public UI2RegionDeFocus region;
            /// <summary>
            /// series and serieMarques both have two slots. cartes, numeros and agrandir below are
            /// parallel arrays of three.
            /// </summary>
            public UI2ButtonStyle[] series = new UI2ButtonStyle[2];
            public GameObject[] serieMarques = new GameObject[2];
            public UI2VueProposition[] cartes = new UI2VueProposition[3];
            public TextMeshProUGUI[] numeros = new TextMeshProUGUI[3];
            public UI2ButtonStyle[] agrandir = new UI2ButtonStyle[3];
            public TextMeshProUGUI definitif, echeance, echeanceSuite;
            public TextMeshProUGUI raison;
        }

        /// <summary>
        /// Serializable reference group for the tracking page. It has a single drawing view rather
        /// than an array.
        /// </summary>
        [Serializable]
        public sealed class PageSuivi
        {
            public RectTransform racine, banniere;
            public TextMeshProUGUI banniereTitre, banniereTexte;
            public UI2VueProposition dessin;
            public Image glyphe;
            public TextMeshProUGUI dessinLegende, dessinNumero;
            public TextMeshProUGUI idee, etat, motif, file, echeance;
            public Image jetonGlyphe;
            public TextMeshProUGUI jeton;
            public UI2ButtonStyle actualiser;
            public UI2RegionDeFocus region;
        }

        // ----- Page ISSUE -----
        [Serializable]
        public sealed class PageIssue
        {
            public RectTransform racine;
            public TextMeshProUGUI nom;
            public UI2VueProposition dessin;
            public Image vignetteGlyphe;
            public TextMeshProUGUI idee;
            public Image glyphe;
            public TextMeshProUGUI titre, phrase;
            public UI2Surface jetonCarte;
            public Image jetonGlyphe;
            public TextMeshProUGUI jeton;
            public UI2ButtonStyle reprendre, actualiser, enSavoirPlus;
            public UI2RegionDeFocus region;
        }

        /// <summary>
        /// Holds a single-view mode and a three-view comparison mode, each with its own
        /// RectTransform. modeMarques has two slots, one for each of the two mode buttons.
        /// </summary>
        [Serializable]
        public sealed class SurfaceInspection
        {
            public GameObject racine;
            public TextMeshProUGUI titre;
            public UI2ButtonStyle fermerCroix;
            public RectTransform vueSeule, comparaison;
            public UI2VueProposition vue;
            public UI2VueProposition[] vues = new UI2VueProposition[3];
            public TextMeshProUGUI[] numeros = new TextMeshProUGUI[3];
            public UI2ButtonStyle modeVueSeule, modeComparer;
            public GameObject[] modeMarques = new GameObject[2];
            public UI2ButtonStyle precedent, suivant;
            public TextMeshProUGUI legende;
            public UI2ButtonStyle fermer;
        }

        /// <summary>
        /// jalonModele is the template GameObject that the history entries are based on, and
        /// histoire is the RectTransform that holds them.
        /// </summary>
        [Serializable]
        public sealed class SurfaceDossier
        {
            public GameObject racine;
            public UI2ButtonStyle fermerCroix;
            public UI2VueProposition dessin;
            public Image vignetteGlyphe;
            public TextMeshProUGUI nom, resume;
            public TextMeshProUGUI histoireTitre;
            public RectTransform histoire;
            public GameObject jalonModele;
            public ScrollRect defilement;
            public TextMeshProUGUI histoireIndisponible;
            public UI2ButtonStyle afficherLaSuite, renommer, annulerDemande, fermer;
        }

        [Serializable]
        public sealed class SurfaceRenommer
        {
            public GameObject racine;
            public TextMeshProUGUI titre;
            public TMP_InputField champ;
            public TextMeshProUGUI compteur, raison;
            public UI2ButtonStyle annuler, enregistrer;
        }

        /// <summary>
        /// modeMarques has two slots, the same count as the two mode buttons modePiece and modeSur.
        /// </summary>
        [Serializable]
        public sealed class PageVitrine
        {
            public RectTransform racine;
            public RectTransform carteInfos;
            public RectTransform modes;
            public UI2CreatureStage stage;
            public UI2DioramaDeVitrine diorama;
            public UI2CosmeticThumbnailView piece;
            public RectTransform comparaison;
            public UI2VueProposition dessin;
            public UI2VueProposition dessinDeScene;
            public TextMeshProUGUI nom;
            public TextMeshProUGUI etat;
            public UI2ButtonStyle garder, refuser, publier, equiper, voirCollection, voirCreatures;
            public TextMeshProUGUI garderLegende, refuserLegende, publierRaison, equipeEtat;
            public UI2ButtonStyle modePiece, modeSur;
            public GameObject[] modeMarques = new GameObject[2];
            public RectTransform capsule, erreur;
            public GameObject capsuleAnneau;
            public TextMeshProUGUI capsuleTexte, erreurTexte;
            public Image etatGlyphe;
            public Image jetonGlyphe;
            public TextMeshProUGUI jeton;
            public RectTransform ecartCarte; public TextMeshProUGUI ecart;
            public RectTransform echeanceCarte; public TextMeshProUGUI echeance;
            public UI2ButtonStyle reessayer;
            public UI2ButtonStyle faireTourner;
            public UI2RegionDeFocus region;
        }

        // Relève les textes posés par l'écran avant l'ouverture, pour pouvoir les rendre ensuite.
        public sealed class TextesPosesAvantLOuverture
        {
            /// <summary>
            /// A scratch list that is reused on every call, so each pass does not allocate a new
            /// one. It is emptied after use so that it keeps no references between calls.
            /// </summary>
            private readonly List<TextMeshProUGUI> parcours = new List<TextMeshProUGUI>(256);
            /// <summary>
            /// textes and valeurs are parallel lists: index i in one matches index i in the other.
            /// They are always added to together and cleared together, so their counts stay equal.
            /// </summary>
            private readonly List<TextMeshProUGUI> textes = new List<TextMeshProUGUI>(128);
            private readonly List<string> valeurs = new List<string>(128);

            /// <summary>
            /// Replaces any earlier record, so calling it twice keeps only the second pass. A null
            /// root leaves the record empty, and Rendre then returns 0. Passing false for
            /// includeInactive means only active texts are collected.
            /// </summary>
            public void Relever(GameObject racine)
            {
                textes.Clear();
                valeurs.Clear();
                if (racine == null)
                {
                    return;
                }
                racine.GetComponentsInChildren(false, parcours);
                foreach (var texte in parcours)
                {
                    // A text is kept only if the rewrite pass touches it and its current content
                    // was set by the screen.
                    if (UI2Strings.EstReecritParLaPasse(texte) && PoseParLEcran(texte))
                    {
                        textes.Add(texte);
                        valeurs.Add(texte.text);
                    }
                }
                parcours.Clear();
            }

            // Un texte non vide, localisé, dont le contenu n'est ni le libellé anglais ni le libellé français.
            private static bool PoseParLEcran(TextMeshProUGUI texte)
            {
                // Takes a text with a Localize component whose content is not empty. It returns
                // false if the content matches the term's English label. Otherwise it returns
                // true, unless the content matches the French label. Example: with the labels
                // "Play" and "Jouer", the content "Play" or "Jouer" gives false, and "Jouer 3"
                // gives true.
                string actuel = texte.text;
                if (string.IsNullOrEmpty(actuel))
                {
                    return false;
                }
                var localise = texte.GetComponent<Localize>();
                if (localise == null)
                {
                    return false;
                }
                // If the term has no English label, this check is skipped and only the French
                // comparison decides the result.
                if (UI2Strings.TryGetLabel(localise.mTerm, "en", out string libelle)
                    && string.Equals(libelle, actuel, StringComparison.Ordinal))
                {
                    return false;
                }
                // If no French label exists, any content that got past the English check counts as
                // set by the screen.
                return !UI2Strings.TryGetLabel(localise.mTerm, "fr", out libelle)
                    || !string.Equals(libelle, actuel, StringComparison.Ordinal);
            }

            // Rend les valeurs relevées aux textes qui ont changé ; renvoie le nombre de textes rendus.
            public int Rendre()
            {
                // Walks the parallel lists by index and counts only the texts it actually
                // rewrites. Example: with three recorded texts, where one was changed, one is
                // unchanged and one was destroyed, the result is 1.
                int rendus = 0;
                for (int i = 0; i < textes.Count; i++)
                {
                    var texte = textes[i];
                    // Unity's null check skips destroyed components. Texts that already hold the
                    // recorded value are not reassigned.
                    if (texte != null && !string.Equals(texte.text, valeurs[i], StringComparison.Ordinal))
                    {
                        texte.text = valeurs[i];
                        rendus++;
                    }
                }
                // Clearing the record makes a second call without a new Relever do nothing and
                // return 0.
                textes.Clear();
                valeurs.Clear();
                return rendus;
            }
        }

        /// <summary>
        /// Mutable request state. Its strings start as empty rather than null, so they can be
        /// compared without a null check, and creature starts as true.
        /// </summary>
        private sealed class Demande
        {
            public UI2AtelierPresentation.Origine origine;
            public UI2AtelierPile.Sorte sorte;
            public bool genrePreregle;
            public string dossierId = string.Empty;
            public string brouillonId = string.Empty;
            public bool creature = true;
            public string categorie = string.Empty;
            public string palierOffert = string.Empty;
            public string repriseDe = string.Empty;
        }

        /// <summary>
        /// A struct copied by value. Its default has tenu set to false, cle set to null, and both
        /// geste and rang set to 0.
        /// </summary>
        private struct FocusDeLigne
        {
            public bool tenu;
            public string cle;
            public int geste;
            public int rang;
        }

        /// <summary>
        /// Sur is listed first, so it is the default value of a field of this type.
        /// </summary>
        private enum ModeDeVitrine { Sur, Piece }

        /// <summary>
        /// Aucune is listed first, so it is the default value and stands for no page being set.
        /// </summary>
        private enum PagePosee
        {
            Aucune,
            Arrivee,
            Formulaire,
            Recu,
            Conflit,
            Dessins,
            Suivi,
            Avis,
            Revelation,
            Issue,
            Cadeau,
            Absent,
        }

        /// <summary>
        /// Aucune is the default value, which means no capture surface is active.
        /// </summary>
        public enum SurfaceDeCapture
        {
            Aucune,
            Dossier,
            Aide,
            Inspection,
            Comparaison,
            Renommer,
        }
    }
}
