/*
 * Builds, reads and checks a runtime artefact made of three JSON witnesses (donor, component
 * registry, render contract) and a manifest that seals each witness and carries fixed format
 * metadata. The seal of the manifest then stands for the whole artefact. The build path goes
 * through `ReleverParPas`: it reads the registry, checks the shader list against the render
 * contract links, reads the donor, assembles, and hands the result to a callback. `Lire` rebuilds
 * an artefact from four byte arrays and refuses any that is not canonical or not sealed by its own
 * manifest. `ControleDeDemarrage` runs the build path again using values taken from the embedded
 * witnesses, then records every difference in `Ecarts` through `Comparer` instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SOLVEDEX.NewDA;
using Refonte.Hermes;
using UnityEngine;

namespace SOLVEDEX.Assemblage.Fab2
{
    /// <summary>L'artefact runtime FAB/2 : trois témoins, sceau du manifeste.</summary>
    public sealed class FabAbi
    {
        /// <summary>
        /// These constants are written into every manifest. `Lire` recomputes the manifest with the
        /// current values, so changing any of them makes earlier artefacts fail the manifest check.
        /// </summary>
        public const string Schema = "solvedex.creation-runtime-abi/3";
        public const string FormatDuFichier = "solvedex-fab/2.0";
        public const string SchemaDeMontage = "solvedex.cosmetic-mount/1";
        /// <summary>
        /// These are the three witnesses and the manifest. `Assembler` and `Lire` fill them
        /// together with `Sceau`.
        /// </summary>
        public FabJsonValeur Donneur;
        public FabJsonValeur Registre;
        public FabJsonValeur Rendu;
        public FabJsonValeur Manifeste;
        /// <summary>Le sceau canonique du manifeste.</summary>
        public string Sceau;

        /// <summary>Garde 5 : le manifeste ne déclare que l'ABI qu'il scelle.</summary>
        public static FabJsonValeur ManifesteDe(FabJsonValeur donneur, FabJsonValeur registre, FabJsonValeur rendu)
        {
            // The target list is built in this fixed order and does not depend on the witnesses.
            var targets = FabJson.Tableau();
            foreach (var target in new[] { new[] { "astc", "android" }, new[] { "bc7", "windows" } })
            {
                var entree = FabJson.Objet();
                entree.Poser("gpu_format", FabJson.Chaine(target[0]));
                entree.Poser("platform", FabJson.Chaine(target[1]));
                targets.Ajouter(entree);
            }
            // The manifest holds only the seals of the three witnesses, not their content. A
            // change in any witness therefore changes the manifest and its seal. Keys are posed in
            // alphabetical order.
            var document = FabJson.Objet();
            document.Poser("component_schema_sha256", FabJson.Chaine(FabCj1.Sceau(registre)));
            document.Poser("donor_sha256", FabJson.Chaine(FabCj1.Sceau(donneur)));
            document.Poser("fab_format", FabJson.Chaine(FormatDuFichier));
            document.Poser("mount_schema", FabJson.Chaine(SchemaDeMontage));
            document.Poser("render_contract_sha256", FabJson.Chaine(FabCj1.Sceau(rendu)));
            document.Poser("schema", FabJson.Chaine(Schema));
            document.Poser("targets", targets);
            document.Poser("type_names", FabJson.Chaine("canonical-runtime/1"));
            return document;
        }

        public static FabAbi Assembler(FabJsonValeur donneur, FabJsonValeur registre, FabJsonValeur rendu)
        {
            var abi = new FabAbi { Donneur = donneur, Registre = registre, Rendu = rendu, Manifeste = ManifesteDe(donneur, registre, rendu) };
            // The seal is taken only after the manifest is complete, because it covers the
            // manifest's canonical form.
            abi.Sceau = FabCj1.Sceau(abi.Manifeste);
            return abi;
        }

        /// <summary>
        /// Le chemin direct : relève le registre, le contrat de rendu et le donneur d'une traite,
        /// puis assemble les trois témoins et les scelle.
        /// </summary>
        public static FabAbi Relever(HermesRuntimeDonorTemplate donneur, IList<Shader> shaders, IFabEmpreintesDeContenu contenus,
            Func<Shader, KeyValuePair<string, string>> sources, out FabDonneur releve)
        {
            // The callback writes to locals because a lambda cannot assign `out` parameters. The
            // steps are drained synchronously, with asynchronous instantiation off and the pieces
            // link required.
            FabAbi abi = null;
            FabDonneur releveLocale = null;
            FabPas.Drainer(ReleverParPas(donneur, shaders, contenus, sources, false, (a, d) => { abi = a; releveLocale = d; }));
            releve = releveLocale;
            return abi;
        }

        /// <summary>
        /// Le même chemin, en pas. Si la machine s'arrête avant la remise, elle libère elle-même
        /// la relève du donneur.
        /// </summary>
        public static IEnumerable<FabPas> ReleverParPas(HermesRuntimeDonorTemplate donneur, IList<Shader> shaders, IFabEmpreintesDeContenu contenus,
            Func<Shader, KeyValuePair<string, string>> sources, bool instanciationAsynchrone, Action<FabAbi, FabDonneur> rendu)
        {
            // Passes `false` for `sansLienPieces`, so the shaders of both links must be present.
            return ReleverParPas(donneur, shaders, contenus, sources, instanciationAsynchrone, rendu, false);
        }

        public static IEnumerable<FabPas> ReleverParPas(HermesRuntimeDonorTemplate donneur, IList<Shader> shaders, IFabEmpreintesDeContenu contenus,
            Func<Shader, KeyValuePair<string, string>> sources, bool instanciationAsynchrone, Action<FabAbi, FabDonneur> rendu, bool sansLienPieces)
        // `sansLienPieces` : sans lui, les shaders du lien pieces sont exigés en plus de ceux du donor.
        {
            // Values made inside `Calcul` steps, such as `registre`, exist only after the consumer
            // runs the step's action. That action must run before the iterator advances, as
            // `FabPas.Drainer` does.
            var lus = new FabRegistre.Releves();
            foreach (var pas in FabRegistre.ReleverParPas(lus)) yield return pas;
            FabJsonValeur registre = null;
            yield return FabPas.Calcul("registre:document", () => registre = FabRegistre.Document(lus));
            var entrees = new List<FabJsonValeur>();
            // Ordinal set of names. It detects duplicates here and later checks that every
            // required shader is present.
            var noms = new HashSet<string>(StringComparer.Ordinal);
            foreach (var shader in shaders)
            {
                if (shader == null) throw new InvalidOperationException("contrat de rendu : shader de la liste sérialisée absent");
                if (!noms.Add(shader.name)) throw new InvalidOperationException("contrat de rendu : shader en double : " + shader.name);
                // Every shader must belong to the donor or the pieces link. The pair from
                // `sources` supplies two strings in Key, Value order. The startup check fills them
                // with the embedded `source_kind` and `source_sha256`.
                var lienDeCeShader = FabContratDeRendu.LienDe(shader.name);
                if (lienDeCeShader == null)
                    throw new InvalidOperationException("contrat de rendu : shader d'aucun lien (ni donor ni pieces) : " + shader.name);
                var source = sources(shader);
                entrees.Add(FabContratDeRendu.Entree(shader, lienDeCeShader, FabContratDeRendu.ProfilsDuLien(lienDeCeShader), source.Key, source.Value));
                yield return FabPas.Point("rendu:shader:" + shader.name);
            }
            // The presence checks run only after every listed shader was accepted. Extra
            // pieces-link shaders still pass when `sansLienPieces` is true; only their presence
            // stops being required.
            foreach (var requis in FabContratDeRendu.ShadersDuDonneur)
                if (!noms.Contains(requis)) throw new InvalidOperationException("contrat de rendu : shader du lien donor absent de la liste sérialisée : " + requis);
            if (!sansLienPieces)
                foreach (var requis in FabContratDeRendu.ShadersDesPieces)
                    if (!noms.Contains(requis)) throw new InvalidOperationException("contrat de rendu : shader du lien pieces absent du gabarit de pièces : " + requis);
            FabJsonValeur documentDeRendu = null;
            yield return FabPas.Calcul("rendu:document", () => documentDeRendu = FabContratDeRendu.Document(entrees));
            FabDonneur releve = null;
            // The donor is read last. Its reading reaches this method only through the callback.
            foreach (var pas in FabDonneur.ReleverParPas(donneur, contenus, instanciationAsynchrone, d => releve = d)) yield return pas;
            // Ownership of `releve`: the `finally` runs when assembling throws, or when the
            // consumer stops enumerating at the assembly step. In both cases the reading is
            // disposed here. A failure inside the donor steps happens before this `try`, so it
            // disposes nothing.
            var remis = false;
            try
            {
                FabAbi abi = null;
                yield return FabPas.Calcul("abi:assemblage", () => abi = Assembler(releve.Document, registre, documentDeRendu));
                // Once `remis` is true, an exception from the callback no longer disposes
                // `releve`.
                remis = true; // après la remise, `releve` appartient au receveur
                rendu(abi, releve);
            }
            finally
            {
                if (!remis) releve.Dispose();
            }
        }

        /// <summary>La lecture du tiroir FAB/2 : trois témoins + le manifeste.</summary>
        public static FabAbi Lire(byte[] donneur, byte[] registre, byte[] rendu, byte[] manifeste)
        {
            // The bytes are decoded as ASCII and parsed. Each witness must then equal its own
            // canonical re-encoding byte for byte, so any byte the canonical form would not
            // produce is refused.
            var abi = new FabAbi
            {
                Donneur = FabJson.AnalyserDocument(Encoding.ASCII.GetString(donneur)),
                Registre = FabJson.AnalyserDocument(Encoding.ASCII.GetString(registre)),
                Rendu = FabJson.AnalyserDocument(Encoding.ASCII.GetString(rendu)),
                Manifeste = FabJson.AnalyserDocument(Encoding.ASCII.GetString(manifeste))
            };
            // Octet sur les témoins : l'octet non canonique est refusé.
            if (!Egaux(FabCj1.Octets(abi.Donneur), donneur) || !Egaux(FabCj1.Octets(abi.Registre), registre) ||
                !Egaux(FabCj1.Octets(abi.Rendu), rendu) || !Egaux(FabCj1.Octets(abi.Manifeste), manifeste))
                throw new InvalidOperationException("abi : un témoin embarqué n'est pas du CJ1 canonique");
            // Garde 6 : le manifeste scelle les trois témoins EMBARQUÉS — sinon un témoin remplacé
            // seul serait toléré.
            if (!Egaux(FabCj1.Octets(ManifesteDe(abi.Donneur, abi.Registre, abi.Rendu)), manifeste))
                throw new InvalidOperationException("abi : le manifeste embarqué ne scelle pas les trois sous-manifestes embarqués");
            // The seal is recomputed from the embedded manifest rather than read from storage.
            abi.Sceau = FabCj1.Sceau(abi.Manifeste);
            return abi;
        }

        /// <summary>Le démarrage : les trois témoins, à l'octet, contre le présent.</summary>
        public static List<string> Controler(FabAbi embarquee, HermesRuntimeDonorTemplate donneur, IList<Shader> shaders, out FabDonneur releve)
        {
            // Runs the check synchronously. Failures while reading become entries in the returned
            // list instead of exceptions, and `releve` stays null if the reading never reached the
            // handoff.
            var controle = new ControleDeDemarrage(embarquee, donneur, shaders);
            controle.Drainer();
            releve = controle.Releve;
            return controle.Ecarts;
        }

        /// <summary>Le contrôle de démarrage : relève le présent, puis le compare aux témoins embarqués.</summary>
        public sealed class ControleDeDemarrage
        {
            /// <summary>
            /// The embedded artefact, the present donor and the shader list to read. `Releve` is
            /// set only by the handoff callback.
            /// </summary>
            private readonly FabAbi embarquee;
            private readonly HermesRuntimeDonorTemplate donneur;
            private readonly IList<Shader> shaders;
            public FabDonneur Releve { get; private set; }
            /// <summary>Vrai une fois la relève faite : une exception de la comparaison n'est plus
            /// prise pour un échec de relève.</summary>
            public bool EnComparaison { get; private set; }
            /// <summary>`true` = seul le lien donor du contrat de rendu est exigé et comparé.</summary>
            public bool SansLienPieces { get; private set; }

            /// <summary>
            /// This constructor requires the pieces link, like the direct build path.
            /// </summary>
            public ControleDeDemarrage(FabAbi embarquee, HermesRuntimeDonorTemplate donneur, IList<Shader> shaders)
                : this(embarquee, donneur, shaders, false) { }

            public ControleDeDemarrage(FabAbi embarquee, HermesRuntimeDonorTemplate donneur, IList<Shader> shaders, bool sansLienPieces)
            {
                this.embarquee = embarquee;
                this.donneur = donneur;
                this.shaders = shaders;
                SansLienPieces = sansLienPieces;
            }

            /// <summary>
            /// Differences accumulate here and are never cleared, so running `Etapes` twice appends
            /// to the same list.
            /// </summary>
            public readonly List<string> Ecarts = new List<string>();

            /// <summary>
            /// With `parTranches`, it initializes classes directly on the first advance, then
            /// precompiles in a `Calcul` step, and reads the donor with asynchronous instantiation.
            /// </summary>
            public IEnumerable<FabPas> Etapes(bool parTranches)
            {
                if (parTranches)
                {
                    // Les types : initialisés avant de tirer les chronomètres du vol.
                    FabPrechauffage.InitialiserLesClasses();
                    yield return FabPas.Point("jit:classes");
                    yield return FabPas.Calcul("jit:prechauffage", FabPrechauffage.Prechauffer);
                }
                // Maps each shader name to the embedded source kind and hash. A repeated name
                // keeps the last entry. A shader missing from the witness makes `sourcesDe` throw,
                // which ends the reading.
                var sources = new Dictionary<string, KeyValuePair<string, string>>(StringComparer.Ordinal);
                foreach (var shader in embarquee.Rendu["shaders"].Elements)
                    sources[shader["name"].Chaine] = new KeyValuePair<string, string>(shader["source_kind"].Chaine, shader["source_sha256"].Chaine);
                FabAbi recalculee = null;
                Func<Shader, KeyValuePair<string, string>> sourcesDe = shader =>
                {
                    KeyValuePair<string, string> source;
                    if (!sources.TryGetValue(shader.name, out source)) throw new InvalidOperationException("abi : shader hors du témoin : " + shader.name);
                    return source;
                };
                // `ContenusEmbarques` checks external objects against the donor witness and
                // supplies content fingerprints that cannot be recomputed.
                foreach (var pas in FabAbi.ReleverParPas(donneur, shaders, new ContenusEmbarques(embarquee.Donneur), sourcesDe, parTranches, (a, r) => { recalculee = a; Releve = r; }, SansLienPieces)) yield return pas;
                // Set only after every reading step finished. `Drainer`'s filter uses it, so an
                // exception thrown by the comparison propagates instead of being recorded as a
                // reading failure.
                EnComparaison = true;
                yield return FabPas.Calcul("abi:comparaison", () =>
                {
                    FabAbi.Comparer("registre", embarquee.Registre, recalculee.Registre, Ecarts);
                    // When only the donor link was read, the embedded render witness is narrowed
                    // to that link before comparing. The manifest seal is not compared.
                    if (SansLienPieces) // seul le lien donor est relevé : ni le rendu entier ni le sceau ne peuvent coïncider
                    {
                        FabAbi.Comparer("contrat-de-rendu", FabContratDeRendu.VueDuLien(embarquee.Rendu, "donor"), recalculee.Rendu, Ecarts);
                        FabAbi.Comparer("donneur", embarquee.Donneur, recalculee.Donneur, Ecarts);
                    }
                    else
                    {
                        FabAbi.Comparer("contrat-de-rendu", embarquee.Rendu, recalculee.Rendu, Ecarts);
                        FabAbi.Comparer("donneur", embarquee.Donneur, recalculee.Donneur, Ecarts);
                        if (recalculee.Sceau != embarquee.Sceau) Ecarts.Add("abi : sceau " + recalculee.Sceau + " au lieu de " + embarquee.Sceau);
                    }
                });
            }

            /// <summary>
            /// Public, so a caller that drives `Etapes` itself can record a reading failure the
            /// same way.
            /// </summary>
            public void EchecDuReleve(Exception e) { Ecarts.Add("releve : " + e.Message); }

            /// <summary>
            /// Synchronous driver: it records exceptions only while `EnComparaison` is false.
            /// </summary>
            public void Drainer()
            {
                try
                {
                    FabPas.Drainer(Etapes(false));
                }
                catch (Exception e) when (!EnComparaison)
                {
                    EchecDuReleve(e);
                }
            }
        }

        /// <summary>
        /// Les empreintes de contenu lues dans le témoin du donneur embarqué, recalculées
        /// quand le contenu le permet.
        /// </summary>
        public sealed class ContenusEmbarques : IFabEmpreintesDeContenu
        {
            /// <summary>
            /// `parCle` indexes the witness externals by `key`. A repeated key keeps the last
            /// entry.
            /// </summary>
            private readonly FabJsonValeur poseDeRepos; // null = absente
            private readonly Dictionary<string, FabJsonValeur> parCle = new Dictionary<string, FabJsonValeur>(StringComparer.Ordinal);

            public ContenusEmbarques(FabJsonValeur donneur)
            {
                foreach (var externe in donneur["externals"].Elements) parCle[externe["key"].Chaine] = externe;
                donneur.Essayer("rest_pose", out poseDeRepos);
            }

            /// <summary>
            /// La pose de repos embarquée : contrôlée présente, comparée à celle du châssis vierge,
            /// puis relue. Absente ou en désaccord : refus.
            /// </summary>
            public FabJsonValeur PoseDeRepos(HermesRuntimeDonorTemplate donneur, Transform chassisVierge)
            {
                // The witness pose must be an object with both keys. A value that is not a string
                // counts as null. It then matches a present identity whose member is also null,
                // because `string.Equals(null, null)` is true.
                if (poseDeRepos == null || !poseDeRepos.EstObjet || !poseDeRepos.Contient("animator") || !poseDeRepos.Contient("clip"))
                    throw new InvalidOperationException("abi : pose de repos absente du témoin");
                var presente = FabDonneur.IdentiteDeLaPoseDeRepos(chassisVierge);
                string animator = poseDeRepos["animator"].Sorte == FabJsonSorte.Chaine ? poseDeRepos["animator"].Chaine : null;
                string clip = poseDeRepos["clip"].Sorte == FabJsonSorte.Chaine ? poseDeRepos["clip"].Chaine : null;
                if (!string.Equals(presente.Key, animator, StringComparison.Ordinal) || !string.Equals(presente.Value, clip, StringComparison.Ordinal))
                    throw new InvalidOperationException("abi : pose de repos différente du témoin (" + (presente.Key ?? "-") + ":" + (presente.Value ?? "-")
                        + " contre " + (animator ?? "-") + ":" + (clip ?? "-") + ")");
                // Returns a fresh parse of the canonical bytes rather than the stored object.
                return FabJson.AnalyserDocument(Encoding.ASCII.GetString(FabCj1.Octets(poseDeRepos))); // relu : l'objet écrit est l'objet publié
            }

            /// <summary>
            /// The key must exist, and its type and name must match the object. Content that cannot
            /// be recomputed takes the witness `content_sha256`. Otherwise it is recomputed, so a
            /// mismatch shows up later in the donor comparison.
            /// </summary>
            public string Empreinte(UnityEngine.Object objet, string cle, string typeCanonique, Func<UnityEngine.Object, string> cleDe)
            {
                FabJsonValeur externe;
                if (!parCle.TryGetValue(cle, out externe)) throw new InvalidOperationException("abi : externe absent du témoin : " + cle);
                if (externe["type"].Chaine != typeCanonique || externe["name"].Chaine != objet.name)
                    throw new InvalidOperationException("abi : externe différent du témoin : " + cle + " (" + typeCanonique + ":" + objet.name + " contre " + externe["type"].Chaine + ":" + externe["name"].Chaine + ")");
                if (!FabContenus.EstRecalculable(objet)) return externe["content_sha256"].Chaine;
                return FabContenus.Empreinte(objet, cleDe);
            }
        }

        /// <summary>
        /// Strings longer than 400 characters keep their first 400 plus an ellipsis. For example,
        /// 401 characters become 400 plus "…".
        /// </summary>
        private static string Tronquer(string s) { return s.Length > 400 ? s.Substring(0, 400) + "…" : s; }

        private static bool Egaux(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Exits at once when the seals match. Otherwise it walks only the top-level keys of
        /// `attendu`, so keys present only in `obtenu` add no entry. For arrays, it reports the
        /// first differing index. For example, 3 expected elements against 2 equal ones report
        /// index 2 with "(absent)" obtained. Any other difference, including a missing key, is
        /// reported as "diffère".
        /// </summary>
        public static void Comparer(string quoi, FabJsonValeur attendu, FabJsonValeur obtenu, List<string> ecarts)
        {
            if (FabCj1.Sceau(attendu) == FabCj1.Sceau(obtenu)) return;
            foreach (var paire in attendu.Paires)
            {
                var recalc = obtenu.Contient(paire.Key) ? obtenu[paire.Key] : null;
                if (recalc != null && FabCj1.Sceau(recalc) == FabCj1.Sceau(paire.Value)) continue;
                // Le composant qui diffère est nommé : la première entrée qui diffère, pas le manifeste.
                if (recalc != null && paire.Value.EstTableau && recalc.EstTableau)
                {
                    for (int n = Math.Max(paire.Value.Count, recalc.Count), i = 0; i < n; i++)
                    {
                        var a = i < paire.Value.Count ? Encoding.ASCII.GetString(FabCj1.Octets(paire.Value[i])) : "(absent)";
                        var b = i < recalc.Count ? Encoding.ASCII.GetString(FabCj1.Octets(recalc[i])) : "(absent)";
                        if (a != b) { ecarts.Add(quoi + "." + paire.Key + "[" + i + "] attendu " + Tronquer(a) + " obtenu " + Tronquer(b)); break; }
                    }
                }
                else ecarts.Add(quoi + "." + paire.Key + " diffère");
            }
        }
    }
}
