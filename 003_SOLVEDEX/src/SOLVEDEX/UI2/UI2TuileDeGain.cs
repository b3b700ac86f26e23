using System; using UnityEngine; using UnityEngine.UI; using TMPro;
namespace SOLVEDEX.UI2
{
    /// Une tuile du bilan. Elle ne fait que deux choses : écrire le texte qu'elle reçoit, et
    /// poser ses blocs — l'icône et le texte — dans la boîte que la grille lui donne.
    [DisallowMultipleComponent]
    public sealed class UI2TuileDeGain : MonoBehaviour
    {
        public UI2ModeleDesResultats.GenreDeTuile genre;
        public bool large;
        public UI2Surface fond;
        public Image lueur;
        public Image icone;
        public TextMeshProUGUI valeur;
        public TextMeshProUGUI etiquette;
        public TextMeshProUGUI ligne;
        public Image coche;
        public RectTransform puce;
        public TextMeshProUGUI puceTexte;
        public TextMeshProUGUI bas;
        public RectTransform piste;
        public RectTransform partAvant;
        public RectTransform partGagnee;
        public Image reflet;
        public TextMeshProUGUI lien;
        public Image chevron;
        [Header("Le niveau monté")]
        public Image miniature;
        public Image portrait;
        public Image pieceDuNiveau;
        public TextMeshProUGUI bapsDuNiveau;

        /// Les cotes — en UNITÉS DE TOILE, pas en pixels d'écran.
        [Header("Les cotes (unités de toile)")]
        public float pad = 14f;
        public float corpsGain = 46f;
        public float corpsMeta = 27f;
        public float corpsLecture = 29.75f;
        public float hauteurJauge = 12f;
        public float rayon = 20f;

        /// Ce que la tuile montre, tel que posé en dernier.
        public UI2ModeleDesResultats.Tuile Posee { get; private set; }

        // Le tampon où s'écrivent les textes des compteurs, sans passer par le formatage de string.
        private readonly char[] tampon = new char[32];
        /// <summary>
        /// -1 never matches a real level or step, so the first pass after a pose always writes its
        /// text.
        /// </summary>
        private int niveauEcrit = -1;   // le dernier niveau écrit : on ne réécrit pas le même texte
        private int pasEcrit = -1;

        /// La valeur de chaque pas, précalculée à la pose dans deux `string[]` (compte + niveaux) —
        /// l'animation ne refait JAMAIS le formatage chiffre par chiffre.
        private string[] cacheDuCompte = new string[0];
        private string[] cacheDesNiveaux = new string[0];
        private int premierNiveauEnCache;

        /// Pose ce qu'on lui donne. La taille, elle, reste celle que la grille a choisie : la
        /// tuile la lit et compose.
        public void Poser(UI2ModeleDesResultats.Tuile t)
        {
            Posee = t;
            // A hidden tile stops here and keeps its old texts and layout. Only Posee changes,
            // which is enough for AvancerAuTemps and Avancer to return early.
            gameObject.SetActive(t.visible);
            if (!t.visible) return;
            // The box is read after SetActive, and it is the size the grid gave the tile. Every
            // layout below is computed from it, so the grid must size the tile before Poser runs.
            Vector2 boite = ((RectTransform)transform).rect.size;

            // — le fond et la lueur
            if (fond != null)
            {
                fond.rayonElement = rayon;
                Image teinteFond = fond.GetComponent<Image>();
                if (teinteFond != null) teinteFond.color = t.niveauMonte
                    ? UI2Clair.Resultats.TuileNiveauMonte : Color.white;
            }
            Allumer(lueur, t.niveauMonte);
            if (lueur != null) lueur.color = UI2Clair.Resultats.LueurNiveauMonte;
            bool aIcone = icone != null && icone.sprite != null && !t.niveauMonte;
            // Le monte-de-niveau n'a pas d'icône de section : elle s'efface pour laisser la place au portrait.
            Allumer(icone, aIcone);

            // — les textes
            Ecrire(valeur, t.valeur);
            // Le résultat, en encre chaude
            if (valeur != null) valeur.color = t.niveauMonte ? UI2Clair.Resultats.OrBrule : UI2Clair.Encre;
            Ecrire(etiquette, t.etiquette);
            // The line is blanked here for level-up tiles and written again further down. The
            // reason is that the level-up layout places it next to the portrait instead.
            Ecrire(ligne, t.niveauMonte ? string.Empty : t.ligne);
            Allumer(coche, t.coche && !string.IsNullOrEmpty(t.ligne));
            Ecrire(puceTexte, t.niveauMonte ? string.Empty : t.puce);
            if (puceTexte != null) puceTexte.color = UI2Clair.Resultats.EncreDeBonus;
            if (bapsDuNiveau != null) bapsDuNiveau.color = UI2Clair.Resultats.OrBrule;
            Allumer(puce, !t.niveauMonte && !string.IsNullOrEmpty(t.puce));
            Ecrire(bas, t.bas);
            Allumer(piste, t.jauge);
            Ecrire(lien, t.lien);
            Allumer(chevron, !string.IsNullOrEmpty(t.lien));

            // — le monte-de-niveau : portrait, pièce des BAPs
            Allumer(miniature, t.niveauMonte);
            Allumer(pieceDuNiveau, t.niveauMonte && t.baps > 0);
            // The coin amount on a level-up tile is taken from the chip text. It shows only when
            // baps is positive, the same rule as the coin icon on the line above.
            Ecrire(bapsDuNiveau, t.niveauMonte && t.baps > 0 ? t.puce : string.Empty);
            if (t.niveauMonte)
            {
                // La « LIGNE » est placée à droite du portrait
                Ecrire(ligne, t.ligne);

                // Le portrait EST la créature : transparent s'il n'y a pas d'image
                if (portrait != null)
                {
                    portrait.sprite = UI2Portrait.Carre(UI2Stubs.CreatureNom);
                    portrait.color = portrait.sprite != null
                        ? Color.white : new Color(1f, 1f, 1f, 0f);
                }
            }

            // — et la disposition : en colonne, ou en largeur pour la tuile large
            if (large) { DisposerEnLargeur(boite, aIcone, t); DesserrerLesDeuxLignes(boite); }
            else       DisposerEnColonne(boite, aIcone, t);

            // On oublie ce qui était écrit : la pose repart d'un état neuf, même si l'animation
            // précédente a été abandonnée en plein vol.
            niveauEcrit = -1; pasEcrit = -1;

            // Tous les COMPTEURS de la tuile précalculent leur texte À LA POSE : chaque pas de
            // l'animation ne fait plus que repointer un `string[]` du cache
            PrecalculerLesTextes(t);
            // The tile first shows its final state: full scale, full opacity, a full gauge and no
            // highlight. If no animation is ever driven, the totals still read correctly.
            PoserLeNiveauFinal();
            PoserLaJauge(1f);
        }

        /// L'animation poussée en direct : t est le TEMPS ÉCOULÉ.
        /// Le chiffre compte, la jauge et le monte-de-niveau glissent sur la même courbe.
        public void AvancerAuTemps(float t)
        {
            if (!Posee.visible) return;
            // A level-up tile with a known arrival level animates the level number. Every other
            // tile animates the count.
            if (Posee.niveauMonte && Posee.niveauArrivee > 0)
            {
                PoserLeNiveau(UI2BandeDesGains.CompteDeNiveau(t, Posee.niveauxEnPlus, UI2Motion.RegimeClair));
                return;
            }
            Avancer(UI2BandeDesGains.ProgressionDuCompte(t, Posee.niveauxEnPlus));
        }

        /// Pose un pas du compte de niveau : le texte du niveau (depuis le cache), son échelle et
        /// son opacité, la jauge, la pièce et le reflet.
        private void PoserLeNiveau(UI2CompteDeNiveau e)
        {
            // Step -1 and below show the level before the start, with a floor of 1. Steps at or
            // past niveauxEnPlus show the arrival level. Steps in between add the step to the
            // start level, capped at arrival. For example, start 5 and arrival 8 give 4, then 5,
            // 6, 7 and 8.
            int niveau = e.pas < 0 ? Mathf.Max(1, Posee.niveauDepart - 1)
                : e.pas >= Posee.niveauxEnPlus ? Posee.niveauArrivee
                : Mathf.Min(Posee.niveauArrivee, Posee.niveauDepart + e.pas);
            if (valeur != null)
            {
                // Le cache du niveau est précalculé (PrecalculerLesTextes), assigné tel quel.
                int i = niveau - premierNiveauEnCache;
                // The index is checked against the cache bounds, so a level outside the cached
                // range leaves the previous text in place.
                if (niveau != niveauEcrit && i >= 0 && i < cacheDesNiveaux.Length)
                { niveauEcrit = niveau; valeur.text = cacheDesNiveaux[i]; }
                // L'échelle et l'opacité du pas : le niveau ne change pas sans mouvement.
                valeur.rectTransform.localScale = Vector3.one * e.echelle;
                valeur.alpha = e.opacite;
            }
            PoserLaJauge(e.jauge);
            // La pièce et sa valeur paraissent dès le premier pas.
            bool baps = e.pas >= 0 && Posee.baps > 0;
            if (pieceDuNiveau != null && pieceDuNiveau.gameObject.activeSelf != baps) pieceDuNiveau.gameObject.SetActive(baps);
            if (bapsDuNiveau != null && bapsDuNiveau.gameObject.activeSelf != baps) bapsDuNiveau.gameObject.SetActive(baps);
            var groupe = piste != null ? piste.GetComponent<CanvasGroup>() : null;
            if (groupe != null) groupe.alpha = e.opacite;
            PoserLeReflet(e.reflet);
        }

        /// Le reflet : une lumière qui GLISSE sur la jauge (le sinus borne l'opacité à 0 aux deux
        /// bouts). `position` négative : pas de reflet.
        private void PoserLeReflet(float position)
        {
            if (reflet == null) return;
            // A negative position, or a hidden track, hides the highlight. PoserLeNiveauFinal
            // relies on this by passing -1.
            bool montrer = position >= 0f && piste != null && piste.gameObject.activeSelf;
            if (reflet.gameObject.activeSelf != montrer) reflet.gameObject.SetActive(montrer);
            if (!montrer) return;
            float largeur = piste.rect.width;
            RectTransform rt = reflet.rectTransform;
            rt.sizeDelta = new Vector2(largeur * 0.34f, piste.rect.height * 2.4f);
            // At position 0 the highlight sits fully left of the track, and at 1 fully right of
            // it. With a track 200 wide, the highlight is 68 wide and its x goes from -34 to 234.
            rt.anchoredPosition = new Vector2(Mathf.Lerp(-rt.sizeDelta.x * 0.5f,
                largeur + rt.sizeDelta.x * 0.5f, position), 0f);
            // The sine is 0 at position 0 and at position 1 and reaches 1 at 0.5. The highlight
            // therefore fades in and out at the ends of its pass.
            Color c = reflet.color; c.a = Mathf.Sin(position * Mathf.PI);
            reflet.color = c;
        }

        /// L'état final : la valeur à pleine taille et pleine opacité, la jauge opaque, sans reflet.
        private void PoserLeNiveauFinal()
        {
            if (valeur != null) { valeur.rectTransform.localScale = Vector3.one; valeur.alpha = 1f; }
            var groupe = piste != null ? piste.GetComponent<CanvasGroup>() : null;
            if (groupe != null) groupe.alpha = 1f;
            PoserLeReflet(-1f);
        }

        /// Pousse la tuile à une progression arbitraire (0..1).
        /// 0 : l'état de départ ; 1 : le total.
        public void Avancer(float progression)
        {
            if (!Posee.visible) return;
            // The ease is applied once here. The counter index and the gauge therefore follow the
            // same curve.
            float p = UI2ChronologieDuMoment.OutQuart(Mathf.Clamp01(progression));
            // Le pas vient du cache précalculé (PrecalculerLesTextes) : ZÉRO GCAlloc dans la boucle.
            if (Posee.compteur >= 0 && valeur != null && cacheDuCompte.Length != 0)
            {
                // La courbe ralentit vers la fin ; le dernier pas donne le total exact.
                int i = Mathf.RoundToInt(p * (cacheDuCompte.Length - 1));
                // The text is assigned only when the step changes. TMP then does not rebuild the
                // mesh on frames where the number stays the same.
                if (i != pasEcrit) { pasEcrit = i; valeur.text = cacheDuCompte[i]; }
            }
            PoserLaJauge(p);
        }

        /// Le cache des COMPTEURS de la tuile, calculé UNE FOIS à la pose avec Formater.
        private void PrecalculerLesTextes(UI2ModeleDesResultats.Tuile t)
        {
            // Les pas du compteur.
            if (t.compteur >= 0)
            {
                const int nPas = 64;
                // The 64-entry array is reused when its size already matches. Only the strings
                // inside it are new on each pose.
                if (cacheDuCompte.Length != nPas) cacheDuCompte = new string[nPas];
                for (int i = 0; i < nPas; i++)
                {
                    // Step i holds the total scaled by i/63. For a total of 1000, step 32 gives
                    // 1000 × 32/63 ≈ 507.9, which rounds to 508, and step 63 gives 1000 exactly.
                    int val = Mathf.RoundToInt(t.compteur * (i / (float)(nPas - 1)));
                    int n = Formater(val, t.prefixe, t.suffixe, tampon);
                    cacheDuCompte[i] = new string(tampon, 0, n);
                }
            }
            else cacheDuCompte = new string[0];

            // Le compteur de niveau : un texte par niveau affiché.
            if (t.niveauMonte && t.niveauArrivee > 0)
            {
                // The cache starts one level below the start, matching the step -1 case in
                // PoserLeNiveau. For example, start 5 and arrival 8 give first 4 and five texts, 4
                // through 8.
                premierNiveauEnCache = Mathf.Max(1, t.niveauDepart - 1);
                // At least one entry is kept even if arrival is below the first cached level.
                int nombre = Mathf.Max(1, t.niveauArrivee - premierNiveauEnCache + 1);
                cacheDesNiveaux = new string[nombre];
                for (int i = 0; i < nombre; i++)
                {
                    int n = Formater(premierNiveauEnCache + i, t.prefixeNiveau, t.suffixeNiveau, tampon);
                    cacheDesNiveaux[i] = new string(tampon, 0, n);
                }
            }
            else cacheDesNiveaux = new string[0];
        }

        /// Écrit le préfixe, le nombre groupé par milliers (espace insécable) et le suffixe dans
        /// le tampon ; rend la longueur écrite.
        public static int Formater(int n, string prefixe, string suffixe, char[] tampon)
        {
            int i = 0;
            if (!string.IsNullOrEmpty(prefixe))
                for (int k = 0; k < prefixe.Length && i < tampon.Length; k++) tampon[i++] = prefixe[k];
            // Only the digits of the absolute value are written. The number of digits is counted
            // first so that the text can be filled from the right.
            int abs = Mathf.Abs(n), digits = 1;
            for (int v = abs; v >= 10; v /= 10) digits++;
            // One separator is needed for every full group of three digits beyond the first digit.
            // For example, 1234567 has 7 digits and 2 separators, so fin = i + 9 and the text
            // reads 1 234 567 with non-breaking spaces.
            int groups = (digits - 1) / 3, fin = i + digits + groups;
            // If the number does not fit in the buffer, only the prefix is kept and its length is
            // returned.
            if (fin > tampon.Length) return i;
            int p = fin - 1, placees = 0, v2 = abs;
            do
            {
                // Digits are placed from the right. Before every fourth, seventh and later digit,
                // a 0xA0 non-breaking space is inserted so that the groups never wrap apart.
                if (placees > 0 && placees % 3 == 0) tampon[p--] = (char)0xA0;
                tampon[p--] = (char)('0' + v2 % 10); v2 /= 10; placees++;
            } while (v2 > 0);
            i = fin;
            if (!string.IsNullOrEmpty(suffixe))
                for (int k = 0; k < suffixe.Length && i < tampon.Length; k++) tampon[i++] = suffixe[k];
            return i;
        }

        /// Remplit la jauge : la part déjà acquise, puis ce qui vient d'être gagné.
        private void PoserLaJauge(float progression)
        {
            if (!Posee.jauge || partAvant == null || partGagnee == null) return;
            float avant = Posee.jaugeAvant;
            // For example, before 0.3, after 0.7 and progression 0.5 give a current value of 0.5.
            // The gained part then spans 0.3 to 0.5 of the track.
            float courante = Mathf.Lerp(avant, Posee.jaugeApres, progression);
            Etirer(partAvant, 0f, avant);
            // Max keeps the gained part from ending before it starts if the after value is lower
            // than the before value.
            Etirer(partGagnee, avant, Mathf.Max(avant, courante));
            // A gain under 0.001 of the track is hidden rather than drawn as a sliver.
            partGagnee.gameObject.SetActive(courante > avant + 0.001f);
        }

        private static void Etirer(RectTransform r, float de, float a)
        {
            r.anchorMin = new Vector2(de, 0f); r.anchorMax = new Vector2(a, 1f);
            r.offsetMin = r.offsetMax = Vector2.zero;
            // An empty or reversed span turns its part off.
            r.gameObject.SetActive(a > de + 0.001f);
        }

        /// La jauge du monte-de-niveau, entre x0 et x1 : seulement s'il y a la place.
        private void PoserLaJaugeDuNiveau(float x0, float x1, float y,
            UI2ModeleDesResultats.Tuile t)
        {
            // The level gauge is drawn only if it is at least three heights long. With a height of
            // 12, that means 36 units.
            bool dessiner = t.jauge && piste != null && x1 - x0 >= hauteurJauge * 3f;
            Allumer(piste, dessiner);
            if (dessiner) Placer(piste, x0, y, x1 - x0, hauteurJauge);
        }

        /// La largeur RÉELLE (TMP) d'un texte affiché ; 0 s'il est absent, éteint ou vide.
        private static float Chasse(TextMeshProUGUI t)
        {
            if (t == null || !t.gameObject.activeSelf || string.IsNullOrEmpty(t.text)) return 0f;
            // The width is rounded up so that boxes sized from it do not clip the last glyph.
            return Mathf.Ceil(t.GetPreferredValues(t.text).x);
        }

        /// La tuile étroite : l'icône à gauche, la valeur à DROITE jusqu'au bord, l'étiquette au
        /// bord droit ; la lecture dessous, avec sa coche et sa puce ; en bas la jauge ou le lien.
        private void DisposerEnColonne(Vector2 boite, bool aIcone, UI2ModeleDesResultats.Tuile t)
        {
            // L'icône ET la valeur à la MÊME base.
            float iconeTaille = corpsGain * 0.95f, valeurH = corpsGain * 1.15f;
            // The y values are vertical centres measured down from the top. With pad 14 and
            // corpsGain 46, the value height is 52.9 and baseY is about -40.45.
            float baseY = -pad - valeurH * 0.5f, gauche = pad;
            float ligneH = corpsGain * 1.22f, metaH = corpsMeta * 1.3f;
            if (aIcone) { Placer(icone.rectTransform, gauche, baseY, iconeTaille, iconeTaille); gauche += iconeTaille + 10f; }
            Placer(valeur != null ? valeur.rectTransform : null, gauche, baseY, boite.x - gauche - pad, ligneH);
            // The label is placed 4 units lower than the value centre and right-aligned on the
            // inner right edge.
            PlacerADroite(etiquette != null ? etiquette.rectTransform : null, boite.x - pad, baseY + 4f, Chasse(etiquette) + 2f, metaH);

            // LE MONTE-DE-NIVEAU : la jauge sur la ligne de la valeur, le portrait à gauche, la « LIGNE » à ses côtés, la pièce et les BAPs dessous.
            if (t.niveauMonte)
            {
                // The level gauge starts after the value text with extra margin. It ends before
                // the label, when there is a label, so that the two do not overlap.
                PoserLaJaugeDuNiveau(gauche + Chasse(valeur) * 1.15f + 18f,
                    boite.x - pad - (Chasse(etiquette) > 0f ? Chasse(etiquette) + 14f : 0f), baseY, t);
                // The portrait scales with corpsGain, so it is 62 when corpsGain is 46. It is
                // capped by the height left under the value line.
                float portraitTaille = Mathf.Min(62f * corpsGain / 46f, boite.y - pad * 2f - valeurH - 6f);
                float portraitY = -pad - valeurH - 6f - portraitTaille * 0.5f;
                Placer(miniature != null ? miniature.rectTransform : null, pad,
                    portraitY, portraitTaille, portraitTaille);

                // La « LIGNE » à droite du portrait, jusqu'au bord de la tuile.
                float texteX = pad + portraitTaille + 12f;
                Placer(ligne != null ? ligne.rectTransform : null, texteX,
                    portraitY - corpsMeta * 0.55f, boite.x - texteX - pad, corpsMeta * 1.3f);
                Placer(pieceDuNiveau != null ? pieceDuNiveau.rectTransform : null, texteX,
                    portraitY + corpsMeta * 0.6f, corpsMeta, corpsMeta);
                Placer(bapsDuNiveau != null ? bapsDuNiveau.rectTransform : null,
                    texteX + corpsMeta + 6f, portraitY + corpsMeta * 0.6f,
                    boite.x - texteX - corpsMeta - 6f - pad, corpsMeta * 1.3f);
                return;
            }

            // La lecture sous la valeur : plus petite quand une ligne du bas ou la puce l'accompagne.
            bool lectureSurDeuxLignes = t.jauge || !string.IsNullOrEmpty(t.bas) || !string.IsNullOrEmpty(t.lien);
            // The reading line uses the smaller meta size whenever a bottom line, a link or a chip
            // shares the tile. It uses the larger reading size only when it is alone.
            float lectureTaille = lectureSurDeuxLignes || (puce != null && puce.gameObject.activeSelf) ? corpsMeta : corpsLecture;
            float meta = lectureSurDeuxLignes ? 6f : 14f;
            float y = baseY - valeurH * 0.5f - meta - lectureTaille * 0.65f;
            float lectureGauche = pad;

            // La coche devant la lecture ; la lecture en vert quand elle est cochée.
            if (coche != null && coche.gameObject.activeSelf) { float coteCoche = lectureTaille * 0.72f; Placer(coche.rectTransform, lectureGauche, y, coteCoche, coteCoche); lectureGauche += coteCoche + 8f; }
            if (ligne != null) { ligne.fontSize = lectureTaille; ligne.color = t.coche ? UI2Clair.Resultats.VertLisible : UI2Clair.EncreDouce; }
            float lectureLargeur = Chasse(ligne);
            Placer(ligne != null ? ligne.rectTransform : null, lectureGauche, y, Mathf.Min(lectureLargeur + 2f, boite.x - lectureGauche - pad), lectureTaille * 1.3f);

            // La puce, juste après la lecture, sans dépasser le bord droit.
            if (puce != null && puce.gameObject.activeSelf)
            {
                float wP = Chasse(puceTexte) + corpsMeta * 0.7f, hP = corpsMeta * 1.35f;
                // The chip follows the reading line, but Min pulls it back inside the right edge.
                // On long lines it may cover the end of the text.
                Placer(puce, Mathf.Min(lectureGauche + lectureLargeur + 8f, boite.x - pad - wP), y, wP, hP);
            }

            // The bottom line is measured from the tile's lower edge, so it stays pinned there
            // whatever the tile height.
            float yBas = -boite.y + pad + corpsMeta * 0.5f; // la ligne du bas
            if (t.jauge || !string.IsNullOrEmpty(t.bas))
            {
                float wBas = Chasse(bas);
                Placer(bas != null ? bas.rectTransform : null, pad, yBas, wBas + 2f, corpsMeta * 1.3f);
                if (piste != null && t.jauge)
                {
                    float jx = pad + wBas + 14f;
                    // The track keeps a width of at least 8, even when the bottom text fills the
                    // row.
                    Placer(piste, jx, yBas, Mathf.Max(8f, boite.x - pad - jx), hauteurJauge);
                }
            }
            if (!string.IsNullOrEmpty(t.lien))
            {
                float wLien = Chasse(lien);
                Placer(lien != null ? lien.rectTransform : null, pad, yBas, wLien + 2f, corpsMeta * 1.3f);
                Placer(chevron != null ? chevron.rectTransform : null, pad + wLien + corpsMeta * 0.25f,
                    yBas, corpsMeta * 0.56f, corpsMeta * 0.56f);
            }
        }

        /// La large : icône à GAUCHE, et la valeur juste après, à sa bonne taille (ni plus ni moins),
        /// ses étiquettes à DROITE ; la lecture sur la ligne du bas.
        private void DisposerEnLargeur(Vector2 boite, bool aIcone, UI2ModeleDesResultats.Tuile t)
        {
            // L'icône ET la valeur à la MÊME base.
            float iconeTaille = corpsGain * 0.95f, valeurH = corpsGain * 1.15f;
            float baseY = -pad - valeurH * 0.5f;
            float gauche = pad;
            if (aIcone) { Placer(icone.rectTransform, gauche, baseY, iconeTaille, iconeTaille); gauche += iconeTaille + 16f; }
            float valeurLargeur = Chasse(valeur);
            Placer(valeur != null ? valeur.rectTransform : null, gauche, baseY, valeurLargeur + 2f, corpsGain * 1.22f);
            // Level-up tiles leave 15 % extra width after the value, matching the column layout.
            float metaX = gauche + valeurLargeur * (t.niveauMonte ? 1.15f : 1f) + 24f; // où commencent étiquette/ligne/jauge

            // LE MONTE-DE-NIVEAU : le portrait à droite (à mi-hauteur), la « LIGNE » en bas, la pièce, les BAPs et la jauge après la valeur.
            if (t.niveauMonte)
            {
                float portraitTaille = Mathf.Min(92f, boite.y - pad * 2f);
                Placer(miniature != null ? miniature.rectTransform : null, boite.x - pad - portraitTaille,
                    -boite.y * 0.5f, portraitTaille, portraitTaille);
                float ligneY = -boite.y + pad + 2f + corpsLecture * 0.6f;
                Placer(ligne != null ? ligne.rectTransform : null, pad, ligneY,
                    boite.x - pad * 3f - portraitTaille, corpsLecture * 1.3f);
                Placer(pieceDuNiveau != null ? pieceDuNiveau.rectTransform : null, metaX,
                    baseY, corpsMeta, corpsMeta);
                Placer(bapsDuNiveau != null ? bapsDuNiveau.rectTransform : null,
                    metaX + corpsMeta + 8f, baseY, Chasse(bapsDuNiveau) + 2f, corpsMeta * 1.3f);
                // Without BAPs, the gauge starts where the coin would have been.
                float jaugeX = t.baps > 0 ? metaX + corpsMeta + 8f + Chasse(bapsDuNiveau) + 18f : metaX;
                PoserLaJaugeDuNiveau(jaugeX,
                    boite.x - pad * 2f - portraitTaille, baseY, t);
                return;
            }

            // Sur la ligne de la valeur : le bas et la jauge, sinon le bas ou l'étiquette au bord droit.
            if (t.jauge)
            {
                float bw = Chasse(bas);
                Placer(bas != null ? bas.rectTransform : null, metaX, baseY, bw + 2f, corpsMeta * 1.3f);
                float jx = metaX + bw + 18f;
                Placer(piste, jx, baseY, Mathf.Max(8f, boite.x - pad - jx), hauteurJauge);
            }
            else if (!string.IsNullOrEmpty(t.bas))
                PlacerADroite(bas != null ? bas.rectTransform : null, boite.x - pad, baseY, Chasse(bas) + 2f, corpsMeta * 1.3f);
            else if (!string.IsNullOrEmpty(t.etiquette))
                PlacerADroite(etiquette != null ? etiquette.rectTransform : null, boite.x - pad, baseY,
                    Chasse(etiquette) + 2f, corpsMeta * 1.3f);

            float ligneHauteur = corpsLecture;
            float gauche2 = pad, y = -boite.y + pad + 2f + ligneHauteur * 0.6f;  // la coche et la ligne de dessous
            if (coche != null && coche.gameObject.activeSelf) { float c = ligneHauteur * 0.72f; Placer(coche.rectTransform, gauche2, y, c, c); gauche2 += c + 12f; }
            if (ligne != null) { ligne.fontSize = ligneHauteur; ligne.color = t.coche ? UI2Clair.Resultats.VertLisible : UI2Clair.EncreDouce; }
            float ligneLargeur = Chasse(ligne);
            Placer(ligne != null ? ligne.rectTransform : null, gauche2, y, ligneLargeur + 2f, ligneHauteur * 1.3f);
            if (puce != null && puce.gameObject.activeSelf)
            {
                float w = Chasse(puceTexte) + corpsMeta * 0.7f;
                Placer(puce, gauche2 + ligneLargeur + 12f, y, w, corpsMeta * 1.35f);
            }
            if (!string.IsNullOrEmpty(t.lien))
            {
                float wLien = Chasse(lien);
                // The link is right-aligned, with room left for the chevron after it.
                float x = boite.x - pad - corpsMeta * 0.9f - wLien;
                Placer(lien != null ? lien.rectTransform : null, x, y, wLien + 2f, corpsMeta * 1.3f);
                Placer(chevron != null ? chevron.rectTransform : null, x + wLien + corpsMeta * 0.25f, y,
                    corpsMeta * 0.56f, corpsMeta * 0.56f);
            }
        }

        /// L'étendue verticale réelle de l'encre d'un texte, dans le repère donné : mesurée sur
        /// les CARACTÈRES visibles (textInfo.characterInfo), pas sur la boîte.
        private static void Encre(TextMeshProUGUI t, RectTransform repere, ref float haut, ref float bas)
        {
            if (t == null || !t.gameObject.activeInHierarchy || string.IsNullOrEmpty(t.text)) return;
            // The mesh is forced to update because the texts were set during this pose. Without
            // it, textInfo could still describe the previous text.
            t.ForceMeshUpdate();
            TMP_TextInfo info = t.textInfo;
            if (info == null || info.characterInfo == null) return;
            for (int i = 0; i < info.characterCount; i++)
            {
                TMP_CharacterInfo ci = info.characterInfo[i];
                if (!ci.isVisible) continue;
                // The glyph corners are converted from the text's space into the tile's space.
                // This lets the ink of different texts be compared directly.
                float a = repere.InverseTransformPoint(t.transform.TransformPoint(ci.bottomLeft)).y;
                float b = repere.InverseTransformPoint(t.transform.TransformPoint(ci.topRight)).y;
                haut = Mathf.Max(haut, Mathf.Max(a, b)); bas = Mathf.Min(bas, Mathf.Min(a, b));
            }
        }

        /// L'écart ENTRE LES DEUX LIGNES : au moins quatre unités d'encre à encre. La ligne du
        /// haut monte et celle du bas descend, chacune dans la marge qui lui reste.
        private void DesserrerLesDeuxLignes(Vector2 boite)
        {
            RectTransform repere = (RectTransform)transform;
            float valeurHaut = float.MinValue, valeurBas = float.MaxValue;
            float bodyHaut = float.MinValue, bodyBas = float.MaxValue;
            Encre(valeur, repere, ref valeurHaut, ref valeurBas);
            Encre(etiquette, repere, ref valeurHaut, ref valeurBas);
            Encre(bas, repere, ref valeurHaut, ref valeurBas);
            Encre(bapsDuNiveau, repere, ref valeurHaut, ref valeurBas);
            Encre(ligne, repere, ref bodyHaut, ref bodyBas);
            Encre(lien, repere, ref bodyHaut, ref bodyBas);
            Encre(puceTexte, repere, ref bodyHaut, ref bodyBas);
            // A sentinel left untouched means one of the two rows has no visible ink, so there is
            // nothing to space out.
            if (valeurHaut == float.MinValue || bodyHaut == float.MinValue) return;
            const float rivage = 4f;
            // The gap is measured from the lowest ink of the top row to the highest ink of the
            // bottom row. For example, a top bottom of -60 and a bottom top of -58 overlap by 2,
            // so trou = 6.
            float trou = rivage - (valeurBas - bodyHaut);
            if (trou <= 0f) return;
            // La ligne du haut MONTE (sous le bord haut), celle du bas DESCEND (au-dessus du bord bas)
            float montant = Mathf.Max(0f, -pad - valeurHaut);
            float descendant = Mathf.Max(0f, bodyBas - (-boite.y + pad));
            // The top row rises by at least half the shortfall, or by more if the bottom row lacks
            // room. It never rises past the top padding. For example, with trou 6, room above 10
            // and room below 10, the row rises 3 and drops 3.
            float lever = Mathf.Min(montant, Mathf.Max(trou * 0.5f, trou - descendant));
            float baisser = Mathf.Min(descendant, trou - lever);
            // Only active parts are shifted. This must run after the layout, because the layout
            // resets every anchoredPosition.
            foreach (Component c in new Component[] { icone, valeur, etiquette, bas, piste, pieceDuNiveau, bapsDuNiveau }) Decaler(c, lever);
            foreach (Component c in new Component[] { coche, ligne, puce, lien, chevron }) Decaler(c, -baisser);
        }
        private static void Decaler(Component c, float dy)
        {
            if (c != null && c.gameObject.activeSelf)
                ((RectTransform)c.transform).anchoredPosition += new Vector2(0f, dy);
        }

        private static void Ecrire(TextMeshProUGUI t, string texte)
        {
            // On ne touche qu'au texte : la tuile garde son habillage.
            if (t == null) return;
            bool present = !string.IsNullOrEmpty(texte);
            t.text = present ? texte : string.Empty;
            // Empty text also turns the object off. Chasse and Encre then treat it as absent and
            // measure 0.
            t.gameObject.SetActive(present);
        }
        private static void Allumer(Component c, bool allume)
        {
            // SetActive is called only on a real change, which avoids redundant activation events
            // each frame.
            if (c != null && c.gameObject.activeSelf != allume) c.gameObject.SetActive(allume);
        }
        /// Place un enfant de la tuile : ancré en haut-gauche de la tuile, x depuis le bord
        /// gauche, y le centre vertical de l'enfant depuis le haut de la tuile (négatif vers le bas).
        private static void Placer(RectTransform r, float x, float yCentre, float largeur, float hauteur)
        {
            if (r == null) return;
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 0.5f);
            // A negative width, which happens when the tile is too narrow, is clamped to 0.
            r.sizeDelta = new Vector2(Mathf.Max(0f, largeur), hauteur);
            r.anchoredPosition = new Vector2(x, yCentre);
        }
        /// Idem mais le pivot à DROITE (étiquette alignée sur le bord droit) : le x est le
        /// bord droit souhaité.
        private static void PlacerADroite(RectTransform r, float xDroite, float yCentre, float largeur, float hauteur)
        {
            if (r == null) return;
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(1f, 0.5f);
            r.sizeDelta = new Vector2(Mathf.Max(0f, largeur), hauteur);
            r.anchoredPosition = new Vector2(xDroite, yCentre);
        }
    }

    /// Les éléments d'une pièce affichée. Le nom du sprite d'icône déjà posé est retenu.
    [Serializable]
    public sealed class UI2PieceVue
    {
        public RectTransform racine;        // l'objet de la pièce
        public UI2Surface corps;            // la face de la pièce
        public Image corpsGachette;         // la face du côté gâchette
        public TMP_Text lettre;             // la lettre
        public Image symbole;               // le symbole
        public Image bille;                 // la bille
        public Image icone;                 // l'icône
        [NonSerialized] public string iconeDemandee; // le nom du sprite déjà posé
    }
}
