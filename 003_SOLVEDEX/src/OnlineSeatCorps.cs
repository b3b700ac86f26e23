/*
 * Decides, for each of six match seats, which body a client shows for each player: a generated
 * character known by id and package hash, or a cast from the build's character array. NoterLeSiege
 * records each seat's authoritative cast and freezes the cross-account capability on its first
 * call. PoserAuPointSur resolves the roster through OnlineSeatCorpsPolitique, swaps the player's
 * visual body and then reconciles pieces. OuvrirLeChargement and AttendreLeChargement run a
 * bounded loading window that advances grants and loads per seat until a policy motif closes it.
 * OublierLeMatch resets all of this shared per-seat static state.
 */
using System;
using System.Collections;
using System.Globalization;
using SOLVEDEX;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Replays;
using SOLVEDEX.UI2;
using Refonte.Hermes;
using UnityEngine;

public static class OnlineSeatCorps
{
	public const string Tag = "NET_CORPS_MATCH";

	private const int MaximumSieges = 6;

	/// <summary>
	/// Prefix of pose keys for generated bodies; PoserAuPointSurCore builds keys with the same
	/// literal prefixes and compares them with poses to skip a swap that is already in place.
	/// </summary>
	public const string PoseCorpsGenere = "chr:";

	public const string PoseCast = "cast:";

	/// <summary>
	/// Cast shell recorded per seat by NoterLeSiege; it is passed to RemplacerLeCorpsVisuel
	/// alongside the new body.
	/// </summary>
	private static readonly Character[] castsAutoritaires = new Character[6];

	/// <summary>
	/// A value of -1 means the seat was never noted; PoserAuPointSur ignores such seats and
	/// ResoudreLeRoster fills them with empty entries.
	/// </summary>
	private static readonly int[] indexAutoritaires = InitialiserLesIndex();

	/// <summary>
	/// Key of the body currently placed per seat, such as "cast:3" or "chr:" plus an id; null until
	/// the seat is noted.
	/// </summary>
	private static readonly string[] poses = new string[6];

	/// <summary>
	/// Scratch inputs rebuilt by every ResoudreLeRoster call; other methods read them right after
	/// that call.
	/// </summary>
	private static readonly OnlineSeatCorpsPolitique.Siege[] entrees = new OnlineSeatCorpsPolitique.Siege[6];

	/// <summary>
	/// Filled by OnlineSeatCorpsPolitique.Resoudre for the seats below the count ResoudreLeRoster
	/// returns.
	/// </summary>
	private static readonly OnlineSeatCorpsPolitique.Corps[] sorties = new OnlineSeatCorpsPolitique.Corps[6];

	/// <summary>
	/// Receives cast indexes from ReplisAPrecharger; only the first entries up to its returned
	/// count are read.
	/// </summary>
	private static readonly int[] replisAPrecharger = new int[6];

	/// <summary>
	/// True once the capability values below were captured; until then the capability properties
	/// read live UI state.
	/// </summary>
	private static bool capaciteCroiseeNotee;

	private static bool capaciteCroiseeGelee;

	private static bool capaciteDesPiecesGelee;

	private const float ProductionBorneDeChargementSecondes = 15f;

	/// <summary>
	/// Resolved on first read and kept for the process lifetime; OublierLeMatch does not clear it.
	/// </summary>
	private static float? borneDeChargementResolue;

	private static string chargementRaison = string.Empty;

	private static bool chargementOuvert;

	/// <summary>
	/// Opening time in realtimeSinceStartup seconds, used for both expiry and the logged duration.
	/// </summary>
	private static double chargementOuvertA;

	private static double chargementBorne;

	/// <summary>
	/// Per-seat states from the latest loading pass; FermerLeChargement reads them to log
	/// fallbacks.
	/// </summary>
	private static readonly OnlineSeatChargementPolitique.Etat[] etatsDuChargement = new OnlineSeatChargementPolitique.Etat[6];

	/// <summary>
	/// Marks seats whose load was already launched in this window, so a second miss reports
	/// ManqueADistance instead of relaunching.
	/// </summary>
	private static readonly bool[] fabriqueDemandee = new bool[6];

	/// <summary>
	/// Ticket object per seat while a catalog cast load runs; only the coroutine holding that same
	/// ticket clears it.
	/// </summary>
	private static readonly object[] castsEnChargement = new object[6];

	/// <summary>
	/// Every seat starts at -1, meaning not noted.
	/// </summary>
	private static int[] InitialiserLesIndex()
	{
		int[] array = new int[6];
		for (int i = 0; i < array.Length; i++)
		{
			array[i] = -1;
		}
		return array;
	}

	public static void NoterLeSiege(int siege, int castIndex, Character coquilleDuCast)
	{
		// Out-of-range seats are ignored without any log.
		if (siege >= 0 && siege < 6)
		{
			// Freezing happens before storing, so the capability is captured when the first seat
			// of the match is noted, and later UI toggles have no effect until OublierLeMatch.
			GelerLaCapaciteCroisee();
			castsAutoritaires[siege] = coquilleDuCast;
			indexAutoritaires[siege] = castIndex;
			// The pose starts as the cast itself; if the roster later resolves that seat to the
			// same cast (castIndex 2 gives "cast:2" both times), PoserAuPointSurCore skips the
			// swap.
			poses[siege] = "cast:" + castIndex;
		}
	}

	public static void OublierLeMatch(string raison)
	{
		OublierLeMatchCore(raison, garderLesPiecesPrechargees: false);
	}

	public static void OublierLeMatchAuRosterNeuf(string raison)
	{
		OublierLeMatchCore(raison, garderLesPiecesPrechargees: true);
	}

	/// <summary>
	/// Clears seats, capability freeze, the loading flag and all loading buffers, then delegates
	/// piece cleanup to OnlineSeatPieces.
	/// </summary>
	private static void OublierLeMatchCore(string raison, bool garderLesPiecesPrechargees)
	{
		for (int i = 0; i < 6; i++)
		{
			castsAutoritaires[i] = null;
			indexAutoritaires[i] = -1;
			poses[i] = null;
		}
		capaciteCroiseeNotee = false;
		capaciteCroiseeGelee = false;
		capaciteDesPiecesGelee = false;
		chargementOuvert = false;
		Array.Clear(fabriqueDemandee, 0, fabriqueDemandee.Length);
		Array.Clear(castsEnChargement, 0, castsEnChargement.Length);
		Array.Clear(etatsDuChargement, 0, etatsDuChargement.Length);
		// The capability flags were just cleared, so CapaciteCroiseeDesPiecesDuMatch here reads
		// the live UI value rather than the frozen one.
		if (garderLesPiecesPrechargees)
		{
			OnlineSeatPieces.OublierLeMatchSaufLesPiecesAnnoncees(raison, MonSiege(), CapaciteCroiseeDesPiecesDuMatch);
		}
		else
		{
			OnlineSeatPieces.OublierLeMatch(raison);
		}
		Debug.Log("[SOLVEDEXNet] NET_CORPS_MATCH_OUBLIE raison=" + (raison ?? "(aucune)"));
	}

	/// <summary>
	/// Live UI value before the first noted seat, frozen value afterwards.
	/// </summary>
	public static bool CapaciteCroiseeDuMatch
	{
		get
		{
			if (!capaciteCroiseeNotee)
			{
				return UI2PaquetsDePersonnage.Ouvert;
			}
			return capaciteCroiseeGelee;
		}
	}

	/// <summary>
	/// Returns whether the freeze happened, not the frozen value.
	/// </summary>
	public static bool CapaciteCroiseeGelee => capaciteCroiseeNotee;

	public static bool CapaciteCroiseeDesPiecesDuMatch
	{
		get
		{
			if (!capaciteCroiseeNotee)
			{
				return UI2PaquetsDeCosmetique.OuvertPourAutrui;
			}
			return capaciteDesPiecesGelee;
		}
	}

	private static void GelerLaCapaciteCroisee()
	{
		if (!capaciteCroiseeNotee)
		{
			capaciteCroiseeNotee = true;
			capaciteCroiseeGelee = UI2PaquetsDePersonnage.Ouvert;
			capaciteDesPiecesGelee = UI2PaquetsDeCosmetique.OuvertPourAutrui;
			Debug.Log("[SOLVEDEXNet] NET_CORPS_MATCH_CAPACITE_GELEE valeur=" + (capaciteCroiseeGelee ? "ouverte" : "fermee") + " pieces=" + (capaciteDesPiecesGelee ? "ouverte" : "fermee") + " capacitePieces=cross_account_cosmetic_packages portee=ce-match effet-d-une-bascule=match-suivant");
		}
	}

	public static Character CastAutoritaireDe(int siege)
	{
		if (siege < 0 || siege >= 6)
		{
			return null;
		}
		return castsAutoritaires[siege];
	}

	public static string PoseDe(int siege)
	{
		if (siege < 0 || siege >= 6 || poses[siege] == null)
		{
			return string.Empty;
		}
		return poses[siege];
	}

	/// <summary>
	/// A body is posable only if the loadout carries a generated character, another seat's body
	/// passes the cross-account or migrated-cast gate, the grant matches the package hash, and a
	/// resident template exists.
	/// </summary>
	public static bool CorpsPosable(MatchmadeSeatLoadoutV26 loadout, bool estMonSiege)
	{
		if (!loadout.HasGeneratedCharacter)
		{
			return false;
		}
		MatchmadeSeatLoadoutV26 matchmadeSeatLoadoutV = loadout.Normalise();
		if (!estMonSiege && !CapaciteCroiseeDuMatch && AdresseDuCastMigre(matchmadeSeatLoadoutV.CharacterId) == null)
		{
			return false;
		}
		if (!LeGrantPorteCetteEmpreinte(matchmadeSeatLoadoutV.CharacterId, matchmadeSeatLoadoutV.PackageSha256))
		{
			return false;
		}
		return GabaritResident(matchmadeSeatLoadoutV.CharacterId, matchmadeSeatLoadoutV.PackageSha256) != null;
	}

	/// <summary>
	/// Migrated casts skip the hash check; otherwise the ready hash must equal the loadout hash,
	/// ignoring case.
	/// </summary>
	private static bool LeGrantPorteCetteEmpreinte(string characterId, string packageSha256)
	{
		if (AdresseDuCastMigre(characterId) != null)
		{
			return true;
		}
		if (string.IsNullOrEmpty(characterId) || string.IsNullOrEmpty(packageSha256))
		{
			return false;
		}
		return string.Equals(UI2PaquetsDePersonnage.ShaPret(characterId), packageSha256, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Migrated casts come from the creature catalog cache; runtime characters need a factory
	/// fingerprint equal to the hash and a template reporting Ok, otherwise null.
	/// </summary>
	public static Character GabaritResident(string characterId, string packageSha256)
	{
		string text = AdresseDuCastMigre(characterId);
		if (text != null)
		{
			return UI2CreatureCatalog.EnCache(text);
		}
		if (string.IsNullOrEmpty(characterId) || string.IsNullOrEmpty(packageSha256))
		{
			return null;
		}
		string text2 = UI2PersonnagesRuntime.AdressePour(characterId);
		if (!string.Equals(UI2PersonnagesRuntime.EmpreinteDeFabrication(text2), packageSha256, StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}
		HermesRuntimeCharacterFactory.Gabarit gabarit = UI2PersonnagesRuntime.GabaritResident(text2);
		if (gabarit == null || !gabarit.Ok)
		{
			return null;
		}
		return gabarit.Character;
	}

	/// <summary>
	/// Non-null only when the identifier is a valid slug and the catalog holds a non-empty address
	/// for it.
	/// </summary>
	private static string AdresseDuCastMigre(string identifiant)
	{
		if (!SolvedexRosterDeBaseUnity.TrySlug(identifiant, out var valeur))
		{
			return null;
		}
		string text = UI2CreatureCatalog.Adresse(identifiant);
		if (!string.IsNullOrEmpty(text))
		{
			return text;
		}
		return null;
	}

	/// <summary>
	/// Logging only; it changes no state, and loadouts without a generated character produce no
	/// output.
	/// </summary>
	public static void AnnoncerLeCorps(MatchmadeSeatLoadoutV26 loadout)
	{
		if (loadout.HasGeneratedCharacter)
		{
			MatchmadeSeatLoadoutV26 matchmadeSeatLoadoutV = loadout.Normalise();
			bool flag = LeGrantPorteCetteEmpreinte(matchmadeSeatLoadoutV.CharacterId, matchmadeSeatLoadoutV.PackageSha256);
			bool flag2 = flag && GabaritResident(matchmadeSeatLoadoutV.CharacterId, matchmadeSeatLoadoutV.PackageSha256) != null;
			Debug.Log("[SOLVEDEXNet] NET_CORPS_MATCH_ANNONCE id=" + matchmadeSeatLoadoutV.CharacterId + " sha=" + OnlineSeatCorpsPolitique.Abrege(matchmadeSeatLoadoutV.PackageSha256) + " capaciteCroisee=" + (CapaciteCroiseeDuMatch ? "ouverte" : "fermee") + " portee=" + (CapaciteCroiseeGelee ? "gelee-ce-match" : "vive-hors-match") + " grant=" + (flag ? "porte-cette-empreinte" : "absent-ou-empreinte-differente") + " gabarit=" + (flag2 ? "resident" : "a-fabriquer") + " pose=debut-de-manche-ou-respawn");
		}
	}

	/// <summary>
	/// Acts only on playable-online clients, for seats that NoterLeSiege recorded.
	/// </summary>
	public static void PoserAuPointSur(Player joueur, string raison)
	{
		if (joueur == null || !NetMode.PlayableOnline || NetMode.IsServer)
		{
			return;
		}
		int playerID = joueur.playerID;
		if (playerID < 0 || playerID >= 6 || indexAutoritaires[playerID] < 0)
		{
			return;
		}
		// The two try blocks are separate so a failed body swap still lets pieces advance; each
		// failure keeps the previous body or pieces and only logs.
		try
		{
			PoserAuPointSurCore(joueur, playerID, raison);
		}
		catch (Exception ex)
		{
			Debug.LogWarning("[SOLVEDEXNet] NET_CORPS_MATCH_POSE_ECHOUEE slot=" + playerID + " raison=" + raison + " erreur=" + ex.GetType().Name + " action=corps-precedent-conserve-manche-conservee");
		}
		try
		{
			OnlineSeatPieces.Avancer(MonSiege(), CapaciteCroiseeDesPiecesDuMatch);
			OnlineSeatTenue.ReconcilierLesPiecesAuPointSur(joueur.character, playerID, raison);
		}
		catch (Exception ex2)
		{
			Debug.LogWarning("[SOLVEDEXNet] NET_PIECES_MATCH_POSE_ECHOUEE slot=" + playerID + " raison=" + raison + " erreur=" + ex2.GetType().Name + " action=pieces-precedentes-conservees-manche-conservee");
		}
	}

	private static void PoserAuPointSurCore(Player joueur, int siege, string raison)
	{
		// Seats at or beyond the resolved count have no policy output and are left untouched.
		int num = ResoudreLeRoster();
		if (siege >= num)
		{
			return;
		}
		OnlineSeatCorpsPolitique.Corps corps = sorties[siege];
		string text = (corps.corpsGenere ? ("chr:" + corps.characterId) : ("cast:" + corps.castVisible));
		// Same key as the current pose: no swap, but a missing load may still be requested.
		if (string.Equals(text, poses[siege], StringComparison.Ordinal))
		{
			DemanderCeQuiManque(siege, num);
			return;
		}
		// A generated body uses the template matching the seat's announced hash; a cast uses its
		// shell from the build.
		Character character = (corps.corpsGenere ? GabaritResident(corps.characterId, entrees[siege].packageSha256) : CoquilleDuCast(corps.castVisible));
		if (character == null)
		{
			Debug.LogWarning("[SOLVEDEXNet] NET_CORPS_MATCH_GABARIT_ABSENT slot=" + siege + " voulue=" + text + " conserve=" + PoseDe(siege) + " cause=" + (corps.corpsGenere ? "gabarit-runtime-non-resident" : "coquille-de-cast-non-residente") + " raison=" + raison);
			DemanderCeQuiManque(siege, num);
			return;
		}
		// The seat marker is placed only on runtime generated bodies, not on migrated casts.
		if (corps.corpsGenere && AdresseDuCastMigre(corps.characterId) == null)
		{
			HermesCorpsDeSiegeMarqueur.Poser(character.gameObject, corps.characterId, character);
		}
		if (!joueur.RemplacerLeCorpsVisuel(character, castsAutoritaires[siege], raison))
		{
			DemanderCeQuiManque(siege, num);
			return;
		}
		// The pose is updated only after a successful swap, so a failed or missing body is retried
		// on the next call.
		poses[siege] = text;
		OnlineSeatTenue.AppliquerAuSiege(joueur.character, OnlineMatchmadeLoadouts.Get(siege));
		Debug.Log("[SOLVEDEXNet] NET_CORPS_MATCH_POSE slot=" + siege + " " + OnlineSeatCorpsPolitique.Ligne(siege, entrees[siege], corps) + " moment=" + raison);
		DemanderCeQuiManque(siege, num);
	}

	/// <summary>
	/// The count is the highest noted seat plus one; with seats 0 and 3 noted it is 4, and seats 1
	/// and 2 get empty entries with castAutoritaire -1.
	/// </summary>
	private static int ResoudreLeRoster()
	{
		int num = 0;
		int siege = MonSiege();
		for (int i = 0; i < 6; i++)
		{
			if (indexAutoritaires[i] < 0)
			{
				entrees[i] = default(OnlineSeatCorpsPolitique.Siege);
				entrees[i].characterId = string.Empty;
				entrees[i].packageSha256 = string.Empty;
				entrees[i].castAutoritaire = -1;
				continue;
			}
			MatchmadeSeatLoadoutV26 loadout = OnlineMatchmadeLoadouts.Get(i);
			entrees[i] = OnlineSeatCorpsPolitique.Depuis(loadout, indexAutoritaires[i], CorpsPosable(loadout, i == siege));
			num = i + 1;
		}
		OnlineSeatCorpsPolitique.Resoudre(entrees, num, CompteDesCasts(), sorties);
		return num;
	}

	/// <summary>
	/// Applies the same gates as AvancerLeSiege but records no state: it requests a missing grant,
	/// or starts a load when none is running for the seat.
	/// </summary>
	private static void DemanderCeQuiManque(int siege, int nombre)
	{
		if (siege < 0 || siege >= nombre)
		{
			return;
		}
		OnlineSeatCorpsPolitique.Siege siege2 = entrees[siege];
		if (!siege2.corpsAnnonce || siege2.corpsPosable)
		{
			return;
		}
		if (!(siege == MonSiege()) && !CapaciteCroiseeDuMatch && AdresseDuCastMigre(siege2.characterId) == null)
		{
			return;
		}
		if (!LeGrantPorteCetteEmpreinte(siege2.characterId, siege2.packageSha256))
		{
			UI2PaquetsDePersonnage.Acquerir(OnlineSeatTenue.ApparenceDe(OnlineMatchmadeLoadouts.Get(siege)).personnage);
			return;
		}
		string text = AdresseDuCastMigre(siege2.characterId) ?? UI2PersonnagesRuntime.AdressePour(siege2.characterId);
		if (castsEnChargement[siege] == null && !UI2PersonnagesRuntime.EnRoute(text))
		{
			LancerLaFabrique(text, siege);
		}
	}

	private static bool LancerLaFabrique(string adresse, int siege)
	{
		// Runtime addresses load through UI2PersonnagesRuntime, untracked here; any other address
		// is a catalog cast tracked by a ticket in castsEnChargement.
		bool num = UI2PersonnagesRuntime.EstUneAdresseRuntime(adresse);
		object obj = null;
		if (!num)
		{
			// A running catalog load for this seat counts as launched.
			if (castsEnChargement[siege] != null)
			{
				return true;
			}
			obj = new object();
			castsEnChargement[siege] = obj;
		}
		IEnumerator enumerator = (num ? UI2PersonnagesRuntime.Charger(adresse, null) : ChargerLeCast(adresse, siege, obj));
		bool flag = false;
		try
		{
			if (!Singleton<GameManager>.InstanceExists)
			{
				return false;
			}
			Singleton<GameManager>.Instance.StartCoroutine(enumerator);
			flag = true;
			return true;
		}
		finally
		{
			// If the coroutine never started, for example without a GameManager, the ticket is
			// released so a later attempt can retry.
			if (!flag && obj != null && castsEnChargement[siege] == obj)
			{
				castsEnChargement[siege] = null;
			}
		}
	}

	/// <summary>
	/// Drives the catalog enumerator by hand so that the finally block releases the ticket whether
	/// enumeration ends normally or is disposed.
	/// </summary>
	private static IEnumerator ChargerLeCast(string adresse, int siege, object ticket)
	{
		IEnumerator chargement = UI2CreatureCatalog.Charger(adresse, null);
		try
		{
			while (chargement.MoveNext())
			{
				yield return chargement.Current;
			}
		}
		finally
		{
			(chargement as IDisposable)?.Dispose();
			// The ticket comparison keeps a newer load's ticket intact, for instance after
			// OublierLeMatch cleared the array and a new load began.
			if (castsEnChargement[siege] == ticket)
			{
				castsEnChargement[siege] = null;
			}
		}
	}

	private static float BorneDeChargementDemandeeSecondes
	{
		get
		{
			if (!borneDeChargementResolue.HasValue)
			{
				// Read once through OnlineBenchLevers with a 15-second default.
				borneDeChargementResolue = OnlineBenchLevers.ResolveSeconds("SOLVEDEX_BENCH_CHARGEMENT_CORPS_S", 15f, "OnlineSeatCorps");
			}
			return borneDeChargementResolue.Value;
		}
	}

	public static bool ChargementOuvert => chargementOuvert;

	public static bool OuvrirLeChargement(string raison, double fenetreServeurSecondes)
	{
		if (!NetMode.PlayableOnline || NetMode.IsServer)
		{
			return false;
		}
		return OuvrirLeChargementCore(raison, fenetreServeurSecondes);
	}

	/// <summary>
	/// Resets per-window markers and runs one pass immediately; if that pass throws, the window
	/// closes with the partial states and false is returned.
	/// </summary>
	private static bool OuvrirLeChargementCore(string raison, double fenetreServeurSecondes)
	{
		double num = Maintenant();
		chargementOuvert = true;
		chargementOuvertA = num;
		chargementRaison = raison ?? "(aucune)";
		// The effective bound combines the requested bound with the server's window through the
		// policy.
		chargementBorne = OnlineSeatChargementPolitique.BorneEffectiveSecondes(BorneDeChargementDemandeeSecondes, fenetreServeurSecondes);
		Array.Clear(fabriqueDemandee, 0, fabriqueDemandee.Length);
		Array.Clear(etatsDuChargement, 0, etatsDuChargement.Length);
		OnlineSeatChargementPolitique.Bilan bilan;
		try
		{
			bilan = FaireAvancerLeChargement();
		}
		catch (Exception ex)
		{
			FermerLeChargement("erreur-" + ex.GetType().Name, OnlineSeatChargementPolitique.Evaluer(etatsDuChargement, 6), num);
			return false;
		}
		Debug.Log("[SOLVEDEXNet] NET_CORPS_MATCH_CHARGEMENT_OUVERT raison=" + chargementRaison + " attendus=" + bilan.attendus + " prets=" + bilan.prets + " enVol=" + bilan.enVol + " replis=" + bilan.replis + " borne=" + Secondes(chargementBorne) + "s fenetreServeur=" + Secondes(fenetreServeurSecondes) + "s fenetre=transition-de-niveau accuse=apres-la-phase vivacite=pompe-runtime");
		return true;
	}

	/// <summary>
	/// Runs one pass per yield until a motif or an abandon closes the window; it also stops once
	/// anything else clears chargementOuvert, such as OublierLeMatch.
	/// </summary>
	public static IEnumerator AttendreLeChargement(Func<bool> abandonner)
	{
		while (chargementOuvert)
		{
			double num = Maintenant();
			bool num2;
			try
			{
				num2 = abandonner != null && abandonner();
			}
			catch (Exception)
			{
				// A throwing abandon predicate is treated as an abandon.
				num2 = true;
			}
			if (num2)
			{
				FermerLeChargement("abandon", OnlineSeatChargementPolitique.Evaluer(etatsDuChargement, 6), num);
				yield break;
			}
			OnlineSeatChargementPolitique.Bilan bilan = default(OnlineSeatChargementPolitique.Bilan);
			string text = null;
			try
			{
				bilan = FaireAvancerLeChargement();
			}
			catch (Exception ex)
			{
				text = ex.GetType().Name;
			}
			if (text != null)
			{
				FermerLeChargement("erreur-" + text, OnlineSeatChargementPolitique.Evaluer(etatsDuChargement, 6), num);
				yield break;
			}
			bool expire = OnlineSeatChargementPolitique.Expiree(chargementOuvertA, num, chargementBorne);
			string text2 = OnlineSeatChargementPolitique.Motif(bilan, expire);
			// An empty motif means keep waiting; any other text closes the window with this pass's
			// totals.
			if (text2.Length > 0)
			{
				FermerLeChargement(text2, bilan, num);
				yield break;
			}
			yield return null;
		}
	}

	/// <summary>
	/// Seats at or beyond the roster count report SansDonnee; piece totals from OnlineSeatPieces
	/// are added to the body totals.
	/// </summary>
	private static OnlineSeatChargementPolitique.Bilan FaireAvancerLeChargement()
	{
		int num = ResoudreLeRoster();
		int siege = MonSiege();
		for (int i = 0; i < 6; i++)
		{
			etatsDuChargement[i] = ((i >= num) ? OnlineSeatChargementPolitique.Etat.SansDonnee : AvancerLeSiege(i, i == siege));
		}
		OnlineSeatChargementPolitique.Bilan bilan = OnlineSeatChargementPolitique.Evaluer(etatsDuChargement, num);
		OnlineSeatChargementPolitique.Bilan bilan2 = OnlineSeatPieces.Avancer(siege, CapaciteCroiseeDesPiecesDuMatch);
		bilan.attendus += bilan2.attendus;
		bilan.prets += bilan2.prets;
		bilan.enVol += bilan2.enVol;
		bilan.replis += bilan2.replis;
		return bilan;
	}

	/// <summary>
	/// Checks run in order: not announced, already posable, foreign-seat gate, grant, resident
	/// template, load in flight, load already requested, then launch.
	/// </summary>
	private static OnlineSeatChargementPolitique.Etat AvancerLeSiege(int siege, bool estMonSiege)
	{
		OnlineSeatCorpsPolitique.Siege siege2 = entrees[siege];
		if (!siege2.corpsAnnonce)
		{
			return OnlineSeatChargementPolitique.Etat.SansDonnee;
		}
		if (siege2.corpsPosable)
		{
			return OnlineSeatChargementPolitique.Etat.Pret;
		}
		if (!estMonSiege && !CapaciteCroiseeDuMatch && AdresseDuCastMigre(siege2.characterId) == null)
		{
			return OnlineSeatChargementPolitique.Etat.SansDonnee;
		}
		if (!LeGrantPorteCetteEmpreinte(siege2.characterId, siege2.packageSha256))
		{
			UI2PaquetsDePersonnage.Acquerir(OnlineSeatTenue.ApparenceDe(OnlineMatchmadeLoadouts.Get(siege)).personnage);
			// The grant is checked again right after the acquisition request before its progress
			// state is consulted.
			if (!LeGrantPorteCetteEmpreinte(siege2.characterId, siege2.packageSha256))
			{
				switch (UI2PaquetsDePersonnage.EtatDe(siege2.characterId))
				{
				case UI2PaquetsDePersonnage.Etat.EnCours:
					return OnlineSeatChargementPolitique.Etat.GrantEnCours;
				case UI2PaquetsDePersonnage.Etat.Refuse:
					// A temporary refusal maps to GrantDestocke and a lasting one to RefusDuGrant;
					// any other grant state also counts as a refusal.
					if (!UI2PaquetsDePersonnage.EstUnRefusTemporaire(siege2.characterId))
					{
						return OnlineSeatChargementPolitique.Etat.RefusDuGrant;
					}
					return OnlineSeatChargementPolitique.Etat.GrantDestocke;
				default:
					return OnlineSeatChargementPolitique.Etat.RefusDuGrant;
				}
			}
		}
		if (GabaritResident(siege2.characterId, siege2.packageSha256) != null)
		{
			return OnlineSeatChargementPolitique.Etat.Pret;
		}
		string text = AdresseDuCastMigre(siege2.characterId) ?? UI2PersonnagesRuntime.AdressePour(siege2.characterId);
		if (castsEnChargement[siege] != null || UI2PersonnagesRuntime.EnRoute(text))
		{
			return OnlineSeatChargementPolitique.Etat.EnVol;
		}
		// A seat whose launch already happened in this window and that is neither resident nor in
		// flight is reported as a remote miss.
		if (fabriqueDemandee[siege])
		{
			return OnlineSeatChargementPolitique.Etat.ManqueADistance;
		}
		fabriqueDemandee[siege] = true;
		if (!LancerLaFabrique(text, siege))
		{
			return OnlineSeatChargementPolitique.Etat.ManqueADistance;
		}
		return OnlineSeatChargementPolitique.Etat.EnVol;
	}

	private static void FermerLeChargement(string motif, OnlineSeatChargementPolitique.Bilan bilan, double maintenant)
	{
		chargementOuvert = false;
		// Duration in milliseconds since opening; NaN is logged as "?".
		double num = (maintenant - chargementOuvertA) * 1000.0;
		Debug.Log("[SOLVEDEXNet] NET_CORPS_MATCH_CHARGEMENT_FERME motif=" + motif + " attendus=" + bilan.attendus + " prets=" + bilan.prets + " enVol=" + bilan.enVol + " replis=" + bilan.replis + " dureeMs=" + (double.IsNaN(num) ? "?" : num.ToString("0", CultureInfo.InvariantCulture)) + " borne=" + Secondes(chargementBorne) + "s accuse=rendu");
		for (int i = 0; i < 6; i++)
		{
			OnlineSeatChargementPolitique.Etat etat = etatsDuChargement[i];
			// Every seat that is neither without data nor ready is logged as falling back to its
			// cast, with the refusal reason added for grant refusals.
			if (etat != OnlineSeatChargementPolitique.Etat.SansDonnee && etat != OnlineSeatChargementPolitique.Etat.Pret)
			{
				Debug.Log("[SOLVEDEXNet] NET_CORPS_MATCH_CHARGEMENT_REPLI slot=" + i + " corps=" + OnlineSeatCorpsPolitique.Abrege(entrees[i].characterId) + " cause=" + OnlineSeatChargementPolitique.Cause(etat) + " motif=" + motif + " consequence=cast-du-siege-a-la-manche-1 reparation=" + OnlineSeatChargementPolitique.Reparation(etat) + ((etat == OnlineSeatChargementPolitique.Etat.RefusDuGrant || etat == OnlineSeatChargementPolitique.Etat.GrantDestocke) ? " raison=" + UI2PaquetsDePersonnage.RaisonDuRefus(entrees[i].characterId) : string.Empty));
			}
		}
		OnlineSeatPieces.JournaliserLesReplis(motif);
	}

	private static double Maintenant()
	{
		// Real time since startup, so expiry is unaffected by the game's time scale.
		return Time.realtimeSinceStartupAsDouble;
	}

	private static string Secondes(double secondes)
	{
		if (!double.IsNaN(secondes))
		{
			return secondes.ToString("0.0", CultureInfo.InvariantCulture);
		}
		return "?";
	}

	/// <summary>
	/// -1 without a runtime instance, which matches no seat index.
	/// </summary>
	private static int MonSiege()
	{
		PlayableOnlineRuntime instance = PlayableOnlineRuntime.Instance;
		if (!(instance != null))
		{
			return -1;
		}
		return instance.LocalSlot;
	}

	private static int CompteDesCasts()
	{
		if (!Singleton<GameManager>.InstanceExists)
		{
			return 0;
		}
		Character[] characters = Singleton<GameManager>.Instance.characters;
		if (characters == null)
		{
			return 0;
		}
		return characters.Length;
	}

	/// <summary>
	/// Stub shells are rejected like missing ones, so the caller keeps the current body.
	/// </summary>
	private static Character CoquilleDuCast(int castIndex)
	{
		Character[] array = CastsDuBuild();
		if (array == null || castIndex < 0 || castIndex >= array.Length || array[castIndex] == null)
		{
			return null;
		}
		Character character = array[castIndex];
		if (HermesCastShells.IsStub(character))
		{
			return null;
		}
		return character;
	}

	private static Character[] CastsDuBuild()
	{
		if (!Singleton<GameManager>.InstanceExists)
		{
			return null;
		}
		return Singleton<GameManager>.Instance.characters;
	}

	/// <summary>
	/// Counts fallback casts that were stubs and resolved to a non-null shell; on an exception it
	/// logs and returns the partial count.
	/// </summary>
	public static int PrechargerLesReplis(string raison)
	{
		if (!NetMode.PlayableOnline || NetMode.IsServer)
		{
			return 0;
		}
		Character[] array = CastsDuBuild();
		if (array == null)
		{
			return 0;
		}
		int num = 0;
		try
		{
			int bilans = ResoudreLeRoster();
			int num2 = OnlineSeatCorpsPolitique.ReplisAPrecharger(sorties, bilans, indexAutoritaires, array.Length, replisAPrecharger);
			for (int i = 0; i < num2; i++)
			{
				int num3 = replisAPrecharger[i];
				if (!(array[num3] == null) && HermesCastShells.IsStub(array[num3]) && HermesCastShells.Resolve(num3) != null)
				{
					num++;
				}
			}
		}
		catch (Exception ex)
		{
			Debug.LogWarning("[SOLVEDEXNet] NET_CORPS_MATCH_PRECHARGE_ECHOUEE raison=" + raison + " erreur=" + ex.GetType().Name);
			return num;
		}
		Debug.Log("[SOLVEDEXNet] NET_CORPS_MATCH_PRECHARGE raison=" + raison + " replisCharges=" + num + " moment=roster-note consequence=aucun-chargement-synchrone-au-bord-de-manche");
		return num;
	}
}
