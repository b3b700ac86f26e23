using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.Net.Contracts;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2CollectionScreen : UI2HubScreen, UI2ISourceDeBande
    {
        public void AgirSurLeBoutonUnique()
        {
            Article a = ArticleDuCentre();
            if (a == null)
                return;

            switch (ActionPrincipaleCourante)
            {
                case UI2ModeleDEquipement.ActionPrincipale.Equiper:
                    EquiperLArticle(a, false);
                    break;
                case UI2ModeleDEquipement.ActionPrincipale.Placer:
                    PlacerLEmote(a.entree);
                    break;
                case UI2ModeleDEquipement.ActionPrincipale.Acheter:
                    // Accessories open the offer by cosmetic key. Rewards open the offer of their
                    // entry.
                    if (a.accessoire)
                        OuvrirOffreDe(a.cosmetique.cle);
                    else
                        OuvrirLOffreDeLaRecompense(a.entree);
                    break;
                case UI2ModeleDEquipement.ActionPrincipale.VoirAuPasse:
                    OuvrirLePasseSurLePalier(SourceCourante.palier, SourceCourante.premium);
                    break;
                case UI2ModeleDEquipement.ActionPrincipale.VoirLeClassement:
                    UI2PageDuProfil.OuvrirSur(UI2PageDuProfil.Onglet.Classement, null, null);
                    break;
                default:
                    DireLaRaisonDuBouton();
                    break;
            }
        }

        /// <summary>
        /// Trop tôt, il n’y a encore rien à réclamer. Le retour le dit au lieu de laisser la fiche pour
        /// seule réponse.
        /// </summary>
        private void DireLaRaisonDuBouton()
        {
            // A toast appears only while the action is unavailable. Every other unhandled action
            // stays silent.
            if (ActionPrincipaleCourante == UI2ModeleDEquipement.ActionPrincipale.Indisponible)
                UI2Toasts.Montrer(UI2Toast.Type.Info, UI2Strings.Resolve(
                    "ui2_reason_creation_en_chargement",
                    UI2Strings.CurrentLanguageCode(), "Loading…"), null, null);
        }

        private void OuvrirLePasseSurLePalier(int palier, bool premium)
        {
            // The tier is requested before the screen opens, so the pass screen can land on it.
            UI2PassScreen.DemanderLePalier(palier, premium);
            OpenScreen("UI2PassScreen");
        }

        /// <summary>
        /// Le toucher centre la carte (avec animation) ou la regarde si elle est déjà au centre, puis
        /// applique le geste que le modèle d’équipement associe à la carte.
        /// </summary>
        public void ToucherLArticle(int index)
        {
            Article a = index >= 0 && index < articles.Count ? articles[index] : null;
            if (a == null)
                return;

            // The create card opens the workshop and skips centring and the touch gesture.
            if (a.creer)
            {
                CreerDansLAtelier();
                return;
            }

            // A card off centre is centred with animation. A card already centred is only looked
            // at again, and only if it differs from the last one announced.
            if (bande != null && index != bande.IndexCentre)
                bande.Centrer(index, true, true);
            else if (index != dernierIndexAnnonce)
                RegarderLArticle(index, true);

            indexTouche = index;

            // The gesture is computed from the card model after centring, so it reflects the
            // card's current state.
            UI2ModeleDEquipement.Geste geste = UI2ModeleDEquipement.AuToucher(CarteDuModele(a, index, UI2Strings.CurrentLanguageCode(),
                out _, out _, out _, out _, out _));
            switch (geste)
            {
                case UI2ModeleDEquipement.Geste.Equiper:
                    EquiperLArticle(a, false);
                    break;
                case UI2ModeleDEquipement.Geste.Retirer:
                    RetirerLArticle(a);
                    break;
                case UI2ModeleDEquipement.Geste.Placer:
                    PlacerLEmote(a.entree);
                    break;
                case UI2ModeleDEquipement.Geste.Essayer:
                    EssayerLArticle(a);
                    break;
            }

            // The detail sheet is repainted on every path here, including when no gesture applies.
            PeindreLaFiche();
        }

        /// <summary>
        /// La clé d’emplacement d’une demande : accessoire par créature et catégorie, place de roue, ou
        /// famille de récompense — le disque distingue son skin de sa traînée.
        /// </summary>
        private static string EmplacementDe(UI2CollectionScreen.DemandeDEquipement d)
        {
            // The creature is lower-cased, so "Fox" and "fox" give the same slot key. This matches
            // the case-insensitive creature check in MemeDemande.
            if (d.accessoire)
                return "accessoire|" + (d.creature ?? string.Empty).ToLowerInvariant() + "|" + d.categorie;
            if (d.roue)
                return "roue|" + d.emplacementDeRoue.ToString(CultureInfo.InvariantCulture);
            // Only the disc has two slots per family, for example "recompense|boomerang|skin" and
            // "recompense|boomerang|trainee". Every other family has one slot,
            // "recompense|<kind>".
            return d.kind == "boomerang"
                ? "recompense|" + d.kind + (d.disqueSkin ? "|skin" : "|trainee")
                : "recompense|" + d.kind;
        }

        private static bool MemeDemande(UI2CollectionScreen.DemandeDEquipement x, UI2CollectionScreen.DemandeDEquipement y)
        {
            // Every field that shapes the request is compared. Creature and key ignore case, while
            // identity is compared ordinally, so two ids that differ only in case count as
            // different requests.
            return x.accessoire == y.accessoire
                && x.retrait == y.retrait
                && x.ajusterEnsuite == y.ajusterEnsuite
                && x.disqueSkin == y.disqueSkin
                && x.roue == y.roue
                && x.emplacementDeRoue == y.emplacementDeRoue
                && string.Equals(x.creature, y.creature, StringComparison.OrdinalIgnoreCase)
                && x.categorie == y.categorie
                && x.kind == y.kind
                && string.Equals(x.cle, y.cle, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.identite, y.identite, StringComparison.Ordinal);
        }

        /// <summary>Écritures parties pour cet écran — envoyées et pas encore arrivées.</summary>
        public int DemandesDEquipementEnvoyees => demandesDEquipement.Envois + demandesDeRecompenses.Envois;

        private static string GroupeDe(UI2CollectionScreen.DemandeDEquipement d)
        {
            if (d.kind == "boomerang")
                return d.disqueSkin ? "disc_skin" : "disc_trail";
            return UI2RecompensesDuCompte.GroupeDEcriture(d.kind);
        }

        /// <summary>
        /// Pose le cosmétique tout de suite, puis envoie la demande ; le verdict du serveur décide de la
        /// suite.
        /// </summary>
        private void EquiperLArticle(UI2CollectionScreen.Article a, bool ajuster)
        {
            if (a == null)
                return;

            if (a.accessoire)
            {
                // The None card in an accessory family means take off, so it goes through the
                // removal path instead of an equip.
                if (a.aucun)
                {
                    RetirerLArticle(a);
                    return;
                }
                // The accessory is shown at once, before the server answers. The verdict later
                // clears the selection if it still points at this key.
                selection = a.cosmetique.cle;
                essayageEnCours = true;
                refusDuGeste = string.Empty;
                ApplyVitrine();
                Demander(new DemandeDEquipement
                {
                    accessoire = true,
                    creature = UI2Cosmetiques.CreatureRegardee,
                    categorie = categorie,
                    cle = a.cosmetique.cle,
                    ajusterEnsuite = ajuster
                });
                return;
            }
            if (a.entree == null)
                return;

            Demander(new DemandeDEquipement
            {
                kind = a.entree.kind,
                identite = a.entree.aucune ? null : a.entree.id,
                entree = a.entree,
                ajusterEnsuite = ajuster,
                // Une demande Aucune porte le sous-type qu’attend la vitrine du disque.
                disqueSkin = SousFamilleDuDisqueDe(a.entree)
            });
        }

        private bool SousFamilleDuDisqueDe(UI2EditeurDeCarte.Entree e)
        {
            // A None entry has no key to classify, so it takes the disc sub-family currently on
            // show. Removing the skin then targets the skin slot, not the trail.
            if (e == null || e.aucune)
                return disqueSkin;
            return EstUnSkinDeDisque(e.cle);
        }

        private void RetirerLArticle(UI2CollectionScreen.Article a)
        {
            if (a == null)
                return;

            if (a.accessoire)
            {
                selection = string.Empty;
                essayageEnCours = false;
                refusDuGeste = string.Empty;
                // Ôter n’est pas un essai ; la demande passe sous la clé stable
                // « accessoire|creature|categorie ».
                Demander(new DemandeDEquipement
                {
                    accessoire = true,
                    retrait = true,
                    creature = UI2Cosmetiques.CreatureRegardee,
                    categorie = categorie
                });
                return;
            }
            // Removing a reward is sent as a request with a null identity for that family. The
            // family kind and the disc sub-family still pick the slot.
            if (a.entree != null)
                Demander(new DemandeDEquipement
                {
                    kind = a.entree.kind,
                    identite = null,
                    entree = a.entree,
                    disqueSkin = SousFamilleDuDisqueDe(a.entree)
                });
        }

        private void Demander(UI2CollectionScreen.DemandeDEquipement demande)
        {
            // The session generation is captured at send time. Every callback compares it with the
            // current value and drops a result that belongs to an earlier session.
            int session = UI2Stubs.GenerationDeSession;

            // Les récompenses passent par leur propre file, groupée par famille d’écriture.
            if (!demande.accessoire)
            {
                // Rewards are queued by write group and then by slot. The disc is split into
                // "disc_skin" and "disc_trail", so its skin and trail writes never share a group.
                demandesDeRecompenses.Demander(GroupeDe(demande), EmplacementDe(demande), demande,
                    (lot, fini) =>
                    {
                        // The callback can run after this screen is destroyed or after a new
                        // session starts; it still calls fini() so the queue for this slot is
                        // released, but it writes nothing.
                        if (this == null || session != UI2Stubs.GenerationDeSession)
                        {
                            fini();
                            return;
                        }
                        EcrireLesRecompenses(lot, session, fini);
                    });
                return;
            }

            // Accessory requests are queued by slot key, so a newer request for the same creature
            // and category is keyed together with an older one still waiting.
            demandesDEquipement.Demander(EmplacementDe(demande), demande, (d, fini) =>
            {
                if (this == null || session != UI2Stubs.GenerationDeSession)
                {
                    fini();
                    return;
                }

                Action<UI2Cosmetiques.VerdictDEquipement> recu = verdict =>
                {
                    // fini() runs before the verdict is handled, so the slot's queue frees up even
                    // if the handling below throws or returns early.
                    fini();
                    // The session and the screen are checked again because the server reply
                    // arrives later than the send, and either may have changed while it was
                    // pending.
                    if (this == null || session != UI2Stubs.GenerationDeSession)
                        return;
                    SurLeVerdictDEquipement(verdict, d);
                };

                if (d.retrait)
                    UI2Cosmetiques.DemanderLeRetrait(d.creature, d.categorie, recu);
                else
                    UI2Cosmetiques.DemanderLEquipement(d.creature, d.categorie, d.cle, recu);
            });
        }

        private void SurLeVerdictDEquipement(UI2Cosmetiques.VerdictDEquipement verdict,
            UI2CollectionScreen.DemandeDEquipement d)
        {
            // Clearing the touched index lets the next touch on the same card act again.
            indexTouche = -1;
            // Only a successful equip is recorded in the recents. A removal has no key to
            // remember.
            if (verdict.reussi && !d.retrait)
            {
                UI2RecentsDeLaCollection.Retenir(d.categorie, d.cle);
                PeindreLesRecents();
                if (d.ajusterEnsuite)
                    OuvrirLAjustementSur(d.categorie, true);
            }
            // The selection is cleared only if it still matches this request's key, or on a
            // removal. A newer pick made while the request was in flight stays in place.
            if (string.Equals(selection, d.cle, StringComparison.OrdinalIgnoreCase) || d.retrait)
                selection = string.Empty;
            SurLeVerdict(verdict);
        }

        private static string TermeSans(string cat)
        {
            if (cat == "glasses")
                return "ui2_vitrine_sans_lunettes";
            if (cat == "shoes")
                return "ui2_vitrine_sans_chaussures";
            return "ui2_vitrine_sans_chapeau";
        }

        // ----------------------------------------------------------------------------------------------
        // Le casier : une vitrine par famille
        // ----------------------------------------------------------------------------------------------

        /// <summary>
        /// La vitrine d’accueil : une tuile par famille, peinte par unités.
        /// </summary>
        private void PeindreLeCasier()
        {
            // The enumerator is passed to Drainer, which handles its frames in turn.
            UI2MenuBase.Drainer(PeindreLeCasierParUnites());
        }

        /// <summary>
        /// Le casier en coroutine : chaque tuile est peinte puis la main est rendue, la plaque du joueur
        /// vient en dernier.
        /// </summary>
        private IEnumerable<bool> PeindreLeCasierParUnites()
        {
            string langue = UI2Strings.CurrentLanguageCode();
            var familles = UI2FamillesDeVitrine.Collection;
            string creature = UI2Cosmetiques.CreatureRegardee;

            UI2CarteDeJoueur ma = UI2CartesDeJoueurs.Locale;
            bool servi = UI2RecompensesDuCompte.EtatCourant == UI2RecompensesDuCompte.Etat.Servi;
            UI2RecompensesDuCompte.Equipement equipe = UI2RecompensesDuCompte.Equipe;

            // The loop stops at the shorter of the tile array and the family list. Null tiles are
            // skipped without painting.
            for (int i = 0; i < emplacementsDuCasier.Length && i < familles.Length; i++)
            {
                UI2EmplacementDeVitrine tuile = emplacementsDuCasier[i];
                if (tuile == null)
                    continue;

                PeindreUneTuileDuCasier(tuile, familles[i], creature, ma, servi, equipe, langue);
                // On rend la main entre les tuiles au lieu de toutes les servir dans la même frame.
                yield return true;
            }

            // The player plate is painted after every tile has had its turn.
            PeindreLaPlaque();
        }

        /// <summary>
        /// Sa tuile, selon son monde. Les accessoires montrent l’objet porté par la créature regardée,
        /// les récompenses les objets réellement portés.
        /// </summary>
        private void PeindreUneTuileDuCasier(UI2EmplacementDeVitrine tuile, UI2FamillesDeVitrine.Famille f,
            string creature, UI2CarteDeJoueur ma, bool servi, UI2RecompensesDuCompte.Equipement equipe, string langue)
        {
            if (f.monde == UI2FamillesDeVitrine.Monde.Accessoire)
            {
                // La projection locale d’abord, sinon la création servie équipée.
                string cle = UI2Cosmetiques.ObjetDe(creature, f.categorie);
                // An empty local projection falls back to the served creation equipped in that
                // category.
                if (string.IsNullOrEmpty(cle))
                    cle = UI2CreationsServies.EquipeeDans(creature, f.categorie);
                UI2Stubs.Cosmetique c;
                if (UI2Stubs.TryGetCosmetique(cle, out c))
                {
                    tuile.PoserUnAccessoire(c.cle, c.chapeau, IllustrationDe(c));
                    tuile.PoserLeNomDeLObjet(UI2CasseDePhrase.EnPhrase(c.nom));
                }
                else
                {
                    // An unknown or empty key shows the category's "without" label, with "None" as
                    // the fallback text.
                    tuile.PoserUnAccessoire(null, HatType.None, null); // pas de chapeau : rien à porter
                    tuile.PoserLeNomDeLObjet(MotCollection(TermeSans(f.categorie), "None"));
                }
                tuile.PoserLeNouveau(UI2NouveautesDesAccessoires.CategorieANouveau(f.categorie));
                return;
            }

            // Until the account rewards are served, a reward tile shows no object, no name and no
            // NEW.
            if (!servi)
            {
                tuile.PoserUneRecompense(null, ma, langue);
                tuile.PoserLeNomDeLObjet(null);
                tuile.PoserLeNouveau(false);
                return;
            }

            if (f.kind == "emote")
            {
                // Les quatre places de la roue.
                UI2EditeurDeCarte.Entree[] places = new UI2EditeurDeCarte.Entree[4];
                for (int place = 0; place < places.Length; place++)
                    places[place] = EntreePortee(equipe.Emote(place));
                tuile.PoserLesMiniatures(places, ma, langue);
                tuile.PoserLeNomDeLObjet(null);
                tuile.PoserLeNouveau(UI2NouveautesDeRecompenses.FamilleANouveau(f.kind));
                return;
            }

            bool disque = f.kind == "boomerang";
            UI2EditeurDeCarte.Entree objet = EntreePortee(disque ? equipe.IdentiteDuDisque(true) : equipe.Identite(f.kind));
            // The disc has no fallback search. Other families look for a card marked equipped when
            // the served identity finds nothing.
            if (objet == null && !disque)
                objet = EntreeEquipeeDeLaFamille(f.kind);
            tuile.PoserUneRecompense(objet, ma, langue);
            tuile.PoserLeNomDeLObjet(objet != null && !objet.aucune
                ? UI2EditeurDeCarte.Nom(objet, langue)
                : MotCollection("ui2_vitrine_source_base", "Default"));
            // The disc tile is NEW if either its skin or its trail sub-family has something new.
            tuile.PoserLeNouveau(disque
                ? DisquesANouveau(true) || DisquesANouveau(false)
                : UI2NouveautesDeRecompenses.FamilleANouveau(f.kind));
        }

        /// <summary>
        /// La première carte de la famille marquée équipée — la voie de la tuile sans
        /// objet servi.
        /// </summary>
        private UI2EditeurDeCarte.Entree EntreeEquipeeDeLaFamille(string kind)
        {
            // This builds the whole family just to find the first equipped card, and returns null
            // if none is marked.
            foreach (UI2EditeurDeCarte.Entree e in ConstruireLaFamille(kind, 0))
                if (e != null && e.equipe)
                    return e;
            return null;
        }

        /// <summary>
        /// Identité servie → entrée de vitrine, possédée et équipée ; rien pour une identité vide ou
        /// inconnue.
        /// </summary>
        private static UI2EditeurDeCarte.Entree EntreePortee(string id)
        {
            UI2RecompensesDuCompte.Objet o;
            if (string.IsNullOrEmpty(id) || !UI2RecompensesDuCompte.TryObjet(id, out o))
                return null;
            // The entry is built as both owned and equipped, because it comes from what the
            // account actually wears.
            return new UI2EditeurDeCarte.Entree
            {
                id = o.id, kind = o.kind, cle = o.cle, rang = UI2RaretesDeRecompenses.RangDeLaLettre(o.rarete),
                possede = true, equipe = true, forme = o.forme, source = o.source, anime = o.anime
            };
        }

        /// <summary>
        /// Le NEW de chaque entrée du rail, sauf sur l’onglet ouvert, puis la mise en page.
        /// </summary>
        private void PeindreLeRail()
        {
            var familles = UI2FamillesDeVitrine.Collection;
            for (int i = 0; i < entreesDuRail.Length && i < familles.Length; i++)
            {
                UI2EntreeDeRail rail = entreesDuRail[i];
                if (rail == null)
                    continue;
                UI2FamillesDeVitrine.Famille f = familles[i];
                bool nouveau = f.monde == UI2FamillesDeVitrine.Monde.Recompense
                    ? (f.kind == "boomerang"
                        // Les deux sous-familles du disque comptent.
                        ? DisquesANouveau(true) || DisquesANouveau(false)
                        : UI2NouveautesDeRecompenses.FamilleANouveau(f.kind))
                    : UI2NouveautesDesAccessoires.CategorieANouveau(f.categorie);
                // The open family never shows NEW on its own rail entry.
                rail.PoserLeNouveau(nouveau && i != familleOuverte);
            }
            if (miseEnPage != null)
                miseEnPage.Poser(etat, enVitrine ? familleOuverte : -1);
        }

        /// <summary>
        /// Le fil d’Ariane du sous-écran : « Collection » seul sur le casier, « Collection › Famille »
        /// dans une vitrine, et « Collection › Famille › Tout voir » quand la grille est ouverte.
        /// </summary>
        private void PeindreLeTitreDuSousEcran()
        {
            if (titreDuSousEcran == null)
                return;

            string langue = UI2Strings.CurrentLanguageCode();
            string parents = UI2CasseDePhrase.EnPhrase(UI2Strings.Resolve("ui2_collection_titre", langue, "Collection"));

            string courant, sDucasier;
            if (enVitrine && familleOuverte >= 0)
            {
                // familleOuverte indexes the Collection list directly, so it must be inside that
                // list here.
                UI2FamillesDeVitrine.Famille f = UI2FamillesDeVitrine.Collection[familleOuverte];
                PartiesDuFil(parents,
                    UI2Strings.Resolve(f.termeRail, langue, f.repliRail),
                    toutVoirOuvert ? UI2Strings.Resolve("ui2_vitrine_tout_voir", langue, "See all") : null,
                    out courant, out sDucasier);
            }
            else
            {
                // On the locker there is no parent, so "Collection" alone becomes the current
                // part.
                PartiesDuFil(null, parents, null, out courant, out sDucasier);
            }

            PoserLeFil(titreDuSousEcran, courant, sDucasier);
        }

        /// <summary>
        /// Pose les deux moitiés du fil — les parents dans l’objet « Parents » voisin, le courant dans le
        /// titre — et ne retient le titre que si l’une d’elles a changé.
        /// </summary>
        public static void PoserLeFil(TMPro.TextMeshProUGUI titre, string parents, string courant)
        {
            if (titre == null)
                return;
            var titreParent = ParentsDuFil(titre);
            string dParents = parents ?? string.Empty;
            // The title is rewritten only when its text changes or the parents line changes. This
            // keeps the layout work below off unchanged frames.
            bool nouveau = titre.text != (courant ?? string.Empty);
            if (titreParent != null && (titreParent.text != dParents || titreParent.gameObject.activeSelf != dParents.Length > 0))
            {
                // An empty parents string hides the Parents object, and any text shows it.
                if (titreParent.gameObject.activeSelf != dParents.Length > 0)
                    titreParent.gameObject.SetActive(dParents.Length > 0);
                titreParent.text = dParents;
                titreParent.enableWordWrapping = false;
                titreParent.overflowMode = TextOverflowModes.Overflow;
                nouveau = true;
            }
            if (nouveau)
            {
                titre.text = courant ?? string.Empty;
                titre.enableWordWrapping = false;
                titre.overflowMode = TextOverflowModes.Overflow;
                TenirLeTitreDuFil(titre);
            }
        }

        /// <summary>
        /// Le texte des parents, nommé « Parents » sous le même parent que le titre ; rien s’il manque.
        /// </summary>
        public static TMPro.TextMeshProUGUI ParentsDuFil(TMPro.TextMeshProUGUI titre)
        {
            Transform surface = titre != null ? titre.transform.parent : null;
            Transform parents = surface != null ? surface.Find("Parents") : null;
            return parents != null ? parents.GetComponent<TMPro.TextMeshProUGUI>() : null;
        }

        /// <summary>
        /// Le titre est le courant du fil, et le parent passe avant lui : son bord gauche suit la largeur
        /// des parents, sa largeur celle de son mot, puis les lignes de base et la pilule sont tenues.
        /// </summary>
        public static void TenirLeTitreDuFil(TMPro.TextMeshProUGUI titre)
        {
            if (titre == null)
                return;
            RetrecirLeFilAvantLesSoldes(titre);
            RectTransform r = titre.rectTransform;
            TMPro.TextMeshProUGUI parents = ParentsDuFil(titre);
            if (parents != null)
            {
                RectTransform rp = parents.rectTransform;
                float x = rp.anchoredPosition.x;
                if (parents.gameObject.activeSelf && !string.IsNullOrEmpty(parents.text))
                {
                    // The parents width is rounded up to whole units, so the title never overlaps
                    // it by a fraction.
                    float wp = Mathf.Ceil(parents.GetPreferredValues(parents.text).x);
                    rp.sizeDelta = new Vector2(wp, r.sizeDelta.y);
                    // The title starts where the parents text ends plus one gap, with each part
                    // scaled by its own local scale.
                    x += wp * rp.localScale.x + EspaceEntreLesParties(titre) * r.localScale.x;
                }
                if (Mathf.Abs(r.anchoredPosition.x - x) > 0.01f)
                    r.anchoredPosition = new Vector2(x, r.anchoredPosition.y);
            }
            r.sizeDelta = new Vector2(
                Mathf.Ceil(titre.GetPreferredValues(titre.text).x) + 8f,
                r.sizeDelta.y);
            AlignerLesLignesDeBase(titre, parents);
            TenirLaPiluleDuFil(titre);
        }

        /// <summary>
        /// La largeur de l’espace entre les deux moitiés du fil, mesurée dans la police du titre.
        /// </summary>
        private static float EspaceEntreLesParties(TMPro.TextMeshProUGUI titre)
        {
            // "I  I" minus "II" leaves the width of the two spaces in the title font. The result
            // is clamped at zero.
            return Mathf.Max(0f, titre.GetPreferredValues("I  I").x
                - titre.GetPreferredValues("II").x);
        }

        /// <summary>
        /// Aligne la ligne de base de la partie sur celle du titre.
        /// </summary>
        private static void AlignerLesLignesDeBase(TMPro.TextMeshProUGUI titre, TMPro.TextMeshProUGUI partie)
        {
            if (partie == null || !partie.gameObject.activeSelf || string.IsNullOrEmpty(partie.text)
                || string.IsNullOrEmpty(titre.text))
                return;
            // The meshes are rebuilt now so that lineInfo holds this frame's baselines and not
            // stale ones.
            titre.ForceMeshUpdate(true, false);
            partie.ForceMeshUpdate(true, false);
            if (titre.textInfo == null || partie.textInfo == null
                || titre.textInfo.lineCount < 1 || partie.textInfo.lineCount < 1)
                return;
            RectTransform ct = titre.rectTransform;
            RectTransform cp = partie.rectTransform;
            // The part is shifted so both first-line baselines meet. For example, title y 0, title
            // baseline -50 and part baseline -30 move the part to y -20.
            float y = ct.anchoredPosition.y + titre.textInfo.lineInfo[0].baseline * ct.localScale.y
                - partie.textInfo.lineInfo[0].baseline * cp.localScale.y;
            if (Mathf.Abs(cp.anchoredPosition.y - y) > 0.01f)
                cp.anchoredPosition = new Vector2(cp.anchoredPosition.x, y);
        }

        /// <summary>
        /// On mesure ce que le fil occuperait — parent, espace et titre — et on réduit sa taille s’il
        /// empiète sur la pilule du HUD, sans descendre sous les trois quarts de la taille de famille.
        /// </summary>
        private static void RetrecirLeFilAvantLesSoldes(TMPro.TextMeshProUGUI titre)
        {
            // The size is reset to 72 every time, so shrinking always starts from the full size
            // and never compounds.
            const float tailleFamille = 72f;
            if (!Mathf.Approximately(titre.fontSize, tailleFamille))
                titre.fontSize = tailleFamille;

            TMPro.TextMeshProUGUI parents = ParentsDuFil(titre);
            bool hParents = parents != null && parents.gameObject.activeSelf
                && !string.IsNullOrEmpty(parents.text);

            // The parents text is always 0.6 of the title size, for example 43.2 at 72.
            float tailleParent = tailleFamille * 0.6f;
            if (parents != null && !Mathf.Approximately(parents.fontSize, tailleParent))
                parents.fontSize = tailleParent;

            RectTransform rTitre = titre.rectTransform;
            RectTransform fil = rTitre.parent as RectTransform;
            RectTransform surface = fil != null ? fil.parent as RectTransform : null;
            RectTransform pilule = surface != null
                ? surface.Find("PiluleHud") as RectTransform : null;
            // Without an active HUD pill there is nothing to avoid, so the font stays at 72.
            if (pilule == null || !pilule.gameObject.activeInHierarchy || surface.lossyScale.x <= 0f)
                return;

            // Tout le raisonnement se fait dans les coordonnées de la surface.
            float echT = rTitre.lossyScale.x / surface.lossyScale.x;
            float echF = fil.lossyScale.x / surface.lossyScale.x;
            float gap = 24f * echF;
            RectTransform toutVoir = fil.Find("ToutVoir") as RectTransform;
            float wV = toutVoir != null && toutVoir.gameObject.activeSelf
                ? toutVoir.anchoredPosition.x * echF
                    + toutVoir.rect.width * toutVoir.lossyScale.x / surface.lossyScale.x
                : 0f;
            // The free width runs from the left edge of the breadcrumb to the pill. It subtracts a
            // 16-unit margin, the See all button, a 24-unit gap and the title's 8-unit padding.
            float wDroite = BordGaucheDans(pilule, surface) - 16f - wV - gap - 8f * echT
                - BordGaucheDans(parents != null ? parents.rectTransform : rTitre, surface);
            float fT = titre.GetPreferredValues(titre.text).x * echT;
            float fP = hParents
                ? parents.GetPreferredValues(parents.text).x * parents.rectTransform.lossyScale.x
                    / surface.lossyScale.x + EspaceEntreLesParties(titre) * echT
                : 0f;

            // A non-positive free width means the layout can't be measured, and the size is left
            // alone.
            if (wDroite > 0f && fT + fP > wDroite)
            {
                // The font shrinks in proportion and is floored. It never goes below 54. For
                // example, 600 free units for 800 measured give floor(72*600/800) = 54.
                float f = Mathf.Max(tailleFamille * 0.75f,
                    Mathf.Floor(tailleFamille * wDroite / (fT + fP)));
                titre.fontSize = f;
                if (parents != null)
                    parents.fontSize = f * 0.6f;
            }
        }

        private static float BordGaucheDans(RectTransform r, RectTransform repere)
        {
            Vector3[] c = new Vector3[4];
            r.GetWorldCorners(c);
            return repere.InverseTransformPoint(c[0]).x;
        }

        /// <summary>
        /// Tient le conteneur du fil au bout du titre, avec une marge, tant que ses ancres ne sont pas
        /// étirées à l’horizontale.
        /// </summary>
        private static void TenirLaPiluleDuFil(TMPro.TextMeshProUGUI titre)
        {
            RectTransform r = titre.rectTransform;
            RectTransform pilule = r.parent as RectTransform;
            if (pilule == null || pilule.GetComponent<UI2Surface>() == null)
                return;
            // The container ends 24 units past the title's right edge, rounded up. It is resized
            // only if off by more than 0.5.
            float xTitre = r.anchoredPosition.x + r.sizeDelta.x * r.localScale.x;
            float bord = xTitre + 24f;
            // Stretched anchors set the width themselves, so sizeDelta is left alone in that case.
            if (Mathf.Abs(pilule.sizeDelta.x - bord) > 0.5f
                && Mathf.Approximately(pilule.anchorMin.x, pilule.anchorMax.x))
                pilule.sizeDelta = new Vector2(Mathf.Ceil(bord), pilule.sizeDelta.y);
        }

        /// <summary>
        /// Le partage du fil. Casier + famille : « Collection › Famille ». Avec « Tout voir » :
        /// « Collection › Famille › Tout voir ». Sans casier : la famille seule, sans parent.
        /// </summary>
        public static void PartiesDuFil(string casier, string famille, string toutVoir,
            out string parents, out string courant)
        {
            if (string.IsNullOrEmpty(casier))
            {
                parents = string.Empty;
                courant = famille ?? string.Empty;
            }
            else if (string.IsNullOrEmpty(toutVoir))
            {
                // Example: "Collection  ›" becomes the parents and "Hats" the current part. With
                // See all open, the parents become "Collection  ›  Hats  ›".
                parents = casier + "  ›";
                courant = famille ?? string.Empty;
            }
            else
            {
                parents = casier + "  ›  " + famille + "  ›";
                courant = toutVoir;
            }
        }

        /// <summary>
        /// Ouvre la première famille d’atelier où le joueur possède une création, sur le filtre
        /// « Créé par toi ».
        /// </summary>
        public void OuvrirLesCreeesParToi()
        {
            var familles = UI2FamillesDeVitrine.Collection;
            // If no workshop family holds a creation, the first family opens.
            int i = 0;
            for (int f = 0; f < familles.Length; f++)
                if (familles[f].atelier && UI2CreationsServies.PossedeesDans(familles[f].categorie).Count > 0)
                {
                    i = f;
                    break;
                }
            OuvrirLaFamille(i, true, null);
            ChoisirLeFiltreDuPanneau(UI2CollectionScreen.FiltreDuPanneau.CreesParToi);
        }

        /// <summary>
        /// Ouvre la grille « Tout voir » de la vitrine courante : la grille est reconstruite, le panneau
        /// apparaît en fondu et le focus lui passe.
        /// </summary>
        public void OuvrirToutVoir()
        {
            if (!enVitrine || panneauToutVoir == null || grilleToutVoir == null)
                return;
            toutVoirOuvert = true;
            // La grille s’ouvre toujours sur le premier filtre.
            filtreToutVoir = 0;
            // The article list is rebuilt before the grid, so the grid is filled from the current
            // articles.
            ConstruireLesArticlesDeToutVoir();
            Allumer(panneauToutVoir.gameObject, true);
            PoserLaVitrineSousToutVoir();
            // Cards created on open are logged against the pool built up before, so extra spawning
            // at open time shows in the log.
            int reserveAvant = grilleToutVoir.CartesNees;
            // The grid starts on the card matching the showcase's centre article.
            grilleToutVoir.Reconstruire(CarteDeLaGrille(), IndexDansToutVoir(ArticleDuCentre()));
            if (grilleToutVoir.CartesNees > reserveAvant)
                UnityEngine.Debug.Log("[BBBUI2] UI2_GRILLE_NAISSANCES_A_L_OUVERTURE ecran=" + ScreenName
                    + " nees=" + (grilleToutVoir.CartesNees - reserveAvant)
                    + " reserve=" + reserveAvant);
            PeindreToutVoir();
            fonduToutVoir = UI2Motion.TuerLeTween(fonduToutVoir);
            if (groupeToutVoir != null)
            {
                float d = Application.isPlaying ? UI2Motion.Duree(0.22f) : 0f;
                // In edit mode, or when the duration is zero, the panel is fully visible at once.
                groupeToutVoir.alpha = d > 0f ? 0f : 1f;
                if (d > 0f)
                    fonduToutVoir = Suivre(groupeToutVoir.DOFade(1f, d).SetEase(Ease.OutQuart).SetUpdate(true));
            }
            if (Application.isPlaying && EventSystem.current != null)
                grilleToutVoir.SelectionnerLeFocus();
            PeindreLeTitreDuSousEcran();
        }

        /// <summary>
        /// La fermeture inverse le même geste : le panneau s’efface en fondu, le fil revient sur la
        /// famille et le focus retourne à la vitrine.
        /// </summary>
        public void FermerToutVoir()
        {
            if (!toutVoirOuvert)
                return;
            toutVoirOuvert = false;
            // Any fade still running is killed first, so a running fade-in can't undo the close.
            fonduToutVoir = UI2Motion.TuerLeTween(fonduToutVoir);
            PoserLaVitrineSousToutVoir();
            float d = Application.isPlaying && groupeToutVoir != null ? UI2Motion.Duree(0.13f) : 0f;
            if (d <= 0f)
                Allumer(panneauToutVoir != null ? panneauToutVoir.gameObject : null, false);
            else
                fonduToutVoir = Suivre(groupeToutVoir.DOFade(0f, d).SetEase(Ease.InQuad)
                    .SetUpdate(true).OnComplete(() =>
                    {
                        // If the grid reopened during the fade, the panel is kept on.
                        if (!toutVoirOuvert)
                            Allumer(panneauToutVoir != null ? panneauToutVoir.gameObject : null, false);
                    }));
            PeindreLeTitreDuSousEcran();
            SelectionnerDansLaVitrine();
        }

        /// <summary>
        /// La sortie sans fondu, pour changer d’onglet du rail : le panneau disparaît aussitôt.
        /// </summary>
        private void FermerToutVoirSansAnimer()
        {
            bool etaitOuvert = toutVoirOuvert;
            toutVoirOuvert = false;
            fonduToutVoir = UI2Motion.TuerLeTween(fonduToutVoir);
            Allumer(panneauToutVoir != null ? panneauToutVoir.gameObject : null, false);
            // The showcase is hidden behind the grid only while the grid is open. Closing it
            // unmasks the showcase.
            if (etaitOuvert && miseEnPage != null)
                miseEnPage.masquerLaVitrine = false;
            RetenirLApercuSousToutVoir();
        }
    }
}
