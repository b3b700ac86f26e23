using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using SOLVEDEX.Online;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les annonces de creation, et nulle part ailleurs.
    ///
    /// Chaque occurrence d'un dossier est annoncee une seule fois a un compte,
    /// et le clic sur une annonce ouvre l'atelier.
    ///
    /// Le registre (<see cref="Registre"/>) dit, par compte, de quoi il a deja
    /// ete prevenu et ce qu'il a vu.
    /// </summary>
    public static class UI2NotificationsDeCreation
    {
        public const string Tag = "UI2_NOTIF_CREATION";

        /// <summary>
        /// Le pouls, en secondes.
        /// </summary>
        public const double Pas = 0.5;

        /// <summary>
        /// Au-dela de vingt quatre heures, la creation est de l'archive :
        /// l'annonce en serait le second message du meme dossier.
        /// </summary>
        public const double HeuresDeSemence = 24d;

        public const int BorneDuRegistre = 200;
        public const string NomDuFichier = "ui2-creations-annonces.json";

        private static double prochain = 0d;
        private static string compte = string.Empty;
        private static UI2MenuBase sommetDuPasPrecedent = null;
        private static bool repriseEnAttente = false;

        /// <summary>
        /// Les cles de titre de notice que la livraison en direct couvre pour un
        /// dossier de creation (voir <see cref="CouvreLaNotice"/>).
        /// </summary>
        public static readonly string[] NoticesCouvertes = new string[]
        {
            "ui2_courrier_titre_creation_planches_pretes",
            "ui2_courrier_titre_creation_livree",
            "ui2_courrier_titre_creation_echouee",
            "ui2_courrier_titre_creation_choix_expire",
            "ui2_courrier_titre_creation_avis_requis",
            "ui2_courrier_titre_creation_avis_bientot_expire",
            "ui2_courrier_titre_creation_avis_expire",
        };

        // ------------------------------------------------------- le jugement

        /// <summary>
        /// L'occurrence d'un dossier <i>en cet instant</i>, ou <c>null</c> si le
        /// dossier ne dit rien. Pure : la meme valeur sort a l'annonce et au
        /// signet.
        /// </summary>
        public static string OccurrenceDe(
            UI2Creation.Dossier dossier,
            double maintenantUnix,
            out Genre genre)
        {
            genre = Genre.Prete;
            if (dossier == null || !dossier.instantane.servi || dossier.Identifiant.Length == 0)
            {
                return null;
            }

            var id = dossier.Identifiant;
            var etat = dossier.Etat;

            if (etat == UI2Creation.EtatDeDossier.AttenteDuChoix)
            {
                var serie = dossier.instantane.SerieCourante;
                if (!serie.Exposee) { return null; }
                genre = Genre.Propositions;
                // The series index is part of the occurrence, so each newly exposed series of
                // proposals for the same file is announced again, e.g. "serie:id:2" after
                // "serie:id:1".
                return "serie:" + id + ":" + serie.index;
            }

            if (UI2Atelier.AttendLAccord(etat))
            {
                var restant = UI2AccordDeVitrine.HeuresRestantes(dossier, maintenantUnix);
                // A NaN or non-positive remaining time never counts as close; only strictly
                // between 0 and 48 hours gives the reminder occurrence, e.g. 47.9 hours gives
                // "avis-proche:id" and 48 gives "avis:id".
                var proche = !double.IsNaN(restant) && restant > 0d
                             && restant < 48d;
                genre = proche ? Genre.AvisProche : Genre.Avis;
                return (proche ? "avis-proche:" : "avis:") + id;
            }

            if (etat == UI2Creation.EtatDeDossier.Prete)
            {
                if (dossier.retireeParLaModeration) { return null; }
                genre = Genre.Prete;
                return "prete:" + id;
            }

            if (etat == UI2Creation.EtatDeDossier.Echec
                || etat == UI2Creation.EtatDeDossier.Expiree)
            {
                genre = Genre.Issue;
                return "issue:" + id;
            }

            return null;
        }

        /// <summary>
        /// Ce qui est du en cet instant et que <paramref name="posees"/> ne porte pas.
        /// Pure.
        /// </summary>
        public static List<Annonce> AnnoncesDues(
            System.Collections.Generic.IList<UI2Creation.Dossier> dossiers,
            System.Collections.Generic.ICollection<string> posees,
            System.Collections.Generic.ICollection<string> vues,
            double maintenantUnix)
        {
            var dues = new List<Annonce>();
            if (dossiers == null) { return dues; }
            for (var i = 0; i < dossiers.Count; i++)
            {
                Genre genre;
                var occurrence = OccurrenceDe(dossiers[i], maintenantUnix, out genre);
                // Both announced and viewed occurrences suppress an announcement; opening a file
                // therefore silences its pending toast.
                if (occurrence == null || posees.Contains(occurrence) || vues.Contains(occurrence))
                {
                    continue;
                }
                // A close reminder whose plain approval was never announced is sent as the
                // approval, carrying the reminder in couvre, so one toast stands for both and both
                // are recorded at posing.
                if (genre == Genre.AvisProche)
                {
                    // Un rappel dont l'avis n'a pas encore ete annonce part comme
                    // l'avis lui-meme, qui couvre le rappel.
                    var avis = "avis:" + dossiers[i].Identifiant;
                    if (!posees.Contains(avis) && !vues.Contains(avis))
                    {
                        dues.Add(new Annonce
                        {
                            occurrence = avis,
                            genre = Genre.Avis,
                            creationId = dossiers[i].Identifiant,
                            couvre = occurrence,
                        });
                        continue;
                    }
                }
                dues.Add(new Annonce
                {
                    occurrence = occurrence,
                    genre = genre,
                    creationId = dossiers[i].Identifiant,
                });
            }
            return dues;
        }

        /// <summary>
        /// Sous le contrat serveur : marque l'annonce sur le dossier de
        /// l'annonce, et retient localement un rappel proche.
        /// </summary>
        public static void AcquitterLAnnonceServie(
            Annonce annonce,
            System.Collections.Generic.ICollection<string> posees)
        {
            var dossier = string.IsNullOrEmpty(annonce.creationId)
                              ? null : UI2Creation.DossierDe(annonce.creationId);
            if (dossier != null)
            {
                UI2Creation.Marquer(
                    dossier, UI2CreationContrat.SorteDeMarque.Annonce);
            }
            // Only close reminders are kept locally under the contract; every other kind relies on
            // the server mark set just above.
            if (posees != null && annonce.genre == Genre.AvisProche
                && !posees.Contains(annonce.occurrence))
            {
                posees.Add(annonce.occurrence);
            }
            if (posees != null && !string.IsNullOrEmpty(annonce.couvre)
                && !posees.Contains(annonce.couvre))
            {
                posees.Add(annonce.couvre);
            }
        }

        /// <summary>
        /// Sous le contrat serveur, est du ce que le bloc atelier du dossier dit
        /// non annonce et non lu ; un rappel proche deja annonce n'est du que
        /// s'il n'est pas dans <paramref name="posees"/>.
        /// </summary>
        public static List<Annonce> AnnoncesDuesServies(
            System.Collections.Generic.IList<UI2Creation.Dossier> dossiers,
            System.Collections.Generic.ICollection<string> posees,
            double maintenantUnix)
        {
            var dues = new List<Annonce>();
            if (dossiers == null) { return dues; }
            for (var i = 0; i < dossiers.Count; i++)
            {
                Genre genre;
                var occurrence = OccurrenceDe(dossiers[i], maintenantUnix, out genre);
                if (occurrence == null) { continue; }
                var blocAtelier = dossiers[i].instantane.blocAtelier;
                // Under the contract, a file whose workshop block or its occurrence was not served
                // is skipped entirely, never announced from local guesses.
                if (!blocAtelier.servi || !blocAtelier.occurrence.servie) { continue; }
                if (genre == Genre.AvisProche)
                {
                    if (blocAtelier.nonAnnonce
                        && blocAtelier.nonLu)
                    {
                        dues.Add(new Annonce
                        {
                            occurrence = "avis:" + dossiers[i].Identifiant,
                            genre = Genre.Avis,
                            creationId = dossiers[i].Identifiant,
                            couvre = occurrence,
                        });
                    }
                    else if (posees == null || !posees.Contains(occurrence))
                    {
                        dues.Add(new Annonce
                        {
                            occurrence = occurrence,
                            genre = genre,
                            creationId = dossiers[i].Identifiant,
                        });
                    }
                }
                else if (blocAtelier.nonAnnonce
                         && blocAtelier.nonLu)
                {
                    dues.Add(new Annonce
                    {
                        occurrence = occurrence,
                        genre = genre,
                        creationId = dossiers[i].Identifiant,
                    });
                }
            }
            return dues;
        }

        /// <summary>
        /// Les occurrences qu'un compte porte au jour de sa semence et qui
        /// comptent comme deja annoncees : creations pretes ou en issue, sans
        /// date d'issue ou deja de l'archive. Pure.
        /// </summary>
        public static List<string> OccurrencesASemer(
            System.Collections.Generic.IList<UI2Creation.Dossier> dossiers,
            double maintenantUnix)
        {
            var semees = new List<string>();
            if (dossiers == null) { return semees; }
            // Milliseconds are truncated to a long, so fractions below a millisecond are dropped
            // before comparing with reservation times.
            var maintenant = DateTimeOffset.FromUnixTimeMilliseconds(
                (long)(maintenantUnix * 1000d)).UtcDateTime;
            for (var i = 0; i < dossiers.Count; i++)
            {
                Genre genre;
                var occurrence = OccurrenceDe(dossiers[i], maintenantUnix, out genre);
                if (occurrence == null) { continue; }
                if (genre == Genre.Prete || genre == Genre.Issue)
                {
                    // En deca de vingt quatre heures, l'issue est encore a
                    // annoncer : elle n'est pas semee.
                    var reservation = dossiers[i].instantane.reservation;
                    // The outcome time is the debit time when served, otherwise the release time,
                    // otherwise none; with no time the occurrence is always seeded, e.g. debited
                    // 30 hours ago is seeded, 10 hours ago is left to announce.
                    var issue = reservation.debitServi
                                    ? reservation.debiteeLe
                                    : reservation.liberationServie
                                          ? reservation.libereeLe
                                          : DateTime.MinValue;
                    if (issue != DateTime.MinValue
                        && (maintenant - issue).TotalHours < HeuresDeSemence)
                    {
                        continue;
                    }
                    semees.Add(occurrence);
                }
            }
            return semees;
        }

        // -------------------------------------------------------- le battement

        /// <summary>
        /// Le pouls, a la cadence <see cref="Pas"/>.
        /// </summary>
        public static void Battre(double maintenant)
        {
            if (maintenant < prochain) { return; }
            prochain = maintenant + Pas;

            var compteCourant = UI2Creation.Compte ?? string.Empty;
            // An account change is detected by ordinal comparison with the last account seen; a
            // null account counts as empty, and an empty account stops the beat before any
            // registry access.
            if (!string.Equals(compteCourant, compte, StringComparison.Ordinal))
            {
                // Un veritable changement de compte : la reprise en attente etait
                // l'affaire du compte quitte, et le souvenir du sommet aussi.
                compte = compteCourant;
                repriseEnAttente = false;
                sommetDuPasPrecedent = null;
            }
            if (compte.Length == 0) { return; }

            // The resume request is consumed even while the model is not ready, and is kept in
            // repriseEnAttente until a resume toast is actually posed, so it survives beats where
            // no toast can be shown.
            if (UI2Creation.ConsommerLaReprise()) { repriseEnAttente = true; }
            if (UI2Creation.Etat != UI2Creation.EtatDuModele.Pret
                && UI2Creation.Etat != UI2Creation.EtatDuModele.Vide)
            {
                return;
            }

            UI2PrechauffageDesRevelations.Avancer();

            var casier = Registre.CasierDe(compte);
            var maintenantUnix = UI2Creation.MaintenantUnix();
            var serviceParLeContrat = UI2Creation.ContratDeLAtelierServi;

            // Seeding happens once per account and only outside the server contract; under the
            // contract the server's workshop block decides what is new, so local seeding would
            // hide nothing useful.
            if (!serviceParLeContrat && !casier.seme)
            {
                // La preexistence : ce que le compte porte au premier regard
                // compte comme deja annonce.
                var semees = OccurrencesASemer(UI2Creation.Dossiers, maintenantUnix);
                for (var i = 0; i < semees.Count; i++)
                {
                    Ajouter(casier.posees, semees[i]);
                    Ajouter(casier.semees ?? (casier.semees = new List<string>()),
                            semees[i]);
                }
                casier.seme = true;
                Registre.Sauver();
                Debug.Log("[BBBUI2] UI2_NOTIF_CREATION semence compte "
                          + "occurrences=" + semees.Count);
            }

            var annoncesDues = serviceParLeContrat
                                   ? AnnoncesDuesServies(
                                         UI2Creation.Dossiers, casier.posees,
                                         maintenantUnix)
                                   : AnnoncesDues(
                                         UI2Creation.Dossiers, casier.posees,
                                         casier.vues, maintenantUnix);

            // Le toast s'annonce QUAND LE SOMMET EST POSE : le meme sommet
            // qu'au pouls precedent, hors modale et hors partie.
            var sommet = UI2Menus.SommetQuiReste();
            // The toast is posed only when the same top menu has been seen on two consecutive
            // beats, so a menu that is still opening or closing never receives it; the remembered
            // top is updated before the guards so the next beat can compare.
            var sommetPose = sommet != null && sommet == sommetDuPasPrecedent;
            sommetDuPasPrecedent = sommet;
            if (!sommetPose || !HotePermis(sommet) || EnPartie())
            {
                return;
            }
            // With nothing due the only possible toast is the pending resume; the resume flag is
            // cleared only when Poser succeeds, so a refused toast is retried next beat.
            if (annoncesDues.Count == 0 && !repriseEnAttente) { return; }
            if (annoncesDues.Count == 0)
            {
                if (Poser(
                        new Annonce { occurrence = "reprise", genre = Genre.Reprise, creationId = string.Empty },
                        null))
                {
                    repriseEnAttente = false;
                }
                return;
            }
            // Plusieurs nouvelles le meme pouls font une seule annonce.
            if (annoncesDues.Count >= 2)
            {
                if (Poser(
                        new Annonce { occurrence = "plusieurs", genre = Genre.Plusieurs, creationId = string.Empty },
                        annoncesDues))
                {
                    for (var i = 0; i < annoncesDues.Count; i++)
                    {
                        if (serviceParLeContrat)
                        {
                            AcquitterLAnnonceServie(
                                annoncesDues[i], casier.posees);
                            continue;
                        }
                        NoterPosee(casier, annoncesDues[i]);
                    }
                    Registre.Sauver();
                }
                return;
            }
            // Nothing is recorded when Poser returns false, so the same announcement is tried
            // again on a later beat.
            if (Poser(annoncesDues[0], null))
            {
                if (serviceParLeContrat)
                {
                    AcquitterLAnnonceServie(annoncesDues[0], casier.posees);
                }
                else
                {
                    NoterPosee(casier, annoncesDues[0]);
                }
                Registre.Sauver();
            }
        }

        private static bool EnPartie()
            => string.Equals(UI2BattementSocial.EtatDuJoueur(), "in_match", StringComparison.Ordinal);

        /// <summary>
        /// Le toast ne se pose que sur un sommet qui n'est pas une modale.
        /// </summary>
        private static bool HotePermis(UI2MenuBase sommet)
        {
            return sommet != null && !UI2Transitions.EstUneModale(sommet);
        }

        private static void NoterPosee(Casier casier, Annonce annonce)
        {
            Ajouter(casier.posees, annonce.occurrence);
            // L'occurrence que l'annonce couvre est posee avec elle.
            if (!string.IsNullOrEmpty(annonce.couvre))
            {
                Ajouter(casier.posees, annonce.couvre);
            }
            // Un rappel proche pose aussi l'avis du meme dossier.
            if (annonce.genre == Genre.AvisProche)
            {
                Ajouter(casier.posees, "avis:" + annonce.creationId);
            }
        }

        private static bool Poser(Annonce annonce, List<Annonce> groupe)
        {
            // Resume and group announcements carry an empty creationId, so no file is looked up
            // for them.
            var dossier = annonce.creationId.Length > 0 ? UI2Creation.DossierDe(annonce.creationId) : null;
            Textes(annonce, dossier, groupe, out var titre, out var texte, out var type);
            // Un toast d'erreur passe toujours la preference.
            if (type != UI2Toast.Type.Erreur
                && !UI2PreferencesDeNotification.Allumee(UI2CategorieDeToast.Creations))
            {
                Debug.Log("[BBBUI2] UI2_NOTIF_CREATION annonce genre=" + annonce.genre
                          + " statut=coupee-par-preference");
                // A toast cut by the player's preference still returns true, so the occurrence is
                // recorded as announced and is not shown later when the preference is turned back
                // on.
                return true;
            }
            if (!UI2Toasts.MontrerDeLaCategorie(UI2CategorieDeToast.Creations,
                                                type, titre, texte, null))
            {
                return false;
            }
            // Une creation est toujours actionnable : le dernier toast de la
            // pile recoit le clic.
            var hote = UI2Toasts.Hote;
            // The clickable behaviour is attached to the last toast of the host's stack, assuming
            // the toast just shown is the newest one.
            if (hote != null && hote.Pile.Count > 0)
            {
                RendreActionnable(hote.Pile[hote.Pile.Count - 1], annonce);
            }
            Debug.Log("[BBBUI2] UI2_NOTIF_CREATION annonce genre=" + annonce.genre
                      + " occurrence=" + annonce.occurrence);
            return true;
        }

        private static void Textes(
            Annonce annonce, UI2Creation.Dossier dossier, List<Annonce> groupe,
            out string titre, out string texte, out UI2Toast.Type type)
        {
            TextesDeBase(annonce, dossier, groupe, out titre, out texte, out type);
            // Le voeu du dossier est cite devant le texte, sauf pour la reprise
            // et le groupe.
            var voeu = dossier != null ? UI2Atelier.VoeuCourt(dossier.voeu) : string.Empty;
            // The quoted wish is put in front of the text, joined with a dash when a text already
            // exists, e.g. the wish alone when the approval has no deadline text.
            if (voeu.Length > 0
                && annonce.genre != Genre.Reprise
                && annonce.genre != Genre.Plusieurs)
            {
                var entre = UI2CreationPresentation.Texte(
                    "ui2_u3_voeu_cite", voeu);
                texte = string.IsNullOrEmpty(texte) ? entre : entre + " — " + texte;
            }
        }

        private static void TextesDeBase(
            Annonce annonce, UI2Creation.Dossier dossier, List<Annonce> groupe,
            out string titre, out string texte, out UI2Toast.Type type)
        {
            type = UI2Toast.Type.Info;
            switch (annonce.genre)
            {
                case Genre.Propositions:
                    titre = UI2CreationPresentation.Texte("ui2_cux_annonce_propositions_titre");
                    texte = UI2CreationPresentation.Texte("ui2_cux_annonce_propositions_texte");
                    return;
                case Genre.Avis:
                case Genre.AvisProche:
                    titre = UI2CreationPresentation.Texte(annonce.genre == Genre.AvisProche
                                                              ? "ui2_fa_rappel_proche_titre" : "ui2_fa_rappel_titre");
                    var e = dossier != null ? UI2Atelier.Echeance(dossier) : string.Empty;
                    texte = e.Length > 0 ? UI2CreationPresentation.Texte("ui2_fa_rappel_texte", e) : null;
                    return;
                case Genre.Prete:
                    type = UI2Toast.Type.Succes;
                    titre = UI2CreationPresentation.Texte(dossier != null && dossier.Sujet == UI2Creation.Sujet.Accessoire
                                                              ? "ui2_cux_annonce_prete_piece_titre" : "ui2_cux_annonce_prete_creature_titre");
                    texte = UI2CreationPresentation.Texte("ui2_cux_annonce_prete_texte");
                    return;
                case Genre.Issue:
                    titre = UI2CreationPresentation.Texte("ui2_cux_annonce_issue_titre");
                    texte = UI2CreationPresentation.Texte(dossier != null
                                                            && dossier.instantane.reservation.etat
                                                                == UI2CreationContrat.EtatDeReservation.Liberee
                                                              ? "ui2_cux_annonce_issue_jeton_rendu" : "ui2_cux_annonce_issue_texte");
                    return;
                case Genre.Reprise:
                    titre = UI2CreationPresentation.Texte("ui2_cux_annonce_reprise_titre");
                    texte = UI2CreationPresentation.Texte("ui2_cux_annonce_reprise_texte");
                    return;
                default:
                    // Without a group the count shown defaults to two, the smallest group size.
                    titre = UI2CreationPresentation.Texte("ui2_cux_annonce_plusieurs_titre",
                                                          groupe != null ? groupe.Count : 2);
                    texte = UI2CreationPresentation.Texte("ui2_cux_annonce_plusieurs_texte");
                    return;
            }
        }

        /// <summary>
        /// Rend le toast cliquable : le clic porte l'annonce et mene a
        /// l'atelier (voir <see cref="Agir"/>).
        /// </summary>
        private static void RendreActionnable(UI2Toast toast, Annonce annonce)
        {
            if (toast == null) { return; }
            // Le fond du toast recoit le clic : la carte, sinon le toast, sinon
            // sa tuile.
            var tuile = toast.transform.Find("Carte") != null
                            ? toast.transform.Find("Carte").GetComponent<Image>()
                            : null;
            if (tuile == null) { tuile = toast.GetComponent<Image>(); }
            if (tuile == null) { tuile = toast.tuile; }
            if (tuile == null) { return; }
            tuile.raycastTarget = true;
            var bouton = toast.gameObject.GetComponent<Button>()
                         ?? toast.gameObject.AddComponent<Button>();
            bouton.transition = Selectable.Transition.None;
            bouton.targetGraphic = tuile;
            // Earlier listeners are removed because the same toast object may be reused and would
            // otherwise open several screens on one click.
            bouton.onClick.RemoveAllListeners();
            // Au clic : le focus est rendu, l'annonce agit, puis le toast se ferme.
            var couture = toast.gameObject.GetComponent<UI2CoutureDuToastDeCreation>()
                          ?? toast.gameObject.AddComponent<UI2CoutureDuToastDeCreation>();
            couture.Armer(bouton);
            bouton.onClick.AddListener(() =>
            {
                couture.RendreLeFocus();
                Agir(annonce);
                if (toast != null) { toast.Fermer(); }
            });
        }

        /// <summary>
        /// Le clic : l'ecran de l'atelier. Un dossier dont l'occurrence ne vaut
        /// plus celle de l'annonce (il a change entre l'affichage et le clic)
        /// ramene a l'accueil de l'atelier ; sinon le dossier s'ouvre.
        /// </summary>
        public static void Agir(Annonce annonce)
        {
            // A click is ignored during a match, without an account, or when the account changed
            // since the toast was posed, so one account's toast never opens another account's
            // workshop.
            if (EnPartie() || compte.Length == 0
                || !string.Equals(compte, UI2Creation.Compte, StringComparison.Ordinal))
            {
                return;
            }
            var origine = UI2AtelierPresentation.OrigineDuMenuCourant();
            if (annonce.genre == Genre.Reprise)
            {
                UI2AtelierScreen.OuvrirLArrivee(origine);
                return;
            }
            var dossier = annonce.creationId.Length > 0 ? UI2Creation.DossierDe(annonce.creationId) : null;
            Genre genreCourant;
            var courante = OccurrenceDe(dossier, UI2Creation.MaintenantUnix(), out genreCourant);
            // A plain approval still opens its file when that file has since become a close
            // reminder; any other change in occurrence sends the player to the workshop home.
            var dossierCourant = dossier != null && courante != null
                                 && (courante == annonce.occurrence
                                     || (annonce.genre == Genre.Avis && genreCourant == Genre.AvisProche));
            if (annonce.genre == Genre.Plusieurs || !dossierCourant)
            {
                UI2AtelierScreen.OuvrirLArrivee(origine);
                return;
            }
            UI2AtelierScreen.OuvrirLeDossier(origine, dossier.Identifiant);
        }

        // ------------------------------------------------------------- vu/lu

        /// <summary>
        /// L'ouverture du dossier : son occurrence est enregistree comme vue.
        /// </summary>
        public static void MarquerVue(UI2Creation.Dossier dossier)
        {
            var compteCourant = UI2Creation.Compte ?? string.Empty;
            if (dossier == null || compteCourant.Length == 0 || !Registre.Arme) { return; }
            Genre genre;
            var occurrence = OccurrenceDe(dossier, UI2Creation.MaintenantUnix(), out genre);
            if (occurrence == null) { return; }
            var casier = Registre.CasierDe(compteCourant);
            var modifie = Ajouter(casier.vues, occurrence);
            // Voir le dossier prend aussi l'avis.
            if (genre == Genre.AvisProche || genre == Genre.Avis)
            {
                modifie |= Ajouter(casier.vues, "avis:" + dossier.Identifiant);
            }
            if (modifie) { Registre.Sauver(); }
        }

        public static bool FeteJouee(string creationId)
            => Registre.Arme && (UI2Creation.Compte ?? string.Empty).Length > 0
               && !string.IsNullOrEmpty(creationId)
               && Registre.CasierDe(UI2Creation.Compte ?? string.Empty).fetes.Contains(creationId);

        public static void NoterLaFete(string creationId)
        {
            var compteCourant = UI2Creation.Compte ?? string.Empty;
            if (!Registre.Arme || compteCourant.Length == 0
                || string.IsNullOrEmpty(creationId)) { return; }
            if (Ajouter(Registre.CasierDe(compteCourant).fetes, creationId))
            {
                Registre.Sauver();
            }
        }

        /// <summary>
        /// Vrai pour une creation prete, ni retiree ni celebree, que le compte
        /// n'a ni fetee ni vue ; vrai aussi sans registre arme ou sans compte.
        /// </summary>
        public static bool LivraisonNonVue(UI2Creation.Dossier dossier)
        {
            if (dossier == null || dossier.Etat != UI2Creation.EtatDeDossier.Prete
                || dossier.retireeParLaModeration || dossier.celebree) { return false; }
            var compteCourant = UI2Creation.Compte ?? string.Empty;
            // Without an armed registry or an account every ready delivery counts as unseen, so
            // the tab badge and creature flag stay on.
            if (!Registre.Arme || compteCourant.Length == 0) { return true; }
            var casier = Registre.CasierDe(compteCourant);
            return !casier.fetes.Contains(dossier.Identifiant)
                   && !casier.vues.Contains("prete:" + dossier.Identifiant);
        }

        /// <summary>
        /// Le nombre de dossiers du sujet qui attendent encore un geste DU
        /// JOUEUR, pour la pastille des onglets.
        /// </summary>
        public static int Pastille(UI2Creation.Sujet sujet)
        {
            var total = 0;
            var dossiers = UI2Creation.Dossiers;
            for (var i = 0; i < dossiers.Count; i++)
            {
                var d = dossiers[i];
                if (d == null || !d.instantane.servi || d.Sujet != sujet) { continue; }
                var etat = d.Etat;
                if (etat == UI2Creation.EtatDeDossier.AttenteDuChoix
                    || UI2Atelier.AttendLAccord(etat)
                    || LivraisonNonVue(d)
                    || EchecNonLu(d))
                {
                    total++;
                }
            }
            return total;
        }

        /// <summary>
        /// Echec ou expiration que le compte, deja seme, n'a ni vu ni recu a la
        /// semence.
        /// </summary>
        public static bool EchecNonLu(UI2Creation.Dossier dossier)
        {
            if (dossier == null
                || (dossier.Etat != UI2Creation.EtatDeDossier.Echec
                    && dossier.Etat != UI2Creation.EtatDeDossier.Expiree))
            {
                return false;
            }
            var compteCourant = UI2Creation.Compte ?? string.Empty;
            // Unlike deliveries, failures are not reported as unread without a registry or
            // account, and before seeding none are, so old failures never light the badge.
            if (!Registre.Arme || compteCourant.Length == 0) { return false; }
            var casier = Registre.CasierDe(compteCourant);
            var occurrence = "issue:" + dossier.Identifiant;
            // Failures recorded at seeding were already present at first sight and are never
            // counted as unread.
            return casier.seme
                   && !casier.vues.Contains(occurrence)
                   && (casier.semees == null || !casier.semees.Contains(occurrence));
        }

        /// <summary>
        /// La creature <paramref name="characterId"/> est-elle une creation
        /// livree et pas encore vue ?
        /// </summary>
        public static bool CreatureCreeeNouvelle(string characterId)
        {
            var dossier = UI2Resultat.DossierDuContenu(characterId);
            return dossier != null && LivraisonNonVue(dossier);
        }

        // --------------------------------------------------------- couverture

        /// <summary>
        /// Le toast de livraison couvre-t-il cette notice ? Seulement pour une
        /// reference de creation et une cle de <see cref="NoticesCouvertes"/>,
        /// avec un compte connu, un registre arme et la lecture en direct ouverte.
        /// </summary>
        public static bool CouvreLaNotice(string cleDeTitre, string reference)
        {
            // Only references starting with "cre_" and a listed title key are covered; a null
            // title key is checked as empty and never matches.
            if (string.IsNullOrEmpty(reference)
                || !reference.StartsWith("cre_", StringComparison.Ordinal)
                || Array.IndexOf<string>(NoticesCouvertes, cleDeTitre ?? string.Empty) < 0)
            {
                return false;
            }
            return (UI2Creation.Compte ?? string.Empty).Length > 0
                   && Registre.Arme
                   && UI2CreationEnDirect.LectureOuverte;
        }

        // --------------------------------------------------------- registre

        /// <summary>
        /// Ajoute une valeur absente ; la liste garde au plus
        /// <see cref="BorneDuRegistre"/> valeurs, les plus anciennes partent.
        /// </summary>
        private static bool Ajouter(List<string> liste, string valeur)
        {
            // A duplicate value leaves the list unchanged and returns false, which callers use to
            // skip saving.
            if (liste.Contains(valeur)) { return false; }
            liste.Add(valeur);
            // The oldest entries are dropped first, so past 200 values an old occurrence may be
            // forgotten and could be announced again.
            while (liste.Count > BorneDuRegistre)
            {
                liste.RemoveAt(0);
            }
            return true;
        }

        public static void ResetForTests()
        {
            prochain = 0d;
            compte = string.Empty;
            sommetDuPasPrecedent = null;
            repriseEnAttente = false;
            Registre.ResetForTests();
        }

        /// <summary>
        /// Casier d'un compte : de quelles occurrences il a deja ete prevenu
        /// (<see cref="posees"/>) et lesquelles il a vues en les ouvrant
        /// (<see cref="vues"/>).
        /// </summary>
        [Serializable]
        public sealed class Casier
        {
            /// <summary>
            /// La semence du compte a eu lieu : ce qu'il portait alors est
            /// considere comme deja annonce.
            /// </summary>
            public bool seme;

            public string compte = string.Empty;

            public List<string> posees = new List<string>();

            public List<string> vues = new List<string>();

            /// <summary>
            /// Les creations dont la fete a deja ete jouee.
            /// </summary>
            public List<string> fetes = new List<string>();

            /// <summary>
            /// Les occurrences posees a la semence.
            /// </summary>
            public List<string> semees = new List<string>();
        }

        [Serializable]
        private sealed class Fichier
        {
            public List<Casier> comptes = new List<Casier>();
        }

        public static class Registre
        {
            private static Fichier fichier;
            private static string racineDeclaree;

            /// <summary>
            /// Declare la racine du registre pour les bancs d'essai ; une racine
            /// vide retire la declaration.
            /// </summary>
            public static void DeclarerLaRacinePourLesBancs(string racine)
            {
                racineDeclaree = string.IsNullOrEmpty(racine) ? null : racine;
                // Dropping the loaded file forces the next access to reload from the newly
                // declared root.
                fichier = null;
            }

            /// <summary>
            /// Outside play mode the registry is usable only once a test root has been declared.
            /// </summary>
            public static bool Arme => Application.isPlaying || racineDeclaree != null;

            public static string Chemin
            {
                get
                {
                    try
                    {
                        // Any exception while resolving the data root gives an empty path, which
                        // disables loading and saving.
                        var racine = racineDeclaree ?? SolvedexRacineDeDonnees.Racine;
                        return string.IsNullOrEmpty(racine) ? string.Empty
                            : Path.Combine(racine, NomDuFichier);
                    }
                    catch (Exception) { return string.Empty; }
                }
            }

            public static Casier CasierDe(string compteDuCasier)
            {
                Charger();
                for (var i = 0; i < fichier.comptes.Count; i++)
                {
                    if (string.Equals(fichier.comptes[i].compte, compteDuCasier, StringComparison.Ordinal))
                    {
                        return fichier.comptes[i];
                    }
                }
                // A new account's record is added to the in-memory file but is written to disk
                // only at the next save.
                var casier = new Casier { compte = compteDuCasier };
                fichier.comptes.Add(casier);
                return casier;
            }

            private static void Charger()
            {
                if (fichier != null) { return; }
                fichier = new Fichier();
                var chemin = Chemin;
                // A missing file or path leaves an empty registry in memory; an unreadable or
                // empty file also falls back to empty after a warning.
                if (chemin.Length == 0 || !File.Exists(chemin)) { return; }
                try
                {
                    var lu = JsonUtility.FromJson<Fichier>(
                        File.ReadAllText(chemin, new UTF8Encoding(false)));
                    if (lu != null && lu.comptes != null) { fichier = lu; }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[BBBUI2] UI2_NOTIF_CREATION registre illisible "
                                     + "consequence=registre-vide erreur=" + ex.GetType().Name);
                }
            }

            public static void Sauver()
            {
                var chemin = Chemin;
                if (fichier == null || chemin.Length == 0) { return; }
                try
                {
                    var dossier = Path.GetDirectoryName(chemin);
                    if (!string.IsNullOrEmpty(dossier)) { Directory.CreateDirectory(dossier); }
                    // The file is written to a temporary path first and then moved over the old
                    // one, so a failed write leaves the previous file intact.
                    var provisoire = chemin + ".tmp";
                    File.WriteAllText(provisoire, JsonUtility.ToJson(fichier),
                                      new UTF8Encoding(false));
                    if (File.Exists(chemin)) { File.Delete(chemin); }
                    File.Move(provisoire, chemin);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[BBBUI2] UI2_NOTIF_CREATION registre non ecrit "
                                     + "erreur=" + ex.GetType().Name);
                }
            }

            public static void ResetForTests()
            {
                fichier = null;
                racineDeclaree = null;
            }
        }

        // ----------------------------------------------------- sous-types

        public struct Annonce
        {
            public string occurrence;
            public Genre genre;
            public string creationId;
            /// <summary>
            /// L'occurrence que cette annonce couvre a la pose, quand elle en
            /// remplace une. <c>null</c> sinon.
            /// </summary>
            public string couvre;
        }

        public enum Genre
        {
            Propositions,
            Avis,
            AvisProche,
            Prete,
            Issue,
            Reprise,
            Plusieurs,
        }
    }
}
