using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SOLVEDEX.Net;
using SOLVEDEX.Net.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>Le salon des créatures : les avis en attente, les créations éclos, les pièces de garde-robe. Il ne porte
    /// aucun accord, aucun hachage, aucune ressource : il le présente.</summary>
    public sealed partial class UI2AtelierScreen : UI2MenuBase
    {
        private Sprite Glyphe(string nom)
        {
            if (glyphes == null || string.IsNullOrEmpty(nom))
            {
                return null;
            }
            // GlyphesDeLHote and glyphes are read as parallel arrays. The walk stops at the
            // shorter one, so a name with no matching sprite gives null instead of an index error.
            for (var i = 0; i < GlyphesDeLHote.Length && i < glyphes.Length; i++)
            {
                // The name must match exactly, case included.
                if (string.Equals(GlyphesDeLHote[i], nom, StringComparison.Ordinal))
                {
                    return glyphes[i];
                }
            }
            return null;
        }

        // ------------------------------------------------------------------ pièce pré-allumée

        /// <summary>Une pièce inactive s’allume hors écran, un enfant par image : une racine trop lourde (plus de
        /// 40 transformations actives) voit d’abord ses propres enfants éteints et remis en file. La pièce est
        /// ensuite rendue éteinte, ses enfants rallumés.</summary>
        private System.Collections.Generic.IEnumerable<bool> PrealumerUnePiece(GameObject piece)
        {
            // Nothing is done for an active piece, a null piece, or a screen that is inactive in
            // the hierarchy. Only pieces that start inactive are prepared and returned to
            // inactive.
            if (piece == null || piece.activeSelf || !gameObject.activeInHierarchy)
            {
                yield break;
            }
            if (!EstCache)
            {
                yield break;
            }
            var attente = new List<GameObject>();
            var eteints = new List<GameObject>();
            var rendue = false;
            try
            {
                // The first call appends the piece's active children to the end of the empty
                // queue, so they run in child order. Each one is switched off now and recorded in
                // eteints, so RendreLaPiece can switch it back on.
                EteindreLesEnfantsActifs(piece.transform, attente, attente.Count, eteints);
                // The root is activated while its heavy subtrees are off, which spreads the
                // activation cost over later frames. One child then comes back per yielded step.
                piece.SetActive(true);
                yield return true;
                // The queue is consumed from the front. Children of a heavy node are inserted at
                // index 0, so they are handled before their siblings waiting further back. This
                // makes the walk depth-first.
                while (attente.Count > 0)
                {
                    var suivant = attente[0];
                    attente.RemoveAt(0);
                    if (suivant == null)
                    {
                        continue;
                    }
                    // The count is capped at 41, so the walk stops as soon as the subtree is known
                    // to exceed 40 active transforms. A node with exactly 40 is activated whole in
                    // one step. A node with 41 or more has its active children turned off and
                    // queued first.
                    if (suivant.transform.childCount > 0
                        && TransformsActifs(suivant.transform, 41) > 40)
                    {
                        EteindreLesEnfantsActifs(suivant.transform, attente, 0, eteints);
                    }
                    suivant.SetActive(true);
                    yield return true;
                }

                // The piece is normally handed back here: inactive, with every child it switched
                // off active again. The flag stops the finally block from doing it twice.
                RendreLaPiece(piece, eteints);
                rendue = true;
                PiecesPrealumees++;
            }
            finally
            {
                // The finally block also runs when the caller disposes the enumerator early or a
                // step throws. That way a half-prepared piece is never left active or with
                // children switched off.
                if (!rendue)
                {
                    RendreLaPiece(piece, eteints);
                }
            }
            // One last step is yielded after the hand-back. The caller sees a final true even when
            // the queue was empty.
            yield return true;
        }

        private static void EteindreLesEnfantsActifs(
            Transform parent,
            List<GameObject> attente,
            int rang,
            List<GameObject> eteints
        )
        {
            // Only children active on their own (activeSelf) are turned off. Children that were
            // already inactive stay out of the queue and out of the restore list, so their state
            // is kept.
            for (var index = 0; index < parent.childCount; index++)
            {
                var enfant = parent.GetChild(index).gameObject;
                if (!enfant.activeSelf)
                {
                    continue;
                }
                enfant.SetActive(false);
                // rang advances after each insert, so the children keep their sibling order at the
                // insert point. With rang 0 they land, in order, ahead of everything already
                // queued.
                attente.Insert(rang++, enfant);
                eteints.Add(enfant);
            }
        }

        /// <summary>
        /// The piece is switched off before its children are switched back on. Re-enabling them
        /// therefore happens under an inactive parent. The list is cleared so a second call does
        /// nothing.
        /// </summary>
        private static void RendreLaPiece(GameObject piece, List<GameObject> eteints)
        {
            if (piece != null)
            {
                piece.SetActive(false);
            }
            for (var index = 0; index < eteints.Count; index++)
            {
                if (eteints[index] != null)
                {
                    eteints[index].SetActive(true);
                }
            }
            eteints.Clear();
        }

        private static int TransformsActifs(Transform racine, int plafond)
        {
            // The count includes the root itself. Each recursive call gets the budget that
            // remains, so the whole count never goes far past plafond. Example: with plafond 41
            // and 30 already counted, the next child subtree may count at most 11.
            var total = 1;
            // Inactive children and their whole subtrees are not counted.
            for (var enfant = 0; enfant < racine.childCount && total < plafond; enfant++)
            {
                var valeur = racine.GetChild(enfant);
                if (valeur.gameObject.activeSelf)
                {
                    total += TransformsActifs(valeur, plafond - total);
                }
            }
            return total;
        }

        // ------------------------------------------------------------------ surfaces mobiles (DTS §3.5)

        /// <summary>Le voile de chaque surface mobile la ferme au clic extérieur, quand elle est au sommet.</summary>
        private void CablerLesSurfaces()
        {
            CablerLeVoile(panneauDossier.racine);
            CablerLeVoile(inspection.racine);
            CablerLeVoile(renommer.racine);
            CablerLeVoile(aide.racine);
        }

        private void CablerLeVoile(GameObject racine)
        {
            if (racine == null)
            {
                return;
            }
            var niveau = racine.transform.Find(NomDuVoile);
            var bouton = niveau != null ? niveau.GetComponent<Button>() : null;
            if (bouton != null)
            {
                // The handler captures racine. A veil click closes a surface only when that
                // surface is open and is the top of the stack, so a click on a lower surface's
                // veil does nothing.
                Lier("atelier-voile-" + racine.name, bouton.onClick, () =>
                {
                    if (EntreeLibre() && SurfaceOuverte(racine) && surfaces.Count > 0 && surfaces[surfaces.Count - 1] == racine)
                    {
                        FermerLaSurfaceDuSommet(true);
                    }
                });
            }
        }

        private void ReposerLesSurfaces()
        {
            // On a re-layout, a folder surface whose top folder has gone is closed instead of laid
            // out again.
            if (SurfaceOuverte(panneauDossier.racine))
            {
                if (DossierDuSommet() == null)
                {
                    FermerLaSurfaceDuSommet(false);
                }
                else
                {
                    PoserLeDossier();
                }
            }
            if (SurfaceOuverte(inspection.racine))
            {
                // Inspection only makes sense on the drawings page. On any other page it is
                // closed.
                if (pagePosee != PagePosee.Dessins)
                {
                    FermerLaSurfaceDuSommet(false);
                }
                else
                {
                    PoserLInspection();
                }
            }
            if (SurfaceOuverte(renommer.racine))
            {
                PoserLeCompteurDuNom();
            }
        }

        /// <summary>Au départ d’une surface : le dossier rend ses jalons, l’aide referme sa fiche et rend la page,
        /// le renommage hors vol cache sa raison.</summary>
        private void SurSurfaceFermee(GameObject racine)
        {
            if (racine == null)
            {
                return;
            }
            if (racine == panneauDossier.racine)
            {
                RendreLesJalons();
            }
            else if (racine == aide.racine)
            {
                RefermerLaFiche();
                MasquerLaPageSousLAide(false);
            }
            else if (racine == renommer.racine && !renommageEnVol)
            {
                Activer(renommer.raison, false);
            }
        }

        /// <summary>La page ouverte marque sa création comme lue, hors cadeau du studio.</summary>
        private void MarquerLaLecture(UI2AtelierPile.Entree sommet, PagePosee page)
        {
            // Nothing is marked outside play mode, so editor previews never record a read.
            if (sommet == null || !Application.isPlaying)
            {
                return;
            }
            if (page == PagePosee.Avis || page == PagePosee.Revelation || page == PagePosee.Cadeau)
            {
                var d = UI2Creation.DossierDe(sommet.dossierId);
                // A studio gift is never marked as read or seen.
                if (d == null || d.instantane.origine == UI2CreationContrat.Origine.CadeauDuStudio)
                {
                    return;
                }
                UI2Creation.Marquer(d, UI2CreationContrat.SorteDeMarque.Lecture);
                UI2NotificationsDeCreation.MarquerVue(d);
            }
        }

        /// <summary>En avis, la carte d’informations garde sa hauteur d’origine mémorisée ; hors avis, son bas
        /// revient à zéro.</summary>
        private void PoserLeBasDeLaCarte(bool avis)
        {
            if (vitrine.carteInfos == null)
            {
                return;
            }
            // A negative value means the height has not been stored yet. The first call stores the
            // card's current bottom offset as the review height, before any later call can
            // overwrite it with zero.
            if (basDeLaCarteAvis < 0f)
            {
                basDeLaCarteAvis = vitrine.carteInfos.offsetMin.y;
            }
            var voulu = avis ? basDeLaCarteAvis : 0f;
            // The offset is written only when it really differs, so calls made on every layout
            // leave the RectTransform alone.
            if (!Mathf.Approximately(vitrine.carteInfos.offsetMin.y, voulu))
            {
                vitrine.carteInfos.offsetMin = new Vector2(vitrine.carteInfos.offsetMin.x, voulu);
            }
        }

        /// <summary>Les contrôles de la vitrine et les deux actions d’une page avis (DTS §F.3.9), ancres
        /// CANON.</summary>
        private void CablerLaVitrine()
        {
            Lier(Bouton(vitrine.faireTourner), () => { if (EntreeLibre()) FaireTourner(); });
            Lier(Bouton(vitrine.reessayer), () => { if (EntreeLibre()) ReessayerLAffichage(); });
            Lier(Bouton(vitrine.modePiece), () => { if (EntreeLibre()) ChangerDeModeDeVitrine(ModeDeVitrine.Piece); });
            Lier(Bouton(vitrine.modeSur), () => { if (EntreeLibre()) ChangerDeModeDeVitrine(ModeDeVitrine.Sur); });
            Lier(Bouton(vitrine.garder), () => { if (EntreeLibre()) JeLaGarde(); });
            Lier(Bouton(vitrine.refuser), () => { if (EntreeLibre()) DemanderLeRefus(); });
            Lier(Bouton(vitrine.equiper), () => { if (EntreeLibre()) EquiperOuAjuster(); });
            Lier(Bouton(vitrine.voirCollection), () => { if (EntreeLibre()) VoirDansLeMenu(true); });
            Lier(Bouton(vitrine.voirCreatures), () => { if (EntreeLibre()) VoirDansLeMenu(false); });
            Lier(Bouton(vitrine.publier), () => { if (EntreeLibre()) Publier(); });
        }

        // ------------------------------------------------------------------ présentation

        /// <summary>Une pièce (accessoire) se présente sans corps.</summary>
        private static bool EstUnePiece(UI2Creation.Dossier d)
        {
            return d != null && d.Sujet == UI2Creation.Sujet.Accessoire;
        }

        /// <summary>L’identifiant du corps composé en avis, ou vide quand l’accord servi ne porte pas de
        /// personnage.</summary>
        private static string CorpsEnAvis(UI2Creation.Dossier d)
        {
            // Empty unless the snapshot and its agreement are both served and the package
            // describes a character. Callers test Length, so null is never returned from this
            // path.
            if (d == null || !d.instantane.servi || !d.instantane.accord.servi
                || d.instantane.accord.paquet.genre != UI2CreationContrat.Genre.Creature)
            {
                return string.Empty;
            }
            return d.instantane.accord.paquet.characterId;
        }

        /// <summary>L’identifiant du contenu livré au joueur, ou vide tant que le résultat n’est pas servi.</summary>
        private static string ContenuLivre(UI2Creation.Dossier d)
        {
            if (d == null || !d.instantane.servi || !d.instantane.resultat.servi)
            {
                return string.Empty;
            }
            return d.instantane.resultat.Identifiant;
        }

        /// <summary>Le nom de la créature que le joueur porte, pour le libellé du mode Sur ; à défaut son
        /// identifiant, ou vide quand le compte n’en a pas.</summary>
        private static string NomDeLaCreatureDuJoueur()
        {
            var identifiant = UI2Cosmetiques.CreatureDuJoueur;
            var nom = string.IsNullOrEmpty(identifiant) ? string.Empty : UI2Cosmetiques.NomDeLaCreature(identifiant);
            // The fallback goes name, then identifier, then empty. A null identifier gives empty,
            // never null.
            return string.IsNullOrEmpty(nom) ? identifiant ?? string.Empty : nom;
        }

        /// <summary>Vitrine au monde : EN ATTENTE + corps composé et animé + comparatif + pile des écarts + échéance +
        /// « je la garde » / « je refuse » AU MÊME POIDS (la garde doit être aussi accessible que le refus). Une
        /// pièce (accessoire) passe par là aussi, sans corps.</summary>
        /// <remarks>Une page nouvelle remet à zéro l’accord envoyé, les attentes et le mode de vitrine ; une
        /// repose garde cet état.</remarks>
        private void PoserLAvis(UI2AtelierPile.Entree entree, bool nouvellePage)
        {
            var d = UI2Creation.DossierDe(entree.dossierId);
            if (d == null)
            {
                return;
            }
            // Only a new page resets the sent flag, the two wait timestamps (-1 means not started)
            // and the mode. A re-layout of the same page keeps an agreement already sent cut off.
            if (nouvellePage)
            {
                accordEnvoye = false;
                attenteDepuis = -1d;
                pretDepuis = -1d;
                modeDeVitrine = ModeDeVitrine.Sur;
            }
            var langue = UI2Strings.CurrentLanguageCode();
            var piece = EstUnePiece(d);
            PoserLeBasDeLaCarte(true);
            // En variante compacte, le titre dit l’état et la ligne d’état se replie.
            var compacte = UI2VarianteCompacte.EstUneVariante(this);
            Ecrire(vitrine.nom, compacte
                ? Texte("ui2_at_etat_avis")
                : UI2AtelierPresentation.TitreDuDossier(d, langue).ToUpper(CultureInfo.CurrentCulture));
            Ecrire(vitrine.etat, Texte("ui2_at_etat_avis"));
            Activer(vitrine.etat, !compacte);
            Activer(vitrine.etatGlyphe, false);
            ActiverLaLigneDEtat(!compacte);
            PoserLesModes(piece, false);
            // A piece has no body. The showcase is released and the state is forced to Piece, not
            // computed from the network.
            if (piece)
            {
                LibererLaVitrine("piece-en-avis");
            }
            else
            {
                PoserLeCorps(CorpsEnAvis(d));
            }
            var etat = piece ? UI2AccordDeVitrine.Vitrine.Piece : CalculerLaVitrine(d);
            PoserLEtatDeLaVitrine(d, etat);
            Activer(vitrine.comparaison, true);
            var dessin = vitrine.dessin;
            PoserLeDessinChoisi(dessin, null, null, null, null, d);
            PoserLeDessinDeScene(d);
            ActualiserLaSceneEnAttente();
            var ecarts = PhraseDesEcarts(d);
            Activer(vitrine.ecartCarte, ecarts.Length > 0);
            Ecrire(vitrine.ecart, ecarts);
            PoserLeJeton(vitrine.jeton, vitrine.jetonGlyphe, d);
            DateTime echeance;
            bool avecEcheance;
            // A deadline is shown only when the call succeeds and also reports that a deadline
            // exists.
            var aUneEcheance = UI2AtelierPresentation.EcheanceDeDecision(d, out echeance, out avecEcheance) && avecEcheance;
            Activer(vitrine.echeanceCarte, aUneEcheance);
            if (aUneEcheance)
            {
                Ecrire(vitrine.echeance, Format("ui2_at_avis_avant",
                    UI2AtelierPresentation.Date(echeance, langue, MaintenantLocal())));
            }
            Activer(vitrine.garder, true);
            Activer(vitrine.refuser, true);
            Ecrire(vitrine.garderLegende, Texte("ui2_at_sera_livree"));
            Ecrire(vitrine.refuserLegende, Texte("ui2_at_consequence_refus"));
            Activer(vitrine.garderLegende, true);
            Activer(vitrine.refuserLegende, true);
            Activer(vitrine.equiper, false);
            Activer(vitrine.equipeEtat, false);
            Activer(vitrine.voirCollection, false);
            Activer(vitrine.voirCreatures, false);
            Activer(vitrine.publier, false);
            Activer(vitrine.publierRaison, false);
            PoserLesGestesDeLAvis(d, etat);
        }

        /// <summary>Les écarts de l’accord, un par ligne, localisés par leur terme
        /// (UI2AccordDeVitrine.TermeDeLEcart) ; vide sans accord servi.</summary>
        private string PhraseDesEcarts(UI2Creation.Dossier d)
        {
            if (d == null || !d.instantane.accord.servi || d.instantane.accord.ecarts == null)
            {
                return string.Empty;
            }

            var liste = d.instantane.accord.ecarts;
            var phrase = string.Empty;
            for (var index = 0; index < liste.Length; index++)
            {
                var ecart = Texte(UI2AccordDeVitrine.TermeDeLEcart(liste[index]));
                phrase = phrase.Length == 0 ? ecart : phrase + "\n" + ecart;
            }
            return phrase;
        }

        /// <summary>L’état de la vitrine 3D, calculé par <see cref="UI2AccordDeVitrine"/>.</summary>
        private UI2AccordDeVitrine.Vitrine CalculerLaVitrine(UI2Creation.Dossier d)
        {
            var attendu = CorpsEnAvis(d);
            var reseau = UI2PaquetsDePersonnage.EtatDe(attendu);
            var maintenant = Time.realtimeSinceStartupAsDouble;
            // The wait clock starts at the first computation after a reset. The ready clock starts
            // when the package first reports Pret and goes back to -1 as soon as it is no longer
            // ready. These two times are what EtatDeLaVitrine compares with maintenant.
            if (attenteDepuis < 0d)
            {
                attenteDepuis = maintenant;
            }
            if (reseau == UI2PaquetsDePersonnage.Etat.Pret && pretDepuis < 0d)
            {
                pretDepuis = maintenant;
            }
            else if (reseau != UI2PaquetsDePersonnage.Etat.Pret)
            {
                pretDepuis = -1d;
            }
            // En route : la scène attend déjà ce corps et son paquet est prêt, ou sa ressource est en
            // chemin (UI2PersonnagesRuntime.EnRoute).
            var stage = vitrine.stage;
            // En route needs a non-empty body. Either the stage already expects this body
            // (case-insensitive) and its package is ready, or its resource address is reported in
            // transit.
            var enRoute = stage != null && attendu.Length > 0
                && ((string.Equals(stage.IdentifiantAttendu, attendu, StringComparison.OrdinalIgnoreCase)
                        && reseau == UI2PaquetsDePersonnage.Etat.Pret)
                    || UI2PersonnagesRuntime.EnRoute(AdresseDe(attendu)));
            return UI2AccordDeVitrine.EtatDeLaVitrine(attendu,
                stage != null ? stage.IdentifiantPose : string.Empty,
                reseau,
                UI2PaquetsDePersonnage.ShaPret(attendu),
                d.instantane.accord.servi ? d.instantane.accord.paquet.packageHash : string.Empty,
                enRoute,
                attenteDepuis,
                pretDepuis,
                maintenant);
        }

        /// <summary>L’adresse de ressource du corps attendu, mémorisée tant que l’accord ne change pas.</summary>
        private string AdresseDe(string attendu)
        {
            // The address is computed again only when the expected body changes (ordinal compare).
            // Asking every frame for the same body reuses the stored value. An empty body gives an
            // empty address with no lookup.
            if (!string.Equals(attendu, attenduDeLAdresse, StringComparison.Ordinal))
            {
                attenduDeLAdresse = attendu ?? string.Empty;
                adresseMemorisee = attenduDeLAdresse.Length > 0
                    ? UI2PersonnagesRuntime.AdressePour(attenduDeLAdresse)
                    : string.Empty;
            }
            return adresseMemorisee;
        }

        /// <summary>Pose l’état de la vitrine : capsule d’attente, message d’erreur ou d’indisponibilité,
        /// réessai et rotation.</summary>
        private void PoserLEtatDeLaVitrine(UI2Creation.Dossier d, UI2AccordDeVitrine.Vitrine etat)
        {
            vitrinePosee = etat;
            var enAttente = etat == UI2AccordDeVitrine.Vitrine.Chargement || etat == UI2AccordDeVitrine.Vitrine.Assemblage;
            // The Piece state uses the error card for its unavailability message, with a date when
            // UI2Atelier.Echeance gives one. Retry appears only for a real Erreur.
            var panne = etat == UI2AccordDeVitrine.Vitrine.Erreur || etat == UI2AccordDeVitrine.Vitrine.Piece;
            Activer(vitrine.capsule, enAttente);
            Activer(vitrine.capsuleAnneau, enAttente);
            Ecrire(vitrine.capsuleTexte, Texte("ui2_at_3d_chargement"));
            Activer(vitrine.erreur, panne);
            if (panne)
            {
                var echeance = UI2Atelier.Echeance(d);
                Ecrire(vitrine.erreurTexte, etat == UI2AccordDeVitrine.Vitrine.Piece
                    ? (echeance.Length > 0
                        ? Format("ui2_fa_piece_indisponible", echeance)
                        : Texte("ui2_fa_piece_indisponible_sans_date"))
                    : Texte("ui2_at_3d_erreur"));
            }
            Activer(vitrine.reessayer, etat == UI2AccordDeVitrine.Vitrine.Erreur);
            Activer(vitrine.faireTourner, etat == UI2AccordDeVitrine.Vitrine.Prete);
        }

        /// <summary>Les gestes du haut reflètent l’état du paquet : garder exige une vitrine prête ; les deux
        /// gestes sont coupés une fois l’accord envoyé (<see cref="accordEnvoye"/>) ou quand une raison les
        /// retient.</summary>
        private void PoserLesGestesDeLAvis(UI2Creation.Dossier d, UI2AccordDeVitrine.Vitrine etat)
        {
            var raison = RaisonDesGestesDuDossier(d);
            var creationAutresPassGreffees = d.instantane.ActionOuverte("approve");
            var creationAutresPassRetirees = d.instantane.ActionOuverte("decline");
            if (vitrine.garder != null)
            {
                // Keep needs an open approve action, no agreement sent yet, no blocking reason and
                // a Prete showcase. Refuse drops the Prete condition, so a player can always
                // refuse while the model is loading or broken.
                vitrine.garder.SetUsable(creationAutresPassGreffees && !accordEnvoye && raison.Length == 0 && etat == UI2AccordDeVitrine.Vitrine.Prete);
            }
            if (vitrine.refuser != null)
            {
                vitrine.refuser.SetUsable(creationAutresPassRetirees && !accordEnvoye && raison.Length == 0);
            }
            // The focus chain order is retry, rotate, keep, refuse. Entries for hidden or missing
            // controls are left for Chainer to deal with.
            var chaine = new List<Selectable>(6)
            {
                Sel(vitrine.reessayer), Sel(vitrine.faireTourner), Sel(vitrine.garder), Sel(vitrine.refuser)
            };
            Chainer(chaine, false);
            CoudreAuCadre(chaine);
        }

        /// <summary>Passe régulière de la vitrine : la scène d’attente se rafraîchit, l’avis se repose seulement
        /// quand son état a vraiment changé, et le renommage en vol est suivi.</summary>
        private void MettreAJourLaVitrine()
        {
            if (pagePosee == PagePosee.Avis || pagePosee == PagePosee.Revelation || pagePosee == PagePosee.Cadeau)
            {
                ActualiserLaSceneEnAttente();
            }
            if (pagePosee == PagePosee.Avis)
            {
                var d = DossierDuSommet();
                // Pieces never recompute their state here, because their state stays Piece.
                if (d == null || EstUnePiece(d))
                {
                    return;
                }
                var etat = CalculerLaVitrine(d);
                // The state and gestures are laid out again only on a real change, so a
                // frame-by-frame update does not rebuild focus or labels.
                if (etat != vitrinePosee)
                {
                    // Le focus d’une vitrine revenue revient sur la piste, pas au titre : ce qui était
                    // inactif devenant focalisable est le gain d’une arrivée, pas un vol.
                    var etaitFocalisable = vitrine.faireTourner != null && vitrine.faireTourner.gameObject.activeInHierarchy;
                    PoserLEtatDeLaVitrine(d, etat);
                    PoserLesGestesDeLAvis(d, etat);
                    var maintenant = vitrine.faireTourner != null && vitrine.faireTourner.gameObject.activeInHierarchy;
                    // Focus moves to rotate only when rotate has just become visible and no focus
                    // is already inside the screen. A player's current focus is never taken.
                    if (maintenant && !etaitFocalisable && !FocusDansLEcran())
                    {
                        Focaliser(Sel(vitrine.faireTourner));
                    }
                }
            }
            if (renommageEnVol)
            {
                SuivreLeRenommage();
            }
        }

        private void ReessayerLAffichage()
        {
            var d = DossierDuSommet();
            var attendu = CorpsEnAvis(d);
            Debug.Log("[BBBUI2] UI2_ATELIER reessayer-affichage creature=" + attendu);
            // The clocks and the requested identifier are cleared, so PoserLeCorps cannot skip the
            // request as a duplicate and the wait timing starts fresh.
            attenteDepuis = -1d;
            pretDepuis = -1d;
            identifiantDemande = string.Empty;
            if (attendu.Length > 0)
            {
                // Le réessai oublie le refus du paquet et redemande le corps.
                UI2PaquetsDePersonnage.OublierLeRefus(attendu);
                PoserLeCorps(attendu);
            }
            UI2CreationEnDirect.DemanderUneReprise("atelier-reessayer-affichage");
            if (d != null)
            {
                PoserLEtatDeLaVitrine(d, CalculerLaVitrine(d));
                PoserLesGestesDeLAvis(d, vitrinePosee);
            }
            // Focus goes to the first control that exists: rotate, then retry, then the back
            // button.
            Focaliser(Sel(vitrine.faireTourner) ?? Sel(vitrine.reessayer) ?? Sel(boutonRetour));
        }

        /// <summary>« Je la garde » : approbation de l'accord préparé APRÈS affichage 3D réussi, avec le hash du
        /// paquet affiché. Une fois l'accord envoyé, les gestes restent coupés.</summary>
        private void JeLaGarde()
        {
            var d = DossierDuSommet();
            // Keeping is refused unless the showcase is Prete. This re-checks the button rule in
            // case the state changed after the click.
            if (d == null || vitrinePosee != UI2AccordDeVitrine.Vitrine.Prete)
            {
                return;
            }
            // The hash sent is the one of the package actually shown, read at the moment of the
            // click.
            var sha = UI2PaquetsDePersonnage.ShaPret(CorpsEnAvis(d));
            Debug.Log("[BBBUI2] UI2_ATELIER je-la-garde creation=" + d.Identifiant);
            // accordEnvoye is set only when approval reports success. After a failure the gestures
            // can be used again.
            if (UI2Creation.ApprouverLaCreation(d, sha))
            {
                accordEnvoye = true;
            }
            Afficher(false);
        }

        /// <summary>« Je refuse » : modale de conséquence HONNÊTE — la pièce ou la créature est DÉTRUITE, sans
        /// remboursement.</summary>
        private void DemanderLeRefus()
        {
            var d = DossierDuSommet();
            if (d == null)
            {
                return;
            }
            // The folder is captured now. The confirm callback refuses the folder that was on
            // screen when asked, even if the top of the stack changes while the modal is open.
            var cible = d;
            // A false return means no modal could be shown. In that case the refusal is not sent
            // and only a warning is logged.
            if (!UI2ConfirmModal.DemanderAvecLibelles("ui2_at_refuser_titre", "ui2_at_consequence_refus",
                "ui2_at_confirmer_refus", "ui2_at_annuler",
                () =>
                {
                    Debug.Log("[BBBUI2] UI2_ATELIER refuser creation=" + cible.Identifiant);
                    UI2Creation.RefuserLaCreation(cible);
                    // The callback may run after the screen has closed, so a redraw happens only
                    // while it is open.
                    if (IsOpen)
                    {
                        Afficher(false);
                    }
                }))
            {
                // Sans modale de confirmation, le refus n’est pas envoyé.
                Debug.LogWarning("[BBBUI2] UI2_ATELIER refuser consequence=renonce-modale-de-confirmation-absente");
            }
        }

        // ------------------------------------------------------------------ la révélation
        // La création livrée s’expose comme un objet possédé : son état, ses modes de vitrine, son contenu,
        // l’équipement et la publication ; son lever de voile sonne une fois par création.

        private void PoserLaRevelation(UI2AtelierPile.Entree entree, bool nouvellePage)
        {
            var d = UI2Creation.DossierDe(entree.dossierId);
            if (d == null)
            {
                return;
            }
            if (nouvellePage)
            {
                ReinitialiserLEquipement();
                modeDeVitrine = ModeDeVitrine.Sur;
            }
            var langue = UI2Strings.CurrentLanguageCode();
            var piece = EstUnePiece(d);
            var identifiant = ContenuLivre(d);
            PoserLeBasDeLaCarte(false);
            Ecrire(vitrine.nom, UI2AtelierPresentation.TitreDuDossier(d, langue));
            Ecrire(vitrine.etat, Texte("ui2_at_etat_livree"));
            Activer(vitrine.etat, true);
            ActiverLaLigneDEtat(true);
            PoserLeGlypheDEtat("Sparkle", UI2Clair.SuccesTexte);
            PoserLesModes(piece, true);
            PoserLeContenuLivre(d, identifiant, piece);
            Activer(vitrine.capsule, false);
            Activer(vitrine.erreur, false);
            Activer(vitrine.reessayer, false);
            Activer(vitrine.comparaison, false);
            Activer(vitrine.dessin, false);
            Activer(vitrine.ecartCarte, false);
            // L’accord est passé : plus d’échéance ni de geste de décision.
            Activer(vitrine.echeanceCarte, false);
            PoserLeJeton(vitrine.jeton, vitrine.jetonGlyphe, d);
            Activer(vitrine.garder, false);
            Activer(vitrine.refuser, false);
            Activer(vitrine.garderLegende, false);
            Activer(vitrine.refuserLegende, false);
            PoserLeDessinDeScene(d);
            ActualiserLaSceneEnAttente();
            PoserLEquipement(d, identifiant, piece, false);
            PoserLaPublication(d, identifiant);
            ChainerLaPossession();
            // The reveal, celebration and discovery mark fire once per creation identifier.
            // Re-laying out or toggling modes on the same creation does not fire them again.
            // Outside play mode they never fire.
            if (Application.isPlaying && !string.Equals(decouverteMarquee, d.Identifiant, StringComparison.Ordinal))
            {
                decouverteMarquee = d.Identifiant;
                UI2Creation.ReclamerLOuvertureDeLaRevelation(d);
                UI2Creation.ReclamerLaCelebration(d);
                UI2Creation.Marquer(d, UI2CreationContrat.SorteDeMarque.Decouverte);
            }
        }

        private void PoserLeGlypheDEtat(string glyphe, Color teinte)
        {
            if (vitrine.etatGlyphe == null)
            {
                return;
            }
            // A missing glyph hides the icon instead of showing a stale sprite.
            var sprite = Glyphe(glyphe);
            vitrine.etatGlyphe.gameObject.SetActive(sprite != null);
            if (sprite != null)
            {
                vitrine.etatGlyphe.sprite = sprite;
                vitrine.etatGlyphe.color = teinte;
            }
        }

        /// <summary>Monte ou ferme la ligne d’état entière, désignée par le parent de son libellé.</summary>
        private void ActiverLaLigneDEtat(bool actif)
        {
            if (vitrine.etat != null)
            {
                Activer(vitrine.etat.transform.parent, actif);
            }
        }

        // ------------------------------------------------------------------ modes de vitrine (Piece/Sur)

        /// <summary>La ligne des modes et ses deux contrôles ne se montrent que sur une pièce possédée
        /// (ui-unified-piece-appearance-mode).</summary>
        private void PoserLesModes(bool piece, bool possede)
        {
            Activer(vitrine.modes, piece && possede);
            Activer(vitrine.modePiece, piece && possede);
            Activer(vitrine.modeSur, piece && possede);
            if (vitrine.modeSur != null && vitrine.modeSur.label != null)
            {
                // Le libellé du mode Sur nomme la créature du joueur.
                Ecrire(vitrine.modeSur.label,
                    Format("ui2_at_sur_creature", NomDeLaCreatureDuJoueur()));
            }
            // -1 clears the mode marks when the toggle is hidden. Otherwise the enum value selects
            // the mark, so the order of ModeDeVitrine has to match the order of the marks.
            Marquer(vitrine.modeMarques, piece && possede ? (int)modeDeVitrine : -1);
        }

        private void ChangerDeModeDeVitrine(ModeDeVitrine mode)
        {
            // Picking the current mode does nothing and avoids a full redraw.
            if (modeDeVitrine == mode)
            {
                return;
            }
            modeDeVitrine = mode;
            Afficher(false);
        }

        /// <summary>Le contenu livré dans la vitrine : une créature en corps 3D ; une pièce seule en mode Pièce,
        /// ou portée par la créature du joueur en mode Sur.</summary>
        private void PoserLeContenuLivre(UI2Creation.Dossier d, string identifiant, bool piece)
        {
            // An empty identifier means the result is not served yet. The showcase is released
            // instead of posing anything.
            if (identifiant.Length == 0)
            {
                LibererLaVitrine("contenu-non-servi");
                return;
            }
            if (!piece)
            {
                Activer(vitrine.piece, false);
                PoserLeCorps(identifiant);
                Activer(vitrine.faireTourner, true);
                return;
            }
            if (modeDeVitrine == ModeDeVitrine.Piece)
            {
                if (vitrine.stage != null && vitrine.stage.AUneCreature)
                {
                    // Le corps s’efface d’abord pour n’avoir pas à porter l’aperçu 2D.
                    vitrine.stage.Vider();
                }
                // Both requested fields are cleared, so switching back to mode Sur is never
                // skipped as already posed.
                identifiantDemande = string.Empty;
                tenueDemandee = string.Empty;
                Activer(vitrine.piece, true);
                if (vitrine.piece != null)
                {
                    // La pièce seule, sans corps.
                    vitrine.piece.Poser(identifiant, HatType.None);
                }
                Activer(vitrine.faireTourner, false);
                return;
            }
            if (vitrine.piece != null)
            {
                vitrine.piece.Vider();
            }
            Activer(vitrine.piece, false);
            // In mode Sur the piece is worn by the player's own creature, dressed with this
            // creation.
            PoserLeCorps(UI2Cosmetiques.CreatureDuJoueur, TenueAvecLaPiece(d, identifiant));
            Activer(vitrine.faireTourner, true);
        }

        private static UI2Tenue TenueAvecLaPiece(UI2Creation.Dossier d, string identifiant)
        {
            return UI2Tenue.DeAvecLaCreation(UI2Cosmetiques.CreatureDuJoueur, identifiant);
        }

        /// <summary>Pose le corps 3D sur la scène de la vitrine, sauf si le même corps avec la même tenue y est
        /// déjà posé ou attendu.</summary>
        private void PoserLeCorps(string identifiant, UI2Tenue? tenue = null)
        {
            var stage = vitrine.stage;
            if (stage == null || string.IsNullOrEmpty(identifiant))
            {
                return;
            }
            // A missing outfit is compared as empty, so a bare body and a dressed body count as
            // different requests.
            var tenueAttendue = tenue.HasValue ? tenue.Value.ToString() : string.Empty;
            var sceneAJour = string.Equals(stage.IdentifiantPose, identifiant, StringComparison.OrdinalIgnoreCase);
            var demandeEnCours = string.Equals(stage.IdentifiantAttendu, identifiant, StringComparison.OrdinalIgnoreCase);
            // Même corps, mêmes couches : la scène est déjà ce qu’on veut — re-poser détruirait le fit
            // (mesure fausse jusqu’au prochain changement de forme) et remettrait les clips à zéro. Identifiant
            // ET tenue : un déshabillage est un vrai changement (refit, tête voulue).
            if (string.Equals(identifiantDemande, identifiant, StringComparison.Ordinal)
                && string.Equals(tenueDemandee, tenueAttendue, StringComparison.Ordinal)
                && (sceneAJour || demandeEnCours))
            {
                return;
            }
            identifiantDemande = identifiant;
            tenueDemandee = tenueAttendue;
            if (tenue.HasValue)
            {
                stage.Poser(identifiant, UI2TailleCreature.Vedette, tenue.Value);
            }
            else
            {
                stage.Poser(identifiant, UI2TailleCreature.Vedette, HatType.None);
            }
        }

        // ------------------------------------------------------------------ dessin de scène (F6d)

        /// <summary>Prépare le dessin de scène de la création et le garde caché : seule
        /// <see cref="ActualiserLaSceneEnAttente"/> le montre, s’il est disponible. L’attente 3D repart de
        /// zéro.</summary>
        private void PoserLeDessinDeScene(UI2Creation.Dossier d)
        {
            // L’état d’attente visible du corps 3D et le drapeau d’arrivée se remettent à zéro à
            // chaque entrée.
            dessinDeSceneDisponible = false;
            attente3DDepuis = -1d;
            // The loading text is rewritten only when the error text was showing, which avoids a
            // needless write.
            if (attente3DEnErreur)
            {
                attente3DEnErreur = false;
                Ecrire(vitrine.capsuleTexte, Texte("ui2_at_3d_chargement"));
            }
            if (vitrine.dessinDeScene == null)
            {
                return;
            }
            PoserLeDessinChoisi(vitrine.dessinDeScene, null, null, null, null, d);
            // The drawing's availability is whatever PoserLeDessinChoisi left active. It is then
            // hidden until the wait logic decides to show it.
            dessinDeSceneDisponible = vitrine.dessinDeScene.gameObject.activeSelf;
            vitrine.dessinDeScene.gameObject.SetActive(false);
        }

        /// <summary>Le corps demandé est déjà posé sur la scène.</summary>
        private bool TroisDPosee()
        {
            var stage = vitrine.stage;
            // An empty requested identifier never counts as posed.
            return stage != null && identifiantDemande.Length > 0
                && string.Equals(stage.IdentifiantPose, identifiantDemande, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>En mode Sur, tant que le corps attendu n’est pas posé (avis en attente, ou révélation avec un
        /// corps demandé), le dessin de scène et la capsule d’attente le remplacent ; sur la révélation, passé
        /// 30 s, la capsule dit l’erreur.</summary>
        private void ActualiserLaSceneEnAttente()
        {
            // During review the drawing covers the body only while the state is Chargement or
            // Assemblage. On the reveal or gift pages it needs a requested body that is not yet
            // posed. Both cases require mode Sur.
            var encore3D = pagePosee == PagePosee.Avis
                && (vitrinePosee == UI2AccordDeVitrine.Vitrine.Chargement || vitrinePosee == UI2AccordDeVitrine.Vitrine.Assemblage);
            var finale3D = pagePosee == PagePosee.Revelation || pagePosee == PagePosee.Cadeau;
            var actif = (encore3D || finale3D) && modeDeVitrine == ModeDeVitrine.Sur
                && !TroisDPosee() && (encore3D || identifiantDemande.Length > 0);
            Activer(vitrine.dessinDeScene, actif && dessinDeSceneDisponible);
            // The 30 s timer applies only to the reveal and gift pages in mode Sur with a body
            // requested. In every other case the clock is cleared, and the capsule is left to
            // PoserLEtatDeLaVitrine.
            if (!(finale3D && modeDeVitrine == ModeDeVitrine.Sur && identifiantDemande.Length > 0))
            {
                attente3DDepuis = -1d;
                return;
            }
            // Passé 30 s sans pose, la capsule dit l’erreur et son anneau se tait.
            var maintenant = Time.realtimeSinceStartupAsDouble;
            if (!actif)
            {
                attente3DDepuis = -1d;
            }
            else if (attente3DDepuis < 0d)
            {
                attente3DDepuis = maintenant;
            }
            // Example: the wait starts at 100.0 s real time, so the error text appears from 130.0
            // s on. Once the body is posed, actif turns false, the clock resets and the loading
            // text comes back.
            var erreur = actif && maintenant - attente3DDepuis >= 30d;
            if (erreur != attente3DEnErreur)
            {
                attente3DEnErreur = erreur;
                Ecrire(vitrine.capsuleTexte, Texte(erreur ? "ui2_at_3d_erreur" : "ui2_at_3d_chargement"));
            }
            Activer(vitrine.capsule, actif);
            Activer(vitrine.capsuleAnneau, actif && !erreur);
            // Rotation is offered only when no wait covers the body.
            Activer(vitrine.faireTourner, !actif);
        }
    }
}
