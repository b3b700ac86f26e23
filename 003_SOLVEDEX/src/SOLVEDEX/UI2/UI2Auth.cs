using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Facade UI2 sur le client backend partage.
    /// Elle traduit les codes serveur en motifs prononcables dans la langue courante, juge
    /// localement les saisies, decrit chaque parcours par code et prete les gestes de
    /// l'accueil au client partage.
    /// </summary>
    public static class UI2Auth
    {
        /// <summary>La capacite qu'annonce l'entree du parcours « mot de passe oublie ».</summary>
        public const string CapaciteMotDePasseOublie = "password_reset";

        /// <summary>La capacite que porte chaque entree sociale du catalogue.</summary>
        public const string CapaciteConnexionSociale = "social_login";

        /// <summary>Balise d'un fournisseur absent du catalogue connu.</summary>
        public const string FournisseurInconnuTag = "UI2_SOCIAL_FOURNISSEUR_INCONNU";

        /// <summary>Balise d'une plaque sociale fermee sans raison dite.</summary>
        public const string MentionSocialeAbsenteTag = "UI2_SOCIAL_MENTION_ABSENTE";

        /// <summary>La capacite du geste d'inscription.</summary>
        public const string CapaciteInscription = "account_register";

        /// <summary>La capacite qu'annonce l'entree de la verification d'adresse.</summary>
        public const string CapaciteVerificationEmail = "email_verification";

        /// <summary>La capacite publique de connexion par code.</summary>
        public const string CapaciteCodeDeConnexion = "email_login_code";

        /// <summary>Longueur mini/maxi d'un mot de passe nouveau.</summary>
        public const int MotDePasseLongueurMin = 10;
        public const int MotDePasseLongueurMax = 128;

        /// <summary>
        /// Plausibilite locale d'une adresse (3 a 254 caracteres) — un garde-fou de
        /// presentation, jamais une raison de refuser cote serveur.
        /// </summary>
        public const int EmailLongueurMin = 3;
        public const int EmailLongueurMax = 254;

        /// <summary>Terme de la phrase dite quand un mot de passe colle contient un retour a la ligne.</summary>
        public const string TermeDuCollage = "ui2_auth_echec_collage";

        /// <summary>Balise d'un parcours absent d'une table : la ligne manquante est nommee.</summary>
        public const string ParcoursNonDeclareTag = "UI2_PARCOURS_NON_DECLARE";

        /// <summary>Terme d'une liaison suspendue apres reprise, avec un delai connu.</summary>
        public const string TermeLiaisonSuspendue = "ui2_auth_echec_liaison_suspendue";

        /// <summary>Terme d'une liaison suspendue apres reprise, sans delai connu.</summary>
        public const string TermeLiaisonSuspendueSansDelai = "ui2_auth_echec_liaison_suspendue_sans_delai";

        /// <summary>Balise stable d'un geste local de la facade.</summary>
        public const string GesteTag = "UI2_AUTH_GESTE";

        /// <summary>
        /// Cle de la preuve par l'appareil, prefixee par un caractere de controle pour ne
        /// jamais sortir telle quelle.
        /// </summary>
        public const string PreuveParLAppareil = "\x01" + "solvedex-preuve-par-l-appareil";
        /// <summary>
        /// La capacite declaree pour un fournisseur donne :
        /// <c>social_login.&lt;fournisseur&gt;</c>. Refuse de deviner un fournisseur vide.
        /// </summary>
        public static string CapaciteSocialeDe(string fournisseur)
        {
            // The provider is trimmed and lower-cased with the invariant culture: " Google " gives
            // "social_login.google". Null or empty gives an empty capability, not "social_login.".
            return string.IsNullOrEmpty(fournisseur)
                ? string.Empty
                : CapaciteConnexionSociale + "." + fournisseur.Trim().ToLowerInvariant();
        }

        /// <summary>Les fournisseurs sociaux que le catalogue connait.</summary>
        public static readonly string[] FournisseursSociauxConnus = { "google", "facebook" };

        /// <summary>
        /// Holds the provider and capability pairs already reported, so each missing reason is
        /// logged only once until ResetForTests.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> mentionsSignalees =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Holds the table and flow pairs already reported by NonDeclare.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> lignesManquantes =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Le garde de coherence des plaques sociales : compte les plaques fermees sans
        /// raison dite et signale chacune.
        /// </summary>
        public static int VerifierLesRaisonsSociales(System.Collections.Generic.IList<EtatDePlaqueSociale> plaques)
        {
            if (plaques == null)
            {
                return 0;
            }
            var absentes = 0;
            for (var i = 0; i < plaques.Count; i++)
            {
                // Reasons are judged against the whole list, so a plate's verdict can change when
                // another plate is added or removed.
                if (!RaisonSocialeDite(plaques, i))
                {
                    absentes++;
                    SignalerMentionSocialeAbsente(plaques[i].fournisseur, plaques[i].capacite);
                }
            }
            return absentes;
        }

        /// <summary>
        /// Vrai si la plaque est ouverte, ou fermee avec une raison dite — la sienne, ou
        /// celle d'une autre plaque qui porte la meme raison en propre.
        /// </summary>
        public static bool RaisonSocialeDite(System.Collections.Generic.IList<EtatDePlaqueSociale> plaques, int index)
        {
            // An index outside the list counts as stated, so it is never counted or reported as a
            // missing reason.
            if (plaques == null || index < 0 || index >= plaques.Count)
            {
                return true;
            }
            var plaque = plaques[index];
            if (!plaque.fermee)
            {
                return true;
            }
            // A closed plate with an empty reason is always counted as missing, even when another
            // plate shows an empty reason of its own.
            if (string.IsNullOrEmpty(plaque.raison))
            {
                return false;
            }
            // When the plate does not show its own reason, another plate displaying the same
            // reason text (ordinal compare) is enough. The reason is then taken as said once for
            // the group.
            if (plaque.aSaPropreMention)
            {
                return true;
            }
            for (var i = 0; i < plaques.Count; i++)
            {
                if (i != index
                    && plaques[i].aSaPropreMention
                    && string.Equals(plaques[i].raison, plaque.raison, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// La regle de dedup, pure : une mention qui repete une mention deja dite plus haut
        /// n'est pas affichee.
        /// </summary>
        public static bool MentionEffaceeCarDejaDite(System.Collections.Generic.IList<string> textes, int index)
        {
            if (textes == null || index <= 0 || index >= textes.Count)
            {
                return false;
            }
            var texte = textes[index];
            if (string.IsNullOrEmpty(texte))
            {
                return false;
            }
            for (var i = 0; i < index; i++)
            {
                if (string.Equals(textes[i], texte, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// La regle de regroupement, pure et bidirectionnelle : une raison est partagee quand
        /// une autre ligne de la table la porte aussi, avant ou apres.
        /// </summary>
        public static bool MentionPartagee(System.Collections.Generic.IList<string> textes, int index)
        {
            if (textes == null || index < 0 || index >= textes.Count)
            {
                return false;
            }
            var texte = textes[index];
            if (string.IsNullOrEmpty(texte))
            {
                return false;
            }
            for (var i = 0; i < textes.Count; i++)
            {
                if (i == index)
                {
                    continue;
                }
                if (string.Equals(textes[i], texte, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Signale une fois par couple fournisseur/capacite qu'une plaque reste grisee sans
        /// raison dite.
        /// </summary>
        public static void SignalerMentionSocialeAbsente(string fournisseur, string capacite)
        {
            // The key joins provider and capability with '|'. Null and empty are treated alike, so
            // a null and an empty provider share one report.
            var cle = (fournisseur ?? string.Empty) + "|" + (capacite ?? string.Empty);
            // HashSet.Add returns false for a key already seen, so each pair is logged only once
            // until ResetForTests.
            if (!mentionsSignalees.Add(cle))
            {
                return;
            }
            UnityEngine.Debug.LogWarning("[BBBUI2] UI2_SOCIAL_MENTION_ABSENTE fournisseur="
                + (string.IsNullOrEmpty(fournisseur) ? "(vide)" : fournisseur)
                + " capacite=" + capacite
                + " consequence=plaque-grisee-sans-raison (l'ecran croit l'avoir dite)");
        }

        /// <summary>Vrai si la signalisation a deja ete tracee pour ce couple.</summary>
        public static bool MentionSocialeSignalee(string fournisseur, string capacite)
        {
            var cle = (fournisseur ?? string.Empty) + "|" + (capacite ?? string.Empty);
            return mentionsSignalees.Contains(cle);
        }

        /// <summary>
        /// Plausibilite locale d'une adresse : une seule arobase, une partie locale et un
        /// domaine avec un point interieur, aucun blanc.
        /// </summary>
        public static bool EmailPlausible(string email)
        {
            // Only the trimmed address is measured and checked, so surrounding spaces do not
            // refuse it, but any space inside does.
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }
            var adresse = email.Trim();
            if (adresse.Length < EmailLongueurMin || adresse.Length > EmailLongueurMax)
            {
                return false;
            }
            var arobase = adresse.IndexOf('@');
            if (arobase <= 0 || arobase != adresse.LastIndexOf('@') || arobase == adresse.Length - 1)
            {
                return false;
            }
            var domaine = adresse.Substring(arobase + 1);
            // Only the first dot of the domain is checked: it must be neither first nor last.
            // "a@.c" and "a@bc." fail.
            var point = domaine.IndexOf('.');
            if (point <= 0 || point == domaine.Length - 1)
            {
                return false;
            }
            for (var i = 0; i < adresse.Length; i++)
            {
                if (char.IsWhiteSpace(adresse[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Vrai quand le mot de passe compte entre les bornes de caracteres (une paire de
        /// substitution compte pour un) et porte au moins une lettre et un chiffre.
        /// </summary>
        public static bool MotDePasseConforme(string motDePasse)
        {
            if (string.IsNullOrEmpty(motDePasse))
            {
                return false;
            }
            var longueur = 0;
            var aUneLettre = false;
            var aUnChiffre = false;
            // Counts characters rather than UTF-16 units: a surrogate pair is tested as one
            // character and then skipped by the extra i++ below. For example, nine ASCII letters
            // and digits plus one emoji take 11 units but count as 10, so they reach the minimum
            // of 10.
            for (var i = 0; i < motDePasse.Length; i++)
            {
                longueur++;
                // Stops as soon as the count passes 128, so a very long paste is never scanned to
                // its end. Counting 129 characters is enough to refuse.
                if (longueur > MotDePasseLongueurMax)
                {
                    return false;
                }
                // Letter and digit are exclusive here: a character tested as a letter is never
                // also tested as a digit. Only the presence of at least one of each matters.
                if (EstUneLettreAu(motDePasse, i))
                {
                    aUneLettre = true;
                }
                else if (EstUnChiffreAu(motDePasse, i))
                {
                    aUnChiffre = true;
                }
                // Runs after the letter and digit tests so those tests see the whole pair at i.
                // The skip must stay last, or the low half would be counted and classified on its
                // own.
                if (PaireDeSubstitutionA(motDePasse, i))
                {
                    i++;
                }
            }
            return longueur >= MotDePasseLongueurMin && aUneLettre && aUnChiffre;
        }

        /// <summary>Vrai quand une paire de substitution commence a cet index.</summary>
        public static bool PaireDeSubstitutionA(string valeur, int index)
        {
            return !string.IsNullOrEmpty(valeur)
                && index >= 0
                && index + 1 < valeur.Length
                && char.IsHighSurrogate(valeur[index])
                && char.IsLowSurrogate(valeur[index + 1]);
        }

        /// <summary>
        /// For a surrogate pair starting at index, this classifies the full code point through
        /// char.IsLetter(string, int). Otherwise it tests the single unit. Index must be within the
        /// string, because the non-pair branch indexes directly.
        /// </summary>
        public static bool EstUneLettreAu(string valeur, int index)
        {
            return PaireDeSubstitutionA(valeur, index)
                ? char.IsLetter(valeur, index)
                : char.IsLetter(valeur[index]);
        }

        /// <summary>
        /// Same rule as EstUneLettreAu, for digits: a pair is judged as one code point, and a lone
        /// unit on its own.
        /// </summary>
        public static bool EstUnChiffreAu(string valeur, int index)
        {
            return PaireDeSubstitutionA(valeur, index)
                ? char.IsDigit(valeur, index)
                : char.IsDigit(valeur[index]);
        }

        public static bool ContientUnRetourALaLigne(string saisie)
        {
            return saisie != null && (saisie.IndexOf('\n') >= 0 || saisie.IndexOf('\r') >= 0);
        }

        /// <summary>Le jugement local d'un mot de passe nouveau, avant tout envoi.</summary>
        public static Motif JugerUnNouveauMotDePasse(string motDePasse)
        {
            // A line break is checked before strength, so a pasted password containing one gets
            // the paste message even if it would also be too weak.
            if (ContientUnRetourALaLigne(motDePasse))
            {
                return Motif.MotDePasseAvecRetourALaLigne;
            }
            if (!MotDePasseConforme(motDePasse))
            {
                return Motif.MotDePasseTropFaible;
            }
            return Motif.Ok;
        }

        public static bool RefusDUnCollage(Resultat resultat, string motDePasseSaisi)
        {
            return RefusDUnCollage(resultat, ContientUnRetourALaLigne(motDePasseSaisi));
        }

        /// <summary>
        /// Vrai quand un refus d'identifiants tombe sur une saisie qui portait un retour a la
        /// ligne : le collage en est la cause probable.
        /// </summary>
        public static bool RefusDUnCollage(Resultat resultat, bool saisieAvecRetour)
        {
            // Only a failed result counts, and only when the typed entry contained a line break.
            // Any other refusal keeps its own message.
            if (resultat.Reussi || !saisieAvecRetour)
            {
                return false;
            }
            // Both the mapped reason and the raw server codes are accepted, so this still works
            // when the reason was mapped differently.
            return resultat.motif == Motif.IdentifiantsRefuses
                || string.Equals(resultat.CodeServeur, "invalid_credentials", StringComparison.Ordinal)
                || string.Equals(resultat.CodeServeur, "reauthentication_required", StringComparison.Ordinal);
        }

        public static string PhraseDuCollage(string langue)
        {
            return UI2Strings.Resolve(TermeDuCollage, langue,
                "Password refused: it contains a line break. Check what you pasted.");
        }

        /// <summary>
        /// Le jugement local d'une saisie identifiant + mot de passe. Un identifiant qui porte
        /// une arobase doit etre une adresse plausible meme quand l'adresse n'est pas exigee.
        /// </summary>
        public static Motif ValiderLaSaisie(string identifiant, string motDePasse, bool exigerUnEmail)
        {
            // A required address must be plausible. Blank input is always EmailInvalide, even when
            // no address is required.
            if (string.IsNullOrWhiteSpace(identifiant) || (exigerUnEmail && !EmailPlausible(identifiant)))
            {
                return Motif.EmailInvalide;
            }
            // A plain login name without '@' is accepted as it is. As soon as it contains '@' it
            // must be a plausible address: "bob" passes this step, "bob@" does not.
            if (!exigerUnEmail && identifiant.Trim().IndexOf('@') >= 0 && !EmailPlausible(identifiant))
            {
                return Motif.EmailInvalide;
            }
            if (!MotDePasseConforme(motDePasse))
            {
                return Motif.MotDePasseTropFaible;
            }
            return Motif.Ok;
        }

        public static event Action EtatChange;

        public static void SignalerUnChangement()
        {
            // The delegate is read once into a local, so an unsubscribe between the null test and
            // the call cannot cause a null call.
            var avis = EtatChange;
            if (avis == null)
            {
                return;
            }
            // A failing subscriber is caught and only its exception type is logged, so the caller
            // of this signal never sees the exception. Subscribers after it in the list are not
            // called.
            try
            {
                avis();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[BBBUI2] UI2_AUTH_GESTE resynchronisation=echec type=" + e.GetType().Name);
            }
        }

        /// <summary>
        /// Clears static state kept across calls: the subscribers and both once-only report sets.
        /// Without it, one test's reports would silence the next.
        /// </summary>
        public static void ResetForTests()
        {
            EtatChange = null;
            mentionsSignalees.Clear();
            lignesManquantes.Clear();
        }

        public struct Resultat
        {
            public bool Reussi;
            public Motif motif;
            public int Secondes;
            public string CodeServeur;

            /// <summary>Le defi rendu par une demande de code, jamais serialise.</summary>
            [NonSerialized] public UI2Auth.DefiDeCodePublic DefiDuDemandeur;

            public static Resultat Ok()
            {
                return new Resultat { Reussi = true, motif = Motif.Ok };
            }

            /// <summary>
            /// Negative seconds are clamped to 0, and a null server code becomes empty, so readers
            /// can compare without null tests.
            /// </summary>
            public static Resultat Refus(Motif motif, int secondes, string codeServeur)
            {
                return new Resultat
                {
                    Reussi = false,
                    motif = motif,
                    Secondes = Mathf.Max(0, secondes),
                    CodeServeur = codeServeur ?? string.Empty,
                };
            }
        }

        /// <summary>
        /// Le defi d'une demande de code publique : lie a son parcours et a son adresse,
        /// vide une fois consomme.
        /// </summary>
        public sealed class DefiDeCodePublic
        {
            /// <summary>
            /// Flow and address are fixed at creation. Only the value can be cleared, and clearing
            /// cannot be undone.
            /// </summary>
            private readonly Parcours parcours;
            private readonly string adresse;
            private string valeur;
            private bool vivant = true;

            internal DefiDeCodePublic(Parcours parcours, string adresse, string valeur)
            {
                this.parcours = parcours;
                this.adresse = (adresse ?? string.Empty).Trim();
                this.valeur = valeur ?? string.Empty;
            }

            public bool Vivant
            {
                get { return vivant; }
            }

            public bool EstPour(Parcours attendu, string adresseAttendue)
            {
                // A challenge never matches a flow that requires a session, even if it was created
                // for one, and never matches after Vider.
                if (vivant && ParcoursPublic(attendu) && parcours == attendu)
                {
                    return string.Equals(adresse, (adresseAttendue ?? string.Empty).Trim(), StringComparison.Ordinal);
                }
                return false;
            }

            internal string Valeur
            {
                // Once cleared, the value reads as empty, even if a reference to the challenge is
                // still held.
                get { return vivant ? valeur : string.Empty; }
            }

            public void Vider()
            {
                vivant = false;
                valeur = string.Empty;
            }
        }

        /// <summary>L'etat affiche d'une plaque sociale.</summary>
        public struct EtatDePlaqueSociale
        {
            public string fournisseur;
            public string capacite;
            public bool aSaPropreMention;
            public bool fermee;
            public string raison;
        }

        /// <summary>Les parcours par code.</summary>
        public enum Parcours
        {
            /// <summary>Verification d'adresse : le code est celui d'une adresse deja posee.</summary>
            VerificationAdresse,
            /// <summary>Mot de passe oublie : le code arrive avec un mot de passe nouveau.</summary>
            MotDePasseOublie,
            /// <summary>Connexion sans mot de passe : le code ouvre une session.</summary>
            ConnexionParCode,
            /// <summary>Liaison d'adresse sur le compte courant.</summary>
            LiaisonAdresse,
        }

        /// <summary>La forme de la confirmation d'un parcours.</summary>
        public enum FormeDeConfirmation
        {
            AucuneRoute,
            CodeSeul,
            AdresseCodeNouveauMotDePasse,
            /// <summary>Code + mot de passe + cession du porteur.</summary>
            AdresseCodeMotDePasseEtCession,
            /// <summary>Adresse + code, pour une session neuve.</summary>
            AdresseCode,
        }

        /// <summary>Ce que la confirmation fait au compte — ce que l'ecran nomme avant l'envoi.</summary>
        public enum EffetDeConfirmation
        {
            Aucun,
            /// <summary>Verification d'adresse : nourrit la session ouverte.</summary>
            NourritLaSessionCourante,
            /// <summary>Reinitialisation : revoque les sessions.</summary>
            RevoqueLesSessions,
            /// <summary>Liaison : la session se remplace.</summary>
            RemplaceLaSession,
            /// <summary>Connexion par code : ouvre une session nouvelle.</summary>
            OuvreUneSession,
        }

        /// <summary>Les motifs prononcables d'un resultat.</summary>
        public enum Motif
        {
            Ok,
            IdentifiantsRefuses,
            CompteVerrouille,
            CompteSanctionne,
            ServeurInjoignable,
            PasDeReseau,
            MotDePasseTropFaible,
            EmailInvalide,
            EmailDejaPris,
            DejaLie,
            TropDeCreations,
            Inattendu,
            HorsLigne,
            TropDeConnexions,
            TropDeLiaisons,
            DeconnexionIncomplete,
            DeconnexionSansServeur,
            CodeRefuse,
            CodeExpire,
            ServiceEmailFerme,
            AdresseAbsente,
            TropDeDemandesDeCode,
            ChoixNonReconnu,
            SessionExpiree,
            ParcoursPasEncoreOuvert,
            InviteIntrouvable,
            GesteACroiseUnAutre,
            ClientAMettreAJour,
            DemandeRemplacee,
            AdresseTenueSansVerification,
            DeconnexionSansAutreMoyen,
            PreuveDAppareilIndisponible,
            MotDePasseNonEnregistre,
            MotDePasseEnDoute,
            MotDePasseAvecRetourALaLigne,
            LiaisonSuspendueApresReprise,
            IdentiteMiseDeCoteImpossible,
        }

        /// <summary>La longueur du code attendu pour un parcours donne.</summary>
        public static int LongueurDuParcours(Parcours parcours)
        {
            // All four flows expect 8 digits; an undeclared flow gives 0, which NormaliserLeCode
            // refuses.
            switch (parcours)
            {
                case Parcours.VerificationAdresse:
                case Parcours.MotDePasseOublie:
                case Parcours.ConnexionParCode:
                case Parcours.LiaisonAdresse:
                    return 8;
                default:
                    return NonDeclare("LongueurDuParcours", parcours, 0);
            }
        }

        /// <summary>
        /// Un parcours absent d'une table : sa ligne manquante est nommee une fois et la valeur
        /// prudente est rendue.
        /// </summary>
        public static T NonDeclare<T>(string table, Parcours parcours, T valeurFermee)
        {
            // The first warning for a table and flow pair is logged; later misses return the
            // closed value silently. The closed value is chosen per table, and for
            // ParcoursExigeUnPorteur it is true, so an unknown flow requires a session.
            var cle = table + "|" + parcours;
            if (lignesManquantes.Add(cle))
            {
                Debug.LogWarning("[BBBUI2] " + ParcoursNonDeclareTag + " table=" + table
                    + " parcours=" + parcours + " consequence=valeur-fermee");
            }
            return valeurFermee;
        }

        /// <summary>Les lignes manquantes vues.</summary>
        public static string[] LignesManquantes
        {
            get
            {
                // A copy is returned, so callers cannot change the set; the order of the HashSet
                // is not guaranteed.
                var tableau = new string[lignesManquantes.Count];
                lignesManquantes.CopyTo(tableau);
                return tableau;
            }
        }

        public static string CapaciteDuParcours(Parcours parcours)
        {
            switch (parcours)
            {
                case Parcours.VerificationAdresse:
                    return CapaciteVerificationEmail;
                case Parcours.MotDePasseOublie:
                    return CapaciteMotDePasseOublie;
                case Parcours.ConnexionParCode:
                    return CapaciteCodeDeConnexion;
                case Parcours.LiaisonAdresse:
                    // This capability is spelled here instead of through a named constant like the
                    // other three.
                    return "account_link";
                default:
                    return NonDeclare("CapaciteDuParcours", parcours, string.Empty);
            }
        }

        /// <summary>
        /// Vrai quand un refus 410 peut etre dit comme une expiration du code pour ce parcours.
        /// </summary>
        public static bool ExpirationDicible(Parcours parcours)
        {
            switch (parcours)
            {
                case Parcours.VerificationAdresse:
                    return true;
                case Parcours.MotDePasseOublie:
                    return false;
                case Parcours.ConnexionParCode:
                    return false;
                case Parcours.LiaisonAdresse:
                    return true;
                default:
                    return NonDeclare("ExpirationDicible", parcours, false);
            }
        }

        /// <summary>Vrai quand le parcours se joue sans session.</summary>
        public static bool ParcoursPublic(Parcours parcours)
        {
            switch (parcours)
            {
                case Parcours.VerificationAdresse:
                    return false;
                case Parcours.MotDePasseOublie:
                    return true;
                case Parcours.ConnexionParCode:
                    return true;
                case Parcours.LiaisonAdresse:
                    return false;
                default:
                    return NonDeclare("ParcoursPublic", parcours, false);
            }
        }

        /// <summary>Vrai quand la demande doit porter l'adresse.</summary>
        public static bool DemandePorteLAdresse(Parcours parcours)
        {
            switch (parcours)
            {
                case Parcours.VerificationAdresse:
                    return false;
                case Parcours.MotDePasseOublie:
                    return true;
                case Parcours.ConnexionParCode:
                    return true;
                case Parcours.LiaisonAdresse:
                    return true;
                default:
                    return NonDeclare("DemandePorteLAdresse", parcours, false);
            }
        }

        /// <summary>Vrai quand la demande n'aboutit que si une session est deja ouverte.</summary>
        public static bool ParcoursExigeUnPorteur(Parcours parcours)
        {
            switch (parcours)
            {
                case Parcours.VerificationAdresse:
                    return false;
                case Parcours.MotDePasseOublie:
                    return false;
                case Parcours.ConnexionParCode:
                    return false;
                case Parcours.LiaisonAdresse:
                    return true;
                default:
                    return NonDeclare("ParcoursExigeUnPorteur", parcours, true);
            }
        }

        /// <summary>Vrai quand la confirmation porte la clef de la demande.</summary>
        public static bool ConfirmationExigeUneClef(Parcours parcours)
        {
            switch (parcours)
            {
                case Parcours.VerificationAdresse:
                    return false;
                case Parcours.MotDePasseOublie:
                    return false;
                case Parcours.ConnexionParCode:
                    return false;
                case Parcours.LiaisonAdresse:
                    return true;
                default:
                    return NonDeclare("ConfirmationExigeUneClef", parcours, false);
            }
        }

        /// <summary>
        /// Vrai quand un refus de session a la confirmation doit faire reprendre la session.
        /// </summary>
        public static bool ReprendLaSessionSurUnRefusDeSocle(Parcours parcours)
        {
            switch (parcours)
            {
                case Parcours.VerificationAdresse:
                    return false;
                case Parcours.MotDePasseOublie:
                    return false;
                case Parcours.ConnexionParCode:
                    return false;
                case Parcours.LiaisonAdresse:
                    return true;
                default:
                    return NonDeclare("ReprendLaSessionSurUnRefusDeSocle", parcours, false);
            }
        }

        /// <summary>La forme de la confirmation du parcours, dans le vocabulaire de l'ecran.</summary>
        public static FormeDeConfirmation FormeDeLaConfirmation(Parcours parcours)
        {
            switch (parcours)
            {
                case Parcours.VerificationAdresse:
                    return FormeDeConfirmation.CodeSeul;
                case Parcours.MotDePasseOublie:
                    return FormeDeConfirmation.AdresseCodeNouveauMotDePasse;
                case Parcours.ConnexionParCode:
                    return FormeDeConfirmation.AdresseCode;
                case Parcours.LiaisonAdresse:
                    return FormeDeConfirmation.AdresseCodeMotDePasseEtCession;
                default:
                    return NonDeclare("FormeDeLaConfirmation", parcours, FormeDeConfirmation.AucuneRoute);
            }
        }

        /// <summary>L'effet que la confirmation fait au compte — ce que l'ecran nomme avant l'envoi.</summary>
        public static EffetDeConfirmation EffetDeLaConfirmation(Parcours parcours)
        {
            switch (parcours)
            {
                case Parcours.VerificationAdresse:
                    return EffetDeConfirmation.NourritLaSessionCourante;
                case Parcours.MotDePasseOublie:
                    return EffetDeConfirmation.RevoqueLesSessions;
                case Parcours.ConnexionParCode:
                    return EffetDeConfirmation.OuvreUneSession;
                case Parcours.LiaisonAdresse:
                    return EffetDeConfirmation.RemplaceLaSession;
                default:
                    return NonDeclare("EffetDeLaConfirmation", parcours, EffetDeConfirmation.Aucun);
            }
        }

        /// <summary>
        /// Vrai quand la confirmation porte un mot de passe que l'utilisateur choisit a l'ecran.
        /// </summary>
        public static bool ConfirmationExigeUnMotDePasse(Parcours parcours)
        {
            switch (parcours)
            {
                case Parcours.VerificationAdresse:
                    return false;
                case Parcours.MotDePasseOublie:
                    return true;
                case Parcours.ConnexionParCode:
                    return false;
                case Parcours.LiaisonAdresse:
                    return false;
                default:
                    return NonDeclare("ConfirmationExigeUnMotDePasse", parcours, false);
            }
        }

        /// <summary>
        /// Le code accepte avec ou sans separateurs — jamais un chiffre ajoute ou retire, jamais
        /// un caractere etranger. Vrai quand la saisie porte exactement
        /// <paramref name="longueur"/> chiffres.
        /// </summary>
        public static bool NormaliserLeCode(string saisie, int longueur, out string normalise)
        {
            // The out value is empty on every refusal, so a caller that ignores the return value
            // never sends a partial code.
            normalise = string.Empty;
            if (string.IsNullOrEmpty(saisie) || longueur <= 0)
            {
                return false;
            }
            var chiffres = new System.Text.StringBuilder(longueur);
            for (var i = 0; i < saisie.Length; i++)
            {
                var caractere = saisie[i];
                // Only ASCII '0'-'9' count as digits. Digits from other scripts are neither digits
                // nor separators here, so they refuse the whole entry.
                if (caractere >= '0' && caractere <= '9')
                {
                    // Refuses on the first digit beyond the expected length instead of truncating.
                    // With a length of 8, "1234-5678" gives "12345678", while "123456789" is
                    // refused when its ninth digit arrives.
                    if (chiffres.Length >= longueur)
                    {
                        return false;
                    }
                    chiffres.Append(caractere);
                }
                else if (!EstUnSeparateurDeCode(caractere))
                {
                    return false;
                }
            }
            // Too few digits is refused too, so the code is never padded. "1234 567" is refused
            // for a length of 8.
            if (chiffres.Length != longueur)
            {
                return false;
            }
            normalise = chiffres.ToString();
            return true;
        }

        /// <summary>
        /// Les caracteres qu'un courriel insere au recopiage et que l'accueil pardonne : blancs,
        /// tirets (normal, insecable, figure, demi-cadratin, cadratin, moins), le point et le
        /// souligne. Jamais une lettre.
        /// </summary>
        public static bool EstUnSeparateurDeCode(char c)
        {
            // The dashes are compared one by one, so any other dash-like character refuses the
            // code. Letters are never separators, so a typed O or l is not read as a digit.
            return char.IsWhiteSpace(c)
                || c == '-' || c == '‐' || c == '\u2011' || c == '‒' || c == '–' || c == '—' || c == '−'
                || c == '.' || c == '_';
        }

        /// <summary>
        /// The code-flow reading of a refusal. Its order differs from Interpreter on purpose: 503
        /// or email_service_unavailable is named before any generic 5xx, and a session refusal
        /// becomes SessionExpiree here, where Interpreter gives IdentifiantsRefuses.
        /// </summary>
        public static Motif InterpreterUnCode(Parcours parcours, long statut, string codeServeur,
                                              bool erreurDeTransport, bool reseauJoignable)
        {
            var code = codeServeur == null ? string.Empty : codeServeur.Trim();

            // A missing HTTP status (0 or less) is treated like a transport error. The network
            // reachability flag alone decides between a server fault and no network.
            if (erreurDeTransport || statut <= 0)
            {
                return reseauJoignable ? Motif.ServeurInjoignable : Motif.PasDeReseau;
            }
            if (string.Equals(code, "email_service_unavailable", StringComparison.Ordinal)
                || statut == 503)
            {
                return Motif.ServiceEmailFerme;
            }
            if (string.Equals(code, "account_email_missing", StringComparison.Ordinal))
            {
                return Motif.AdresseAbsente;
            }
            if (EstUnRefusDeSession(code))
            {
                return Motif.SessionExpiree;
            }
            if (string.Equals(code, "weak_password", StringComparison.Ordinal))
            {
                return Motif.MotDePasseTropFaible;
            }
            if (string.Equals(code, "invalid_email", StringComparison.Ordinal)
                || string.Equals(code, "invalid_identifier", StringComparison.Ordinal))
            {
                return Motif.EmailInvalide;
            }

            // Named server codes are checked before bare statuses. A 410, 401 or 422 that carries
            // one of these codes keeps its specific reason instead of becoming CodeRefuse.
            switch (code)
            {
                case "email_link_not_pending":
                    return Motif.DemandeRemplacee;
                case "email_held_unverified":
                    return Motif.AdresseTenueSansVerification;
                case "account_already_linked":
                    return Motif.DejaLie;
                case "email_already_taken":
                case "email_already_registered":
                    return Motif.EmailDejaPris;
                case "invalid_idempotency_key":
                case "idempotency_conflict":
                    return Motif.GesteACroiseUnAutre;
                case "unsupported_auth_provider":
                    return Motif.ClientAMettreAJour;
                case "link_recent_grace":
                    return Motif.LiaisonSuspendueApresReprise;
            }

            // A 410 becomes CodeExpire only for VerificationAdresse and LiaisonAdresse; for the
            // other flows it is reported as CodeRefuse.
            if (statut == 410)
            {
                // La 410 ne se dit comme une expiration que la ou le parcours sait le dire.
                return ExpirationDicible(parcours) ? Motif.CodeExpire : Motif.CodeRefuse;
            }
            if (statut == 401)
            {
                return Motif.CodeRefuse;
            }
            if (statut == 422)
            {
                return Motif.CodeRefuse;
            }
            if (statut == 429)
            {
                return Motif.TropDeDemandesDeCode;
            }
            // 404 and 405 are read as a flow the server does not offer yet, not as an unexpected
            // error.
            if (statut == 404 || statut == 405)
            {
                return Motif.ParcoursPasEncoreOuvert;
            }
            // Anything left falls back to the general reading. Transport is passed as false
            // because it was already handled above.
            return Interpreter(statut, code, false, reseauJoignable);
        }

        /// <summary>
        /// Creation reuses the general reading, but a lock (auth_rate_limit or a bare 429) is said
        /// as too many creations.
        /// </summary>
        public static Motif InterpreterUneCreation(long statut, string codeServeur,
                                                   bool erreurDeTransport, bool reseauJoignable)
        {
            var motif = Interpreter(statut, codeServeur, erreurDeTransport, reseauJoignable);
            return motif == Motif.CompteVerrouille ? Motif.TropDeCreations : motif;
        }

        /// <summary>
        /// La reconnexion d'un invite : un verrou se dit « trop de connexions » et un refus
        /// d'identifiants se dit « invite introuvable ».
        /// </summary>
        public static Motif InterpreterUneReconnexion(long statut, string codeServeur,
                                                      bool erreurDeTransport, bool reseauJoignable)
        {
            // Guest reconnection renames two general readings: a lock means too many connections,
            // and refused credentials mean the guest was not found.
            var motif = Interpreter(statut, codeServeur, erreurDeTransport, reseauJoignable);
            if (motif == Motif.CompteVerrouille)
            {
                return Motif.TropDeConnexions;
            }
            if (motif == Motif.IdentifiantsRefuses)
            {
                return Motif.InviteIntrouvable;
            }
            return motif;
        }

        /// <summary>
        /// The general reading of a refusal. Order matters: transport, then any 5xx, then session
        /// refusals, then named codes, and only then bare statuses. A named code therefore always
        /// beats its status, and a 5xx is never read by its code.
        /// </summary>
        public static Motif Interpreter(long statut, string codeServeur, bool erreurDeTransport, bool reseauJoignable)
        {
            var code = codeServeur == null ? string.Empty : codeServeur.Trim();

            // Pas d'HTTP du tout : on ne sait pas si le serveur nous a entendus.
            if (erreurDeTransport || statut <= 0)
            {
                return reseauJoignable ? Motif.ServeurInjoignable : Motif.PasDeReseau;
            }

            // Every 5xx, including 503, is read as ServeurInjoignable here, whatever code it
            // carries.
            if (statut >= 500)
            {
                return Motif.ServeurInjoignable;
            }

            // All three session rejections are said as refused credentials in this general
            // reading.
            if (EstUnRefusDeSession(code))
            {
                return Motif.IdentifiantsRefuses;
            }

            switch (code)
            {
                case "invalid_credentials":
                    return Motif.IdentifiantsRefuses;
                case "account_banned":
                case "account_suspended":
                    return Motif.CompteSanctionne;
                case "weak_password":
                    return Motif.MotDePasseTropFaible;
                case "invalid_email":
                case "invalid_identifier":
                    return Motif.EmailInvalide;
                case "email_already_taken":
                case "email_already_registered":
                    return Motif.EmailDejaPris;
                case "account_already_linked":
                    return Motif.DejaLie;
                case "invalid_onboarding_decision":
                    return Motif.ChoixNonReconnu;
                case "auth_rate_limit":
                    return Motif.CompteVerrouille;
                case "guest_creation_rate_limit":
                    return Motif.TropDeCreations;
                case "invalid_idempotency_key":
                case "idempotency_conflict":
                    return Motif.GesteACroiseUnAutre;
                case "unsupported_auth_provider":
                    return Motif.ClientAMettreAJour;
                case "link_recent_grace":
                    return Motif.LiaisonSuspendueApresReprise;
            }

            // Statut nu sans titre : repli sur le statut.
            if (statut == 401)
            {
                return Motif.IdentifiantsRefuses;
            }
            if (statut == 403)
            {
                return Motif.CompteSanctionne;
            }
            if (statut == 429)
            {
                return Motif.CompteVerrouille;
            }

            return Motif.Inattendu;
        }

        /// <summary>Les trois rejets de session que le serveur peut rendre.</summary>
        public static bool EstUnRefusDeSession(string codeServeur)
        {
            // Codes are trimmed and compared ordinally, so case matters; null counts as no code.
            var code = codeServeur == null ? string.Empty : codeServeur.Trim();
            return string.Equals(code, "bearer_token_required", StringComparison.Ordinal)
                || string.Equals(code, "auth_session_invalid", StringComparison.Ordinal)
                || string.Equals(code, "guest_device_token_invalid", StringComparison.Ordinal);
        }

        /// <summary>Le terme brut d'un motif.</summary>
        public static string TermeDuMotif(Motif motif)
        {
            switch (motif)
            {
                case Motif.IdentifiantsRefuses:
                    return "ui2_auth_echec_identifiants";
                case Motif.CompteVerrouille:
                    return "ui2_auth_echec_verrou";
                case Motif.CompteSanctionne:
                    return "ui2_auth_echec_sanction";
                case Motif.ServeurInjoignable:
                    return "ui2_auth_echec_serveur";
                case Motif.PasDeReseau:
                    return "ui2_auth_echec_reseau";
                case Motif.MotDePasseTropFaible:
                    return "ui2_auth_echec_mot_de_passe";
                case Motif.EmailInvalide:
                    return "ui2_auth_echec_email";
                case Motif.EmailDejaPris:
                    return "ui2_auth_echec_email_pris";
                case Motif.DejaLie:
                    return "ui2_auth_echec_deja_lie";
                case Motif.TropDeCreations:
                    return "ui2_auth_echec_trop_de_creations";
                case Motif.TropDeConnexions:
                    return "ui2_auth_echec_trop_de_connexions";
                case Motif.TropDeLiaisons:
                    return "ui2_auth_echec_trop_de_liaisons";
                case Motif.DeconnexionIncomplete:
                    return "ui2_auth_echec_deconnexion_locale";
                case Motif.DeconnexionSansServeur:
                    return "ui2_auth_echec_deconnexion_serveur";
                case Motif.HorsLigne:
                    return "ui2_auth_echec_hors_ligne";
                case Motif.CodeRefuse:
                    return "ui2_auth_echec_code_refuse";
                case Motif.CodeExpire:
                    return "ui2_auth_echec_code_expire";
                case Motif.ServiceEmailFerme:
                    return "ui2_auth_echec_service_email";
                case Motif.AdresseAbsente:
                    return "ui2_auth_echec_adresse_absente";
                case Motif.TropDeDemandesDeCode:
                    return "ui2_auth_echec_trop_de_demandes";
                case Motif.ChoixNonReconnu:
                    return "ui2_auth_echec_choix_non_reconnu";
                case Motif.SessionExpiree:
                    return "ui2_auth_echec_session_expiree";
                case Motif.ParcoursPasEncoreOuvert:
                    return "ui2_auth_echec_parcours_ferme";
                case Motif.InviteIntrouvable:
                    return "ui2_auth_echec_invite_introuvable";
                case Motif.GesteACroiseUnAutre:
                    return "ui2_auth_echec_geste_croise";
                case Motif.ClientAMettreAJour:
                    return "ui2_auth_echec_client_perime";
                case Motif.DemandeRemplacee:
                    return "ui2_auth_echec_demande_remplacee";
                case Motif.AdresseTenueSansVerification:
                    return "ui2_auth_echec_adresse_tenue";
                case Motif.DeconnexionSansAutreMoyen:
                    return "ui2_auth_echec_deconnexion_seul_moyen";
                case Motif.PreuveDAppareilIndisponible:
                    return "ui2_auth_echec_preuve_appareil";
                case Motif.MotDePasseNonEnregistre:
                    return "ui2_auth_echec_mot_de_passe_non_enregistre";
                case Motif.MotDePasseEnDoute:
                    return "ui2_auth_echec_mot_de_passe_en_doute";
                case Motif.MotDePasseAvecRetourALaLigne:
                    return "ui2_auth_echec_mot_de_passe_retour";
                case Motif.LiaisonSuspendueApresReprise:
                    return TermeLiaisonSuspendue;
                case Motif.IdentiteMiseDeCoteImpossible:
                    return "ui2_auth_echec_identite_tenue";
                default:
                    return "ui2_auth_echec_inattendu";
            }
        }

        /// <summary>
        /// La phrase, dans la langue courante. Une liaison suspendue sans delai connu
        /// (<c>secondes</c> ≤ 0) prend le terme sans delai.
        /// </summary>
        public static string Phrase(Motif motif, int secondes, string langue)
        {
            // A suspended link with no known delay (0 or less seconds) takes its own term, so it
            // never shows "a moment" inside a sentence meant for a real delay.
            var terme = (motif == Motif.LiaisonSuspendueApresReprise && secondes <= 0)
                ? TermeLiaisonSuspendueSansDelai
                : TermeDuMotif(motif);
            // The empty fallback means a term missing from the tables shows as an empty phrase,
            // not as the raw term.
            var phrase = UI2Strings.Resolve(terme, langue, string.Empty);
            // Only phrases containing the {0} placeholder are formatted. Others are returned
            // untouched, so braces in a phrase without a placeholder are never passed to
            // string.Format.
            if (phrase.IndexOf("{0}", StringComparison.Ordinal) < 0)
            {
                return phrase;
            }
            return string.Format(phrase, Delai(secondes, langue));
        }

        /// <summary>Le delai dans la langue courante.</summary>
        public static string Delai(int secondes, string langue)
        {
            // Zero or negative seconds are said as a short unspecified wait rather than "0 s".
            if (secondes <= 0)
            {
                return UI2Strings.Resolve("ui2_auth_delai_bref", langue, "a moment");
            }
            // Under 90 seconds the delay stays in seconds: 89 gives "89 s". From 90 on it is in
            // minutes: 90 gives 2 min, since 1.5 rounds up.
            if (secondes < 90)
            {
                return string.Format(
                    UI2Strings.Resolve("ui2_auth_delai_secondes", langue, "{0} s"),
                    secondes);
            }
            // Arrondi vers le haut : 660 s sont 11 minutes.
            var minutes = Mathf.CeilToInt(secondes / 60f);
            return string.Format(
                UI2Strings.Resolve("ui2_auth_delai_minutes", langue, "{0} min"),
                minutes);
        }

        private static UI2BackendClient Client
        {
            get { return UI2BackendClient.Courant; }
        }

        /// <summary>Une session serveur est tenue.</summary>
        public static bool SessionVivante
        {
            get
            {
                var client = Client;
                return client != null && client.SessionVivante;
            }
        }

        /// <summary>Compte invite, d'apres le type rendu par le serveur.</summary>
        public static bool EstInvite
        {
            get
            {
                var client = Client;
                // Compares the account type with "guest" ordinally and only while a session is
                // alive, so a stale type after the session ends is never read as guest.
                return client != null && client.SessionVivante && client.TypeDeCompte == "guest";
            }
        }

        /// <summary>Sanction posee par le serveur.</summary>
        public static bool CompteSanctionne
        {
            get
            {
                var client = Client;
                return client != null && client.CompteSanctionne;
            }
        }

        public static bool Connexion(string identifiant, string motDePasse, Action<Resultat> fini)
        {
            return Lancer(fini, client => client.Connexion(identifiant, motDePasse, fini));
        }

        public static bool Invite(Action<Resultat> fini)
        {
            return Lancer(fini, client => client.Invite(fini));
        }

        /// <summary>
        /// Recree un invite : d'abord oublier l'identite invitee locale, ensuite seulement
        /// creer une invite neuve. Si l'oubli echoue, rien n'est cree.
        /// </summary>
        public static bool RecreerUnInvite(Action<Resultat> fini)
        {
            // Order is part of the rule: the local guest identity is forgotten first, and a new
            // guest is created only after that succeeds. If forgetting fails, the callback gets a
            // HorsLigne refusal whose code carries the cause, and no request is sent.
            string cause;
            if (!UI2CompteAppareil.OublierLIdentiteInvitee(out cause))
            {
                Debug.LogWarning("[BBBUI2] UI2_AUTH_GESTE geste=recreer-invite oubli=echec cause="
                    + cause + " consequence=aucune-recreation");
                if (fini != null)
                {
                    fini(Resultat.Refus(Motif.HorsLigne, 0, "guest-forget-failed:" + cause));
                }
                return false;
            }
            Debug.Log("[BBBUI2] UI2_AUTH_GESTE geste=recreer-invite oubli=ok");
            // Goes through Invite, so a missing backend client is still reported through Lancer
            // after the forget step has already succeeded.
            return Invite(fini);
        }

        public static bool DemanderLeCodeDeLiaison(UI2PorteurDeLiaison porteur, Action<Resultat> fini)
        {
            return Lancer(fini, client => client.DemanderLeCodeDeLiaison(porteur, fini));
        }

        /// <summary>Pose une adresse sur le compte courant par adresse + mot de passe.</summary>
        public static bool PoserUneAdresse(string email, string motDePasse, Action<Resultat> fini)
        {
            return Lancer(fini, client => client.PoserUneAdresse(email, motDePasse, fini));
        }

        public static bool ConfirmerLaLiaison(UI2PorteurDeLiaison porteur, string code, Action<Resultat> fini)
        {
            return Lancer(fini, client => client.ConfirmerLaLiaison(porteur, code, fini));
        }

        public static bool Deconnexion(Action<Resultat> fini)
        {
            return Lancer(fini, client => client.Deconnexion(fini));
        }

        /// <summary>La preuve par l'appareil, servie par le client backend.</summary>
        public static bool PreuveDeLAppareilDisponible
        {
            get
            {
                var client = Client;
                return client != null && client.PreuveDeLAppareilDisponible;
            }
        }

        /// <summary>Le meme verdict que celui du client backend.</summary>
        public static bool CompteDAppareilSansAutreMoyen
        {
            get
            {
                var client = Client;
                return client != null && client.CompteDAppareilSansAutreMoyen;
            }
        }

        /// <summary>Les moyens de revenir du compte courant, rendus par le client backend.</summary>
        public static UI2BackendClient.MoyensDeRevenir MoyensDeRevenir
        {
            get
            {
                var client = Client;
                // Without a client, the backend client's own no-client value is returned, so
                // callers always get a value and never a null.
                return client != null
                    ? client.MoyensDuCompteAffiche
                    : UI2BackendClient.MoyensSansClient();
            }
        }

        public static bool MotDePasseConnu
        {
            get
            {
                // Reads through MoyensDeRevenir, so it also works without a client.
                return MoyensDeRevenir.MotDePasseConnu;
            }
        }

        public static bool ChangementDeMotDePasseEnDoute
        {
            get
            {
                var client = Client;
                return client != null && client.ChangementDeMotDePasseEnDoute;
            }
        }

        public static bool MotDePasseAConfirmer
        {
            get
            {
                var client = Client;
                // Like MoyensDeRevenir, the answer without a client comes from the backend
                // client's own no-client rule rather than a fixed false.
                return client != null
                    ? client.MotDePasseAConfirmer
                    : UI2BackendClient.MotDePasseAConfirmerSansClient();
            }
        }

        public static bool VerifierLeMotDePasseEnDoute(Action<Resultat> fini)
        {
            return Lancer(fini, client => client.VerifierLeMotDePasseEnDoute(fini));
        }

        public static bool ConfirmerLeMotDePasse(string saisie, Action<Resultat> fini)
        {
            return Lancer(fini, client => client.ConfirmerLeMotDePasse(saisie, fini));
        }

        public static bool ChoisirUnMotDePasse(string nouveauMotDePasse, Action<Resultat> fini)
        {
            return Lancer(fini, client => client.ChoisirUnMotDePasse(nouveauMotDePasse, fini));
        }

        public static bool DemanderUnCode(Parcours parcours, string adresse, Action<Resultat> fini)
        {
            return Lancer(fini, client => client.DemanderUnCode(parcours, adresse, fini));
        }

        public static bool ConfirmerUnCode(Parcours parcours, string adresse, string code, string nouveauMotDePasse, Action<Resultat> fini)
        {
            return Lancer(fini, client => client.ConfirmerUnCode(parcours, adresse, code, nouveauMotDePasse, fini));
        }

        public static bool ConfirmerUnCodeAvecDefi(Parcours parcours, string adresse, string code, string nouveauMotDePasse, UI2Auth.DefiDeCodePublic defi, Action<Resultat> fini)
        {
            return Lancer(fini, client => client.ConfirmerUnCodeAvecDefi(parcours, adresse, code, nouveauMotDePasse, defi, fini));
        }

        /// <summary>
        /// Every facade gesture goes through here. With no backend client, the callback is invoked
        /// synchronously, before this returns false, with a HorsLigne refusal whose server code is
        /// "no-backend-client". Callers must therefore be ready for the callback to run during the
        /// call itself. With a client, true only means the gesture was handed over; the result
        /// arrives later through the callback.
        /// </summary>
        private static bool Lancer(Action<Resultat> fini, Action<UI2BackendClient> geste)
        {
            var client = Client;
            if (client == null)
            {
                Debug.LogWarning("[BBBUI2] UI2_AUTH_GESTE etat=refuse cause=aucun-client-backend consequence=motif-hors-ligne");
                if (fini != null)
                {
                    fini(Resultat.Refus(Motif.HorsLigne, 0, "no-backend-client"));
                }
                return false;
            }
            geste(client);
            return true;
        }

        /// <summary>Depart d'une connexion sociale avec l'intention <c>login</c> par defaut.</summary>
        public static bool DemarrerUneConnexionSociale(string fournisseur, Action<UI2ParcoursSocial.Depart> fini)
        {
            // An intention of "login" is passed when none is given.
            return DemarrerUneConnexionSociale(fournisseur, "login", fini);
        }

        public static bool DemarrerUneConnexionSociale(string fournisseur, string intention, Action<UI2ParcoursSocial.Depart> fini)
        {
            var client = Client;
            if (client == null)
            {
                // Social gestures do not go through Lancer because their callbacks take other
                // types. Each one builds its own HorsLigne refusal tagged with the provider, and
                // calls it before returning false.
                SignalerLAbsenceDeClient("social-depart");
                if (fini != null)
                {
                    fini(new UI2ParcoursSocial.Depart
                    {
                        verdict = UI2ParcoursSocial.Verdict.Refuse(Resultat.Refus(Motif.HorsLigne, 0, "no-backend-client"), fournisseur),
                    });
                }
                return false;
            }
            client.DemarrerUneConnexionSociale(fournisseur, intention, fini);
            return true;
        }

        public static bool SonderUneConnexionSociale(string fournisseur, string etat, string jeton, Action<UI2ParcoursSocial.ReponseDeSonde> fini)
        {
            var client = Client;
            if (client == null)
            {
                SignalerLAbsenceDeClient("social-sonde");
                if (fini != null)
                {
                    // Servie is set to false, so the screen does not mistake the refusal for a
                    // probe answered by the server.
                    fini(new UI2ParcoursSocial.ReponseDeSonde
                    {
                        Servie = false,
                        verdict = UI2ParcoursSocial.Verdict.Refuse(
                            Resultat.Refus(Motif.HorsLigne, 0, "no-backend-client"), fournisseur),
                    });
                }
                return false;
            }
            client.SonderUneConnexionSociale(fournisseur, etat, jeton, fini);
            return true;
        }

        public static bool TerminerUneConnexionSociale(string fournisseur, string etat, string jeton, bool ceder, Action<UI2ParcoursSocial.Verdict> fini)
        {
            var client = Client;
            if (client == null)
            {
                SignalerLAbsenceDeClient("social-conclusion");
                if (fini != null)
                {
                    fini(UI2ParcoursSocial.Verdict.Refuse(Resultat.Refus(Motif.HorsLigne, 0, "no-backend-client"), fournisseur));
                }
                return false;
            }
            client.TerminerUneConnexionSociale(fournisseur, etat, jeton, ceder, fini);
            return true;
        }

        public static bool TerminerUneLiaisonSociale(string fournisseur, string etat, string jeton, string motDePasse, bool ceder, Action<UI2ParcoursSocial.Verdict> fini)
        {
            var client = Client;
            if (client == null)
            {
                SignalerLAbsenceDeClient("social-liaison");
                if (fini != null)
                {
                    fini(UI2ParcoursSocial.Verdict.Refuse(Resultat.Refus(Motif.HorsLigne, 0, "no-backend-client"), fournisseur));
                }
                return false;
            }
            client.TerminerUneLiaisonSociale(fournisseur, etat, jeton, motDePasse, ceder, fini);
            return true;
        }

        public static bool DelierUnFournisseur(string fournisseur, string motDePasse, Action<UI2ParcoursSocial.Verdict> fini)
        {
            var client = Client;
            if (client == null)
            {
                SignalerLAbsenceDeClient("social-deliaison");
                if (fini != null)
                {
                    fini(UI2ParcoursSocial.Verdict.Refuse(Resultat.Refus(Motif.HorsLigne, 0, "no-backend-client"), fournisseur));
                }
                return false;
            }
            client.DelierUnFournisseur(fournisseur, motDePasse, fini);
            return true;
        }

        private static void SignalerLAbsenceDeClient(string geste)
        {
            Debug.LogWarning("[BBBUI2] UI2_AUTH_GESTE geste=" + geste
                + " etat=refuse cause=aucun-client-backend consequence=motif-hors-ligne");
        }
    }
}
