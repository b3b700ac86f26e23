/*
 * Turns a matchmade seat loadout into a UI2 outfit and puts it on a character. ApparenceDe and
 * TenueDe build the outfit. Appliquer, AppliquerAuSiege and ReconcilierLesPiecesAuPointSur send
 * its hat, glasses and boots through one CosmeticAttach pipeline call in PoserLaPiecePipeline. On
 * a client with cut computation active, generated pieces that are not ready are dropped for the
 * current pose. Replays beyond the pose budget are deferred under a per-seat key and reposed later
 * by ReposerLesPiecesEtalees. Every failure is logged and swallowed, so a seat ends up less
 * dressed but the match goes on.
 */
using UnityEngine;
using SOLVEDEX.UI2;
using SOLVEDEX.Net.Skeleton;

public static class OnlineSeatTenue
{
    public const string Tag = "NET_LOADOUT";

    /// <summary>
    /// Builds the seat appearance from the normalised loadout. An unserved loadout returns a fresh
    /// default Apparence, which TenueDe then composes like any other.
    /// </summary>
    public static UI2Loadout.Apparence ApparenceDe(MatchmadeSeatLoadoutV26 loadout)
    {
        var apparenceDuSiege = new UI2Loadout.Apparence();
        // Only the Servi flag is checked before Normalise, so every other field is read from the
        // normalised copy.
        if (!loadout.Servi)
            return apparenceDuSiege;

        var normalisee = loadout.Normalise();
        apparenceDuSiege.servi = true;
        apparenceDuSiege.creatureId = normalisee.CreatureSlug;
        apparenceDuSiege.chapeaux = normalisee.Hats;
        apparenceDuSiege.lunettes = normalisee.Glasses;
        apparenceDuSiege.chaussures = normalisee.Shoes;
        apparenceDuSiege.boomerangs = normalisee.Boomerangs;
        apparenceDuSiege.personnage = new UI2Loadout.PersonnageGenere
        {
            characterId = normalisee.CharacterId,
            packageUrl = normalisee.CharacterId.Length == 0
                ? string.Empty : "/content/characters/" + normalisee.CharacterId + "/package",
            packageSha256 = normalisee.PackageSha256,
        };
        return apparenceDuSiege;
    }

    /// <summary>
    /// Composition errors never reach callers: any exception is logged and the bare outfit
    /// UI2Tenue.Nue comes back instead.
    /// </summary>
    public static UI2Tenue TenueDe(MatchmadeSeatLoadoutV26 loadout)
    {
        try
        {
            return UI2Loadout.TenueDe(ApparenceDe(loadout));
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXNet] NET_LOADOUT_COMPOSE_FAILED loadout=" + loadout
                + " reason=" + exception.GetType().Name
                + " action=tenue-nue-match-conserve");
            return UI2Tenue.Nue;
        }
    }

    /// <summary>
    /// The gameplay hat is the principal piece of the composed outfit, so a failed composition
    /// yields Nue's principal.
    /// </summary>
    public static HatType ChapeauDeGameplay(MatchmadeSeatLoadoutV26 loadout)
    {
        return TenueDe(loadout).principale;
    }

    /// <summary>
    /// L'ordinal du <see cref="HatType"/> porté en gameplay par le siege.
    /// </summary>
    public static int IndexDeChapeauDeGameplay(MatchmadeSeatLoadoutV26 loadout)
    {
        return (int)ChapeauDeGameplay(loadout);
    }

    /// <summary>
    /// Rebuilds the character's cosmetics from scratch. Extras and legacy placements are cleared
    /// first, then the secondary hat and the pipeline pieces are posed, and the legacy placements
    /// are set last.
    /// </summary>
    public static void Appliquer(Character instance, UI2Tenue tenue)
    {
        if (instance == null) return;
        int siege = SiegeDe(instance);
        try
        {
            // Clearing before adding keeps a previous outfit's extras from stacking under the new
            // one.
            instance.RemoveExtraCosmetics();
            instance.OublierLesPlacementsLegacy();
            if (tenue.secondaire != HatType.None)
                instance.AddCosmetic(tenue.secondaire, out _);
            // Deferral is off here, so every generated template that GabaritsDuSiege returns is
            // passed to the pipeline in this call.
            PoserLaPiecePipeline(instance, tenue, siege, "pose-de-la-tenue", differerLesCreations: false);
            instance.DefinirLesPlacementsLegacy(tenue.principale, tenue.placementPrincipale,
                tenue.secondaire, tenue.placementSecondaire);
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXNet] NET_LOADOUT_APPLY_FAILED tenue=" + tenue
                + " reason=" + exception.GetType().Name
                + " action=siege-moins-habille-match-conserve");
        }
    }

    public static void AppliquerAuSiege(Character instance, MatchmadeSeatLoadoutV26 loadout)
    {
        // Unserved loadouts leave the character untouched, unlike TenueDe, which would give them a
        // default outfit.
        if (instance == null || !loadout.Servi) return;
        var tenue = AvecLesPlacementsDuSiege(TenueDe(loadout), SiegeDe(instance));
        Appliquer(instance, tenue);
        Debug.Log("[SOLVEDEXNet] NET_LOADOUT_APPLIED tenue=" + tenue
            + " character=" + (loadout.HasGeneratedCharacter ? loadout.CharacterId : "(aucun)"));
        // The body is only announced for loadouts that carry a generated character, after the
        // outfit has been applied.
        if (loadout.HasGeneratedCharacter)
            OnlineSeatCorps.AnnoncerLeCorps(loadout);
    }

    /// <summary>
    /// La pose commune passe par le seul point du pipeline : chapeau, lunettes et bottes,
    /// catalogues ou generes, sont poses en un seul appel.
    /// </summary>
    private static void PoserLaPiecePipeline(Character instance, UI2Tenue tenue, int siege, string moment,
        bool differerLesCreations)
    {
        // A character outside the player seats gets three null templates, so all three slots fall
        // back to the outfit's own pieces and placements.
        var generees = siege >= 0
            ? OnlineSeatPieces.GabaritsDuSiege(siege)
            : new Refonte.Hermes.CosmeticPieceGabarit[3];
        // This runs before any deferral nulls a slot, so it only reports slots that had no
        // template to begin with.
        if (siege >= 0) NommerLesRepliDePose(siege, generees, moment);
        bool enEtalage = false;
        // Order matters here. Unready creations are removed first, then the budget is counted over
        // what remains.
        if (differerLesCreations && siege >= 0)
        {
            DiffererLesCreationsNonPretes(instance, generees, siege, moment);
            enEtalage = EtalerLesRejeux(instance, generees, siege, moment);
        }
        // The pose is only timed when EtalerLesRejeux returned true, meaning a client with cut
        // computation active.
        var mesure = enEtalage ? System.Diagnostics.Stopwatch.StartNew() : null;
        CosmeticAttach.AppliquerLaTenueEtDireLesPiecesGenereesPosees(instance.gameObject,
            instance.GetComponent<CosmeticAnchors>(), instance.GetComponent<CreatureAvatar>(),
            tenue.PiecePipelineDe("hat"), tenue.PiecePipelineDe("glasses"), tenue.PiecePipelineDe("boots"),
            generees[0],
            generees[1],
            generees[2],
            generees[0] != null ? PlacementDuSiege(siege, 0) : tenue.PlacementDe("hat"),
            generees[1] != null ? PlacementDuSiege(siege, 1) : tenue.PlacementDe("glasses"),
            generees[2] != null ? PlacementDuSiege(siege, 2) : tenue.PlacementDe("boots"),
            out int posees);
        if (mesure != null) CosmeticAttach.NoterUnRejeu(mesure.Elapsed.TotalMilliseconds, CompterLesGenereesPosees(posees, generees));
        // posees is a bitmask: 1 is hat, 2 is glasses, 4 is boots. For example, posees = 5 reports
        // slots 0 and 2.
        if (siege >= 0 && posees != 0)
        {
            DireLaPoseSi(posees, 1,
                siege, 0, generees, moment);
            DireLaPoseSi(posees, 2,
                siege, 1, generees, moment);
            DireLaPoseSi(posees, 4,
                siege, 2, generees, moment);
        }
    }

    /// <summary>
    /// Sur un client, retire de la pose les pieces generees dont la creation n'est ni prete
    /// ni decoupee, et annonce leur pose differee. Une piece deja portee reste en place.
    /// </summary>
    private static void DiffererLesCreationsNonPretes(Character instance,
        Refonte.Hermes.CosmeticPieceGabarit[] generees, int siege, string moment)
    {
        // On the server, or when cut computation is off, nothing is deferred and every template is
        // posed.
        if (NetMode.IsServer || !CosmeticAttach.CalculDecoupeActif) return;
        var porte = instance.GetComponent<CosmeticAttach>();
        for (int e = 0; e < generees.Length; e++)
        {
            var gabarit = generees[e];
            if (gabarit == null) continue;
            // A piece whose worn slug already equals the template's generated key is kept, so it
            // is not pulled off the character.
            if (porte != null && porte.SlugPose(gabarit.PieceType) == CosmeticAttach.ClefDePieceGeneree(gabarit))
                continue;
            if (CosmeticAttach.PoseDeCreationPreteOuDecoupee(instance.gameObject, gabarit,
                    PlacementDuSiege(siege, e)))
                continue;
            // Nulling the entry makes the pipeline treat the slot as non-generated for this pose.
            generees[e] = null;
            OnlineSeatPieces.DireLaPoseDifferee(siege, e, moment);
        }
    }

    /// <summary>
    /// The bench override wins when it is non-negative. Otherwise the runtime's local slot is used,
    /// or -1 if there is no runtime.
    /// </summary>
    private static int SiegeAffiche()
    {
        if (SiegePrioritairePourLesBancs >= 0) return SiegePrioritairePourLesBancs;
        var runtime = PlayableOnlineRuntime.Instance;
        return runtime != null ? runtime.LocalSlot : -1;
    }

    /// <summary>
    /// The same key is used here to defer and in ReconcilierLesPiecesAuPointSur to cancel, so both
    /// refer to one seat, e.g. "siege:2".
    /// </summary>
    private static string CleDuRejeu(int siege)
    {
        return "siege:" + siege;
    }

    /// <summary>
    /// Ne pose ce tour-ci que les rejeux admis par le budget de pose ; les autres sont
    /// differes et reposes plus tard, le siege affiche en premier.
    /// </summary>
    private static bool EtalerLesRejeux(Character instance,
        Refonte.Hermes.CosmeticPieceGabarit[] generees, int siege, string moment)
    {
        // A false return means no timing. Every other exit returns true, including when nothing
        // needs replaying.
        if (NetMode.IsServer || !CosmeticAttach.CalculDecoupeActif) return false;
        var porte = instance.GetComponent<CosmeticAttach>();
        int total = 0;
        for (int e = 0; e < generees.Length; e++)
            if (ARejouer(porte, generees[e])) total++;
        if (total == 0) return true;
        bool affiche = siege == SiegeAffiche();
        // The budget is asked with the displayed-seat flag, so the admitted count can differ for
        // the displayed seat.
        int admises = CosmeticAttach.RejeuxAdmissibles(total, affiche);
        if (admises >= total) return true;
        int gardees = 0, differees = 0;
        for (int e = 0; e < generees.Length; e++)
        {
            if (!ARejouer(porte, generees[e])) continue;
            // Slots are kept in order 0, 1, 2. With total = 3 and admises = 1, the hat is kept and
            // glasses and boots are nulled, so differees = 2.
            if (gardees++ >= admises) { generees[e] = null; differees++; }
        }
        var cible = instance;
        // The displayed seat is deferred with priority 0 and other seats with 1. The callback
        // captures the character and seat for ReposerLesPiecesEtalees.
        CosmeticAttach.DiffererUnRejeu(CleDuRejeu(siege), affiche ? 0 : 1,
            () => ReposerLesPiecesEtalees(cible, siege));
        Debug.Log("[SOLVEDEXNet] NET_LOADOUT_REJEU_ETALE slot=" + siege + " admises=" + admises
            + " differees=" + differees + " moment=" + moment + " raison=budget-de-pose-de-l-image");
        return true;
    }

    private static bool ARejouer(CosmeticAttach porte, Refonte.Hermes.CosmeticPieceGabarit gabarit)
    {
        // With no CosmeticAttach on the character, every non-null template counts as a replay.
        return gabarit != null
            && (porte == null || porte.SlugPose(gabarit.PieceType) != CosmeticAttach.ClefDePieceGeneree(gabarit));
    }

    /// <summary>
    /// Counts only set bits whose slot had a generated template. For example, posees = 3 with
    /// generees[1] null gives 1.
    /// </summary>
    private static int CompterLesGenereesPosees(int posees, Refonte.Hermes.CosmeticPieceGabarit[] generees)
    {
        int total = 0;
        if ((posees & 1) != 0 && generees[0] != null) total++;
        if ((posees & 2) != 0 && generees[1] != null) total++;
        if ((posees & 4) != 0 && generees[2] != null) total++;
        return total;
    }

    /// <summary>
    /// Repose les pieces differees d'un siege. Un personnage detruit, inactif, change de
    /// siege ou tranche termine le rejeu sans rien poser.
    /// </summary>
    private static bool ReposerLesPiecesEtalees(Character instance, int siege)
    {
        // Every path returns true, so the deferred replay is always reported finished. Any pieces
        // still over budget are deferred anew by the nested pose.
        const bool terminee = true;
        int siegeActuel = instance != null ? SiegeDe(instance) : -1;
        if (instance == null || NetMode.IsServer || !instance.gameObject.activeInHierarchy
            || (siegeActuel >= 0 && siegeActuel != siege)
            || CosmeticAttach.PorteurTranche(instance.gameObject)) return terminee;
        // The loadout is read again when the replay runs, rather than the one used when it was
        // deferred.
        var loadout = OnlineMatchmadeLoadouts.Get(siege);
        if (!loadout.Servi) return terminee;
        try
        {
            // Deferral is on again, so this replay can itself split and defer more pieces.
            PoserLaPiecePipeline(instance, AvecLesPlacementsDuSiege(TenueDe(loadout), siege), siege, "rejeu-etale", true);
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXNet] NET_LOADOUT_REJEU_ETALE_ECHOUE slot=" + siege
                + " raison=" + exception.GetType().Name
                + " action=tenue-reposee-au-point-sur-suivant");
        }
        return terminee;
    }

    private static void PreparerLesPosesDesSieges()
    {
        // Runs only on a client with cut computation active and an existing GameManager.
        if (NetMode.IsServer || !CosmeticAttach.CalculDecoupeActif || !GameManager.InstanceExists) return;
        var players = GameManager.Instance.players;
        for (int p = 0; players != null && p < players.Count; p++)
        {
            var player = players[p];
            var personnage = player != null ? player.character : null;
            int siege = SiegeDe(personnage);
            // A null player or character gives seat -1 and is skipped, which keeps the
            // GetComponent call below off null characters.
            if (siege < 0) continue;
            var generees = OnlineSeatPieces.GabaritsDuSiege(siege);
            var porte = personnage.GetComponent<CosmeticAttach>();
            for (int e = 0; e < generees.Length; e++)
            {
                var gabarit = generees[e];
                if (gabarit == null
                    || (porte != null && porte.SlugPose(gabarit.PieceType) == CosmeticAttach.ClefDePieceGeneree(gabarit)))
                    continue;
                // The ready-or-cut answer is discarded here; only the call's effect on each seat's
                // unworn templates matters.
                CosmeticAttach.PoseDeCreationPreteOuDecoupee(personnage.gameObject, gabarit,
                    PlacementDuSiege(siege, e));
            }
        }
    }

    private static void DireLaPoseSi(int posees, int bit, int siege, int emplacement,
        Refonte.Hermes.CosmeticPieceGabarit[] generees, string moment)
    {
        // The slot's template is passed as is and may be null when a catalogue piece filled the
        // slot.
        if ((posees & bit) != 0)
            OnlineSeatPieces.DireLaPose(siege, emplacement, generees[emplacement], moment);
    }

    // ---------------- leurre de presentation ----------------

    /// <summary>
    /// Le personnage du LEURRE recoit la tenue de son proprietaire, non l'apparence du
    /// siege local : ses extras sont vides puis recopies depuis le proprietaire, et les
    /// pieces portees (catalogue ou generees) sont reposees avec leurs placements.
    /// </summary>
    public static void PoserLaTenueAdditiveDuLeurre(Character leurre, Character proprietaire)
    {
        // Nothing happens without both characters, when they are the same, or when
        // CalculDePosePermis is off.
        if (leurre == null || proprietaire == null || leurre == proprietaire
            || !CosmeticAttach.CalculDePosePermis)
        {
            return;
        }

        try
        {
            leurre.RemoveExtraCosmetics();
            // Only the owner's HatJoint and Faceplate extras are copied, and only when they hold a
            // real hat type.
            PoserLaPieceAdditiveDuProprietaire(leurre, proprietaire, Hat.HatAttachment.HatJoint);
            PoserLaPieceAdditiveDuProprietaire(leurre, proprietaire, Hat.HatAttachment.Faceplate);

            var porteDuProprietaire = proprietaire.GetComponent<CosmeticAttach>();
            // Without the owner's CosmeticAttach, the decoy keeps only the copied extras.
            if (porteDuProprietaire == null)
                return;

            // Un emplacement genere exige le gabarit du proprietaire ; un gabarit perdu
            // devient un emplacement vide.
            string[] emplacements = { "hat", "glasses", "boots" };
            var clesParEmplacement = new string[emplacements.Length];
            var generees = new Refonte.Hermes.CosmeticPieceGabarit[emplacements.Length];
            var placementsParEmplacement = new CosmeticPlacement[emplacements.Length];
            for (int e = 0; e < emplacements.Length; e++)
            {
                var slug = porteDuProprietaire.SlugPose(emplacements[e]);
                // The placement the owner requested is copied for every slot, generated or not.
                placementsParEmplacement[e] = porteDuProprietaire.PlacementDemande(emplacements[e]);
                // A "generee:" slug is replaced by the owner's template with an empty catalogue
                // key. Any other slug is passed through as the catalogue key.
                if (slug.StartsWith("generee:", System.StringComparison.Ordinal))
                {
                    generees[e] = OnlineSeatPieces.GabaritPorte(slug);
                    clesParEmplacement[e] = string.Empty;
                    if (generees[e] == null)
                        Debug.LogWarning("[SOLVEDEXNet] NET_LOADOUT_LEURRE_PIECE_GENEREE_ABSENTE type="
                            + emplacements[e] + " action=emplacement-vide");
                }
                else clesParEmplacement[e] = slug;
            }

            CosmeticAttach.AppliquerLaTenueEtDireLesPiecesGenereesPosees(leurre.gameObject,
                leurre.GetComponent<CosmeticAnchors>(), leurre.GetComponent<CreatureAvatar>(),
                clesParEmplacement[0], clesParEmplacement[1], clesParEmplacement[2],
                generees[0], generees[1], generees[2],
                placementsParEmplacement[0], placementsParEmplacement[1], placementsParEmplacement[2], out _);
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXNet] NET_LOADOUT_LEURRE_PIECES_ECHOUEES raison="
                + exception.GetType().Name + " action=leurre-moins-habille");
        }
    }

    private static void PoserLaPieceAdditiveDuProprietaire(Character leurre, Character proprietaire,
        Hat.HatAttachment attache)
    {
        var source = proprietaire.ExtraCosmetic(attache);
        if (source == null || source.hatType == HatType.None)
            return;
        leurre.AddCosmetic(source.hatType, out _);
    }

    /// <summary>
    /// Au point sur, annule le rejeu differe du siege, prepare les poses de tous les sieges
    /// puis repose les pieces du siege avec ses placements.
    /// </summary>
    public static void ReconcilierLesPiecesAuPointSur(Character instance, int siege, string moment)
    {
        // Only clients with a valid seat and a served loadout reconcile.
        if (instance == null || siege < 0 || NetMode.IsServer) return;
        var loadout = OnlineMatchmadeLoadouts.Get(siege);
        if (!loadout.Servi) return;
        // The pending replay is cancelled first, so a stale callback cannot repose pieces after
        // this pose.
        CosmeticAttach.AnnulerLeRejeuDiffere(CleDuRejeu(siege));
        // Preparation has its own try block, so its failure is logged and the seat is still posed.
        try { PreparerLesPosesDesSieges(); }
        catch (System.Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXNet] NET_LOADOUT_PREPARATION_DES_POSES_ECHOUEE slot=" + siege
                + " raison=" + exception.GetType().Name
                + " action=tenue-du-point-sur-posee");
        }
        try
        {
            PoserLaPiecePipeline(instance, AvecLesPlacementsDuSiege(TenueDe(loadout), siege),
                siege, moment, differerLesCreations: true);
        }
        catch (System.Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXNet] NET_LOADOUT_PIECES_ECHOUEES slot=" + siege
                + " raison=" + exception.GetType().Name
                + " action=siege-moins-habille-manche-conservee");
        }
    }

    /// <summary>
    /// Le placement du siege, ou le placement par defaut sur le serveur ou tant que
    /// l'apparence du siege est absente.
    /// </summary>
    public static CosmeticPlacement PlacementDuSiege(int siege, int emplacement)
    {
        // Negative seats and the server always use the default placement.
        if (siege < 0 || NetMode.IsServer) return CosmeticPlacement.Defaut;
        var apparence = OnlineSeatApparences.Get(siege);
        if (apparence == null) return CosmeticPlacement.Defaut;
        return apparence.Placement(emplacement);
    }

    /// <summary>
    /// La tenue de session avec les placements du siege greffes emplacement par
    /// emplacement.
    /// </summary>
    public static UI2Tenue AvecLesPlacementsDuSiege(UI2Tenue tenue, int siege)
    {
        // Placements are grafted in slot order 0, 1, 2 using SeatAppearanceV27's slot names, each
        // from the matching seat placement.
        var avecChapeau = tenue.AvecPlacementDuSlot(SeatAppearanceV27.NomsDesEmplacements[0],
            PlacementDuSiege(siege, 0));
        avecChapeau = avecChapeau.AvecPlacementDuSlot(SeatAppearanceV27.NomsDesEmplacements[1],
            PlacementDuSiege(siege, 1));
        return avecChapeau.AvecPlacementDuSlot(SeatAppearanceV27.NomsDesEmplacements[2],
            PlacementDuSiege(siege, 2));
    }

    /// <summary>
    /// Le siege d'un personnage est l'identifiant de son joueur, ou -1 hors des
    /// sieges joueurs.
    /// </summary>
    public static int SiegeDe(Character instance)
    {
        var player = instance != null ? instance.actor as Player : null;
        // Only player ids 0 to 5 count as seats. A non-Player actor, id -1 or id 6 gives -1.
        if (player == null || player.playerID < 0 || player.playerID >= 6)
            return -1;
        return player.playerID;
    }

    private static void NommerLesRepliDePose(int siege,
        Refonte.Hermes.CosmeticPieceGabarit[] generees, string moment)
    {
        var apparence = OnlineSeatApparences.Get(siege);
        // Nothing is reported on the server or before the seat's appearance exists.
        if (apparence == null || NetMode.IsServer) return;
        for (int e = 0; e < generees.Length; e++)
            if (generees[e] == null && apparence.Emplacement(e).EstGenere)
                OnlineSeatPieces.DireLeRepliDePose(siege, e, moment);
    }

    private static string Prefixe(string sha)
    {
        if (string.IsNullOrEmpty(sha)) return "(aucun)";
        return sha.Length > 12 ? sha.Substring(0, 12) : sha;
    }

    /// <summary>
    /// Siege affiche en tete des bancs. -1 = departage usuel par le siege local.
    /// </summary>
    public static int SiegePrioritairePourLesBancs = -1;
}
