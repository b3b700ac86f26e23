using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La plaque de joueur de l'écran d'Inspection.
    ///
    /// Elle est réutilisée si l'écran en a une, sinon construite puis
    /// posée dans le cadre propre de cet écran.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2CarteDInspection : MonoBehaviour
    {
        public const string NomDeLaPlaque = "PlaqueDuJoueur";

        [NonSerialized] UI2CartePlaque plaque;
        [NonSerialized] string compte;
        [NonSerialized] string pseudo;
        [NonSerialized] int versionVue = int.MinValue;

        public static void Poser(UI2InspectScreen ecran)
        {
            if (ecran == null) return;

            UI2CarteDInspection elle;
            // One component per screen: reused if present, so account, name and request state
            // carry over between opens.
            if (!ecran.TryGetComponent(out elle)) elle = ecran.gameObject.AddComponent<UI2CarteDInspection>();
            UI2Social.Ami? ami = UI2Inspect.Regarde;
            elle.compte = ami.HasValue ? ami.Value.accountId : null;
            elle.pseudo = ami.HasValue ? ami.Value.displayName : null;
            elle.Assembler(ecran);
            elle.Demander();
            elle.Peindre();
        }

        // Une seule demande par compte et par session du backend: pas de boucle.
        static readonly HashSet<string> demandees = new HashSet<string>(StringComparer.Ordinal);
        static int generationDesDemandes = int.MinValue;

        void Assembler(UI2InspectScreen ecran)
        {
            // A plate provided by the screen wins over any existing child or built plate.
            if (ecran.cartePublique != null) plaque = ecran.cartePublique;
            if (plaque != null) return;

            RectTransform wrapper = ecran.transform.Find("Wrapper") as RectTransform;
            if (wrapper == null) return;

            Transform enfant = wrapper.Find(NomDeLaPlaque);
            // A plate left under the wrapper by an earlier build is reused, so calling Poser again
            // never stacks a second plate.
            if (enfant != null) { plaque = enfant.GetComponent<UI2CartePlaque>(); return; }

            Vector2 taille = UI2Clair.CarteDeJoueur.EditeurPlaque;
            TMPro.TMP_FontAsset police = ecran.cartePseudo != null ? ecran.cartePseudo.font : null;
            plaque = UI2CartePlaque.Construire(NomDeLaPlaque, wrapper, taille, police);

            RectTransform rt = (RectTransform)plaque.transform;
            Vector2 coin = UI2Clair.CarteDeJoueur.InspectionPlaqueCoin;
            Vector2 hautGauche = new Vector2(0f, 1f);
            rt.anchorMax = rt.anchorMin = hautGauche;
            rt.pivot = new Vector2(0.5f, 0.5f);
            // With a top-left anchor and a centred pivot, the position is the corner offset plus
            // half the size, with y negated downward. Example: corner (20, 30), size (200, 80)
            // gives (120, -70).
            rt.anchoredPosition = new Vector2(coin.x + taille.x * 0.5f, -(coin.y + taille.y * 0.5f));
            // Built hidden; Peindre shows it only once a card exists for the inspected account.
            plaque.gameObject.SetActive(false);
        }

        void Demander()
        {
            // A new backend session clears the request set, so an account asked for in an earlier
            // session can be asked again once.
            if (generationDesDemandes != UI2Stubs.GenerationDeSession) { generationDesDemandes = UI2Stubs.GenerationDeSession; demandees.Clear(); }
            // Skip when there is no account, when its card is already known, or when it was
            // already requested this session; Add doubles as the "already asked" test and the
            // mark.
            if (string.IsNullOrEmpty(compte) || UI2CartesDeJoueurs.TryDuCompte(compte, out UI2CarteDeJoueur _)
                || !demandees.Add(compte)) return;
            UI2BackendClient client = UI2BackendClient.Courant;
            // Without a live session the mark is undone, so a later call to Poser can retry
            // instead of being blocked for the whole session.
            if (client == null || !client.SessionVivante) { demandees.Remove(compte); return; }
            // The card arrives later through PoserDuCompte; that bumps Version and LateUpdate then
            // repaints the plate.
            client.LireLaCarteDUnJoueur(compte, null);
        }

        void LateUpdate()
        {
            // Repaint only when the combined version moves; reading Version also syncs the session
            // generation and the seat slots, so this poll is what notices a new session or a seat
            // change.
            if (versionVue != UI2CartesDeJoueurs.Version) Peindre();
        }

        void Peindre()
        {
            // The version is recorded before the null check, so a screen without a plate does not
            // retry every frame.
            versionVue = UI2CartesDeJoueurs.Version;
            if (plaque == null) return;
            bool donnee = !string.IsNullOrEmpty(compte) && UI2CartesDeJoueurs.TryDuCompte(compte, out UI2CarteDeJoueur carte);
            // SetActive is called only on a real change, to avoid redundant activation churn each
            // repaint.
            if (plaque.gameObject.activeSelf != donnee) plaque.gameObject.SetActive(donnee);
            // The card is fetched a second time because the out variable from the short-circuited
            // expression above is not definitely assigned here.
            if (donnee && UI2CartesDeJoueurs.TryDuCompte(compte, out carte))
                plaque.Poser(carte, string.IsNullOrEmpty(pseudo) ? "—" : pseudo, 0f, false);
        }
    }

    /// <summary>
    /// La « carte de joueur » servie par le backend, vue comme des IDs:
    /// l'icône, le cadre, la bannière, le titre, la médaille et la palette
    /// que le joueur a équipés. Un ID vide retombe sur le défaut.
    /// </summary>
    [Serializable]
    public struct UI2CarteDeJoueur
    {
        public const string IconeDeBase = "icon_default";
        public const string CadreDeBase = "frame_default";
        public const string BanniereDeBase = "banner_default";
        public const string TitreDeBase = "title_rookie";

        /// <summary>
        /// La clé du portrait d'une créature: <c>portrait:cast:&lt;espece&gt;</c>
        /// et <c>portrait:creation:&lt;forge&gt;</c>.
        /// </summary>
        public const string PrefixePortraitDuCast = "portrait:cast:";
        public const string PrefixePortraitDeCreation = "portrait:creation:";

        public string icone, cadre, banniere, titre, medaille, palette;

        public UI2CarteDeJoueur(string icone, string cadre, string banniere, string titre, string medaille, string palette)
        { this.icone = icone; this.cadre = cadre; this.banniere = banniere; this.titre = titre; this.medaille = medaille; this.palette = palette; }

        public static UI2CarteDeJoueur DeBase => new UI2CarteDeJoueur(IconeDeBase, CadreDeBase, BanniereDeBase, TitreDeBase, null, null);

        /// <summary>Un ID vide ou absent retombe sur le défaut.</summary>
        public UI2CarteDeJoueur AvecDefauts()
        {
            // Medal and palette have no default and stay null when empty; the other four fall back
            // to their base IDs.
            return new UI2CarteDeJoueur(
                Propre(icone, IconeDeBase), Propre(cadre, CadreDeBase), Propre(banniere, BanniereDeBase),
                Propre(titre, TitreDeBase), Propre(medaille, null), Propre(palette, null));
        }

        /// <summary>
        /// Whitespace-only IDs count as empty: "  " becomes the fallback, and " x " becomes "x".
        /// </summary>
        static string Propre(string cle, string repli) { string propre = cle?.Trim(); return string.IsNullOrEmpty(propre) ? repli : propre; }

        /// <summary>Signature de comparaison.</summary>
        public string Signature => $"{icone ?? string.Empty}|{cadre ?? string.Empty}|{banniere ?? string.Empty}|{titre ?? string.Empty}|{medaille ?? string.Empty}|{palette ?? string.Empty}";

        /// <summary>Deux cartes de même signature sont la même carte.</summary>
        public bool MemeQue(UI2CarteDeJoueur autre) =>
            string.Equals(Signature, autre.Signature, StringComparison.Ordinal);

        /// <summary>
        /// Unknown kinds return null; the kind strings must match those handled in Avec.
        /// </summary>
        public string Cle(string kind) =>
            kind == "icon" ? icone : kind == "frame" ? cadre : kind == "banner" ? banniere :
            kind == "title" ? titre : kind == "medal" ? medaille : kind == "palette" ? palette : null;

        /// <summary>
        /// La clé de portrait d'une créature: une création (« chr_ ») garde son ID,
        /// une espèce du cast est échappée.
        /// </summary>
        public static string IconeDeLaCreature(string creature)
        {
            if (string.IsNullOrWhiteSpace(creature)) return null;
            creature = creature.Trim();
            // Creation IDs are kept as is; cast species are URL-escaped, so "a b" becomes
            // "portrait:cast:a%20b".
            return creature.StartsWith("chr_", StringComparison.Ordinal)
                ? PrefixePortraitDeCreation + creature
                : PrefixePortraitDuCast + Uri.EscapeDataString(creature);
        }

        public UI2CarteDeJoueur AvecLePortraitSiIconeDeBase(string creature)
        {
            string portrait = IconeDeLaCreature(creature);
            // The portrait replaces only an empty or base icon; a chosen icon is kept, and a blank
            // creature leaves the card unchanged.
            return string.IsNullOrEmpty(icone) || string.Equals(icone, IconeDeBase, StringComparison.Ordinal)
                ? portrait != null ? Avec("icon", portrait) : this : this;
        }

        public UI2CarteDeJoueur Avec(string kind, string cle)
        {
            // The struct is copied, so the receiver is never changed; an unknown kind returns an
            // identical copy.
            UI2CarteDeJoueur copie = this;
            switch (kind)
            {
                case "icon": copie.icone = cle; break;
                case "frame": copie.cadre = cle; break;
                case "banner": copie.banniere = cle; break;
                case "title": copie.titre = cle; break;
                case "medal": copie.medaille = cle; break;
                case "palette": copie.palette = cle; break;
            }
            return copie;
        }

        public static bool EstUnPortrait(string cle) => !string.IsNullOrEmpty(cle) &&
            (cle.StartsWith(PrefixePortraitDuCast, StringComparison.Ordinal) ||
             cle.StartsWith(PrefixePortraitDeCreation, StringComparison.Ordinal));
    }

    /// <summary>
    /// Les rangs de rareté des récompenses, notés par sorte et par clé.
    /// Ils ne servent qu'au classement.
    /// </summary>
    public static class UI2RaretesDeRecompenses
    {
        static readonly Dictionary<string, int> rangs = new Dictionary<string, int>(StringComparer.Ordinal);
        static int version;

        public static int Version => version;

        /// <summary>Rang d'une lettre (« D- », « A+ »…), 1 si je ne la connais pas.</summary>
        public static int RangDeLaLettre(string lettre) => RangOuZero(lettre) is int rang && rang != 0 ? rang : 1;

        static int RangOuZero(string lettre)
        {
            if (string.IsNullOrEmpty(lettre)) return 0;
            // Only the first letter counts, case-insensitive, so "a+" and "A-" both rank 4.
            switch (char.ToUpperInvariant(lettre.Trim()[0]))
            {
                case 'D': return 1;
                case 'C': return 2;
                case 'B': return 3;
                case 'A': return 4;
                case 'S': return 5;
                default: return 0;
            }
        }

        public static int Rang(string kind, string cle) =>
            !string.IsNullOrEmpty(kind) && !string.IsNullOrEmpty(cle) && rangs.TryGetValue(kind + "/" + cle, out int rang) ? rang : 0;

        public static void Noter(string kind, string cle, string lettre)
        {
            int rang = RangOuZero(lettre);
            // Unknown letters are ignored rather than stored, so Rang keeps returning 0 for them.
            if (rang == 0 || string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(cle)) return;
            // The key is trimmed here but not in Rang, so lookups must pass a trimmed key to
            // match.
            string id = kind + "/" + cle.Trim();
            // Re-noting the same rank does not bump the version, which avoids needless repaints.
            if (rangs.TryGetValue(id, out int connu) && connu == rang) return;
            rangs[id] = rang; version++;
        }

        public static void OublierPourLesBancs() { rangs.Clear(); version++; }
    }

    /// <summary>
    /// Les cartes de joueur reçues du serveur: la locale, celles des comptes
    /// et celles des sièges en partie. Tout est oublié à chaque nouvelle session.
    /// </summary>
    public static class UI2CartesDeJoueurs
    {
        static int generation = int.MinValue;
        static readonly Dictionary<string, UI2CarteDeJoueur> parCompte = new Dictionary<string, UI2CarteDeJoueur>(StringComparer.Ordinal);

        /// <summary>Les récompenses vues par siège, pour repérer leurs changements.</summary>
        static readonly SOLVEDEX.Net.Skeleton.SeatRewardsV29[] siegesVus = new SOLVEDEX.Net.Skeleton.SeatRewardsV29[6];
        static int version;

        public static int Version
        {
            get
            {
                Suivre(); SuivreLesSieges();
                // The sum changes when either side changes, so a rarity update also triggers a
                // repaint of the cards.
                return version + UI2RaretesDeRecompenses.Version;
            }
        }

        /// <summary>
        /// Repère les changements des cartes de sièges et ne fait avancer
        /// la version que sur changement effectif.
        /// </summary>
        static void SuivreLesSieges()
        {
            for (int siege = 0; siege < siegesVus.Length; siege++)
            {
                SOLVEDEX.Net.Skeleton.SeatRewardsV29 carte = SOLVEDEX.Net.Skeleton.OnlineRecompensesEnPartie.Recompenses(siege);
                // Changes are detected by reference, not content: a new object with equal rewards
                // still bumps the version.
                if (!ReferenceEquals(carte, siegesVus[siege])) { siegesVus[siege] = carte; version++; }
            }
        }

        static UI2CarteDeJoueur locale;
        static bool localeConnue;

        /// <summary>La carte du joueur LOCAL. Défaut si pas encore vue.</summary>
        public static UI2CarteDeJoueur Locale { get { Suivre(); return localeConnue ? locale.AvecDefauts() : UI2CarteDeJoueur.DeBase; } }
        public static bool LocaleConnue { get { Suivre(); return localeConnue; } }

        public static void PoserLaLocale(UI2CarteDeJoueur carte)
        {
            Suivre();
            UI2CarteDeJoueur propre = carte.AvecDefauts();
            // Compared after defaults are applied, so raw cards that differ only by blanks or
            // spaces count as unchanged.
            if (localeConnue && propre.MemeQue(locale)) return;
            locale = propre; localeConnue = true; version++;
        }

        public static bool TryDuCompte(string compte, out UI2CarteDeJoueur carte)
        {
            Suivre();
            carte = default;
            return !string.IsNullOrEmpty(compte) && parCompte.TryGetValue(compte, out carte);
        }

        /// <summary>Moisson d'une carte reçue pour un compte.</summary>
        public static void PoserDuCompte(string compte, UI2CarteDeJoueur carte)
        {
            Suivre();
            if (string.IsNullOrEmpty(compte)) return;
            UI2CarteDeJoueur propre = carte.AvecDefauts();
            if (parCompte.TryGetValue(compte, out UI2CarteDeJoueur connu) && connu.MemeQue(propre)) return;
            parCompte[compte] = propre;
            version++;
        }

        /// <summary>
        /// La carte du siège en partie: les récompenses du siège d'abord,
        /// sinon la carte locale pour mon siège et le défaut pour les autres.
        /// </summary>
        public static UI2CarteDeJoueur DuSiege(int siege, bool estLeMien)
        {
            SOLVEDEX.Net.Skeleton.SeatRewardsV29 r = siege >= 0 ? SOLVEDEX.Net.Skeleton.OnlineRecompensesEnPartie.Recompenses(siege) : null;
            // With no seat rewards, the local seat shows the local card and the others show the
            // base card; a negative seat never queries the rewards.
            if (r == null) return estLeMien ? Locale : UI2CarteDeJoueur.DeBase;
            return new UI2CarteDeJoueur(r.Icone, r.Cadre, r.Banniere, r.Titre, r.Medaille, r.Palette).AvecDefauts();
        }

        /// <summary>Le siège a-t-il des récompenses connues ? Sinon sa carte est un défaut technique.</summary>
        public static bool SiegeConnu(int siege) => siege >= 0 && SOLVEDEX.Net.Skeleton.OnlineRecompensesEnPartie.Recompenses(siege) != null;

        /// <summary>
        /// Relit la carte de chaque siège dans les « loadout » du json, dans
        /// l'ordre des identifiants donnés.
        /// </summary>
        public static void NoterDepuisLesLoadouts(string json, IList<string> identifiants)
        {
            if (string.IsNullOrEmpty(json) || identifiants == null || identifiants.Count == 0) return;
            List<string> loadouts = UI2Loadout.ValeursBrutes(json, "loadout");
            // Seats are matched to identifiers by position, so any count mismatch drops the whole
            // batch rather than pairing them wrongly.
            if (loadouts.Count != identifiants.Count) return;   // un truc pas prévu : je me tais, pas d'invention

            for (int siege = 0; siege < loadouts.Count; siege++)
            {
                string identifiant = identifiants[siege];
                string loadout = loadouts[siege];
                // JSON null loadouts are read as the raw text "null".
                if (string.IsNullOrEmpty(identifiant) || string.IsNullOrEmpty(loadout) || loadout.Trim() == "null") continue;

                string card = UI2Loadout.ValeurAuPremierNiveau(loadout, "card");
                if (string.IsNullOrEmpty(card) || card.Trim() == "null") continue;   // pas de carte : rien à moissonner

                CarteServieWire wire = null;
                try { wire = UnityEngine.JsonUtility.FromJson<CarteServieWire>(card); }
                catch (ArgumentException) { continue; }
                if (wire == null) continue;

                PoserDuCompte(identifiant, new UI2CarteDeJoueur(wire.icon, wire.frame, wire.banner, wire.title, wire.medal, wire.palette));
            }
        }

        public static void OublierPourLesBancs() { parCompte.Clear(); localeConnue = false; locale = default; version++; }

        [Serializable]
        sealed class CarteServieWire { public string icon, frame, banner, title, medal, palette; }

        static void Suivre()
        {
            int maintenant = UI2Stubs.GenerationDeSession;
            // Every public entry calls this first, so cached cards never survive into a new
            // backend session.
            if (maintenant == generation) return;
            generation = maintenant;
            parCompte.Clear(); localeConnue = false; locale = default; version++;
        }
    }
}
