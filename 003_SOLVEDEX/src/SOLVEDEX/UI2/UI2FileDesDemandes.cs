/*
 * Builds the social panel's request queue as a flat list of `Entree` values and counts how many of
 * them the player has not yet seen. `Composer` only reads its arguments and merges them in a fixed
 * order: received squad invitations, lobby invitations, incoming friend requests, then outgoing
 * ones. `ComposerCourante` and `NonVuesCourantes` feed it from the live `UI2Escouade`,
 * `UI2Invitations` and `UI2Amis` collections. Seen state is a static set of keys built per
 * account, kind and id. `MarquerVues` adds keys to it and bumps `RevisionDesLectures`, and
 * `NonVues` reads it back, counting only entries that still await an answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Composition pure de la FILE des demandes dans le panneau social.
    /// Elle regroupe les entrées vives reçues, les réponses attendues et les
    /// demandes envoyées, puis dérive un compteur de non-vues.
    /// </summary>
    public static class UI2FileDesDemandes
    {
        public const string TermeInvitations = "ui2_social_invitations";

        public const string TermeInvitationEscouadeLigne = "ui2_social_invitation_escouade_ligne";

        public const string TermeInvitationEscouadeLigneTaille = "ui2_social_invitation_escouade_ligne_taille";

        public const string TermeInvitationSalonLigne = "ui2_social_invitation_salon_ligne";

        public const string TermeRejoindre = "ui2_social_invitation_rejoindre";

        public const string TermeCompteRequis = "ui2_social_demandes_compte_requis";

        public const string TermeCodeTitre = "ui2_social_code_titre";

        public const string TermeCodeTexte = "ui2_social_code_texte";

        public const string TermeCodeDuSalon = "ui2_social_code_du_salon";

        public const string TermeRejoindreParCode = "ui2_social_rejoindre_par_code";

        public enum Genre
        {
            InvitationEscouade,
            InvitationSalon,
            DemandeRecue,
            DemandeEnvoyee,
            InvitationEnvoyee
        }

        public struct Entree
        {
            public Genre genre;

            public string id;

            public string solvedexId;

            public string handle;

            public string displayName;

            public int taille;

            public string code;

            public bool anonymise;

            public string statut;

            /// <summary>
            /// True only for the three received kinds (squad invitation, lobby invitation, received
            /// friend request); sent entries are shown but never counted as unseen nor marked as
            /// seen.
            /// </summary>
            public bool ATraiter => genre != Genre.DemandeEnvoyee && genre != Genre.InvitationEnvoyee;
        }

        public static List<Entree> ComposerCourante(double maintenant)
        {
            // Outgoing friend requests are included here, and sent squad invitations are appended
            // after them, so they end the list with `taille` 0 and a null `code`.
            List<Entree> list = Composer(UI2Escouade.InvitationsRecues, UI2Invitations.Pendantes, UI2Amis.Entrantes, UI2Amis.Sortantes, maintenant);
            foreach (UI2Escouade.InvitationSortante item in UI2Escouade.InvitationsEnvoyees)
            {
                list.Add(new Entree
                {
                    genre = Genre.InvitationEnvoyee,
                    id = item.invitation_id,
                    solvedexId = item.to.solvedex_id,
                    handle = item.to.handle,
                    displayName = item.to.display_name,
                    anonymise = item.to.anonymized,
                    statut = item.status
                });
            }

            return list;
        }

        public static int NonVuesCourantes(double maintenant)
        {
            // Outgoing requests are passed as null and sent squad invitations are left out:
            // neither could count, since `ATraiter` is false for both.
            return NonVues(Composer(UI2Escouade.InvitationsRecues, UI2Invitations.Pendantes, UI2Amis.Entrantes, null, maintenant), UI2Social.CompteDuJoueur);
        }

        public static int CompteurSocial(double maintenant)
        {
            // Social badge value: unread private threads plus unseen received requests, e.g. 2
            // threads and 3 unseen invitations give 5.
            return UI2MessagesPrives.FilsNonLus + NonVuesCourantes(maintenant);
        }

        public static List<Entree> Composer(IReadOnlyList<UI2Escouade.Invitation> escouade, IList<UI2Invitations.Invitation> salon, IList<UI2Amis.Demande> recues, IList<UI2Amis.Demande> envoyees, double maintenant)
        {
            List<Entree> list = new List<Entree>();
            if (escouade != null)
            {
                for (int i = 0; i < escouade.Count; i++)
                {
                    UI2Escouade.Invitation invitation = escouade[i];
                    // Null entries, entries without an id and entries that are no longer `Vivante`
                    // are dropped; a missing sender yields empty strings and `anonymise` false.
                    if (invitation != null && !string.IsNullOrEmpty(invitation.invitation_id) && invitation.Vivante)
                    {
                        list.Add(new Entree
                        {
                            genre = Genre.InvitationEscouade,
                            id = invitation.invitation_id,
                            solvedexId = ((invitation.from != null) ? invitation.from.solvedex_id : string.Empty),
                            handle = ((invitation.from != null) ? invitation.from.handle : string.Empty),
                            displayName = ((invitation.from != null) ? invitation.from.display_name : string.Empty),
                            anonymise = invitation.from != null && invitation.from.anonymized,
                            taille = invitation.party_size,
                            code = string.Empty
                        });
                    }
                }
            }

            if (salon != null)
            {
                for (int j = 0; j < salon.Count; j++)
                {
                    UI2Invitations.Invitation invitation2 = salon[j];
                    // A lobby invitation is kept only while its local deadline is strictly later
                    // than `maintenant`: with a deadline of 100 and `maintenant` 100 it is
                    // dropped.
                    if (!string.IsNullOrEmpty(invitation2.invitationId) && !(invitation2.echeanceLocale <= maintenant))
                    {
                        list.Add(new Entree
                        {
                            genre = Genre.InvitationSalon,
                            id = invitation2.invitationId,
                            solvedexId = invitation2.solvedexId,
                            handle = invitation2.handle,
                            displayName = invitation2.displayName,
                            anonymise = invitation2.anonymise,
                            taille = 0,
                            code = (invitation2.code ?? string.Empty)
                        });
                    }
                }
            }

            // Friend requests are added without filtering, after both invitation kinds, so
            // received requests always follow the invitations in the list.
            AjouterLesDemandes(list, recues, Genre.DemandeRecue);
            AjouterLesDemandes(list, envoyees, Genre.DemandeEnvoyee);
            return list;
        }

        private static void AjouterLesDemandes(List<Entree> file, IList<UI2Amis.Demande> demandes, Genre genre)
        {
            if (demandes == null)
            {
                return;
            }

            for (int i = 0; i < demandes.Count; i++)
            {
                // A null `requestId` becomes an empty id, so `Clef` can still build a key,
                // although every such entry of one kind then shares it.
                UI2Amis.Demande demande = demandes[i];
                file.Add(new Entree
                {
                    genre = genre,
                    id = (demande.requestId ?? string.Empty),
                    solvedexId = demande.solvedexId,
                    handle = demande.handle,
                    displayName = demande.displayName,
                    anonymise = demande.anonymise,
                    taille = 0,
                    code = string.Empty
                });
            }
        }

        /// <summary>
        /// Taille affichée d'une invitation d'escouade. Une taille absente ou
        /// inférieure à deux reste muette.
        /// </summary>
        public static string TailleAffichable(int taille)
        {
            // A size of 0 or 1 gives an empty text, which makes `Phrase` pick the line without a
            // size; 3 gives "3".
            if (taille < 2)
            {
                return string.Empty;
            }

            return taille.ToString(CultureInfo.InvariantCulture);
        }

        public static string Phrase(Entree entree, string langue)
        {
            switch (entree.genre)
            {
                case Genre.InvitationEscouade:
                {
                    string text = TailleAffichable(entree.taille);
                    if (text.Length <= 0)
                    {
                        // The last argument of each `UI2Strings` call is the English text used
                        // when the term cannot be resolved for `langue`.
                        return UI2Strings.Resolve(TermeInvitationEscouadeLigne, langue, "Invites you to their squad");
                    }

                    return UI2Strings.Format(TermeInvitationEscouadeLigneTaille, langue, "Invites you to their squad ({0})", text);
                }
                case Genre.InvitationSalon:
                    return UI2Strings.Resolve(TermeInvitationSalonLigne, langue, "Invites you to their lobby");
                case Genre.DemandeRecue:
                    return UI2Strings.Resolve("ui2_social_demande_recue_ligne", langue, "Wants to be your friend");
                case Genre.InvitationEnvoyee:
                    // A sent squad invitation shows its served status through
                    // `UI2Escouade.LibelleDuStatut`.
                    return UI2Strings.Format("ui2_social_escouade_statut", langue, "Squad · {0}", UI2Escouade.LibelleDuStatut(entree.statut, langue));
                default:
                    // `DemandeEnvoyee` falls to this default branch, as would any other unlisted
                    // kind.
                    return UI2Strings.Resolve("ui2_social_demande_envoyee_ligne", langue, "Request sent");
            }
        }

        public static int Compter(IList<Entree> file, Genre genre)
        {
            int num = 0;
            // A null list counts as empty and yields 0.
            for (int i = 0; file != null && i < file.Count; i++)
            {
                if (file[i].genre == genre)
                {
                    num++;
                }
            }

            return num;
        }

        /// <summary>
        /// Shared by every account for the lifetime of the process; entries are only added, and are
        /// removed only by `ResetForTests`.
        /// </summary>
        private static readonly HashSet<string> vues = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Incremented whenever the seen set grows or is reset, so a caller can compare two
        /// readings to learn that seen state changed.
        /// </summary>
        public static int RevisionDesLectures
        {
            get;
            private set;
        }

        public static string Clef(string compte, Entree entree)
        {
            // Key example: account "a1", a `DemandeRecue` (enum value 2) with id "r9" gives
            // "a1|2:r9". Because the enum's numeric value is used, reordering `Genre` changes
            // every key.
            return ((compte ?? string.Empty) + "|" + ((int)entree.genre).ToString() + ":" + (entree.id ?? string.Empty));
        }

        public static bool EstVue(string compte, Entree entree)
        {
            return vues.Contains(Clef(compte, entree));
        }

        public static int NonVues(IList<Entree> file, string compte)
        {
            int num = 0;
            for (int i = 0; file != null && i < file.Count; i++)
            {
                if (file[i].ATraiter && !EstVue(compte, file[i]))
                {
                    num++;
                }
            }

            return num;
        }

        /// <summary>
        /// Returns how many keys were newly added; entries that were already seen and sent entries
        /// add nothing, and the revision moves only when at least one key was added.
        /// </summary>
        public static int MarquerVues(IList<Entree> file, string compte)
        {
            int num = 0;
            for (int i = 0; file != null && i < file.Count; i++)
            {
                if (file[i].ATraiter && vues.Add(Clef(compte, file[i])))
                {
                    num++;
                }
            }

            if (num > 0)
            {
                RevisionDesLectures++;
            }

            return num;
        }

        public static void ResetForTests()
        {
            vues.Clear();
            // The revision is bumped even when the set was already empty.
            RevisionDesLectures++;
        }
    }
}
