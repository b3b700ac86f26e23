/*
 * Runs the collection screen's showcase: opening, closing and cycling reward families, wiring its
 * buttons and events, driving the open/close and scene-width tweens, and feeding the reward
 * preview on the stage. Opening a family resets the model state, rebuilds the articles and the
 * strip, repaints the panels, then either plays the locker-to-showcase transition or animates the
 * scene width. The fields etat, transition and largeurDeLaScene are shared by the tween code and
 * the instant paths, so each path kills the running tween before writing them. The ceiling helpers
 * fit the posed model under the top UI pieces by comparing its extents, and where needed its baked
 * vertices, against their rectangles in the box's local space.
 */
using System.Collections.Generic;
using DG.Tweening;
using DG.Tweening.Core;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2CollectionScreen
    {
        /// <summary>
        /// Reports whether any vertex of the current pose lies above the bottom line and between
        /// the left and right lines. The three lines are given in scaled space and are mapped back
        /// to unscaled pose space by undoing a scale about the feet. With no renderer or mesh it
        /// answers true, so the caller keeps its coarse overlap result.
        /// </summary>
        private bool UnSommetCroise(SkinnedMeshRenderer peau, RectTransform boite, Vector2 pieds, float facteur, float gauche, float droite, float bas)
        {
            if (peau == null || peau.sharedMesh == null)
            {
                return true;
            }
            // The baked mesh is created once and reused on every call; OnDestroy frees it.
            if (cuissonDuCadrage == null)
            {
                cuissonDuCadrage = new Mesh { name = "CadrageDeLaVitrine (cuisson)", hideFlags = HideFlags.DontSave };
            }
            // Baking without scale gives the vertices in the renderer's local space for the
            // current animated pose, which the next matrix then scales and maps into the box's space.
            peau.BakeMesh(cuissonDuCadrage, false);
            // Fills the shared vertex list, which is cleared before returning so the next call
            // starts empty.
            cuissonDuCadrage.GetVertices(sommetsDuCadrage);
            Matrix4x4 depuisPolice = boite.worldToLocalMatrix * peau.transform.localToWorldMatrix;
            // Clamped so a zero or negative factor cannot cause a division by zero.
            float f = Mathf.Max(facteur, 0.0001f);
            // Inverse of scaling about pieds: with pieds.x 0, gauche -50 and a factor of 0.5,
            // retour becomes -100, the unscaled x that lands on -50 after scaling.
            float retour = pieds.x + (gauche - pieds.x) / f;
            float avance = pieds.x + (droite - pieds.x) / f;
            float descente = pieds.y + (bas - pieds.y) / f;
            bool levee = false;
            // Stops at the first vertex that qualifies.
            for (int i = 0; i < sommetsDuCadrage.Count && !levee; i++)
            {
                Vector3 p = depuisPolice.MultiplyPoint3x4(sommetsDuCadrage[i]);
                levee = p.y > descente && p.x >= retour && p.x <= avance;
            }
            sommetsDuCadrage.Clear();
            return levee;
        }

        protected override void OnDestroy()
        {
            if (cuissonDuCadrage != null)
            {
                // Destroy is not allowed in edit mode, so DestroyImmediate is used there.
                if (Application.isPlaying)
                {
                    Destroy(cuissonDuCadrage);
                }
                else
                {
                    DestroyImmediate(cuissonDuCadrage);
                }
                cuissonDuCadrage = null;
            }
            // The flag makes the shared soft-cut copies be released at most once per screen.
            if (copiesDoucesTenues)
            {
                copiesDoucesTenues = false;
                UI2CopiesDeDecoupeDouce.Rendre();
            }
            base.OnDestroy();
        }

        /// <summary>
        /// Lowers the ceiling to just under each active top piece that the scaled model would
        /// overlap, and returns the lowest result. Without top pieces or model extents the ceiling
        /// is returned unchanged.
        /// </summary>
        private float SousLesPiecesDuHaut(RectTransform boite, float plafond, Vector2 pieds, float facteur)
        {
            RectTransform[] reperes = miseEnPage != null ? miseEnPage.reperesDuHaut : null;
            if (reperes == null || etenduesDuCadrage.Count == 0)
            {
                return plafond;
            }
            // Margin in box units kept around each piece; a piece whose bottom is at 400 can pull
            // the ceiling down to 390.
            const float mili = 10f;
            for (int i = 0; i < reperes.Length; i++)
            {
                RectTransform repere = reperes[i];
                if (repere == null || !repere.gameObject.activeInHierarchy)
                {
                    continue;
                }
                repere.TryGetComponent(out TMP_Text texte);
                // Text that changed or has no computed glyphs yet is rebuilt so its text bounds
                // are current before they are measured.
                if (texte != null && (texte.havePropertiesChanged || texte.textInfo == null || texte.textInfo.characterCount == 0) && !string.IsNullOrEmpty(texte.text))
                {
                    texte.ForceMeshUpdate();
                }
                float p0, p1, p2;
                // For text with glyphs only the drawn glyph area counts; otherwise the whole
                // rectangle is used.
                if (texte != null && texte.textInfo != null && texte.textInfo.characterCount > 0)
                {
                    Bounds liseré = texte.textBounds;
                    coinsDUnePieceDuHaut[0] = repere.TransformPoint(new Vector3(liseré.min.x, liseré.min.y, 0f));
                    coinsDUnePieceDuHaut[1] = repere.TransformPoint(new Vector3(liseré.min.x, liseré.max.y, 0f));
                    coinsDUnePieceDuHaut[2] = repere.TransformPoint(new Vector3(liseré.max.x, liseré.max.y, 0f));
                    coinsDUnePieceDuHaut[3] = repere.TransformPoint(new Vector3(liseré.max.x, liseré.min.y, 0f));
                }
                else
                {
                    repere.GetWorldCorners(coinsDUnePieceDuHaut);
                }
                // p0 and p1 end as the piece's left and right x and p2 as its bottom y, all in the
                // box's local space.
                p0 = float.MaxValue;
                p1 = float.MinValue;
                p2 = float.MaxValue;
                for (int c = 0; c < 4; c++)
                {
                    Vector3 local = boite.InverseTransformPoint(coinsDUnePieceDuHaut[c]);
                    p0 = Mathf.Min(p0, local.x);
                    p1 = Mathf.Max(p1, local.x);
                    p2 = Mathf.Min(p2, local.y);
                }
                // A piece sitting at or above the current ceiling cannot lower it.
                if (p2 - mili >= plafond)
                {
                    continue;
                }
                bool croise = false;
                for (int e = 0; e < etenduesDuCadrage.Count && !croise; e++)
                {
                    // Each extent packs the model's top y in x and its left and right x in y and
                    // z, unscaled; they are scaled about the feet by the factor before the test.
                    Vector3 pied = etenduesDuCadrage[e];
                    float bas = pieds.y + (pied.x - pieds.y) * facteur;
                    float arriere = pieds.x + (pied.y - pieds.x) * facteur;
                    float avant = pieds.x + (pied.z - pieds.x) * facteur;
                    croise = bas > p2 - mili && avant >= p0 - mili && arriere <= p1 + mili;
                    // The rectangle test is only coarse; when a skinned renderer matches this
                    // extent, its vertices decide.
                    if (croise && e < peauxDuCadrage.Count && peauxDuCadrage[e] != null)
                    {
                        croise = UnSommetCroise(peauxDuCadrage[e], boite, pieds, facteur, p0 - mili, p1 + mili, p2 - mili);
                    }
                    if (croise)
                    {
                        plafond = Mathf.Min(plafond, p2 - mili);
                    }
                }
            }
            return plafond;
        }

        /// <summary>
        /// Returns the scale that brings the model's top under the ceiling, between 0.32 and 1.
        /// With sommet 300, racinePosee 100 and rapport 1 the height is 200; a ceiling of 150 over
        /// racineNominale 50 gives 100 / 200 = 0.5, while a ceiling of 60 gives 0.05, clamped to
        /// 0.32.
        /// </summary>
        private static float FacteurQuiTient(float sommet, float racinePosee, float rapport, float plafond, float racineNominale)
        {
            float hauteur = (sommet - racinePosee) * rapport;
            // An unmeasured top (float.MinValue) or a height of 1 unit or less leaves the model at
            // full scale.
            if (sommet <= float.MinValue || hauteur <= 1f)
            {
                return 1f;
            }
            return Mathf.Clamp((plafond - racineNominale) / hauteur, 0.32f, 1f);
        }

        /// <summary>
        /// True when the renderer sits under the hat or face joint; Unity's IsChildOf also matches
        /// the joint itself.
        /// </summary>
        private static bool EstUnePieceDeLaTenue(Character modele, Transform rendu)
        {
            return (modele.hatJoint != null && rendu.IsChildOf(modele.hatJoint))
                || (modele.faceJoint != null && rendu.IsChildOf(modele.faceJoint));
        }
        public float ReculDeLaVitrine
        {
            get { return reculPose; }
        }

        /// <summary>
        /// Poses the viewed creature on the stage with its base creature, showcase size and outfit,
        /// then applies its tint; does nothing without a stage or a viewed creature.
        /// </summary>
        private void PoserLaCreatureSansEssai()
        {
            string fumigene = UI2Cosmetiques.CreatureRegardee;
            if (vedetteStage == null || string.IsNullOrEmpty(fumigene))
            {
                return;
            }
            vedetteStage.PoserPourUnSiege(fumigene, UI2Cosmetiques.CreatureDeBasePour(fumigene), UI2TailleCreature.Vedette, UI2Tenue.De(fumigene));
            vedetteStage.AppliquerTeinte(UI2Cosmetiques.CouleurDeTeinte(fumigene));
        }

        /// <summary>
        /// Sets up the reward preview on the stage and plays the effect for the shown entry
        /// according to its kind. The area falls back from the effects window to the scene, and to
        /// the stage's own box when there is no layout.
        /// </summary>
        private void JouerDansLaVitrine(string kind, UI2EditeurDeCarte.Entree montree)
        {
            if (vedetteStage == null)
            {
                return;
            }
            apercu = UI2ApercuDeRecompense.Assurer(vedetteStage);
            apercu.PoserLeDisqueDuJeu(disqueMaillage, disqueMateriau);
            RectTransform area = miseEnPage != null
                ? (miseEnPage.fenetreDesEffets != null ? miseEnPage.fenetreDesEffets : miseEnPage.scene)
                : vedetteStage.Boite();
            List<RectTransform> decors = new List<RectTransform>(8);
            if (miseEnPage != null)
            {
                decors.Add(miseEnPage.fiche);
                decors.Add(miseEnPage.bande);
                decors.Add(miseEnPage.rangeeDeBande);
                decors.Add(miseEnPage.rail);
                if (miseEnPage.reperesDuHaut != null)
                {
                    decors.AddRange(miseEnPage.reperesDuHaut);
                }
            }
            // A null is added when there is no replay button, so the array may hold null entries.
            decors.Add(boutonRejouer != null ? boutonRejouer.transform as RectTransform : null);
            apercu.PoserLaVitrine(area, decors.ToArray());
            // With an effects window there is no scene ceiling; otherwise the scene ceiling bounds
            // the effect.
            apercu.PoserLePlafond(miseEnPage != null && miseEnPage.fenetreDesEffets != null ? new RectTransform[0] : new[] { plafondDeLaScene });
            apercu.PoserLePlafondDeLaBulle(plafondDeLaScene);
            string cible = UI2Cosmetiques.CreatureRegardee;
            // Falls back to the player colour source at index 0 when the creature has no tint.
            Color couleur = UI2Cosmetiques.CouleurDeTeinte(cible) ?? UI2CouleurDeJoueur.Source(cible, 0);
            // In filmed fallback mode a shown effect card replaces the live preview.
            if (effetsFilmesEnRepli && MontrerLaCarteDEffet(kind, montree))
            {
                return;
            }
            CacherLaCarteDEffet();
            // Nothing shown, a "none" entry, an empty key or a faceplate stops the preview.
            if (montree == null || montree.aucune || string.IsNullOrEmpty(montree.cle) || kind == "faceplate")
            {
                apercu.Arreter();
                return;
            }
            if (kind == "emote")
            {
                apercu.MontrerUneEmote(montree.cle, montree.forme, bulleApercu, coucheApercu, couleur);
                return;
            }
            // A palette is previewed on an aura: the equipped aura, or AuraDeDemonstration when
            // none is equipped.
            if (kind == "palette")
            {
                string aura = UI2RecompensesDuCompte.CleDeContenu(UI2RecompensesDuCompte.Equipe.aura);
                apercu.MontrerUnEffet("aura", string.IsNullOrEmpty(aura) ? AuraDeDemonstration : aura, montree.cle, couleur);
                return;
            }
            // Every other kind is previewed with the equipped palette's key.
            apercu.MontrerUnEffet(kind, montree.cle, UI2RecompensesDuCompte.CleDeContenu(UI2RecompensesDuCompte.Equipe.palette), couleur);
        }

        /// <summary>
        /// Finds the entry equipped for the open family. Emotes are looked up by the current wheel
        /// slot; other families take the first equipped entry in the list, then fall back to the
        /// account's equipped identity, which for boomerangs depends on disqueSkin.
        /// </summary>
        private UI2EditeurDeCarte.Entree EntreeEquipee()
        {
            if (FamilleDeRecompense == "emote")
            {
                string identite = UI2RecompensesDuCompte.Equipe.Emote(emplacementDeRoue);
                // An emote missing from the list is rebuilt from the account's objects.
                return string.IsNullOrEmpty(identite) ? null : (Retrouver(identite, false) ?? EntreeHorsListe(identite));
            }
            for (int i = 0; i < entreesRecompenses.Count; i++)
            {
                if (entreesRecompenses[i] != null && entreesRecompenses[i].equipe)
                {
                    return entreesRecompenses[i];
                }
            }
            string cru = FamilleDeRecompense == "boomerang"
                ? UI2RecompensesDuCompte.Equipe.IdentiteDuDisque(disqueSkin)
                : UI2RecompensesDuCompte.Equipe.Identite(FamilleDeRecompense);
            return string.IsNullOrEmpty(cru) ? null : EntreeHorsListe(cru);
        }

        /// <summary>
        /// Builds an entry for an object absent from the list, marked owned and equipped. Returns
        /// null for unknown ids and for boomerangs outside the current group.
        /// </summary>
        private UI2EditeurDeCarte.Entree EntreeHorsListe(string id)
        {
            if (!UI2RecompensesDuCompte.TryObjet(id, out var objet))
            {
                return null;
            }
            if (objet.kind == "boomerang" && !DisqueDansCeGroupe(objet.cle))
            {
                return null;
            }
            return new UI2EditeurDeCarte.Entree
            {
                id = objet.id, kind = objet.kind, cle = objet.cle, rang = UI2RaretesDeRecompenses.RangDeLaLettre(objet.rarete),
                possede = true, equipe = true, forme = objet.forme, source = objet.source, anime = objet.anime,
            };
        }

        /// <summary>
        /// Pulses a piece: sets its scale to the amplitude, then tweens it back to one with OutBack
        /// on unscaled time. It is skipped outside play mode, when motion settings say to place
        /// without animating, or when the amplitude resolves to 1.
        /// </summary>
        private void Popper(Transform piece)
        {
            if (piece == null || !Application.isPlaying)
            {
                return;
            }
            float duree = UI2Motion.DureeClaire(0.32f);
            float ampleur = UI2Motion.EchelleClaire(1.12f);
            if (UI2Motion.PoserSansAnimer(duree) || Mathf.Approximately(ampleur, 1f))
            {
                return;
            }
            piece.localScale = Vector3.one * ampleur;
            Suivre(piece.DOScale(Vector3.one, duree).SetEase(Ease.OutBack).SetUpdate(true));
        }

        /// <summary>
        /// Calls SetActive only when the state differs.
        /// </summary>
        private static void Allumer(GameObject piece, bool allume)
        {
            if (piece != null && piece.activeSelf != allume)
            {
                piece.SetActive(allume);
            }
        }
        public bool EnVitrine
        {
            get { return enVitrine; }
        }

        public bool ToutVoirOuvert
        {
            get { return toutVoirOuvert; }
        }

        public int FamilleOuverte
        {
            get { return familleOuverte; }
        }

        public bool DisqueSurLeSkin
        {
            get { return disqueSkin; }
        }

        public int ArticlesDeLaBande
        {
            get { return articles.Count; }
        }

        public int VignettesCousues
        {
            get { return bande != null ? bande.CartesNees : 0; }
        }

        /// <summary>
        /// Identifies the article at the strip's centre: null without a strip or with an
        /// out-of-range index, an empty string for the "none" article, the cosmetic key for
        /// accessories, otherwise the entry id.
        /// </summary>
        public string ArticleAuCentre
        {
            get
            {
                int i = bande != null ? bande.IndexCentre : -1;
                if (i < 0 || i >= articles.Count)
                {
                    return null;
                }
                Article a = articles[i];
                if (a.aucun)
                {
                    return string.Empty;
                }
                return a.accessoire ? a.cosmetique.cle : (a.entree != null ? a.entree.id : null);
            }
        }
        /// <summary>
        /// Wires the strip, events, grid and every button of the showcase. Each event is bound
        /// through LierEvenement with matching add and remove handlers.
        /// </summary>
        private void CablerLaVitrine()
        {
            if (bande != null)
            {
                bande.Lier(this);
                bande.PoserLesVoisins(Sel(boutonUnique), Sel(navCollection));
            }
            System.Action appareil = PoserLesTouchesDuRail;
            LierEvenement("vitrine-touches-du-rail",
                () => { UI2Peripherique.Change += appareil; },
                () => { UI2Peripherique.Change -= appareil; });
            // Applied once now so the rail keys match the current device before any change event.
            PoserLesTouchesDuRail();
            if (miseEnPage != null)
            {
                UI2MiseEnPageDeVitrine mp = miseEnPage;
                // Rebuilds the strip at its current centre on a card-size change, only while the
                // showcase is open.
                System.Action reconstruire = () => { if (bande != null && enVitrine) { bande.Reconstruire(bande.IndexCentre, false); } };
                LierEvenement("vitrine-taille-des-cartes",
                    () => { mp.TailleDesCartesChangee += reconstruire; },
                    () => { mp.TailleDesCartesChangee -= reconstruire; });
            }
            if (grilleToutVoir != null)
            {
                sourceDeLaGrille = new SourceDeLaGrille(this);
                grilleToutVoir.Lier(sourceDeLaGrille, CarteDeLaGrille());
                List<Selectable> sorties = new List<Selectable>();
                // The grid's exits are gathered from the filter tabs and buttons, then stitched to
                // the grid and to the back control.
                foreach (UI2ButtonStyle onglet in filtresToutVoir) UI2SortieVersLaGrille.Ajouter(sorties, onglet);
                UI2SortieVersLaGrille.Ajouter(sorties, toutVoirCreees);
                UI2SortieVersLaGrille.Ajouter(sorties, toutVoirEnCours);
                UI2SortieVersLaGrille.Ajouter(sorties, boutonFermerToutVoir);
                UI2ButtonStyle retour = boutonRetourDuFil != null ? boutonRetourDuFil : promptRetour;
                UI2SortieVersLaGrille.Coudre(sorties, grilleToutVoir, retour != null ? retour.GetComponent<Selectable>() : null);
            }
            for (int i = 0; i < emplacementsDuCasier.Length; i++)
            {
                // The index is copied per iteration so each lambda keeps its own family and not
                // the loop's final value.
                int famille = i;
                Lier(emplacementsDuCasier[i] != null ? Bouton(emplacementsDuCasier[i].bouton) : null,
                    () => OuvrirLaFamille(famille, true));
            }
            for (int i = 0; i < entreesDuRail.Length; i++)
            {
                int famille = i;
                // Rail entries open the same family index as locker slots.
                Lier(entreesDuRail[i] != null ? Bouton(entreesDuRail[i].bouton) : null,
                    () => OuvrirLaFamille(famille, true));
            }
            Lier(Bouton(boutonUnique), AgirSurLeBoutonUnique);
            if (boutonUnique != null)
            {
                UI2ButtonStyle unique = boutonUnique;
                System.Action<UI2ButtonStyle> refus = (_) => DireLaRaisonDuBouton();
                LierEvenement("vitrine-bouton-unique-refus",
                    () => { unique.onRefuse += refus; },
                    () => { unique.onRefuse -= refus; });
            }
            for (int i = 0; i < ficheRoueCases.Length; i++)
            {
                int emplacement = i;
                Lier(Bouton(ficheRoueCases[i]), () => ChoisirLEmplacementDeRoue(emplacement));
            }
            for (int i = 0; i < ficheDisqueOnglets.Length; i++)
            {
                // Tab 0 selects the skin sub-family and every other tab the other one.
                bool skin = i == 0;
                Lier(Bouton(ficheDisqueOnglets[i]), () => ChoisirLaSousFamilleDuDisque(skin));
            }
            Lier(Bouton(boutonToutVoir), OuvrirToutVoir);
            Lier(Bouton(boutonPlaque), OuvrirLaFeuilleDesCreatures);
            CablerLesInfobulles();
            for (int i = 0; cartesRecentes != null && i < cartesRecentes.Length; i++)
            {
                int rang = i;
                Lier(cartesRecentes[i] != null ? Bouton(cartesRecentes[i].bouton) : null, () => ToucherLeRecent(rang));
            }
            for (int i = 0; filtresDuPanneau != null && i < filtresDuPanneau.Length; i++)
            {
                FiltreDuPanneau filtre = (FiltreDuPanneau)i;
                Lier(Bouton(filtresDuPanneau[i]), () => ChoisirLeFiltreDuPanneau(filtre));
            }
            Lier(Bouton(boutonFermerToutVoir), FermerToutVoir);
            for (int i = 0; i < filtresToutVoir.Length; i++)
            {
                // Tab i maps to see-all filter i + 1.
                int filtre = i + 1;
                Lier(Bouton(filtresToutVoir[i]), () => ChoisirLeFiltreDeToutVoir(filtre));
            }
            Lier(Bouton(toutVoirCreees), BasculerMesCreations);
            Lier(Bouton(toutVoirEnCours), OuvrirMesCreations);
            Lier(Bouton(casierCreees), OuvrirLesCreeesParToi);
            Lier(Bouton(casierEnCours), OuvrirMesCreations);
            Lier(Bouton(casierCreer), CreerDansLAtelier);
            Lier(Bouton(boutonRetourDuFil), OnCancel);
        }

        /// <summary>
        /// Cancels any pending requested arrival before opening, unlike the private variant.
        /// </summary>
        public void OuvrirLaFamille(int index, bool anime, string identiteVisee = null)
        {
            AnnulerLArriveeDemandee();
            OuvrirLaFamilleSansAnnuler(index, anime, identiteVisee);
        }

        /// <summary>
        /// Switches the showcase to a family and optionally centres an identity. Out-of-range
        /// indices are ignored, and reopening the open family without a target does nothing.
        /// </summary>
        private void OuvrirLaFamilleSansAnnuler(int index, bool anime, string identiteVisee)
        {
            UI2FamillesDeVitrine.Famille[] familles = UI2FamillesDeVitrine.Collection;
            if (index < 0 || index >= familles.Length)
            {
                return;
            }
            // Captured before enVitrine is set, since it decides between the locker transition and
            // the width animation below.
            bool venaitDuCasier = !enVitrine;
            if (enVitrine && index == familleOuverte && string.IsNullOrEmpty(identiteVisee))
            {
                return;
            }

            FermerToutVoirSansAnimer();
            filtreDuPanneau = FiltreDuPanneau.Tous;
            familleOuverte = index;
            enVitrine = true;

            float largeurAvant = miseEnPage != null ? miseEnPage.largeurDeScene : 0f;
            float largeurCible = VeutLaSceneLarge(index) ? 1f : 0f;
            if (miseEnPage != null)
            {
                // The width tween is killed first so it cannot overwrite the target written next.
                largeurDeLaScene = UI2Motion.TuerLeTween(largeurDeLaScene);
                miseEnPage.sceneLarge = largeurCible > 0.5f;
                miseEnPage.largeurDeScene = largeurCible;
                miseEnPage.ligneSousLeNom = familles[index].kind == "faceplate";
                PoserLaTransition(familleOuverte);
            }

            // Must run before ConstruireLesArticles, which builds from the group and category set
            // here.
            PoserLeModeleDeLaFamille(familles[index]);
            ConstruireLesArticles(false);
            int indexAOuvrir = IndexAOuvrir(identiteVisee);
            if (bande != null)
            {
                bande.Reconstruire(indexAOuvrir, false);
            }
            RegarderLArticle(indexAOuvrir, false);
            PeindreLeRail();
            PeindreLeTitreDuSousEcran();
            PeindreLaPlaque();
            AllumerLaRangeeDeLaBande();
            PeindreLesFiltresDuPanneau();
            PeindreLesRecents();
            PeindreLEtatDesRecompenses();
            PoserLeCompteurDesCreations();

            if (miseEnPage != null)
            {
                miseEnPage.rangeeHaute = index == 8;
                miseEnPage.grosPlanDeLaTete = GrosPlanDeLaTete(familles[index]);
                miseEnPage.MontrerLEntree(index, !venaitDuCasier && anime);
            }

            Debug.Log("[BBBUI2] UI2_COLLECTION_VITRINE ouverte famille=" + familles[index].id + " objets=" + articles.Count);
            // From the locker only the transition plays; the width was already snapped above.
            if (venaitDuCasier)
            {
                JouerLaTransition(1f, anime);
                return;
            }
            SelectionnerDansLaVitrine();
            // In-showcase switches animate the width only when it really changes.
            if (anime && Mathf.Abs(largeurCible - largeurAvant) > 0.001f)
            {
                AnimerLaLargeurDeLaScene(largeurAvant, largeurCible);
            }
        }

        /// <summary>
        /// Wide scene for families in the first group, from debuts[0] up to but excluding
        /// debuts[1], and for index 3, except in a compact layout. With starts {0, 4}, indices 0 to
        /// 3 are wide.
        /// </summary>
        private bool VeutLaSceneLarge(int index)
        {
            int[] debuts = UI2FamillesDeVitrine.DebutsDeGroupeCollection;
            bool famille = debuts.Length >= 2 && index >= debuts[0] && index < debuts[1];
            return miseEnPage != null && !miseEnPage.Compact && (famille || index == 3);
        }

        /// <summary>
        /// Tweens the scene width and reapplies the transition at each step so the layout follows.
        /// The duration scales with the distance covered, and only in full motion regime and play
        /// mode; otherwise the width snaps and reduced regime fades the foreground instead.
        /// </summary>
        private void AnimerLaLargeurDeLaScene(float depuis, float cible)
        {
            largeurDeLaScene = UI2Motion.TuerLeTween(largeurDeLaScene);
            if (miseEnPage == null)
            {
                return;
            }
            float duree = Application.isPlaying && UI2Motion.RegimeClair == UI2Motion.Regime.Complet
                ? UI2Motion.DureeClaire(0.3f) * Mathf.Abs(cible - depuis) : 0f;
            if (duree <= 0f)
            {
                miseEnPage.largeurDeScene = cible;
                PoserLaTransition(enVitrine ? familleOuverte : -1);
                if (Application.isPlaying && UI2Motion.RegimeClair == UI2Motion.Regime.Reduit)
                {
                    FondreLAvantPlan();
                }
                return;
            }
            // The start value is written back because the caller already set the target width.
            miseEnPage.largeurDeScene = depuis;
            PoserLaTransition(enVitrine ? familleOuverte : -1);
            imageDuDepartDeLaLargeur = Time.frameCount;
            // The layout is captured so the tween keeps driving the same object.
            UI2MiseEnPageDeVitrine mp = miseEnPage;
            largeurDeLaScene = DOTween.To(
                    () => mp.largeurDeScene,
                    (float v) => { mp.largeurDeScene = v; PoserLaTransition(enVitrine ? familleOuverte : -1); },
                    cible, duree)
                .SetEase(Ease.Linear).SetUpdate(true)
                .OnComplete(() => { largeurDeLaScene = null; });
            Suivre(largeurDeLaScene);
        }

        /// <summary>
        /// Leaves the showcase for the locker. familleOuverte is not cleared here; its value is
        /// passed on so the transition's end knows which family was returned from.
        /// </summary>
        public void FermerLaVitrine(bool anime)
        {
            if (!enVitrine)
            {
                return;
            }
            FermerToutVoirSansAnimer();
            enVitrine = false;
            int familleRendue = familleOuverte;
            ReinitialiserLEssayage();
            PoserLaCreatureDuCasier();
            PeindreLeCasier();
            PeindreLeTitreDuSousEcran();
            PeindreLaPlaque();
            PeindreLEtatDesRecompenses();
            PoserLeCompteurDesCreations();
            AllumerAjuster();
            AllumerToutVoir();
            JouerLaTransition(0f, anime, familleRendue);
        }

        /// <summary>
        /// Resets the showcase to the locker at once. Both tweens are killed first so no pending
        /// step writes the state being reset.
        /// </summary>
        private void RevenirAuCasierSansAnimer()
        {
            transition = UI2Motion.TuerLeTween(transition);
            largeurDeLaScene = UI2Motion.TuerLeTween(largeurDeLaScene);
            FermerToutVoirSansAnimer();
            enVitrine = false;
            familleOuverte = -1;
            disqueSkin = true;
            mesCreationsSeules = false;
            filtreDuPanneau = FiltreDuPanneau.Tous;
            filtreRecompenses = 0;
            dernierIndexAnnonce = -1;
            ReinitialiserLEssayage();
            etat = 0f;
            PoserLaTransition(-1);
        }

        private void PopperLeBoutonUnique()
        {
            if (boutonUnique != null)
            {
                Popper(boutonUnique.transform);
            }
        }

        /// <summary>
        /// Per-frame order: finish the transition on first press, read family and main-action
        /// input, update rewards, hold the preview under see-all, apply the pending identity, then
        /// advance the seated pose.
        /// </summary>
        protected override void OnUpdate()
        {
            base.OnUpdate();
            PasserLaTransitionAuPremierAppui();
            LireLesTouchesDeFamille();
            LireLActionPrincipale();
            MettreAJourLesRecompenses();
            RetenirLApercuSousToutVoir();
            PoserLIdentiteEnAttente();
            UI2PreparationDesAssises.AvancerAuRepos(vedetteStage != null ? vedetteStage.ModelePose : null);
        }

        // ── Familles de la vitrine ──
        public void FamilleSuivante(int pas)
        {
            // Wraps in both directions: with 9 families, from 0 with a step of -1 gives (-1 % 9 +
            // 9) % 9 = 8. From the locker (-1) counting starts at 0, so +1 opens family 1.
            int total = UI2FamillesDeVitrine.Collection.Length;
            int depuis = familleOuverte < 0 ? 0 : familleOuverte;
            OuvrirLaFamille(((depuis + pas) % total + total) % total, true);
        }

        /// <summary>
        /// Only family 3 reloads on a sub-family change; otherwise the choice is just stored for
        /// later openings.
        /// </summary>
        public void ChoisirLaSousFamilleDuDisque(bool skin)
        {
            if (familleOuverte != 3 || skin == disqueSkin)
            {
                disqueSkin = skin;
                return;
            }
            disqueSkin = skin;
            int index = familleOuverte;
            // Cleared so the same-family guard in OuvrirLaFamilleSansAnnuler does not skip the
            // reload.
            familleOuverte = -1;
            OuvrirLaFamille(index, false);
        }

        /// <summary>
        /// Resets selection and try-on state and picks the group for the family. Accessory families
        /// and the boomerang skin view browse accessories; every other family is an in-game group
        /// whose reward fingerprint is marked unknown. It relies on disqueSkin being set before the
        /// call.
        /// </summary>
        private void PoserLeModeleDeLaFamille(UI2FamillesDeVitrine.Famille f)
        {
            selection = string.Empty;
            refusDuGeste = string.Empty;
            essayageEnCours = false;
            ReinitialiserLeRegard();
            filtreRecompenses = 0;
            if (f.monde == UI2FamillesDeVitrine.Monde.Accessoire)
            {
                groupe = Groupe.Accessoires;
                categorie = f.categorie;
            }
            else if (f.kind == "boomerang" && disqueSkin)
            {
                groupe = Groupe.Accessoires;
                categorie = "boomerangs";
            }
            else
            {
                groupe = Groupe.EnPartie;
                familleEnPartie = f.kind;
                empreinteRecompensesConnue = false;
            }
        }

        /// <summary>
        /// Tweens etat towards 0 (locker) or 1 (showcase) and calls ApresLaTransition at the end,
        /// or at once when there is no animation. Duration is 0.30 for opening and 0.18 for
        /// closing, times the remaining distance: from 0.4 to 1 that is 0.3 × 0.6 = 0.18 before
        /// DureeClaire.
        /// </summary>
        private void JouerLaTransition(float cible, bool anime, int familleRendue = -1)
        {
            transition = UI2Motion.TuerLeTween(transition);
            // Fixed at the start so every step draws the same family even if state changes during
            // the tween.
            int active = enVitrine ? familleOuverte : -1;
            float duree = anime && Application.isPlaying && UI2Motion.RegimeClair == UI2Motion.Regime.Complet
                ? UI2Motion.DureeClaire(cible > 0.5f ? 0.30f : 0.18f) * Mathf.Abs(cible - etat) : 0f;
            if (duree <= 0f)
            {
                etat = cible;
                PoserLaTransition(active);
                if (anime && Application.isPlaying && UI2Motion.RegimeClair == UI2Motion.Regime.Reduit)
                {
                    FondreLAvantPlan();
                }
                ApresLaTransition(familleRendue);
                return;
            }
            imageDuDepartDeLaTransition = Time.frameCount;
            float depart = etat;
            transition = DOTween.To(() => etat, v => { etat = v; PoserLaTransition(active); }, cible, duree)
                .SetEase(Ease.Linear).SetUpdate(true)
                .OnComplete(() => { transition = null; ApresLaTransition(familleRendue); });
            Suivre(transition);
            Debug.Log("[BBBUI2] UI2_COLLECTION_VITRINE transition depart=" + depart.ToString("0.00") + " cible=" + cible.ToString("0.00"));
        }
    }
}
