/*
 * Wires the workshop screen's buttons and text fields, creates and reloads drafts, and paints the
 * request form and the receipt from the current draft. Every user edit goes through Modifier,
 * which hands the content to UI2Creation, schedules a save 1.2 seconds later and repaints
 * whichever page is shown. The posantLeFormulaire flag is raised while painting so that text-field
 * callbacks ignore the echoes of that painting. brouillonCourant is the shared state: it is
 * replaced only when a different draft id is requested, and each replacement clears the per-draft
 * send state through ReinitialiserLEnvoi. MettreAJourLaSaisie is the polling step that flushes due
 * saves and completes a send once the save is no longer in flight.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
public sealed partial class UI2AtelierScreen : UI2MenuBase
{
    /// <summary>
    /// Every button handler first asks EntreeLibre and does nothing when it returns false. The two
    /// text-field hooks skip that check; their handlers filter echoes with posantLeFormulaire
    /// instead.
    /// </summary>
    private void CablerLaDemande()
    {
        Lier(Bouton(formulaire.genreCreature), delegate()
        {
            if (EntreeLibre()) { ChoisirLeGenre(true); }
        });
        Lier(Bouton(formulaire.genreObjet), delegate()
        {
            if (EntreeLibre()) { ChoisirLeGenre(false); }
        });
        for (int rang = 0; rang < formulaire.categorie.Length; rang++)
        {
            // Copies the loop counter into a fresh local for each iteration. A C# for-loop
            // variable is shared across iterations, so capturing rang directly would make every
            // button see its final value, formulaire.categorie.Length.
            int index = rang;
            Lier(Bouton(formulaire.categorie[rang]), delegate()
            {
                // The button's rank is cast straight to Emplacement, so category buttons must be
                // laid out in the enum's order; PoserLeFormulaire relies on the same mapping for
                // its marks.
                if (EntreeLibre()) { ChoisirLaCategorie((UI2CreationContrat.Emplacement)index); }
            });
        }
        for (int rang = 0; rang < formulaire.jetons.Length; rang++)
        {
            int index = rang;
            Lier(Bouton(formulaire.jetons[rang]), delegate()
            {
                // The token at rank i selects UI2Creation.Paliers[i], so the token buttons follow
                // the order of that array.
                if (EntreeLibre()) { ChoisirLePalier(UI2Creation.Paliers[index]); }
            });
        }
        Lier(Bouton(formulaire.aide), delegate()
        {
            if (EntreeLibre()) { OuvrirLAide(); }
        });
        Lier(Bouton(formulaire.relire), delegate()
        {
            if (EntreeLibre()) { RelireLaDemande(); }
        });
        if (formulaire.idee != null)
        {
            // Keystrokes are forwarded without the EntreeLibre guard; SurFrappeDeLIdee drops them
            // while the form is being painted.
            Lier("atelier-idee", formulaire.idee.onValueChanged, delegate(string texte) { SurFrappeDeLIdee(texte); });
        }
        Lier(Bouton(recu.modifier), delegate()
        {
            if (EntreeLibre()) { Retour(); }
        });
        Lier(Bouton(recu.envoyer), delegate()
        {
            if (EntreeLibre()) { ReserverEtEnvoyer(); }
        });
        Lier(Bouton(recu.verifier), delegate()
        {
            if (EntreeLibre()) { VerifierLEnvoi(); }
        });
        Lier(Bouton(recu.compte), delegate()
        {
            if (EntreeLibre()) { OuvrirLeCompte(); }
        });
        Lier(Bouton(recu.aideRecu), delegate()
        {
            if (EntreeLibre()) { OuvrirLAide(); }
        });
        if (recu.nom != null)
        {
            Lier("atelier-nom", recu.nom.onValueChanged, delegate(string texte) { SurFrappeDuNom(texte); });
        }
        Lier(Bouton(conflit.versionAppareil), delegate()
        {
            if (EntreeLibre()) { ChoisirLaVersion(true); }
        });
        Lier(Bouton(conflit.versionCompte), delegate()
        {
            if (EntreeLibre()) { ChoisirLaVersion(false); }
        });
        Lier(Bouton(conflit.fermer), delegate()
        {
            if (EntreeLibre()) { Retour(); }
        });
        Lier(Bouton(conflit.reprendre), delegate()
        {
            if (EntreeLibre()) { ReprendreLaVersion(); }
        });
        Lier(Bouton(aide.obtenir), delegate()
        {
            if (EntreeLibre()) { Obtenir(); }
        });
        Lier(Bouton(aide.fermer), delegate()
        {
            if (EntreeLibre()) { FermerLAide(); }
        });
        // The three example buttons are bound by fixed index, so exemplesBoutons must hold at
        // least three entries.
        Lier(Bouton(aide.exemplesBoutons[0]), delegate()
        {
            if (EntreeLibre()) { OuvrirLaFiche(0); }
        });
        Lier(Bouton(aide.exemplesBoutons[1]), delegate()
        {
            if (EntreeLibre()) { OuvrirLaFiche(1); }
        });
        Lier(Bouton(aide.exemplesBoutons[2]), delegate()
        {
            if (EntreeLibre()) { OuvrirLaFiche(2); }
        });
        Lier(Bouton(aide.ficheFermer), delegate()
        {
            if (EntreeLibre()) { FermerLaFiche(true); }
        });
        if (aide.ficheToucher != null)
        {
            Lier("atelier-fiche-toucher", aide.ficheToucher.onClick, delegate()
            {
                if (EntreeLibre()) { FermerLaFiche(true); }
            });
        }
    }

    /// <summary>
    /// Builds the starting content of a new draft. preregle marks the genre as already chosen. A
    /// creature gets no slot, and an accessory gets the slot mapped from categorie. Example:
    /// creature=false, an unmapped categorie and preregle=true end on Chapeaux; with preregle=false
    /// the slot stays Aucun until the player picks one. The draft becomes current, its send state
    /// is cleared, and its id is returned.
    /// </summary>
    private string PreparerUneNouvelleDemande(bool creature, string categorie, string palierOffert, bool preregle, string repriseDe)
    {
        var contenu = new UI2CreationContrat.ContenuDeBrouillon();
        contenu.genreServi = preregle;
        contenu.genre = creature ? UI2CreationContrat.Genre.Creature : UI2CreationContrat.Genre.Accessoire;
        contenu.emplacement = creature ? UI2CreationContrat.Emplacement.Aucun : UI2CreationContrat.EmplacementDeLaCategorie(categorie);
        if (!creature && contenu.emplacement == UI2CreationContrat.Emplacement.Aucun && preregle)
        {
            contenu.emplacement = UI2CreationContrat.Emplacement.Chapeaux;
        }
        // An offered tier letter wins; otherwise the first affordable tier is used (see
        // PalierDeDepart).
        UI2Creation.Palier palier = PalierDeDepart(palierOffert);
        contenu.tier = UI2Creation.Lettre(palier);
        // This seeds the local tier label, whereas ChoisirLePalier later stores the served name
        // from NomServiDuPalier.
        contenu.nomDuTier = UI2AtelierPresentation.NomDuPalierLocal(palier);
        contenu.idee = string.Empty;
        contenu.nomPrive = string.Empty;
        brouillonCourant = UI2Creation.NouveauBrouillon(contenu, repriseDe);
        ReinitialiserLEnvoi();
        return brouillonCourant.id;
    }

    /// <summary>
    /// Uses a non-empty offered letter when it parses, without checking whether it is affordable.
    /// Otherwise it scans Paliers in order and returns the first one PeutPayer accepts. Example: no
    /// offer, first tier unaffordable, second affordable gives the second. When none can be paid it
    /// returns Bronze.
    /// </summary>
    private static UI2Creation.Palier PalierDeDepart(string palierOffert)
    {
        UI2Creation.Palier? offert = !string.IsNullOrEmpty(palierOffert) ? UI2Creation.PalierDeLaLettre(palierOffert) : null;
        if (offert.HasValue)
        {
            return offert.Value;
        }
        for (int rang = 0; rang < UI2Creation.Paliers.Length; rang++)
        {
            if (UI2Creation.PeutPayer(UI2Creation.Paliers[rang]))
            {
                return UI2Creation.Paliers[rang];
            }
        }
        return UI2Creation.Palier.Bronze;
    }

    /// <summary>
    /// Clears the state tied to one send attempt. sauvegardeDue = -1 means no save is pending.
    /// Called at every switch of brouillonCourant, so a refusal or a pending acknowledgement from
    /// one draft never carries over to another.
    /// </summary>
    private void ReinitialiserLEnvoi()
    {
        envoiProvisoire = null;
        refusDEnvoi = string.Empty;
        attenteDuRefus = string.Empty;
        refusCertain = false;
        envoiAttendLAck = false;
        sauvegardeDue = -1f;
    }

    /// <summary>
    /// Récupère le brouillon d'une entrée de la pile ; seul un changement d'identifiant le relit.
    /// </summary>
    private UI2Creation.Brouillon BrouillonDeLEntree(UI2AtelierPile.Entree entree)
    {
        // The same id returns the cached object without a reset, so a pending save and any send in
        // progress survive a repaint.
        if (brouillonCourant != null && string.Equals(brouillonCourant.id, entree.brouillonId, System.StringComparison.Ordinal))
        {
            return brouillonCourant;
        }
        UI2Creation.Brouillon trouve = UI2Creation.BrouillonDe(entree.brouillonId);
        // The current draft is replaced only on a hit. A miss returns null and leaves the previous
        // draft and its send state untouched; callers then stop painting.
        if (trouve != null)
        {
            brouillonCourant = trouve;
            ReinitialiserLEnvoi();
        }
        return trouve;
    }

    /// <summary>
    /// An unknown id does nothing. The page focus is memorised before pushing, so going back can
    /// restore it.
    /// </summary>
    private void ReprendreLeBrouillon(string brouillonId)
    {
        UI2Creation.Brouillon trouve = UI2Creation.BrouillonDe(brouillonId);
        if (trouve == null)
        {
            return;
        }
        MemoriserLeFocusDeLaPage();
        brouillonCourant = trouve;
        ReinitialiserLEnvoi();
        // Opens the conflict page when the served branch is open or the save state is Conflit;
        // otherwise it opens the form.
        bool versConflit = (trouve.branche.servie && trouve.branche.ouverte) || trouve.enregistrement == UI2Creation.EtatDEnregistrement.Conflit;
        pile.Empiler(new UI2AtelierPile.Entree {
            sorte = versConflit ? UI2AtelierPile.Sorte.Conflit : UI2AtelierPile.Sorte.Formulaire,
            brouillonId = trouve.id
        });
        Afficher(true);
    }

    /// <summary>
    /// Before asking for confirmation, stores in the top stack entry where focus should land once
    /// the row is gone: the next row, otherwise the previous one. Example: with rows [A,B,C],
    /// deleting B targets C, deleting C targets B, and deleting a lone A or an id not among the
    /// rows stores an empty focus.
    /// </summary>
    private void DemanderLaSuppression(string brouillonId)
    {
        UI2Creation.Brouillon trouve = UI2Creation.BrouillonDe(brouillonId);
        if (trouve == null)
        {
            return;
        }
        UI2AtelierPile.Entree entree = pile.Sommet;
        if (entree != null)
        {
            int rang = -1;
            for (int i = 0; i < lignesPosees.Count; i++)
            {
                if (lignesPosees[i] != null && string.Equals(lignesPosees[i].Cle, brouillonId, System.StringComparison.Ordinal))
                {
                    rang = i;
                    break;
                }
            }
            UI2LigneDAtelier suivante = (rang >= 0 && rang + 1 < lignesPosees.Count) ? lignesPosees[rang + 1] : (rang > 0 ? lignesPosees[rang - 1] : null);
            entree.focus = suivante != null ? "ligne:" + suivante.Cle : string.Empty;
            entree.rubrique = rubriqueCourante;
        }
        // A local copy is captured by the confirmation delegate below.
        UI2Creation.Brouillon cible = trouve;
        // On confirmation it logs, requests the deletion, and repaints at once and again when the
        // deletion reports back; each repaint happens only while the screen is still open. If the
        // modal cannot be shown, nothing is deleted and only a warning is logged.
        if (!UI2ConfirmModal.DemanderAvecLibelles(
            "ui2_at_supprimer_titre", "ui2_at_supprimer_consequence", "ui2_at_supprimer", "ui2_at_annuler",
            delegate { UnityEngine.Debug.Log("[BBBUI2] UI2_ATELIER supprimer brouillon=" + cible.id); UI2Creation.SupprimerLeBrouillon(cible, delegate(bool ok, string raison) { if (IsOpen) { Afficher(false); } }); if (IsOpen) { Afficher(false); } }))
        {
            UnityEngine.Debug.LogWarning("[BBBUI2] UI2_ATELIER supprimer consequence=renonce-modale-de-confirmation-absente");
        }
    }

    /// <summary>
    /// Paints the whole form from the entry's draft. The try/finally makes sure posantLeFormulaire
    /// is lowered even if painting throws; otherwise every later keystroke would be ignored.
    /// </summary>
    private void PoserLeFormulaire(UI2AtelierPile.Entree entree, bool nouvellePage)
    {
        UI2Creation.Brouillon b = BrouillonDeLEntree(entree);
        if (b == null)
        {
            return;
        }
        posantLeFormulaire = true;
        try
        {
            UI2CreationContrat.ContenuDeBrouillon c = b.contenu;
            // A genre not yet chosen is laid out as a creature. Marks index -1 highlights neither
            // genre, and the category row is shown only for a chosen accessory.
            bool creature = !c.genreServi || c.genre == UI2CreationContrat.Genre.Creature;
            Marquer(formulaire.genreMarques, c.genreServi ? (creature ? 0 : 1) : -1);
            Activer(formulaire.categories, c.genreServi && !creature);

            // The mark index is the Emplacement value, matching the cast used when the category
            // buttons are wired.
            Marquer(formulaire.categorieMarques, (int)(creature ? UI2CreationContrat.Emplacement.Aucun : c.emplacement));
            for (int rang = 0; rang < formulaire.categorie.Length; rang++)
            {
                UI2CreationContrat.Emplacement emplacement = (UI2CreationContrat.Emplacement)rang;
                if (formulaire.categorie[rang] != null)
                {
                    // Each category button is usable only while its slot is open.
                    formulaire.categorie[rang].SetUsable(UI2Creation.EmplacementOuvert(UI2CreationContrat.CategorieDeLEmplacement(emplacement)));
                }
            }

            // L'idée ne s'écrase pas sous les fils du joueur.
            if (formulaire.idee != null && !string.Equals(formulaire.idee.text, c.idee, StringComparison.Ordinal))
            {
                // SetTextWithoutNotify keeps onValueChanged from firing, so painting does not
                // count as an edit.
                formulaire.idee.SetTextWithoutNotify(c.idee ?? string.Empty);
            }
            PoserLeCompteur(c);
            PoserLesJetons(c);
            PoserLEtatDuBrouillon(b);
            PoserLaRaisonDuFormulaire(b);
        }
        finally
        {
            posantLeFormulaire = false;
        }
        // Navigation is rewired after every paint because fields and buttons may have changed
        // visibility.
        ChainerLeFormulaire();
    }

    /// <summary>
    /// Le palier fixe ce qu'on peut écrire.
    /// </summary>
    private void PoserLeCompteur(UI2CreationContrat.ContenuDeBrouillon c)
    {
        // The counter uses the raw length, spaces included, while DemandeRelisable checks the
        // trimmed idea. Example: a limit of 120 and a 130-character idea show "130 / 120" in the
        // danger colour; at exactly 120 it stays in the soft ink colour.
        if (formulaire.compteur == null)
        {
            return;
        }
        int max = UI2Creation.LongueurMaximaleDuVoeu(PalierDuContenu(c));
        int utilises = (c.idee ?? string.Empty).Length;
        formulaire.compteur.text = UI2Strings.Format("ui2_at_idee_compteur", UI2Strings.CurrentLanguageCode(), "{0} / {1}", utilises.ToString(), max.ToString());
        formulaire.compteur.color = utilises > max ? UI2Clair.DangerTexte : UI2Clair.EncreDouce;
    }

    /// <summary>
    /// The counter, the tokens and the relisable check all resolve the draft's tier through this
    /// same call, with Bronze as the second argument.
    /// </summary>
    private static UI2Creation.Palier PalierDuContenu(UI2CreationContrat.ContenuDeBrouillon c)
    {
        return UI2Creation.PalierDeLaLettre(c.tier, UI2Creation.Palier.Bronze);
    }

    /// <summary>
    /// Uses the same rule as the form layout: an unchosen genre counts as a creature when picking
    /// example art.
    /// </summary>
    private static bool ExempleDeCreature(UI2CreationContrat.ContenuDeBrouillon c)
    {
        return !c.genreServi || c.genre == UI2CreationContrat.Genre.Creature;
    }

    /// <summary>
    /// Returns null, which clears the thumbnail, when there is no sprite array or the computed rank
    /// falls outside it.
    /// </summary>
    private UnityEngine.Sprite ImageDExemple(UI2Creation.Palier palier, bool creature)
    {
        int rang = UI2AtelierExemples.RangDeLImage(palier, creature);
        if (exemples == null || rang < 0 || rang >= exemples.Length)
        {
            return null;
        }
        return exemples[rang];
    }

    /// <summary>
    /// Walks the tiers up to the shorter of Paliers and jetons. Each side array is bounds-checked
    /// on its own, so a shorter array simply leaves its later ranks unpainted. A tier with a
    /// refusal reason is dimmed and made unusable.
    /// </summary>
    private void PoserLesJetons(UI2CreationContrat.ContenuDeBrouillon c)
    {
        UI2Creation.Palier actif = PalierDuContenu(c);
        bool creature = ExempleDeCreature(c);
        string lang = UI2Strings.CurrentLanguageCode();
        for (int rang = 0; rang < UI2Creation.Paliers.Length && rang < formulaire.jetons.Length; rang++)
        {
            UI2Creation.Palier palier = UI2Creation.Paliers[rang];
            string nom = NomServiDuPalier(palier).ToUpperInvariant();
            Ecrire(rang < formulaire.jetonNoms.Length ? formulaire.jetonNoms[rang] : null, nom);

            string raison = RaisonDuPalier(palier);
            // Example: a balance refusal shows the resolved text of
            // "ui2_at_solde_insuffisant_court". With no refusal it shows the "Available: {0}"
            // format filled with JetonsDisponibles for that tier.
            string disponibles = raison.Length > 0
                ? UI2Strings.Resolve(RaisonCourte(raison), lang, string.Empty)
                : UI2Strings.Format("ui2_at_disponibles", lang, "Available: {0}", UI2Creation.JetonsDisponibles(palier).ToString());
            Ecrire(rang < formulaire.jetonDetails.Length ? formulaire.jetonDetails[rang] : null, disponibles);
            Ecrire(rang < formulaire.jetonAccroches.Length ? formulaire.jetonAccroches[rang] : null, UI2Strings.Resolve(UI2AtelierExemples.TermeDeLAccroche(palier, creature), lang, string.Empty));
            if (rang < formulaire.jetonExemples.Length && formulaire.jetonExemples[rang] != null)
            {
                Image vignette = formulaire.jetonExemples[rang];
                Sprite image = ImageDExemple(palier, creature);
                // Le sprite n'est repeint que s'il change vraiment.
                if (vignette.sprite != image)
                {
                    vignette.sprite = image;
                }
                // Refused tiers show their example at 0.55 alpha; usable ones at full opacity.
                vignette.color = new Color(1f, 1f, 1f, raison.Length > 0 ? 0.55f : 1f);
            }
            if (formulaire.jetons[rang] != null)
            {
                formulaire.jetons[rang].SetUsable(raison.Length == 0);
            }
            if (rang < formulaire.jetonGlyphes.Length && formulaire.jetonGlyphes[rang] != null)
            {
                // A refused tier's glyph takes the soft ink colour at 0.45 alpha; otherwise it
                // takes the tier colour at full alpha.
                Color teinte = raison.Length > 0 ? UI2Clair.EncreDouce : CouleurDuPalier(palier);
                teinte.a = raison.Length > 0 ? 0.45f : 1f;
                ((Graphic)formulaire.jetonGlyphes[rang]).color = teinte;
            }
            if (rang < formulaire.jetonMarques.Length && formulaire.jetonMarques[rang] != null)
            {
                // The check mark needs both the draft's tier and no refusal. If the chosen tier
                // becomes refused, no token is marked, although c.tier keeps its letter.
                formulaire.jetonMarques[rang].SetActive(palier == actif && raison.Length == 0);
            }
        }
    }

    /// <summary>
    /// Le nom affiché pour un palier. Le nom servi pour le compte prime dès qu'il est là ;
    /// sinon on retombe sur le libellé local.
    /// </summary>
    private static string NomServiDuPalier(UI2Creation.Palier palier)
    {
        if (UI2Creation.DroitsServisPourLeCompte)
        {
            // A served rule with an empty nomDuTier counts as absent and falls through to the
            // local label.
            UI2CreationContrat.RegleDeGrade regle = UI2Creation.Droits.RegleDuTier(UI2Creation.Lettre(palier));
            if (!string.IsNullOrEmpty(regle.nomDuTier))
            {
                return regle.nomDuTier;
            }
        }
        return UI2AtelierPresentation.NomDuPalierLocal(palier);
    }

    /// <summary>
    /// La raison au bas d'une carte : la version courte d'un refus connu, sinon la raison telle quelle.
    /// </summary>
    private static string RaisonCourte(string raison)
    {
        // Only the two refusals produced by RaisonDuPalier have short forms; any other key passes
        // through unchanged.
        if (raison == "ui2_at_solde_insuffisant")
        {
            return "ui2_at_solde_insuffisant_court";
        }
        if (raison == "ui2_at_deux_reservations")
        {
            return "ui2_at_deux_reservations_court";
        }
        return raison;
    }

    /// <summary>
    /// The reservation limit is checked before the balance, so a tier with two or more active
    /// reservations reports that even when it is also unaffordable. An empty string means the tier
    /// is selectable.
    /// </summary>
    private static string RaisonDuPalier(UI2Creation.Palier palier)
    {
        if (UI2Creation.ReservationsActives(palier) >= 2)
        {
            return "ui2_at_deux_reservations";
        }
        if (!UI2Creation.PeutPayer(palier))
        {
            return "ui2_at_solde_insuffisant";
        }
        return string.Empty;
    }

    private static Color CouleurDuPalier(UI2Creation.Palier palier)
    {
        // Bronze is lavender, Argent the primary colour, and any other tier coral.
        switch (palier)
        {
            case UI2Creation.Palier.Bronze: return UI2Clair.Accents.Lavande;
            case UI2Creation.Palier.Argent: return UI2Clair.Primaire;
            default: return UI2Clair.Accents.Corail;
        }
    }

    private void PoserLEtatDuBrouillon(UI2Creation.Brouillon b)
    {
        Ecrire(formulaire.etatDuBrouillon, Texte(UI2LigneDAtelier.TermeDEnregistrement(b), ""));
    }

    /// <summary>
    /// « Pourquoi je ne peux pas envoyer ? » — la raison globale d'envoi d'abord, puis l'état
    /// d'enregistrement du brouillon.
    /// </summary>
    private void PoserLaRaisonDuFormulaire(UI2Creation.Brouillon b)
    {
        // The global send reason wins over the draft's own state, and Limite is checked before
        // Echu. Example: a paused workshop and a draft at Limite show the pause message. The label
        // is hidden when no reason applies.
        if (formulaire.raison == null)
        {
            return;
        }
        string raison = RaisonGlobaleDEnvoi();
        if (raison.Length == 0 && b.enregistrement == UI2Creation.EtatDEnregistrement.Limite)
        {
            raison = "ui2_at_brouillon_limite";
        }
        if (raison.Length == 0 && b.enregistrement == UI2Creation.EtatDEnregistrement.Echu)
        {
            raison = "ui2_at_brouillon_echu";
        }
        formulaire.raison.gameObject.SetActive(raison.Length > 0);
        Ecrire(formulaire.raison, raison.Length > 0 ? Texte(raison, "") : string.Empty);
        // Le bouton « relire » n'est utilisable que si la demande est relisable.
        if (formulaire.relire != null)
        {
            formulaire.relire.SetUsable(DemandeRelisable(b));
        }
    }

    /// <summary>
    /// La pause de l'atelier d'abord, le refus de la porte ensuite.
    /// </summary>
    private static string RaisonGlobaleDEnvoi()
    {
        // A pause counts only when the rights have been served for the account. A door refusal is
        // mapped through TermeDeLaPorte, with the flag set when rights are served but not open.
        if (UI2Creation.DroitsServisPourLeCompte && UI2Creation.Droits.atelier == UI2CreationContrat.EtatDAtelier.EnPause)
        {
            return "ui2_at_envois_fermes_pause";
        }
        string porte = UI2Creation.RefusDeLaPorte();
        if (porte.Length <= 0)
        {
            return string.Empty;
        }
        return UI2AtelierPresentation.TermeDeLaPorte(porte, UI2Creation.DroitsServisPourLeCompte && !UI2Creation.Droits.ouverts);
    }

    /// <summary>
    /// Relisable : un genre choisi, un emplacement pour un accessoire, et une idée d'au moins
    /// quatre caractères dans la limite du palier.
    /// </summary>
    private static bool DemandeRelisable(UI2Creation.Brouillon b)
    {
        // Only a draft in Edition state can be reviewed. The idea is trimmed before its length is
        // checked. Example: "  ab c  " trims to 4 characters and passes as long as the tier's
        // limit is at least 4, while "abc" fails.
        if (b == null || b.etat != UI2CreationContrat.EtatDeBrouillon.Edition)
        {
            return false;
        }
        UI2CreationContrat.ContenuDeBrouillon c = b.contenu;
        if (!c.genreServi
            || (c.genre == UI2CreationContrat.Genre.Accessoire && c.emplacement == UI2CreationContrat.Emplacement.Aucun))
        {
            return false;
        }
        string idee = (c.idee ?? string.Empty).Trim();
        return idee.Length >= 4 && idee.Length <= UI2Creation.LongueurMaximaleDuVoeu(PalierDuContenu(c));
    }

    /// <summary>
    /// Calls SetActive only when the state actually changes. A choice of -1, or any index outside
    /// the array, hides every mark.
    /// </summary>
    private static void Marquer(GameObject[] marques, int choisie)
    {
        if (marques == null)
        {
            return;
        }
        for (int rang = 0; rang < marques.Length; rang++)
        {
            if (marques[rang] != null && marques[rang].activeSelf != (rang == choisie))
            {
                marques[rang].SetActive(rang == choisie);
            }
        }
    }

    /// <summary>
    /// Choosing a creature clears the slot. Choosing an accessory keeps an existing slot, or falls
    /// back to Chapeaux so the draft never sits as an accessory without one.
    /// </summary>
    private void ChoisirLeGenre(bool creature)
    {
        UI2Creation.Brouillon b = brouillonCourant;
        if (b == null)
        {
            return;
        }
        UI2CreationContrat.ContenuDeBrouillon c = b.contenu;
        c.genreServi = true;
        c.genre = creature ? UI2CreationContrat.Genre.Creature : UI2CreationContrat.Genre.Accessoire;
        if (creature)
        {
            c.emplacement = UI2CreationContrat.Emplacement.Aucun;
        }
        else if (c.emplacement == UI2CreationContrat.Emplacement.Aucun)
        {
            c.emplacement = UI2CreationContrat.Emplacement.Chapeaux;
        }
        Modifier(c);
    }

    /// <summary>
    /// Picking a category also commits the genre to accessory, even if creature was selected
    /// before.
    /// </summary>
    private void ChoisirLaCategorie(UI2CreationContrat.Emplacement emplacement)
    {
        UI2Creation.Brouillon b = brouillonCourant;
        if (b == null)
        {
            return;
        }
        UI2CreationContrat.ContenuDeBrouillon c = b.contenu;
        c.genreServi = true;
        c.genre = UI2CreationContrat.Genre.Accessoire;
        c.emplacement = emplacement;
        Modifier(c);
    }

    private void ChoisirLePalier(UI2Creation.Palier palier)
    {
        UI2Creation.Brouillon b = brouillonCourant;
        if (b == null)
        {
            return;
        }
        UI2CreationContrat.ContenuDeBrouillon c = b.contenu;
        c.tier = UI2Creation.Lettre(palier);
        // The stored tier name is the served one when available, unlike the local label seeded by
        // PreparerUneNouvelleDemande.
        c.nomDuTier = NomServiDuPalier(palier);
        Modifier(c);
    }

    /// <summary>
    /// Une frappe ne fait que changer l'état et rejouer la pose.
    /// </summary>
    private void SurFrappeDeLIdee(string texte)
    {
        // Ignores echoes raised while painting and edits with no current draft; null text is
        // stored as empty.
        if (posantLeFormulaire || brouillonCourant == null)
        {
            return;
        }
        UI2CreationContrat.ContenuDeBrouillon c = brouillonCourant.contenu;
        c.idee = texte ?? string.Empty;
        Modifier(c);
    }

    /// <summary>
    /// Tronque le nom à 24 caractères.
    /// </summary>
    private void SurFrappeDuNom(string texte)
    {
        if (posantLeFormulaire || brouillonCourant == null)
        {
            return;
        }
        UI2CreationContrat.ContenuDeBrouillon c = brouillonCourant.contenu;
        string nom = texte ?? string.Empty;
        // Example: a 30-character entry keeps its first 24 characters. The field's own text is not
        // rewritten here; PoserLeRecu caps it with characterLimit.
        c.nomPrive = nom.Length > 24 ? nom.Substring(0, 24) : nom;
        Modifier(c);
    }

    /// <summary>
    /// Debounces saving. An edit at unscaledTime 10.0 sets the due time to 11.2, and each further
    /// edit pushes it back, so a burst of typing is saved once, 1.2 s after the last change.
    /// Unscaled time keeps this independent of Time.timeScale. Only the form or the receipt is
    /// repainted; other pages are not.
    /// </summary>
    private void Modifier(UI2CreationContrat.ContenuDeBrouillon c)
    {
        UI2Creation.ModifierLeBrouillon(brouillonCourant, c);
        sauvegardeDue = UnityEngine.Time.unscaledTime + 1.2f;
        if (pagePosee == UI2AtelierScreen.PagePosee.Formulaire)
        {
            PoserLeFormulaire(pile.Sommet, false);
        }
        else if (pagePosee == UI2AtelierScreen.PagePosee.Recu)
        {
            PoserLEtatDuRecu();
        }
    }

    /// <summary>
    /// Global deferred saves are resumed first, even with no current draft. A deferred send for the
    /// current draft is fired only while the receipt is shown.
    /// </summary>
    private void MettreAJourLaSaisie()
    {
        UI2Creation.ReprendreLesSauvegardesDifferees();
        if (brouillonCourant == null)
        {
            return;
        }
        if (pagePosee == UI2AtelierScreen.PagePosee.Recu && UI2Creation.EnvoiDiffereDu(brouillonCourant))
        {
            EnvoyerMaintenant();
        }
        if (sauvegardeDue >= 0f && UnityEngine.Time.unscaledTime >= sauvegardeDue)
        {
            // The due time is reset before saving, so one due time triggers exactly one save.
            sauvegardeDue = -1f;
            UI2Creation.SauverLeBrouillon(brouillonCourant);
        }
        // The send waits until the draft's save is no longer in flight. When the workshop contract
        // is served and the draft is still modified or in conflict, the send is refused instead,
        // with conflict taking precedence, and the conflict page may open. Otherwise the send goes
        // ahead.
        if (envoiAttendLAck && !brouillonCourant.sauvegardeEnVol)
        {
            envoiAttendLAck = false;
            UI2Creation.Brouillon b = brouillonCourant;
            if (UI2Creation.ContratDeLAtelierServi)
            {
                if (b.Modifie || b.EnConflit)
                {
                    refusDEnvoi = b.EnConflit ? "ui2_at_deux_versions" : "ui2_at_refus_non_enregistre";
                    if (pagePosee == UI2AtelierScreen.PagePosee.Recu) { PoserLEtatDuRecu(); PoserLEnTete(pile.Sommet, pagePosee); }
                    OuvrirLeConflitSiBesoin();
                    return;
                }
            }
            EnvoyerMaintenant();
        }
    }

    /// <summary>
    /// Builds one linear focus order: genres, categories, the idea field only while active, tier
    /// tokens, help, then review. Missing entries go in as null. Genre buttons and adjacent
    /// categories are then paired as neighbours. The phone layout is applied last, so its links
    /// override these.
    /// </summary>
    private void ChainerLeFormulaire()
    {
        System.Collections.Generic.List<Selectable> membres = new System.Collections.Generic.List<Selectable>(12);
        membres.Add(Sel(formulaire.genreCreature));
        membres.Add(Sel(formulaire.genreObjet));
        System.Collections.Generic.List<Selectable> ordre = membres;
        for (int rang = 0; rang < formulaire.categorie.Length; rang++)
        {
            ordre.Add(Sel(formulaire.categorie[rang]));
        }
        // Le champ de texte passe dans le cycle au même rang que les autres boutons.
        ordre.Add(formulaire.idee != null && formulaire.idee.gameObject.activeInHierarchy ? (Selectable)formulaire.idee : null);
        for (int rang = 0; rang < formulaire.jetons.Length; rang++)
        {
            ordre.Add(Sel(formulaire.jetons[rang]));
        }
        ordre.Add(Sel(formulaire.aide));
        ordre.Add(Sel(formulaire.relire));
        Chainer(ordre, false);
        CoudreAuCadre(ordre);
        Voisins(Sel(formulaire.genreCreature), Sel(formulaire.genreObjet), true);
        for (int rang = 0; rang + 1 < formulaire.categorie.Length; rang++)
        {
            Voisins(Sel(formulaire.categorie[rang]), Sel(formulaire.categorie[rang + 1]), true);
        }
        if (UI2VarianteCompacte.EstUneVariante(this))
        {
            CoudreLeFormulaireDuTelephone();
        }
    }

    /// <summary>
    /// Au format du téléphone, la navigation se coud par rangées : genres et catégories,
    /// l'idée, les paliers avec l'aide, puis relire.
    /// </summary>
    private void CoudreLeFormulaireDuTelephone()
    {
        // Categories and tokens are read at fixed indices 0 to 2, so each array must hold at least
        // three entries. Only active selectables are kept.
        System.Collections.Generic.List<Selectable> genres = Actifs(
            Sel(formulaire.genreCreature), Sel(formulaire.genreObjet),
            Sel(formulaire.categorie[0]), Sel(formulaire.categorie[1]), Sel(formulaire.categorie[2]));
        Selectable idee = formulaire.idee != null && formulaire.idee.gameObject.activeInHierarchy ? (Selectable)formulaire.idee : null;
        System.Collections.Generic.List<Selectable> paliers = Actifs(
            Sel(formulaire.jetons[0]), Sel(formulaire.jetons[1]), Sel(formulaire.jetons[2]), Sel(formulaire.aide));
        Selectable relire = Sel(formulaire.relire);
        Selectable retour = Sel(boutonRetour);

        EnLigne(genres);
        EnLigne(paliers);

        // Down from the genre row goes to the idea field, else to the first tier, else to review.
        // Example: with the idea field hidden and tokens present, it goes to paliers[0].
        Selectable rentrant = idee != null ? idee : (paliers.Count > 0 ? paliers[0] : relire);
        for (int rang = 0; rang < genres.Count; rang++)
        {
            Navigation depart = genres[rang].navigation;
            depart.selectOnUp = retour;
            depart.selectOnDown = rentrant;
            genres[rang].navigation = depart;
        }
        if (idee != null)
        {
            Navigation rentre = idee.navigation;
            rentre.selectOnUp = genres.Count > 0 ? genres[0] : retour;
            rentre.selectOnDown = paliers.Count > 0 ? paliers[0] : (Selectable)relire;
            idee.navigation = rentre;
        }
        for (int rang = 0; rang < paliers.Count; rang++)
        {
            Navigation palier = paliers[rang].navigation;
            palier.selectOnUp = idee != null ? (Selectable)idee : (genres.Count > 0 ? genres[0] : retour);
            palier.selectOnDown = relire;
            paliers[rang].navigation = palier;
        }
        if (relire != null && relire.gameObject.activeInHierarchy)
        {
            Navigation envoi = relire.navigation;
            // Up from review goes to the last active token, or to the idea field when no token is
            // active. Review's own down link is left as it was.
            envoi.selectOnUp = paliers.Count > 0 ? (Selectable)paliers[paliers.Count - 1] : (Selectable)idee;
            relire.navigation = envoi;
        }
    }

    /// <summary>
    /// Drops null and inactive candidates while keeping their order, so row links skip hidden
    /// controls.
    /// </summary>
    private static System.Collections.Generic.List<Selectable> Actifs(params Selectable[] candidats)
    {
        System.Collections.Generic.List<Selectable> libres = new System.Collections.Generic.List<Selectable>(candidats.Length);
        for (int rang = 0; rang < candidats.Length; rang++)
        {
            if (candidats[rang] != null && candidats[rang].gameObject.activeInHierarchy)
            {
                libres.Add(candidats[rang]);
            }
        }
        return libres;
    }

    /// <summary>
    /// Switches each control to explicit navigation and links only left and right. The ends get
    /// null, so focus stops at the row's edges. Up and down keep whatever they held until the
    /// caller sets them.
    /// </summary>
    private static void EnLigne(System.Collections.Generic.List<Selectable> ligne)
    {
        for (int rang = 0; rang < ligne.Count; rang++)
        {
            Navigation navigation = ligne[rang].navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnLeft = rang > 0 ? ligne[rang - 1] : null;
            navigation.selectOnRight = rang < ligne.Count - 1 ? ligne[rang + 1] : null;
            ligne[rang].navigation = navigation;
        }
    }

    /// <summary>
    /// Le focus initial va au champ de l'idée dès que le genre est choisi.
    /// </summary>
    private Selectable FocusInitialDuFormulaire()
    {
        UI2Creation.Brouillon b = brouillonCourant;
        if (b != null && b.contenu.genreServi && formulaire.idee != null && formulaire.idee.gameObject.activeInHierarchy)
        {
            return formulaire.idee;
        }
        // Falls back to the creature button while no genre is chosen or the idea field is hidden.
        return Sel(formulaire.genreCreature);
    }

    /// <summary>
    /// A request that cannot be reviewed gets refusal feedback on the button and goes no further.
    /// </summary>
    private void RelireLaDemande()
    {
        UI2Creation.Brouillon b = brouillonCourant;
        if (b == null || !DemandeRelisable(b))
        {
            if (formulaire.relire != null)
            {
                formulaire.relire.Refuse();
            }
            return;
        }
        UI2CreationContrat.ContenuDeBrouillon c = b.contenu;
        // An unnamed draft gets a name proposed from its idea, or the localized default "My idea"
        // when no proposal comes back.
        if (string.IsNullOrEmpty(c.nomPrive))
        {
            string propose = UI2AtelierPresentation.NomPropose(c.idee);
            c.nomPrive = propose.Length > 0 ? propose : Texte("ui2_at_nom_par_defaut", "My idea");
            UI2Creation.ModifierLeBrouillon(b, c);
        }
        // Any pending debounced save is cancelled and replaced by an immediate save before the
        // receipt opens. Any earlier refusal is cleared.
        sauvegardeDue = -1f;
        UI2Creation.SauverLeBrouillon(b);
        MemoriserLeFocusDeLaPage();
        refusDEnvoi = string.Empty;
        pile.Empiler(new UI2AtelierPile.Entree { sorte = UI2AtelierPile.Sorte.Recu, brouillonId = b.id });
        Afficher(true);
    }

    /// <summary>
    /// Follows the same pattern as PoserLeFormulaire: it resolves the draft, paints under
    /// posantLeFormulaire, and lowers the flag in finally.
    /// </summary>
    private void PoserLeRecu(UI2AtelierPile.Entree entree, bool nouvellePage)
    {
        UI2Creation.Brouillon b = BrouillonDeLEntree(entree);
        if (b == null)
        {
            return;
        }
        posantLeFormulaire = true;
        try
        {
            UI2CreationContrat.ContenuDeBrouillon c = b.contenu;
            if (recu.nom != null && !string.Equals(recu.nom.text, c.nomPrive, StringComparison.Ordinal))
            {
                // The 24-character cap matches the truncation in SurFrappeDuNom. As with the idea
                // field, the text is rewritten only when it differs.
                recu.nom.characterLimit = 24;
                recu.nom.SetTextWithoutNotify(c.nomPrive ?? string.Empty);
            }
            Ecrire(recu.idee, c.idee);
            Ecrire(recu.resume, ResumeDuContenu(c));
        }
        finally
        {
            posantLeFormulaire = false;
        }
        // The receipt state is painted after the flag is lowered.
        PoserLEtatDuRecu();
    }
}
}
