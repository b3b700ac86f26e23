/*
 * Computes a loading progress bar, resolves which proposition images and card states to show,
 * downloads and caches those images, and sizes a pseudonym to fit its slot. The bar splits 0..1
 * into phase slices weighted by unit counts; measured progress via Avancer and a time-based
 * exponential estimate during the hydration phase both only move forward, and the bar shows
 * whichever is ahead. The proposition helpers read a dossier's snapshot to find candidates and
 * their views. Those views feed the image loader, which shares a per-target cache and uses a
 * generation counter so Vider can cancel pending loads. The pseudonym fitter steps the font size
 * down, trying one line, then two lines split at a natural break, then falling back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace SOLVEDEX.UI2
{
	/// <summary>
	/// Each phase owns a slice of 0..1 proportional to its units; if UI2EtatsDeDomaine.Tous held 4
	/// names, the total would be 1+3+4+6 = 14 and Hydratation would span 4/14 to 8/14.
	/// </summary>
	public sealed class UI2ProgressionDeChargement
	{
		public enum EtapeDActivation
		{
			SceneActivee,
			PartieConfiguree,
			InterfaceInitialisee
		}

		public enum Phase
		{
			ChargementDeLaScene,
			Activation,
			Hydratation,
			Creatures
		}

		/// <summary>
		/// FractionDepuisUnity treats this value as complete: a reported 0.45 maps to 0.5 and
		/// anything at or above 0.9 maps to 1.
		/// </summary>
		public const float PlafondDeUnity = 0.9f;
		public const int UnitesDesCreatures = 6;
		/// <summary>
		/// Only this phase advances with elapsed time, through EcoulerLeTemps.
		/// </summary>
		public const Phase PhaseEstimee = Phase.Hydratation;
		public const float TauDePremierBoot = 2f;

		/// <summary>
		/// Shared instance, built lazily by DuBoot and dropped by ReinitialiserLeBoot.
		/// </summary>
		private static UI2ProgressionDeChargement duBoot;
		private readonly float tau;
		/// <summary>
		/// mesure and estimation only ever increase; Valeur reports the larger of the two.
		/// </summary>
		private float mesure;
		private float estimation;
		private float secondesDeLaPhaseEstimee;
		private bool terminee;
		private Phase phaseCourante;

		public static int UnitesDeLaPhase(Phase phase)
		{
			switch (phase)
			{
				case Phase.Activation:
					// Activation weighs one unit per activation step, so 3 with the current enum.
					return Mathf.Max(1, Enum.GetValues(typeof(EtapeDActivation)).Length);
				case Phase.Hydratation:
					// One unit per domain name; Max keeps an empty list from collapsing the slice
					// to zero width.
					return Mathf.Max(1, UI2EtatsDeDomaine.Tous.Length);
				case Phase.Creatures:
					return UnitesDesCreatures;
				default:
					return 1;
			}
		}

		public static int UnitesTotales
		{
			get
			{
				int total = 0;
				Array phases = Enum.GetValues(typeof(Phase));
				for (int i = 0; i < phases.Length; i++)
					total += UnitesDeLaPhase((Phase)phases.GetValue(i));
				// Max(1) keeps the bound divisions below from dividing by zero.
				return Mathf.Max(1, total);
			}
		}

		public static float BorneBasse(Phase phase)
		{
			// Sum of the units of all earlier phases: with 4 domain names, Hydratation starts at
			// (1+3)/14 ≈ 0.286.
			return (float)Cumul((int)phase) / UnitesTotales;
		}

		public static float BorneHaute(Phase phase)
		{
			// Includes the phase's own units, so slices tile 0..1 with no gaps and Creatures ends
			// exactly at 1.
			return (float)Cumul((int)phase + 1) / UnitesTotales;
		}

		private static int Cumul(int phasesExclues)
		{
			int total = 0;
			Array phases = Enum.GetValues(typeof(Phase));
			// Relies on Phase values running 0..n-1 in declaration order, so a phase's integer
			// value equals the number of phases before it.
			for (int i = 0; i < phases.Length && i < phasesExclues; i++)
				total += UnitesDeLaPhase((Phase)phases.GetValue(i));
			return total;
		}

		public static float TauMinimal
		{
			get
			{
				// Hydration slice width divided by 0.8; with a 4/14 slice this gives about 0.357
				// seconds.
				return (BorneHaute(Phase.Hydratation) - BorneBasse(Phase.Hydratation)) / Mathf.Max(0.01f, 0.8f);
			}
		}

		public static float PlafondDeLEstimation
		{
			get
			{
				// l'estimation reste sous la fin de la phase : l'achevement
				// n'est atteint que par une mesure
				return BorneHaute(Phase.Hydratation) - 0.013333334f;
			}
		}

		public static float TauValide(float secondesDuBootPrecedent)
		{
			// NaN, infinite, zero and negative durations fall back to the first-boot value; either
			// way the result is never below TauMinimal.
			if (float.IsNaN(secondesDuBootPrecedent) || float.IsInfinity(secondesDuBootPrecedent)
				|| secondesDuBootPrecedent <= 0f)
				return Mathf.Max(TauMinimal, TauDePremierBoot);
			return Mathf.Max(TauMinimal, secondesDuBootPrecedent);
		}

		public static float Estimation(float secondes, float tau)
		{
			float bas = BorneBasse(Phase.Hydratation);
			float haut = BorneHaute(Phase.Hydratation);
			if (float.IsNaN(secondes) || secondes <= 0f)
				return bas;
			// Exponential approach: after one tau, ecoule = 1 - e^-1 ≈ 0.632; with a 2 s tau and 2
			// s elapsed on a 4/14..8/14 slice, the result is ≈ 0.286 + 0.632 × 0.286 ≈ 0.466.
			float ecoule = 1f - Mathf.Exp(-secondes / TauValide(tau));
			return Mathf.Min(PlafondDeLEstimation, bas + (haut - bas) * Mathf.Clamp01(ecoule));
		}

		public static float FractionDHydratation()
		{
			string[] nomsDePerimetre = UI2EtatsDeDomaine.Tous;
			// A null or empty name list counts as fully hydrated.
			if (nomsDePerimetre == null || nomsDePerimetre.Length == 0)
				return 1f;
			int resolus = 0;
			for (int i = 0; i < nomsDePerimetre.Length; i++)
			{
				UI2EtatsDeDomaine.Etat etat = UI2EtatsDeDomaine.EtatDu(nomsDePerimetre[i]);
				// Both a served domain and an unavailable one count as resolved; any other state
				// is still pending.
				if (etat == UI2EtatsDeDomaine.Etat.Servi || etat == UI2EtatsDeDomaine.Etat.Indisponible)
					resolus++;
			}
			return (float)resolus / nomsDePerimetre.Length;
		}

		// le tau vient de la calibration lue sur le disque
		public static UI2ProgressionDeChargement DuBoot
		{
			get
			{
				// The constructor passes whatever Lire returns through TauValide, so a bad
				// calibration still yields a usable tau.
				if (duBoot == null)
					duBoot = new UI2ProgressionDeChargement(UI2CalibrationDeChargement.Lire(UI2CalibrationDeChargement.CheminCourant));
				return duBoot;
			}
		}

		public static UI2ProgressionDeChargement ReinitialiserLeBoot()
		{
			// Clearing first forces the next access to re-read the calibration from disk.
			duBoot = null;
			return DuBoot;
		}

		public UI2ProgressionDeChargement() : this(TauDePremierBoot)
		{
		}

		public UI2ProgressionDeChargement(float tauSecondes)
		{
			tau = TauValide(tauSecondes);
		}

		public float Tau { get { return tau; } }

		public float Valeur { get { return Mathf.Max(mesure, estimation); } }

		public float ValeurMesuree { get { return mesure; } }

		public float ValeurEstimee { get { return estimation; } }

		public float SecondesDeLaPhaseEstimee { get { return secondesDeLaPhaseEstimee; } }

		public bool PhaseEstimeeEstOuverte
		{
			// Estimation stops once Avancer has moved past Hydratation or Terminer has run.
			get { return phaseCourante == PhaseEstimee && !terminee; }
		}

		public Phase PhaseCourante { get { return phaseCourante; } }

		public bool EstTerminee { get { return terminee; } }

		public static float FractionDeLEtape(EtapeDActivation etape)
		{
			int total = Enum.GetValues(typeof(EtapeDActivation)).Length;
			if (total <= 0)
				return 1f;
			// Steps map to thirds of the Activation slice: SceneActivee 1/3, PartieConfiguree 2/3,
			// InterfaceInitialisee 1.
			return ((int)etape + 1f) / total;
		}

		public static float FractionDepuisUnity(float progressDeUnity)
		{
			return Mathf.Clamp01(progressDeUnity / PlafondDeUnity);
		}

		public void Avancer(Phase phase, float fraction)
		{
			float bas = BorneBasse(phase);
			float haut = BorneHaute(phase);
			// The fraction is clamped, so the candidate always stays inside the phase's slice.
			float candidate = bas + Mathf.Clamp01(fraction) * (haut - bas);
			// A call with an earlier phase or a smaller fraction never moves the bar back, and
			// phaseCourante only moves forward.
			if (candidate > mesure)
				mesure = candidate;
			if ((int)phase > (int)phaseCourante)
				phaseCourante = phase;
		}

		public void EcoulerLeTemps(float deltaSecondes)
		{
			if (!PhaseEstimeeEstOuverte)
				return;
			// NaN passerait le test `<= 0f` et `+=` ferait fuir la barre vers NaN
			if (float.IsNaN(deltaSecondes) || deltaSecondes <= 0f)
				return;
			// Time accumulates only while the estimated phase is open, so the estimate restarts
			// from the slice floor, not from boot start.
			secondesDeLaPhaseEstimee += deltaSecondes;
			float nouvelle = Estimation(secondesDeLaPhaseEstimee, tau);
			if (nouvelle > estimation)
				estimation = nouvelle;
		}

		public void Avancer(EtapeDActivation etape)
		{
			// With 14 units, PartieConfiguree lands at (1 + 2/3 × 3)/14 = 3/14.
			Avancer(Phase.Activation, FractionDeLEtape(etape));
		}

		public void Terminer()
		{
			// Forces the bar to 1 regardless of slices and closes the time estimate.
			mesure = 1f;
			terminee = true;
			phaseCourante = Phase.Creatures;
		}
	}

	// données propres aux cartes de propositions, tenues hors des Dossier du contrat
	public static class UI2Propositions
	{
		/// <summary>
		/// When set and returning non-null, this source replaces the single-image fallback in Vues.
		/// </summary>
		public static Func<UI2CreationContrat.Candidat, Vue[]> SourceDeVues;
		/// <summary>
		/// Attaches browsing state to a dossier without a field on it; an entry lives only as long
		/// as its dossier key is reachable.
		/// </summary>
		static readonly System.Runtime.CompilerServices.ConditionalWeakTable<UI2Creation.Dossier, Consultation> consultations
			= new System.Runtime.CompilerServices.ConditionalWeakTable<UI2Creation.Dossier, Consultation>();

		public sealed class Consultation
		{
			public int page;
			public int serie = -1;
			public bool actualisee;
			public readonly string[] elus = new string[2];
		}

		public struct Vue
		{
			public string id;
			public string url;
			// illustration tenue par le tirage : absente, l'image est chargee depuis l'url
			public Sprite illustration;
		}
		/// <summary>
		/// The first call for a dossier creates a fresh Consultation; later calls return the same
		/// one.
		/// </summary>
		public static Consultation Pour(UI2Creation.Dossier d) { return consultations.GetOrCreateValue(d); }
		public static string Texte(string terme, params object[] args) { return UI2CreationPresentation.Texte(terme, args); }

		/// <summary>
		/// Linear search by index; a null dossier, null series or unknown index yields a default
		/// Serie.
		/// </summary>
		public static UI2CreationContrat.Serie Serie(UI2Creation.Dossier d, int index)
		{
			if (d != null && d.instantane.series != null)
				foreach (UI2CreationContrat.Serie serie in d.instantane.series)
					if (serie.index == index)
						return serie;
			return default(UI2CreationContrat.Serie);
		}

		public static UI2CreationContrat.Candidat Candidat(UI2Creation.Dossier d, int serie,
			int numero)
		{
			// A missing series comes back as a default with null candidats, which falls through to
			// a default candidate.
			UI2CreationContrat.Serie s = Serie(d, serie);
			if (s.candidats != null)
				foreach (UI2CreationContrat.Candidat c in s.candidats)
					if (c.numero == numero)
						return c;
			return default(UI2CreationContrat.Candidat);
		}

		/// <summary>
		/// Returns the first candidate with this id across all series; on failure serie stays -1.
		/// </summary>
		public static bool Trouver(UI2Creation.Dossier d, string id, out UI2CreationContrat.Candidat candidat,
			out int serie)
		{
			candidat = default(UI2CreationContrat.Candidat); serie = -1;
			if (d == null || string.IsNullOrEmpty(id) || d.instantane.series == null) return false;
			foreach (UI2CreationContrat.Serie s in d.instantane.series)
			{
				if (s.candidats == null) continue;
				foreach (UI2CreationContrat.Candidat c in s.candidats)
					if (c.id == id) { candidat = c; serie = s.index; return true; }
			}
			return false;
		}

		public static Vue[] Vues(UI2CreationContrat.Candidat c)
		{
			// Only approved candidates with an id have views.
			if (c.etat != UI2CreationContrat.EtatDeCandidat.Approuve || string.IsNullOrEmpty(c.id))
				return new Vue[0];
			Func<UI2CreationContrat.Candidat, Vue[]> source = SourceDeVues;
			if (source != null)
			{
				Vue[] vues = source(c);
				if (vues != null) return vues;
			}
			// Without a source override, a single view needs both a served image and a URL.
			if (!c.imageServie || string.IsNullOrEmpty(c.imageUrl)) return new Vue[0];
			return new Vue[] { new Vue { id = c.id, url = c.imageUrl } };
		}
		public static bool Consultable(UI2CreationContrat.Candidat c) { return Vues(c).Length > 0; }
		/// <summary>
		/// Returns a localisation key; refusal and quarantine take priority over moderation, and
		/// preparation is the default.
		/// </summary>
		public static string EtatDeCarte(UI2Creation.Dossier d, UI2CreationContrat.Candidat c)
		{
			if (c.etat == UI2CreationContrat.EtatDeCandidat.Refuse
				|| c.etat == UI2CreationContrat.EtatDeCandidat.Quarantaine)
				return "ui2_u2_remplacement";
			// une id sans approbation reste en moderation
			if ((!string.IsNullOrEmpty(c.id)
				&& c.etat != UI2CreationContrat.EtatDeCandidat.Approuve)
				|| (d != null && d.instantane.attente == UI2CreationContrat.RaisonDAttente.ModerationEnCours
					&& !Consultable(c)))
				return "ui2_u2_moderation";
			return "ui2_u2_preparation";
		}
		/// <summary>
		/// An empty result means an action is allowed; otherwise the first matching check in this
		/// order picks the key shown.
		/// </summary>
		public static string Refus(UI2Creation.Dossier d)
		{
			if (d == null || !d.instantane.servi) return "ui2_u2_chargement";
			if (d.ActionEnVol || d.repriseEnCours) return "ui2_u2_envoi";
			if (d.conflit) return "ui2_u2_actualisee";
			if (d.Etat == UI2Creation.EtatDeDossier.Expiree) return "ui2_u2_expiree";
			if (UI2Creation.Etat == UI2Creation.EtatDuModele.ErreurRecuperable) return "ui2_u2_hors_ligne";
			if (!string.IsNullOrEmpty(UI2Creation.RefusDActionSurDossier()))
				return "ui2_u2_indisponible";
			if (d.Etat == UI2Creation.EtatDeDossier.AtelierIndisponible
				|| d.Etat == UI2Creation.EtatDeDossier.Reprise)
				return "ui2_u2_indisponible";
			if (!string.IsNullOrEmpty(d.dernierRefus)) return "ui2_u2_indisponible";
			return string.Empty;
		}
	}

	// charge et met en cache les images de propositions par une route de lecture signee
	public sealed class UI2ImagesDePropositions
	{
		/// <summary>
		/// Keyed by resolved target; a failed load is stored as null, so the same target is not
		/// retried until Vider.
		/// </summary>
		readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
		/// <summary>
		/// Targets currently downloading; a second request for the same target waits instead of
		/// downloading again.
		/// </summary>
		readonly HashSet<string> enVol = new HashSet<string>();
		readonly List<UnityEngine.Networking.UnityWebRequest> requetes
			= new List<UnityEngine.Networking.UnityWebRequest>();
		/// <summary>
		/// Each coroutine captures this value; after Vider increments it, a mismatch makes the
		/// coroutine stop without calling back.
		/// </summary>
		int generation;

		public IEnumerator Charger(UI2Propositions.Vue vue, Action<Sprite, bool> fini)
		{
			// illustration propre, jamais mise en cache
			if (vue.illustration != null) { fini(vue.illustration, false); yield break; }
			UI2BackendClient client = UI2BackendClient.Courant;
			string cible = string.Empty;
			string raison = "client-absent";
			// When the route cannot be resolved, the callback gets a null sprite with the failure
			// flag set.
			if (client == null || !client.TryResoudreUneRouteDeLecture(vue.url, out cible, out raison))
			{
				Debug.LogWarning("[BBBUI2] UI2_U2_PLANCHE_REFUSEE url="
					+ UI2Loadout.MasquerUneUrl(vue.url) + " raison=" + raison);
				fini(null, true);
				yield break;
			}
			int tour = generation;
			// Waits one frame at a time while another coroutine fetches the same target, then
			// reads its result from the cache.
			while (enVol.Contains(cible) && tour == generation)
				yield return null;
			if (tour != generation) yield break;
			// A cached null is reported as a failure.
			if (cache.TryGetValue(cible, out Sprite dejaLa)) { fini(dejaLa, dejaLa == null); yield break; }
			enVol.Add(cible);
			using (var requete = UnityEngine.Networking.UnityWebRequestTexture.GetTexture(cible, true))
			{
				client.SignerUneLecture(requete);
				// Kept in the list so Vider can abort it, with a 30-second timeout.
				requetes.Add(requete); requete.timeout = 30;
				yield return requete.SendWebRequest();
				requetes.Remove(requete);
				// If Vider ran during the download, the result is dropped and the callback is
				// never called.
				if (tour != generation) yield break;
				Sprite sprite = null;
				if (requete.result == UnityEngine.Networking.UnityWebRequest.Result.Success)
				{
					Texture2D texture = UnityEngine.Networking.DownloadHandlerTexture.GetContent(requete);
					if (texture != null)
						sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f));
				}
				// Failures are cached too, and the target leaves enVol before the callback runs.
				cache[cible] = sprite; enVol.Remove(cible); fini(sprite, sprite == null);
			}
		}

		// abandonne les requetes en vol et libere toutes les images chargees
		public void Vider()
		{
			// Incrementing first makes waiting and in-flight coroutines exit on their next check.
			generation++;
			foreach (UnityEngine.Networking.UnityWebRequest requete in requetes)
			{
				requete.Abort(); requete.Dispose();
			}
			requetes.Clear(); enVol.Clear();
			// chaque image garde une texture : sans ce nettoyage elles s'accumuleraient en memoire
			foreach (Sprite s in cache.Values)
				if (s != null) { UnityEngine.Object.Destroy(s.texture); UnityEngine.Object.Destroy(s); }
			cache.Clear();
		}
	}

	// ───────────────────────── pseudo QUI rentre ───────────────────────────
	// le pseudo garde sa propre police : seule la taille change, rien n'est étiré.
	public static class UI2PseudoQuiTient
	{
		public static float Ajuster(TextMeshProUGUI cible, string texte, float largeur,
			float hauteur, float corps, float plancher)
		{
			return Ajuster(cible, texte, largeur, hauteur, corps, plancher, plancher);
		}

		public static float Ajuster(TextMeshProUGUI cible, string texte, float largeur,
			float hauteur, float corps, float plancher, float plancherUneLigne)
		{
			// A null target returns 0 and changes nothing.
			if (cible == null) return 0f;
			// Auto sizing is turned off so the fontSize set in each loop governs the measurements.
			cible.enableAutoSizing = false;
			string t = texte ?? string.Empty;
			cible.margin = Vector4.zero;
			// The one-line floor never goes below the general floor.
			float planchUnaire = Mathf.Max(plancher, plancherUneLigne);
			// 1. une seule ligne, sans wrap, de la taille d'affichage jusqu'au plancher une ligne
			cible.enableWordWrapping = false;
			const float EPS = 0.01f;
			// Steps down 1 point from corps; EPS lets the floor itself be tried despite float
			// drift. With corps 24 and a floor of 18, sizes 24 through 18 are tried.
			for (float point = corps; point >= planchUnaire - EPS; point -= 1f)
			{
				cible.fontSize = point;
				if (TientSurUneLigne(cible, t, largeur, hauteur))
					return point;
			}
			float planchLigne = -1f;
			// Finds the largest size below the one-line floor that still fits on one line; it is
			// only remembered, because two lines at a larger size are tried first.
			for (float point = planchUnaire - 1f; point >= plancher - EPS; point -= 1f)
			{
				cible.fontSize = point;
				if (TientSurUneLigne(cible, t, largeur, hauteur))
				{
					planchLigne = point;
					break;
				}
			}
			// 2. deux lignes, au-dessus de la taille qui tient deja sur une ligne
			cible.enableWordWrapping = true;
			// Two-line attempts stay above planchLigne, since at that size one line already fits.
			float sol = planchLigne > 0f
				? Mathf.Max(plancher, planchLigne + 1f) : plancher;
			for (float point = corps; point >= sol - EPS; point -= 1f)
			{
				cible.fontSize = point;
				// Wraps at a natural break, or failing that at a balanced half width.
				float largeurCasee = EnroulementNaturel(cible, t, largeur);
				if (largeurCasee <= 0f)
					largeurCasee = LargeurEquilibree(cible, t, largeur);
				if (LignesRendues(cible, t, largeurCasee) <= 2
					&& cible.GetPreferredValues(t, largeurCasee, 0f).y <= hauteur + 0.5f)
				{
					// The slack between the slot width and the wrap width becomes margins so the
					// text keeps its alignment.
					PoserLesMarges(cible, largeur - largeurCasee);
					return point;
				}
			}
			// 3. retour a la taille une ligne trouvee sous le plancher une ligne
			if (planchLigne > 0f)
			{
				// No two-line layout fit, so fall back to one line at the size found below the
				// one-line floor.
				cible.enableWordWrapping = false;
				cible.fontSize = planchLigne;
				return planchLigne;
			}
			// rien n'a tenu : le plancher
			cible.fontSize = plancher;
			return plancher;
		}
		// tient sur UNE ligne (largeur ET hauteur)
		static bool TientSurUneLigne(TextMeshProUGUI cible, string texte, float largeur,
			float hauteur)
		{
			Vector2 naturel = cible.GetPreferredValues(texte);
			// The half-point tolerance absorbs measurement rounding.
			return naturel.x <= largeur + 0.5f && naturel.y <= hauteur + 0.5f;
		}

		// largeur qui coupe un pseudo sans blanc sur une frontiere naturelle
		// (`_ | - | . | lettre-chiffre | minuscule-majuscule`), en equilibrant les deux moities ;
		// 0 si aucune coupe ne convient
		public static float EnroulementNaturel(TextMeshProUGUI cible, string texte, float largeur)
		{
			// Names shorter than 4 characters, or containing any whitespace, get no natural break.
			if (cible == null || string.IsNullOrEmpty(texte) || texte.Length < 4) return 0f;
			for (int i = 0; i < texte.Length; i++)
				if (char.IsWhiteSpace(texte[i])) return 0f;
			float tenu = cible.GetPreferredValues(texte).x;
			float meilleur = 0f;
			float plusPetit = float.MaxValue;
			// k runs from 2 to Length-2 so each half keeps at least two characters.
			for (int k = 2; k <= texte.Length - 2; k++)
			{
				if (!EstUneFrontiere(texte, k))
					continue;
				float aGauche = cible.GetPreferredValues(texte.Substring(0, k)).x;
				float aDroite = cible.GetPreferredValues(texte.Substring(k)).x;
				float naturelle = cible.GetPreferredValues(
					texte.Substring(0, k + 1))
					.x;
				// pied is the wider half plus one point, rounded up; it is rejected when the next
				// character would also fit, since the wrap would then fall after k.
				float pied = Mathf.Ceil(Mathf.Max(aGauche, aDroite) + 1f);
				if (pied > largeur || pied > naturelle - 2f)
					continue;
				// une moitie ne doit pas porter l'essentiel du pseudo
				if (Mathf.Max(aGauche, aDroite) > tenu * 0.65f)
					continue;
				// le plus petit ecart entre les deux moities l'emporte
				float pliage = Mathf.Abs(aGauche - aDroite);
				// Among valid breaks, the one with the most even halves wins.
				if (pliage < plusPetit)
				{
					plusPetit = pliage;
					meilleur = pied;
				}
			}
			return meilleur;
		}

		static bool EstUneFrontiere(string texte, int k)
		{
			// Break after '_', '-' or '.', between a letter and a digit, or between lowercase and
			// uppercase: in "dark_Wolf42" both the break after '_' and the one between 'f' and '4'
			// qualify.
			char gauche = texte[k - 1];
			char droite = texte[k];
			if (gauche == '_' || gauche == '-' || gauche == '.')
				return true;
			if (char.IsLetter(gauche) && char.IsDigit(droite))
				return true;
			return char.IsLower(gauche) && char.IsUpper(droite);
		}

		public static float LargeurEquilibree(TextMeshProUGUI cible, string texte,
			float largeur)
		{
			if (cible == null || string.IsNullOrEmpty(texte)) return largeur;
			// la moitie de la largeur naturelle, plus une marge d'un corps
			float a = cible.GetPreferredValues(texte).x;
			// With a natural width of 120 and fontSize 20, the result is min(largeur, 80).
			return Mathf.Min(largeur, Mathf.Ceil(a * 0.5f + cible.fontSize));
		}

		// repartit le jeu en marges pour que le texte garde son alignement dans le slot
		static void PoserLesMarges(TextMeshProUGUI cible, float jeu)
		{
			// Slack of half a point or less clears the margins.
			if (jeu <= 0.5f)
			{
				cible.margin = Vector4.zero;
				return;
			}
			bool centre = cible.horizontalAlignment == HorizontalAlignmentOptions.Center;
			// Centered text splits the slack between the left and right margins; otherwise all of
			// it goes to the right margin.
			cible.margin = centre
				? new Vector4(jeu * .5f, 0f, jeu * .5f, 0f)
				: new Vector4(0f, 0f, jeu, 0f);
		}
		// tient sur au plus 2 lignes dans la largeur et la hauteur donnees
		public static bool Tient(TextMeshProUGUI cible, string texte, float largeur, float hauteur)
		{
			// Fits when the wrapped height and width are within tolerance and the text renders on
			// at most 2 lines.
			Vector2 naturel = cible.GetPreferredValues(texte, largeur, 0f);
			return naturel.y <= hauteur + 0.5f && naturel.x <= largeur + 0.5f
				&& LignesRendues(cible, texte, largeur) <= 2;
		}

		// combien de LIGNES le texte occupe en wrappant dans cette largeur
		public static int LignesRendues(TextMeshProUGUI cible, string texte, float largeur)
		{
			if (string.IsNullOrEmpty(texte)) return 0;
			// "Wy" gives one line's height, including ascender and descender, as the reference.
			float uneLigne = cible.GetPreferredValues("Wy", largeur, 0f).y;
			float tout = cible.GetPreferredValues(texte, largeur, 0f).y;
			if (uneLigne <= 0f) return 1;
			// Rounds the height ratio, so a total 2.1 times the reference counts as 2 lines; a
			// zero reference returns 1 just above.
			return Mathf.Max(1, Mathf.RoundToInt(tout / uneLigne));
		}
	}
}
