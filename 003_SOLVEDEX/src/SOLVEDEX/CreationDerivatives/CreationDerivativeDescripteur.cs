/*
 * Parses and validates a closed JSON descriptor that lists the two platform derivatives of a
 * creature or cosmetic. The input is either bare (Lire) or wrapped in a ready envelope
 * (LireLaReponse). Both readers bound size and nesting before parsing, then pass the value to
 * Valider. Valider checks every object for an exact key set, recomputes each variant's derivation
 * key with Cle, checks each fab URL against a content or creation prefix, and finally checks the
 * seal over all fields except its own. Every failure, including unexpected exceptions, surfaces as
 * Refus with a short guard string. PrefixeDeLaRoute and RouteDuDescripteur derive the routes and
 * prefixes that callers pass back into the readers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using SOLVEDEX.Assemblage.Fab2;

namespace SOLVEDEX.CreationDerivatives
{
    /// <summary>Descripteur fermé des dérivés d'un contenu et du montage associé.</summary>
    public sealed class CreationDerivativeDescripteur
    {
        public const string Schema = "solvedex.creation-derivatives/3";
        public const string SchemaDeLaCle = "solvedex.creation-derivation-key/3";
        public const string SchemaDuMontage = "solvedex.cosmetic-mount/1";
        /// <summary>
        /// Byte cap for a bare descriptor. LireLaReponse allows 4096 more bytes for the envelope
        /// and applies this cap to the re-encoded inner descriptor.
        /// </summary>
        public const int OctetsMaximaux = 65536;
        /// <summary>
        /// Nesting cap for a bare descriptor; the envelope gets one extra level. ToString also uses
        /// this value as the number of fingerprint characters it prints.
        /// </summary>
        public const int ProfondeurMaximale = 12;
        /// <summary>
        /// Inclusive upper bound accepted for a variant's fab byte count.
        /// </summary>
        public const long TailleMaximale = 9007199254740991L;

        /// <summary>
        /// One validated entry of variants, filled by Valider. CleDeDerivation has already been
        /// checked against Cle, and FabUrl against the expected base plus FabSha256 plus .fab.
        /// </summary>
        public sealed class Variante
        {
            public string Plateforme;
            public string FormatGpu;
            public string CleDeDerivation;
            public string FabSha256;
            public long FabOctets;
            public string FabUrl;
        }

        public sealed class Partie
        {
            public string Role;
            public string Chemin;
        }

        /// <summary>
        /// Mounting data of a cosmetic; for creatures MontageDePiece stays null.
        /// </summary>
        public sealed class Montage
        {
            public string Emplacement;
            public string TypeDePiece;
            public string Forme;
            public readonly List<Partie> Parties = new List<Partie>();
        }

        /// <summary>
        /// Single rejection type of the readers. Garde holds the short code of the failed check,
        /// such as id-demande or montage-forme, and the message prefixes it.
        /// </summary>
        public sealed class Refus : Exception
        {
            public readonly string Garde;

            public Refus(string garde) : base("descripteur_invalide : " + garde)
            {
                Garde = garde;
            }
        }

        public string Id;
        public string Sorte;
        public long VersionDeContenu;
        public long VersionDuPaquet;
        public string SourceDistribution;
        public string AlgorithmeDeFabrique;
        public string SourceFabrique;
        public string Recette;
        public string Abi;
        public string Empreinte;
        public string PrefixeDesFichiers;
        public readonly List<Variante> Variantes = new List<Variante>();
        public Montage MontageDePiece;
        /// <summary>
        /// Parsed descriptor, used by Attendu; after LireLaReponse this is the inner descriptor
        /// value, not the envelope.
        /// </summary>
        public FabJsonValeur Document;
        /// <summary>
        /// Canonical bytes of Document, computed only after every check has passed.
        /// </summary>
        public byte[] OctetsCj1;

        public bool EstUnCorps { get { return Sorte == "creature"; } }
        /// <summary>
        /// Linear lookup by exact platform string that returns null when absent. After Valider the
        /// list holds exactly the android variant, then the windows variant.
        /// </summary>
        public Variante Pour(string plateforme)
        {
            foreach (Variante variante in Variantes)
                if (variante.Plateforme == plateforme) return variante;
            return null;
        }
        public FabAttendu Attendu(string plateforme) { return FabAttendu.De(Document, plateforme, true); }

        /// <summary>
        /// An identity is a fixed prefix plus exactly 32 lowercase hex digits; \A and \z anchor the
        /// whole string, so a trailing newline is refused.
        /// </summary>
        static readonly Regex IdCorps = new Regex(@"\Achr_[0-9a-f]{32}\z", RegexOptions.Compiled);
        static readonly Regex IdPiece = new Regex(@"\Acos_[0-9a-f]{32}\z", RegexOptions.Compiled);
        static readonly Regex IdCreation = new Regex(@"\Acre_[0-9a-f]{32}\z", RegexOptions.Compiled);

        /// <summary>
        /// Exact key set required at the descriptor's top level; Fermer refuses an object with a
        /// different count or a missing key.
        /// </summary>
        static readonly string[] ChampsDuDescripteur = new string[]
        {
            "content_version", "descriptor_sha256", "id", "kind", "mount",
            "recipe_sha256", "required_targets", "runtime_abi_sha256", "schema",
            "source", "variants"
        };

        /// <summary>Lit et valide un descripteur nu.</summary>
        public static CreationDerivativeDescripteur Lire(byte[] octets, string sorte, string id,
                                                         string prefixeDesFichiers, string abiDuLecteur)
        {
            // Size and depth are checked on the raw bytes first, so oversized or deeply nested
            // input never reaches the parser.
            if (octets == null || octets.Length == 0) throw new Refus("vide");
            if (octets.Length > OctetsMaximaux) throw new Refus("taille");
            if (FabJson.Profondeur(octets, 0, octets.Length) > ProfondeurMaximale) throw new Refus("profondeur");
            FabJsonValeur document;
            // A parser error keeps its message; any other exception keeps only its type name.
            try { document = FabJson.AnalyserDocument(octets); }
            catch (FabJsonErreur erreur) { throw new Refus("json:" + erreur.Message); }
            catch (Exception erreur) { throw new Refus("json:" + erreur.GetType().Name); }
            // Refus passes through unchanged so its guard survives; any other exception from
            // validation becomes exception:TypeName.
            try { return Valider(document, sorte, id, prefixeDesFichiers, abiDuLecteur); }
            catch (Refus) { throw; }
            catch (Exception erreur) { throw new Refus("exception:" + erreur.GetType().Name); }
        }

        /// <summary>Réponse de `descriptor` : enveloppe fermée { descriptor, state = ready }.</summary>
        public static CreationDerivativeDescripteur LireLaReponse(byte[] corps, string sorte, string id,
                                                                  string prefixeDesFichiers, string abiDuLecteur)
        {
            if (corps == null || corps.Length == 0) throw new Refus("reponse-vide");
            // The envelope may be 4096 bytes larger than a bare descriptor; the inner descriptor's
            // own size is checked after re-encoding.
            if (corps.Length > OctetsMaximaux + 4096) throw new Refus("reponse-taille");
            if (FabJson.Profondeur(corps, 0, corps.Length) > ProfondeurMaximale + 1) throw new Refus("profondeur");
            FabJsonValeur lu;
            try { lu = FabJson.AnalyserDocument(corps); }
            catch (Exception erreur) { throw new Refus("json:" + erreur.GetType().Name); }
            // The envelope must hold exactly descriptor and state and no other key.
            if (!lu.EstObjet || lu.Count != 2 || !lu.Contient("descriptor") || !lu.Contient("state"))
                throw new Refus("enveloppe");
            if (lu["state"].Sorte != FabJsonSorte.Chaine || lu["state"].Chaine != "ready") throw new Refus("enveloppe-etat");
            FabJsonValeur descripteur = lu["descriptor"];
            byte[] canonique;
            // Re-encoding the inner value to canonical bytes measures its size regardless of
            // envelope whitespace. An encoding failure is refused as non-canonical.
            try { canonique = FabCj1.Octets(descripteur); }
            catch (Exception erreur) { throw new Refus("descripteur-non-canonique:" + erreur.GetType().Name); }
            if (canonique.Length > OctetsMaximaux) throw new Refus("taille");
            try { return Valider(descripteur, sorte, id, prefixeDesFichiers, abiDuLecteur); }
            catch (Refus) { throw; }
            catch (Exception erreur) { throw new Refus("exception:" + erreur.GetType().Name); }
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure. Fields are copied into r as
        /// they pass, and r is returned only when every check has succeeded.
        /// </summary>
        static CreationDerivativeDescripteur Valider(FabJsonValeur d, string sorteDemandee, string idDemande,
                                                     string prefixe, string abiDuLecteur)
        {
            Fermer(d, ChampsDuDescripteur, "descripteur");
            Exiger(Chaine(d, "schema") == Schema, "schema");
            CreationDerivativeDescripteur r = new CreationDerivativeDescripteur { Document = d };
            r.Id = Chaine(d, "id");
            r.Sorte = Chaine(d, "kind");
            // The kind picks the id pattern: creature needs chr_ and cosmetic needs cos_. Any
            // other kind fails identite.
            Exiger(r.Sorte == "creature" ? IdCorps.IsMatch(r.Id) : (r.Sorte == "cosmetic" && IdPiece.IsMatch(r.Id)), "identite");
            // A null requested kind or id skips that comparison.
            if (sorteDemandee != null) Exiger(r.Sorte == sorteDemandee, "sorte-demandee");

            if (idDemande != null) Exiger(r.Id == idDemande, "id-demande");
            // content_version must be an integer from 1 to int.MaxValue, and it feeds Cle.
            r.VersionDeContenu = Entier(d, "content_version", 1, int.MaxValue);
            FabJsonValeur source = d["source"];
            Fermer(source, new string[] { "distribution_sha256", "factory_input", "package_format_version" }, "source");
            // Package versions 1 and 2 are accepted here; cosmetics are restricted to 1 below.
            r.VersionDuPaquet = Entier(source, "package_format_version", 1, 2);
            r.SourceDistribution = Sha(source, "distribution_sha256");
            FabJsonValeur entreeDeFabrique = source["factory_input"]; Fermer(entreeDeFabrique, new string[] { "algorithm", "sha256" }, "factory_input");
            r.AlgorithmeDeFabrique = Chaine(entreeDeFabrique, "algorithm"); r.SourceFabrique = Sha(entreeDeFabrique, "sha256");
            if (r.EstUnCorps)
            {
                // Chaque version de paquet de corps a son algorithme de fabrique.
                string attendu = r.VersionDuPaquet == 1
                    ? "hermes-character-package-v1" : "hermes-character-package-v2";
                Exiger(r.AlgorithmeDeFabrique == attendu, "algorithme-du-corps");
            }
            else
            {
                Exiger(r.VersionDuPaquet == 1, "version-du-paquet-de-piece");
                Exiger(r.AlgorithmeDeFabrique == "solvedex-directory-v1", "algorithme-de-piece");
                // For a cosmetic the factory input is the distribution itself, so both hashes must
                // be equal.
                Exiger(r.SourceFabrique == r.SourceDistribution, "empreinte-de-piece");
            }
            r.Recette = Sha(d, "recipe_sha256"); r.Abi = Sha(d, "runtime_abi_sha256");
            // A null reader ABI accepts any runtime_abi_sha256.
            if (abiDuLecteur != null) Exiger(r.Abi == abiDuLecteur, "abi_differente");

            FabJsonValeur cibles = d["required_targets"];
            // Targets are positional: index 0 must be android/astc and index 1 must be
            // windows/bc7.
            Exiger(cibles.EstTableau && cibles.Count == 2, "required_targets");
            Cible(cibles[0], "android", "astc"); Cible(cibles[1], "windows", "bc7");
            FabJsonValeur variantes = d["variants"]; Exiger(variantes.EstTableau && variantes.Count == 2, "variants");
            // Default URL base by kind; a valid creation prefix replaces it below.
            string base_ = r.EstUnCorps ? "/content/characters/" + r.Id + "/derivatives/" : "/content/cosmetics/" + r.Id + "/derivatives/";
            r.PrefixeDesFichiers = prefixe;
            if (prefixe != null)
            {
                // The prefix must read /creations/v1/<creation>/approval/derivatives/. If the two
                // literals overlap, the computed length is negative and Substring throws, and the
                // reader's wrapper reports exception:ArgumentOutOfRangeException.
                Exiger(prefixe.StartsWith("/creations/v1/", StringComparison.Ordinal) && prefixe.EndsWith("/approval/derivatives/", StringComparison.Ordinal), "prefixe");
                string creation = prefixe.Substring("/creations/v1/".Length,
                    prefixe.Length - "/creations/v1/".Length - "/approval/derivatives/".Length);
                // For /creations/v1/cre_<32 hex>/approval/derivatives/ the extracted segment is
                // cre_<32 hex>, and fab URLs must then start with that whole prefix.
                Exiger(IdCreation.IsMatch(creation), "prefixe-creation");
                base_ = prefixe;
            }
            // Collects fab hashes so that the two variants cannot name the same file.
            HashSet<string> sha = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < 2; i++)
            {
                FabJsonValeur v = variantes[i]; Fermer(v, new string[] { "derivation_key_sha256", "fab", "gpu_format", "platform" }, "variante");
                Variante vv = new Variante
                {
                    Plateforme = Chaine(v, "platform"), FormatGpu = Chaine(v, "gpu_format"),
                    CleDeDerivation = Sha(v, "derivation_key_sha256")
                };
                // Each variant must repeat the target at the same index, so the variant order is
                // fixed as well.
                Exiger(vv.Plateforme == Chaine(cibles[i], "platform") && vv.FormatGpu == Chaine(cibles[i], "gpu_format"), "variante-hors-cible");
                FabJsonValeur fab = v["fab"]; Fermer(fab, new string[] { "bytes", "sha256", "url" }, "fab");
                // Fab size must be at least 1 byte and at most TailleMaximale.
                vv.FabSha256 = Sha(fab, "sha256"); vv.FabOctets = Entier(fab, "bytes", 1, TailleMaximale);
                vv.FabUrl = Chaine(fab, "url");
                Exiger((vv.FabUrl.Length <= 512), "url-longueur");
                // The URL is fully determined by base, hash and extension, e.g.
                // /content/cosmetics/cos_<id>/derivatives/<sha>.fab.
                Exiger(vv.FabUrl == base_ + vv.FabSha256 + ".fab", "url");
                Exiger(sha.Add(vv.FabSha256), "fab-en-double");
                // The declared key must equal the key recomputed from already validated fields.
                // This ties the variant to the content version, recipe, ABI and source hashes.
                Exiger(vv.CleDeDerivation == Cle(r, vv.Plateforme, vv.FormatGpu), "cle-de-derivation");
                r.Variantes.Add(vv);
            }
            FabJsonValeur mont = d["mount"];
            if (r.EstUnCorps)
            {
                // A creature's mount key must be present and hold JSON null.
                Exiger(mont.EstNul, "montage-d-un-corps");
            }
            else
            {
                r.MontageDePiece = LireLeMontage(mont);
            }
            // L'empreinte porte sur tout le descripteur moins son propre champ.
            string empreinte = Sha(d, "descriptor_sha256");
            // Copies every pair except descriptor_sha256; the seal of this copy must equal the
            // declared fingerprint.
            FabJsonValeur sans = FabJson.Objet();
            foreach (var paire in d.Paires) if (paire.Key != "descriptor_sha256") sans.Poser(paire.Key, paire.Value);
            Exiger(FabCj1.Sceau(sans) == empreinte, "descriptor_sha256");
            r.Empreinte = empreinte;
            r.OctetsCj1 = FabCj1.Octets(d);
            return r;
        }

        /// <summary>
        /// Accepted slot and piece pairs are hats/hat, glasses/glasses and shoes/boots. Form
        /// standard fits all three, monocle only glasses and sandale only shoes. Shoes need exactly
        /// left/Left then right/Right; the others need exactly single/Piece. Because parts are
        /// compared by index, a shoe mount listing right before left is refused.
        /// </summary>
        static Montage LireLeMontage(FabJsonValeur m)
        {
            Exiger(m != null && m.EstObjet, "montage");
            Fermer(m, new string[] { "forme", "parts", "piece_type", "schema", "slot" }, "montage");
            Exiger(Chaine(m, "schema") == SchemaDuMontage, "montage-schema");
            Montage resultat = new Montage
            {
                Emplacement = Chaine(m, "slot"),
                TypeDePiece = Chaine(m, "piece_type"),
                Forme = Chaine(m, "forme")
            };
            bool accessoire = resultat.Emplacement == "hats" && resultat.TypeDePiece == "hat";
            bool lunette = resultat.Emplacement == "glasses" && resultat.TypeDePiece == "glasses";
            bool chaussure = resultat.Emplacement == "shoes" && resultat.TypeDePiece == "boots";
            Exiger(accessoire || lunette || chaussure, "montage-emplacement");
            Exiger(resultat.Forme == "standard" || (lunette && resultat.Forme == "monocle")
                || (chaussure && resultat.Forme == "sandale"), "montage-forme");
            FabJsonValeur parties = m["parts"];
            Exiger(parties.EstTableau, "montage-parties");
            string[][] attendues = chaussure
                ? new string[][] { new string[] { "left", "Left" }, new string[] { "right", "Right" } }
                : new string[][] { new string[] { "single", "Piece" } };
            Exiger(parties.Count == attendues.Length, "montage-parties");
            for (int i = 0; i < attendues.Length; i++)
            {
                FabJsonValeur partie = parties[i];
                Fermer(partie, new string[] { "path", "role" }, "montage-partie");
                Exiger(Chaine(partie, "role") == attendues[i][0] && Chaine(partie, "path") == attendues[i][1],
                    "montage-partie");
                // The stored role and path come from the expected table, which the check above has
                // just matched against the document.
                resultat.Parties.Add(new Partie { Role = attendues[i][0], Chemin = attendues[i][1] });
            }
            return resultat;
        }

        /// <summary>
        /// Builds the derivation key object from the descriptor's validated fields plus the
        /// platform and GPU format, and returns its FabCj1 seal. It reads Id, Sorte,
        /// VersionDeContenu, Recette, Abi and the source fields of r, so these must be filled
        /// before the call.
        /// </summary>
        public static string Cle(CreationDerivativeDescripteur r, string plateforme, string gpu)
        {
            return FabCj1.Sceau(FabJson.Objet().Poser("content_version", FabJson.Entier(r.VersionDeContenu))
                .Poser("gpu_format", FabJson.Chaine(gpu)).Poser("id", FabJson.Chaine(r.Id))
                .Poser("kind", FabJson.Chaine(r.Sorte)).Poser("platform", FabJson.Chaine(plateforme))
                .Poser("recipe_sha256", FabJson.Chaine(r.Recette)).Poser("runtime_abi_sha256", FabJson.Chaine(r.Abi))
                .Poser("schema", FabJson.Chaine(SchemaDeLaCle)).Poser("source_distribution_sha256", FabJson.Chaine(r.SourceDistribution))
                .Poser("source_factory_algorithm", FabJson.Chaine(r.AlgorithmeDeFabrique)).Poser("source_factory_sha256", FabJson.Chaine(r.SourceFabrique)));
        }

        static void Cible(FabJsonValeur c, string plateforme, string gpu)
        {
            Fermer(c, new string[] { "gpu_format", "platform" }, "cible");
            Exiger(Chaine(c, "platform") == plateforme && Chaine(c, "gpu_format") == gpu, "cible");
        }
        /// <summary>
        /// Count equality plus the presence of each listed key means the object has exactly those
        /// keys. A null or non-object value fails first, with the -non-objet guard.
        /// </summary>
        static void Fermer(FabJsonValeur o, string[] champs, string quoi)
        {
            Exiger(o != null && o.EstObjet, quoi + "-non-objet");
            Exiger(o.Count == champs.Length, quoi + "-champs");
            foreach (string champ in champs) Exiger(o.Contient(champ), quoi + "-champ-absent:" + champ);
        }
        /// <summary>
        /// A string must be 1 to 256 characters long, or up to 512 for the key url, and may contain
        /// only printable ASCII from 0x20 to 0x7E. An empty string, a control character or a
        /// non-ASCII letter is therefore refused.
        /// </summary>
        static string Chaine(FabJsonValeur o, string cle)
        {
            FabJsonValeur v = o[cle]; Exiger(v.Sorte == FabJsonSorte.Chaine, cle + "-non-chaine");
            string r = v.Chaine; Exiger(r.Length >= 1 && r.Length <= (cle == "url" ? 512 : 256), cle + "-longueur");
            foreach (char c in r) Exiger(c >= 0x20 && c <= 0x7e, cle + "-non-ascii");
            return r;
        }
        static string Sha(FabJsonValeur o, string cle)
        {
            string r = Chaine(o, cle); Exiger(CreationDerivativesPolitique.EstUnSha256(r), cle); return r;
        }
        /// <summary>
        /// Requires an integer JSON value within [min, max] inclusive. An overflow while reading
        /// the value as long gets the same hors-borne guard as a range failure.
        /// </summary>
        static long Entier(FabJsonValeur o, string cle, long min, long max)
        {
            FabJsonValeur v = o[cle]; Exiger(v.Sorte == FabJsonSorte.Entier, cle + "-non-entier");
            long r; try { r = v.EntierLong; } catch (OverflowException) { throw new Refus(cle + "-hors-borne"); }
            Exiger(r >= min && r <= max, cle + "-hors-borne"); return r;
        }
        static void Exiger(bool condition, string garde) { if (!condition) throw new Refus(garde); }

        /// <summary>Préfixe des fichiers déduit de la route `descriptor` d'une création ; null hors de cette forme.</summary>
        public static string PrefixeDeLaRoute(string routeDuDescripteur)
        {
            if (string.IsNullOrEmpty(routeDuDescripteur)
                || !routeDuDescripteur.StartsWith("/creations/v1/", StringComparison.Ordinal)
                || !routeDuDescripteur.EndsWith("/approval/derivatives/descriptor", StringComparison.Ordinal)) return null;
            // Strips the trailing word descriptor:
            // /creations/v1/cre_X/approval/derivatives/descriptor becomes
            // /creations/v1/cre_X/approval/derivatives/. The creation id itself is checked only
            // when Valider later receives this prefix.
            return routeDuDescripteur.Substring(0, routeDuDescripteur.Length - "descriptor".Length);
        }

        /// <summary>Route du descripteur d'un contenu, déduite de l'URL de son paquet de création ou à défaut de son identité ; null sinon.</summary>
        public static string RouteDuDescripteur(string sorte, string id, string urlDuPaquet)
        {
            // A package URL /creations/v1/<cre id>/approval/package maps to that creation's
            // descriptor route. A middle segment that does not match the pattern falls through to
            // the identity-based routes.
            if (!string.IsNullOrEmpty(urlDuPaquet)
                && urlDuPaquet.StartsWith("/creations/v1/", StringComparison.Ordinal)
                && urlDuPaquet.EndsWith("/approval/package", StringComparison.Ordinal))
            {
                string creation = urlDuPaquet.Substring("/creations/v1/".Length,
                    urlDuPaquet.Length - "/creations/v1/".Length - "/approval/package".Length);
                if (IdCreation.IsMatch(creation)) return "/creations/v1/" + creation + "/approval/derivatives/descriptor";
            }
            // This fallback uses the kind and id; a null id is matched as empty and so fails the
            // pattern.
            if (sorte == "creature" && IdCorps.IsMatch(id ?? string.Empty)) return "/content/characters/" + id + "/derivatives/descriptor";
            if (sorte == "cosmetic" && IdPiece.IsMatch(id ?? string.Empty)) return "/content/cosmetics/" + id + "/derivatives/descriptor";
            return null;
        }

        public override string ToString()
        {
            StringBuilder r = new StringBuilder();
            // Produces kind:id vN desc= followed by the first 12 characters of the fingerprint.
            r.Append(Sorte).Append(':').Append(Id).Append(" v").Append(VersionDeContenu).Append(" desc=").Append(Empreinte.Substring(0, ProfondeurMaximale));
            return r.ToString();
        }
    }
}
