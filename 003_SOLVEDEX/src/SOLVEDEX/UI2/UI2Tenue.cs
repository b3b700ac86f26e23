/*
 * Describes what a character wears: up to two hats from the HatType catalogue, each with the slot
 * it came from and its own placement, and, for each of the hat, glasses and boots genres, either a
 * 3D catalogue piece or a drawn creation, with one placement shared by that genre. The static
 * factories go through Composer, which walks every cosmetic category and, for each slot, asks
 * delegates for the key worn there, its placement and any creation, then sorts the key into a hat,
 * a catalogue piece or a creation. The preview factories replace a single slot and read the rest
 * from the profile, and each falls back to a simpler factory when its input cannot be resolved.
 * Instance methods that return a UI2Tenue change a copy of the struct and leave the receiver as it
 * was.
 */
using System;
using SOLVEDEX.Net.Skeleton;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Because this is a struct, assigning it copies every field, which the With-style methods rely
    /// on to return edited copies. Strings in a default instance are null, so every reader
    /// normalises them with ?? or IsNullOrEmpty.
    /// </summary>
    public struct UI2Tenue : IEquatable<UI2Tenue>
    {
        /// <summary>Chapeaux du catalogue : deux slots libres.</summary>
        public HatType principale;  // premier chapeau
        /// <summary>
        /// Filled only when principale is already taken during composition, so any third hat is
        /// dropped.
        /// </summary>
        public HatType secondaire;  // second chapeau
        /// <summary>
        /// Each placement belongs to the hat in the same position and is read through
        /// PlacementDuSlot by matching the hat's recorded slot.
        /// </summary>
        public CosmeticPlacement placementPrincipale;
        public CosmeticPlacement placementSecondaire;

        /// <summary>Emplacement réel du chapeau principal et du chapeau secondaire.</summary>
        public string emplacementPrincipale;
        /// <summary>
        /// Slot names taken from the category list during composition and matched
        /// case-insensitively by the slot lookups. Equals and GetHashCode ignore them.
        /// </summary>
        public string emplacementSecondaire;

        /// <summary>Pièces 3D du catalogue, une par genre.</summary>
        public string pipelineChapeau;
        public string pipelineLunettes;
        /// <summary>
        /// Slugs: the first piece found for a genre stays, because PoserLaPiecePipeline only writes
        /// into an empty field.
        /// </summary>
        public string pipelineChaussures;

        /// <summary>Placements servis pour les pièces 3D et les créations, par genre.</summary>
        public CosmeticPlacement placementChapeau;
        public CosmeticPlacement placementLunettes;
        /// <summary>
        /// One placement per genre, used by whichever catalogue piece or creation occupies that
        /// genre.
        /// </summary>
        public CosmeticPlacement placementChaussures;

        /// <summary>Id d'une création dessinée, portée dans le slot de son genre.</summary>
        public string creationChapeau;
        public string creationLunettes;
        /// <summary>
        /// Written by PoserLaCreation only when the genre holds neither a catalogue piece nor an
        /// earlier creation.
        /// </summary>
        public string creationChaussures;

        /// <summary>L'identifiant de la création portée pour une famille de
        /// cosmétique, ou vide si aucune création de ce type n'est portée.</summary>
        public string CreationDe(string type)
        {
            // Matching is exact and ordinal, so "Hat" or "HAT" falls through and returns an empty
            // string, as any unknown genre does.
            if (string.Equals(type, "hat", StringComparison.Ordinal))
                return creationChapeau ?? string.Empty;
            if (string.Equals(type, "glasses", StringComparison.Ordinal))
                return creationLunettes ?? string.Empty;
            if (string.Equals(type, "boots", StringComparison.Ordinal))
                return creationChaussures ?? string.Empty;
            return string.Empty;
        }

        /// <summary>Vrai si au moins une création dessinée est portée.</summary>
        public bool PorteDesCreations =>
            !string.IsNullOrEmpty(creationChapeau) ||
            !string.IsNullOrEmpty(creationLunettes) ||
            !string.IsNullOrEmpty(creationChaussures);

        /// <summary>Même tenue avec toutes les créations dessinables masquées.
        /// Les pièces du catalogue restent intactes.</summary>
        public UI2Tenue SansCreations()
        {
            // Only genres that actually hold a creation are changed. The others keep their
            // placement and their catalogue slug.
            UI2Tenue rendu = this;
            if (!string.IsNullOrEmpty(creationChapeau))
            {
                rendu.creationChapeau = string.Empty;
                // The placement is reset together with the id so that the hidden creation's
                // placement does not stay on an emptied genre.
                rendu.placementChapeau = CosmeticPlacement.Defaut;
            }
            if (!string.IsNullOrEmpty(creationLunettes))
            {
                rendu.creationLunettes = string.Empty;
                rendu.placementLunettes = CosmeticPlacement.Defaut;
            }
            if (!string.IsNullOrEmpty(creationChaussures))
            {
                rendu.creationChaussures = string.Empty;
                rendu.placementChaussures = CosmeticPlacement.Defaut;
            }
            return rendu;
        }

        /// <summary>
        /// A genre counts as worn when it has either a slug or a creation. This decides whether
        /// slot-based placement reads and writes reach the genre fields.
        /// </summary>
        private bool TypePorteUnePiece(string type) =>
            PiecePipelineDe(type).Length > 0 || CreationDe(type).Length > 0;

        /// <summary>
        /// Returns the stored genre placement even when nothing of that genre is worn. An unknown
        /// genre returns Defaut.
        /// </summary>
        public CosmeticPlacement PlacementDe(string type)
        {
            if (string.Equals(type, "hat", StringComparison.Ordinal))
                return placementChapeau;
            if (string.Equals(type, "glasses", StringComparison.Ordinal))
                return placementLunettes;
            if (string.Equals(type, "boots", StringComparison.Ordinal))
                return placementChaussures;
            return CosmeticPlacement.Defaut;
        }

        /// <summary>
        /// A single slot can match a hat's recorded slot and also map to a genre, and in that case
        /// both placements are updated on the copy.
        /// </summary>
        public UI2Tenue AvecPlacementDuSlot(string slot, CosmeticPlacement placement)
        {
            UI2Tenue rendu = this;
            // A null or empty slot returns an unchanged copy.
            if (string.IsNullOrEmpty(slot)) return rendu;

            // The hat must be present, so a slot name left over from a cleared hat is never
            // matched.
            if (principale != HatType.None &&
                string.Equals(emplacementPrincipale, slot, StringComparison.OrdinalIgnoreCase))
                rendu.placementPrincipale = placement;

            if (secondaire != HatType.None &&
                string.Equals(emplacementSecondaire, slot, StringComparison.OrdinalIgnoreCase))
                rendu.placementSecondaire = placement;

            // The genre placement is written only when that genre wears something, so an empty
            // genre keeps its current placement.
            string type = CosmeticPlacementEnvelope.TypeDuSlot(slot);
            if (type.Length > 0 && TypePorteUnePiece(type))
                rendu = rendu.AvecPlacement(type, placement);
            return rendu;
        }

        /// <summary>
        /// Lookup order: the first hat, then the second hat, then the slot's genre. The first match
        /// wins, and Defaut is returned when nothing is worn there.
        /// </summary>
        public CosmeticPlacement PlacementDuSlot(string slot)
        {
            if (principale != HatType.None &&
                string.Equals(emplacementPrincipale, slot, StringComparison.OrdinalIgnoreCase))
                return placementPrincipale;
            if (secondaire != HatType.None &&
                string.Equals(emplacementSecondaire, slot, StringComparison.OrdinalIgnoreCase))
                return placementSecondaire;

            string type = CosmeticPlacementEnvelope.TypeDuSlot(slot);
            return type.Length > 0 && TypePorteUnePiece(type)
                ? PlacementDe(type)
                : CosmeticPlacement.Defaut;
        }

        /// <summary>
        /// Looks only at the two hats and never at genre pieces, so a slot holding only a catalogue
        /// piece or a creation returns None.
        /// </summary>
        public HatType PieceLegacyDuSlot(string slot)
        {
            if (principale != HatType.None &&
                string.Equals(emplacementPrincipale, slot, StringComparison.OrdinalIgnoreCase))
                return principale;
            if (secondaire != HatType.None &&
                string.Equals(emplacementSecondaire, slot, StringComparison.OrdinalIgnoreCase))
                return secondaire;
            return HatType.None;
        }

        /// <summary>
        /// Unlike AvecPlacementDuSlot, this does not check whether the genre is worn. An unknown
        /// genre returns an unchanged copy.
        /// </summary>
        public UI2Tenue AvecPlacement(string type, CosmeticPlacement placement)
        {
            UI2Tenue rendu = this;
            if (string.Equals(type, "hat", StringComparison.Ordinal))
                rendu.placementChapeau = placement;
            else if (string.Equals(type, "glasses", StringComparison.Ordinal))
                rendu.placementLunettes = placement;
            else if (string.Equals(type, "boots", StringComparison.Ordinal))
                rendu.placementChaussures = placement;
            return rendu;
        }

        /// <summary>La première pièce 3D portée (chapeau, puis lunettes, puis
        /// chaussures), ou vide.</summary>
        public string piecePipeline
        {
            // Priority is hat, then glasses, then boots. For example, with an empty hat slug and
            // glasses set to "x", it returns "x". When all three are null, it returns an empty
            // string.
            get
            {
                if (!string.IsNullOrEmpty(pipelineChapeau)) return pipelineChapeau;
                if (!string.IsNullOrEmpty(pipelineLunettes)) return pipelineLunettes;
                return pipelineChaussures ?? string.Empty;
            }
        }

        /// <summary>Le slug de la pièce 3D d'un genre
        /// (<c>hat</c> / <c>glasses</c> / <c>boots</c>), ou vide. Pendant de
        /// <see cref="CreationDe"/>.</summary>
        public string PiecePipelineDe(string type)
        {
            // Exact ordinal match on the genre name. A null or unknown genre returns an empty
            // string.
            if (string.Equals(type, "hat", StringComparison.Ordinal))
                return pipelineChapeau ?? string.Empty;
            if (string.Equals(type, "glasses", StringComparison.Ordinal))
                return pipelineLunettes ?? string.Empty;
            if (string.Equals(type, "boots", StringComparison.Ordinal))
                return pipelineChaussures ?? string.Empty;
            return string.Empty;
        }

        /// <summary>Pose une pièce 3D dans le slot de son genre s'il est encore
        /// libre : une deuxième pièce du même genre n'écrase pas la première.</summary>
        private void PoserLaPiecePipeline(string type, string slug,
                                          CosmeticPlacement placement)
        {
            // An occupied genre is left as it is, so the slug and its placement are both kept from
            // the first piece placed.
            if (string.Equals(type, "hat", StringComparison.Ordinal))
            {
                if (string.IsNullOrEmpty(pipelineChapeau))
                {
                    pipelineChapeau = slug;
                    placementChapeau = placement;
                }
            }
            else if (string.Equals(type, "glasses", StringComparison.Ordinal))
            {
                if (string.IsNullOrEmpty(pipelineLunettes))
                {
                    pipelineLunettes = slug;
                    placementLunettes = placement;
                }
            }
            else if (string.Equals(type, "boots", StringComparison.Ordinal))
            {
                if (string.IsNullOrEmpty(pipelineChaussures))
                {
                    pipelineChaussures = slug;
                    placementChaussures = placement;
                }
            }
        }

        /// <summary>
        /// Called by ComposerSansGroupe only for slots whose key is empty or generated.
        /// </summary>
        private void PoserLaCreation(string type, string id,
                                     CosmeticPlacement placement)
        {
            // Skips genres that already hold a slug or a creation. A catalogue piece placed
            // earlier in the walk therefore blocks a creation, and the first creation of a genre
            // wins.
            if (TypePorteUnePiece(type)) return;
            if (string.Equals(type, "hat", StringComparison.Ordinal))
            {
                creationChapeau = id;
                placementChapeau = placement;
            }
            else if (string.Equals(type, "glasses", StringComparison.Ordinal))
            {
                creationLunettes = id;
                placementLunettes = placement;
            }
            else if (string.Equals(type, "boots", StringComparison.Ordinal))
            {
                creationChaussures = id;
                placementChaussures = placement;
            }
        }

        /// <summary>Vide les pièces 3D, les créations et leurs placements.</summary>
        private void ViderLesPiecesPipeline()
        {
            // Sets empty strings rather than nulls. Factories that start from this state produce
            // instances whose fields are never null.
            pipelineChapeau = string.Empty;
            pipelineLunettes = string.Empty;
            pipelineChaussures = string.Empty;
            creationChapeau = string.Empty;
            creationLunettes = string.Empty;
            creationChaussures = string.Empty;
            placementChapeau = CosmeticPlacement.Defaut;
            placementLunettes = CosmeticPlacement.Defaut;
            placementChaussures = CosmeticPlacement.Defaut;
        }

        /// <summary>
        /// Placeholder text for ToString when a slot is empty.
        /// </summary>
        private static string Morceau(string slug) =>
            string.IsNullOrEmpty(slug) ? "(aucune)" : slug;

        public static UI2Tenue Nue
        {
            get
            {
                // The bare default: None hats, null strings and default placements, which EstNue
                // reports as nude.
                return default(UI2Tenue);
            }
        }

        /// <summary>
        /// No slot is recorded for this hat, so slot lookups with a non-empty slot name do not find
        /// it.
        /// </summary>
        public static UI2Tenue DUnChapeau(HatType chapeau)
        {
            UI2Tenue t = default;
            t.principale = chapeau;
            t.ViderLesPiecesPipeline();
            return t;
        }

        /// <summary>
        /// Placements are ignored here: an outfit with no hat, piece or creation counts as nude
        /// whatever its placements hold.
        /// </summary>
        public bool EstNue =>
            principale == HatType.None &&
            secondaire == HatType.None &&
            string.IsNullOrEmpty(pipelineChapeau) &&
            string.IsNullOrEmpty(pipelineLunettes) &&
            string.IsNullOrEmpty(pipelineChaussures) &&
            !PorteDesCreations;

        /// <summary>Tenue lue sur le profil servi.</summary>
        public static UI2Tenue De(string creature) =>
            Composer(creature, string.Empty, string.Empty);

        /// <summary>Tenue avec un objet montré en aperçu : on lit la tenue réelle
        /// du joueur et on met cet objet dans son emplacement.</summary>
        public static UI2Tenue DeAvec(string creature, string cleObjet)
        {
            // Rien à montrer : on garde la tenue réelle du profil.
            if (string.IsNullOrEmpty(cleObjet)) return De(creature);
            // Pièce générée : on garde la tenue réelle du profil.
            if (UI2Cosmetiques.EstUnePieceGeneree(cleObjet))
                return De(creature);
            // Clé inconnue du catalogue : on garde la tenue réelle du profil.
            UI2Stubs.Cosmetique creation;
            // A key that is empty, generated or unknown to the catalogue falls back to the profile
            // outfit with no preview.
            if (!UI2Stubs.TryGetCosmetique(cleObjet, out creation))
                return De(creature);
            // The object's category gives the slot to replace. Composer puts cleObjet there and
            // clears that slot's creation.
            return Composer(creature,
                UI2Cosmetiques.EmplacementConnu(creation.categorie), cleObjet);
        }

        public static UI2Tenue DeAvecLaCreation(string creature, string idCreation)
        {
            // Ids that are not generated, or calls with an empty creature or id, take the
            // catalogue preview path. With an empty creature, that path ends in a cleared outfit.
            if (string.IsNullOrEmpty(creature) || string.IsNullOrEmpty(idCreation) ||
                !UI2Cosmetiques.EstUnePieceGeneree(idCreation))
                return DeAvec(creature, idCreation);

            // Création introuvable ou sans emplacement : tenue réelle du profil.
            UI2CreationsServies.Creation creation;
            // If the creation is not drawable, cannot be found, or has no slot, the profile outfit
            // is shown with no preview.
            if (!UI2Cosmetiques.EstUneCreationDessinable(idCreation) ||
                !UI2CreationsServies.TryTrouver(idCreation, out creation) ||
                string.IsNullOrEmpty(creation.emplacement))
                return De(creature);

            // Copied into a local that the lambdas below capture.
            string emplacementDeLaCreation = creation.emplacement;
            // The target slot's key is forced to empty, so ComposerSansGroupe takes the creation
            // branch there and places idCreation with the placement served for that slot and id.
            // Other slots keep the profile's keys and creations.
            return Composer(
                emplacement => string.Equals(emplacement,
                    emplacementDeLaCreation, StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : UI2Cosmetiques.ObjetDe(creature, emplacement),
                (emplacement, cle) => UI2Cosmetiques.PlacementServi(
                    creature, emplacement, cle),
                emplacement => string.Equals(emplacement, emplacementDeLaCreation,
                    StringComparison.OrdinalIgnoreCase)
                    ? idCreation
                    : UI2Cosmetiques.CreationDessinableDans(creature, emplacement));
        }

        /// <summary>Tenue avec une pièce de studio montrée en aperçu dans son
        /// emplacement ; sans descripteur public, on passe par la création.</summary>
        public static UI2Tenue DeAvecLaPieceDeStudio(string creature, string idPiece)
        {
            string emplacementDeLaPiece;
            UI2ContenuDescripteur descripteurPublic;
            // Fallback chain: studio piece, then creation, then catalogue, then the profile
            // outfit, each step taken when the previous one cannot resolve the id or its slot.
            if (string.IsNullOrEmpty(creature) || string.IsNullOrEmpty(idPiece) ||
                !UI2Cosmetiques.EstUnePieceGeneree(idPiece) ||
                !UI2PiecesDeStudio.DescripteurPublic(idPiece,
                    out descripteurPublic, out emplacementDeLaPiece) ||
                string.IsNullOrEmpty(emplacementDeLaPiece))
                return DeAvecLaCreation(creature, idPiece);

            // Same shape as the creation preview, except that the slot comes from the piece's
            // public descriptor.
            return Composer(
                emplacement => string.Equals(emplacement,
                    emplacementDeLaPiece, StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : UI2Cosmetiques.ObjetDe(creature, emplacement),
                (emplacement, cle) => UI2Cosmetiques.PlacementServi(
                    creature, emplacement, cle),
                emplacement => string.Equals(emplacement, emplacementDeLaPiece,
                    StringComparison.OrdinalIgnoreCase)
                    ? idPiece
                    : UI2Cosmetiques.CreationDessinableDans(creature, emplacement));
        }

        /// <summary>Tenue construite slot par slot à partir de leurs clés BRUTES
        /// (chapeaux, lunettes, chaussures et boomerangs).</summary>
        public static UI2Tenue DesClefs(string chapeaux, string lunettes,
                                        string chaussures, string boomerangs)
        {
            // All three placements are Defaut, and no creations are involved.
            return DesClefsEtPlacements(chapeaux, lunettes, chaussures, boomerangs,
                CosmeticPlacement.Defaut, CosmeticPlacement.Defaut, CosmeticPlacement.Defaut);
        }

        public static UI2Tenue DesClefsEtPlacements(string chapeaux, string lunettes,
            string chaussures, string boomerangs,
            CosmeticPlacement placementChapeaux,
            CosmeticPlacement placementLunettes,
            CosmeticPlacement placementChaussures)
        {
            // Only the categories "hats", "glasses", "shoes" and "boomerangs" get a key, compared
            // case-insensitively. Any other category gets an empty key. No creation delegate is
            // passed, so empty slots stay empty, and a boomerang key always gets Defaut placement.
            return Composer(emplacement =>
                string.Equals(emplacement, "hats", StringComparison.OrdinalIgnoreCase)
                    ? chapeaux
                    : string.Equals(emplacement, "glasses", StringComparison.OrdinalIgnoreCase)
                        ? lunettes
                        : string.Equals(emplacement, "shoes", StringComparison.OrdinalIgnoreCase)
                            ? chaussures
                            : string.Equals(emplacement, "boomerangs", StringComparison.OrdinalIgnoreCase)
                                ? boomerangs
                                : string.Empty,
                (emplacement, cle) =>
                    string.Equals(emplacement, "hats", StringComparison.OrdinalIgnoreCase)
                        ? placementChapeaux
                        : string.Equals(emplacement, "glasses", StringComparison.OrdinalIgnoreCase)
                            ? placementLunettes
                            : string.Equals(emplacement, "shoes", StringComparison.OrdinalIgnoreCase)
                                ? placementChaussures
                                : CosmeticPlacement.Defaut);
        }

        /// <summary>Vrai quand la clé passée est un chapeau connu ou une pièce du
        /// catalogue.</summary>
        public static bool ClefConnue(string cle)
        {
            // Null or empty keys are rejected before either lookup runs.
            if (string.IsNullOrEmpty(cle)) return false;
            // The hat mapping is tried first, and the catalogue is checked only when the key maps
            // to no hat.
            return UI2Stubs.ChapeauDuCosmetique(cle) != HatType.None
                || CosmeticsCatalog.Find(cle) != null;
        }

        /// <summary>Construit la tenue du profil ; un emplacement peut y être
        /// remplacé par une autre clé.</summary>
        private static UI2Tenue Composer(string creature, string emplacementRemplace,
                                         string cleRemplacante)
        {
            // With no creature, the result is a cleared outfit whose strings are empty. It has no
            // hat, no piece and no creation, unlike the null strings of Nue.
            if (string.IsNullOrEmpty(creature))
            {
                UI2Tenue t = default;
                t.ViderLesPiecesPipeline();
                return t;
            }
            // The replacement applies only when a slot name was given. De passes empty strings, so
            // every slot reads the profile. In the replaced slot, the drawn creation is cleared so
            // the previewed key is not hidden by it.
            return Composer(emplacement =>
                emplacementRemplace.Length > 0 &&
                string.Equals(emplacement, emplacementRemplace,
                    StringComparison.OrdinalIgnoreCase)
                    ? cleRemplacante
                    : UI2Cosmetiques.ObjetDe(creature, emplacement),
                (emplacement, cle) => UI2Cosmetiques.PlacementServi(
                    creature, emplacement, cle),
                emplacement => emplacementRemplace.Length > 0 &&
                    string.Equals(emplacement, emplacementRemplace,
                        StringComparison.OrdinalIgnoreCase)
                        ? string.Empty
                        : UI2Cosmetiques.CreationDessinableDans(creature, emplacement));
        }

        /// <summary>
        /// A null placement delegate means every slot gets Defaut placement.
        /// </summary>
        private static UI2Tenue Composer(ClefDEmplacement clefDe) =>
            Composer(clefDe, null);

        /// <summary>
        /// A null creation delegate means empty and generated slots stay empty.
        /// </summary>
        private static UI2Tenue Composer(ClefDEmplacement clefDe,
                                         PlacementDEmplacement placementDe) =>
            Composer(clefDe, placementDe, null);

        private static UI2Tenue Composer(ClefDEmplacement clefDe,
            PlacementDEmplacement placementDe, CreationDEmplacement creationDe)
        {
            // The using block closes the grouping scope even if composition throws, and every
            // cosmetic read below happens inside it.
            using (UI2Stubs.GrouperLesLecturesCosmetiques())
                return ComposerSansGroupe(clefDe, placementDe, creationDe);
        }

        private static UI2Tenue ComposerSansGroupe(ClefDEmplacement clefDe,
            PlacementDEmplacement placementDe, CreationDEmplacement creationDe)
        {
            // Starts from the cleared state, so a null key delegate returns an outfit with empty
            // strings.
            UI2Tenue t = default;
            t.ViderLesPiecesPipeline();
            if (clefDe == null) return t;
            // The category order decides which hat becomes the first one and which catalogue piece
            // wins within each genre.
            string[] emplacements = UI2Stubs.CategoriesDeCosmetiques;
            for (int i = 0; i < emplacements.Length; i++)
            {
                string cle = clefDe(emplacements[i]);
                // Emplacement vide ou pièce générée : on y pose la création
                // éventuelle de cet emplacement.
                if (string.IsNullOrEmpty(cle) ||
                    UI2Cosmetiques.EstUnePieceGeneree(cle))
                {
                    // The creation delegate is asked only for empty or generated slots, never for
                    // slots holding a regular key.
                    string creation = creationDe != null
                        ? creationDe(emplacements[i])
                        : string.Empty;
                    string typeCreation = CosmeticPlacementEnvelope.TypeDuSlot(emplacements[i]);
                    // A creation is placed only when the slot maps to a genre. Otherwise it is
                    // ignored.
                    if (!string.IsNullOrEmpty(creation) && typeCreation.Length > 0)
                        t.PoserLaCreation(typeCreation, creation,
                            placementDe != null
                                ? placementDe(emplacements[i], creation)
                                : CosmeticPlacement.Defaut);
                    // Generated keys are never treated as hats or catalogue pieces.
                    continue;
                }
                // The hat mapping is checked before the catalogue, so a key that maps to a HatType
                // never becomes a 3D piece.
                HatType chapeau = UI2Stubs.ChapeauDuCosmetique(cle);
                if (chapeau != HatType.None)
                {
                    CosmeticPlacement placement = placementDe != null
                        ? placementDe(emplacements[i], cle)
                        : CosmeticPlacement.Defaut;
                    // The first hat found fills the first position and the second fills the
                    // second. A third hat is dropped, and its placement delegate has already been
                    // called by then.
                    if (t.principale == HatType.None)
                    {
                        t.principale = chapeau;
                        t.placementPrincipale = placement;
                        t.emplacementPrincipale = emplacements[i];
                    }
                    else if (t.secondaire == HatType.None)
                    {
                        t.secondaire = chapeau;
                        t.placementSecondaire = placement;
                        t.emplacementSecondaire = emplacements[i];
                    }
                }
                else
                {
                    // Keys whose catalogue type is empty are skipped without error.
                    string type = CosmeticsCatalog.TypeDe(cle);
                    if (type.Length > 0)
                        t.PoserLaPiecePipeline(type, cle,
                            placementDe != null
                                ? placementDe(emplacements[i], cle)
                                : CosmeticPlacement.Defaut);
                }
            }
            return t;
        }

        public bool Equals(UI2Tenue autre)
        {
            // Strings are compared ordinally after mapping null to empty, so a default outfit and
            // a cleared one have equal strings. Slot names are not compared.
            if (principale != autre.principale || secondaire != autre.secondaire ||
                !string.Equals(pipelineChapeau ?? string.Empty,
                               autre.pipelineChapeau ?? string.Empty, StringComparison.Ordinal) ||
                !string.Equals(pipelineLunettes ?? string.Empty,
                               autre.pipelineLunettes ?? string.Empty, StringComparison.Ordinal) ||
                !string.Equals(pipelineChaussures ?? string.Empty,
                               autre.pipelineChaussures ?? string.Empty, StringComparison.Ordinal) ||
                !string.Equals(creationChapeau ?? string.Empty,
                               autre.creationChapeau ?? string.Empty, StringComparison.Ordinal) ||
                !string.Equals(creationLunettes ?? string.Empty,
                               autre.creationLunettes ?? string.Empty, StringComparison.Ordinal) ||
                !string.Equals(creationChaussures ?? string.Empty,
                               autre.creationChaussures ?? string.Empty, StringComparison.Ordinal) ||
                placementChapeau != autre.placementChapeau ||
                placementLunettes != autre.placementLunettes ||
                placementChaussures != autre.placementChaussures ||
                placementPrincipale != autre.placementPrincipale ||
                placementSecondaire != autre.placementSecondaire)
                return false;

            return true;
        }

        /// <summary>
        /// A boxed value of another type, or null, is never equal.
        /// </summary>
        public override bool Equals(object autre) => autre is UI2Tenue t && Equals(t);

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the same fields as Equals, with the same null-to-empty mapping, so
                // equal values hash alike. The multiply-then-xor by 397 wraps silently inside
                // unchecked.
                int h = (int)principale;
                h = h * 397 ^ (int)secondaire;
                h = h * 397 ^ (pipelineChapeau ?? string.Empty).GetHashCode();
                h = h * 397 ^ (pipelineLunettes ?? string.Empty).GetHashCode();
                h = h * 397 ^ (pipelineChaussures ?? string.Empty).GetHashCode();
                h = h * 397 ^ (creationChapeau ?? string.Empty).GetHashCode();
                h = h * 397 ^ (creationLunettes ?? string.Empty).GetHashCode();
                h = h * 397 ^ (creationChaussures ?? string.Empty).GetHashCode();
                h = h * 397 ^ placementChapeau.GetHashCode();
                h = h * 397 ^ placementLunettes.GetHashCode();
                h = h * 397 ^ placementChaussures.GetHashCode();
                h = h * 397 ^ placementPrincipale.GetHashCode();
                h = h * 397 ^ placementSecondaire.GetHashCode();
                return h;
            }
        }

        public override string ToString()
        {
            // The hats and the three slugs are always listed, in the order hat, glasses, boots,
            // with "(aucune)" for an empty slot.
            string text = "principale=" + principale +
                          " secondaire=" + secondaire +
                          " pipeline=" + Morceau(pipelineChapeau) + "/" +
                          Morceau(pipelineLunettes) + "/" + Morceau(pipelineChaussures);
            // Creations are appended only when at least one is worn.
            if (PorteDesCreations)
                text += " creations=" + Morceau(creationChapeau) + "/" +
                    Morceau(creationLunettes) + "/" + Morceau(creationChaussures);
            // Genre placements appear only when at least one of them differs from Defaut.
            if (!placementChapeau.EstDefaut || !placementLunettes.EstDefaut || !placementChaussures.EstDefaut)
                text += " placements=" + placementChapeau + "/" +
                        placementLunettes + "/" + placementChaussures;
            // Hat placements are shown separately, under their own label.
            if (!placementPrincipale.EstDefaut || !placementSecondaire.EstDefaut)
                text += " placements-legacy=" + placementPrincipale + "/" + placementSecondaire;
            return text;
        }

        /// <summary>
        /// Returns the key worn in a slot. Null or empty means nothing is worn there.
        /// </summary>
        private delegate string ClefDEmplacement(string emplacement);
        /// <summary>
        /// Returns the creation id to place in an empty or generated slot.
        /// </summary>
        private delegate string CreationDEmplacement(string emplacement);
        /// <summary>
        /// Gives the placement for a slot, given the key or creation id that was placed there.
        /// </summary>
        private delegate CosmeticPlacement PlacementDEmplacement(string emplacement, string cle);
    }
}
