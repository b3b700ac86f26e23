using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le socle de présence : ce que l'app déclare sur /me/presence à chaque battement.
    ///
    /// Ce fichier ne dit rien de la frappe ni de la réception : il garde le rythme et
    /// l'état déclaré, et il est testable sans réseau.
    ///
    /// L'invariant que porte ce fichier :
    ///   1. pas de battement si la capacité est coupée ;
    ///   2. le battement part, puis la basse fréquence prend le relais ;
    ///   3. l'état vient du produit, pas de la scène Unity ;
    ///   4. une rafale ne peut pas marteler l'API (la cadence est bornée basse).
    /// </summary>
    public static class UI2Presence
    {
        public const string Tag = "UI2_PRESENCE";

        /// <summary>La route, vue du fichier : commune avec la lecture (UI2SocialVivant).</summary>
        public const string Route = "/me/presence";

        /// <summary>La capacité qui dit si le backend veut bien recevoir ce battement.</summary>
        public const string Capabilite = "presence";

        // Les trois états que le produit partage. Un état inconnu tombe sur menu : on
        // ne montre jamais « disponible » à la place d'un état qu'on ne sait pas lire.
        public const string EtatMenu = "menu";
        public const string EtatSalon = "lobby";
        public const string EtatEnPartie = "in_match";

        /// <summary>
        /// These terms are compared ignoring case everywhere; NoterLeBattement keeps the server's
        /// spelling, such as "Lobby".
        /// </summary>
        static readonly string[] etatsConnus = { EtatMenu, EtatSalon, EtatEnPartie };

        /// <summary>
        /// Le detail ne peut pas devenir un mur de texte : il est borne a DetailMaxi
        /// caracteres.
        /// </summary>
        public const int DetailMaxi = 32;

        public const string RaisonEtatInvalide = "presence_state_invalid";
        public const string RaisonTropVite = "presence_too_fast";
        public const string RaisonPresenceFermee = "presence_disabled";
        public const string RaisonTransport = "backend_unreachable";

        /// <summary>
        /// Le detail est un texte libre choisi par l'app, pas un terme de catalogue :
        /// on le garde court et sans caractere de controle. Il ne porte jamais d'ID.
        /// </summary>
        public static string DetailPropre(string detail)
        {
            if (string.IsNullOrEmpty(detail))
            {
                return string.Empty;
            }
            string source;
            try
            {
                // Composing to NFC before counting means an "e" followed by an accent counts as
                // one kept character, not two.
                source = detail.Normalize(NormalizationForm.FormC);
            }
            catch (System.ArgumentException)
            {
                // Une chaine Unicode invalide ne doit pas casser l'app : on retombe
                // sur le brut et la borne plus bas le coupe proprement.
                source = detail;
            }
            var builder = new StringBuilder(source.Length);
            int gardes = 0;
            // The limit counts kept characters, not UTF-16 units, so a string of 32 surrogate
            // pairs can reach 64 chars.
            for (int i = 0; i < source.Length && gardes < DetailMaxi; i++)
            {
                char car = source[i];
                // Control and format characters are dropped without counting toward DetailMaxi.
                if (char.IsControl(car) || char.GetUnicodeCategory(car) == UnicodeCategory.Format)
                {
                    continue;
                }
                // Un drapeau est deux unités UTF-16 : les couper laisserait une moitié
                // libre hors borne (U+FFFD à l’écran, rejet strict côté backend, JSON
                // malformé selon le chemin d’envoi).
                if (char.IsHighSurrogate(car) && i + 1 < source.Length && char.IsLowSurrogate(source[i + 1]))
                {
                    builder.Append(car).Append(source[i + 1]);
                    i++;
                }
                else
                {
                    // A lone surrogate without its partner is kept as it is and counts as one
                    // character.
                    builder.Append(car);
                }
                gardes++;
            }
            // Trimming after the cut can make the result shorter than DetailMaxi, for example when
            // the 32nd kept character is a space.
            return builder.ToString().Trim();
        }

        /// <summary>Vrai si l'état est un terme du produit, pas du texte libre d'un appelant.</summary>
        public static bool EtatValide(string etat)
        {
            for (int i = 0; i < etatsConnus.Length; i++)
            {
                if (string.Equals(etatsConnus[i], etat, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        static string etat = EtatMenu;
        static string detail = string.Empty;
        /// <summary>
        /// The stored value is the server's raw cadence; the Cadence property applies the
        /// CadenceMini floor when it is read.
        /// </summary>
        static float cadence = CadenceDeRepli;
        static bool joignableVoulu = true;
        static bool joignableDeclare = true;
        static double dernierBattement = double.NegativeInfinity;
        static double reculJusqua = double.NegativeInfinity;

        public const float CadenceDeRepli = 60f;

        /// <summary>
        /// Sous ce plancher, un serveur mal réglé (ou un autre client) fait marteler
        /// l'API : l'app ne descend jamais en dessous.
        /// </summary>
        public const float CadenceMini = 20f;

        public static string Etat { get { return etat; } }
        public static string Detail { get { return detail; } }
        /// <summary>
        /// A server cadence of 5 s reads back as 20 s; the fallback of 60 s passes through
        /// unchanged.
        /// </summary>
        public static float Cadence { get { return Mathf.Max(CadenceMini, cadence); } }

        /// <summary>Faux tant qu'aucun battement n'est passé : l'app ne se montre pas encore.</summary>
        static bool declaree;
        public static bool Declaree { get { return declaree; } }

        /// <summary>
        /// L'app exige que le backend sache la joindre, pas seulement qu'il voie ce
        /// qu'elle fait. Un invité ne l'est jamais : il n'a pas de chemin de retour.
        /// </summary>
        public static bool JoignableVoulu { get { return joignableVoulu; } }
        public static bool JoignableDeclare { get { return joignableDeclare; } }

        /// <summary>
        /// Arme ou rend le chemin de retour. Le prochain battement part tout de suite
        /// si le serveur dit autre chose. Vrai si quelque chose a changé.
        /// </summary>
        public static bool PoserLeJoignable(bool valeur)
        {
            // Only the wanted value changes; DoitBattreMaintenant then compares it with
            // joignableDeclare to force a beat.
            if (joignableVoulu == valeur)
            {
                return false;
            }
            joignableVoulu = valeur;
            Debug.Log("[BBBUI2] UI2_PRESENCE joignable=" + (valeur ? "1" : "0") +
                      " consequence=battement-immediat");
            return true;
        }

        /// <summary>
        /// Le battement se coupe tout seul si la capacité descend, pour ne pas
        /// marteler un backend qui ne veut pas le recevoir.
        /// </summary>
        public static bool DoitBattre { get { return UI2Capabilities.IsAvailable(Capabilite); } }

        /// <summary>
        /// Vrai si ce battement mérite de partir : capacité ouverte, recul servi, et
        /// soit premier battement, soit l'état change, soit la cadence est atteinte.
        ///
        /// L'état change tout de suite : un retour depuis une partie qui resterait vu
        /// « en partie » 20 secondes est un mensonge que le produit ne tolère pas. Le
        /// reste attend la cadence, pour ne pas marteler l'API pendant la navigation.
        /// Le détail compte avec l'état.
        /// </summary>
        public static bool DoitBattreMaintenant(double maintenant, string etatVoulu, string detailVoulu)
        {
            if (!DoitBattre)
            {
                return false;
            }
            // Backoff comes before every other test, so even a change of state waits out a
            // refusal.
            if (maintenant < reculJusqua)
            {
                return false;
            }
            // An unknown state never triggers a beat, even the first one.
            if (!EtatValide(etatVoulu))
            {
                return false;
            }
            if (!declaree)
            {
                return true;
            }
            if (!string.Equals(etat, etatVoulu, System.StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(detail, DetailPropre(detailVoulu), System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (joignableDeclare != joignableVoulu)
            {
                return true;
            }
            // With no change, a beat goes out once Cadence seconds have passed, for example at 60
            // s with the fallback.
            return maintenant - dernierBattement >= Cadence;
        }

        // Recul exponentiel sur refus, sur la valeur Retry-After quand elle existe :
        // l'app n'insiste pas contre un serveur qui a dit de souffler.
        public const float ReculMini = 2f;
        public const float ReculMaxi = 120f;
        public const float ReculMaxiEnEscouade = 15f;
        static float reculCourant;
        public static float ReculCourant { get { return reculCourant; } }

        /// <summary>
        /// retryAfterSecondes : la valeur du serveur si elle existe, <= 0 sinon. Le
        /// prochain battement ne passe pas avant ce moment, quoi qu'il se passe.
        /// </summary>
        public static void NoterUnRefus(double maintenant, int retryAfterSecondes)
        {
            NoterUnRefus(maintenant, retryAfterSecondes, false);
        }

        /// <summary>
        /// enEscouade : le recul exponentiel est plafonne a une cadence de refresh
        /// utile au lieu des deux minutes. Un retry-after du backend passe toujours
        /// devant (c'est lui qui dit quand on peut souffler).
        /// </summary>
        public static void NoterUnRefus(double maintenant, int retryAfterSecondes, bool enEscouade)
        {
            // Without Retry-After the delay doubles from 2 s: 2, 4, 8, 16, 32, 64, then 120 s, or
            // 15 s in a party.
            float suivant = retryAfterSecondes > 0 ? retryAfterSecondes :
                (reculCourant <= 0f ? ReculMini : reculCourant * 2f);
            float plafond = enEscouade ? ReculMaxiEnEscouade : ReculMaxi;
            // A Retry-After is floored at 2 s but never capped, so a server asking for 300 s is
            // honoured in full.
            reculCourant = retryAfterSecondes > 0 ? Mathf.Max(ReculMini, suivant) :
                Mathf.Clamp(suivant, ReculMini, plafond);
            reculJusqua = maintenant + reculCourant;
            // Remembers that the delay came from the server, so BornerLeReculEnEscouade does not
            // shorten it.
            reculServi = retryAfterSecondes > 0;
            Debug.LogWarning("[BBBUI2] UI2_PRESENCE battement=refuse recul=" + reculCourant +
                             "s retry_after=" + retryAfterSecondes);
        }

        static bool reculServi;

        /// <summary>Le serveur revient à la normale : le recul d'insistance s'efface.</summary>
        public static void OublierLeRecul()
        {
            reculCourant = 0f;
            reculJusqua = double.NegativeInfinity;
            reculServi = false;
        }

        /// <summary>Vrai tant que l'app sait qu'elle est dans une escouade serveur.</summary>
        public static bool MembreDUneEscouade
        {
            get { return UI2Escouade.Party != null && !string.IsNullOrEmpty(UI2Escouade.Party.party_id); }
        }

        /// <summary>
        /// Resserre le recul a 15 s maximum si l'app est passee en escouade pendant
        /// l'attente : le prochain battement reprend alors une cadence utile, sauf
        /// retry-after serveur.
        /// </summary>
        public static void BornerLeReculEnEscouade(double maintenant, bool enEscouade)
        {
            // Tightens only the wait still to run; a wait of 15 s or less, or one set by the
            // server, is left as it is.
            if (!enEscouade || reculServi || reculJusqua - maintenant <= ReculMaxiEnEscouade)
            {
                return;
            }
            reculJusqua = maintenant + ReculMaxiEnEscouade;
            if (reculCourant > ReculMaxiEnEscouade)
            {
                reculCourant = ReculMaxiEnEscouade;
            }
        }

        /// <summary>
        /// Le serveur a accepté : on note ce qu'il en a fait, pas ce que l'app a envoyé.
        /// heartbeatAfterSeconds <= 0 garde la cadence déjà connue (le champ est
        /// optionnel côté produit).
        /// </summary>
        public static void NoterLeBattement(string etatDeclare, string detailDeclare, bool joignableDeclareParLeServeur,
            float heartbeatAfterSeconds, double maintenant)
        {
            // The state is taken from the server's echo; an unknown term falls back to menu, not
            // to the requested state.
            etat = EtatValide(etatDeclare) ? etatDeclare : EtatMenu;
            detail = DetailPropre(detailDeclare);
            joignableDeclare = joignableDeclareParLeServeur;
            if (heartbeatAfterSeconds > 0f)
            {
                cadence = heartbeatAfterSeconds;
            }
            declaree = true;
            dernierBattement = maintenant;
            // An accepted beat clears backoff, so the next refusal starts again from 2 s.
            OublierLeRecul();
        }

        /// <summary>Retrait : l'état repart du menu, comme l'app le fait d'elle-même.</summary>
        public static void NoterLeRetrait()
        {
            declaree = false;
            dernierBattement = double.NegativeInfinity;
            OublierLeRecul();
            etat = EtatMenu;
            detail = string.Empty;
            // The wanted reachability goes back to true here, unlike OublierLeRecul, so the next
            // announcement starts from the default.
            joignableVoulu = true;
            joignableDeclare = true;
        }

        /// <summary>
        /// Le verdict que l'annuaire a rendu pour un ami, en noms que ce fichier
        /// comprend. Il reste Debug-free et Json-free : le test construit des valeurs.
        /// </summary>
        public struct PresenceDAmi
        {
            public bool online;
            public string state;
            public string detail;
            public bool? joinable;
            public string lobbyCode;
        }

        /// <summary>
        /// Pas d'invitation à proposer un salon où l'on ne peut pas entrer : l'ami
        /// doit être en ligne, joignable et dans un salon connu.
        /// </summary>
        public static bool Rejoignable(PresenceDAmi presence)
        {
            // A null joinable is treated as not joinable, so an unknown answer never offers a
            // join.
            return presence.online && presence.joinable.HasValue && presence.joinable.Value
                   && !string.IsNullOrEmpty(presence.lobbyCode);
        }

        // Les termes de la puce d'état d'un ami : ils disent ce que l'ami fait.
        public const string TermeRejoindre = "ui2_social_rejoindre_ami";
        /// <summary>
        /// L'ami a quitté le salon entre l'invitation et l'acceptation : l'écran le
        /// dit et ferme, plutôt que de rouvrir un salon déjà parti.
        /// </summary>
        public const string RaisonSalonTermine = "lobby_gone";
        public const string RaisonDejaEnSalon = "already_in_lobby";
        public const string TermeDansLesMenus = "ui2_social_dans_les_menus";
        public const string TermeDansUnSalon = "ui2_social_dans_un_salon";
        public const string TermeEnPartie = "ui2_social_en_partie";
        /// <summary>Une partie, mais sans décor reconnu : pas d'appât « dans X ».</summary>
        public const string TermeEnPartieSansDetail = "ui2_social_en_partie_sans_detail";
        public const string TermeHorsLigne = "ui2_social_statut_hors_ligne";

        /// <summary>
        /// Le terme de la puce, choisi sur l'état annoncé.
        ///
        /// En partie sans détail connu, le terme SANS appât passe devant celui qui en
        /// porte un.
        /// </summary>
        public static string TermeDeLaPresence(PresenceDAmi presence)
        {
            if (!presence.online)
            {
                return TermeHorsLigne;
            }
            if (string.Equals(presence.state, EtatEnPartie, System.StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrEmpty(presence.detail))
                {
                    return TermeEnPartie;
                }
                return TermeEnPartieSansDetail;
            }
            if (string.Equals(presence.state, EtatSalon, System.StringComparison.OrdinalIgnoreCase))
            {
                return TermeDansUnSalon;
            }
            return TermeDansLesMenus;
        }

        /// <summary>
        /// La puce sort avec arguments : le detail saisi par l'app est neutralisé ICI
        /// (UI2Handle.Neutraliser), avant la substitution. Le catalogue ne pense pas
        /// au joueur — il formate.
        /// </summary>
        public static string PhraseDeLaPresence(PresenceDAmi presence, string langue)
        {
            string terme = TermeDeLaPresence(presence);
            // Each branch passes an English fallback, shown when the catalogue has no entry for
            // the term.
            if (string.Equals(terme, TermeHorsLigne, System.StringComparison.OrdinalIgnoreCase))
            {
                return UI2Strings.Resolve(terme, langue, "Offline");
            }
            if (string.Equals(terme, TermeDansUnSalon, System.StringComparison.OrdinalIgnoreCase))
            {
                return UI2Strings.Resolve(terme, langue, "In a Lobby");
            }
            if (string.Equals(terme, TermeEnPartieSansDetail, System.StringComparison.OrdinalIgnoreCase))
            {
                return UI2Strings.Resolve(terme, langue, "In Match");
            }
            if (string.Equals(terme, TermeEnPartie, System.StringComparison.OrdinalIgnoreCase))
            {
                return UI2Strings.Format(
                    terme, langue, "In Match — {0}", UI2Handle.Neutraliser(presence.detail));
            }
            return UI2Strings.Resolve(terme, langue, "In Menus");
        }

        /// <summary>Déconnexion : l'insistance repart de zéro, comme l'état.</summary>
        public static void OublierLeCompte()
        {
            etat = EtatMenu;
            detail = string.Empty;
            cadence = CadenceDeRepli;
            declaree = false;
            joignableVoulu = true;
            joignableDeclare = true;
            dernierBattement = double.NegativeInfinity;
            OublierLeRecul();
        }

        public static void ResetForTests()
        {
            etat = EtatMenu;
            detail = string.Empty;
            cadence = CadenceDeRepli;
            declaree = false;
            joignableVoulu = true;
            joignableDeclare = true;
            dernierBattement = double.NegativeInfinity;
            OublierLeRecul();
        }
    }
}
