using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Un palier d'une famille de succès — la forme exacte de ce que sert
    /// <c>/me/achievements.families[].tiers[]</c>. Libellés et récompense viennent du serveur ; Unity ne
    /// les connaît pas.
    /// </summary>
    public struct UI2PalierDeSucces
    {
        /// <summary>Rang du palier, à partir de 1.</summary>
        public int palier;
        /// <summary>Seuil chiffré du palier.</summary>
        public int cible;
        /// <summary>
        /// Cible par clé du succès (<c>target_key</c>), telle que servie. Vide pour un succès à cible
        /// chiffrée.
        /// </summary>
        public string cleCible;
        /// <summary>Libellé du palier, tel que servi.</summary>
        public UI2TexteServi libelles;
        /// <summary>BAPs promis par le palier. 0 sans récompense BAP.</summary>
        public int baps;
        /// <summary>Identifiants d'objets promis par le palier.</summary>
        public IList<string> objets;
        /// <summary>
        /// Lire forces this to true whenever reclame is true, so a claimed tier always counts as
        /// reached.
        /// </summary>
        public bool atteint;
        /// <summary>ISO 8601, vide si non débloqué.</summary>
        public string debloqueLe;
        public bool reclame;
        /// <summary>ISO 8601, vide si non réclamé.</summary>
        public string reclameLe;

        /// <summary>
        /// Vrai quand le palier attend encore sa promesse. Un palier atteint mais déjà réclamé n'attend
        /// plus rien : il s'affiche, il ne se promet pas.
        /// </summary>
        public bool AReclamer
        {
            get { return atteint && !reclame; }
        }
    }

    /// <summary>
    /// Une famille de succès : une progression découpée en paliers.
    /// Sa progression n'est ni creditée ni vérifiée par le client ; elle est rejouée par le serveur.
    /// </summary>
    public struct UI2FamilleDeSucces
    {
        /// <summary>Identifiant de la famille.</summary>
        public string id;
        /// <summary>
        /// Catégorie colorimétrique telle que servie (<c>victory</c>, <c>loyalty</c>, <c>exploration</c>,
        /// <c>arena</c>, <c>social</c>, <c>progression</c>, <c>ranked</c>). Donnée de teinte, jamais de
        /// libellé.
        /// </summary>
        public string categorie;
        /// <summary>Compteur métier du succès, consommé par le serveur ; opaque pour le client.</summary>
        public string metrique;
        /// <summary>Titre de la famille, tel que servi.</summary>
        public UI2TexteServi titres;
        /// <summary>Description de la famille, tel que servie.</summary>
        public UI2TexteServi descriptions;
        /// <summary>Compteur courant. 0 sans session ou avant l'évaluation du serveur.</summary>
        public int progression;
        /// <summary>
        /// Vrai quand au moins un palier de la famille porte une cible par clé.
        /// </summary>
        public bool progressionParCle;
        /// <summary>
        /// Clé du compteur persistant de progression (<c>progress_key</c>) — vide pour un succès sans
        /// compteur.
        /// </summary>
        public string cleDeProgression;
        /// <summary>
        /// Paliers de la famille, par ordre croissant — le serveur les sert triés, le client retrie
        /// défensivement.
        /// </summary>
        public IList<UI2PalierDeSucces> paliers;

        /// <summary>
        /// Donne le premier palier qui attend sa promesse, s'il y en a un.
        /// </summary>
        public bool EssayerLePalierAReclamer(out UI2PalierDeSucces palier)
        {
            // Lire sorts tiers by ascending rank, so this returns the lowest claimable rank and
            // claims go tier by tier.
            if (paliers != null)
            {
                for (int i = 0; i < paliers.Count; i++)
                {
                    if (paliers[i].AReclamer)
                    {
                        palier = paliers[i];
                        return true;
                    }
                }
            }
            palier = default(UI2PalierDeSucces);
            return false;
        }

        /// <summary>
        /// Le palier que la famille présente : le premier qui n'est pas encore réclamé, ou le dernier une
        /// fois tous réclamés.
        /// </summary>
        public UI2PalierDeSucces PalierAffiche
        {
            get
            {
                // With no tiers this is the default struct: rank 0, target 0, null strings, and
                // Carte then shows 0 of 0.
                if (paliers == null || paliers.Count == 0)
                {
                    return default(UI2PalierDeSucces);
                }
                for (int i = 0; i < paliers.Count; i++)
                {
                    if (!paliers[i].reclame)
                    {
                        return paliers[i];
                    }
                }
                // Once every tier is claimed the top tier stays on display, shown as complete.
                return paliers[paliers.Count - 1];
            }
        }

        /// <summary>Vrai si au moins un palier a déjà été atteint.</summary>
        public bool UnPalierAtteint
        {
            get
            {
                if (paliers == null)
                {
                    return false;
                }
                for (int i = 0; i < paliers.Count; i++)
                {
                    if (paliers[i].atteint)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Un palier au moins est réclamé : la famille a déjà été dépensée.
        /// </summary>
        public bool UnPalierReclame
        {
            get
            {
                if (paliers == null)
                {
                    return false;
                }
                for (int i = 0; i < paliers.Count; i++)
                {
                    if (paliers[i].reclame)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>Vrai quand chaque palier a été réclamé — il n'y a plus rien à promettre.</summary>
        public bool Finie
        {
            get
            {
                // A null or empty tier list never counts as finished, so a family without tiers is
                // never reported as spent.
                if (paliers == null || paliers.Count == 0)
                {
                    return false;
                }
                for (int i = 0; i < paliers.Count; i++)
                {
                    if (!paliers[i].reclame)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }

    /// <summary>
    /// L'état des succès d'un compte, tel que servi par <c>/me/achievements</c>.
    /// </summary>
    public sealed class UI2EtatDesSucces
    {
        private readonly IList<UI2FamilleDeSucces> familles;

        public UI2EtatDesSucces(
            bool servi,
            IList<UI2FamilleDeSucces> famillesServies,
            int aReclamer,
            int paliersTotal,
            int paliersAtteints,
            bool rattrapageEnCours = false)
        {
            Servi = servi;
            // The served list is copied and wrapped read-only, so later changes to the caller's
            // list do not reach this state.
            familles = (famillesServies != null
                ? new List<UI2FamilleDeSucces>(famillesServies)
                : new List<UI2FamilleDeSucces>()).AsReadOnly();
            // Negative counts are clamped to 0.
            AReclamer = Mathf.Max(0, aReclamer);
            PaliersTotal = Mathf.Max(0, paliersTotal);
            PaliersAtteints = Mathf.Max(0, paliersAtteints);
            // The backfill flag only holds for a served state; an unserved state never reports a
            // pending backfill.
            RattrapageEnCours = servi && rattrapageEnCours;
        }

        /// <summary>
        /// Vrai quand cet état vient du serveur. Faux quand il décrit l'absence d'état — aucun backend
        /// lié, aucune session, ou l'UI servie sans serveur. L'accueil et la terminaison ne montrent alors
        /// aucun succès plutôt que d'inventer une progression.
        /// </summary>
        public bool Servi { get; private set; }

        /// <summary>
        /// Le serveur signale un rattrapage d'après-coup en cours (<c>backfill_pending</c>) : des
        /// succès sont peut-être encore en route.
        /// </summary>
        public bool RattrapageEnCours { get; private set; }

        public IList<UI2FamilleDeSucces> Familles
        {
            get { return familles; }
        }

        /// <summary>
        /// Nombre de paliers atteints encore à réclamer sur l'ensemble des familles.
        /// </summary>
        public int AReclamer { get; private set; }

        /// <summary>Nombre total de paliers servis.</summary>
        public int PaliersTotal { get; private set; }

        /// <summary>Nombre de paliers déjà atteints.</summary>
        public int PaliersAtteints { get; private set; }

        /// <summary>
        /// Essaie de résoudre une famille par son identifiant — un succès demandé que le serveur n'a pas
        /// servi n'a pas de palier à promettre.
        /// </summary>
        public bool EssayerLaFamille(string id, out UI2FamilleDeSucces famille)
        {
            if (!string.IsNullOrEmpty(id))
            {
                for (int i = 0; i < familles.Count; i++)
                {
                    // Ordinal and exact: Lire stores trimmed ids, so an id passed with surrounding
                    // spaces finds nothing.
                    if (string.Equals(familles[i].id, id, StringComparison.Ordinal))
                    {
                        famille = familles[i];
                        return true;
                    }
                }
            }
            famille = default(UI2FamilleDeSucces);
            return false;
        }

        /// <summary>
        /// Shared empty instance returned for every absent state; Servi is false and all counts are
        /// 0.
        /// </summary>
        public static readonly UI2EtatDesSucces NonServi =
            new UI2EtatDesSucces(false, new List<UI2FamilleDeSucces>(), 0, 0, 0);
    }

    /// <summary>
    /// Les succès.
    ///
    /// Les succès appartiennent au serveur. Le client n'évalue jamais une progression : l'accueil et la
    /// terminaison lisent <c>/me/achievements</c>, rendent les familles servies telles quelles, puis
    /// demandent leur réclamation — le serveur décide, et sa réponse revient avec les récompenses qu'il
    /// promet.
    /// </summary>
    public static class UI2Succes
    {
        /// <summary>
        /// Tag des traces struct du pont, côté UI2.
        /// </summary>
        public const string Tag = "UI2_SUCCES_SERVEUR";

        /// <summary>
        /// La route servie des succès.
        /// </summary>
        public const string Route = "/me/achievements";

        /// <summary>
        /// Une catégorie inconnue retombe sur la teinte par défaut ; la donnée reste affichée.
        /// </summary>
        public const string CategorieInconnueTag = "UI2_SUCCES_CATEGORIE_INCONNUE";

        /// <summary>Raisons de refus locales, lisibles par le serveur sans message joueur.</summary>
        public const string RaisonPasAtteint = "challenge_incomplete";
        public const string RaisonDejaReclame = "already_claimed";
        public const string RaisonInconnu = "pass_refus_inconnu";
        public const string RaisonHorsLigne = "pass_hors_ligne";
        public const string RaisonSession = "pass_session_expiree";
        /// <summary>Raison d'un refus du serveur sans motif connu.</summary>
        public const string RaisonRefusInconnu = "pass_refus_inconnu";

        /// <summary>Statuts servis par POST /me/achievements/{id}/claim.</summary>
        public const string StatutReclame = "claimed";
        public const string StatutDejaReclame = "already_claimed";

        /// <summary>
        /// L'état courant, servi par l'accueil dans le snapshot du compte.
        /// </summary>
        public static UI2EtatDesSucces Courant
        {
            get
            {
                UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
                // Offline, no snapshot, or no achievements block in it all give the same unserved
                // state.
                if (!UI2Stubs.BackendEnLigne || snapshot == null || snapshot.Succes == null)
                {
                    // Aucun état n'est reconstruit : l'état absent ne porte aucun label, aucune
                    // famille, aucun compte. L'accueil ne montre rien.
                    return UI2EtatDesSucces.NonServi;
                }
                return snapshot.Succes;
            }
        }

        /// <summary>
        /// Décode <c>/me/achievements</c>. Une famille mal formée est sautée ; le reste reste utilisable.
        /// </summary>
        public static UI2EtatDesSucces Lire(string json)
        {
            // Null or empty text gives the unserved state, not a served state with zero families.
            if (string.IsNullOrEmpty(json))
            {
                return UI2EtatDesSucces.NonServi;
            }
            EtatWire wire;
            try
            {
                wire = JsonUtility.FromJson<EtatWire>(json);
            }
            catch (ArgumentException)
            {
                // A parse failure reported as ArgumentException also gives the unserved state.
                return UI2EtatDesSucces.NonServi;
            }
            // A body without a families array is treated as unserved rather than as served and
            // empty.
            if (wire == null || wire.families == null)
            {
                return UI2EtatDesSucces.NonServi;
            }
            var familles = new List<UI2FamilleDeSucces>(wire.families.Length);
            HashSet<string> idsConnus = new HashSet<string>(StringComparer.Ordinal);
            int paliersTotal = 0;
            int paliersAtteints = 0;
            int aReclamer = 0;
            for (int i = 0; i < wire.families.Length; i++)
            {
                FamilleWire brute = wire.families[i];
                // Skipped families: null, blank id, no tiers, or an id already seen after
                // trimming. The first occurrence wins, so "a" then " a " keeps only the first.
                if (brute == null
                    || string.IsNullOrWhiteSpace(brute.id)
                    || brute.tiers == null
                    || brute.tiers.Length == 0
                    || !idsConnus.Add(brute.id.Trim()))
                {
                    continue;
                }
                var paliers = new List<UI2PalierDeSucces>(brute.tiers.Length);
                HashSet<int> rangsConnus = new HashSet<int>();
                for (int j = 0; j < brute.tiers.Length; j++)
                {
                    PalierWire settier = brute.tiers[j];
                    // A tier with rank or target of 0 or less, or a repeated rank within the
                    // family, is skipped; the first tier with a given rank is kept.
                    if (settier == null || settier.tier <= 0 || settier.target <= 0 || !rangsConnus.Add(settier.tier))
                    {
                        continue;
                    }
                    var objets = new List<string>();
                    if (settier.items != null)
                    {
                        for (int k = 0; k < settier.items.Length; k++)
                        {
                            // Null or empty item ids are dropped, so the list only holds usable
                            // identifiers.
                            if (!string.IsNullOrEmpty(settier.items[k]))
                            {
                                objets.Add(settier.items[k]);
                            }
                        }
                    }
                    // The stored key is trimmed, so a served key made only of spaces counts as no
                    // key.
                    paliers.Add(new UI2PalierDeSucces
                    {
                        palier = settier.tier,
                        cible = settier.target,
                        // Cible par clé servie telle quelle.
                        cleCible = (settier.target_key ?? string.Empty).Trim(),
                        libelles = UI2TexteServi.Lu(settier.labels),
                        baps = settier.rewards != null ? Mathf.Max(0, settier.rewards.soft) : 0,
                        objets = objets.AsReadOnly(),
                        // Un palier réclamé est nécessairement atteint, même si le serveur servait un
                        // état local incohérent.
                        atteint = settier.reached || settier.claimed,
                        debloqueLe = settier.unlocked_at ?? string.Empty,
                        reclame = settier.claimed,
                        reclameLe = settier.claimed ? (settier.claimed_at ?? string.Empty) : string.Empty
                    });
                }
                if (paliers.Count == 0)
                {
                    // Une famille sans aucun palier valide est sautée.
                    continue;
                }
                // Sorting happens after filtering, so served ranks 3, 1, 2 become 1, 2, 3. The
                // claim and display lookups rely on this order.
                paliers.Sort((a, b) => a.palier.CompareTo(b.palier));
                string categorie = (brute.category ?? string.Empty).Trim();
                // An unknown or empty category is logged but the family is still kept; CategorieDe
                // then gives it the default tint.
                if (Array.IndexOf(CategoriesConnues, categorie) < 0)
                {
                    Debug.LogWarning("[BBBUI2] " + CategorieInconnueTag
                        + " succes=" + brute.id.Trim()
                        + " categorie=" + (categorie.Length == 0 ? "(vide)" : categorie)
                        + " consequence=teinte-par-defaut");
                }
                // progressionParCle is true as soon as one kept tier has a non-empty trimmed
                // target key.
                familles.Add(new UI2FamilleDeSucces
                {
                    id = brute.id.Trim(),
                    categorie = categorie,
                    metrique = brute.metric ?? string.Empty,
                    titres = UI2TexteServi.Lu(brute.titles),
                    descriptions = UI2TexteServi.Lu(brute.descriptions),
                    progression = Mathf.Max(0, brute.progress),
                    progressionParCle = paliers.Exists(x => x.cleCible.Length > 0),
                    cleDeProgression = (brute.progress_key ?? string.Empty).Trim(),
                    paliers = paliers.AsReadOnly()
                });
                // Only kept tiers of kept families are counted, so the totals match Familles.
                // Example: tiers claimed, reached, and not reached give total 3, reached 2, to
                // claim 1.
                for (int n = 0; n < paliers.Count; n++)
                {
                    paliersTotal += 1;
                    paliersAtteints += paliers[n].atteint ? 1 : 0;
                    aReclamer += paliers[n].AReclamer ? 1 : 0;
                }
            }
            // Served is true even if every family was skipped, which is different from an unserved
            // state.
            return new UI2EtatDesSucces(
                true,
                familles,
                aReclamer,
                paliersTotal,
                paliersAtteints,
                wire.backfill_pending);
        }

        /// <summary>
        /// Le titre à afficher dans la langue courante, avec repli sur le texte <c>fr</c> servi, puis
        /// sur l'identifiant de la famille.
        /// </summary>
        public static string Titre(UI2FamilleDeSucces famille)
        {
            return Titre(famille, UI2Strings.CurrentLanguageCode());
        }

        /// <summary>
        /// La variante explicite — pour une langue fixée.
        /// </summary>
        public static string Titre(UI2FamilleDeSucces famille, string langue)
        {
            // Fallback order: served fr title, then family id, then empty text.
            string repli = string.IsNullOrEmpty(famille.titres.fr)
                ? (famille.id ?? string.Empty)
                : famille.titres.fr;
            return UI2TextesServis.Resoudre(famille.titres, null, repli, langue);
        }

        /// <summary>
        /// La description pour la langue donnée, avec repli sur le texte <c>fr</c> servi.
        /// </summary>
        public static string Description(UI2FamilleDeSucces famille, string langue)
        {
            return UI2TextesServis.Resoudre(
                famille.descriptions,
                null,
                famille.descriptions.fr ?? string.Empty,
                langue);
        }

        /// <summary>
        /// Le libellé du palier en langue donnée — le repli reste la donnée servie. Un libellé absent
        /// retombe sur le seuil chiffré : la ligne ne porte jamais de clé morte.
        /// </summary>
        public static string Libelle(UI2PalierDeSucces palier, string langue)
        {
            // With no fr label the target is formatted in the invariant culture, so 1000 shows as
            // "1000" with no locale separators.
            string repli = !string.IsNullOrEmpty(palier.libelles.fr)
                ? palier.libelles.fr
                : palier.cible.ToString(CultureInfo.InvariantCulture);
            return UI2TextesServis.Resoudre(palier.libelles, null, repli, langue);
        }

        /// <summary>
        /// Clé idempotente stable pour un POST de réclamation.
        /// </summary>
        public static string ClefDeReclamation(string id, int palier)
        {
            // The key depends only on the trimmed id and rank, so every retry of the same tier
            // sends the same key. Example: " wins " and 2 give "solvedex-ui2-succes-wins-t2".
            return "solvedex-ui2-succes-" + (id ?? string.Empty).Trim() + "-t" + palier.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Juge localement seulement l'état relu. Le serveur vérifie de nouveau au moment du claim.
        /// </summary>
        public static string Juger(string id)
        {
            UI2EtatDesSucces etat = Courant;
            UI2FamilleDeSucces famille;
            if (!etat.EssayerLaFamille(id, out famille))
            {
                // An unknown family on a served state is an unknown refusal; with no served state
                // it is the offline reason, which the caller marks as retryable.
                return etat.Servi ? RaisonInconnu : RaisonHorsLigne;
            }
            UI2PalierDeSucces palier;
            if (famille.EssayerLePalierAReclamer(out palier))
            {
                return string.Empty;
            }
            // With nothing to claim: every tier claimed means already claimed; otherwise some tier
            // is still unreached.
            return famille.Finie ? RaisonDejaReclame : RaisonPasAtteint;
        }

        /// <summary>
        /// Vrai quand la famille est servie et que chacun de ses paliers a été réclamé.
        /// </summary>
        public static bool EstFinie(string id)
        {
            UI2FamilleDeSucces famille;
            return Courant.EssayerLaFamille(id, out famille) && famille.Finie;
        }

        /// <summary>
        /// La carte de progression d'une famille, pour le palier affiché. Le compteur est plafonné au
        /// seuil du palier, et vaut le seuil une fois le palier atteint. Les succès ne rapportent
        /// jamais d'XP.
        /// </summary>
        public static UI2Progression.Succes Carte(UI2FamilleDeSucces famille, string langue)
        {
            UI2PalierDeSucces palier = famille.PalierAffiche;
            UI2Progression.CategorieDeSucces categorie = CategorieDe(famille.categorie);
            // Guards against a negative target so that Clamp gets a valid range.
            int cible = Mathf.Max(0, palier.cible);
            return new UI2Progression.Succes
            {
                clef = famille.id ?? string.Empty,
                termeTitre = string.Empty,
                repliTitre = Titre(famille, langue),
                termeDescription = string.Empty,
                repliDescription = string.Empty,
                icone = UI2Progression.IconeDeLaCategorie(categorie),
                categorie = categorie,
                courant = palier.atteint ? cible : Mathf.Clamp(famille.progression, 0, cible),
                cible = cible,
                // Les succès ne rapportent jamais d'XP ; leur promesse est un inventaire ou des BAPs,
                // affichés sur la fiche — jamais de "+0 XP" sur une carte réclamable.
                xp = 0
            };
        }

        /// <summary>
        /// La catégorie colorimétrique d'une famille — donnée de teinte servie, jamais de libellé.
        /// Une catégorie absente ou inconnue retombe sur la teinte par défaut : la donnée reste
        /// affichée.
        /// </summary>
        public static UI2Progression.CategorieDeSucces CategorieDe(string categorie)
        {
            // Exact, case-sensitive match on the value Lire stored after trimming. "arena" and
            // every unknown value share the default Combat tint.
            switch (categorie)
            {
                case "victory":
                case "ranked":
                    return UI2Progression.CategorieDeSucces.Maitrise;
                case "social":
                    return UI2Progression.CategorieDeSucces.Defense;
                case "loyalty":
                    return UI2Progression.CategorieDeSucces.Jardin;
                case "exploration":
                case "progression":
                    return UI2Progression.CategorieDeSucces.Collection;
                default:
                    return UI2Progression.CategorieDeSucces.Combat;
            }
        }

        /// <summary>
        /// Le résultat d'un POST de réclamation — promesse servie, ou refus avec sa raison.
        /// </summary>
        public struct VerdictDeReclamation
        {
            public bool reussi;
            /// <summary>Raison locale du refus, vide sur un succès.</summary>
            public string raison;
            /// <summary>Statut servi par le serveur — <see cref="UI2Succes.StatutReclame"/> ou <see cref="UI2Succes.StatutDejaReclame"/>.</summary>
            public string statut;
            /// <summary>BAPs promis, 0 sans récompense BAP.</summary>
            public int baps;
            /// <summary>Identifiants d'objets promis.</summary>
            public IList<string> objets;
            public bool rejoue;
            /// <summary>
            /// Le joueur avait déjà vu cette promesse : la célébration a eu lieu avant.
            /// </summary>
            public bool dejaCelebre;
            /// <summary>
            /// Un échec passager peut être retenté.
            /// </summary>
            public bool retentable;

            /// <summary>
            /// True uniquement sur un premier passage — jamais sur un rejeu idempotent ni sur un
            /// compte déjà servi comme réclamé.
            /// </summary>
            public bool ACelebrer
            {
                get
                {
                    // Only the "claimed" status celebrates; an already_claimed answer or a promise
                    // the player has already seen never does.
                    return reussi && string.Equals(statut, StatutReclame, StringComparison.Ordinal) && !dejaCelebre;
                }
            }

            public static VerdictDeReclamation Succes(
                string statut,
                int baps,
                IList<string> objets,
                bool rejoue,
                bool dejaCelebre)
            {
                return new VerdictDeReclamation
                {
                    reussi = true,
                    raison = string.Empty,
                    statut = statut ?? string.Empty,
                    baps = Mathf.Max(0, baps),
                    objets = objets ?? new List<string>().AsReadOnly(),
                    rejoue = rejoue,
                    dejaCelebre = dejaCelebre
                };
            }

            public static VerdictDeReclamation Refus(string raison, bool retentable)
            {
                return new VerdictDeReclamation
                {
                    reussi = false,
                    raison = raison ?? string.Empty,
                    statut = string.Empty,
                    objets = new List<string>().AsReadOnly(),
                    retentable = retentable
                };
            }
        }
        /// <summary>
        /// Demande au backend la réclamation du premier palier réclamable d'un succès. Rend faux, avec
        /// un verdict de refus, quand rien n'a été envoyé.
        /// </summary>
        public static bool DemanderLaReclamation(string id, System.Action<UI2Succes.VerdictDeReclamation> fini)
        {
            string raison = Juger(id);
            if (!string.IsNullOrEmpty(raison))
            {
                Rendre(fini, UI2Succes.VerdictDeReclamation.Refus(
                    raison,
                    string.Equals(raison, RaisonHorsLigne, StringComparison.Ordinal)));
                return false;
            }
            UI2FamilleDeSucces famille;
            UI2PalierDeSucces palier;
            // State is read again to get the tier itself. If it changed since Juger, the request
            // is refused as unknown instead of being sent.
            if (!UI2Succes.Courant.EssayerLaFamille(id, out famille) || !famille.EssayerLePalierAReclamer(out palier))
            {
                Rendre(fini, UI2Succes.VerdictDeReclamation.Refus(UI2Succes.RaisonInconnu, false));
                return false;
            }
            UI2BackendClient client = UI2BackendClient.Courant;
            if (client == null)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] " + UI2Succes.Tag
                    + " succes=" + famille.id + " palier=" + palier.palier + " raison=aucun-client"
                    + " consequence=aucune-reclamation");
                Rendre(fini, UI2Succes.VerdictDeReclamation.Refus(UI2Succes.RaisonHorsLigne, true));
                return false;
            }
            // A true return only means the request was sent. The verdict reaches fini later,
            // through the client.
            client.ReclamerUnSucces(famille.id, palier.palier, UI2Succes.ClefDeReclamation(famille.id, palier.palier), fini);
            return true;
        }

        internal static void Rendre(
            System.Action<UI2Succes.VerdictDeReclamation> fini, UI2Succes.VerdictDeReclamation verdict)
        {
            if (fini != null)
            {
                fini(verdict);
            }
        }

        /// <summary>
        /// Succès débloqués apportés par un reçu de commit, lus depuis le jeton brut
        /// (<c>snapshot.succes.unlocked</c>). Le reçu n'est déclaré évalué que si le serveur a servi ce
        /// bloc.
        /// </summary>
        public static void LireDuRecu(JToken json, ref UI2Recus.Recu recu)
        {
            // The receipt is reset first, so a receipt without this block reads as not evaluated
            // and has an empty list.
            recu.succesEvalues = false;
            recu.succesDebloques = new List<UI2SuccesDebloque>().AsReadOnly();
            JObject snapshot = json is JObject ? json["snapshot"] as JObject : null;
            JObject succes = snapshot != null ? snapshot["succes"] as JObject : null;
            JArray debloques = succes != null ? succes["unlocked"] as JArray : null;
            // A missing unlocked array means not evaluated. A present but empty array means
            // evaluated with nothing unlocked.
            if (debloques == null)
            {
                return;
            }
            List<UI2SuccesDebloque> lus = new List<UI2SuccesDebloque>();
            foreach (JToken brut in debloques)
            {
                JObject objet = brut as JObject;
                if (objet == null)
                {
                    continue;
                }
                // Type checks skip a non-string id or a non-integer tier instead of letting a cast
                // throw; a tier served as 2.0 is skipped.
                string id = objet["achievement_id"] != null && objet["achievement_id"].Type == JTokenType.String
                    ? (string)objet["achievement_id"] : null;
                int palier = objet["tier"] != null && objet["tier"].Type == JTokenType.Integer ? (int)objet["tier"] : 0;
                if (string.IsNullOrWhiteSpace(id) || palier <= 0)
                {
                    continue;
                }
                lus.Add(new UI2SuccesDebloque
                {
                    id = id.Trim(),
                    palier = palier,
                    titres = TexteDuJeton(objet["titles"]),
                    libelles = TexteDuJeton(objet["labels"])
                });
            }
            recu.succesEvalues = true;
            recu.succesDebloques = lus.AsReadOnly();
        }

        /// <summary>
        /// Le texte fr/en porté par un jeton JSON brut — null ou mal formé donnent un texte vide,
        /// jamais une exception.
        /// </summary>
        private static UI2TexteServi TexteDuJeton(JToken jeton)
        {
            // Non-object tokens give an empty text, and non-string fr or en values become null
            // before reading.
            JObject objet = jeton as JObject;
            if (objet == null)
            {
                return default(UI2TexteServi);
            }
            return UI2TexteServi.Lu(new UI2TexteServiWire
            {
                fr = objet["fr"] != null && objet["fr"].Type == JTokenType.String ? (string)objet["fr"] : null,
                en = objet["en"] != null && objet["en"].Type == JTokenType.String ? (string)objet["en"] : null
            });
        }

        /// <summary>Catégories connues servies par <c>/me/achievements</c>.</summary>
        private static readonly string[] CategoriesConnues =
        {
            "arena", "victory", "loyalty", "exploration", "social", "progression", "ranked"
        };

        // ---------------------------------------------------------------------
        // Jetons JSON — la forme exacte de la route, rien de plus.
        // ---------------------------------------------------------------------

        [Serializable]
        private sealed class RecompenseWire { public int soft; }

        /// <summary>
        /// Field names must match the JSON keys exactly, because the deserializer binds by name;
        /// renaming one silently leaves it at its default.
        /// </summary>
        [Serializable]
        private sealed class PalierWire
        {
            public int tier;
            public int target;
            /// <summary>
            /// Cible par clé du succès (<c>target_key</c>) — vide pour un succès à cible chiffrée.
            /// </summary>
            public string target_key;
            public UI2TexteServiWire labels;
            public RecompenseWire rewards;
            public string[] items;
            public bool reached;
            public string unlocked_at;
            public bool claimed;
            public string claimed_at;
        }

        [Serializable]
        private sealed class FamilleWire
        {
            public string id;
            public string category;
            public string metric;
            public UI2TexteServiWire titles;
            public UI2TexteServiWire descriptions;
            public int progress;
            public string progress_key;
            public PalierWire[] tiers;
        }

        [Serializable]
        private sealed class EtatWire
        {
            public FamilleWire[] families;
            /// <summary>
            /// Rattrapage d'après-coup en cours — faux quand le champ manque.
            /// </summary>
            public bool backfill_pending;
        }
    }
}
