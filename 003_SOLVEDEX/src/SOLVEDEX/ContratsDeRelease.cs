using System;
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.Net.Skeleton;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLVEDEX
{
    /// <summary>
    /// Les deux tables que toute release doit garder figees : le <b>cast</b> — index fil →
    /// personnage — et les <b>cartes</b> — id → cle.
    ///
    /// <para><b>Deux garanties, deux temps</b> : le format garantit que les listes lues sont bien
    /// formees (<see cref="Refus"/>) ; le jugement entre deux releases (<see cref="Juger"/>)
    /// garantit que la plus recente ne renumerote rien de ce que la precedente avait deja
    /// livre.</para>
    /// </summary>
    public sealed class ContratsDeRelease
    {
        /// <summary>Cle du cast dans le contrat de release — et qualificatif de tout refus portant dessus.</summary>
        public const string ChampDuCast = "cast";

        /// <summary>Cle des cartes dans le contrat de release — et qualificatif de tout refus portant dessus.</summary>
        public const string ChampDesCartes = "cartes";

        /// <summary>Reference de provenance requise : un contrat qui ne nomme pas le catalogue qu'il protege ne borne rien.</summary>
        public const string CatalogueDuCast = "HermesCastCatalog";

        /// <summary>
        /// Borne de FORMAT : l'index de fil est un octet, une table plus longue ne se represente pas.
        /// </summary>
        public const int CastMaximum = 255;

        /// <summary>Plus haut id de carte utilisable, 255 reste la valeur sentinelle « zero carte ».</summary>
        public const int IdDeCarteMaximum = 254;

        /// <summary>Longueur maximale d'une cle de carte, en points de code.</summary>
        public const int CleDeCarteMaximum = 64;

        /// <summary>
        /// Longueur maximale du nom affiche d'une creature, en points de code.
        /// </summary>
        public const int NomAfficheMaximum = 64;

        /// <summary>Anomalie : une creature de reference a change d'index.</summary>
        public const string RefusOrdreDuCastRompu = "ORDRE_DU_CAST_ROMPU";

        /// <summary>
        /// Anomalie : un id de carte deja livre designe une autre cle. Les map_ids archives
        /// changeraient de sens ; une carte neuve prend un id neuf.
        /// </summary>
        public const string RefusIdDeCarteReutilise = "ID_DE_CARTE_REUTILISE";

        private readonly List<Creature> cast;
        private readonly List<Carte> cartes;

        /// <summary>
        /// Construction VALIDANTE : les cartes sont rangees par id puis les deux tables sont
        /// jugees ; un contrat invalide leve <see cref="InvalidOperationException"/>.
        /// </summary>
        public ContratsDeRelease(IEnumerable<Creature> cast, IEnumerable<Carte> cartes)
        {
            // A null input becomes an empty table, which Refus then rejects as empty rather than
            // throwing NullReferenceException.
            this.cast = new List<Creature>(cast ?? new Creature[0]);
            this.cartes = new List<Carte>(cartes ?? new Carte[0]);
            // La forme CANONIQUE range les cartes par id : deux fichiers equivalents doivent
            // sortir OCTET POUR OCTET identiques.
            this.cartes.Sort((a, b) => a == null || b == null ? 0 : a.Id.CompareTo(b.Id));
            // Validation runs after sorting, so strictly increasing ids test uniqueness of the
            // stored order, not the input order.
            string refus = Refus(this.cast, this.cartes);
            if (refus != null) throw new InvalidOperationException("Contrats de release invalides : " + refus + ".");
        }

        /// <summary>Creatures du jeu, rang par rang. L'INDEX est figé à vie.</summary>
        public IReadOnlyList<Creature> Cast { get { return cast; } }

        /// <summary>Cartes du jeu. L'<c>Id</c> est figé à vie.</summary>
        public IReadOnlyList<Carte> Cartes { get { return cartes; } }

        /// <summary>Premiere raison de refuser les deux tables, ou null.</summary>
        private static string Refus(List<Creature> cast, List<Carte> cartes)
        {
            if (cast.Count == 0) return "cast.creatures vide";
            if (cast.Count > CastMaximum)
                return "cast.creatures porte " + cast.Count + " entrées (au plus " + CastMaximum
                    + ", l'octet de fil)";
            // Case-insensitive: "Wolf" and "wolf" are duplicates, consistent with the
            // case-insensitive slug comparison in Juger.
            var vus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < cast.Count; i++)
            {
                var creature = cast[i];
                if (creature == null) return "cast.creatures[" + i + "] nul";
                if (string.IsNullOrEmpty(creature.Slug) || !string.Equals(creature.Slug, creature.Slug.Trim(), StringComparison.Ordinal))
                    return "cast.creatures[" + i + "].slug vide ou bordé d'espaces";
                // Case-insensitive prefix test, so "CHR_x" is also refused.
                if (creature.Slug.StartsWith("chr_", StringComparison.OrdinalIgnoreCase))
                    return "cast.creatures[" + i + "].slug `" + creature.Slug + "` occupe l'espace réservé aux créatures générées (chr_)";
                if (string.IsNullOrEmpty(creature.NomAffiche) || creature.NomAffiche.Trim().Length == 0)
                    return "cast.creatures[" + i + "].display_name vide";
                // The limit counts code points: 64 emoji written as surrogate pairs are 128 chars
                // of Length and still pass.
                if (PointsDeCode(creature.NomAffiche) > NomAfficheMaximum || !EncodableEnUtf8(creature.NomAffiche))
                    return "cast.creatures[" + i + "].display_name : au plus " + NomAfficheMaximum
                        + " caractères, encodable en UTF-8";
                if (!vus.Add(creature.Slug))
                    return "cast.creatures[" + i + "].slug `" + creature.Slug + "` en double (casse comprise)";
            }
            if (cartes.Count == 0) return "cartes.cartes vide";
            var clesVues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int idPrecedent = -1;
            for (int i = 0; i < cartes.Count; i++)
            {
                var carte = cartes[i];
                if (carte == null) return "cartes.cartes[" + i + "] nulle";
                if (carte.Id < 0 || carte.Id > IdDeCarteMaximum)
                    return "cartes.cartes[" + i + "].id " + carte.Id.ToString(CultureInfo.InvariantCulture) + " hors de 0.." + IdDeCarteMaximum;
                // After the constructor's sort, equal ids are adjacent, so this single test also
                // catches duplicate ids.
                if (carte.Id <= idPrecedent)
                    return "cartes.cartes[" + i + "].id " + carte.Id.ToString(CultureInfo.InvariantCulture) + " : ids non strictement croissants (doublon ?)";
                idPrecedent = carte.Id;
                if (!OnlineRandomMapPolicy.IsValidKey(carte.Cle))
                    return "cartes.cartes[" + i + "].cle invalide (vide, bordée d'espaces, ou porte un séparateur)";
                if (PointsDeCode(carte.Cle) > CleDeCarteMaximum || !EncodableEnUtf8(carte.Cle))
                    return "cartes.cartes[" + i + "].cle : au plus " + CleDeCarteMaximum
                        + " caractères, encodable en UTF-8";
                if (!clesVues.Add(carte.Cle))
                    return "cartes.cartes[" + i + "].cle `" + carte.Cle + "` en double (comparaison sans la casse)";
            }
            return null;
        }

        private static int PointsDeCode(string texte)
        {
            // `Length` compte les unites UTF-16 ; la borne porte sur les POINTS DE CODE.
            // Une paire de substitution compte pour un seul point de code.
            var n = 0;
            for (var i = 0; i < texte.Length; i++)
            {
                // A high surrogate without a following low one counts as a single point;
                // EncodableEnUtf8 refuses it separately.
                if (char.IsHighSurrogate(texte[i]) && i + 1 < texte.Length && char.IsLowSurrogate(texte[i + 1])) i++;
                n++;
            }
            return n;
        }

        private static bool EncodableEnUtf8(string texte)
        {
            // .NET ne REJETTE PAS les surrogates isoles au codage : il les remplace par U+FFFD.
            // Un surrogate sans paire n'appartient a aucun caractere et est refuse ici.
            for (var i = 0; i < texte.Length; i++)
            {
                if (char.IsHighSurrogate(texte[i]))
                {
                    // A high surrogate at the end of the string or before a non-low char is
                    // unpaired.
                    if (i + 1 >= texte.Length || !char.IsLowSurrogate(texte[i + 1])) return false;
                    i++;
                }
                else if (char.IsLowSurrogate(texte[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Forme CANONIQUE : deux contrats equivalents sortent octet pour octet identiques.
        /// </summary>
        public JObject EnJson()
        {
            var creatures = new JArray();
            // Creature order is written unchanged because the index is the wire identity; only
            // maps are re-sorted.
            for (int i = 0; i < cast.Count; i++) creatures.Add(new JObject { ["slug"] = cast[i].Slug, ["display_name"] = cast[i].NomAffiche });
            var cartesJson = new JArray();
            for (int i = 0; i < cartes.Count; i++) cartesJson.Add(new JObject { ["id"] = cartes[i].Id, ["cle"] = cartes[i].Cle });
            return new JObject
            {
                [ChampDuCast] = new JObject { ["catalog"] = CatalogueDuCast, ["count"] = cast.Count, ["creatures"] = creatures },
                [ChampDesCartes] = new JObject { ["count"] = cartes.Count, [ChampDesCartes] = cartesJson },
            };
        }

        /// <summary>Les octets qu'on cosigne : JSON canonique sans espaces.</summary>
        public string Canonique()
        {
            // Property order follows the construction order above, so the output depends only on
            // the contents of the two tables.
            return EnJson().ToString(Formatting.None);
        }

        /// <summary>
        /// Lit les deux tables d'un bloc de manifeste. <b>Refus</b>
        /// (<see cref="InvalidOperationException"/>) si le bloc ou l'une des tables est absent
        /// ou mal forme.
        /// </summary>
        public static ContratsDeRelease Lire(JToken jeton)
        {
            // Exact keys at every level: an unknown field refuses the manifest instead of being
            // ignored.
            var bloc = ObjetAuxClesExactes(jeton, "contracts", ChampDuCast, ChampDesCartes);
            var cast = bloc[ChampDuCast];
            var cartes = bloc[ChampDesCartes];

            var objet = ObjetAuxClesExactes(cast, "contracts.cast",
                "catalog", "count", "creatures");
            var catalogue = objet["catalog"];
            // Type is checked before casting, so a number or object is refused instead of being
            // converted to text.
            if (catalogue == null || catalogue.Type != JTokenType.String || !string.Equals((string)catalogue, CatalogueDuCast, StringComparison.Ordinal))
                throw Refuse("`contracts.cast.catalog` doit valoir `" + CatalogueDuCast + "`");
            var creatures = objet["creatures"] as JArray;
            if (creatures == null) throw Refuse("`contracts.cast.creatures` n'est pas un tableau");
            // The declared count must match the array length, e.g. count 3 with 2 creatures is
            // refused.
            ExigerLeCompte(objet["count"], creatures.Count, "contracts.cast.count");
            var liste = new List<Creature>(creatures.Count);
            for (int i = 0; i < creatures.Count; i++)
            {
                var entree = ObjetAuxClesExactes(creatures[i], "contracts.cast.creatures[" + i + "]", "slug", "display_name");
                liste.Add(new Creature(
                    Texte(entree, "slug", "contracts.cast.creatures[" + i + "]"),
                    Texte(entree, "display_name", "contracts.cast.creatures[" + i + "]")));
            }

            var objetCartes = ObjetAuxClesExactes(cartes, "contracts.cartes",
                "count", ChampDesCartes);
            var cartesJson = objetCartes[ChampDesCartes] as JArray;
            if (cartesJson == null) throw Refuse("`contracts.cartes.cartes` n'est pas un tableau");
            ExigerLeCompte(objetCartes["count"], cartesJson.Count, "contracts.cartes.count");
            var liste2 = new List<Carte>(cartesJson.Count);
            // -1 avant toute carte : l'id 0 est le premier recevable.
            int idPrecedent = -1;
            for (int i = 0; i < cartesJson.Count; i++)
            {
                var entree = ObjetAuxClesExactes(cartesJson[i], "contracts.cartes.cartes[" + i + "]", "id", "cle");
                var idJson = entree["id"];
                // Un ENTIER JSON : une chaine numerique ou un flottant seraient convertibles
                // par Newtonsoft, et l'ordre ne se jugerait plus sur ce que le fichier
                // dit vraiment.
                if (idJson == null || idJson.Type != JTokenType.Integer)
                    throw Refuse("`contracts.cartes.cartes[" + i + "].id` n'est pas un entier JSON");
                // The cast to long follows the Integer check, so no rounding can happen; a value
                // beyond long range fails here and is not reformulated as a refusal.
                long id = (long)idJson;
                if (id < 0 || id > IdDeCarteMaximum)
                    throw Refuse("`contracts.cartes.cartes[" + i + "].id` hors de 0.." + IdDeCarteMaximum);
                // Unlike the constructor, which sorts first, Lire requires ascending ids in the
                // file itself; an out-of-order file is refused even if the ids are unique.
                if (id <= idPrecedent)
                    throw Refuse("`contracts.cartes.cartes` : ids non strictement croissants au rang " + i);
                // Safe narrowing: id is already bounded to 0..254.
                idPrecedent = (int)id;
                liste2.Add(new Carte((int)id, Texte(entree, "cle", "contracts.cartes.cartes[" + i + "]")));
            }

            // Le constructeur juge de nouveau (doublons de cle, bornes) ; son refus est
            // reformule en refus de manifeste.
            try { return new ContratsDeRelease(liste, liste2); }
            catch (InvalidOperationException e) { throw Refuse(e.Message); }
        }

        /// <summary>Objet JSON dont les clés doivent ÊTRE EXACTEMENT <paramref name="cles"/> — aucune de plus, aucune de moins.</summary>
        private static JObject ObjetAuxClesExactes(JToken jeton, string contexte, params string[] cles)
        {
            var objet = jeton as JObject;
            if (objet == null) throw Refuse("`" + contexte + "` absent ou n'est pas un objet");
            var attendues = new HashSet<string>(cles, StringComparer.Ordinal);
            foreach (var paire in objet)
            {
                if (!attendues.Contains(paire.Key))
                    throw Refuse("`" + contexte + "` porte une clé inconnue `" + paire.Key + "` (clés exactes : " + string.Join(", ", cles) + ")");
            }
            for (int i = 0; i < cles.Length; i++)
                if (objet[cles[i]] == null) throw Refuse("`" + contexte + "." + cles[i] + "` absent");
            return objet;
        }

        private static void ExigerLeCompte(JToken compte, int attendu, string contexte)
        {
            if (compte == null || compte.Type != JTokenType.Integer) throw Refuse("`" + contexte + "` n'est pas un entier JSON");
            // The long comparison avoids overflow on counts larger than int.
            if ((long)compte != attendu) throw Refuse("`" + contexte + "` = " + (long)compte + " contredit la longueur de la liste (" + attendu + ")");
        }

        private static string Texte(JObject objet, string cle, string contexte)
        {
            var jeton = objet[cle];
            if (jeton == null || jeton.Type != JTokenType.String) throw Refuse("`" + contexte + "." + cle + "` n'est pas un texte");
            return (string)jeton;
        }

        private static InvalidOperationException Refuse(string raison)
        {
            return new InvalidOperationException("Manifeste refusé : " + raison + ".");
        }

        /// <summary>
        /// Comparaison release a release — les defauts sont rendus, jamais leves. Une release
        /// plus recente ne change l'index d'aucune creature de reference et ne fait designer
        /// a aucun id de carte deja livre une autre cle.
        /// </summary>
        /// <param name="castDeReference">Cast embarque par le bundle deja actif (<c>null</c> s'il n'existe aucun historique — un premier bundle ne juge rien).</param>
        /// <param name="cartesDeReference">Cartes embarquees par le bundle deja actif.</param>
        /// <param name="courant">Contrats de la release entrante.</param>
        /// <returns>Les defauts concrets, prêts à journaliser.</returns>
        public static List<string> Juger(IReadOnlyList<Creature> castDeReference,
            IReadOnlyList<Carte> cartesDeReference, ContratsDeRelease courant)
        {
            var anomalies = new List<string>();
            if (courant == null) { anomalies.Add("contrats courants absents"); return anomalies; }
            if (castDeReference != null)
            {
                // Only the shared prefix is compared: appending creatures or dropping trailing
                // ones raises no anomaly.
                int borne = Math.Min(castDeReference.Count, courant.cast.Count);
                for (int i = 0; i < borne; i++)
                {
                    if (!string.Equals(castDeReference[i].Slug, courant.cast[i].Slug, StringComparison.OrdinalIgnoreCase))
                    {
                        anomalies.Add(RefusOrdreDuCastRompu + " — l'index " + i + " valait `" + castDeReference[i].Slug
                            + "` dans la référence et vaut `" + courant.cast[i].Slug
                            + "` : toutes les créatures suivantes changeraient d'index sur le fil. "
                            + "Un personnage s'ajoute EN FIN de catalogue, jamais au milieu.");
                        // Stops at the first break: every later index would shift too, so a single
                        // anomaly is reported.
                        break;
                    }
                }
            }
            if (cartesDeReference != null)
            {
                // Un id omis est un effacement legitime. Ce qu'on refuse : le MEME id designant
                // une autre cle — les map_ids persistes changeraient de sens.
                var desCourant = new Dictionary<int, string>();
                // Ids are unique after construction, so overwriting in the dictionary never loses
                // an entry.
                for (int i = 0; i < courant.cartes.Count; i++) desCourant[courant.cartes[i].Id] = courant.cartes[i].Cle;
                for (int i = 0; i < cartesDeReference.Count; i++)
                {
                    string nouvelle;
                    if (desCourant.TryGetValue(cartesDeReference[i].Id, out nouvelle)
                        && !string.Equals(nouvelle, cartesDeReference[i].Cle, StringComparison.OrdinalIgnoreCase))
                        anomalies.Add(RefusIdDeCarteReutilise + " — l'id " + cartesDeReference[i].Id
                            + " désignait `" + cartesDeReference[i].Cle + "` dans la référence"
                            + " et désigne `" + nouvelle + "` : les map_ids archivés"
                            + " changeraient de sens. Une carte neuve prend"
                            + " un id NEUF.");
                }
            }
            return anomalies;
        }

        /// <summary>Une créature du catalogue : son slug et son nom affiché.</summary>
        public sealed class Creature
        {
            /// <summary>Cree une entree de catalogue.</summary>
            public Creature(string slug, string nomAffiche) { Slug = slug; NomAffiche = nomAffiche; }
            /// <summary>Slug de la creature.</summary>
            public string Slug { get; }
            /// <summary>Nom affiche.</summary>
            public string NomAffiche { get; }
        }

        /// <summary>
        /// Une carte du catalogue, <b>par son id</b> (<see cref="Id"/>).
        /// </summary>
        public sealed class Carte
        {
            /// <summary>Cree une carte a id stable.</summary>
            public Carte(int id, string cle) { Id = id; Cle = cle; }
            /// <summary>Id de la carte (0 à 254), figé à vie.</summary>
            public int Id { get; }
            /// <summary>Cle de la carte.</summary>
            public string Cle { get; }
        }
    }
}
