/*
 * Builds a cosmetic piece (a hat, glasses or a pair of boots) at runtime from a validated package
 * folder. It returns a result object that owns the meshes, materials, reduced textures and glTFast
 * import created for it. Both public entry points pass an entry gate and take a slot from a shared
 * fabrication pool, then run one pipeline: package validation when needed, a GLB pre-check against
 * piece budgets, an import that refuses external URIs, and instantiation under a temporary
 * inactive root. After that come mesh combination and fitting, budget measurement with texture
 * downsizing, and release of CPU texture copies. Refusals go through Refuser, which logs, marks
 * the result failed and disposes it, while a successful result is attached with Monter and must be
 * disposed by its holder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using GLTFast;
using UnityEngine;

namespace Refonte.Hermes
{
    /// <summary>
    /// Résultat de la fabrication runtime d'une pièce cosmétique.
    /// </summary>
    public sealed class CosmeticPieceGabarit : IDisposable
    {
        /// <summary>
        /// Set to true only at the very end of a complete build; the refusal paths and the
        /// exception path leave it false.
        /// </summary>
        public bool Ok;
        /// <summary>
        /// Short refusal motif such as "glb-precontrole", "budget-piece-depasse" or "exception-"
        /// followed by the exception type name; null on success.
        /// </summary>
        public string Raison;
        /// <summary>
        /// Filled only when CosmeticPackageRegle validation of the folder fails; every other
        /// refusal leaves it null.
        /// </summary>
        public CosmeticPackageCode? CodeDeRefus;
        /// <summary>
        /// These identity fields are copied from the package before the GLB is touched, so a
        /// refusal after validation still names the piece; they stay empty when validation itself
        /// refuses.
        /// </summary>
        public string PieceId = string.Empty;
        public string Slot = string.Empty;
        public string PieceType = string.Empty;
        public string Forme = string.Empty;
        public string SceauDuPaquet = string.Empty;

        /// <summary>La pièce unique (chapeau, lunettes).</summary>
        public GameObject Piece;

        /// <summary>Bottes : les deux pièces. Nulles pour une pièce centrée.</summary>
        public GameObject PieceGauche;
        public GameObject PieceDroite;

        /// <summary>Octets de TEXTURES possédées et octets de MESHES possédés.</summary>
        public long OctetsDesTextures;
        public long OctetsDesMeshes;

        /// <summary>Triangles au total et sur la plus grosse pièce montée.</summary>
        public int Triangles;
        /// <summary>
        /// Largest triangle count among the mounted meshes; this, not the total, is compared with
        /// BudgetTrianglesParPiece.
        /// </summary>
        public int TrianglesDeLaPlusGrossePiece;
        /// <summary>
        /// Written by RendreLesTexturesNonLisibles: the textures it released itself versus those
        /// already not readable.
        /// </summary>
        public int TexturesRenduesNonLisibles;
        public int TexturesDejaNonLisibles;

        /// <summary>Ce qu'il FAUT détruire avec le gabarit : les meshes, les matériaux et les textures réduites.</summary>
        internal readonly List<UnityEngine.Object> aDetruire = new List<UnityEngine.Object>();
        /// <summary>
        /// Kept alive with the result because the pieces' materials may still reference textures it
        /// loaded; disposed last in Dispose.
        /// </summary>
        internal GltfImport Import;
        /// <summary>
        /// Human-readable trace with one "- " line per step or refusal, appended in pipeline order.
        /// </summary>
        public readonly List<string> Journal = new List<string>();

        /// <summary>Le TOTAL réel de résidence : texture COMPRISE.</summary>
        public long OctetsTotal { get { return OctetsDesTextures + OctetsDesMeshes; } }

        /// <summary>
        /// Set by the first Dispose, so later calls return at once, including the one in the catch
        /// blocks after Refuser has already disposed.
        /// </summary>
        private bool libere;

        /// <summary>
        /// Rend la RAM. Idempotent.
        /// Les pièces PUIS les ressources possédées PUIS l'import.
        /// </summary>
        public void Dispose()
        {
            if (libere)
            {
                return;
            }
            libere = true;

            // The piece objects are destroyed before the meshes and materials their components
            // reference.
            HermesRuntimeCharacterFactory.DetruireObjet(Piece);
            HermesRuntimeCharacterFactory.DetruireObjet(PieceGauche);
            HermesRuntimeCharacterFactory.DetruireObjet(PieceDroite);
            // Nulling the fields makes a disposed result look pieceless to Monter, which then
            // returns false.
            Piece = null;
            PieceGauche = null;
            PieceDroite = null;

            // Sous-meshes et matériaux AVANT l'import.
            for (int i = 0; i < aDetruire.Count; i++)
            {
                HermesRuntimeCharacterFactory.DetruireObjet(aDetruire[i]);
            }
            // Clearing keeps destroyed objects from lingering in the ownership list.
            aDetruire.Clear();

            if (Import != null)
            {
                Import.Dispose();
                Import = null;
            }
        }
    }

    /// <summary>
    /// Fabrique runtime d'une pièce cosmétique à partir d'un paquet validé.
    /// </summary>
    public static class CosmeticPieceRuntimeFactory
    {
        /// <summary>
        /// Put into every refusal warning so logs can be filtered for rejected pieces.
        /// </summary>
        public const string RefusTag = "COS_PIECE_RUNTIME_REFUSE";
        /// <summary>
        /// A texture whose longer edge is above this is downsized to this edge rather than refused.
        /// </summary>
        public const int BudgetTextureMaxEdgePx = 1024;
        /// <summary>
        /// Above this longer edge a texture is refused outright instead of downsized.
        /// </summary>
        public const int BudgetTextureSourceMaxEdgePx = 4096;
        public const int MeshesMaxDUnePiece = 2;
        public const int MeshesDerivesDUnCorps = 5;
        /// <summary>
        /// Per-piece triangle ceiling; for boots each half is judged on its own.
        /// </summary>
        public const int BudgetTrianglesParPiece = 60000;
        /// <summary>
        /// Capacity given to the shared HermesPlacesDeFabrique pool that both entry points draw
        /// from.
        /// </summary>
        private const int FabricationsSimultanees = 2;

        /// <summary>
        /// Les budgets d'une pièce appliqués au pré-contrôle du GLB.
        /// </summary>
        public static HermesGlbPreControle.Budgets LesBudgetsDuGlb { get { return HermesGlbPreControle.Budgets.Piece; } }

        /// <summary>Plafond de résidence d'une pièce : les textures décodées du budget plus les 2/5 de 24 Mio.</summary>
        public static long BudgetPieceOctets { get { return HermesGlbPreControle.Budgets.Piece.texturesDecodeesOctets + ((24L * 1024 * 1024) * 2L / 5L); } }

        /// <summary>Nombre de fabrications en cours.</summary>
        public static int FabriquesActives { get { return places.Prises; } }

        /// <summary>
        /// Static, so every call of either entry point in the process shares this one pool.
        /// </summary>
        private static HermesPlacesDeFabrique places = new HermesPlacesDeFabrique(CosmeticPieceRuntimeFactory.FabricationsSimultanees);

        /// <summary>Validation du paquet → pré-contrôle → import SANS RESSOURCE EXTERNE → instanciation
        /// sous un parent détruit dans le `finally` → montage → budget → textures non lisibles.</summary>
        public static async Task<CosmeticPieceGabarit> CreerAsync(string dossierDuPaquet, string sceauAttendu = null, string slotAttendu = null, string pieceIdAttendu = null, Transform porteur = null, IDeferAgent deferAgent = null)
        {
            // The guard is entered synchronously, before the first await and before the result
            // object exists.
            CreationDerivativesGarde.Entree(CreationDerivativesGarde.Porte.FabriqueDePiece, nameof(CosmeticPieceRuntimeFactory) + "." + nameof(CreerAsync));
            CosmeticPieceGabarit gabarit = new CosmeticPieceGabarit();

            // La porte PUIS la place de fabrique, rendue dans le `finally`.
            await HermesFrameBudgetDeferAgent.PorteDEntree();
            // Captured in a local so the instance taken here is the same one released in finally.
            HermesPlacesDeFabrique place = CosmeticPieceRuntimeFactory.places;
            await place.Prendre();
            try
            {
                // Refusals come back as ordinary results; only unexpected exceptions reach the
                // catch.
                return await ConstruireAsync(gabarit, dossierDuPaquet, sceauAttendu, slotAttendu, pieceIdAttendu, porteur, deferAgent);
            }
            catch (Exception exception)
            {
                // The partly built result is disposed and replaced by a fresh one, so the caller
                // sees only the exception line, not the journal lines gathered before the throw.
                gabarit.Dispose();
                var pisteJoignable = new CosmeticPieceGabarit();
                pisteJoignable.Ok = false;
                pisteJoignable.Raison = "exception-" + exception.GetType().Name;
                pisteJoignable.Journal.Add("- EXCEPTION : " + exception.GetType().Name + " — " + exception.Message);
                Debug.LogWarning("[Cosmetique] " + RefusTag + " motif=" + pisteJoignable.Raison);
                return pisteJoignable;
            }
            finally
            {
                // Runs on success, refusal and exception alike, so the slot is always given back
                // once taken.
                place.Rendre();
            }
        }

        /// <summary>Même fabrication, à partir d'un paquet déjà validé.</summary>
        public static async Task<CosmeticPieceGabarit> CreerDepuisUnPaquetValideAsync(CosmeticPackageValide paquet, Transform porteur = null, IDeferAgent deferAgent = null)
        {
            CreationDerivativesGarde.Entree(CreationDerivativesGarde.Porte.FabriqueDePiece, nameof(CosmeticPieceRuntimeFactory) + "." + nameof(CreerDepuisUnPaquetValideAsync));
            CosmeticPieceGabarit gabarit = new CosmeticPieceGabarit();
            // A null package is refused before the gate and the slot, so nothing needs releasing
            // on this path.
            if (paquet == null)
            {
                return Refuser(gabarit, "paquet-non-valide", "aucun rapport de validation", null);
            }

            // La porte PUIS la place de fabrique, rendue dans le `finally`.
            await HermesFrameBudgetDeferAgent.PorteDEntree();
            HermesPlacesDeFabrique place = CosmeticPieceRuntimeFactory.places;
            await place.Prendre();
            try
            {
                // No CosmeticPackageRegle validation happens here; the package is used as
                // received.
                return await ConstruireDepuisLePaquetAsync(gabarit, paquet, porteur, deferAgent);
            }
            catch (Exception exception)
            {
                gabarit.Dispose();
                var pisteJoignable = new CosmeticPieceGabarit();
                pisteJoignable.Ok = false;
                pisteJoignable.Raison = "exception-" + exception.GetType().Name;
                pisteJoignable.Journal.Add("- EXCEPTION : " + exception.GetType().Name + " — " + exception.Message);
                Debug.LogWarning("[Cosmetique] " + RefusTag + " motif=" + pisteJoignable.Raison);
                return pisteJoignable;
            }
            finally
            {
                place.Rendre();
            }
        }

        private static async Task<CosmeticPieceGabarit> ConstruireAsync(CosmeticPieceGabarit gabarit, string dossierDuPaquet, string sceauAttendu, string slotAttendu, string pieceIdAttendu, Transform porteur, IDeferAgent deferAgent)
        {
            CosmeticPackageValide paquet;
            CosmeticPackageRefus refusPaquet;
            // Expected slot, piece id and seal are forwarded as given, null when the caller
            // omitted them.
            if (!CosmeticPackageRegle.TryValider(dossierDuPaquet, slotAttendu, pieceIdAttendu, sceauAttendu, out paquet, out refusPaquet))
            {
                // The validation code becomes both the motif (as its name) and CodeDeRefus.
                return Refuser(gabarit, refusPaquet.Code.ToString(), refusPaquet.Detail, refusPaquet.Code);
            }

            return await ConstruireDepuisLePaquetAsync(gabarit, paquet, porteur, deferAgent);
        }

        private static async Task<CosmeticPieceGabarit> ConstruireDepuisLePaquetAsync(CosmeticPieceGabarit gabarit, CosmeticPackageValide paquet, Transform porteur, IDeferAgent deferAgent)
        {
            gabarit.PieceId = paquet.PieceId;
            gabarit.Slot = paquet.Slot;
            gabarit.PieceType = paquet.PieceType;
            gabarit.Forme = paquet.Forme;
            gabarit.SceauDuPaquet = paquet.SceauDuDossier;
            // Only the first 12 characters of the seal reach the journal, through Prefixe.
            gabarit.Journal.Add(
                "- Paquet VALIDÉ : " + paquet.PieceId + " (" + paquet.Slot + "/" + paquet.PieceType + "/" + paquet.Forme + "/" + paquet.Verre + "), sceau " + Prefixe(paquet.SceauDuDossier) + "."
            );

            // PRÉ-CONTRÔLE du GLB de montage contre les budgets d'une pièce.
            try { HermesGlbPreControle.Verifier(paquet.CheminDuGlbDeMontage, CosmeticPieceRuntimeFactory.LesBudgetsDuGlb); }
            catch (Exception refusGlb) { return Refuser(gabarit, "glb-precontrole", refusGlb.Message, null); }

            // Aucune ressource EXTERNE n'est résolue : toute URI demandée est refusée.
            // Le journal ne porte qu'une empreinte masquée.
            HermesGltfSansRessourceExterne sansUri = new HermesGltfSansRessourceExterne();
            // Without a caller agent, glTFast's UninterruptedDeferAgent is used, which does not
            // spread the import over frames.
            GltfImport import = new GltfImport(sansUri, deferAgent ?? new UninterruptedDeferAgent());
            // Stored on the result at once so any refusal from here on disposes the import through
            // Dispose.
            gabarit.Import = import;

            // Declared outside the try so the finally can destroy it whichever path exits.
            GameObject brut = null;
            try
            {
                // Sans GPU, les textures sont déclarées LISIBLES dès l'import.
                ImportSettings reglageDeLImport = HermesFabriqueSansGpu.Actif ? new ImportSettings { TexturesReadable = true } : null;
                // Textures are asked readable only in the no-GPU mode, because the CPU resampling
                // later reads their texels; null settings leave glTFast on its defaults.
                bool importReussi = await import.LoadFile(paquet.CheminDuGlbDeMontage, null, reglageDeLImport);
                if (!importReussi)
                {
                    return Refuser(gabarit, "glb-refuse-par-gltfast", paquet.CheminDuGlbDeMontage, null);
                }
                // The flag is read after loading, and a requested URI refuses the piece even
                // though glTFast reported success.
                if (sansUri.UriDemandee)
                {
                    return Refuser(gabarit, "glb-ressource-externe", sansUri.PremiereUriMasquee, null);
                }

                // Temporary root for the instantiated scene; it never outlives this method.
                brut = new GameObject(paquet.PieceId + "_CosRaw");
                if (porteur != null)
                {
                    brut.transform.SetParent(porteur, false);
                }
                // Deactivated before instantiation so the imported hierarchy stays inactive while
                // it is inspected.
                brut.SetActive(false);

                bool instanciationReussie = await import.InstantiateMainSceneAsync(brut.transform);
                if (!instanciationReussie)
                {
                    return Refuser(gabarit, "glb-instanciation-echouee", paquet.PieceId, null);
                }
                // Instantiation can also request a URI, hence a second check with its own motif.
                if (sansUri.UriDemandee)
                {
                    return Refuser(gabarit, "glb-ressource-externe-tardive", sansUri.PremiereUriMasquee, null);
                }

                // includeInactive is true because the root was deactivated above; with false no
                // filter in the hierarchy would be returned.
                MeshFilter[] parties = brut.GetComponentsInChildren<MeshFilter>(true);
                if (parties.Length == 0)
                {
                    return Refuser(gabarit, "glb-sans-mesh", paquet.PieceId, null);
                }
                for (int i = 0; i < parties.Length; i++)
                {
                    Mesh mesh = parties[i].sharedMesh;
                    if (mesh == null)
                    {
                        return Refuser(gabarit, "glb-mesh-nul", "partie " + i, null);
                    }
                    // Un mesh non lisible ne peut pas être combiné ni coupé.
                    if (!mesh.isReadable)
                    {
                        return Refuser(gabarit, "glb-mesh-non-lisible", mesh.name, null);
                    }
                }

                string raisonBudget;
                // Each step returns a reason string or null; a non-null reason stops the pipeline
                // under that step's motif.
                raisonBudget = Construire(gabarit, paquet, parties, porteur);
                if (raisonBudget != null) { return Refuser(gabarit, "montage", raisonBudget, null); }

                // Measured on the mounted pieces after combination, so the figures match what
                // stays resident.
                raisonBudget = MesurerEtJugerLesBudgets(gabarit);
                if (raisonBudget != null) { return Refuser(gabarit, "budget-piece-depasse", raisonBudget, null); }

                // Done only after measurement, since the CPU resampling inside measurement reads
                // texels.
                RendreLesTexturesNonLisibles(gabarit);

                gabarit.Ok = true;
                return gabarit;
            }
            finally
            {
                // Le GLB instancié quitte la scène ; les ressources possédées restent
                // dans `aDetruire` pour `Dispose`.
                HermesRuntimeCharacterFactory.DetruireObjet(brut);
            }
        }

        /// <summary>
        /// Combine les parties en un mesh, le coupe en deux pour des bottes, résout le fit
        /// et monte la ou les pièces. Renvoie le motif du refus ou NULL.
        /// </summary>
        private static string Construire(CosmeticPieceGabarit gabarit, CosmeticPackageValide paquet, MeshFilter[] parties, Transform porteur)
        {
            CosmeticPieceFit.SourceDeFit fit = paquet.Fit;

            Material[] materiaux;
            // The parts are merged into one new mesh; it and each returned material go into
            // aDetruire so Dispose removes them.
            Mesh unique = CosmeticPieceGeometry.CombineToRootSpace(parties, Vector3.zero, paquet.PieceId + "_mesh", out materiaux);
            gabarit.aDetruire.Add(unique);
            for (int i = 0; i < materiaux.Length; i++)
            {
                gabarit.aDetruire.Add(materiaux[i]);
            }
            // Bounds are taken from the combined mesh before any split; the hat and glasses fits
            // use them.
            Bounds boite = unique.bounds;

            // PieceType is matched by exact string: "boots" splits, "glasses" takes the lens fit,
            // any other value takes the hat fit.
            if (paquet.PieceType == "boots")
            {
                Mesh gauche;
                Mesh droite;
                CosmeticPieceGeometry.SplitByX(unique, out gauche, out droite);
                gabarit.aDetruire.Add(gauche);
                gabarit.aDetruire.Add(droite);
                // An empty side means no vertex lay on that side of x = 0; both halves are already
                // in aDetruire, so the Dispose inside Refuser removes them along with the combined
                // mesh.
                if (gauche.vertexCount == 0 || droite.vertexCount == 0)
                {
                    return "la coupe x=0 rend " + gauche.vertexCount + "/" + droite.vertexCount + " sommets — `verts_in_gap_band` valait 0 au manifeste, la paire n'y est pas";
                }

                // Une fois coupé, le mesh unique n'est plus utile.
                gabarit.aDetruire.Remove(unique);
                // The combined mesh leaves the list before destruction so Dispose does not destroy
                // it a second time.
                HermesRuntimeCharacterFactory.DetruireObjet(unique);

                // The left boot gets cloned materials and the right keeps the originals, so the
                // two pieces share no material instance and RepointerLaTexture must update both.
                Material[] copiesGauches = ClonerTout(materiaux, gabarit);
                // Each half is fitted against its own bounds, not the pair's.
                CosmeticPieceFit.FitResolu fitGauche = CosmeticPieceFit.ResoudreBotte(fit, gauche.bounds);
                CosmeticPieceFit.FitResolu fitDroit = CosmeticPieceFit.ResoudreBotte(fit, droite.bounds);
                gabarit.PieceGauche = Poser(gabarit, gauche, copiesGauches, fitGauche, "Piece_" + paquet.PieceId + "_BootL", porteur);
                gabarit.PieceDroite = Poser(gabarit, droite, materiaux, fitDroit, "Piece_" + paquet.PieceId + "_BootR", porteur);
                // The journal sets measured radii beside the radii declared in the manifest,
                // formatted by F.
                gabarit.Journal.Add("- Paire COUPÉE en x=0 : gauche r=" + F(fitGauche.naturalRadius) + " (" + gauche.vertexCount + " sommets), droite r=" + F(fitDroit.naturalRadius) + " (" + droite.vertexCount + " sommets). Rayons déclarés au manifeste : " + F(paquet.RayonDeclareGauche) + " / " + F(paquet.RayonDeclareDroite) + ".");
                return null;
            }

            // The glasses fit receives the mesh as well as the bounds; the hat fit uses the bounds
            // only.
            CosmeticPieceFit.FitResolu solution = paquet.PieceType == "glasses"
                ? CosmeticPieceFit.ResoudreLunettes(fit, unique, boite)
                : CosmeticPieceFit.ResoudreChapeau(fit, boite);

            // Le rayon MESURÉ est contrôlé contre le rayon déclaré.
            CosmeticPieceFit.ControlerLeRayonDeclare(fit, solution.naturalRadius);

            // The combined mesh itself is mounted, not a copy, and it stays owned through
            // aDetruire.
            gabarit.Piece = Poser(gabarit, unique, materiaux, solution, "Piece_" + paquet.PieceId, porteur);
            gabarit.Journal.Add("- Fit " + paquet.PieceType + " : rayon MESURÉ " + F(solution.naturalRadius) + " (déclaré " + F(paquet.RayonDeclare) + "), pivot (" + F(solution.pivot.x) + ", " + F(solution.pivot.y) + ", " + F(solution.pivot.z) + ")" + (solution.hasHinge ? ", charnière z=" + F(solution.hingeZ) + " branches " + F(solution.armLength) + " [" + solution.sourceDeLaCharniere + "]" : string.Empty) + (solution.formeInfo.monocleLensRadius > 0f ? ", anneau de monocle " + F(solution.formeInfo.monocleLensRadius) : string.Empty) + ".");
            return null;
        }

        /// <summary>Monte la pièce, la désactive et la rattache au porteur s'il y en a un.</summary>
        private static GameObject Poser(CosmeticPieceGabarit gabarit, Mesh mesh, Material[] materiaux, CosmeticPieceFit.FitResolu fit, string nom, Transform porteur)
        {
            // The fitted pivot, radius, hinge data and shape info are passed on; only the mounted
            // root is kept.
            CosmeticPieceGeometry.PieceMontee monté = CosmeticPieceGeometry.MonterLaPiece(mesh, fit.pivot, materiaux, fit.naturalRadius, nom, fit.hasHinge, fit.hingeZ, fit.armLength, fit.formeInfo);
            // Left inactive; nothing here activates it.
            monté.racine.SetActive(false);
            if (porteur != null)
            {
                // worldPositionStays is false, so the root keeps its local pose under the carrier.
                monté.racine.transform.SetParent(porteur, false);
            }
            return monté.racine;
        }

        /// <summary>Une copie de tout le tableau, chaque copie marquée pour destruction.</summary>
        private static Material[] ClonerTout(Material[] source, CosmeticPieceGabarit gabarit)
        {
            Material[] copies = new Material[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                // Null entries stay null, so the copy keeps the same indices as the source.
                copies[i] = source[i] != null ? new Material(source[i]) : null;
                // Only real copies are recorded; the originals were already put in aDetruire by
                // Construire.
                if (copies[i] != null) { gabarit.aDetruire.Add(copies[i]); }
            }
            return copies;
        }

        /// <summary>Mesure ce que la pièce possède ET RENVOIE le motif du refus s'il y en a un.</summary>
        private static string MesurerEtJugerLesBudgets(CosmeticPieceGabarit gabarit)
        {
            var meshes = new List<Mesh>();
            var textures = new List<Texture>();
            // Three slots are scanned and null ones skipped, which gives one piece for a hat or
            // glasses and two for boots.
            foreach (GameObject objet in new[] { gabarit.Piece, gabarit.PieceGauche, gabarit.PieceDroite })
            {
                if (objet == null) { continue; }
                MeshFilter recuperationDeLaGeometrie = objet.GetComponent<MeshFilter>();
                // A mesh reachable from two pieces is counted once.
                if (recuperationDeLaGeometrie != null && recuperationDeLaGeometrie.sharedMesh != null && !meshes.Contains(recuperationDeLaGeometrie.sharedMesh))
                {
                    meshes.Add(recuperationDeLaGeometrie.sharedMesh);
                }
                MeshRenderer rendu = objet.GetComponent<MeshRenderer>();
                if (rendu == null) { continue; }
                Material[] tableau = rendu.sharedMaterials;
                for (int i = 0; i < tableau.Length; i++)
                {
                    HermesRuntimeCharacterFactory.AjouterLesTexturesDe(textures, tableau[i]);
                }
            }

            // Avant le COMPTE : une texture trop grande est d'abord réduite.
            for (int i = 0; i < textures.Count; i++)
            {
                Texture2D echantillonne;
                // The first refusal returns at once; textures downsized before it are already
                // recorded in aDetruire.
                string raison = ReechantillonnerSiNecessaire(gabarit, textures[i], out echantillonne);
                if (raison != null) { return raison; }
                // The entry is replaced so the byte count below sees the reduced texture, not the
                // source.
                if (echantillonne != null) { textures[i] = echantillonne; }
            }

            long octetsTextures = 0L;
            for (int i = 0; i < textures.Count; i++)
            {
                octetsTextures += HermesRuntimeCharacterFactory.EstimerLesOctetsDeTexture(textures[i]);
            }
            long octetsMeshes = 0L;
            int trianglesTotal = 0;
            int trianglesPlusGrosse = 0;
            for (int i = 0; i < meshes.Count; i++)
            {
                octetsMeshes += HermesRuntimeCharacterFactory.EstimerLesOctetsDeMesh(meshes[i]);
                int triangles = HermesRuntimeCharacterFactory.CompterLesTriangles(meshes[i]);
                trianglesTotal += triangles;
                // Tracks the single heaviest mesh for the per-piece triangle check.
                if (triangles > trianglesPlusGrosse) { trianglesPlusGrosse = triangles; }
            }
            gabarit.OctetsDesTextures = octetsTextures;
            gabarit.OctetsDesMeshes = octetsMeshes;
            gabarit.Triangles = trianglesTotal;
            gabarit.TrianglesDeLaPlusGrossePiece = trianglesPlusGrosse;
            gabarit.Journal.Add("- Budget : " + textures.Count + " texture(s) " + octetsTextures + " o + " + meshes.Count + " mesh(es) " + octetsMeshes + " o = " + gabarit.OctetsTotal + " o (plafond " + CosmeticPieceRuntimeFactory.BudgetPieceOctets + "), " + trianglesTotal + " triangles dont " + trianglesPlusGrosse + " sur la plus grosse pièce (plafond par pièce " + BudgetTrianglesParPiece + ").");
            // Triangles are judged before bytes, so a piece over both limits reports only the
            // triangle reason.
            if (trianglesPlusGrosse > BudgetTrianglesParPiece) { return trianglesPlusGrosse + " triangles sur une pièce > " + BudgetTrianglesParPiece; }
            // The fixed share of the ceiling is 24 × 1024 × 1024 × 2 / 5 = 10,066,329 bytes after
            // integer division, added to the budget's decoded-texture allowance.
            if (gabarit.OctetsTotal > CosmeticPieceRuntimeFactory.BudgetPieceOctets) { return gabarit.OctetsTotal + " o de résidence > " + CosmeticPieceRuntimeFactory.BudgetPieceOctets + " o"; }
            return null;
        }

        /// <summary>Une texture trop grande n'est PAS refusée : elle est réduite à `BudgetTextureMaxEdgePx`.
        /// Le refus reste pour une source au-delà de `BudgetTextureSourceMaxEdgePx` ou sans moyen de la réduire.
        /// Renvoie le motif ou NULL si tout va bien.</summary>
        private static string ReechantillonnerSiNecessaire(CosmeticPieceGabarit gabarit, Texture texture, out Texture2D reduite)
        {
            reduite = null;
            // A null texture slot is ignored rather than refused.
            if (texture == null) { return null; }
            // Example: a 2048×1024 texture has edge 2048, above 1024 and not above 4096, so it is
            // downsized.
            int arete = Mathf.Max(texture.width, texture.height);
            if (arete <= BudgetTextureMaxEdgePx) { return null; }
            if (arete > BudgetTextureSourceMaxEdgePx)
            {
                return "texture source " + texture.width + "x" + texture.height + " px > plafond de source " + BudgetTextureSourceMaxEdgePx + " px : la décoder pour la réduire coûterait déjà la mémoire qu'on refuse. Le paquet doit être RÉGÉNÉRÉ.";
            }
            bool pasDeGpu = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            // With no graphics device and no CPU fallback, neither resampling path can run.
            if (pasDeGpu && !HermesFabriqueSansGpu.Actif)
            {
                return "texture " + texture.width + "x" + texture.height + " px à réduire, mais aucun périphérique graphique : le rééchantillonnage est impossible et garder la texture pleine coûterait " + HermesRuntimeCharacterFactory.EstimerLesOctetsDeTexture(texture) + " o.";
            }
            // For 2048×1024 the scale is 1024/2048 = 0.5, giving 1024×512; a 3000×1000 source
            // gives a scale near 0.3413 and 1024×341 after rounding, and the Max(1, …) keeps a
            // very thin side from rounding to 0.
            float echelle = (float)BudgetTextureMaxEdgePx / arete;
            int largeur = Mathf.Max(1, Mathf.RoundToInt(texture.width * echelle));
            int hauteur = Mathf.Max(1, Mathf.RoundToInt(texture.height * echelle));

            // SANS GPU, on LIT les texels de la source (déclarée `TexturesReadable` au chargement) et on les
            // RÉÉCHANTILLONNE EN CPU. Avec un périphérique, voie du rendu vers texture ci-dessous.
            if (HermesFabriqueSansGpu.Actif)
            {
                try
                {
                    // Created at the target size in RGBA32 with mipmaps.
                    reduite = new Texture2D(largeur, hauteur, TextureFormat.RGBA32, true);
                    reduite.name = (texture.name ?? "carte") + "_" + BudgetTextureMaxEdgePx;
                    reduite.SetPixels32(HermesFabriqueSansGpu.LireTexels(texture, largeur, hauteur));
                    // The CPU-built texture is released from readability immediately after its
                    // texels are set.
                    HermesFabriqueSansGpu.RendreNonLisible(reduite, true);
                }
                catch (Exception exception)
                {
                    HermesRuntimeCharacterFactory.DetruireObjet(reduite);
                    reduite = null;
                    return "rééchantillonnage de " + texture.width + "x" + texture.height + " impossible (" + exception.GetType().Name + ").";
                }
            }
            else
            {
                // Temporary target at the reduced size with no depth buffer; Blit scales the
                // source into it.
                RenderTexture cible = RenderTexture.GetTemporary(largeur, hauteur, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The active render texture is saved and restored in finally, since ReadPixels
                // below needs the target active.
                RenderTexture precedente = RenderTexture.active;
                try
                {
                    cible.filterMode = FilterMode.Bilinear;
                    Graphics.Blit(texture, cible);
                    RenderTexture.active = cible;
                    reduite = new Texture2D(largeur, hauteur, TextureFormat.RGBA32, true);
                    reduite.name = (texture.name ?? "carte") + "_" + BudgetTextureMaxEdgePx;
                    // ReadPixels copies from whichever render texture is active, hence the
                    // assignment just before.
                    reduite.ReadPixels(new Rect(0f, 0f, largeur, hauteur), 0, 0);
                    // Apply(true, true) rebuilds mipmaps, uploads and drops the CPU copy, so this
                    // texture leaves already non-readable.
                    reduite.Apply(true, true);
                }
                catch (Exception exception)
                {
                    HermesRuntimeCharacterFactory.DetruireObjet(reduite);
                    reduite = null;
                    return "rééchantillonnage de " + texture.width + "x" + texture.height + " impossible (" + exception.GetType().Name + ").";
                }
                finally
                {
                    // Restored and released even on exception, leaving the global active target
                    // and the temporary pool as found.
                    RenderTexture.active = precedente;
                    RenderTexture.ReleaseTemporary(cible);
                }
            }

            // Only the reduced texture becomes owned; the source stays with the import and is not
            // destroyed here.
            gabarit.aDetruire.Add(reduite);
            // Materials still pointing at the source are switched to the reduced texture so the
            // source is no longer referenced by the pieces.
            RepointerLaTexture(gabarit, texture, reduite);
            gabarit.Journal.Add("- Texture RÉÉCHANTILLONNÉE " + texture.width + "x" + texture.height + " → " + largeur + "x" + hauteur + " (le runtime n'a pas d'importeur pour le faire).");
            return null;
        }

        /// <summary>
        /// APRÈS mesure : les textures de l'import et les textures possédées encore
        /// lisibles sont rendues non lisibles.
        /// </summary>
        private static void RendreLesTexturesNonLisibles(CosmeticPieceGabarit gabarit)
        {
            List<Texture2D> sources = new List<Texture2D>();
            if (gabarit.Import != null)
            {
                // Import textures are fetched by index; a texture returned twice is kept once.
                for (int i = 0; i < gabarit.Import.TextureCount; i++)
                {
                    Texture2D texture = gabarit.Import.GetTexture(i);
                    if (texture != null && !sources.Contains(texture)) { sources.Add(texture); }
                }
            }
            for (int i = 0; i < gabarit.aDetruire.Count; i++)
            {
                // Textures are the only Texture2D entries the owned list can hold, which means the
                // reduced textures.
                Texture2D copie = gabarit.aDetruire[i] as Texture2D;
                if (copie != null && !sources.Contains(copie)) { sources.Add(copie); }
            }

            int renduesNonLisibles = 0;
            int dejaNonLisibles = 0;
            for (int i = 0; i < sources.Count; i++)
            {
                // Textures already non-readable are counted and left untouched.
                if (!HermesFabriqueSansGpu.LisibleDeclaree(sources[i]))
                {
                    dejaNonLisibles++;
                    continue;
                }
                renduesNonLisibles++;
                HermesFabriqueSansGpu.RendreNonLisible(sources[i], false);
            }
            gabarit.TexturesRenduesNonLisibles = renduesNonLisibles;
            gabarit.TexturesDejaNonLisibles = dejaNonLisibles;
            gabarit.Journal.Add("- Textures possédées : " + sources.Count + " ; rendues NON LISIBLES " + renduesNonLisibles + " (copie CPU libérée après l'envoi au GPU) ; déjà non lisibles " + dejaNonLisibles + ".");
        }

        /// <summary>Repointe tous les emplacements de texture des matériaux des pièces qui portaient l'ancienne texture vers la texture réduite.</summary>
        private static void RepointerLaTexture(CosmeticPieceGabarit gabarit, Texture ancienne, Texture2D neuve)
        {
            // Only materials on this result's pieces are updated; for boots both the cloned left
            // set and the original right set are scanned.
            foreach (GameObject objet in new[] { gabarit.Piece, gabarit.PieceGauche, gabarit.PieceDroite })
            {
                if (objet == null) { continue; }
                MeshRenderer rendu = objet.GetComponent<MeshRenderer>();
                if (rendu == null) { continue; }
                foreach (Material material in rendu.sharedMaterials)
                {
                    if (material == null) { continue; }
                    // Every texture property of the material is checked, not only the main
                    // texture.
                    int[] proprietes = material.GetTexturePropertyNameIDs();
                    for (int i = 0; i < proprietes.Length; i++)
                    {
                        // Unity object equality, so only slots holding that exact texture change.
                        if (material.GetTexture(proprietes[i]) == ancienne)
                        {
                            material.SetTexture(proprietes[i], neuve);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accroche la pièce d'un gabarit valide sur les ancres : bottes, lunettes ou chapeau.
        /// </summary>
        public static bool Monter(CosmeticPieceGabarit gabarit, CosmeticAttach attache, CosmeticAnchors ancres)
        {
            // Returns false without touching anything for a null or failed result, or missing
            // attach or anchors.
            if (gabarit == null || !gabarit.Ok || attache == null || ancres == null) { return false; }
            if (gabarit.PieceType == "boots")
            {
                // Boots need both halves; a result with one missing is not attached.
                if (gabarit.PieceGauche == null || gabarit.PieceDroite == null) { return false; }
                attache.EquipBootPieces(ancres, gabarit.PieceGauche, gabarit.PieceDroite);
                return true;
            }
            // Every non-boots type needs the single piece.
            if (gabarit.Piece == null) { return false; }
            if (gabarit.PieceType == "glasses") { attache.EquipGlassesPiece(ancres, gabarit.Piece); return true; }
            // Any type other than boots or glasses is equipped as a hat.
            attache.EquipHatPiece(ancres, gabarit.Piece);
            return true;
        }

        /// <summary>
        /// Shared exit for refusals: the same result object comes back failed and already disposed,
        /// with its journal kept.
        /// </summary>
        private static CosmeticPieceGabarit Refuser(CosmeticPieceGabarit gabarit, string motif, string detail, CosmeticPackageCode? code)
        {
            gabarit.Ok = false;
            gabarit.Raison = motif;
            gabarit.CodeDeRefus = code;
            gabarit.Journal.Add("- REFUS " + motif + " : " + detail);
            // At most 32 characters of the id appear in the log, through Court.
            Debug.LogWarning("[Cosmetique] " + RefusTag + " piece=" + Court(gabarit.PieceId) + " motif=" + motif);
            // Disposing here lets a refused result be dropped without releasing anything; a later
            // Dispose by the caller returns immediately.
            gabarit.Dispose();
            return gabarit;
        }

        private static string Prefixe(string sceau)
        {
            // Example: a 64-character seal is written as its first 12 characters followed by "…";
            // null or empty gives "(nul)".
            if (string.IsNullOrEmpty(sceau)) { return "(nul)"; }
            return sceau.Length <= 12 ? sceau : sceau.Substring(0, 12) + "…";
        }

        private static string Court(string identifiant)
        {
            // Same truncation at 32 characters for piece ids, with "(nulle)" when null or empty.
            if (string.IsNullOrEmpty(identifiant)) { return "(nulle)"; }
            return identifiant.Length <= 32 ? identifiant : identifiant.Substring(0, 32) + "…";
        }

        /// <summary>
        /// Four decimals in invariant culture, so 0.1f becomes "0.1000" with a dot whatever the
        /// system locale.
        /// </summary>
        private static string F(float valeur) { return valeur.ToString("F4", CultureInfo.InvariantCulture); }
    }
}
