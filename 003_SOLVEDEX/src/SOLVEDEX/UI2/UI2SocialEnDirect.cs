using System;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Relectures sociales (amis, demandes reçues et envoyées, présence, escouade, invitations d’escouade et de salon).
    /// Chaque famille est relue sur demande ou par un filet espacé, avec le recul imposé par le serveur et un repli après échec.
    /// Le domaine ne porte que l’état des lectures; leur lancement réel est confié au délégué passé à <see cref="Battre"/>.
    /// </summary>
    public static class UI2SocialEnDirect
    {
        public const string Tag = "UI2_SOCIAL_DIRECT";
        public const string DemandesRecues = "amis-demandes-recues";
        public const string Amitie = "amis";
        public const string InvitationsDEscouade = "escouade-invitations";
        public const string InvitationsDeSalon = "invitations";
        public const string PresenceAmis = "amis-presence";
        public const string Escouade = "escouade";
        public const string DemandesEnvoyees = "amis-demandes-envoyees";

        /// <summary>
        /// Bumped by OublierLeCompte; a result whose captured value differs belongs to a forgotten
        /// account and is dropped.
        /// </summary>
        private static int generation;

        /// <summary>
        /// Order must match relectures: Index returns the position in this array and it indexes
        /// relectures directly.
        /// </summary>
        public static readonly string[] Familles =
        {
            "amis", DemandesRecues, InvitationsDEscouade, InvitationsDeSalon,
            PresenceAmis, Escouade, DemandesEnvoyees
        };

        /// <summary>
        /// One slot per family, same order as Familles; an unknown family gets index -1 and every
        /// public lookup then reads nothing.
        /// </summary>
        private static readonly UI2SocialEnDirect.Relecture[] relectures =
        {
            new UI2SocialEnDirect.Relecture(), new UI2SocialEnDirect.Relecture(), new UI2SocialEnDirect.Relecture(), new UI2SocialEnDirect.Relecture(),
            new UI2SocialEnDirect.Relecture(), new UI2SocialEnDirect.Relecture(), new UI2SocialEnDirect.Relecture()
        };

        /// <summary>
        /// Ordinal lookup; returns -1 for null or any name not in Familles.
        /// </summary>
        private static int Index(string famille)
        {
            for (int i = 0; i < Familles.Length; i++)
            {
                if (string.Equals(Familles[i], famille, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>Capacité serveur de la famille; string.Empty quand aucune capacité ne la couvre.</summary>
        public static string CapaciteDe(string famille)
        {
            switch (famille ?? string.Empty)
            {
                case "amis": case "amis-demandes-recues": case "amis-presence": case "amis-demandes-envoyees": return "social_friends";
                case "escouade-invitations": case "escouade": return "party";
                case "invitations": return "social_invitations";
                default: return string.Empty;
            }
        }

        /// <summary>Réveille une famille: la lecture part au plus tôt au prochain battement.</summary>
        public static void Demander(string famille)
        {
            int index = Index(famille);
            if (index >= 0)
            {
                relectures[index].Demandee = true;
            }
        }

        public static bool EstDemandee(string famille)
        {
            int index = Index(famille);
            return index >= 0 && (relectures[index].Demandee || relectures[index].RepriseDue);
        }

        /// <summary>Échecs consécutifs de cette famille, remis à zéro par une lecture réussie.</summary>
        public static int EchecsDe(string famille)
        {
            int index = Index(famille);
            if (index < 0) return 0;
            return relectures[index].Echecs;
        }

        /// <summary>Sujet temps réel portant cette famille, ou string.Empty si aucun.</summary>
        public static string SujetDe(string famille)
        {
            switch (famille ?? string.Empty)
            {
                case "amis": case "amis-demandes-recues": case "amis-presence": case "amis-demandes-envoyees": return "friends";
                case "escouade-invitations": case "escouade": return "party";
                // The invitations family maps to a topic with the same text as its own family
                // name.
                case "invitations": return InvitationsDeSalon;
                default: return string.Empty;
            }
        }

        /// <summary>Plafond du repli d’échec: 300 s quand le canal temps réel couvre le sujet de la famille, 20 s sinon.</summary>
        public static double PlafondDeReprise(string famille)
        {
            return UI2CanalTempsReel.CouvreLeSujet(SujetDe(famille)) ? 300d : 20d;
        }

        /// <summary>Vrai tant qu’une lecture de cette famille est en vol.</summary>
        public static bool EstEnVol(string famille)
        {
            int index = Index(famille);
            return index >= 0 && relectures[index].EnVol;
        }

        /// <summary>Cadence du filet en secondes: celle du rafraîchissement des amis pour la présence, 5 s pour l’escouade,
        /// le plafond de reprise pour les autres familles.</summary>
        public static double CadenceDuFilet(string famille)
        {
            // The presence cadence is floored at 1 s, so a zero or negative friends refresh rate
            // cannot make the safety net fire every frame.
            if (famille == PresenceAmis)
            {
                return Math.Max(1d, (double)UI2Amis.CadenceDeRafraichissement);
            }
            if (famille == Escouade)
            {
                return 5d;
            }
            return PlafondDeReprise(famille);
        }

        /// <summary>Demande la lecture de chaque famille dont l’échéance de filet est passée et qui n’a rien en cours.</summary>
        public static void PlanifierLeFilet(double maintenant, bool amisVisibles)
        {
            for (int i = 0; i < Familles.Length; i++)
            {
                string famille = Familles[i];
                UI2SocialEnDirect.Relecture relecture = relectures[i];
                // L’amitié n’est planifiée par le filet que tant qu’aucune échéance ne lui a été posée.
                if (famille == Amitie && relecture.Prochaine > 0d)
                {
                    continue;
                }
                // La présence n’est relue que quand la liste d’amis est visible.
                if (famille == PresenceAmis && !amisVisibles)
                {
                    continue;
                }
                // Presence and both request lists are skipped while friendship is in flight,
                // because its result resets their deadlines.
                if ((famille == UI2SocialEnDirect.PresenceAmis || famille == UI2SocialEnDirect.DemandesRecues || famille == UI2SocialEnDirect.DemandesEnvoyees) && relectures[Index(UI2SocialEnDirect.Amitie)].EnVol)
                {
                    continue;
                }
                // A family in flight or waiting on failure backoff keeps its own schedule; the net
                // must not pile a request on top.
                if (relecture.EnVol || relecture.RepriseDue)
                {
                    continue;
                }
                if (maintenant < relecture.Prochaine)
                {
                    continue;
                }
                relecture.Demandee = true;
                // Deadline counts from this pass, e.g. at 100 s with a 20 s ceiling the next net
                // read is due at 120 s.
                relecture.Prochaine = maintenant + CadenceDuFilet(famille);
            }
        }

        /// <summary>Ramène toute échéance de filet postérieure à <paramref name="echeance"/> sur celle-ci.</summary>
        public static void RapprocherLesEcheances(double echeance)
        {
            // Deadlines are only pulled earlier, never pushed later; families already due stay
            // due.
            for (int i = 0; i < relectures.Length; i++)
            {
                if (relectures[i].Prochaine > echeance)
                {
                    relectures[i].Prochaine = echeance;
                }
            }
        }

        /// <summary>
        /// Parcourt les familles dues et lance au plus une lecture par famille qui n’est ni en vol ni en recul. L’amitié attend que ses
        /// trois sœurs (demandes reçues, présence, demandes envoyées) soient libres, et celles-ci attendent l’amitié. Renvoie le nombre
        /// de lectures lancées.</summary>
        public static int Battre(double maintenant, Action<string, Action<int, bool>> lancer, Func<double> horloge)
        {
            // Without a launcher nothing is started and no request flag is consumed.
            if (lancer == null)
            {
                return 0;
            }
            int declenchees = 0;
            for (int i = 0; i < Familles.Length; i++)
            {
                string famille = Familles[i];
                UI2SocialEnDirect.Relecture relecture = relectures[i];
                // The friendship and sibling slots are fetched each iteration so the mutual
                // exclusion below sees flags set earlier in this same loop.
                UI2SocialEnDirect.Relecture amitieActuelle = relectures[Index(Amitie)];
                UI2SocialEnDirect.Relecture amitieRecue = relectures[Index(DemandesRecues)];
                UI2SocialEnDirect.Relecture presence = relectures[Index(PresenceAmis)];
                UI2SocialEnDirect.Relecture envoyees = relectures[Index(DemandesEnvoyees)];
                // Friendship waits while any of its three siblings is in flight or under a server
                // delay, since its result overwrites their deadlines.
                if (famille == UI2SocialEnDirect.Amitie
                    && (amitieRecue.EnVol || presence.EnVol || envoyees.EnVol
                        || maintenant < amitieRecue.Recul || maintenant < presence.Recul || maintenant < envoyees.Recul))
                {
                    continue;
                }
                // Siblings wait on friendship the same way, so the two never run at once.
                if ((famille == UI2SocialEnDirect.DemandesRecues || famille == UI2SocialEnDirect.PresenceAmis || famille == UI2SocialEnDirect.DemandesEnvoyees)
                    && (amitieActuelle.EnVol || maintenant < amitieActuelle.Recul))
                {
                    continue;
                }
                if (relecture.EnVol || maintenant < relecture.Recul)
                {
                    continue;
                }
                // A failure retry only counts once its Reprise time is reached; a plain request
                // fires at once.
                if (!(relecture.Demandee || (relecture.RepriseDue && maintenant >= relecture.Reprise)))
                {
                    continue;
                }
                // Flags are cleared before the capability check, so a request for an unavailable
                // capability is consumed, not kept for later.
                relecture.Demandee = false;
                relecture.RepriseDue = false;
                string capacité = CapaciteDe(famille);
                // Aucune capacité disponible → aucune lecture.
                if (capacité.Length == 0 || !UI2Capabilities.IsAvailable(capacité))
                {
                    continue;
                }
                // Une relecture de l’amitié couvre ses trois sœurs: leurs demandes en attente tombent.
                if (famille == UI2SocialEnDirect.Amitie)
                {
                    relectures[Index(UI2SocialEnDirect.DemandesRecues)].Demandee = false;
                    relectures[Index(UI2SocialEnDirect.DemandesRecues)].RepriseDue = false;
                    relectures[Index(UI2SocialEnDirect.PresenceAmis)].Demandee = false;
                    relectures[Index(UI2SocialEnDirect.PresenceAmis)].RepriseDue = false;
                    relectures[Index(DemandesEnvoyees)].Demandee = false;
                    relectures[Index(DemandesEnvoyees)].RepriseDue = false;
                }
                // Set before calling the launcher so a synchronous result in LancerLaRelecture can
                // clear it again.
                relecture.EnVol = true;
                declenchees++;
                // The siblings are passed so a friendship result can move their net deadlines too.
                LancerLaRelecture(famille, relecture, relectures[Index(PresenceAmis)], amitieRecue, relectures[Index(DemandesEnvoyees)], maintenant, lancer, horloge);
            }
            return declenchees;
        }

        /// <summary>Une lecture part avec son drapeau déjà levé; son premier résultat le relâche et fixe la prochaine échéance du filet,
        /// une seule fois. Un délégué qui lève une exception compte comme un échec au lieu de bloquer la famille.</summary>
        private static void LancerLaRelecture(string famille, UI2SocialEnDirect.Relecture relecture, UI2SocialEnDirect.Relecture presence, UI2SocialEnDirect.Relecture demandes, UI2SocialEnDirect.Relecture envoyees, double maintenant, Action<string, Action<int, bool>> lancer, Func<double> horloge)
        {
            // Snapshot of the account generation; compared when the result arrives.
            int generationDuDepart = generation;
            bool rendu = false;
            UI2SocialEnDirect.Relecture portee = relecture;
            // The callback may be invoked several times or after an exception; only its first call
            // has any effect.
            Action<int, bool> auResultat = (int retryAfter, bool reussi) =>
            {
                if (rendu)
                {
                    return;
                }
                rendu = true;
                // Compte oublié pendant la lecture: ce résultat ne marque plus rien.
                if (generationDuDepart != generation)
                {
                    return;
                }
                portee.EnVol = false;
                // L’heure du résultat, non celle du lancement.
                double terminee = horloge != null ? horloge() : maintenant;
                portee.Prochaine = terminee + CadenceDuFilet(famille);
                if (famille == Amitie)
                {
                    presence.Prochaine = terminee + CadenceDuFilet(PresenceAmis);
                    // Both request lists share the friendship deadline; presence keeps its own
                    // cadence.
                    demandes.Prochaine = portee.Prochaine;
                    envoyees.Prochaine = portee.Prochaine;
                }
                // Counts consecutive failures only; a success, even with a server delay, resets it
                // to 0.
                portee.Echecs = reussi ? 0 : portee.Echecs + 1;
                if (reussi && retryAfter <= 0)
                {
                    return;
                }
                if (retryAfter > 0)
                {
                    // Server delay takes precedence over backoff, e.g. finished at 50 s with
                    // retryAfter 30 blocks the family until 80 s, then rereads it.
                    portee.Recul = terminee + retryAfter;
                    portee.Demandee = true; // relue dès la fin du recul imposé par le serveur
                }
                else
                {
                    // Backoff grows with Echecs and is capped by the family ceiling, 300 s or 20
                    // s.
                    portee.Reprise = UI2CanalTempsReel.EcheanceDeRepli(terminee, portee.Echecs, PlafondDeReprise(famille));
                    portee.RepriseDue = true;
                }
            };
            try
            {
                lancer(famille, auResultat);
            }
            catch (Exception)
            {
                // A throwing launcher is treated as a failed read, so EnVol is released and
                // backoff applies.
                auResultat(0, false);
            }
        }

        /// <summary>Vide l’état de toutes les familles; une lecture encore en cours pour l’ancien compte est ignorée à son retour.</summary>
        public static void OublierLeCompte()
        {
            // Bumped first so any result still in flight is ignored when it returns.
            generation++;
            for (int i = 0; i < relectures.Length; i++)
            {
                relectures[i].EnVol = false;
                relectures[i].Prochaine = 0d;
                relectures[i].Demandee = false;
                relectures[i].Recul = 0d;
                relectures[i].RepriseDue = false;
                relectures[i].Reprise = 0d;
                relectures[i].Echecs = 0;
            }
        }

        public static void ResetForTests()
        {
            OublierLeCompte();
            for (int i = 0; i < relectures.Length; i++)
            {
                relectures[i].EnVol = false;
            }
        }

        private sealed class Relecture
        {
            internal bool EnVol;
            internal bool Demandee;
            internal double Recul;
            internal bool RepriseDue;
            internal double Reprise;
            internal int Echecs;
            internal double Prochaine;
        }
    }
}
