/*
 * Drives a row that edits a bounded integer through a slider, minus and plus buttons with press
 * repeat, and a bubble that shows the value above the handle. Keyboard steps, pointer drags,
 * button presses and double-clicks are grouped into gestures, and only one gesture is open at a
 * time. surValeur fires for each intermediate value. When a gesture ends, surGesteTermine reports
 * its starting value if the value changed. Poser sets the value and range without raising
 * surValeur, and GlisserVers animates toward a target frame by frame in Update. PoserLEtat keeps
 * the text and button availability in step, and LateUpdate repaints the focus look and fades the
 * bubble.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// A concrete subclass lets Unity serialize the int event and show it in the inspector.
    /// </summary>
    [System.Serializable]
    public sealed class UI2EvenementDeValeur : UnityEvent<int> { }

    /// L'ajustement d'une valeur entiere bornee: un curseur, deux boutons, une poignee glissable et une bulle
    /// qui affiche la valeur au-dessus de la poignee.
    [DisallowMultipleComponent]
    public sealed class UI2LigneDAjustement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public const string Tag = "UI2_LIGNE_AJUSTEMENT";

        public TextMeshProUGUI libelle;
        public Color encreRepos = UI2Clair.EncreDouce;
        public Color encreFocus = UI2Clair.Encre;

        public UI2ButtonStyle boutonMoins;
        public UI2ButtonStyle boutonPlus;
        public UI2RepetitionDAppui repetitionMoins;
        public UI2RepetitionDAppui repetitionPlus;

        public UI2CurseurCentre curseur;
        public TextMeshProUGUI valeur;
        public GameObject carteDeFocus;
        public RectTransform bulle;
        public CanvasGroup bulleGroupe;
        public float bulleJour = 4f;
        public TMP_FontAsset policeRepos;
        public TMP_FontAsset policeFocus;

        public UI2EvenementDeValeur surValeur = new UI2EvenementDeValeur();
        public UI2EvenementDeValeur surGesteTermine = new UI2EvenementDeValeur();
        public UI2EvenementDeValeur surRefus = new UI2EvenementDeValeur(); // -1 ou +1

        /// <summary>
        /// Set from code; keeps the card lit and the bubble shown whatever the real focus.
        /// </summary>
        [NonSerialized] public bool focusForce;

        /// <summary>
        /// Default range until Poser replaces it.
        /// </summary>
        int minimum = -100;
        int maximum = 100;

        enum Geste { Aucun, Pointeur, Crans, Bouton } // un seul a la fois

        Geste geste = Geste.Aucun;
        int avantDuGeste;
        /// <summary>
        /// Counts steps in the current gesture; from the ninth step on, each step moves by 2.
        /// </summary>
        int cransDuGeste;
        /// <summary>
        /// Unscaled time of the last step. Update closes a keyboard gesture after more than 0.5 s
        /// without a step.
        /// </summary>
        float dernierCran;

        bool verrouillee;
        bool cable;

        bool enGlissement;
        int glisseDe;
        int glisseVers;
        float glisseTemps;
        float glisseDuree;

        /// <summary>
        /// Sentinel that no real display value matches, so the first PoserLEtat always writes the
        /// text.
        /// </summary>
        int valeurEcrite = int.MinValue;
        bool etatDesBoutonsPose;
        bool moinsUtilisable;
        bool plusUtilisable;

        bool focusReel;
        bool survol;
        /// <summary>
        /// -1 matches neither painted state (0 or 1), so the next paint always applies.
        /// </summary>
        int focusPeint = -1;
        float bulleAlpha;
        readonly Vector3[] coinsDePoignee = new Vector3[4];

        public bool CarteAllumee => focusForce || focusReel || survol || geste != Geste.Aucun;

        /// <summary>
        /// Hover lights the card but does not show the bubble; only focus or an open gesture does.
        /// </summary>
        public bool BulleVoulue => focusForce || focusReel || geste != Geste.Aucun;

        public void PoserLeFocus(bool reel)
        {
            focusReel = reel;
        }

        public void OnPointerEnter(PointerEventData evenement) => survol = true;
        public void OnPointerExit(PointerEventData evenement) => survol = false;

        public void PeindreLeFocus(bool immediat)
        {
            bool allumee = CarteAllumee;
            int chiffre = allumee ? 1 : 0;
            // The card and label are repainted only on a state change or when immediat is set. The
            // bubble alpha below is updated on every call.
            if (chiffre != focusPeint || immediat)
            {
                focusPeint = chiffre;
                if (carteDeFocus != null && carteDeFocus.activeSelf != allumee) carteDeFocus.SetActive(allumee);
                if (libelle != null)
                {
                    var police = allumee ? policeFocus : policeRepos;
                    if (police != null && libelle.font != police)
                    {
                        libelle.font = police;
                        libelle.fontSharedMaterial = police.material;
                    }
                    libelle.color = allumee ? encreFocus : encreRepos;
                }
            }

            float alpha = BulleVoulue ? 1f : 0f;
            float duree = UI2Motion.DureeClaire(0.12f);
            // Snaps to the target when immediat is set, in edit mode, with zero duration, or
            // outside the full motion regime. Otherwise the alpha moves at 1/duree per second, so
            // a full fade takes duree seconds of unscaled time.
            if (immediat || !Application.isPlaying || duree <= 0f || UI2Motion.RegimeClair != UI2Motion.Regime.Complet) bulleAlpha = alpha;
            else bulleAlpha = Mathf.MoveTowards(bulleAlpha, alpha, Time.unscaledDeltaTime / duree);
            // Below this threshold the bubble object is deactivated rather than drawn fully
            // transparent.
            bool montree = bulleAlpha > 0.001f;
            if (bulle != null && bulle.gameObject.activeSelf != montree) bulle.gameObject.SetActive(montree);
            if (bulleGroupe != null && !Mathf.Approximately(bulleGroupe.alpha, bulleAlpha)) bulleGroupe.alpha = bulleAlpha;
            if (montree) PoserLaBulle();
        }

        /// Centree au-dessus du bord haut de la poignee, decalee de bulleJour.
        public void PoserLaBulle()
        {
            if (bulle == null || curseur == null || curseur.handleRect == null) return;
            var parent = bulle.parent as RectTransform;
            if (parent == null) return;
            // World corners are ordered bottom-left, top-left, top-right, bottom-right, so corners
            // 1 and 2 span the top edge. Their midpoint is moved into the bubble parent's space
            // and raised by bulleJour.
            curseur.handleRect.GetWorldCorners(coinsDePoignee);
            Vector3 centre = (coinsDePoignee[1] + coinsDePoignee[2]) * 0.5f;
            Vector3 local = parent.InverseTransformPoint(centre);
            bulle.localPosition = new Vector3(local.x, local.y + bulleJour, bulle.localPosition.z);
        }

        public void Rafraichir()
        {
            if (curseur != null) curseur.Rafraichir();
            PoserLEtat(true);
            PeindreLeFocus(true);
        }

        public int ValeurAffichee => curseur != null ? curseur.Valeur : 0;
        public bool EnGlissement => enGlissement;
        public bool GesteEnCours => geste != Geste.Aucun;
        public bool Verrouillee => verrouillee;
        public int Minimum => minimum;
        public int Maximum => maximum;

        /// Pose une valeur sans jouer de geste.
        public void Poser(int valeurAffichee, int min, int max, bool verrouiller)
        {
            // Any open gesture is dropped without firing surGesteTermine, and a glide in progress
            // stops.
            geste = Geste.Aucun;
            enGlissement = false;
            // Swapped bounds are accepted: Poser(5, 10, -10) gives the range -10..10. Equal bounds
            // lock the row.
            minimum = Mathf.Min(min, max);
            maximum = Mathf.Max(min, max);
            verrouillee = verrouiller || minimum == maximum;

            if (curseur != null)
            {
                curseur.PoserLaPlage(minimum, maximum);
                curseur.PoserLaValeur(Mathf.Clamp(valeurAffichee, minimum, maximum), true);
                curseur.interactable = !verrouillee;
            }
            PoserLEtat(true);
        }

        /// Glisse vers une valeur bornee, ou la pose directement sans animation.
        public void GlisserVers(int valeurAffichee, float duree)
        {
            int cible = Mathf.Clamp(valeurAffichee, minimum, maximum);
            geste = Geste.Aucun;

            // The duration is zero unless the motion regime is Complet, which forces the immediate
            // path.
            float proposee = UI2Motion.RegimeClair == UI2Motion.Regime.Complet ? UI2Motion.DureeClaire(duree) : 0f;
            if (curseur == null || proposee <= 0f || !Application.isPlaying || ValeurAffichee == cible)
            {
                enGlissement = false;
                if (curseur != null) curseur.PoserLaValeur(cible, false);
                PoserLEtat(false);
                return;
            }

            enGlissement = true;
            // Start, target and elapsed time are read by Update to step the animation.
            glisseDe = ValeurAffichee;
            glisseVers = cible;
            glisseTemps = 0f;
            glisseDuree = proposee;
        }

        public void TerminerLeGeste()
        {
            if (geste == Geste.Aucun) return;
            // The gesture is cleared before the event fires, so listeners see no gesture in
            // progress and a re-entrant call returns early.
            geste = Geste.Aucun;
            int avant = avantDuGeste;
            PoserLEtat(false);
            if (avant != ValeurAffichee) surGesteTermine.Invoke(avant);
        }

        void OnEnable()
        {
            Cabler(true);
            PoserLEtat(true);
            PeindreLeFocus(true);
        }

        void OnDisable()
        {
            TerminerLeGeste();
            Cabler(false);
            enGlissement = false;
            focusReel = false;
            survol = false;
            focusPeint = -1;
        }

        /// <summary>
        /// The cable flag stops handlers being added twice or removed when they were never added.
        /// </summary>
        void Cabler(bool lier)
        {
            if (lier == cable) return;
            cable = lier;

            if (curseur != null)
            {
                if (lier)
                {
                    curseur.CranDemande += CranDuClavier;
                    curseur.GlisserCommence += PointeurCommence;
                    curseur.ValeurChangee += ValeurDuPointeur;
                    curseur.GlisserTermine += PointeurTermine;
                    curseur.DoubleClic += RetourALOrigine;
                    curseur.FocusPerdu += TerminerLeGeste;
                }
                else
                {
                    curseur.CranDemande -= CranDuClavier;
                    curseur.GlisserCommence -= PointeurCommence;
                    curseur.ValeurChangee -= ValeurDuPointeur;
                    curseur.GlisserTermine -= PointeurTermine;
                    curseur.DoubleClic -= RetourALOrigine;
                    curseur.FocusPerdu -= TerminerLeGeste;
                }
            }

            CablerLeBouton(repetitionMoins, boutonMoins, lier, AppuiMoins, RepetitionMoins);
            CablerLeBouton(repetitionPlus, boutonPlus, lier, AppuiPlus, RepetitionPlus);
        }

        void CablerLeBouton(UI2RepetitionDAppui repetition, UI2ButtonStyle bouton, bool lier, Action appui, Action repetitionDuCran)
        {
            if (repetition != null)
            {
                if (lier)
                {
                    repetition.Appui += appui;
                    repetition.Repetition += repetitionDuCran;
                    repetition.Relache += RelacheDuBouton;
                }
                else
                {
                    repetition.Appui -= appui;
                    repetition.Repetition -= repetitionDuCran;
                    repetition.Relache -= RelacheDuBouton;
                }
            }
            if (bouton != null)
            {
                if (lier) bouton.onRefuse += BoutonRefuse; else bouton.onRefuse -= BoutonRefuse;
            }
        }

        void Ouvrir(Geste nature)
        {
            // Reopening the same kind keeps the gesture, so repeated keyboard steps count as one
            // gesture. Switching kind first closes the old gesture, which may fire
            // surGesteTermine, and stops any glide.
            if (geste == nature) return;
            TerminerLeGeste();
            enGlissement = false;
            geste = nature;
            avantDuGeste = ValeurAffichee;
            cransDuGeste = 0;
        }

        void Cran(int sens)
        {
            if (verrouillee || curseur == null) return;
            cransDuGeste++;
            dernierCran = Time.unscaledTime;

            // Example: the first eight steps move by 1 and the ninth onward move by 2.
            // UI2AjustementBrouillon.Cran derives the next value from the direction, step and
            // range.
            int pas = cransDuGeste > 8 ? 2 : 1;
            int avant = ValeurAffichee;
            int suivante = UI2AjustementBrouillon.Cran(avant, sens, pas, minimum, maximum);
            // When no movement is possible, the slider gets a Battre call and no surValeur is
            // raised.
            if (suivante == avant)
            {
                curseur.Battre();
                return;
            }
            curseur.PoserLaValeur(suivante, false);
            // Landing exactly on either bound also triggers Battre.
            if (suivante == minimum || suivante == maximum) curseur.Battre();
            PoserLEtat(false);
            surValeur.Invoke(suivante);
        }

        void CranDuClavier(int sens) { Ouvrir(Geste.Crans); Cran(sens); }
        void AppuiMoins() { Ouvrir(Geste.Bouton); Cran(-1); }
        void AppuiPlus() { Ouvrir(Geste.Bouton); Cran(1); }
        /// <summary>
        /// Repeats are ignored unless a button gesture is still open, for example after a pointer
        /// drag has taken over.
        /// </summary>
        void RepetitionMoins() { if (geste == Geste.Bouton) Cran(-1); }
        void RepetitionPlus() { if (geste == Geste.Bouton) Cran(1); }

        void RelacheDuBouton()
        {
            if (geste == Geste.Bouton) TerminerLeGeste();
        }

        void PointeurCommence()
        {
            if (verrouillee) return;
            Ouvrir(Geste.Pointeur);
        }

        void ValeurDuPointeur(int v)
        {
            // Only drags report values; changes made by Poser or a glide do not raise surValeur
            // here.
            if (geste != Geste.Pointeur) return;
            PoserLEtat(false);
            surValeur.Invoke(v);
        }

        void PointeurTermine()
        {
            if (geste == Geste.Pointeur) TerminerLeGeste();
        }

        void RetourALOrigine()
        {
            if (verrouillee || curseur == null) return;
            TerminerLeGeste();
            int avant = ValeurAffichee;
            // Origin is 0 clamped into the range: with range 5..20 it is 5. Both events fire at
            // once, then the handle glides to the origin over 0.18 s.
            int origine = Mathf.Clamp(0, minimum, maximum);
            if (avant == origine) return;
            surValeur.Invoke(origine);
            surGesteTermine.Invoke(avant);
            GlisserVers(origine, 0.18f);
        }

        void BoutonRefuse(UI2ButtonStyle bouton)
        {
            // Any refusing button other than boutonMoins is reported as +1.
            surRefus.Invoke(bouton == boutonMoins ? -1 : 1);
        }

        void Update()
        {
            if (geste == Geste.Crans && Time.unscaledTime - dernierCran > 0.5f) TerminerLeGeste();

            if (enGlissement && curseur != null)
            {
                glisseTemps += Time.unscaledDeltaTime;
                // Example: with glisseDuree 0.2, after 0.1 s t is 0.5. The eased progress is
                // lerped between the ends and rounded to a whole value.
                float t = glisseDuree > 0f ? Mathf.Clamp01(glisseTemps / glisseDuree) : 1f;
                int v = Mathf.RoundToInt(Mathf.Lerp(glisseDe, glisseVers, UI2Motion.Progression(t)));
                curseur.PoserLaValeur(v, false);
                if (t >= 1f) enGlissement = false;
                PoserLEtat(false);
            }
        }

        void LateUpdate()
        {
            PeindreLeFocus(false);
        }

        void TaillerLaBulle()
        {
            if (bulle == null || valeur == null) return;
            // Text width plus 18 of padding, rounded up. The bubble is never narrower than its
            // height.
            float utile = Mathf.Ceil(valeur.GetPreferredValues(valeur.text).x + 18f);
            float hauteur = bulle.sizeDelta.y;
            if (!Mathf.Approximately(bulle.sizeDelta.x, utile)) bulle.sizeDelta = new Vector2(Mathf.Max(hauteur, utile), hauteur);
        }

        void PoserLEtat(bool force)
        {
            int affiche = ValeurAffichee;

            // The text is rewritten only when the shown value changed or when forced.
            if (valeur != null && (force || affiche != valeurEcrite))
            {
                valeurEcrite = affiche;
                valeur.text = Formater(affiche, valeur.font);
                TaillerLaBulle();
            }

            bool moinsPossible = !verrouillee && affiche > minimum;
            bool plusPossible = !verrouillee && affiche < maximum;
            // SetUsable is called only the first time, when forced, or when either button's
            // availability changes.
            if (force || !etatDesBoutonsPose || moinsPossible != moinsUtilisable || plusPossible != plusUtilisable)
            {
                etatDesBoutonsPose = true;
                moinsUtilisable = moinsPossible;
                plusUtilisable = plusPossible;
                if (boutonMoins != null) boutonMoins.SetUsable(moinsPossible);
                if (boutonPlus != null) boutonPlus.SetUsable(plusPossible);
            }
        }

        public static string Formater(int v, TMP_FontAsset police)
        {
            string borne = Formater(v);
            // Negative values are passed through UI2CoteDuClasse.TexteDuDelta with the label's
            // font.
            return v < 0 ? UI2CoteDuClasse.TexteDuDelta(borne, police) : borne;
        }

        public static string Formater(int v)
        {
            // Invariant culture keeps the digits free of locale formatting. Examples: 5 gives
            // "+5", -5 gives the Unicode minus sign followed by 5, and 0 gives "0".
            if (v > 0) return "+" + v.ToString(CultureInfo.InvariantCulture);
            if (v < 0) return "\u2212" + (-v).ToString(CultureInfo.InvariantCulture);
            return "0";
        }
    }
}
