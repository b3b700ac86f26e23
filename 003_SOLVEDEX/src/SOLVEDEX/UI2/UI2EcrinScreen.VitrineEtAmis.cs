using System;
using System.Collections.Generic;
using System.Globalization;
using I2.Loc;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UI = UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2EcrinScreen : UI2MenuBase, IUI2MarqueDeSelectionLocale
    {
        /// <summary>
        /// Distance from the top of the panel down to the top of the piece, with a centred anchor.
        /// Example: a panel 800 high, a piece at y = 100 and 60 high gives 400 − 100 − 30 = 270.
        /// </summary>
        private static float HautDans(RectTransform piece, float hauteurDuPanneau, float hauteurDeLaPiece)
        {
            return hauteurDuPanneau * 0.5f - piece.anchoredPosition.y - hauteurDeLaPiece * 0.5f;
        }

        private static void PoserLeRenouvellementDesDefis(UI2EcrinRiche r)
        {
            if (r == null || r.defisNouveaux == null) return;
            int secondes = SecondesAvantLesNouveauxDefis();
            // A negative value (quests not displayable) or zero hides the line, rather than
            // showing an empty duration.
            bool visible = secondes > 0;
            Montrer(r.defisNouveaux, visible);
            if (visible)
            {
                string langue = UI2Strings.CurrentLanguageCode();
                EcrireSiChange(r.defisNouveaux, UI2Strings.Format(TermeDefisNouveaux, langue, "New challenges in {0}",
                    UI2PageDesDefis.Duree(secondes, langue)));
            }
        }

        /// <summary>
        /// Vrai si l'un de vos rapports servis a sa livraison non vue.
        /// </summary>
        public static bool UneCreationEstPrete()
        {
            IList<UI2Creation.Dossier> dossiers = UI2Creation.Dossiers;
            for (int i = 0; i < dossiers.Count; i++)
            {
                UI2Creation.Dossier d = dossiers[i];
                if (d == null || !d.instantane.servi || d.Sujet != UI2Creation.Sujet.Creature) continue;
                if (UI2NotificationsDeCreation.LivraisonNonVue(d)) return true;
            }
            return false;
        }

        /// <summary>Le compte des cosmétiques possédés ; -1 tant que le domaine
        /// des cosmétiques n'est pas affichable.</summary>
        public static int ObjetsPossedes()
        {
            // -1 tells callers "not known yet" apart from a real count of zero.
            if (!UI2EtatVisible.DonneeAffichable("cosmetics")) return -1;
            IList<UI2Stubs.Cosmetique> cosmetiques = UI2Stubs.Cosmetiques;
            int n = 0;
            for (int i = 0; i < cosmetiques.Count; i++) if (cosmetiques[i].possede) n++;
            return n;
        }

        /// <summary>Le Pass se lit de sa saison uniquement s'il est servi — sinon
        /// l'écrin n'en dit rien, et ne fabrique pas une vitrine à vide.</summary>
        public static bool PasseServi()
        {
            return UI2EtatVisible.DonneeAffichable("pass") && UI2Progression.PalierMaxDeSaison > 0;
        }

        /// <summary>Les secondes qui restent au renouvellement de vos défis
        /// quotidiens ; -1 tant que les défis ne sont pas affichables.</summary>
        public static int SecondesAvantLesNouveauxDefis()
        {
            if (!UI2EtatVisible.DonneeAffichable("quests")) return -1;
            return UI2PageDesDefis.SecondesAvantLeRenouvellement(
                UI2Progression.Cadence.Quotidien, UI2Progression.Defis(UI2Progression.Cadence.Quotidien),
                UI2PageDesDefis.Maintenant, null);
        }

        /// <summary>Une durée sous un quantième, en mots courts : des heures pleines
        /// ou des minutes — la tuile du Pass ne dit pas les secondes.</summary>
        public static string DureeCourte(int secondes, string langue)
        {
            // Whole hours are truncated: 7199 seconds reads "1 h".
            if (secondes >= 3600)
            {
                return UI2Strings.Format(TermeDureeHeures, langue, "{0} h",
                    (secondes / 3600).ToString(CultureInfo.InvariantCulture));
            }
            // Below one hour the value is at least 1 minute: 30 seconds reads "1 min", never "0
            // min". Zero or negative input also gives "1 min".
            int minutes = Mathf.Max(1, secondes / 60);
            return UI2Strings.Format(TermeDureeMinutes, langue, "{0} min",
                minutes.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>Le prochain palier où le Pass rend un objet — tenu ou pas :
        /// c'est la vitrine du panneau, ce que le joueur va décrocher. Faux
        /// sans Pass servi ou sans objet devant soi.</summary>
        public static bool TryProchainObjetDuPasse(out int palier, out string cle)
        {
            palier = -1;
            cle = null;
            if (!PasseServi()) return false;
            UI2ModeleDuPasse modele = UI2ModeleDuPasse.DepuisLaSaisonServie();
            UI2ModeleDuPasse.Ref prochain = modele.ProchainObjet();
            if (!prochain.Valide) return false;
            UI2ModeleDuPasse.Case c = modele.CaseDe(prochain);
            if (string.IsNullOrEmpty(c.cle)) return false;
            palier = prochain.palier;
            cle = c.cle;
            return true;
        }

        /// <summary>La clé du costume qu'une case rend — les pages que l'écrin branche
        /// sur l'entreposé attendent celle-là. Vide si la case ne nomme aucun costume :
        /// le Pass mène au costume par sa clé, pas par le nom donné à l'achat.</summary>
        private static string CleDeLObjet(UI2Progression.Recompense recompense)
        {
            if (recompense.nature == UI2Progression.NatureDeValeur.Cosmetique
                && recompense.support == UI2Progression.Support.Cosmetique3D
                && !string.IsNullOrEmpty(recompense.reference))
            {
                return recompense.reference;
            }
            if (recompense.objets != null)
            {
                for (int i = 0; i < recompense.objets.Length; i++)
                {
                    if (!string.IsNullOrEmpty(recompense.objets[i]) && UI2Stubs.TryGetCosmetique(recompense.objets[i], out UI2Stubs.Cosmetique costume))
                    {
                        return costume.cle;
                    }
                }
            }
            return null;
        }

        /// <summary>La vitrine du panneau : le prochain objet du Pass, son palier,
        /// son nom et son rang — caché sans un prochain objet à montrer.</summary>
        private void PoserLaVitrine()
        {
            UI2EcrinRiche r = Riche;
            if (r == null || r.carteDuProchain == null) return;
            int palier;
            string cle;
            UI2Stubs.Cosmetique costume = default(UI2Stubs.Cosmetique);
            bool avecVitrine = TryProchainObjetDuPasse(out palier, out cle);
            if (avecVitrine)
            {
                costume = UI2PassScreen.ObjetDuPasse(cle);
                // A case with a key but no costume name hides the showcase rather than showing an
                // empty card.
                avecVitrine = !string.IsNullOrEmpty(costume.nom);
            }
            // SetActive is called only on a change, so the per-refresh call does not toggle the
            // object needlessly.
            if (r.carteDuProchain.gameObject.activeSelf != avecVitrine) r.carteDuProchain.gameObject.SetActive(avecVitrine);
            if (!avecVitrine)
            {
                // With nothing to show, the mini scene is cleared so a previous costume does not
                // stay drawn under a hidden card.
                UI2MiniScene.ViderSur(r.vitrineScene);
                return;
            }
            string langue = UI2Strings.CurrentLanguageCode();
            EcrireSiChange(r.vitrineProchain, UI2Strings.Format(TermeAuPalier, langue, "At tier {0}",
                palier.ToString(CultureInfo.InvariantCulture)));
            EcrireSiChange(r.vitrineNom, UI2CasseDePhrase.EnPhrase(costume.nom));
            UI2EtiquetteDeRarete.PeindreLeNom(r.vitrineNom, costume.rarete);
            PoserLEtiquetteDeLaVitrine(r, costume.rarete, langue);
            // La vignette du costume dans la case, cachée tant qu'aucune vignette
            // n'est chargée.
            Sprite vignette = UI2CosmeticThumbnails.Charger(costume.cle, costume.chapeau);
            if (r.vitrineScene.sprite != vignette) r.vitrineScene.sprite = vignette;
            // Without a thumbnail the image is both cleared and disabled, so no white square is
            // drawn in its place.
            r.vitrineScene.color = vignette != null ? Color.white : Color.clear;
            r.vitrineScene.enabled = vignette != null;
            UI2MiniScene.PoserSurLeRepli(r.vitrineScene, costume.cle, costume.chapeau);
        }

        /// <summary>Le rang du costume de la vitrine : sa couleur et son mot sur le
        /// coin de la case.</summary>
        private static void PoserLEtiquetteDeLaVitrine(UI2EcrinRiche r, int rang, string langue)
        {
            UI2EtiquetteDeRarete.PoserLeRang(r.vitrineEtiquette, r.vitrineEtiquetteMot, rang, langue,
                CadenceDesComptes);
        }

        /// <summary>Un texte n'est réécrit que s'il a changé : le panneau se
        /// repeint à chaque changement de domaine, et une chaîne identique qui
        /// se pose à vide annule la mesure du portrait sous elle.</summary>
        private static void EcrireSiChange(TMP_Text texte, string valeur)
        {
            if (texte != null && !string.Equals(texte.text, valeur, StringComparison.Ordinal))
            {
                // A null value is written as an empty string; a null over an empty text still
                // compares as a change and writes once.
                texte.text = valeur ?? string.Empty;
            }
        }

        /// <summary>Mes amis en ligne, prêts : ceux qui rejoignent avant ceux qui
        /// refusent — même ordre que la page des Amis.</summary>
        private void LireLesAmisEnLigne()
        {
            amisEnLigne.Clear();
            IList<UI2Amis.Ami> amis = UI2Amis.Liste;
            // Two passes over the same list: the first keeps joinable friends, the second the
            // rest, so joinable friends come first while each group keeps the list's order.
            // Offline or anonymised friends are left out of both.
            for (int voies = 0; voies < 2; voies++)
            {
                for (int i = 0; i < amis.Count; i++)
                {
                    UI2Amis.Ami a = amis[i];
                    if (!a.presence.online || a.anonymise) continue;
                    bool rejoignable = UI2Presence.Rejoignable(a.presence);
                    // Pass 0 matches joinable friends, pass 1 matches non-joinable ones; each
                    // online friend is added exactly once.
                    if ((voies == 0) == rejoignable) amisEnLigne.Add(a);
                }
            }
        }

        /// <summary>Une ligne posée : le pseudo, la phrase de sa présence, son
        /// portrait — et son invitation, qui pose le texte de l'appui selon ce
        /// qu'on peut en faire là où il est.</summary>
        private static void PoserLaLigneDAmi(UI2LigneDAmiDeLEcrin ligne, UI2Amis.Ami servi, string langue)
        {
            ligne.ami = VersAmiDeLEscouade(servi);
            // A null refusal is stored as empty, so the row never carries a null reason.
            ligne.refus = UI2EscouadeActions.RefusAffiche(ligne.ami) ?? string.Empty;
            ligne.presence = UI2Presence.PhraseDeLaPresence(servi.presence, langue);
            if (ligne.pseudo != null)
            {
                ligne.pseudo.richText = true;
                EcrireSiChange(ligne.pseudo, UI2Handle.Riche(servi.handle, servi.displayName, UI2Clair.Ecrin.TagDuPseudo, servi.anonymise));
            }
            EcrireSiChange(ligne.statut, ligne.presence);
            if (ligne.portrait != null)
            {
                UI2Portrait.Poser(ligne.portrait, UI2LoadoutsDAutrui.Creature(servi.solvedexId, servi.displayName, string.Empty), ligne.portraitRepli, ligne.portraitTeinteRepli, null);
            }
            ligne.PeindreInviter();
        }

        /// <summary>La fiche sociale d'un ami d'après le snapshot brut — la forme
        /// que l'escouade digère pour juger son invitation.</summary>
        private static UI2Social.Ami VersAmiDeLEscouade(UI2Amis.Ami ami)
        {
            return new UI2Social.Ami
            {
                accountId = ami.solvedexId,
                displayName = ami.displayName,
                handle = ami.handle,
                characterId = string.Empty,
                enLigne = ami.presence.online,
                presenceConnue = true,
                presenceServie = true,
                dmRoom = ami.dmRoom,
                presence = ami.presence,
                anonymise = ami.anonymise
            };
        }

        private void CablerLEcrinRiche()
        {
            UI2EcrinRiche r = Riche;
            if (r == null) return;
            Lier(BoutonDe(r.vitrine), () => OuvrirLaSection(UI2TableDesSections.Section.Passe));
            Lier(BoutonDe(r.defis), () => OuvrirLaSection(UI2TableDesSections.Section.Defis));
        }

        /// <summary>Le "+" de la colonne des amis. Il ouvre le cadre d'ajout
        /// d'Amis & Vue ; l'onglet est posé avant l'ouverture, que le cadre
        /// consomme à sa propre ouverture.</summary>
        public void AjouterUnAmi()
        {
            UI2SocialScreen.ProchainOnglet = "add";
            Ouvrir("UI2SocialScreen", true);
        }

        /// <summary>L'appui d'une ligne d'ami. L'invitation est jugée d'abord ;
        /// une raison de refus s'annonce, sinon l'invitation se porte vers
        /// l'escouade et son verdict s'affiche en bandeau. L'appui ne ferme pas
        /// l'Écrin.</summary>
        public void InviterLAmi(UI2LigneDAmiDeLEcrin ligne)
        {
            if (ligne == null || !ligne.Posee) return;
            UI2Social.Ami ami = ligne.ami;
            string raison = UI2EscouadeActions.JugerLInvitation(ami);
            // When a mode proposal takes over, the invitation stops here; the proposal calls this
            // method again with the same row once it has been answered.
            if (UI2EscouadeActions.ProposerLeMode(ami, raison, Wrapper, () => InviterLAmi(ligne))) return;
            if (!string.IsNullOrEmpty(raison))
            {
                UI2Bandeau.AnnoncerLaRaison(raison, Wrapper);
                return;
            }
            // When the squad cannot take the invitation from here, the social screen is opened
            // rather than the invitation being dropped silently.
            if (!UI2SocialScreen.InviterVersLEscouade(false))
            {
                Ouvrir("UI2SocialScreen", true);
                return;
            }
            // The name is built before the call, so the callback uses the friend as judged even if
            // the row is repainted meanwhile.
            string nom = UI2Handle.Riche(ami.handle, ami.displayName, UI2Clair.EncreDouce, ami.anonymise);
            UI2EscouadeActions.Executer(client => client.InviterDansEscouade(ami.accountId,
                verdict =>
                {
                    // Le bandeau a besoin de son cadre : celui des invitations, le
                    // retour est lu où le joueur regarde. Pas de cadre, pas de
                    // bandeau.
                    RectTransform hote = UI2ToastInvitation.HoteAutorise();
                    // The verdict comes back later; if the invitations host is gone by then,
                    // nothing is shown, whether the invitation succeeded or failed.
                    if (hote == null) return;
                    if (!verdict.Reussi)
                    {
                        UI2Bandeau.AnnoncerLaRaison(verdict.Raison, hote);
                        return;
                    }
                    UI2Bandeau bandeau = UI2Bandeau.Instancier(hote);
                    if (bandeau != null)
                    {
                        string langue = UI2Strings.CurrentLanguageCode();
                        // An empty status, or "pending", counts as just sent; any other status is
                        // shown as the invitation's result.
                        bool resolue = !string.IsNullOrEmpty(verdict.Statut) && verdict.Statut != "pending";
                        bandeau.PoserLeTexte(resolue
                            ? UI2Strings.Format("ui2_party_resultat", langue, "Invitation to {0}: {1}", nom,
                                UI2Escouade.LibelleDuStatut(verdict.Statut, langue))
                            : UI2Strings.Format("ui2_party_invitation_envoyee", langue, "Squad invitation sent to {0}", nom), false);
                    }
                    UnityEngine.Debug.Log("[BBBUI2] UI2_ESCOUADE_GESTE geste=inviter origine=ecrin statut=envoyee cible=" + ami.accountId);
                }), Wrapper);
        }

        /// <summary>Le suivi des cartes maintenu chaque image : l'état exact
        /// (survol, manette, fond tenu par la feuille) se lit à chaque carte
        /// posée, et la réponse s'applique là où elle change.</summary>
        private void SuivreLesCartesVivantes()
        {
            if (Riche == null) return;
            for (int i = 0; i < entreesVivantes.Count; i++)
            {
                UI2EntreeVivante carte = entreesVivantes[i];
                if (carte == null || carte.bouton == null) continue;
                // Focus wins over hover, and hover counts only while the card is active in the
                // hierarchy, so a hidden card under the pointer stays at rest.
                UI2EntreeVivante.Etat etat = focusPose != null && focusPose == carte.bouton.gameObject
                    ? UI2EntreeVivante.Etat.Focus
                    : carte.bouton.IsHovered && carte.gameObject.activeInHierarchy
                        ? UI2EntreeVivante.Etat.Survol
                        : UI2EntreeVivante.Etat.Repos;
                // La scène de la vitrine suit l'état de sa case : figée au repos,
                // animée au survol comme au focus.
                if (carte == riche.vitrineVivante && etat != carte.EtatCourant)
                {
                    UI2MiniScene scene = SceneDeLaVitrine();
                    if (scene != null)
                    {
                        scene.Designer(etat != UI2EntreeVivante.Etat.Repos);
                    }
                }
                carte.Designer(etat);
            }
        }

        /// <summary>La scène de la vitrine de l'Écrin : cherchée une fois sous la
        /// case, puis gardée.</summary>
        private UI2MiniScene SceneDeLaVitrine()
        {
            // The lookup by child name runs until it finds a scene; after that the cached one is
            // returned without searching again.
            if (sceneDeLaVitrine == null && riche != null && riche.vitrineScene != null)
            {
                Transform enfant = riche.vitrineScene.transform.Find("MiniScene3D");
                sceneDeLaVitrine = enfant != null ? enfant.GetComponent<UI2MiniScene>() : null;
            }
            return sceneDeLaVitrine;
        }

        /// <summary>Feuille fermée : plus de décor au repos que personne ne regarde.</summary>
        private void RemettreLesCartesAuRepos()
        {
            if (Riche == null) return;
            for (int i = 0; i < entreesVivantes.Count; i++)
            {
                if (entreesVivantes[i] != null) entreesVivantes[i].RemettreAuRepos();
            }
        }

        private UI2EntreeVivante CarteVivanteDe(GameObject cible)
        {
            if (cible == null || Riche == null) return null;
            for (int i = 0; i < entreesVivantes.Count; i++)
            {
                if (entreesVivantes[i] != null && entreesVivantes[i].bouton != null && entreesVivantes[i].bouton.gameObject == cible) return entreesVivantes[i];
            }
            return null;
        }

        private void PoserLesInfobullesRiches()
        {
            UI2EcrinRiche r = Riche;
            if (r == null) return;
            UI2TableDesSections.Entree passe = UI2TableDesSections.De(UI2TableDesSections.Section.Passe);
            UI2TableDesSections.Entree defis = UI2TableDesSections.De(UI2TableDesSections.Section.Defis);
            Source(r.vitrine,
                () => Titre("ui2_ecrin_titre_passe"),
                () => LigneDeManetteOuDeClavier(LigneDeLaSection(passe)),
                () => PastillesDeLaLigne(LigneDeLaSection(passe), true),
                () => ToucheAuClavier(passe.chiffre.ToString()));
            Source(r.defis,
                () => Titre("ui2_ecrin_titre_defis"),
                () => LigneDeManetteOuDeClavier(LigneDeLaSection(defis)),
                () => PastillesDeLaLigne(LigneDeLaSection(defis), true),
                () => ToucheAuClavier(defis.chiffre.ToString()));
        }

        private static string Titre(string terme)
        {
            return UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), string.Empty);
        }

        /// <summary>La touche de la ligne selon le périphérique qui mène la scène
        /// — donnée au clavier et à la souris seulement.</summary>
        private string ToucheAuClavier(string touche)
        {
            // A forced device (0 or more) overrides the current one; -1 follows the live device.
            // The same rule is used in the two methods below.
            UI2Peripherique.Genre appareil = appareilForce >= 0 ? (UI2Peripherique.Genre)appareilForce : UI2Peripherique.Courant;
            // The key hint is for keyboard and mouse only; any other device gets null.
            return appareil != UI2Peripherique.Genre.ClavierSouris ? null : touche;
        }

        /// <summary>Une ligne portant sa pastille n'est pas posable telle quelle
        /// derrière une manette : le nom de la touche y est, la touche non — on
        /// ne donne rien (jamais une pastille inactive).</summary>
        private string LigneDeManetteOuDeClavier(string ligne)
        {
            UI2Peripherique.Genre appareil = appareilForce >= 0 ? (UI2Peripherique.Genre)appareilForce : UI2Peripherique.Courant;
            return appareil == UI2Peripherique.Genre.Manette ? string.Empty : ligne;
        }

        private IList<UI2Tooltip.Pastille> PastillesDeLaLigne(string ligne, bool avecA)
        {
            UI2Peripherique.Genre appareil = appareilForce >= 0 ? (UI2Peripherique.Genre)appareilForce : UI2Peripherique.Courant;
            // Pills exist only on a gamepad and only for a non-empty line; otherwise there is no
            // pill list at all.
            if (appareil != UI2Peripherique.Genre.Manette || string.IsNullOrEmpty(ligne)) return null;
            // Without a glyph set, or when no A is asked for, the pill keeps its text with no
            // image.
            Sprite bouton = avecA && UI2PadGlyphes.Current != null ? UI2PadGlyphes.Current.SpritePourAction("valider") : null;
            return new[] {new UI2Tooltip.Pastille {image = bouton, texte = ligne}};
        }

        /// <summary>La ligne d'une section selon le compte que sa pastille porte.</summary>
        private static string LigneDeLaSection(UI2TableDesSections.Entree entree)
        {
            int compte = CompteDe(entree.pastille);
            if (entree.section == UI2TableDesSections.Section.Passe)
            {
                return LigneDeCompte(compte, TermeBullePasseUn, TermeBullePassePlusieurs, TermeBullePasseAucun);
            }
            return LigneDeCompte(compte, TermeBulleDefisUn, TermeBulleDefisPlusieurs, TermeBulleDefisAucun);
        }

        public bool MarqueDeSelectionActive
        {
            get { return anneauDeFocus != null && anneauAuSol != null; }
        }

        /// <summary>Le branchement des entrées vers la barre haute ou la
        /// charnière selon ce qui manque — l'autre clause de l'arbitrage.</summary>
        private void CablerLesEntrees()
        {
            UI2ButtonStyle[] envoyes = onglets != null && onglets.Length > 0 ? onglets : null;
            if (envoyes != null)
            {
                // Tabs pair with sections by index; extra tabs, or extra sections, stay unwired.
                for (int i = 0; i < envoyes.Length && i < UI2TableDesSections.Sections.Length; i++)
                {
                    // The section is copied into a local inside the loop so that each lambda keeps
                    // its own section rather than a shared loop variable.
                    UI2TableDesSections.Section section = UI2TableDesSections.Sections[i].section;
                    Lier(BoutonDe(envoyes[i]), () => OuvrirLaSection(section));
                }
            }
            else if (rondsDeLArc != null)
            {
                int rond = 0;
                for (int i = 0; i < UI2TableDesSections.Sections.Length; i++)
                {
                    // Le bouton des Amis garde son propre branchement : il n'est
                    // pas rebranché ici.
                    if (!UI2TableDesSections.Sections[i].dansLArc || rond >= rondsDeLArc.Length)
                    {
                        continue;
                    }
                    if (rondsDeLArc[rond] == boutonAmis)
                    {
                        rond++;
                        continue;
                    }
                    UI2TableDesSections.Section section = UI2TableDesSections.Sections[i].section;
                    Lier(BoutonDe(rondsDeLArc[rond]), () => OuvrirLaSection(section));
                    rond++;
                }
            }
            Lier(BoutonDe(porteCollection), OuvrirLaCollection);
            Lier(BoutonDe(creatureCible), OuvrirLaCollection);
            Lier(BoutonDe(boutonAmis), OuvrirLesAmis);
            Lier(BoutonDe(boutonCourrier), OuvrirLeCourrier);
            Lier(BoutonDe(boutonPieces), VoirLesSoldes);
            Lier(BoutonDe(boutonReglages), OuvrirLesReglages);
            Lier(BoutonDe(plaque), OuvrirLeProfil);
            Lier(BoutonDe(medaillonGauche), Inviter);
            Lier(BoutonDe(medaillonDroit), Inviter);
            Lier(BoutonDe(carteDuMode), ChangerDeMode);
            Lier(BoutonDe(boutonJouer), Jouer);
            // Chaque abonnement se retire avant de se poser : le panneau ne
            // s'abonne jamais deux fois au même événement.
            LierEvenement("UI2EtatsDeDomaine.Change",
                () => { UI2EtatsDeDomaine.Change -= SurLesDonnees; UI2EtatsDeDomaine.Change += SurLesDonnees; },
                () => UI2EtatsDeDomaine.Change -= SurLesDonnees);
            LierEvenement("social.invitations", () => { UI2Invitations.Change -= SurLesPastilles; UI2Invitations.Change += SurLesPastilles; }, () => UI2Invitations.Change -= SurLesPastilles);
            LierEvenement("UI2Amis.Change", () => { UI2Amis.Change -= SurLesPastilles; UI2Amis.Change += SurLesPastilles; }, () => UI2Amis.Change -= SurLesPastilles);
            LierEvenement("UI2MessagesPrives.Change", () => { UI2MessagesPrives.Change -= SurLesPastilles; UI2MessagesPrives.Change += SurLesPastilles; }, () => UI2MessagesPrives.Change -= SurLesPastilles);
            LierEvenement("I2.OnLocalizeEvent", () => { LocalizationManager.OnLocalizeEvent -= SurLaLangue; LocalizationManager.OnLocalizeEvent += SurLaLangue; }, () => LocalizationManager.OnLocalizeEvent -= SurLaLangue);
            LierEvenement("UI2Peripherique.Change", () => { UI2Peripherique.Change -= SurLAppareil; UI2Peripherique.Change += SurLAppareil; }, () => UI2Peripherique.Change -= SurLAppareil);
            CablerLEcrinRiche();
            CablerLesEtats();
            CablerLEscouade();
            CablerLaPorteDeLAtelier();
            Lier(BoutonDe(puceDAnnonce), OuvrirLaFeuilleDAnnonce);
            Lier(BoutonDe(annonceLireLaSuite), OuvrirLaFeuilleDAnnonce);
            CablerLAccueil();
        }

        /// <summary>La remise à l'état des entrées : touches de l'appareil
        /// reposées, couture à refaire, suivi et focus effacés, cartes au repos.</summary>
        private void RemettreLesEntreesEnEtat()
        {
            // -1 matches no device, so the keys are set again by the call that follows.
            appareilPose = -1;
            PoserLesTouchesDeLAppareil();
            coutureAFaire = true;
            selectionSuivie = null;
            focusSuiviVisible = false;
            RemettreLesCartesAuRepos();
            PoserLeFocus(null);
        }

        private static UI.Button BoutonDe(UI2ButtonStyle style)
        {
            return style != null ? style.GetComponent<UI.Button>() : null;
        }

        private void SurLesDonnees()
        {
            // "this == null" catches a destroyed Unity object whose handler is still subscribed to
            // a static event.
            if (this == null || !isActiveAndEnabled) return;
            // La créature n'est reposée que si elle a changé.
            if (LaCreatureAChange()) PoserLaCreature();
            PoserLaPlaque();
            PoserLeMode();
            PoserLesPieces();
            RepeindreLesPastilles();
            PoserLEcrinRiche();
            RepeindreLaFeuille();
            PoserLaPorteDeLAtelier();
            SuivreLeCompte();
            PoserLAccueil(true);
        }

        private void SurLesPastilles()
        {
            if (this == null || !isActiveAndEnabled) return;
            RepeindreLesPastilles();
        }

        private void SurLaLangue()
        {
            if (this == null || !isActiveAndEnabled) return;
            PoserLaPlaque();
            PoserLeMode();
            PoserLesPieces();
            RepeindreLesPastilles();
            PoserLEcrinRiche();
            RepeindreLaFeuille();
            RepeindreLEscouadeALaLangue();
            PoserLaPorteDeLAtelier();
            PoserLAccueil(false);
            // A language change alters text sizes, so the regions are sewn again on the next
            // Update.
            coutureAFaire = true;
        }

        /// <summary>Un changement de périphérique : les touches et repères
        /// suivent sans attendre une ouverture de feuille.</summary>
        private void SurLAppareil()
        {
            if (this == null || !isActiveAndEnabled) return;
            PoserLesTouchesDeLAppareil();
        }

        private void Update()
        {
            if (!Application.isPlaying || !IsOpen) return;
            SuivreLaPlace();
            // The flag is cleared before sewing, so the regions are sewn at most once per frame,
            // whatever number of language changes asked for it.
            if (coutureAFaire)
            {
                coutureAFaire = false;
                UI2CoutureDesRegions.Coudre(transform);
            }
            // Badges are repainted only when the read revision has moved, not on every frame; the
            // stored value marks what has already been painted.
            if (revisionSocialeLue != UI2FileDesDemandes.RevisionDesLectures)
            {
                revisionSocialeLue = UI2FileDesDemandes.RevisionDesLectures;
                RepeindreLesPastilles();
            }
            SuivreLesComptesDeLaColonne();
            SuivreLeSurvol();
            // When another screen sits above this one, focus is still followed but without input,
            // and no shortcut, announcement or background task runs.
            if (!EstAuSommetDeLaPile)
            {
                SuivreLeFocus(false);
                return;
            }
            SuivreLAnnonce();
            OffrirLeJetonSiDemande();
            AvancerLesTachesDeFond();
            UI2ChromeDuPc chromeRetour = ChromeDeLEcrin();
            // An unfolded return chrome takes the cancel input this frame and nothing else is
            // read, so a cancel never reaches the shortcuts as well.
            if (chromeRetour != null && chromeRetour.Deplie)
            {
                chromeRetour.LireLeRetour(ReadCancelDown());
                return;
            }
            if (chromeRetour != null && chromeRetour.EnReponseManette)
            {
                chromeRetour.LireLeRetourDeSection(ReadCancelDown());
                SuivreLeFocus(true);
                return;
            }
            if (LireLesGestesDeLaFeuille())
            {
                SuivreLeFocus(true);
                return;
            }
            if (LireLesEntrees())
            {
                return;
            }
            SuivreLeFocus(true);
        }

        private bool LireLesEntrees()
        {
            Keyboard clavier = Keyboard.current;
            Gamepad manette = Gamepad.current;
            // Every press starts false; with no keyboard or no gamepad connected, its fields stay
            // false rather than keeping the last frame's values.
            UI2RaccourcisDeLEcrin.Appuis appuis = default(UI2RaccourcisDeLEcrin.Appuis);
            if (clavier != null)
            {
                // The top-row digit and the numpad digit are the same shortcut; either one pressed
                // this frame sets it.
                appuis.chiffre1 = clavier.digit1Key.wasPressedThisFrame || clavier.numpad1Key.wasPressedThisFrame;
                appuis.chiffre2 = clavier.digit2Key.wasPressedThisFrame || clavier.numpad2Key.wasPressedThisFrame;
                appuis.chiffre3 = clavier.digit3Key.wasPressedThisFrame || clavier.numpad3Key.wasPressedThisFrame;
                appuis.chiffre4 = clavier.digit4Key.wasPressedThisFrame || clavier.numpad4Key.wasPressedThisFrame;
                appuis.chiffre5 = clavier.digit5Key.wasPressedThisFrame || clavier.numpad5Key.wasPressedThisFrame;
                appuis.toucheC = clavier.cKey.wasPressedThisFrame;
                appuis.toucheF = clavier.fKey.wasPressedThisFrame;
                // Escape counts only if the cancel read agrees on the same frame, so a cancel that
                // another reader has taken does not also become a shortcut.
                appuis.echap = clavier.escapeKey.wasPressedThisFrame && ReadCancelDown();
                appuis.tab = clavier.tabKey.wasPressedThisFrame;
                // Shift is a held state, not a press, so it is read with isPressed to modify a Tab
                // pressed on this same frame.
                appuis.maj = clavier.leftShiftKey.isPressed || clavier.rightShiftKey.isPressed;
            }
            appuis.entree = ReadSubmitDown();
            // Place gestures are read before any gamepad button: when one is consumed, the gamepad
            // state of this frame is never read and no shortcut is resolved.
            if (LireLesGestesDeLaPlace(ReadCancelDown(), false, appuis.entree)) return true;
            if (manette != null)
            {
                appuis.x = manette.buttonWest.wasPressedThisFrame;
                appuis.y = manette.buttonNorth.wasPressedThisFrame;
                appuis.vue = manette.selectButton.wasPressedThisFrame;
                appuis.menu = manette.startButton.wasPressedThisFrame;
                appuis.lb = manette.leftShoulder.wasPressedThisFrame;
                appuis.rb = manette.rightShoulder.wasPressedThisFrame;
            }
            UI2RaccourcisDeLEcrin.Geste geste = UI2RaccourcisDeLEcrin.Resoudre(
                appuis, UneSaisieDeTexteALaMain(), FeuilleOuverte, UneEntreeUtilisableALeFocus(),
                UI2Reglages.QuitterLeJeuPermis);
            return Executer(geste);
        }
    }
}
