/*
 * Keeps the static state that the cosmetics screens read and write: the chosen and viewed
 * creature, a per-session copy of the wardrobe served by the authoritative account, local offline
 * wardrobes, tints and given names. Reads go through ObjetDe, PlacementServi, CreationPorteeDans
 * and VisageServi, which consult either the live snapshot or the maps that
 * MemoriserLeVestiaireServi fills for the current session generation. Online writes go to
 * UI2BackendClient, and their callbacks refresh the memorized wardrobe and then call Prevenir;
 * offline writes only touch the local Equipement records. Each accepted change bumps Revision and
 * raises Change so open menus re-read what they display. The development override from an
 * environment variable is applied once, by the first entry point that calls
 * AppliquerLeForcageUneFois.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le lien entre les écrans d'équipement et le reste du jeu : la créature
    /// choisie et regardée, le vestiaire servi par le compte autoritaire, les
    /// placements, le visage, la teinte et les noms donnés. Un menu s'abonne à
    /// <see cref="Change"/> et relit ce qu'il affiche.
    /// </summary>
    public static class UI2Cosmetiques
    {
        /// <summary>Étiquette des lignes d'un accusé de placement (diagnostic).</summary>
        public const string PlacementTag = "UI2_PLACEMENT";

        /// <summary>Raisons qu'un menu peut poser à côté d'un accusé de placement.</summary>
        public const string RaisonPlacementInvalide = "placement_invalide";
        /// <summary>
        /// EstReglable returns this for a slot that cannot be adjusted, and
        /// RaisonDuRefusDePlacement returns it for the server code placement_slot_not_adjustable.
        /// RaisonNonReglableSlot holds the same string, so the two compare equal.
        /// </summary>
        public const string RaisonPlacementNonReglable = "placement_non_reglable";
        /// <summary>
        /// Returned by DemanderLesPlacements when a requested slot has no writable piece, and by
        /// RaisonDuRefusDePlacement for the server code cosmetic_not_equipped.
        /// </summary>
        public const string RaisonPlacementPieceNonEquipee = "placement_piece_non_equipee";

        /// <summary>Raisons d'un refus local, posées sans appel au serveur.</summary>
        public const string RaisonNonReglableSlot = "placement_non_reglable";
        /// <summary>
        /// CreationReglable reports this when an adjustable slot holds neither a catalog cosmetic
        /// nor a worn creation.
        /// </summary>
        public const string RaisonNonReglableVide = "placement_aucune_piece";
        public const string RaisonCreationNonDessinee = "creation_non_dessinee_dans_les_menus";
        /// <summary>
        /// CreationReglable returns this for a creation that UI2CreationsServies marks as retired,
        /// before any lookup of its slot.
        /// </summary>
        public const string RaisonCreationRetiree = "creation_retiree";
        /// <summary>
        /// Covers two cases in CreationReglable: a creation that UI2CreationsServies cannot find,
        /// and one that it serves for a slot other than the one asked about.
        /// </summary>
        public const string RaisonCreationIntrouvable = "creation_introuvable";
        public const string RaisonCreationIllisible = "creation_illisible";
        /// <summary>
        /// EstReglable returns this for a catalog piece that maps to no hat type and has no type in
        /// CosmeticsCatalog.
        /// </summary>
        public const string RaisonPieceInconnue = "placement_piece_inconnue";

        /// <summary>Étiquette des lignes d'un accusé de visage (diagnostic).</summary>
        public const string VisageTag = "UI2_VISAGE";
        /// <summary>
        /// DemanderLeVisage refuses with this when no creature is given, and RaisonDuRefusDuVisage
        /// maps the server code invalid_face_settings to it.
        /// </summary>
        public const string RaisonVisageInvalide = "visage_invalide";

        /// <summary>Pas de teinte posée : le rendu garde son teint d'origine.</summary>
        public const int AucuneTeinte = -1;

        /// <summary>Étiquette des lignes « le choix a bougé » (diagnostic).</summary>
        public const string ChoixTag = "UI2_COSMETIQUE_CHOIX";

        /// <summary>Étiquette des refus d'équipement local.</summary>
        public const string EquipementRefuseTag = "UI2_COSMETIQUE_EQUIPEMENT_REFUSE";

        /// <summary>Étiquette des lignes du compte autoritaire.</summary>
        public const string EquipementServeurTag = "UI2_COSMETIQUE_SERVEUR";

        /// <summary>Cause d'un refus : aucun compte où poser le choix (hors ligne, pas de client).</summary>
        public const string RaisonEquipementHorsLigne = "cosmetique_hors_ligne";

        /// <summary>Cause d'un refus : la session a tourné avant que le compte ait répondu.</summary>
        public const string RaisonEquipementSession = "cosmetique_session_expiree";

        /// <summary>Vocabulaire des refus du serveur d'équipement, tel que le menu le reçoit.</summary>
        public const string RaisonEquipementRefusInconnu = "cosmetique_refus_inconnu";
        /// <summary>
        /// These are the values RaisonDuRefusDEquipement maps the server's reason_code strings to.
        /// Several server codes can share one value; for example, invalid_idempotency_key and
        /// idempotency_conflict both become RaisonEquipementConflitDeGeste.
        /// </summary>
        public const string RaisonEquipementCreatureInvalide = "cosmetique_creature_invalide";
        public const string RaisonEquipementCoordonnees = "cosmetique_coordonnees";
        public const string RaisonEquipementConflitDeGeste = "cosmetique_conflit_de_geste";
        public const string RaisonEquipementEmplacementInconnu = "cosmetique_emplacement_inconnu";
        public const string RaisonEquipementIntrouvable = "cosmetique_introuvable";
        public const string RaisonEquipementMauvaisEmplacement = "cosmetique_mauvais_emplacement";
        public const string RaisonEquipementNonPossede = "cosmetique_non_possede";
        public const string RaisonEquipementExpire = "cosmetique_expire";
        public const string RaisonEquipementTropDeGestes = "cosmetique_trop_de_gestes";

        /// <summary>Garde de développement : voir <see cref="AppliquerLeForcageUneFois"/>.</summary>
        public const string ForceEnvironmentVariable = "SOLVEDEX_UI2_COSMETIQUE";
        /// <summary>
        /// Set to true before the override value is parsed. The nested calls that the override
        /// makes (EquiperCosmetique, AppliquerTeinte) therefore return from
        /// AppliquerLeForcageUneFois at once instead of re-entering it. ResetForTests clears this
        /// flag so the variable is read again.
        /// </summary>
        static bool forcageApplique;

        /// <summary>Préfixe des clés d'idempotence d'un geste d'équipement.</summary>
        public const string PrefixeDeClefDeVestiaire = "solvedex-ui2-equip";

        /// <summary>Longueur maximale d'une clé d'idempotence de vestiaire.</summary>
        public const int PlafondDeClefDeVestiaire = 200;

        /// <summary>Longueur maximale d'un nom donné à une créature.</summary>
        public const int NomLongueurMax = 18;
        /// <summary>
        /// JugerLeNom returns this for a null name or for one that is empty or only whitespace once
        /// trimmed.
        /// </summary>
        public const string RaisonNomVide = "nom_vide";
        /// <summary>
        /// Returned when the trimmed name is longer than NomLongueurMax characters.
        /// </summary>
        public const string RaisonNomTropLong = "nom_trop_long";
        /// <summary>
        /// Used only in the warning that RenommerLaCreature logs when the identifier is not owned
        /// in the roster.
        /// </summary>
        public const string RaisonNomSansCreature = "nom_sans_creature";

        /// <summary>
        /// Le placement servi pour cette pièce dans cet emplacement — le défaut
        /// si le vestiaire servi n'en porte pas, ou s'il porte une autre pièce.
        /// </summary>
        public static CosmeticPlacement PlacementServi(string creature, string emplacement, string cleObjet)
        {
            // Without a creature or a piece key, or for a slot that EmplacementConnu cannot
            // resolve or that is not adjustable, no placement can apply. The default is returned
            // without touching the memorized maps.
            if (string.IsNullOrEmpty(creature) || string.IsNullOrEmpty(cleObjet)
                || !CosmeticPlacementSlots.EstReglable(EmplacementConnu(emplacement)))
            {
                return CosmeticPlacement.Defaut;
            }
            // A differing generation means the maps belong to an earlier session.
            // MemoriserLeVestiaireServi clears them and copies whatever the current snapshot
            // carries.
            if (generationVestiaire != UI2Stubs.GenerationDeSession)
            {
                MemoriserLeVestiaireServi();
            }
            Dictionary<string, PlacementServiDUnSlot> placementsCreature;
            PlacementServiDUnSlot servi;
            // The generation is tested again because the refresh only advances it; the maps can
            // still lack this creature if the snapshot serves another one. Lookups use the backend
            // creature id and the canonical slot, and the piece comparison ignores case.
            if (generationVestiaire != UI2Stubs.GenerationDeSession
                || !placementsServis.TryGetValue(IdentifiantDeCreaturePourLeBackend(creature), out placementsCreature)
                || !placementsCreature.TryGetValue(EmplacementConnu(emplacement), out servi)
                || !string.Equals(servi.objet, cleObjet, StringComparison.OrdinalIgnoreCase))
            {
                // Reached when any level is missing, including the case where the placement was
                // stored for piece A while the caller asks about piece B. A placement therefore
                // never carries over to a newly worn piece.
                return CosmeticPlacement.Defaut;
            }
            // A stored entry is never the default, because MemoriserLesPlacementsServis skips
            // default placements; absence already means the default.
            return servi.placement;
        }

        /// <summary><see cref="PlacementServi(string, string, string)"/> pour la pièce réglable portée.</summary>
        public static CosmeticPlacement PlacementServi(string creature, string emplacement)
        {
            // The piece comes from PieceReglableDe, so a catalog cosmetic in the slot wins over a
            // worn creation. An empty slot yields an empty key, and the three-argument overload
            // then returns the default.
            return PlacementServi(creature, emplacement, PieceReglableDe(creature, emplacement));
        }

        /// <summary>
        /// La création portée dans un emplacement, dans le vestiaire SERVI.
        /// Vide partout où elle n'est pas accrochée.
        /// </summary>
        public static string CreationPorteeDans(string creature, string emplacement)
        {
            // The slot is matched case-insensitively against the known categories. An unknown slot
            // gives an empty canonical name and therefore an empty result.
            var canonique = EmplacementConnu(emplacement);
            if (string.IsNullOrEmpty(creature) || canonique.Length == 0)
            {
                return string.Empty;
            }
            // When the loaded snapshot is this creature's wardrobe, the live served creations are
            // read directly. For any other creature, only what was memorized for it during the
            // current session is available.
            if (VestiaireCourant(creature))
            {
                return UI2CreationsServies.EquipeeDans(creature, canonique);
            }
            Dictionary<string, string> creationsCreature;
            string emplacements;
            // A stale generation, a creature not memorized this session, or no creation in the
            // slot all give an empty string; a stored null is also turned into an empty string.
            if (generationVestiaire != UI2Stubs.GenerationDeSession
                || !creationsServies.TryGetValue(IdentifiantDeCreaturePourLeBackend(creature), out creationsCreature)
                || !creationsCreature.TryGetValue(canonique, out emplacements))
            {
                return string.Empty;
            }
            return emplacements ?? string.Empty;
        }

        /// <summary>
        /// La pièce qu'un geste réglerait : le cosmétique servi par le compte
        /// d'abord, la création accrochée ensuite.
        /// </summary>
        public static string PieceReglableDe(string creature, string emplacement)
        {
            // Order matters: a wardrobe cosmetic wins, and the creation lookup runs only when
            // ObjetDe finds nothing in that slot.
            var objet = ObjetDe(creature, emplacement);
            if (objet.Length > 0)
            {
                return objet;
            }
            return CreationPorteeDans(creature, emplacement);
        }

        /// <summary>Oui pour une création servie, non retirée et sans refus définitif.</summary>
        public static bool EstUneCreationDessinable(string id)
        {
            // Only ids with the cos_ prefix qualify, and a retired creation is rejected before the
            // served list is searched.
            if (!EstUnePieceGeneree(id) || UI2CreationsServies.EstRetiree(id))
            {
                return false;
            }
            UI2CreationsServies.Creation creation;
            string raison;
            // Drawable means the served list holds the creation and UI2GabaritsDeCreations reports
            // no definitive refusal for it. The refusal reason is discarded here; CreationReglable
            // is the variant that keeps it.
            return UI2CreationsServies.TryTrouver(id, out creation)
                && !UI2GabaritsDeCreations.RefusDefinitif(id, out raison);
        }

        /// <summary>La création portée dans cet emplacement, si elle est dessinable ; vide sinon.</summary>
        public static string CreationDessinableDans(string creature, string emplacement)
        {
            // An empty slot and a worn creation that fails EstUneCreationDessinable both give an
            // empty string, so callers only need to test Length.
            var portee = CreationPorteeDans(creature, emplacement);
            if (portee.Length <= 0 || !EstUneCreationDessinable(portee))
            {
                return string.Empty;
            }
            return portee;
        }

        /// <summary>
        /// La pièce portée dans cet emplacement peut-elle être réglée ? Sinon
        /// <paramref name="raison"/> dit pourquoi.
        /// </summary>
        public static bool EstReglable(string creature, string emplacement, out string raison)
        {
            // raison starts empty, so each true result from this method comes back with an empty
            // reason.
            raison = string.Empty;
            var canonique = EmplacementConnu(emplacement);
            // Non-adjustable slots, including unknown ones that resolve to an empty name, are
            // refused before any piece is looked up.
            if (!CosmeticPlacementSlots.EstReglable(canonique))
            {
                raison = RaisonPlacementNonReglable;
                return false;
            }
            // With no catalog cosmetic in the slot, adjustability depends on the creation worn
            // there instead.
            var piece = ObjetDe(creature, canonique);
            if (piece.Length == 0)
            {
                return CreationReglable(creature, canonique, out raison);
            }
            // A catalog piece is accepted if it maps to a hat type or has a type in
            // CosmeticsCatalog. A piece known to neither is refused as unknown.
            if (UI2Stubs.ChapeauDuCosmetique(piece) == HatType.None
                && CosmeticsCatalog.TypeDe(piece).Length == 0)
            {
                raison = RaisonPieceInconnue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the worn creation step by step, each failure giving its own reason: nothing worn,
        /// retired, not found or served for another slot, then a definitive refusal from
        /// UI2GabaritsDeCreations, whose reason is passed through unchanged.
        /// </summary>
        static bool CreationReglable(string creature, string canonique, out string raison)
        {
            var id = CreationPorteeDans(creature, canonique);
            if (id.Length == 0)
            {
                raison = RaisonNonReglableVide;
                return false;
            }
            if (UI2CreationsServies.EstRetiree(id))
            {
                raison = RaisonCreationRetiree;
                return false;
            }
            UI2CreationsServies.Creation creation;
            if (!UI2CreationsServies.TryTrouver(id, out creation)
                || !string.Equals(creation.emplacement, canonique, StringComparison.Ordinal))
            {
                // Introuvable, ou servie pour un autre emplacement.
                raison = RaisonCreationIntrouvable;
                return false;
            }
            if (UI2GabaritsDeCreations.RefusDefinitif(id, out raison))
            {
                return false;
            }
            // The reason is cleared again because RefusDefinitif assigns it through its out
            // parameter even when it returns false.
            raison = string.Empty;
            return true;
        }

        /// <summary>
        /// Overload for callers that only need the yes or no answer; the reason is computed and
        /// dropped.
        /// </summary>
        public static bool EstReglable(string creature, string emplacement)
        {
            string raison;
            return EstReglable(creature, emplacement, out raison);
        }

        /// <summary>
        /// Called only from MemoriserLeVestiaireServi, for the creature the snapshot serves. It
        /// replaces that creature's creations and placements with fresh maps instead of merging
        /// them, so slots no longer served disappear.
        /// </summary>
        static void MemoriserLesPlacementsServis(
            string creatureCanonique,
            Dictionary<string, string> tenue,
            UI2BackendSnapshot snapshot)
        {
            // When no placements are memorized yet, any leftover creations maps are dropped too,
            // so both maps start from the same empty set of creatures.
            if (placementsServis.Count == 0)
            {
                creationsServies.Clear();
            }
            // Les créations portées par emplacement réglable, puis les
            // placements non par défaut de la pièce servie dans chaque slot.
            var creationsCreature = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (snapshot != null)
            {
                // Only adjustable slots are scanned for worn creations, since a placement can only
                // target those.
                for (var i = 0; i < CosmeticPlacementSlots.Reglables.Length; i++)
                {
                    var emplacement = CosmeticPlacementSlots.Reglables[i];
                    var idCreation = UI2CreationsServies.EquipeeDans(
                        snapshot.CosmeticsCreature, emplacement);
                    if (idCreation.Length > 0)
                    {
                        creationsCreature[emplacement] = idCreation;
                    }
                }
            }
            // The creations map is stored even when it is empty or the snapshot is null, replacing
            // any earlier one for this creature.
            creationsServies[creatureCanonique] = creationsCreature;
            var placementsCreature = new Dictionary<string, PlacementServiDUnSlot>(StringComparer.OrdinalIgnoreCase);
            if (snapshot != null)
            {
                foreach (var reglage in snapshot.CosmeticPlacements)
                {
                    // Sans cosmétique servi dans ce slot, la pièce réglée est la création portée.
                    string objetServi;
                    // When the outfit has no cosmetic in the slot, the placement is attached to
                    // the creation worn there. For example, an empty slot wearing creation cos_x
                    // records its non-default placement against cos_x.
                    if (tenue == null || !tenue.TryGetValue(reglage.Key, out objetServi) || string.IsNullOrEmpty(objetServi))
                    {
                        creationsCreature.TryGetValue(reglage.Key, out objetServi);
                    }
                    // Default placements, and placements with no piece to attach to, are not
                    // stored, so a missing entry means the default.
                    if (!reglage.Value.EstDefaut && !string.IsNullOrEmpty(objetServi))
                    {
                        placementsCreature[reglage.Key] = new PlacementServiDUnSlot
                        {
                            objet = objetServi,
                            placement = reglage.Value,
                        };
                    }
                }
            }
            placementsServis[creatureCanonique] = placementsCreature;
        }

        /// <summary>
        /// Relit le vestiaire autoritaire d'une créature et rend le verdict de
        /// la lecture ; une lecture déjà en vol pour la même créature est
        /// rejointe au lieu d'en lancer une seconde.
        /// </summary>
        public static void RelireLeVestiaire(
            string creature,
            Action<bool> fini)
        {
            // The development override is applied first so that a forced creature is in place
            // before anything is read.
            AppliquerLeForcageUneFois();
            // An empty creature is logged and answered false without any network call.
            if (string.IsNullOrEmpty(creature))
            {
                Journaliser(creature, "relecture-sans-identite", "aucune-lecture");
                if (fini != null)
                {
                    fini(false);
                }
                return;
            }
            // Refreshing first clears state from a stale session, including pending read lists,
            // before this read is queued.
            MemoriserLeVestiaireServi();
            // A read already running for the same backend id absorbs this call. The callback logs
            // the outcome and passes only the success flag on, dropping the reason.
            LireLeVestiaireDe(creature, (ok, raison) =>
            {
                Journaliser(creature, "relecture", ok ? "servie" : (raison ?? string.Empty));
                if (fini != null)
                {
                    fini(ok);
                }
            });
        }

        /// <summary>
        /// La créature que la fiche en lecture affiche — celle du contenu
        /// consulté ; vide si ce contenu est un accessoire, la créature
        /// regardée hors d'une fiche.
        /// </summary>
        public static string CreatureDeLaFiche
        {
            get
            {
                // With no content being viewed, the sheet shows the viewed creature, which may
                // also start a wardrobe read through CreatureRegardee.
                var id = UI2Resultat.ContenuRegarde;
                if (string.IsNullOrEmpty(id))
                {
                    return CreatureRegardee;
                }
                var dossier = UI2Resultat.DossierDuContenu(id);
                // The dossier's subject decides when a dossier exists. Without one, a cos_ prefix
                // marks the content as an accessory.
                var estUnAccessoire = dossier != null
                    ? dossier.Sujet == UI2Creation.Sujet.Accessoire
                    : id.StartsWith("cos_", StringComparison.Ordinal);
                // Accessories have no creature. Otherwise the content id itself is the creature,
                // and ConsulterLaCreature may start a wardrobe read for it as a side effect of
                // this getter.
                return estUnAccessoire ? string.Empty : ConsulterLaCreature(id);
            }
        }

        /// <summary>
        /// Demande au compte de régler les placements des pièces portées d'une
        /// créature — un geste groupé pour plusieurs slots réglables.
        /// </summary>
        public static void DemanderLesPlacements(
            string creature,
            IDictionary<string, CosmeticPlacement> placementsParSlot,
            Action<VerdictDePlacement> fini)
        {
            // The override runs before validation, like the other write entry points.
            AppliquerLeForcageUneFois();
            // A batch must name a creature and hold between one entry and as many entries as there
            // are adjustable slots. Anything else is refused as invalid and not retryable.
            if (string.IsNullOrEmpty(creature)
                || placementsParSlot == null
                || placementsParSlot.Count == 0
                || placementsParSlot.Count > CosmeticPlacementSlots.Reglables.Length)
            {
                Journaliser(creature, "geste-sans-identite", "aucune-ecriture");
                RendreLePlacement(fini, VerdictDePlacement.Refus(RaisonPlacementInvalide, false));
                return;
            }
            var corps = new List<KeyValuePair<string, KeyValuePair<string, CosmeticPlacement>>>();
            // Every entry is validated before anything is sent. The first slot that is not
            // adjustable or holds no writable piece refuses the whole batch, so the server never
            // receives part of it.
            foreach (var reglage in placementsParSlot)
            {
                var slot = EmplacementConnu(reglage.Key);
                if (!CosmeticPlacementSlots.EstReglable(slot))
                {
                    Journaliser(creature, "slot-non-reglable:" + reglage.Key, "aucune-ecriture");
                    RendreLePlacement(fini, VerdictDePlacement.Refus(RaisonPlacementNonReglable, false));
                    return;
                }
                // Each entry pairs the canonical slot with the write id of the piece now worn
                // there, from IdentifiantDEcriture; an empty id means nothing writable is worn.
                var objet = IdentifiantDEcriture(creature, slot);
                if (objet.Length == 0)
                {
                    Journaliser(creature, "aucune-piece-equipee:" + slot, "aucune-ecriture");
                    RendreLePlacement(fini, VerdictDePlacement.Refus(RaisonPlacementPieceNonEquipee, false));
                    return;
                }
                corps.Add(new KeyValuePair<string, KeyValuePair<string, CosmeticPlacement>>(
                    slot,
                    new KeyValuePair<string, CosmeticPlacement>(objet, reglage.Value)));
            }
            // Offline and missing-client refusals are marked retryable, unlike the validation
            // refusals above.
            if (!UI2Stubs.BackendEnLigne)
            {
                Journaliser(creature, "hors-ligne", "aucune-ecriture");
                RendreLePlacement(fini, VerdictDePlacement.Refus(RaisonEquipementHorsLigne, true));
                return;
            }
            var client = UI2BackendClient.Courant;
            if (client == null)
            {
                Journaliser(creature, "aucun-client", "aucune-ecriture");
                RendreLePlacement(fini, VerdictDePlacement.Refus(RaisonEquipementHorsLigne, true));
                return;
            }
            // CorpsDEcriture orders the body by adjustable slot, not by the caller's dictionary
            // order.
            var corpsDecrit = CorpsDEcriture(corps);
            client.EcrireLesPlacements(
                IdentifiantDeCreaturePourLeBackend(creature),
                corpsDecrit,
                verdict =>
                {
                    // On success the memorized wardrobe is refreshed from the current snapshot
                    // before subscribers are notified. Failures are passed on unchanged, without a
                    // refresh or a Change event.
                    if (verdict.reussi)
                    {
                        MemoriserLeVestiaireServi();
                        Prevenir("placements-serveur", creature);
                    }
                    RendreLePlacement(fini, verdict);
                });
        }

        /// <summary>L'identifiant de la pièce dont un placement réglerait le slot.</summary>
        public static string IdentifiantDEcriture(string creature, string slot)
        {
            // L'identité d'écriture d'une création est elle-même.
            var piece = PieceReglableDe(creature, slot);
            // Generated pieces (cos_ prefix) are written under their own id.
            if (EstUnePieceGeneree(piece))
            {
                return piece;
            }
            // Catalog pieces use their server id. A piece that the client catalog lacks but
            // CosmeticsCatalog can type is already a service id and is sent as is. The result
            // stays empty when neither applies, which DemanderLesPlacements treats as no piece
            // equipped.
            var identifiant = IdentifiantServeurDe(piece);
            if (identifiant.Length == 0 && CosmeticsCatalog.TypeDe(piece).Length > 0)
            {
                // Le vestiaire autoritaire renvoie déjà l'identité de service.
                identifiant = piece;
            }
            return identifiant;
        }

        /// <summary>
        /// Le corps <c>{"placements":{"CLE":{"cosmetic_id":"…","values":{…}}}}</c>,
        /// dans l'ordre des slots réglables.
        /// </summary>
        public static string CorpsDEcriture(
            IList<KeyValuePair<string, KeyValuePair<string, CosmeticPlacement>>> lignes)
        {
            // Reserves about 96 characters per line; a null list reserves 96 and yields an empty
            // placements object, {"placements":{}}.
            var corps = new StringBuilder(96 * (lignes != null ? lignes.Count : 1));
            corps.Append("{\"placements\":{");
            var premier = true;
            // The outer loop over adjustable slots fixes the output order. Lines whose slot is not
            // adjustable are never emitted, and a slot listed twice is emitted twice.
            for (var i = 0; i < CosmeticPlacementSlots.Reglables.Length; i++)
            {
                var slot = CosmeticPlacementSlots.Reglables[i];
                for (var j = 0; lignes != null && j < lignes.Count; j++)
                {
                    if (!string.Equals(lignes[j].Key, slot, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // The comma goes before every entry after the first, so there is no trailing
                    // comma.
                    if (!premier)
                    {
                        corps.Append(',');
                    }
                    premier = false;
                    // Example: slot s with id a"b gives "s":{"cosmetic_id":"a\"b","values":…}. The
                    // slot name is appended without escaping; only the id goes through ChaineJson.
                    corps.Append('"').Append(slot).Append("\":{\"cosmetic_id\":");
                    ChaineJson(corps, lignes[j].Value.Key);
                    // The placement's ToString output is inserted verbatim as the values member.
                    corps.Append(",\"values\":").Append(lignes[j].Value.Value.ToString()).Append('}');
                }
            }
            corps.Append("}}");
            return corps.ToString();
        }

        /// <summary>Une chaîne JSON, guillemets, antislash et caractères de contrôle échappés.</summary>
        static void ChaineJson(StringBuilder texte, string valeur)
        {
            texte.Append('"');
            // A null value is written as the empty JSON string "".
            var brute = valeur ?? string.Empty;
            for (var i = 0; i < brute.Length; i++)
            {
                var c = brute[i];
                switch (c)
                {
                    case '"': texte.Append("\\\""); break;
                    case '\\': texte.Append("\\\\"); break;
                    default:
                        if (c < 0x20)
                        {
                            texte.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            texte.Append(c);
                        }
                        break;
                }
            }
            texte.Append('"');
        }

        /// <summary>
        /// Traduit le rejet d'une écriture de placement (statut + reason_code +
        /// detail) en sa raison ; les codes inconnus suivent le vocabulaire
        /// d'équipement.
        /// </summary>
        public static string RaisonDuRefusDePlacement(long statut, string reasonCode, string detail)
        {
            // The code is trimmed, so " invalid_placement " still maps. The three
            // placement-specific codes are checked before the general vocabulary.
            var code = (reasonCode ?? string.Empty).Trim();
            switch (code)
            {
                case "invalid_placement":
                    return RaisonPlacementInvalide;
                case "placement_slot_not_adjustable":
                    return RaisonPlacementNonReglable;
                case "cosmetic_not_equipped":
                    return RaisonPlacementPieceNonEquipee;
                // Any other code, including an empty one, goes through the equipment vocabulary,
                // which logs codes it does not know.
                default:
                    return RaisonDuRefusDEquipement(statut, code, detail);
            }
        }

        /// <summary>
        /// Invokes the callback only when one was given; shared by the placement and face writes.
        /// </summary>
        static void RendreLePlacement(Action<VerdictDePlacement> fini, VerdictDePlacement verdict)
        {
            if (fini != null)
            {
                fini(verdict);
            }
        }

        /// <summary>
        /// Writes one warning line per local placement refusal: tag, creature (or "(vide)" when
        /// empty), reason and consequence.
        /// </summary>
        static void Journaliser(string creature, string raison, string consequence)
        {
            Debug.LogWarning("[BBBUI2] " + PlacementTag
                + " creature=" + (string.IsNullOrEmpty(creature) ? "(vide)" : creature)
                + " raison=" + raison
                + " consequence=" + consequence);
        }

        /// <summary>
        /// A missing snapshot or default face settings remove the entry instead of storing it, so
        /// VisageServi answers the default both for a removed entry and for a creature never seen.
        /// </summary>
        static void MemoriserLeVisageServi(string creatureCanonique, UI2BackendSnapshot snapshot)
        {
            if (snapshot == null || snapshot.CosmeticFaceSettings.EstDefaut)
            {
                visagesServis.Remove(creatureCanonique);
                return;
            }
            visagesServis[creatureCanonique] = snapshot.CosmeticFaceSettings;
        }

        /// <summary>Les réglages du visage du vestiaire servi d'une créature — le défaut sans vestiaire vivant.</summary>
        public static ReglagesDuVisageV30 VisageServi(string creature)
        {
            // Without a creature there is nothing to look up.
            if (string.IsNullOrEmpty(creature))
            {
                return ReglagesDuVisageV30.Defaut;
            }
            ReglagesDuVisageV30 trouve;
            // Data from an earlier session is ignored; this getter does not refresh it, so the
            // maps stay stale until a method that calls MemoriserLeVestiaireServi runs.
            if (generationVestiaire != UI2Stubs.GenerationDeSession
                || !visagesServis.TryGetValue(IdentifiantDeCreaturePourLeBackend(creature), out trouve))
            {
                return ReglagesDuVisageV30.Defaut;
            }
            return trouve;
        }

        /// <summary>Demande au compte d'enregistrer les réglages du visage d'une créature.</summary>
        public static void DemanderLeVisage(
            string creature,
            ReglagesDuVisageV30 reglages,
            Action<VerdictDePlacement> fini)
        {
            AppliquerLeForcageUneFois();
            // Only the creature is checked locally. The settings themselves are judged by the
            // server, whose invalid_face_settings code maps to RaisonVisageInvalide.
            if (string.IsNullOrEmpty(creature))
            {
                JournaliserLeVisage(creature, "geste-sans-identite", "aucune-ecriture");
                RendreLePlacement(fini, VerdictDePlacement.Refus(RaisonVisageInvalide, false));
                return;
            }
            // Offline and missing-client refusals are retryable, as for placements.
            if (!UI2Stubs.BackendEnLigne)
            {
                JournaliserLeVisage(creature, "hors-ligne", "aucune-ecriture");
                RendreLePlacement(fini, VerdictDePlacement.Refus(RaisonEquipementHorsLigne, true));
                return;
            }
            var client = UI2BackendClient.Courant;
            if (client == null)
            {
                JournaliserLeVisage(creature, "aucun-client", "aucune-ecriture");
                RendreLePlacement(fini, VerdictDePlacement.Refus(RaisonEquipementHorsLigne, true));
                return;
            }
            client.EcrireLeVisage(
                IdentifiantDeCreaturePourLeBackend(creature),
                CorpsDesReglagesDuVisage(reglages),
                verdict =>
                {
                    // Success refreshes the memorized wardrobe, face included, from the snapshot,
                    // then raises Change; failures are forwarded without a refresh.
                    if (verdict.reussi)
                    {
                        MemoriserLeVestiaireServi();
                        Prevenir("visage-serveur", creature);
                    }
                    RendreLePlacement(fini, verdict);
                });
        }

        /// <summary>
        /// Le corps <c>{"face":{"…":[…],…}}</c> — trois éléments de cinq
        /// valeurs chacun, dans l'ordre de <c>NomsDesElements</c>.
        /// </summary>
        public static string CorpsDesReglagesDuVisage(ReglagesDuVisageV30 reglages)
        {
            // Builds the body by hand with a fixed shape, for example
            // {"face":{"A":[v,v,v,v,v],"B":[…],"C":[…]}}, where A, B and C are the first three
            // entries of NomsDesElements.
            var corps = new StringBuilder(96);
            corps.Append("{\"face\":{");
            for (var e = 0; e < 3; e++)
            {
                if (e > 0)
                {
                    corps.Append(',');
                }
                // The element name is appended without escaping.
                corps.Append('"').Append(ReglagesDuVisageV30.NomsDesElements[e]).Append("\":[");
                for (var t = 0; t < 5; t++)
                {
                    if (t > 0)
                    {
                        corps.Append(',');
                    }
                    // Invariant culture keeps the numbers independent of the player's locale, so
                    // decimals use a dot on any system.
                    corps.Append(reglages.Valeur(e, t).ToString(CultureInfo.InvariantCulture));
                }
                corps.Append(']');
            }
            corps.Append("}}");
            return corps.ToString();
        }

        /// <summary>
        /// <c>invalid_face_settings</c> donne la raison du visage ; un code
        /// inconnu retombe sur le vocabulaire d'équipement.
        /// </summary>
        public static string RaisonDuRefusDuVisage(long statut, string reasonCode, string detail)
        {
            // Trimmed like the other reason translators; only this one code is face-specific.
            var code = (reasonCode ?? string.Empty).Trim();
            if (string.Equals(code, "invalid_face_settings", StringComparison.Ordinal))
            {
                return RaisonVisageInvalide;
            }
            return RaisonDuRefusDEquipement(statut, code, detail);
        }

        static void JournaliserLeVisage(string creature, string raison, string consequence)
        {
            // Same line layout as Journaliser, under VisageTag.
            Debug.LogWarning("[BBBUI2] " + VisageTag
                + " creature=" + (string.IsNullOrEmpty(creature) ? "(vide)" : creature)
                + " raison=" + raison
                + " consequence=" + consequence);
        }

        /// <summary>
        /// Traduit un rejet du compte autoritaire (code HTTP + reason_code +
        /// detail) en raison visible par le menu. Inconnu ou vide : journalisé,
        /// avec une raison neutre.
        /// </summary>
        public static string RaisonDuRefusDEquipement(long statut, string reasonCode, string detail)
        {
            // Leading and trailing spaces are trimmed, so the lookup sees the bare code.
            var code = (reasonCode ?? string.Empty).Trim();
            switch (code)
            {
                case "invalid_creature_id":
                    return RaisonEquipementCreatureInvalide;
                case "invalid_loadout_coordinates":
                    return RaisonEquipementCoordonnees;
                case "invalid_idempotency_key":
                case "idempotency_conflict":
                    // Both idempotency codes land on the same gesture-conflict reason.
                    return RaisonEquipementConflitDeGeste;
                case "cosmetic_slot_not_found":
                    return RaisonEquipementEmplacementInconnu;
                case "cosmetic_not_found":
                case "generated_cosmetic_not_found":
                case "invalid_cosmetic_id":
                    // A missing catalog cosmetic, a missing generated one and a malformed id all
                    // read as "not found" to the menu.
                    return RaisonEquipementIntrouvable;
                case "cosmetic_slot_mismatch":
                case "generated_cosmetic_slot_mismatch":
                    return RaisonEquipementMauvaisEmplacement;
                case "not_owned":
                    return RaisonEquipementNonPossede;
                case "cosmetic_entitlement_expired":
                    return RaisonEquipementExpire;
                case "cosmetic_write_rate_limit":
                    return RaisonEquipementTropDeGestes;
                case "item_retired":
                    // item_retired passes through under its own name. DemanderLEquipement uses the
                    // same string for a creation it finds retired locally.
                    return "item_retired";
                default:
                    // Unknown or empty codes are logged with the HTTP status and the trimmed
                    // detail, and the menu gets the neutral RaisonEquipementRefusInconnu.
                    Debug.LogWarning("[BBBUI2] " + EquipementServeurTag
                        + " statut=" + statut
                        + " reason_code=" + (code.Length > 0 ? code : "(aucun)")
                        + " detail=" + (string.IsNullOrEmpty(detail) ? "(aucun)" : detail.Trim())
                        + " consequence=refus-non-compris");
                    return RaisonEquipementRefusInconnu;
            }
        }

        /// <summary>Un seul abonnement par menu : se désabonner en sortant.</summary>
        public static event Action Change;

        /// <summary>Nombre de changements posés depuis le départ.</summary>
        public static int Revision { get; private set; }

        /// <summary>La créature choisie si le roster la possède, sinon la créature par défaut.</summary>
        public static string CreatureDuJoueur
        {
            get
            {
                // The override runs before the first read so that a forced creature is returned.
                AppliquerLeForcageUneFois();
                // A choice that the roster no longer owns is passed over in favor of the default
                // creature, without clearing creatureChoisie.
                if (!string.IsNullOrEmpty(creatureChoisie) && UI2Stubs.RosterPossede(creatureChoisie))
                {
                    return creatureChoisie;
                }
                return UI2Stubs.CreatureParDefaut;
            }
        }

        /// <summary>La cible si le roster la possède, sinon la créature du joueur.</summary>
        public static string CreatureCibleDe(string cible)
        {
            // Empty or unowned targets fall back to the player's creature.
            if (string.IsNullOrEmpty(cible) || !UI2Stubs.RosterPossede(cible))
            {
                return CreatureDuJoueur;
            }
            return cible;
        }

        /// <summary>
        /// Compares ignoring case against the resolved player creature, so while the stored choice
        /// is unowned the default creature is the one that matches.
        /// </summary>
        public static bool EstLaCreatureDuJoueur(string identifiant)
        {
            return !string.IsNullOrEmpty(identifiant)
                && string.Equals(identifiant, CreatureDuJoueur, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recopie le vestiaire servi du snapshot : tenue, placements et visage
        /// de la créature servie. Une nouvelle session vide d'abord tout ce qui
        /// a été mémorisé.
        /// </summary>
        static void MemoriserLeVestiaireServi()
        {
            // On a generation change, every session-scoped map, pending read list and pending
            // gesture key is dropped and the consulted creature is reset, so data and keys from
            // the previous session are not reused. Local wardrobes and given names are kept.
            if (generationVestiaire != UI2Stubs.GenerationDeSession)
            {
                generationVestiaire = UI2Stubs.GenerationDeSession;
                tenuesServies.Clear();
                placementsServis.Clear();
                creationsServies.Clear();
                visagesServis.Clear();
                lecturesVestiaire.Clear();
                clefsEnAttente.Clear();
                derniereCreatureConsultee = string.Empty;
            }
            // Without a loaded snapshot only the reset above happens; data already memorized this
            // session stays.
            var snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot == null || !snapshot.CosmeticsLoaded)
            {
                return;
            }
            // The snapshot serves one creature, named by CosmeticsCreature, and only that
            // creature's entries are replaced.
            var creatureCanonique = IdentifiantDeCreaturePourLeBackend(snapshot.CosmeticsCreature);
            if (creatureCanonique.Length == 0)
            {
                return;
            }
            var tenue = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The outfit is rebuilt from the equipped flags with one entry per category. If two
            // equipped cosmetics share a category, the later one in the list wins.
            foreach (var cosmetique in UI2Stubs.Cosmetiques)
            {
                if (cosmetique.equipe)
                {
                    tenue[cosmetique.categorie] = cosmetique.cle;
                }
            }
            tenuesServies[creatureCanonique] = tenue;
            // Placements use the outfit to decide which piece each placement belongs to, so they
            // are memorized after it.
            MemoriserLesPlacementsServis(creatureCanonique, tenue, snapshot);
            MemoriserLeVisageServi(creatureCanonique, snapshot);
        }

        /// <summary>Oui si le snapshot chargé est le vestiaire de cette créature.</summary>
        public static bool VestiaireServiPour(string creature)
        {
            // Public name for VestiaireCourant.
            return VestiaireCourant(creature);
        }

        static bool VestiaireCourant(string creature)
        {
            // Both sides go through IdentifiantDeCreaturePourLeBackend and are compared ignoring
            // case, so a display name and its stable id match.
            var snapshot = UI2Stubs.BackendSnapshot;
            return snapshot != null && snapshot.CosmeticsLoaded
                && string.Equals(
                    IdentifiantDeCreaturePourLeBackend(snapshot.CosmeticsCreature),
                    IdentifiantDeCreaturePourLeBackend(creature),
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Rend tout de suite si le vestiaire de cette créature est servi, sinon le lit.</summary>
        static void AssurerLeVestiaire(string creature, Action<bool, string> fini)
        {
            // The refresh runs first, so a stale session is cleared and the current snapshot
            // memorized before the test.
            MemoriserLeVestiaireServi();
            if (VestiaireCourant(creature))
            {
                // Answered synchronously, before AssurerLeVestiaire returns; callers must allow
                // the callback to run inline.
                fini(true, string.Empty);
                return;
            }
            LireLeVestiaireDe(creature, fini);
        }

        /// <summary>
        /// Lit le vestiaire d'une créature auprès du compte. Un second appel
        /// pendant la lecture se greffe à la lecture en cours ; une réponse
        /// arrivée après un changement de session rend l'expiration.
        /// </summary>
        static void LireLeVestiaireDe(string creature, Action<bool, string> fini)
        {
            // No client or a dead session fails at once with the offline reason, and no request is
            // queued.
            var client = UI2BackendClient.Courant;
            if (client == null || !client.SessionVivante)
            {
                fini(false, RaisonEquipementHorsLigne);
                return;
            }
            var cle = IdentifiantDeCreaturePourLeBackend(creature);
            List<Action<bool, string>> rappels;
            // A read already in flight for this backend id gets one more callback; only the first
            // caller triggers client.LireLeVestiaire.
            if (lecturesVestiaire.TryGetValue(cle, out rappels))
            {
                rappels.Add(fini);
                return;
            }
            rappels = new List<Action<bool, string>> { fini };
            lecturesVestiaire.Add(cle, rappels);
            // The generation at launch is captured so that replies arriving after a session change
            // can be recognised.
            var generation = generationVestiaire;
            client.LireLeVestiaire(cle, (ok, raison) =>
            {
                // Stale reply: each waiting callback receives RaisonEquipementSession, and nothing
                // is memorized or announced.
                if (generation != UI2Stubs.GenerationDeSession)
                {
                    foreach (var rappel in rappels)
                    {
                        rappel(false, RaisonEquipementSession);
                    }
                    return;
                }
                // The key is removed before the callbacks run, so a callback that asks for another
                // read starts a new request instead of joining the finished one.
                lecturesVestiaire.Remove(cle);
                // The snapshot is memorized whether or not the read succeeded; Change fires only
                // on success, and then every waiting callback gets the same result.
                MemoriserLeVestiaireServi();
                if (ok)
                {
                    Prevenir("vestiaire-servi", creature);
                }
                foreach (var rappel in rappels)
                {
                    rappel(ok, raison);
                }
            });
        }

        /// <summary>Lance la lecture du vestiaire d'une créature nouvellement consultée, et la rend.</summary>
        static string ConsulterLaCreature(string creature)
        {
            // Starts a read only when online and only when the creature differs, ignoring case,
            // from the last consulted one, so repeated getter calls do not start a read each time.
            // The result callback is ignored.
            if (UI2Stubs.BackendEnLigne
                && !string.Equals(derniereCreatureConsultee, creature, StringComparison.OrdinalIgnoreCase))
            {
                // Recorded before the read starts, so a failed read is not retried by the next
                // getter call for the same creature.
                derniereCreatureConsultee = creature;
                AssurerLeVestiaire(creature, (ok, raison) => { });
            }
            return creature;
        }

        /// <summary>La créature regardée si le roster la possède, sinon la créature du joueur.</summary>
        public static string CreatureRegardee
        {
            get
            {
                // The override runs before the stored viewed creature is read.
                AppliquerLeForcageUneFois();
                // The viewed creature counts only while owned; otherwise the player's creature is
                // shown. Both branches go through ConsulterLaCreature, so reading this property
                // can start a wardrobe read.
                if (!string.IsNullOrEmpty(creatureRegardee) && UI2Stubs.RosterPossede(creatureRegardee))
                {
                    return ConsulterLaCreature(creatureRegardee);
                }
                return ConsulterLaCreature(CreatureDuJoueur);
            }
        }

        /// <summary>Regarde une créature du roster sans la choisir. <c>false</c> si rien ne change.</summary>
        public static bool Regarder(string identifiant)
        {
            // Empty or unowned identifiers are refused.
            if (string.IsNullOrEmpty(identifiant) || !UI2Stubs.RosterPossede(identifiant))
            {
                return false;
            }
            // Viewing the creature already viewed changes nothing and raises no Change.
            if (string.Equals(creatureRegardee, identifiant, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Viewing does not change creatureChoisie, so the player's creature stays as it was.
            creatureRegardee = identifiant;
            ConsulterLaCreature(identifiant);
            Prevenir("regarder", identifiant);
            return true;
        }

        /// <summary>
        /// Choisit une créature. Avec un compte, la demande part au serveur et
        /// la méthode rend <c>false</c> ; un refus est annoncé au joueur.
        /// </summary>
        public static bool Equiper(string identifiant)
        {
            // With an account or a client, the choice goes through DemanderLaCreature and false is
            // returned at once. Success arrives later through Change, and a refusal is announced
            // in the banner.
            if (UI2Stubs.BackendEnLigne || UI2BackendClient.Courant != null)
            {
                DemanderLaCreature(identifiant, (ok, raison) =>
                {
                    if (!ok)
                    {
                        UI2Bandeau.AnnoncerLaRaison(raison, null);
                    }
                });
                return false;
            }
            // Offline path: empty, unowned or already chosen identifiers change nothing.
            if (string.IsNullOrEmpty(identifiant) || !UI2Stubs.RosterPossede(identifiant))
            {
                return false;
            }
            if (string.Equals(creatureChoisie, identifiant, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Choosing also makes the creature the viewed one.
            creatureChoisie = identifiant;
            creatureRegardee = identifiant;
            Prevenir("equiper-creature", identifiant);
            return true;
        }

        /// <summary>
        /// Demande au compte de choisir cette créature. Un corps généré est
        /// acquis une fois le choix accepté.
        /// </summary>
        public static void DemanderLaCreature(string identifiant, Action<bool, string> fini)
        {
            // Empty or unowned ids fail synchronously with creature_not_owned.
            if (string.IsNullOrEmpty(identifiant) || !UI2Stubs.RosterPossede(identifiant))
            {
                fini(false, "creature_not_owned");
                return;
            }
            // Without account or client, the local Equiper path applies, and success is reported
            // whether or not Equiper changed anything. Equiper takes its local branch here,
            // because its test is the negation of this one.
            if (!UI2Stubs.BackendEnLigne && UI2BackendClient.Courant == null)
            {
                Equiper(identifiant);
                fini(true, string.Empty);
                return;
            }
            // For a generated body, the package and the fallback creature are captured now, before
            // a successful choice changes what CreatureDuJoueur returns.
            if (UI2Stubs.EstUnCorpsGenere(identifiant))
            {
                UI2Loadout.PersonnageGenere paquet = UI2CreaturesDeStudio.EstConnue(identifiant)
                    ? UI2CreaturesDeStudio.Personnage(identifiant)
                    : UI2Resultat.PersonnageDuContenu(identifiant);
                // Example: while the player wears base creature B, choosing generated body G
                // captures B as the fallback to display G against.
                var repli = RepliDuCorpsChoisi();
                var suite = fini;
                // The callback is wrapped so the body is acquired on success before the caller's
                // own callback runs; on failure nothing is acquired.
                fini = (ok, raison) =>
                {
                    if (ok)
                    {
                        AcquerirLeCorpsChoisi(identifiant, paquet, repli);
                    }
                    suite(ok, raison);
                };
            }
            PersisterLaCreature(identifiant, fini);
        }

        /// <summary>La créature non générée sur laquelle retomber : l'actuelle, son repli, ou le défaut.</summary>
        static string RepliDuCorpsChoisi()
        {
            // Fallback in three steps: the current creature if it is not a generated body, else
            // its package fallback if that is not generated, else the default creature. Example:
            // wearing generated body G whose package falls back to base B yields B.
            var actuelle = CreatureDuJoueur;
            if (!string.IsNullOrEmpty(actuelle) && !UI2Stubs.EstUnCorpsGenere(actuelle))
            {
                return actuelle;
            }
            var repli = UI2PaquetsDePersonnage.RepliDe(actuelle);
            if (!string.IsNullOrEmpty(repli) && !UI2Stubs.EstUnCorpsGenere(repli))
            {
                return repli;
            }
            return UI2Stubs.CreatureParDefaut;
        }

        /// <summary>La créature de base d'un corps généré ; vide pour une créature ordinaire.</summary>
        public static string CreatureDeBasePour(string identifiant)
        {
            // Ordinary creatures have no base creature.
            if (!UI2Stubs.EstUnCorpsGenere(identifiant))
            {
                return string.Empty;
            }
            // For the player's own generated body, the answer follows RepliDuCorpsChoisi.
            if (EstLaCreatureDuJoueur(identifiant))
            {
                return RepliDuCorpsChoisi();
            }
            // Any other generated body uses its package fallback when that is a non-generated
            // creature, else the default creature.
            var repli = UI2PaquetsDePersonnage.RepliDe(identifiant);
            if (!string.IsNullOrEmpty(repli) && !UI2Stubs.EstUnCorpsGenere(repli))
            {
                return repli;
            }
            return UI2Stubs.CreatureParDefaut;
        }

        static void AcquerirLeCorpsChoisi(string identifiant, UI2Loadout.PersonnageGenere paquet, string repli)
        {
            // A valid package is memorized for display with its fallback creature and then
            // acquired. Otherwise a warning is logged and acquisition is attempted by identifier
            // alone.
            if (paquet.Valide)
            {
                UI2PaquetsDePersonnage.MemoriserPourAffichage(paquet, repli);
                UI2PaquetsDePersonnage.Acquerir(paquet);
                return;
            }
            Debug.LogWarning("[BBBUI2] UI2_CREATURE_PERSISTENCE corps=" + identifiant
                + " raison=descripteur-de-paquet-absent consequence=paquet-memorise-retente");
            UI2PaquetsDePersonnage.AcquerirParIdentifiant(identifiant);
        }

        /// <summary>
        /// Applique la créature choisie lue sur le compte. <c>false</c> sans
        /// compte, ou si ni le compte ni la créature ne changent.
        /// </summary>
        public static bool AppliquerSelectionDuCompte(string accountId, string identifiant)
        {
            // A null or blank account id changes nothing.
            var compte = (accountId ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(compte))
            {
                return false;
            }
            // An unowned or unknown creature resolves to empty, which makes CreatureDuJoueur fall
            // back to the default creature.
            var canonique = CreaturePossedeeCanonique(identifiant);
            var compteChange = !string.Equals(compteDeLaCreature, compte, StringComparison.Ordinal);
            var creatureChange = !string.Equals(creatureChoisie, canonique, StringComparison.OrdinalIgnoreCase);
            // The account is recorded before the no-change test, so the next call compares against
            // it.
            compteDeLaCreature = compte;
            // A new account or a new creature is enough to update and raise Change. Example: the
            // same creature read under a different account still notifies.
            if (!compteChange && !creatureChange)
            {
                return false;
            }
            creatureChoisie = canonique;
            creatureRegardee = canonique;
            // The warning is written only when an identifier was given but did not resolve to an
            // owned creature.
            if (!string.IsNullOrEmpty(identifiant) && string.IsNullOrEmpty(canonique))
            {
                Debug.LogWarning("[BBBUI2] UI2_CREATURE_COMPTE_IGNOREE account=" + compte
                    + " creature=" + identifiant
                    + " raison=hors-roster consequence=creature-par-defaut");
            }
            Prevenir("charger-creature-compte", string.IsNullOrEmpty(canonique) ? "(defaut)" : canonique);
            return true;
        }

        /// <summary>Adopte la créature choisie par le serveur, snapshot compris.</summary>
        public static void AdopterLeChoixDuServeur(string accountId, string slug)
        {
            // The snapshot's selected creature is overwritten before the selection is applied; a
            // null slug becomes an empty string in both places.
            var snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot != null)
            {
                snapshot.SelectedCreature = slug ?? string.Empty;
            }
            AppliquerSelectionDuCompte(accountId, slug ?? string.Empty);
        }

        /// <summary>
        /// Records the change with Prevenir so subscribed menus re-read; an empty detail is logged
        /// as "(aucun)".
        /// </summary>
        public static void SignalerLeContenuRetire(string detail)
        {
            Prevenir("contenu-retire", string.IsNullOrEmpty(detail) ? "(aucun)" : detail);
        }

        /// <summary>
        /// Same pattern as SignalerLeContenuRetire, under its own gesture name.
        /// </summary>
        public static void SignalerLeDefautChange(string detail)
        {
            Prevenir("defaut-change", string.IsNullOrEmpty(detail) ? "(aucun)" : detail);
        }

        /// <summary>
        /// Same pattern, for studio creatures.
        /// </summary>
        public static void SignalerLesCreaturesDeStudio(string detail)
        {
            Prevenir("creatures-de-studio", string.IsNullOrEmpty(detail) ? "(aucun)" : detail);
        }

        /// <summary>L'identifiant du roster possédé qui correspond à ce nom ; vide sinon.</summary>
        static string CreaturePossedeeCanonique(string identifiant)
        {
            // Null, empty or whitespace identifiers resolve to nothing.
            if (string.IsNullOrWhiteSpace(identifiant))
            {
                return string.Empty;
            }
            var nettoye = identifiant.Trim();
            // Generated bodies must be owned under their exact trimmed id.
            if (UI2Stubs.EstUnCorpsGenere(nettoye))
            {
                return UI2Stubs.RosterPossede(nettoye) ? nettoye : string.Empty;
            }
            // Other names go through the catalog's display name, which is then matched, ignoring
            // case, against owned roster entries. The roster's own identifier is returned with its
            // own casing.
            var nom = UI2CreatureCatalog.NomAffichable(identifiant);
            if (string.IsNullOrEmpty(nom))
            {
                return string.Empty;
            }
            var roster = UI2Stubs.Roster;
            for (var i = 0; i < roster.Count; i++)
            {
                if (roster[i].etat == UI2Stubs.EtatDeVignette.Possedee
                    && string.Equals(roster[i].identifiant, nom, StringComparison.OrdinalIgnoreCase))
                {
                    return roster[i].identifiant;
                }
            }
            return string.Empty;
        }

        /// <summary>Enregistre la créature choisie sur le compte, puis la pose localement si le compte l'accepte.</summary>
        static void PersisterLaCreature(string identifiant, Action<bool, string> fini)
        {
            // Generated bodies are sent under their own id and other creatures under the catalog's
            // stable id. An empty stable id fails without any request.
            var stable = UI2Stubs.EstUnCorpsGenere(identifiant)
                ? identifiant
                : UI2CreatureCatalog.IdentifiantStable(identifiant);
            if (string.IsNullOrEmpty(stable))
            {
                fini(false, "selected-creature-invalid");
                return;
            }
            var client = UI2BackendClient.Courant;
            // No client or a dead session is refused, logged, and leaves the local choice
            // unchanged.
            if (client == null || !client.SessionVivante)
            {
                Debug.LogWarning("[BBBUI2] UI2_CREATURE_PERSISTENCE resultat=REFUS creature=" + stable
                    + " raison=no-session consequence=choix-inchange");
                fini(false, "no-session");
                return;
            }
            // The generation is captured so that a reply arriving after a session change can be
            // recognised.
            var generation = UI2Stubs.GenerationDeSession;
            client.SelectionnerCreature(stable, (succes, raison) =>
            {
                // A reply after a session change is reported as no-session and leaves the local
                // choice untouched.
                if (generation != UI2Stubs.GenerationDeSession)
                {
                    fini(false, "no-session");
                    return;
                }
                // The local choice and the viewed creature are set only after the account accepts.
                // The identifier as given is stored, not the stable id sent to the server.
                if (succes)
                {
                    creatureChoisie = identifiant;
                    creatureRegardee = identifiant;
                    ConsulterLaCreature(identifiant);
                    Prevenir("equiper-creature", identifiant);
                }
                fini(succes, raison);
            });
        }

        /// <summary>La catégorie connue qui correspond à cet emplacement ; vide sinon.</summary>
        public static string EmplacementConnu(string emplacement)
        {
            // Null or empty slot names resolve to empty without scanning.
            if (string.IsNullOrEmpty(emplacement))
            {
                return string.Empty;
            }
            var categories = UI2Stubs.CategoriesDeCosmetiques;
            for (var i = 0; i < categories.Length; i++)
            {
                // Returns the category's own spelling: "HATS" yields "hats" when the categories
                // contain "hats".
                if (string.Equals(categories[i], emplacement, StringComparison.OrdinalIgnoreCase))
                {
                    return categories[i];
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// L'objet porté dans un emplacement : le vestiaire servi en ligne, le
        /// vestiaire local hors ligne.
        /// </summary>
        public static string ObjetDe(string creature, string emplacement)
        {
            // The override runs before any lookup.
            AppliquerLeForcageUneFois();
            var canonique = EmplacementConnu(emplacement);
            if (string.IsNullOrEmpty(creature) || string.IsNullOrEmpty(canonique))
            {
                return string.Empty;
            }
            // Online, the local wardrobe is ignored entirely; only the served or memorized outfit
            // counts.
            if (UI2Stubs.BackendEnLigne)
            {
                return ObjetServiDe(creature, canonique);
            }
            // Offline, a creature with no local Equipement, or no entry for the slot, has nothing
            // worn.
            Equipement equipement;
            if (!equipements.TryGetValue(creature, out equipement))
            {
                return string.Empty;
            }
            string objet;
            if (!equipement.parEmplacement.TryGetValue(canonique, out objet))
            {
                return string.Empty;
            }
            return objet ?? string.Empty;
        }

        static string ObjetServiDe(string creature, string canonique)
        {
            // Le snapshot chargé sert sa propre créature ; pour une autre, la
            // tenue mémorisée de cette session, sinon rien.
            var idServeur = UI2Stubs.CreatureDesCosmetiquesServis;
            var clefServeur = IdentifiantDeCreaturePourLeBackend(idServeur);
            var clefCreature = IdentifiantDeCreaturePourLeBackend(creature);
            // The memorized outfit is used when the snapshot is missing or not loaded, when either
            // id is empty, or when the snapshot serves another creature.
            if (UI2Stubs.BackendSnapshot == null || !UI2Stubs.BackendSnapshot.CosmeticsLoaded
                || clefServeur.Length == 0 || clefCreature.Length == 0
                || !string.Equals(clefServeur, clefCreature, StringComparison.OrdinalIgnoreCase))
            {
                Dictionary<string, string> aCreature;
                string aEmplacement;
                // The memorized outfit is used only if it comes from the current session. A
                // creature memorized without this slot gives an empty string.
                if (generationVestiaire == UI2Stubs.GenerationDeSession
                    && tenuesServies.TryGetValue(clefCreature, out aCreature))
                {
                    return aCreature.TryGetValue(canonique, out aEmplacement)
                        ? aEmplacement : string.Empty;
                }
                // The log is deduplicated on the creature and served-creature pair, so a menu
                // polling every frame writes the line once until the pair changes.
                var cle = creature + "/" + (idServeur.Length == 0 ? "(aucune)" : idServeur);
                if (!string.Equals(derniereDiscordanceDePortee, cle, StringComparison.Ordinal))
                {
                    derniereDiscordanceDePortee = cle;
                    Debug.Log("[BBBUI2] " + EquipementServeurTag
                        + " creature=" + creature
                        + " clef=" + (clefCreature.Length == 0 ? "(aucune)" : clefCreature)
                        + " portee-servie=" + (idServeur.Length == 0 ? "(aucune)" : idServeur)
                        + " portee-clef=" + (clefServeur.Length == 0 ? "(aucune)" : clefServeur)
                        + " consequence=vestiaire-inconnu (le serveur n'a pas ete interroge pour cette creature)");
                }
                return string.Empty;
            }
            // For the served creature, the first equipped cosmetic in the category's list is the
            // worn piece.
            var equipes = UI2Stubs.CosmetiquesDe(canonique);
            for (var i = 0; i < equipes.Count; i++)
            {
                if (equipes[i].equipe)
                {
                    return equipes[i].cle ?? string.Empty;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// L'objet réellement porté, en type de chapeau — <see cref="HatType.None"/>
        /// pour rien ou pour un objet qui n'est pas un chapeau.
        /// </summary>
        public static HatType ObjetReelDe(string creature, string emplacement)
        {
            // Catalog pieces that are not hats, and empty slots, come out as HatType.None.
            return UI2Stubs.ChapeauDuCosmetique(ObjetDe(creature, emplacement));
        }

        /// <summary><see cref="ObjetDe"/> pour l'emplacement des chapeaux.</summary>
        public static string ChapeauDe(string creature)
        {
            // The hats category is named directly and resolved by EmplacementConnu like any other
            // slot.
            return ObjetDe(creature, "hats");
        }

        /// <summary><see cref="ObjetReelDe"/> pour l'emplacement des chapeaux.</summary>
        public static HatType ChapeauReelDe(string creature)
        {
            return ObjetReelDe(creature, "hats");
        }

        /// <summary>La pièce principale de la tenue d'une créature.</summary>
        public static HatType PieceVisibleDe(string creature)
        {
            // Reads the main piece of the outfit that UI2Tenue builds for the creature.
            var tenue = UI2Tenue.De(creature);
            return tenue.principale;
        }

        /// <summary>
        /// Pose un objet du catalogue dans son emplacement. Retourne <c>false</c>
        /// sur un identifiant hors catalogue ou une pose qui ne changerait rien.
        /// </summary>
        public static bool EquiperCosmetique(string creature, string cleObjet)
        {
            // An empty creature is refused before the override runs.
            if (string.IsNullOrEmpty(creature))
            {
                return false;
            }
            AppliquerLeForcageUneFois();
            UI2Stubs.Cosmetique cosmetique;
            // Only catalog keys are accepted. The slot comes from the catalog's category, and
            // EquiperCosmetiqueDans does the rest, including the refusal while online.
            if (string.IsNullOrEmpty(cleObjet) || !UI2Stubs.TryGetCosmetique(cleObjet, out cosmetique))
            {
                return false;
            }
            return EquiperCosmetiqueDans(creature, cosmetique.categorie, cleObjet);
        }

        /// <summary>
        /// Chemin hors ligne : l'écriture ne touche que le vestiaire local.
        /// Reposer l'objet déjà porté le retire. Retourne <c>false</c> en ligne,
        /// sur un emplacement inconnu, un objet hors catalogue ou non possédé,
        /// ou un objet d'un autre emplacement.
        /// </summary>
        public static bool EquiperCosmetiqueDans(string creature, string emplacement, string cleObjet)
        {
            if (string.IsNullOrEmpty(creature))
            {
                return false;
            }
            // While online, local writes are refused and logged; DemanderLEquipement is the path
            // that reaches the account.
            if (UI2Stubs.BackendEnLigne)
            {
                // Le compte est autoritaire : l'équipement passe par DemanderLEquipement.
                Debug.LogWarning("[BBBUI2] " + EquipementRefuseTag
                    + " raison=equipement-local-sur-compte-autoritaire"
                    + " objet=" + (cleObjet ?? string.Empty)
                    + " consequence=aucun-equipement (passer par DemanderLEquipement)");
                return false;
            }
            AppliquerLeForcageUneFois();
            var canonique = EmplacementConnu(emplacement);
            if (string.IsNullOrEmpty(canonique))
            {
                return false;
            }
            var cosmetique = cleObjet ?? string.Empty;
            // A non-empty key must exist in the catalog and be owned. The catalog's key then
            // replaces the given one, so its casing follows the catalog.
            if (!string.IsNullOrEmpty(cosmetique))
            {
                UI2Stubs.Cosmetique catalogue;
                if (!UI2Stubs.TryGetCosmetique(cosmetique, out catalogue) || !catalogue.possede)
                {
                    return false;
                }
                cosmetique = catalogue.cle;
                // An owned cosmetic from another category is refused and logged.
                if (!string.Equals(catalogue.categorie, canonique, StringComparison.OrdinalIgnoreCase))
                {
                    Debug.LogWarning("[BBBUI2] UI2_COSMETIQUE_EMPLACEMENT_REFUSE"
                        + " objet=" + cosmetique + " sien=" + catalogue.categorie + " demande=" + canonique
                        + " consequence=aucun-equipement");
                    return false;
                }
            }
            // Toggle: when the slot already holds this piece, ignoring case, the target becomes
            // empty, which removes it. Example: slot holds "a" and the request is "A", so the
            // target becomes "" and the piece is removed. An empty slot with an empty request
            // stays equal and returns false.
            var actuel = ObjetDe(creature, canonique);
            if (string.Equals(actuel, cosmetique, StringComparison.OrdinalIgnoreCase))
            {
                cosmetique = string.Empty;
            }
            if (string.Equals(actuel, cosmetique, StringComparison.Ordinal))
            {
                return false;
            }
            // The Equipement is created only on a write, so reads never add entries.
            var equipement = EquipementDe(creature);
            if (string.IsNullOrEmpty(cosmetique))
            {
                equipement.parEmplacement.Remove(canonique);
            }
            else
            {
                equipement.parEmplacement[canonique] = cosmetique;
            }
            // The logged value shows "(aucun)" for a removal.
            Prevenir("equiper-cosmetique", creature + "/" + canonique + "/"
                + (string.IsNullOrEmpty(cosmetique) ? "(aucun)" : cosmetique));
            return true;
        }

        /// <summary>Chemin hors ligne : vide un emplacement du vestiaire local. Retourne <c>false</c> sur un emplacement vide.</summary>
        public static bool RetirerCosmetique(string creature, string emplacement)
        {
            if (string.IsNullOrEmpty(creature))
            {
                return false;
            }
            // Removal follows the same rule as equipping while online: refused and logged.
            if (UI2Stubs.BackendEnLigne)
            {
                // Même règle que l'équipement : le compte est autoritaire.
                Debug.LogWarning("[BBBUI2] " + EquipementRefuseTag
                    + " raison=retrait-local-sur-compte-autoritaire emplacement=" + (emplacement ?? string.Empty)
                    + " consequence=aucun-retrait (passer par DemanderLeRetrait)");
                return false;
            }
            AppliquerLeForcageUneFois();
            var canonique = EmplacementConnu(emplacement);
            Equipement equipement;
            // False for an unknown slot, a creature with no local wardrobe, or an already empty
            // slot, since Dictionary.Remove returns false when the key is absent.
            if (string.IsNullOrEmpty(canonique)
                || !equipements.TryGetValue(creature, out equipement)
                || !equipement.parEmplacement.Remove(canonique))
            {
                return false;
            }
            Prevenir("retirer-cosmetique", creature + "/" + canonique);
            return true;
        }

        /// <summary>Identifiant stable de la créature pour le serveur, sinon le nom nettoyé.</summary>
        public static string IdentifiantDeCreaturePourLeBackend(string creature)
        {
            // Null becomes empty; a name without a stable id is sent trimmed.
            var stable = UI2CreatureCatalog.IdentifiantStable(creature);
            return stable.Length > 0 ? stable : (creature ?? string.Empty).Trim();
        }

        /// <summary>Identifiant serveur d'un cosmétique du catalogue (vide si l'objet y est absent).</summary>
        public static string IdentifiantServeurDe(string cleObjet)
        {
            UI2Stubs.Cosmetique cosmetique;
            // Keys absent from the catalog give an empty server id, which callers treat as nothing
            // to send.
            if (!UI2Stubs.TryGetCosmetique(cleObjet, out cosmetique))
            {
                return string.Empty;
            }
            return UI2Stubs.IdentifiantServeurDuCosmetique(cosmetique);
        }

        /// <summary>
        /// La clé catalogue d'une pièce ; une création (<c>cos_…</c>), une clé
        /// vide ou une clé sans correspondance passent intactes.
        /// </summary>
        public static string CleCanonique(string cleObjet)
        {
            // Null, empty or whitespace keys come back unchanged, null included. Generated pieces
            // keep their id; any other key is replaced by the catalog key when UI2Stubs finds one.
            if (string.IsNullOrWhiteSpace(cleObjet) || EstUnePieceGeneree(cleObjet))
            {
                return cleObjet;
            }
            var slug = UI2Stubs.CleDuCatalogue(cleObjet);
            return slug.Length > 0 ? slug : cleObjet;
        }

        /// <summary>Oui pour une pièce générée (<c>cos_…</c>).</summary>
        public static bool EstUnePieceGeneree(string identifiant)
        {
            // The prefix test is ordinal and case-sensitive, so "COS_x" is not a generated piece.
            return !string.IsNullOrEmpty(identifiant) && identifiant.StartsWith("cos_", StringComparison.Ordinal);
        }

        /// <summary>
        /// L'emplacement d'une pièce générée — vide pour tout le reste. Une
        /// création servie l'emporte sur le dossier du contenu.
        /// </summary>
        public static string EmplacementDeLaPieceGeneree(string identifiant)
        {
            if (!EstUnePieceGeneree(identifiant))
            {
                return string.Empty;
            }
            UI2CreationsServies.Creation creation;
            // A creation in the served list decides the slot. Otherwise a content dossier can, but
            // only when its snapshot is marked served; its slot is then converted to a category
            // and checked against the known categories, which can still give an empty string.
            if (UI2CreationsServies.TryTrouver(identifiant, out creation))
            {
                return creation.emplacement;
            }
            var resultat = UI2Resultat.DossierDuContenu(identifiant);
            if (resultat == null || !resultat.instantane.servi)
            {
                return string.Empty;
            }
            return EmplacementConnu(UI2CreationContrat.CategorieDeLEmplacement(
                resultat.instantane.emplacement));
        }

        /// <summary>
        /// Clé d'idempotence déterministe d'un geste d'équipement, fonction de
        /// la créature, de l'emplacement, de l'ancien et du nouvel objet.
        /// </summary>
        public static string ClefDuGesteDEquipement(
            string creature,
            string emplacement,
            string objetCible)
        {
            // Every part is normalised first: the backend creature id, the canonical slot and the
            // server id of the piece worn now.
            var personnage = IdentifiantDeCreaturePourLeBackend(creature);
            var canonique = EmplacementConnu(emplacement);
            // The old piece is read at call time, so the same target yields a different key once
            // the worn piece changes.
            var ancien = IdentifiantServeurDe(ObjetDe(creature, canonique));
            var cible = (objetCible ?? string.Empty).Trim();
            // Example: creature c, slot s, nothing worn, target t gives
            // "solvedex-ui2-equip-c-s-vide-t", which is then passed to ClefTransportable with the
            // prefix and the 200-character cap.
            var identite = "solvedex-ui2-equip-" + personnage + "-" + canonique
                + "-" + (ancien.Length == 0 ? "vide" : ancien)
                + "-" + (cible.Length == 0 ? "vide" : cible);
            return UI2BackendClient.ClefTransportable(PrefixeDeClefDeVestiaire, identite, PlafondDeClefDeVestiaire);
        }

        /// <summary>
        /// La clé qu'un geste porte réellement : une clé unique par geste,
        /// réutilisée tant que le même geste reste en attente.
        /// </summary>
        static string NouvelleClefDuGeste(string creature, string emplacement, string objet)
        {
            // Refreshing first means a new session has already cleared the pending keys, so a key
            // from an earlier session is not reused.
            MemoriserLeVestiaireServi();
            var base_ = ClefDuGesteDEquipement(creature, emplacement, objet);
            string clef;
            // The deterministic key maps to the key actually sent. While that gesture is pending,
            // repeating it returns the same stored key, so the retry carries the same idempotency
            // key.
            if (!clefsEnAttente.TryGetValue(base_, out clef))
            {
                // A GUID in "N" format (32 hex digits, no hyphens) makes each new gesture's key
                // distinct, even when the deterministic part repeats after an earlier gesture has
                // finished.
                clef = UI2BackendClient.ClefTransportable(
                    PrefixeDeClefDeVestiaire,
                    base_ + "-" + Guid.NewGuid().ToString("N"),
                    PlafondDeClefDeVestiaire);
                clefsEnAttente[base_] = clef;
            }
            return clef;
        }

        /// <summary>Oublie la clé en attente d'un geste terminé.</summary>
        static void TerminerLeGeste(string clef)
        {
            // Searches by value with a linear scan and removes the first match; a key that is not
            // pending does nothing.
            string trouvee = null;
            foreach (var enAttente in clefsEnAttente)
            {
                if (enAttente.Value == clef)
                {
                    trouvee = enAttente.Key;
                    break;
                }
            }
            if (trouvee != null)
            {
                clefsEnAttente.Remove(trouvee);
            }
        }

        /// <summary>
        /// Bascule d'un emplacement : retirer quand il porte déjà l'objet,
        /// l'équiper sinon. En ligne, le vestiaire est d'abord relu.
        /// </summary>
        public static void DemanderLeBasculement(
            string creature,
            string emplacement,
            string cleObjet,
            Action<VerdictDEquipement> fini)
        {
            // The key is canonicalised once, and the closure below uses that canonical form.
            cleObjet = CleCanonique(cleObjet);
            Action basculer = () =>
            {
                // Generated pieces are compared against the served creations and catalog pieces
                // against ObjetDe. A match, ignoring case, turns the tap into a removal.
                var porte = EstUnePieceGeneree(cleObjet)
                    ? UI2CreationsServies.EquipeeDans(creature, emplacement)
                    : ObjetDe(creature, emplacement);
                if (string.Equals(porte, cleObjet, StringComparison.OrdinalIgnoreCase))
                {
                    DemanderLeRetrait(creature, emplacement, fini);
                }
                else
                {
                    DemanderLEquipement(creature, emplacement, cleObjet, fini);
                }
            };
            // Offline, the decision runs at once against the local wardrobe.
            if (!UI2Stubs.BackendEnLigne)
            {
                basculer();
                return;
            }
            // Online, the decision waits until this creature's wardrobe is served, so it is made
            // on served data. A failed read gives a retryable refusal carrying the read's reason.
            AssurerLeVestiaire(creature, (ok, raison) =>
            {
                if (ok)
                {
                    basculer();
                    return;
                }
                Rendre(fini, VerdictDEquipement.Refus(raison, retentable: true));
            });
        }

        /// <summary>
        /// Équipe une pièce sur un emplacement de la créature, par le compte
        /// autoritaire en ligne ; le refus remonte en verdict.
        /// </summary>
        public static void DemanderLEquipement(
            string creature,
            string emplacement,
            string cleObjet,
            Action<VerdictDEquipement> fini)
        {
            // Télémétrie d'usage sur un équipement réussi, puis le rappel du menu.
            var temoinDeTelemetrie = fini;
            // The caller's callback is wrapped so that usage telemetry is recorded only on
            // success, before the caller is answered.
            fini = verdict =>
            {
                if (verdict.reussi)
                {
                    UI2TelemetrieAccroches.CosmetiqueEquipe(cleObjet, emplacement);
                }
                if (temoinDeTelemetrie != null)
                {
                    temoinDeTelemetrie(verdict);
                }
            };
            AppliquerLeForcageUneFois();
            var canonique = EmplacementConnu(emplacement);
            cleObjet = CleCanonique(cleObjet);
            // A missing creature, an unknown slot or a blank key is refused as not retryable.
            if (string.IsNullOrEmpty(creature) || string.IsNullOrEmpty(canonique) || string.IsNullOrWhiteSpace(cleObjet))
            {
                Debug.LogWarning("[BBBUI2] " + EquipementServeurTag
                    + " creature=" + (string.IsNullOrEmpty(creature) ? "(vide)" : creature)
                    + " emplacement=" + (string.IsNullOrEmpty(emplacement) ? "(vide)" : emplacement)
                    + " objet=" + (string.IsNullOrEmpty(cleObjet) ? "(vide)" : cleObjet)
                    + " raison=geste-sans-identite consequence=aucun-equipement");
                Rendre(fini, VerdictDEquipement.Refus(RaisonEquipementRefusInconnu, false));
                return;
            }
            // Offline, the local write is used. Its toggle means that equipping the piece already
            // worn removes it, and this still reports success with the piece's key.
            if (!UI2Stubs.BackendEnLigne)
            {
                var localOk = EquiperCosmetiqueDans(creature, canonique, cleObjet);
                Rendre(fini, localOk ? VerdictDEquipement.Succes(canonique, cleObjet, false)
                    : VerdictDEquipement.Refus(RaisonEquipementRefusInconnu, false));
                return;
            }

            var eg = EstUnePieceGeneree(cleObjet);
            UI2Stubs.Cosmetique cosmetique;
            if (eg)
            {
                // Generated pieces have no catalog entry, so a Cosmetique record is built from the
                // key and the requested slot. Its category is then taken from the served creation
                // when one is found, so the slot check below compares against the served slot.
                cosmetique = new UI2Stubs.Cosmetique { cle = cleObjet, categorie = canonique };
                if (UI2CreationsServies.EstRetiree(cleObjet))
                {
                    Debug.LogWarning("[BBBUI2] " + EquipementServeurTag
                        + " objet=" + cleObjet + " raison=creation-retiree consequence=aucun-equipement");
                    // A retired creation is refused with "item_retired", the reason the server's
                    // own code passes through as.
                    Rendre(fini, VerdictDEquipement.Refus("item_retired", false));
                    return;
                }
                UI2CreationsServies.Creation creationEquipee;
                if (UI2CreationsServies.TryTrouver(cleObjet, out creationEquipee))
                {
                    cosmetique.categorie = creationEquipee.emplacement;
                }
            }
            else if (!UI2Stubs.TryGetCosmetique(cleObjet, out cosmetique))
            {
                Debug.LogWarning("[BBBUI2] " + EquipementServeurTag
                    + " objet=" + cleObjet + " raison=hors-catalogue consequence=aucun-equipement");
                Rendre(fini, VerdictDEquipement.Refus(RaisonEquipementIntrouvable, false));
                return;
            }
            // A slot mismatch is refused locally as not retryable, with the same reason the
            // server's slot-mismatch codes map to.
            if (!string.Equals(cosmetique.categorie, canonique, StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogWarning("[BBBUI2] " + EquipementServeurTag
                    + " objet=" + cleObjet + " sien=" + cosmetique.categorie + " demande=" + canonique
                    + " raison=emplacement-etranger consequence=aucun-equipement");
                Rendre(fini, VerdictDEquipement.Refus(RaisonEquipementMauvaisEmplacement, false));
                return;
            }
            var client = UI2BackendClient.Courant;
            if (client == null)
            {
                Debug.LogWarning("[BBBUI2] " + EquipementServeurTag
                    + " creature=" + creature + " raison=aucun-client consequence=aucun-equipement");
                // A missing client is retryable, unlike the checks above.
                Rendre(fini, VerdictDEquipement.Refus(RaisonEquipementHorsLigne, true));
                return;
            }
            // Generated pieces go by their own id and catalog pieces by their server id.
            var identifiant = eg ? cleObjet : UI2Stubs.IdentifiantServeurDuCosmetique(cosmetique);
            // Le vestiaire de cette créature doit être servi avant de dériver la clé du geste.
            if (!VestiaireCourant(creature))
            {
                // After a successful read the whole call restarts with the canonical slot and key,
                // passing the wrapped callback on. A failed read is answered as retryable with the
                // read's reason.
                AssurerLeVestiaire(creature, (ok, raison) =>
                {
                    if (ok)
                    {
                        DemanderLEquipement(creature, canonique, cleObjet, fini);
                    }
                    else
                    {
                        Rendre(fini, VerdictDEquipement.Refus(raison, retentable: true));
                    }
                });
                return;
            }
            // The key is derived only now, with the creature's wardrobe served, so its old-piece
            // part reflects what the server sees.
            var clef = NouvelleClefDuGeste(creature, canonique, identifiant);
            client.EquiperUnCosmetique(
                IdentifiantDeCreaturePourLeBackend(creature),
                canonique,
                identifiant,
                clef,
                ApresLeGeste(fini, "equiper-cosmetique-serveur", creature + "/" + canonique + "/" + cleObjet, clef));
        }

        /// <summary>
        /// Où finit un geste du compte autoritaire : la clé en attente est
        /// oubliée sur un succès ou un refus définitif, le vestiaire servi est
        /// relu sur un succès, puis le verdict est rendu.
        /// </summary>
        static Action<VerdictDEquipement> ApresLeGeste(
            Action<VerdictDEquipement> fini,
            string geste,
            string valeur,
            string clefDuGeste)
        {
            return verdict =>
            {
                // Success and definitive refusal end the gesture. A retryable failure keeps the
                // key, so retrying the same gesture sends the same one.
                if (verdict.reussi || !verdict.retentable)
                {
                    TerminerLeGeste(clefDuGeste);
                }
                if (verdict.reussi)
                {
                    // Only a success refreshes the memorized wardrobe and raises Change with the
                    // gesture's label; the verdict is forwarded in every case.
                    MemoriserLeVestiaireServi();
                    Prevenir(geste, valeur);
                }
                Rendre(fini, verdict);
            };
        }

        /// <summary>Vide un emplacement de la créature, par le compte autoritaire en ligne.</summary>
        public static void DemanderLeRetrait(
            string creature,
            string emplacement,
            Action<VerdictDEquipement> fini)
        {
            AppliquerLeForcageUneFois();
            var canonique = EmplacementConnu(emplacement);
            // A missing creature or unknown slot is refused as not retryable.
            if (string.IsNullOrEmpty(creature) || string.IsNullOrEmpty(canonique))
            {
                Debug.LogWarning("[BBBUI2] " + EquipementServeurTag
                    + " creature=" + (string.IsNullOrEmpty(creature) ? "(vide)" : creature)
                    + " emplacement=" + (string.IsNullOrEmpty(emplacement) ? "(vide)" : emplacement)
                    + " raison=geste-sans-identite consequence=aucun-retrait");
                Rendre(fini, VerdictDEquipement.Refus(RaisonEquipementRefusInconnu, false));
                return;
            }
            // Offline removal uses RetirerCosmetique; an already empty slot is reported there as a
            // refusal.
            if (!UI2Stubs.BackendEnLigne)
            {
                var localOk = RetirerCosmetique(creature, canonique);
                Rendre(fini, localOk ? VerdictDEquipement.Succes(canonique, string.Empty, false)
                    : VerdictDEquipement.Refus(RaisonEquipementRefusInconnu, false));
                return;
            }
            var client = UI2BackendClient.Courant;
            if (client == null)
            {
                Debug.LogWarning("[BBBUI2] " + EquipementServeurTag
                    + " creature=" + creature + " raison=aucun-client consequence=aucun-retrait");
                Rendre(fini, VerdictDEquipement.Refus(RaisonEquipementHorsLigne, true));
                return;
            }
            // As with equipping, the key depends on this creature's wardrobe, so it is read first
            // when needed and the call restarts with the canonical slot.
            if (!VestiaireCourant(creature))
            {
                AssurerLeVestiaire(creature, (ok, raison) =>
                {
                    if (ok)
                    {
                        DemanderLeRetrait(creature, canonique, fini);
                    }
                    else
                    {
                        Rendre(fini, VerdictDEquipement.Refus(raison, retentable: true));
                    }
                });
                return;
            }
            // A removal's key has an empty target, which ClefDuGesteDEquipement encodes as "vide".
            var clef = NouvelleClefDuGeste(creature, canonique, string.Empty);
            client.RetirerUnCosmetique(
                IdentifiantDeCreaturePourLeBackend(creature),
                canonique,
                clef,
                ApresLeGeste(fini, "retirer-cosmetique-serveur", creature + "/" + canonique, clef));
        }

        /// <summary>
        /// Variante sans emplacement fourni : l'emplacement vient de la pièce
        /// générée, sinon du catalogue.
        /// </summary>
        public static void DemanderLEquipementDeduit(
            string creature,
            string cleObjet,
            Action<VerdictDEquipement> fini)
        {
            // A generated piece's slot is tried first; otherwise the catalog category is used.
            var emplacement = EmplacementDeLaPieceGeneree(cleObjet);
            if (emplacement.Length > 0)
            {
                DemanderLEquipement(creature, emplacement, cleObjet, fini);
                return;
            }
            UI2Stubs.Cosmetique cosmetique;
            // Keys unknown to both are refused as not found, not retryable.
            if (string.IsNullOrWhiteSpace(cleObjet)
                || !UI2Stubs.TryGetCosmetique(cleObjet, out cosmetique))
            {
                Debug.LogWarning("[BBBUI2] " + EquipementServeurTag
                    + " objet=" + (string.IsNullOrEmpty(cleObjet) ? "(vide)" : cleObjet)
                    + " raison=hors-catalogue consequence=aucun-equipement");
                Rendre(fini, VerdictDEquipement.Refus(RaisonEquipementIntrouvable, false));
                return;
            }
            DemanderLEquipement(creature, cosmetique.categorie, cleObjet, fini);
        }

        /// <summary>
        /// Invokes the callback only when one was given; every equipment path answers through here.
        /// </summary>
        static void Rendre(Action<VerdictDEquipement> fini, VerdictDEquipement verdict)
        {
            if (fini != null)
            {
                fini(verdict);
            }
        }

        /// <summary>Le vestiaire local du personnage, créé à la première écriture.</summary>
        static Equipement EquipementDe(string creature)
        {
            // Creates and stores an empty wardrobe on first use, so later writes to it persist.
            Equipement equipement;
            if (!equipements.TryGetValue(creature, out equipement))
            {
                equipement = new Equipement();
                equipements[creature] = equipement;
            }
            return equipement;
        }

        /// <summary>L'index de teinte posé sur la créature, <see cref="AucuneTeinte"/> sinon.</summary>
        public static int TeinteDe(string creature)
        {
            // The override runs first so a forced tint is visible on the first read.
            AppliquerLeForcageUneFois();
            Equipement equipement;
            // An empty creature, or one never written locally, has no tint.
            if (string.IsNullOrEmpty(creature) || !equipements.TryGetValue(creature, out equipement))
            {
                return AucuneTeinte;
            }
            return equipement.teinte;
        }

        /// <summary>La couleur de la teinte posée, ou rien.</summary>
        public static Color? CouleurDeTeinte(string creature)
        {
            // UI2Stubs maps the index, AucuneTeinte included, to a color or to null.
            return UI2Stubs.CouleurDeTeinte(TeinteDe(creature));
        }

        /// <summary>
        /// Pose une teinte ; reposer la même l'enlève, un index hors bornes
        /// aussi. <c>false</c> si rien ne change.
        /// </summary>
        public static bool AppliquerTeinte(string creature, int index)
        {
            if (string.IsNullOrEmpty(creature))
            {
                return false;
            }
            AppliquerLeForcageUneFois();
            Equipement equipement;
            // A creature without a local wardrobe counts as having no tint.
            var actuelle = equipements.TryGetValue(creature, out equipement) ? equipement.teinte : AucuneTeinte;
            var nouvelle = index;
            // Indexes outside the tint list mean no tint, so an out-of-range request removes the
            // current tint.
            if (nouvelle < 0 || nouvelle >= UI2Stubs.Teintes.Count)
            {
                nouvelle = AucuneTeinte;
            }
            // Posing the current tint again removes it. Example: current 2, request 2 gives -1,
            // which differs and is stored.
            if (actuelle == nouvelle)
            {
                nouvelle = AucuneTeinte;
            }
            // Nothing changes only when the result equals the current tint, for example no tint
            // with an out-of-range request.
            if (actuelle == nouvelle)
            {
                return false;
            }
            // EquipementDe creates the local wardrobe if needed, so a tint can be set on a
            // creature with no cosmetics.
            EquipementDe(creature).teinte = nouvelle;
            Prevenir("teinte", creature + "/" + nouvelle);
            return true;
        }

        /// <summary>La raison de refuser ce nom, vide s'il est acceptable.</summary>
        public static string JugerLeNom(string nom)
        {
            // The name is trimmed before it is measured, so "  Rex  " counts as three characters
            // and passes.
            var nettoye = (nom ?? string.Empty).Trim();
            if (nettoye.Length == 0)
            {
                return RaisonNomVide;
            }
            // Example: a trimmed name of 19 characters is refused, while one of 18 is accepted.
            if (nettoye.Length > NomLongueurMax)
            {
                return RaisonNomTropLong;
            }
            return string.Empty;
        }

        /// <summary>Le nom donné à une créature, sinon son nom par défaut.</summary>
        public static string NomDeLaCreature(string identifiant)
        {
            if (string.IsNullOrEmpty(identifiant))
            {
                return string.Empty;
            }
            AppliquerLeForcageUneFois();
            string nom;
            // An empty stored name is ignored, and the default name is used instead.
            if (nomsDonnes.TryGetValue(identifiant, out nom) && !string.IsNullOrEmpty(nom))
            {
                return nom;
            }
            // Generated bodies take the name shown in the player's views; other creatures show
            // their identifier.
            if (UI2Stubs.EstUnCorpsGenere(identifiant))
            {
                return UI2Resultat.NomDansMesVues(identifiant);
            }
            return identifiant;
        }

        /// <summary>
        /// Donne un nom à une créature du roster. Un même geste rejoué ou un
        /// nom inchangé ne fait rien.
        /// </summary>
        public static bool RenommerLaCreature(string identifiant, string nom, string geste)
        {
            if (string.IsNullOrEmpty(identifiant))
            {
                return false;
            }
            AppliquerLeForcageUneFois();
            // Only roster-owned creatures can be renamed; a refusal is logged and changes nothing.
            if (!UI2Stubs.RosterPossede(identifiant))
            {
                Debug.LogWarning("[BBBUI2] UI2_RENOMMAGE_REFUSE identifiant=" + identifiant
                    + " raison=" + RaisonNomSansCreature + " consequence=aucun-nom-pose");
                return false;
            }
            // The name rules are checked before the gesture, so a refused name leaves the last
            // gesture id unchanged.
            var refus = JugerLeNom(nom);
            if (!string.IsNullOrEmpty(refus))
            {
                Debug.LogWarning("[BBBUI2] UI2_RENOMMAGE_REFUSE identifiant=" + identifiant
                    + " raison=" + refus + " consequence=aucun-nom-pose");
                return false;
            }
            // Only the last gesture id is remembered. An empty gesture never matches, so calls
            // without one are never deduplicated.
            if (!string.IsNullOrEmpty(geste) && string.Equals(dernierGesteDeRenommage, geste, StringComparison.Ordinal))
            {
                return false;
            }
            // nom is not null here, since JugerLeNom refused null and empty names above.
            var nettoye = nom.Trim();
            string actuel;
            // The comparison with the current name is ordinal, so changing only the case counts as
            // a new name.
            if (nomsDonnes.TryGetValue(identifiant, out actuel) && string.Equals(actuel, nettoye, StringComparison.Ordinal))
            {
                return false;
            }
            nomsDonnes[identifiant] = nettoye;
            // The gesture is recorded only when a name is actually stored.
            dernierGesteDeRenommage = geste ?? string.Empty;
            Prevenir("renommer-creature", identifiant + "/" + nettoye);
            return true;
        }

        /// <summary>
        /// Clears every given name and the last gesture id; ResetForTests calls this.
        /// </summary>
        public static void ReposerLesNoms()
        {
            nomsDonnes.Clear();
            dernierGesteDeRenommage = string.Empty;
        }

        /// <summary>Demande au prochain menu de s'ouvrir sur cet emplacement.</summary>
        public static void DemanderLaCategorie(string categorie)
        {
            // Null is stored as empty. The next ConsommerLaCategorieDemandee returns the value and
            // clears it.
            categorieDemandee = categorie ?? string.Empty;
        }

        /// <summary>La catégorie demandée pour le prochain menu, consommée par une seule ouverture.</summary>
        public static string ConsommerLaCategorieDemandee()
        {
            // The override runs first, since it may itself request a category.
            AppliquerLeForcageUneFois();
            var categorie = categorieDemandee;
            // Cleared on read, so only one menu opening sees the request.
            categorieDemandee = string.Empty;
            return categorie;
        }

        /// <summary>
        /// Garde de développement, lue une seule fois :
        /// <c>creature:objet1,objet2:teinte</c> pose la créature, équipe les
        /// objets et la teinte.
        /// </summary>
        static void AppliquerLeForcageUneFois()
        {
            if (forcageApplique)
            {
                return;
            }
            // The flag is set before anything else, so even an empty or failing override is never
            // read again until ResetForTests.
            forcageApplique = true;
            var valeur = UI2Dev.ReadGuardedEnvironmentVariable(ForceEnvironmentVariable);
            if (string.IsNullOrEmpty(valeur))
            {
                return;
            }
            // Format creature:items:tint. Example: "c:a,b:2" chooses and views c, equips a and b
            // on c, asks the next menu to open on a's category, and poses tint 2. An empty
            // creature part targets the default creature.
            var parties = valeur.Split(':');
            var creature = parties.Length != 0 ? parties[0].Trim() : string.Empty;
            if (!string.IsNullOrEmpty(creature))
            {
                creatureChoisie = creature;
                creatureRegardee = creature;
            }
            var cible = !string.IsNullOrEmpty(creature) ? creature : UI2Stubs.CreatureParDefaut;
            if (parties.Length > 1 && !string.IsNullOrEmpty(parties[1].Trim()))
            {
                var objets = parties[1].Split(',');
                var premier = string.Empty;
                for (var i = 0; i < objets.Length; i++)
                {
                    var objet = objets[i].Trim();
                    if (!string.IsNullOrEmpty(objet))
                    {
                        // Goes through EquiperCosmetique, which refuses while online and for
                        // unowned pieces, so forced items only land in the offline wardrobe.
                        EquiperCosmetique(cible, objet);
                        if (string.IsNullOrEmpty(premier))
                        {
                            premier = objet;
                        }
                    }
                }
                // The first non-empty item decides the opening category, whether or not equipping
                // it succeeded.
                UI2Stubs.Cosmetique cosmetique;
                if (!string.IsNullOrEmpty(premier) && UI2Stubs.TryGetCosmetique(premier, out cosmetique))
                {
                    DemanderLaCategorie(cosmetique.categorie);
                }
            }
            int teinte;
            // Non-numeric tint text is ignored. AppliquerTeinte's rules still apply, so an
            // out-of-range index leaves no tint.
            if (parties.Length > 2 && int.TryParse(parties[2].Trim(), out teinte))
            {
                AppliquerTeinte(cible, teinte);
            }
            Debug.Log("[BBBUI2] UI2_COSMETIQUE_FORCE valeur=" + valeur
                + " creature=" + (string.IsNullOrEmpty(creature) ? "(defaut)" : creature)
                + " (garde de developpement — inerte en livraison)");
        }

        /// <summary>Compte le changement, le journalise et prévient les abonnés.</summary>
        static void Prevenir(string geste, string valeur)
        {
            // Revision is incremented on every call, even when nobody is subscribed.
            Revision++;
            Debug.Log("[BBBUI2] " + ChoixTag + " geste=" + geste + " valeur=" + valeur);
            // The delegate is copied to a local before the null test and the call.
            var abonnes = Change;
            if (abonnes == null)
            {
                return;
            }
            // A subscriber's exception is logged as an error and does not reach the method that
            // made the change; the change stays in place.
            try
            {
                abonnes();
            }
            catch (Exception e)
            {
                Debug.LogError("[BBBUI2] " + ChoixTag + " abonne=en-echec type=" + e.GetType().Name
                    + " message=" + e.Message
                    + " consequence=le-choix-est-pose-mais-un-ecran-ne-s-est-pas-relu");
            }
        }

        /// <summary>
        /// Restores the static state for tests. generationVestiaire returns to -1, the override
        /// flag is cleared so the variable is read again, and Change = null drops every subscriber.
        /// </summary>
        public static void ResetForTests()
        {
            tenuesServies.Clear();
            placementsServis.Clear();
            visagesServis.Clear();
            lecturesVestiaire.Clear();
            generationVestiaire = -1;
            clefsEnAttente.Clear();
            derniereCreatureConsultee = string.Empty;
            equipements.Clear();
            creatureChoisie = string.Empty;
            compteDeLaCreature = string.Empty;
            creatureRegardee = string.Empty;
            categorieDemandee = string.Empty;
            forcageApplique = false;
            derniereDiscordanceDePortee = string.Empty;
            ReposerLesNoms();
            Change = null;
        }

        /// <summary>
        /// Placements servis par créature puis par emplacement ; un placement
        /// par défaut n'est pas stocké.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, PlacementServiDUnSlot>> placementsServis =
            new Dictionary<string, Dictionary<string, PlacementServiDUnSlot>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>La création portée, par créature puis par emplacement.</summary>
        static readonly Dictionary<string, Dictionary<string, string>> creationsServies =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only non-default face settings, keyed by backend creature id and cleared on a new
        /// session.
        /// </summary>
        static readonly Dictionary<string, ReglagesDuVisageV30> visagesServis =
            new Dictionary<string, ReglagesDuVisageV30>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Par identifiant de personnage — le vestiaire appartient à un corps, pas au joueur.</summary>
        static readonly Dictionary<string, Equipement> equipements =
            new Dictionary<string, Equipement>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Empty when nothing is chosen; CreatureDuJoueur then returns the default creature.
        /// </summary>
        static string creatureChoisie = string.Empty;

        /// <summary>Le compte dont la créature choisie a été lue.</summary>
        static string compteDeLaCreature = string.Empty;

        /// <summary>L'emplacement que le prochain menu doit ouvrir.</summary>
        static string categorieDemandee = string.Empty;
        /// <summary>
        /// Set by Regarder, by a local or account choice, and by the override. When empty or
        /// unowned, CreatureRegardee shows the player's creature.
        /// </summary>
        static string creatureRegardee = string.Empty;

        /// <summary>Tenue servie par créature, jamais mutée localement.</summary>
        static readonly Dictionary<string, Dictionary<string, string>> tenuesServies =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Les rappels en attente de la lecture en cours, par créature.</summary>
        static readonly Dictionary<string, List<Action<bool, string>>> lecturesVestiaire =
            new Dictionary<string, List<Action<bool, string>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>La session dont le vestiaire mémorisé provient.</summary>
        static int generationVestiaire = -1;

        /// <summary>Clé envoyée pour chaque geste encore en attente, par clé déterministe.</summary>
        static readonly Dictionary<string, string> clefsEnAttente = new Dictionary<string, string>();

        /// <summary>
        /// The last creature ConsulterLaCreature started a read for; repeat consultations of it
        /// start none.
        /// </summary>
        static string derniereCreatureConsultee = string.Empty;
        /// <summary>
        /// The last creature and served-creature pair logged by ObjetServiDe, used to log each
        /// mismatch once.
        /// </summary>
        static string derniereDiscordanceDePortee = string.Empty;

        /// <summary>Noms donnés, par identifiant du roster.</summary>
        static readonly Dictionary<string, string> nomsDonnes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The last gesture id stored by RenommerLaCreature, compared ordinally to ignore a
        /// replayed gesture.
        /// </summary>
        static string dernierGesteDeRenommage = string.Empty;

        /// <summary>
        /// Result of a placement or face write, built here for local refusals and handed back by
        /// the client for server answers.
        /// </summary>
        public struct VerdictDePlacement
        {
            public bool reussi;
            public string raison;

            /// Un échec transport/session peut être retenté ; un refus métier non.
            public bool retentable;

            /// <summary>
            /// retentable keeps its default of false on success.
            /// </summary>
            public static VerdictDePlacement Succes()
            {
                return new VerdictDePlacement { reussi = true, raison = string.Empty };
            }

            /// <summary>
            /// A null reason becomes an empty string.
            /// </summary>
            public static VerdictDePlacement Refus(string raison, bool retentable)
            {
                return new VerdictDePlacement
                {
                    reussi = false,
                    raison = raison ?? string.Empty,
                    retentable = retentable,
                };
            }
        }

        /// <summary>
        /// Où en est un geste d'équipement autoritaire. <c>rejoue</c> est vrai
        /// quand le serveur a rejoué un geste déjà appliqué.
        /// </summary>
        public struct VerdictDEquipement
        {
            /// <summary>
            /// Tested by ApresLeGeste, which refreshes the wardrobe and raises Change only on
            /// success.
            /// </summary>
            public bool reussi;

            /// Raison du refus, vide si réussi.
            public string raison;

            /// Canonique si réussi, vide sinon.
            public string emplacement;

            /// <summary>
            /// The piece's key on success: empty for a removal, and empty on any refusal.
            /// </summary>
            public string objet;

            /// <summary>
            /// Set only through Succes; Refus leaves it false.
            /// </summary>
            public bool rejoue;

            /// Un échec transport/session peut être retenté ; un refus métier non.
            public bool retentable;

            /// <summary>
            /// Null slot and piece become empty strings.
            /// </summary>
            public static VerdictDEquipement Succes(string emplacement, string objet, bool rejoue)
            {
                return new VerdictDEquipement
                {
                    reussi = true,
                    raison = string.Empty,
                    emplacement = emplacement ?? string.Empty,
                    objet = objet ?? string.Empty,
                    rejoue = rejoue,
                };
            }

            /// <summary>
            /// Both slot and piece are cleared, so a refusal carries only its reason and retry
            /// flag.
            /// </summary>
            public static VerdictDEquipement Refus(string raison, bool retentable)
            {
                return new VerdictDEquipement
                {
                    reussi = false,
                    raison = raison ?? string.Empty,
                    emplacement = string.Empty,
                    objet = string.Empty,
                    retentable = retentable,
                };
            }
        }

        /// <summary>Vestiaire local, utilisé hors compte autoritaire.</summary>
        sealed class Equipement
        {
            /// <summary>
            /// Slot to piece key, with slot names compared ignoring case; a removed slot has no
            /// entry.
            /// </summary>
            public readonly Dictionary<string, string> parEmplacement =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// A new wardrobe starts with no tint.
            /// </summary>
            public int teinte = AucuneTeinte;
        }

        /// <summary>
        /// One memorized placement for one slot, stored only when it is not the default.
        /// </summary>
        struct PlacementServiDUnSlot
        {
            /// <summary>
            /// The piece the placement was served for. PlacementServi compares it with the piece
            /// asked about and returns the default when they differ.
            /// </summary>
            public string objet;

            /// Toujours un réglage explicite : l'absence est déjà le défaut.
            public CosmeticPlacement placement;
        }
    }
}
