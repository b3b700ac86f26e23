using System;
using System.Collections.Generic;
using System.Globalization;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{

    public sealed partial class UI2PageDesDefis
    {
        /// <summary>La page est-elle inscrite au catalogue des menus ?</summary>
        public static bool Disponible => UI2Menus.Has(CatalogName);

        /// <summary>Les leviers de banc de cet écran : de faux états, pour les tests,
        /// qui prennent la place de l'état réel du backend.</summary>
        public static class LeviersDeBanc
        {
            /// <summary>Hors ligne, sans attendre le backend — sinon
            /// <c>UI2EtatDuReseau.HorsLigne</c>.</summary>
            public static bool? horsLigne;
            /// <summary>Les formes pâles, pour peindre CET état hors d'un chargement.</summary>
            public static bool chargement;
            /// <summary>L'horloge posée par le test ; sinon UTC réel.</summary>
            public static System.Func<System.DateTime> maintenant;
            /// <summary>La fin du Passe, à la place de celle du tenant.</summary>
            public static string finDuPasse;
            /// <summary>La réclamation du Retour, à la place du service.</summary>
            public static System.Func<int, System.Action<UI2CalendrierRetour.Verdict>, bool> reclamer;
            /// <summary>Appelé à chaque relecture. <c>null</c> hors banc.</summary>
            public static System.Action surRelecture;

            /// <summary>Remet tous les leviers à zéro, entre deux bancs.</summary>
            public static void Remettre()
            {
                // Every lever must be cleared between tests, or a test's fake clock or offline
                // flag would leak into the next one.
                horsLigne = null;
                chargement = false;
                maintenant = null;
                finDuPasse = null;
                reclamer = null;
                surRelecture = null;
            }
        }

        /// <summary>Peint la rangée des cadences : les mots des onglets, leurs polices
        /// et couleurs, leurs boîtes, les gouttes, les pastilles, les touches et le
        /// minuteur. L'onglet Retour n'y est que s'il est visible.</summary>
        private void PoserLaRangee(string langue)
        {
            bool retourVisible = RetourVisible;
            // Only indices present in both arrays are laid out; extra tabs or words are left
            // untouched.
            int n = Mathf.Min(onglets.Length, motsDesOnglets.Length);
            var largeurs = new List<float>();
            var indices = new List<int>();
            for (int i = 0; i < n; i++)
            {
                TextMeshProUGUI mot = motsDesOnglets[i];
                // Only the Retour tab can be absent; hidden tabs take no box in the layout.
                bool present = i != (int)Onglet.Retour || retourVisible;
                MontrerLOnglet(i, present);
                if (mot == null || !present)
                    continue;

                bool actif = i == (int)onglet;
                string nom = UI2Strings.Resolve(TermesDesOnglets[i], langue, ReplisDesOnglets[i]);
                // The active word is uppercased with the culture of its language, except on the
                // phone layout.
                Ecrire(mot, actif && !telephone
                    ? nom.ToUpper(CultureInfo.GetCultureInfo(langue == "fr" ? "fr-FR" : "en-US"))
                    : nom);
                TMP_FontAsset police = actif ? policeActive : policeInactive;
                if (police != null && mot.font != police)
                {
                    mot.font = police;
                    // The material has to follow the font asset, or the text would render with the
                    // previous font's atlas.
                    mot.fontSharedMaterial = police.material;
                }

                mot.color = actif ? UI2Clair.EcrinHybride.Accent : UI2Clair.Encre;
                // Width is reserved for a badge only on inactive tabs that have one; the phone
                // layout scales the 34 px badge by about 1.18 before adding 8 px of gap.
                float pastille = !actif && CompteDeLaPastille(i) > 0 ? 34f * (telephone ? 1.1785715f : 1f) + 8f : 0f;
                // The measured width is divided by echelle to return to layout units, then 32
                // units of padding are added and the result rounded up.
                largeurs.Add(Mathf.Ceil(mot.GetPreferredValues(mot.text).x / echelle + 32f + pastille));
                indices.Add(i);
            }

            // boites[k] lines up with indices[k], not with the tab index, because absent tabs were
            // skipped.
            Rect[] boites = UI2MiseEnPageDesDefis.PoserLesCadences(largeurs.ToArray(), telephone, out Rect touches);
            for (int k = 0; k < indices.Count; k++)
            {
                int i = indices[k];
                if (onglets[i] != null)
                {
                    PoserLaBoite((RectTransform)onglets[i].transform, boites[k]);
                    // Set every repaint so no tab stays stuck in its highlighted style; the active
                    // tab is shown by its font, colour and drop.
                    onglets[i].actifPermanent = false;
                }

                if (i < gouttesDesOnglets.Length && gouttesDesOnglets[i] != null)
                {
                    Image goutte = gouttesDesOnglets[i].GetComponent<Image>();
                    bool voulue = i == (int)onglet;
                    if (goutte != null && goutte.enabled != voulue)
                        goutte.enabled = voulue;
                }
            }

            CanvasGroup groupeDesTouches = toucheApres != null ? toucheApres.GetComponentInParent<CanvasGroup>() : null;
            // A zero-width key box means the layout gives the key hints no space, so their
            // position is left unchanged.
            if (groupeDesTouches != null && touches.width > 0f)
                PoserLaBoite((RectTransform)groupeDesTouches.transform, touches);

            PoserLesPastilles();
            PoserLesTouches();
            PoserLeMinuteur(langue);
        }

        private void MontrerLOnglet(int i, bool present)
        {
            if (onglets[i] == null)
                return;
            CanvasGroup groupe = onglets[i].GetComponent<CanvasGroup>();
            if (groupe == null)
                return;
            Montrer(groupe, present);
        }

        /// <summary>Peint les pastilles des onglets et des cartes des autres cadences.</summary>
        private void PoserLesPastilles()
        {
            for (int i = 0; i < pastillesDesOnglets.Length; i++)
            {
                int compte = CompteDeLaPastille(i);
                PoserLaPastille(pastillesDesOnglets[i], i < chiffresDesOnglets.Length ? chiffresDesOnglets[i] : null, compte);
            }

            for (int i = 0; i < cartesAutres.Length; i++)
            {
                UI2CarteDAutresDefis carte = cartesAutres[i];
                if (carte != null)
                    PoserLaPastille(carte.pastille, carte.chiffre, UI2DefisVus.FinisNonVusDe(carte.cadence));
            }
        }

        /// <summary>Le compte de la pastille d'un onglet : rien sur l'onglet affiché, les
        /// défis finis non vus d'une cadence, 1 sur le Retour quand un jour se réclame.</summary>
        private int CompteDeLaPastille(int i)
        {
            // The tab on screen never shows a badge, since its challenges are being seen.
            if (i == (int)onglet)
                return 0;
            if (i != (int)Onglet.Retour)
                return UI2DefisVus.FinisNonVusDe(Cadences[i]);
            // The Retour badge only ever shows 1, meaning a day can be claimed.
            return JourDu() < 0 ? 0 : 1;
        }

        /// <summary>Montre une pastille et son chiffre ; elle saute quand elle apparaît.</summary>
        internal static void PoserLaPastille(CanvasGroup pastille, TextMeshProUGUI chiffre, int compte)
        {
            if (pastille == null)
                return;

            bool visible = compte > 0;
            // Reading the previous alpha lets the pop animation play only when the badge first
            // appears, not on every repaint.
            bool dejaVisible = pastille.alpha > 0.5f;
            pastille.alpha = visible ? 1f : 0f;
            // Badges never take clicks, so the tab underneath stays clickable.
            pastille.blocksRaycasts = false;
            pastille.interactable = false;
            Ecrire(chiffre, visible ? UI2EcrinScreen.Chiffre(compte) : string.Empty);
            if (visible && !dejaVisible && UI2Mouvement.Anime)
                UI2Motion.Popper((RectTransform)pastille.transform, pastille.gameObject);
        }

        /// <summary>Peint la pilule des soldes, ou la marque de l'état quand le
        /// portefeuille n'est pas affichable.</summary>
        private void PoserLesSoldes()
        {
            if (soldePieces == null && soldeCredits == null && soldeJetons == null)
                return;

            // The "wallet" domain decides whether real balances show or whether the state mark
            // shows in all three slots.
            string domaine = "wallet";
            bool affichable = UI2EtatVisible.DonneeAffichable(domaine);
            string marque = UI2EtatVisible.MarqueDe(domaine);
            Ecrire(soldePieces, affichable ? UI2HubScreen.Nombre(UI2Stubs.Or) : marque);
            Ecrire(soldeCredits, affichable ? UI2HubScreen.Nombre(UI2Stubs.CristalViolet) : marque);
            Ecrire(soldeJetons, affichable ? UI2HubScreen.Nombre(UI2Stubs.CristalBleu) : marque);
            UI2PageDuProfil.RangerLaPiluleDesSoldes(new[] { soldePieces, soldeCredits, soldeJetons });
        }

        /// <summary>Peint les touches de la rangée pour l'appareil courant, une fois par
        /// changement d'appareil.</summary>
        private void PoserLesTouches()
        {
            int appareil = (int)UI2Peripherique.Courant;
            // Repaints only when the device changes; SurLAppareil resets the cached value to -1 to
            // force one.
            if (appareil == appareilDeLaRangee)
                return;
            appareilDeLaRangee = appareil;

            bool manette = UI2Peripherique.Courant == UI2Peripherique.Genre.Manette;
            // Key hints stay hidden on the phone layout and for touch or any other device.
            bool visibles = !telephone && (manette || UI2Peripherique.Courant == UI2Peripherique.Genre.ClavierSouris);
            EcrireLaTouche(toucheAvant, manette ? "LT" : "Q", visibles);
            EcrireLaTouche(toucheApres, manette ? "RT" : "E", visibles);
        }

        private static void EcrireLaTouche(TextMeshProUGUI lettre, string valeur, bool visible)
        {
            if (lettre == null)
                return;
            Ecrire(lettre, valeur);
            CanvasGroup groupe = lettre.GetComponentInParent<CanvasGroup>();
            if (groupe != null)
                groupe.alpha = visible ? 1f : 0f;
        }

        /// <summary>Peint le minuteur de la cadence affichée ; vide sur le Retour et hors
        /// ligne, le mot de la saison close quand elle l'est.</summary>
        private void PoserLeMinuteur(string langue)
        {
            UI2Progression.Cadence? cadence = CadenceMontree;
            bool saisonClose = SaisonTenue && cadence == UI2Progression.Cadence.Saison;
            Ecrire(minuteur, cadence == null || HorsLigne
                ? string.Empty
                : saisonClose
                    ? UI2Strings.Resolve("ui2_v9_saison_close", langue, "Previous season ended")
                    : TexteDuRenouvellement(cadence.Value, langue));
            PoserLHorloge();
        }

        /// <summary>L'horloge du minuteur : visible avec un texte, placée à sa gauche hors
        /// du téléphone.</summary>
        private void PoserLHorloge()
        {
            if (horlogeDuMinuteur == null || minuteur == null)
                return;

            bool visible = !string.IsNullOrEmpty(minuteur.text);
            if (horlogeDuMinuteur.enabled != visible)
                horlogeDuMinuteur.enabled = visible;
            if (!visible || telephone)
                return;

            RectTransform horloge = horlogeDuMinuteur.rectTransform;
            // Places the clock left of the measured text with a 12 px gap scaled by echelle; moves
            // under half a pixel are ignored.
            float x = -(Mathf.Ceil(minuteur.GetPreferredValues(minuteur.text).x) + 12f * echelle);
            if (Mathf.Abs(horloge.anchoredPosition.x - x) > 0.5f)
                horloge.anchoredPosition = new Vector2(x, horloge.anchoredPosition.y);
        }

        /// <summary>Peint la liste des défis de la cadence affichée (ou les formes pâles
        /// pendant le chargement), les autres cadences, le défilement et le panneau.</summary>
        private void PoserLesDefis(string langue)
        {
            UI2Progression.Cadence? cadence = CadenceMontree;
            IList<UI2Progression.Defi> defis = null;
            bool servis = cadence != null && Servis(cadence.Value, out defis);
            // Placeholder shapes show while a cadence is not yet served and the game is online;
            // offline, an unserved list shows no rows and no shapes.
            bool chargement = LeviersDeBanc.chargement || (!servis && !HorsLigne && cadence != null);
            Montrer(formesPales, chargement);

            int n = servis ? Mathf.Min(defis.Count, rangees.Length) : 0;
            for (int i = 0; i < rangees.Length; i++)
            {
                UI2RangeeDeDefi rangee = rangees[i];
                if (rangee == null)
                    continue;

                bool visible = !chargement && i < n;
                Montrer(rangee.GetComponent<CanvasGroup>(), visible);
                if (visible)
                    rangee.Peindre(defis[i], nonVusALAffichage.Contains(UI2DefisVus.Cle(defis[i])), langue);
            }

            // The layout is computed for at least one row, so the "other challenges" cards keep
            // their place under an empty list.
            UI2MiseEnPageDesDefis.Page mise = UI2MiseEnPageDesDefis.Calculer(zone, telephone, Mathf.Max(1, n));
            PoserLesAutres(langue, mise, chargement, cadence);
            // The empty message is only for a list that is served but has no challenges, and it
            // reuses the renewal countdown as its text.
            bool vide = servis && n == 0 && !chargement;
            Ecrire(cadenceVide, vide && cadence != null ? TexteDuRenouvellement(cadence.Value, langue) : string.Empty);
            PoserLeDefilement(mise);
            PoserLePanneau(mise);
        }

        /// <summary>Peint le titre et les cartes des autres cadences.</summary>
        private void PoserLesAutres(string langue, UI2MiseEnPageDesDefis.Page mise, bool chargement,
            UI2Progression.Cadence? montree)
        {
            bool visibles = montree != null && !chargement;
            if (titreDesAutres != null)
            {
                Ecrire(titreDesAutres, visibles
                    ? UI2Strings.Resolve("ui2_v9_les_autres_defis", langue, "OTHER CHALLENGES")
                    : string.Empty);
                RectTransform bandeau = titreDesAutres.rectTransform.parent as RectTransform;
                if (bandeau != null)
                {
                    float hauteur = bandeau.sizeDelta.y / Mathf.Max(0.0001f, echelle);
                    // The title band is positioned from the first row's box, so the layout must
                    // always supply at least one row.
                    PoserLaBoite(bandeau, new Rect(mise.rangees[0].xMin, mise.titreAutresY - hauteur * 0.5f,
                        mise.rangees[0].width, hauteur));
                }
            }

            int carte = 0;
            // The cadence on screen is skipped, so cards follow the remaining cadences in enum
            // order; with three cadences, two cards are filled.
            for (int i = 0; i < Cadences.Length && carte < cartesAutres.Length; i++)
            {
                if (montree == Cadences[i])
                    continue;

                UI2CarteDAutresDefis autre = cartesAutres[carte];
                if (autre != null)
                {
                    PoserLaBoite((RectTransform)autre.transform, mise.cartesAutres[carte]);
                    Montrer(autre.GetComponent<CanvasGroup>(), visibles);
                    int total = 0;
                    int finis = 0;
                    if (Servis(Cadences[i], out IList<UI2Progression.Defi> defis))
                    {
                        total = defis.Count;
                        for (int j = 0; j < defis.Count; j++)
                            finis += UI2DefisVus.Termine(defis[j]) ? 1 : 0;
                    }

                    autre.Peindre(Cadences[i], UI2Strings.Resolve(TermesDesOnglets[i], langue, ReplisDesOnglets[i]),
                        TexteDuRenouvellement(Cadences[i], langue), total, finis,
                        UI2DefisVus.FinisNonVusDe(Cadences[i]), langue);
                }

                carte++;
            }
        }

        /// <summary>La hauteur du contenu défilant, jusqu'à la dernière carte.</summary>
        private void PoserLeDefilement(UI2MiseEnPageDesDefis.Page mise)
        {
            if (defilant == null)
                return;

            RectTransform fenetre = defilant.parent as RectTransform;
            // The scroll height ends at the last card plus the panel's bottom margin, and is never
            // shorter than its window so short lists do not scroll.
            float bas = mise.cartesAutres[mise.cartesAutres.Length - 1].yMax
                + (mise.panneauDefis.yMax - (telephone ? UI2Clair.Defis9.Telephone.basUtile : UI2Clair.Defis9.Pc.basUtile));
            float hauteur = Mathf.Max(fenetre != null ? fenetre.rect.height : 0f, (bas - mise.panneauDefis.yMin) * echelle);
            if (Mathf.Abs(defilant.sizeDelta.y - hauteur) > 0.5f)
                defilant.sizeDelta = new Vector2(defilant.sizeDelta.x, hauteur);
        }

        private void PoserLePanneau(UI2MiseEnPageDesDefis.Page mise)
        {
            PoserLaBoite(panneau, onglet == Onglet.Retour ? mise.panneauRetour : mise.panneauDefis);
        }

        /// <summary>Remonte le panneau en haut.</summary>
        private void RemonterLePanneau()
        {
            if (defilement != null)
            {
                defilement.StopMovement();
                defilement.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>Pose une boîte de la maquette (ancrée en haut à gauche) à l'échelle,
        /// sans toucher ce qui n'a pas bougé.</summary>
        public void PoserLaBoite(RectTransform r, Rect b)
        {
            if (r == null)
                return;

            // Layout boxes are in mock-up units from the top-left corner; y grows downward, which
            // is why yMin is negated.
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            // Example: with origineX 100 and echelle 2, a box at x 150, y 40 lands at (100, -80).
            Vector2 position = new Vector2((b.xMin - origineX) * echelle, -b.yMin * echelle);
            Vector2 taille = new Vector2(b.width * echelle, b.height * echelle);
            // Anything under 0.1 px of movement is skipped to avoid dirtying the layout on each
            // repaint.
            if ((r.anchoredPosition - position).sqrMagnitude > 0.01f)
                r.anchoredPosition = position;
            if ((r.sizeDelta - taille).sqrMagnitude > 0.01f)
                r.sizeDelta = taille;
        }

        /// <summary>Écrit un texte s'il a changé.</summary>
        internal static void Ecrire(TMP_Text texte, string valeur)
        {
            if (texte == null)
                return;
            // Null is written as an empty string, so comparisons and TMP never see null.
            string voulu = valeur ?? string.Empty;
            if (!string.Equals(texte.text, voulu, StringComparison.Ordinal))
                texte.text = voulu;
        }

        internal static void Montrer(CanvasGroup groupe, bool visible)
        {
            UI2PageDuProfil.Montrer(groupe, visible);
        }

        internal static void PoserLaJauge(RectTransform remplissage, float part)
        {
            UI2PageDuProfil.PoserLaJauge(remplissage, part);
        }
    }
}
