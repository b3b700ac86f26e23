using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
	/// <summary>
	/// Account deletion modal in three pages: what is lost, the proof and press-and-hold confirmation,
	/// then the server's result. Deleting is only requested once the hold completes.
	///
	/// The modal owns the request's key, so a retry after a lost answer sends the same request again.
	/// A host may post the balances and mailbox through PoserLesDonnees and the answer through
	/// PoserLeResultat. On Compris the session is forgotten, the deletion mark is kept on the device,
	/// and the title screen is shown.
	/// </summary>
	public sealed class UI2SuppressionCompteModal : UI2MenuBase
	{
		public enum Page
		{
			Avant,
			Confirmer,
			Programmee
		}

		public const string CatalogName = "UI2SuppressionCompteModal";
		public const string PrefabResourcePath = "UI2/Prefabs/UI2SuppressionCompteModal";
		public const string Tag = "UI2_SUPPRESSION_MODALE";
		public const string MissingTag = "UI2_SUPPRESSION_MODALE_ABSENTE";

		// The date is set larger than the rest of its sentence.
		private const int EcheanceGrossissement = 190;

		public TextMeshProUGUI titre;
		public Image emblemeGlypheSuppression;
		public Image emblemeGlypheDate;
		public UI2ButtonStyle invite;
		public UI2ButtonStyle inviteValider;
		public UI2ModaleHauteurVivante hauteurVivante;
		public RectTransform contenu;

		public RectTransform pageAvant;
		public RectTransform blocInvite;
		public TextMeshProUGUI lignePseudoTexte;
		public TextMeshProUGUI soldeOr;
		public TextMeshProUGUI soldeCristal;
		public RectTransform ligneCourrier;
		public TextMeshProUGUI ligneCourrierTexte;
		public UI2ButtonStyle boutonCourrier;
		public RectTransform gestesAvant;
		public UI2ButtonStyle boutonGarder;
		public UI2ButtonStyle boutonContinuer;

		public RectTransform pageConfirmer;
		public TextMeshProUGUI compteNom;
		public RectTransform champMotDePasseRacine;
		public TMP_InputField champMotDePasse;
		private bool motDePasseAvecRetour;
		public UI2ButtonStyle boutonOeil;
		public RectTransform lignePreuveAppareil;
		public RectTransform blocRefus;
		public TextMeshProUGUI refusTexte;
		public RectTransform gestesConfirmer;
		public UI2ButtonStyle boutonRetour;
		public UI2ButtonStyle styleMaintien;
		public UI2BoutonAMaintien maintien;
		public TextMeshProUGUI libelleMaintien;
		public Image glypheMaintien;
		public UI2RegionDeFocus regionChamps;

		public RectTransform pageProgrammee;
		public TextMeshProUGUI echeance;
		public RectTransform chipJours;
		public TextMeshProUGUI chipJoursTexte;
		public RectTransform ligneDeconnecte;
		public RectTransform lignePourAnnuler;
		public RectTransform ligneRecompenses;
		public TextMeshProUGUI ligneRecompensesTexte;
		public RectTransform avis;
		public TextMeshProUGUI avisTexte;
		public RectTransform gestesProgrammee;
		// Acknowledges the result page.
		public UI2ButtonStyle boutonCompris;

		private string clef;
		private Page page = Page.Avant;
		private bool envoiEnVol;
		private bool consultationEnVol;
		private float transitionJusqua;
		private bool cable;

		[NonSerialized]
		private string pseudoAffiche = string.Empty;

		[NonSerialized]
		private string handleAffiche = string.Empty;

		[NonSerialized]
		private int courrierNonReclame = -1;

		[NonSerialized]
		private string adresseAffichee = string.Empty;

		[NonSerialized]
		private bool compteComplet;

		[NonSerialized]
		private int orAffiche;

		[NonSerialized]
		private int cristalAffiche;

		[NonSerialized]
		private UI2SuppressionDeCompte.Resultat resultat;

		// A consultation read back after the server said a deletion was already scheduled.
		[NonSerialized]
		private UI2SuppressionDeCompte.Resultat consultation;

		[NonSerialized]
		public bool donneesPosees;

		protected override void DeclarerLesChampsDeMotDePasse(List<TMP_InputField> champs)
		{
			champs.Add(champMotDePasse);
		}

		public Page PageCourante { get { return page; } }

		public string ClefCourante { get { return clef; } }

		/// <summary>The account's name as shown.</summary>
		public string PseudoAffiche { get { return pseudoAffiche; } }

		/// <summary>A tap outside the panel does not close this modal.</summary>
		public override bool SeFermeAuClicHorsDuPanneau { get { return false; } }

		/// <summary>
		/// Prepares a new request and opens the modal. Returns false when the modal is missing from the
		/// catalog or could not be opened.
		/// </summary>
		public static bool Ouvrir()
		{
			UI2SuppressionCompteModal modale = UI2Menus.Get(CatalogName) as UI2SuppressionCompteModal;
			if (modale == null)
			{
				Debug.LogWarning(
					"[BBBUI2] " + MissingTag + " demandeur=" + CatalogName
					+ " connus=" + UI2Menus.Count + " consequence=aucune-suppression");
				return false;
			}

			modale.Preparer();
			if (UI2Menus.OpenModal(CatalogName))
			{
				return true;
			}

			Debug.LogWarning("[BBBUI2] " + Tag + " ouverture=refusee consequence=aucune-suppression");
			return false;
		}

		/// <summary>
		/// Starts a new request: a fresh key, the first page, nothing typed. Cleanup clears the typed
		/// password too, when the menu is closed.
		/// </summary>
		public void Preparer()
		{
			clef = UI2SuppressionDeCompte.NouvelleClef();
			page = Page.Avant;
			envoiEnVol = false;
			consultationEnVol = false;
			resultat = null;
			consultation = null;
			if (champMotDePasse != null)
			{
				champMotDePasse.text = string.Empty;
			}
		}

		public override void Init()
		{
			base.Init();
			CablerUneFois();
			// A key from Preparer in Ouvrir is kept; a fresh one is made only when the modal is
			// opened another way or after Cleanup nulled it.
			if (string.IsNullOrEmpty(clef))
			{
				Preparer();
			}

			// Read on open; a host that already posted the data wins.
			if (!donneesPosees)
			{
				LireLesDonnees();
			}
			PoserLaPage(page);
		}

		public override void Cleanup()
		{
			// A typed password does not outlive the menu.
			if (champMotDePasse != null)
			{
				champMotDePasse.text = string.Empty;
			}
			// Dropping the key means the next opening starts a new request; a retry only reuses
			// the key within one opening.
			clef = null;
			resultat = null;
			consultation = null;
			envoiEnVol = false;
			consultationEnVol = false;
			base.Cleanup();
		}

		/// <summary>
		/// Reads the account stored on the device, the nickname, the handle, the mailbox count and the
		/// balances. Public so a host or a test can read again without reopening.
		/// </summary>
		public void LireLesDonnees()
		{
			UI2CompteAppareil.DonneesCompte donnees;
			bool session = UI2CompteAppareil.TryLireCompte(out donnees);

			// Only the exact "full" account type asks for a password; anything else is treated as
			// a guest using device proof.
			compteComplet = session && donnees.accountType == "full";
			adresseAffichee = session && donnees.email != null ? donnees.email.Trim() : string.Empty;

			// A nickname from UI2Stubs wins; the stored display name is only used when that is
			// blank and a stored account was read.
			string nom = UI2Stubs.Pseudo;
			if (string.IsNullOrWhiteSpace(nom) && session)
			{
				nom = donnees.displayName;
			}
			pseudoAffiche = string.IsNullOrWhiteSpace(nom) ? string.Empty : nom.Trim();

			UI2BackendSnapshot instantane = UI2Stubs.BackendSnapshot;
			handleAffiche = instantane == null ? string.Empty : instantane.Handle ?? string.Empty;

			courrierNonReclame = UI2Stubs.CourrierNonReclameServi;
			orAffiche = UI2Boutique.Solde(UI2Boutique.Monnaie.Or);
			cristalAffiche = UI2Boutique.Solde(UI2Boutique.Monnaie.CristalViolet);
		}

		/// <summary>
		/// Host entry: posts the player's data before opening. A null text is posted as empty.
		/// </summary>
		public void PoserLesDonnees(
			bool complet,
			string pseudo,
			string handle,
			string adresse,
			int courrier,
			int or,
			int cristal)
		{
			compteComplet = complet;
			pseudoAffiche = pseudo ?? string.Empty;
			handleAffiche = handle ?? string.Empty;
			adresseAffichee = adresse ?? string.Empty;
			courrierNonReclame = courrier;
			orAffiche = or;
			cristalAffiche = cristal;
			donneesPosees = true;
		}

		/// <summary>
		/// Posts an answer without touching the page; the host then calls PoserLaPage.
		/// </summary>
		public void PoserLeResultat(UI2SuppressionDeCompte.Resultat servi)
		{
			resultat = servi;
		}

		public void PoserLaPage(Page voulue)
		{
			page = voulue;
			string langue = UI2Strings.CurrentLanguageCode();
			Allumer(pageAvant, page == Page.Avant);
			Allumer(pageConfirmer, page == Page.Confirmer);
			Allumer(pageProgrammee, page == Page.Programmee);
			Allumer(gestesAvant, page == Page.Avant);
			Allumer(gestesConfirmer, page == Page.Confirmer);
			Allumer(gestesProgrammee, page == Page.Programmee);

			// A doubtful answer is not titled as if the deletion were scheduled.
			bool demandeCertaine = UneDemandeEstCertaine();
			Poser(titre, page == Page.Avant
				? "ui2_suppr_avant_titre"
				: page == Page.Confirmer
					? "ui2_suppr_confirmer_titre"
					: demandeCertaine
						? "ui2_suppr_programmee_titre"
						: "ui2_suppr_incertaine_titre",
				page == Page.Avant
					? "DELETE YOUR ACCOUNT?" : page == Page.Confirmer
					? "CONFIRM DELETION"
					: demandeCertaine
						? "DELETION SCHEDULED"
						: "REQUEST NOT CONFIRMED",
				langue);
			Allumer(emblemeGlypheSuppression, page != Page.Programmee);
			Allumer(emblemeGlypheDate, page == Page.Programmee);
			bool compact = UI2VarianteCompacte.EstUneVariante(this);
			Allumer(invite, !compact && page != Page.Programmee);
			Allumer(inviteValider, !compact && page == Page.Programmee);
			// The invite's label (page 1: keep; page 2: back).
			if (invite != null && invite.label != null && page != Page.Programmee)
			{
				invite.label.text = UI2Strings.Resolve(page == Page.Avant ? "ui2_suppr_garder" : "ui2_suppr_retour",
					langue, invite.label.text);
			}

			switch (page)
			{
				case Page.Avant:
					PoserLAvant(langue);
					break;
				case Page.Confirmer:
					PoserLaConfirmation(langue);
					break;
				default:
					PoserLeResultatAffiche(langue);
					break;
			}
			Rederiver();

			// The hold button's label and glyph are dimmed while it cannot be used.
			Color rouge = UI2Clair.DangerTexte;
			// Reads maintien.interactable after ArmerLeGesteDestructif ran in PoserLaConfirmation,
			// so the colour follows the state just set.
			rouge.a = maintien != null && maintien.interactable ? 1f : 0.5f;
			if (libelleMaintien != null)
			{
				libelleMaintien.color = rouge;
			}
			if (glypheMaintien != null)
			{
				glypheMaintien.color = rouge;
			}

			RendreLeFocus();
		}

		private void PoserLAvant(string langue)
		{
			// The guest block is only shown for an account without a password.
			Allumer(blocInvite, !compteComplet);
			if (lignePseudoTexte != null)
			{
				lignePseudoTexte.text = UI2Strings.Format("ui2_suppr_perte_pseudo", langue,
					"Your nickname {0} — another player will be able to take it",
					string.IsNullOrEmpty(pseudoAffiche) ? "—" : pseudoAffiche);
			}
			if (soldeOr != null)
			{
				soldeOr.text = orAffiche.ToString("N0", CultureInfo.CurrentCulture);
			}
			if (soldeCristal != null)
			{
				soldeCristal.text = cristalAffiche.ToString("N0", CultureInfo.CurrentCulture);
			}

			// A count of 0 hides the mailbox line; an unknown count (negative) shows a general warning.
			bool courriel = courrierNonReclame >= 0;
			Allumer(ligneCourrier, !courriel || courrierNonReclame > 0);
			if (ligneCourrierTexte != null)
			{
				ligneCourrierTexte.text = courriel
					? UI2Strings.Format("ui2_suppr_perte_courrier", langue,
						"{0} unclaimed reward(s) in your mailbox — claim them first, they will be lost",
						courrierNonReclame.ToString(CultureInfo.CurrentCulture))
					: UI2Strings.Resolve("ui2_suppr_perte_courrier_inconnu", langue,
						"Check your mailbox: unclaimed rewards will be lost.");
			}
			// The mailbox button only appears for a known, non-zero count.
			if (boutonCourrier != null)
			{
				boutonCourrier.gameObject.SetActive(courriel && courrierNonReclame > 0);
			}
		}

		private void PoserLaConfirmation(string langue)
		{
			if (compteNom != null)
			{
				compteNom.text = string.IsNullOrEmpty(pseudoAffiche)
					? "—"
					: UI2Handle.Riche(handleAffiche, pseudoAffiche, UI2Clair.EncreDouce);
			}

			// The proof is the password for a full account, the device itself otherwise.
			Allumer(champMotDePasseRacine, compteComplet);
			Allumer(lignePreuveAppareil, !compteComplet);

			// While a send is in flight the refusal block is left as is, so the "already
			// scheduled" message set during the consultation stays visible.
			if (blocRefus != null && !envoiEnVol)
			{
				blocRefus.gameObject.SetActive(false);
			}

			if (libelleMaintien != null)
			{
				libelleMaintien.text = consultationEnVol
					? UI2Strings.Resolve("ui2_suppr_consultation", langue, "CHECKING…")
					: UI2Strings.Resolve(envoiEnVol ? "ui2_suppr_envoi" : "ui2_suppr_maintenir", langue,
						envoiEnVol ? "DELETING…" : "HOLD TO DELETE");
			}
			ArmerLeGesteDestructif();
		}

		private UI2SuppressionDeCompte.VarianteDuResultat Variante()
		{
			return UI2SuppressionDeCompte.VarianteDeLaPage(resultat, consultation);
		}

		private bool UneDemandeEstCertaine()
		{
			UI2SuppressionDeCompte.VarianteDuResultat variante = Variante();
			// A schedule known without a date still counts as certain for the title, but
			// PoserLeResultatAffiche shows the date chip and lines only for EcheanceServie.
			return variante == UI2SuppressionDeCompte.VarianteDuResultat.EcheanceServie
				|| variante == UI2SuppressionDeCompte.VarianteDuResultat.DejaProgrammeeSansDate;
		}

		private void PoserLeResultatAffiche(string langue)
		{
			bool certaine = Variante() == UI2SuppressionDeCompte.VarianteDuResultat.EcheanceServie;
			bool incertaine = !certaine;

			Allumer(chipJours, certaine);
			Allumer(ligneDeconnecte, certaine);
			Allumer(lignePourAnnuler, certaine);
			if (echeance != null)
			{
				// The date is bold and enlarged to 190% inside the translated sentence; the format
				// keeps the date's place for each language.
				echeance.text = certaine
					? UI2Strings.Format("ui2_suppr_echeance", langue, "Your account will be deleted on {0}",
						"<b><size=" + EcheanceGrossissement + "%>"
						+ UI2Dates.JourLong(resultat.echeanceUtc, langue) + "</size></b>")
					: PhraseSansEcheance(langue);
				// A doubtful sentence is set top-left, a dated one left on its line.
				echeance.alignment = incertaine
					? TextAlignmentOptions.TopLeft
					: TextAlignmentOptions.Left;
				TenirLaLigneDEcheance(incertaine);
			}

			// !incertaine guarantees resultat is non-null here, since only EcheanceServie is
			// certain; a negative day count is shown as a dash.
			if (chipJoursTexte != null && !incertaine)
			{
				chipJoursTexte.text = UI2Strings.Format("ui2_suppr_dans_jours", langue, "in {0} days",
					resultat.joursRestants >= 0
						? resultat.joursRestants.ToString(CultureInfo.CurrentCulture)
						: "—");
			}

			// Unclaimed rewards that will be lost, with the premium currency they hold.
			bool rewards = !incertaine && resultat.recompensesNonReclamees > 0;
			Allumer(ligneRecompenses, rewards);
			if (ligneRecompensesTexte != null && rewards)
			{
				ligneRecompensesTexte.text = UI2Strings.Format("ui2_suppr_recompenses_perdues", langue,
					"{0} unclaimed reward(s) ({1} crystals) will be lost on that date.",
					resultat.recompensesNonReclamees.ToString(CultureInfo.CurrentCulture),
					resultat.premiumNonReclame.ToString(CultureInfo.CurrentCulture));
			}

			// Whether a summary email was sent.
			UI2SuppressionDeCompte.EtatDeLAccuse residue = UI2SuppressionDeCompte.EtatDeLAccuseDeReception(resultat);
			// The email notice is shown only for a dated deletion, though its text is always set.
			Allumer(avis, certaine);
			if (avisTexte != null)
			{
				avisTexte.text = residue == UI2SuppressionDeCompte.EtatDeLAccuse.Aucun
					? UI2Strings.Resolve("ui2_suppr_aucun_recu", langue,
						"No email will be sent: this screen is your only record. Note the date.")
					: residue == UI2SuppressionDeCompte.EtatDeLAccuse.Envoye
						? (string.IsNullOrEmpty(adresseAffichee)
							? UI2Strings.Resolve("ui2_suppr_recu_envoye_sans_adresse", langue,
								"A summary has been sent to your email address.")
							: UI2Strings.Format("ui2_suppr_recu_envoye", langue,
								"A summary has been sent to {0}.", adresseAffichee))
						: UI2Strings.Resolve("ui2_suppr_recu_inconnu", langue,
							"We can't tell whether a summary was emailed to you. Note the date.");
			}
		}

		private string PhraseSansEcheance(string langue)
		{
			UI2SuppressionDeCompte.VarianteDuResultat variante = Variante();
			if (variante == UI2SuppressionDeCompte.VarianteDuResultat.DejaProgrammeeSansDate)
			{
				return UI2Strings.Resolve("ui2_suppr_deja_sans_date", langue,
					"A deletion is already scheduled for this account, but we couldn't read its date. Sign back in before the due date to cancel it.");
			}
			if (variante == UI2SuppressionDeCompte.VarianteDuResultat.AucuneDemandeEnAttente)
			{
				return UI2Strings.Resolve("ui2_suppr_aucune_demande", langue,
					"No deletion request is pending on this account.");
			}
			return UI2Strings.Resolve("ui2_suppr_incertaine_message", langue,
				"We didn't get the server's answer.");
		}

		private void TenirLaLigneDEcheance(bool incertaine)
		{
			RectTransform cellule = echeance.rectTransform;
			RectTransform ligne = cellule.parent as RectTransform;
			if (ligne == null)
			{
				return;
			}

			// The chip keeps its room on the line's right, so the sentence wraps against it.
			float chip = !incertaine && chipJours != null && chipJours.gameObject.activeSelf
				? chipJours.rect.width + 12f
				: 0f;
			// The sentence never gets less than 64 units, even when the chip takes most of the
			// line. Example: a 500-wide line and a 120-wide chip leave 500 − (120 + 12) = 368.
			float largeur = Mathf.Max(64f, ligne.rect.width - chip);
			Vector2 plafonne = echeance.GetPreferredValues(echeance.text, largeur, 0f);
			// Doubtful: the full width; certain: the text's own width.
			float sur = incertaine ? largeur : Mathf.Min(largeur, Mathf.Ceil(plafonne.x) + 4f);
			// Height is at least 64 and rounds up the measured text; the parent line takes the
			// same height so the row grows with a wrapped sentence.
			cellule.sizeDelta = new Vector2(sur, Mathf.Max(64f, Mathf.Ceil(plafonne.y)));
			ligne.sizeDelta = new Vector2(ligne.sizeDelta.x, cellule.sizeDelta.y);
		}

		// ------------------------------------------------------------------------
		// The hold button.
		// ------------------------------------------------------------------------
		/// <summary>
		/// The hold button is usable only when nothing is being sent, the nickname is known and, for a
		/// full account, a password is typed.
		/// </summary>
		private void ArmerLeGesteDestructif()
		{
			if (styleMaintien == null)
			{
				return;
			}

			bool avecFoucus = EventSystem.current != null
				&& EventSystem.current.currentSelectedGameObject == styleMaintien.gameObject;
			// Ready needs no send in flight, a known nickname and, only for a full account, a
			// non-empty password. A guest proves itself with the device, so the field is not
			// checked.
			bool pret = !envoiEnVol
				&& !string.IsNullOrEmpty(pseudoAffiche)
				&& (!compteComplet || (champMotDePasse != null && champMotDePasse.text.Length > 0));
			styleMaintien.SetUsable(pret);

			// A disabled button loses the focus to another control.
			if (!pret && avecFoucus)
			{
				RendreLeFocus();
			}
		}

		private void DireLaRaisonDuGesteGrise(UI2ButtonStyle _)
		{
			string langue = UI2Strings.CurrentLanguageCode();
			// While sending the button is grey for that reason alone, so no explanation is shown.
			if (envoiEnVol)
			{
				return;
			}
			// An empty nickname takes priority over a missing password, since the button stays
			// grey until it is known.
			Dire(string.IsNullOrEmpty(pseudoAffiche)
				? UI2Strings.Resolve("ui2_suppr_profil_absent", langue,
					"Your account is still loading. Try again in a moment.")
				: UI2Strings.Resolve("ui2_suppr_mdp_requis", langue, "Enter your password to continue."));
		}

		/// <summary>
		/// Shows a message in the refusal block. Empty hides the block.
		/// </summary>
		public void Dire(string phrase)
		{
			if (refusTexte == null || blocRefus == null)
			{
				return;
			}
			bool aDire = !string.IsNullOrWhiteSpace(phrase);
			refusTexte.text = aDire ? phrase : string.Empty;
			blocRefus.gameObject.SetActive(aDire);
			Rederiver();
		}

		private void Rederiver()
		{
			RectTransform page = this.page == Page.Avant
				? pageAvant
				: (this.page == Page.Confirmer ? pageConfirmer : pageProgrammee);
			// Three passes let nested layout groups settle, as each pass can change the sizes the
			// parent reads in the next.
			for (int i = 0; i < 3; i++)
			{
				if (page != null)
				{
					LayoutRebuilder.ForceRebuildLayoutImmediate(page);
				}
				if (contenu != null)
				{
					LayoutRebuilder.ForceRebuildLayoutImmediate(contenu);
				}
			}
			if (hauteurVivante != null)
			{
				hauteurVivante.Rederiver();
			}
		}

		// ------------------------------------------------------------------------
		// Cabling.
		// ------------------------------------------------------------------------
		private static void Allumer(Component piece, bool actif)
		{
			// The active state is only written on change, avoiding needless enable and disable
			// callbacks.
			if (piece != null && piece.gameObject.activeSelf != actif)
			{
				piece.gameObject.SetActive(actif);
			}
		}

		private static void Poser(TextMeshProUGUI cible, string terme, string repli, string langue)
		{
			if (cible != null)
			{
				cible.text = UI2Strings.Resolve(terme, langue, repli);
			}
		}

		private void CablerUneFois()
		{
			if (cable)
			{
				return;
			}
			cable = true;

			Lier(BoutonDe(boutonGarder), Garder);
			Lier(BoutonDe(boutonContinuer), Continuer);
			Lier(BoutonDe(boutonCourrier), VoirLeCourrier);
			Lier(BoutonDe(boutonRetour), Retour);
			Lier(BoutonDe(boutonCompris), Compris);
			Lier(BoutonDe(invite), GesteSansConsequence);
			Lier(BoutonDe(inviteValider), GesteSansConsequence);
			Lier(BoutonDe(boutonOeil), BasculerLOeil);
			if (champMotDePasse != null)
			{
				Lier<string>("ChampMotDePasse.onValueChanged", champMotDePasse.onValueChanged, SurSaisie);
			}
			if (maintien != null)
			{
				LierEvenement("maintien", () =>
				{
					// Removing before adding keeps one subscription if this binding runs more than
					// once.
					maintien.SurMaintienAccompli -= Deposer;
					maintien.SurMaintienAccompli += Deposer;
				}, () => maintien.SurMaintienAccompli -= Deposer);
			}
			// Method delegates, so the handler can be taken off again.
			if (styleMaintien != null)
			{
				LierEvenement("maintien.refus", () =>
				{
					styleMaintien.onRefuse -= DireLaRaisonDuGesteGrise;
					styleMaintien.onRefuse += DireLaRaisonDuGesteGrise;
				}, () => styleMaintien.onRefuse -= DireLaRaisonDuGesteGrise);
			}
		}

		private static UnityEngine.UI.Button BoutonDe(UI2ButtonStyle style)
		{
			return style == null ? null : style.GetComponent<Button>();
		}

		private void SurSaisie(string _)
		{
			ArmerLeGesteDestructif();
		}

		private void BasculerLOeil()
		{
			if (champMotDePasse == null)
			{
				return;
			}
			// A masked field is shown; anything else is masked.
			bool masque = champMotDePasse.contentType == TMP_InputField.ContentType.Password;
			champMotDePasse.contentType = masque
				? TMP_InputField.ContentType.Standard
				: TMP_InputField.ContentType.Password;
			champMotDePasse.ForceLabelUpdate();
		}

		// ------------------------------------------------------------------------
		// Actions.
		// ------------------------------------------------------------------------
		// Keeps the account: closes without sending anything.
		private void Garder()
		{
			Debug.Log("[BBBUI2] " + Tag + " decision=garder page=" + page);
			Fermer();
		}

		/// <summary>
		/// Escape never deletes: on the first page it keeps the account, on the confirmation page it
		/// goes back, and on the result page it acknowledges.
		/// </summary>
		private void GesteSansConsequence()
		{
			switch (page)
			{
				case Page.Avant:
					Garder();
					break;
				case Page.Confirmer:
					Retour();
					break;
				default:
					Compris();
					break;
			}
		}

		private void Continuer()
		{
			if (EnTransition())
			{
				return;
			}
			// unscaledTime keeps the delay running while the game's timeScale is 0, as it may be
			// behind a modal.
			transitionJusqua = Time.unscaledTime + 0.22f;
			Dire(null);
			PoserLaPage(Page.Confirmer);
		}

		/// <summary>Back to the first page; the key is kept for a retry.</summary>
		private void Retour()
		{
			if (envoiEnVol)
			{
				return;
			}
			Dire(null);
			if (champMotDePasse != null)
			{
				champMotDePasse.text = string.Empty;
			}
			PoserLaPage(Page.Avant);
		}

		private void VoirLeCourrier()
		{
			// Nothing was sent: the modal closes and the mailbox opens.
			Debug.Log("[BBBUI2] " + Tag + " decision=voir-le-courrier");
			Fermer();
			UI2Menus.Open("UI2MailboxScreen");
		}

		private bool EnTransition()
		{
			return Time.unscaledTime < transitionJusqua;
		}

		private void Deposer()
		{
			// EnTransition blocks a hold completed within 0.22 s of arriving on this page, so a
			// hold begun on the Continue button cannot run into the delete.
			if (envoiEnVol || EnTransition())
			{
				return;
			}

			UI2BackendClient client = UI2BackendClient.Courant;
			if (client == null)
			{
				Dire(UI2Strings.Resolve("ui2_suppr_refus_hors_ligne", UI2Strings.CurrentLanguageCode(),
					"You need to be signed in to delete your account."));
				return;
			}

			// Raised before any other work so a second SurMaintienAccompli, or escape in Update,
			// is ignored while this request is out.
			envoiEnVol = true;
			if (champMotDePasse != null)
			{
				champMotDePasse.interactable = false;
			}
			Dire(null);
			PoserLaConfirmation(UI2Strings.CurrentLanguageCode());

			// Read after the field is made non-interactable, so the text sent is the one shown
			// when the hold completed.
			string saisi = champMotDePasse != null ? champMotDePasse.text : null;
			motDePasseAvecRetour = UI2Auth.ContientUnRetourALaLigne(saisi);
			Debug.Log("[BBBUI2] " + Tag + " depot=envoi clef=" + clef
				+ " type=" + (compteComplet ? "full" : "guest"));
			client.DemanderLaSuppression(pseudoAffiche, saisi, clef, SurLeResultat);
		}

		private void SurLeResultat(UI2SuppressionDeCompte.Resultat servi)
		{
			// The callback can arrive after the component is destroyed; Unity's overloaded
			// equality makes this == null true then, and touching fields would throw.
			if (this == null)
			{
				return;
			}

			envoiEnVol = false;
			resultat = servi;
			if (champMotDePasse != null)
			{
				champMotDePasse.interactable = true;
			}
			string langue = UI2Strings.CurrentLanguageCode();

			Debug.Log("[BBBUI2] " + Tag + " depot=" + (servi == null ? "nul" : servi.ToString()));

			// An uncertain answer is shown as the result page, never as a refusal: the key is
			// kept, so a later attempt in this modal resends the same request rather than a second
			// one.
			if (servi != null && (servi.issue == UI2SuppressionDeCompte.Issue.Programmee
				|| servi.issue == UI2SuppressionDeCompte.Issue.Incertaine))
			{
				// An uncertain answer too: the deletion may have taken effect without this answer.
				PoserLaPage(Page.Programmee);
				return;
			}

			if (servi != null && servi.issue == UI2SuppressionDeCompte.Issue.DejaProgrammee)
			{
				// A deletion is already scheduled: ask the server for it rather than sending again.
				UI2BackendClient client = UI2BackendClient.Courant;
				// Without a client no consultation can be made; the result page is still shown and
				// reports the doubt, since resultat holds DejaProgrammee without a date.
				if (client != null)
				{
					consultationEnVol = true;
					// envoiEnVol is raised with the consultation so the hold button stays
					// disabled, escape is ignored and Retour does nothing until SurLaConsultation
					// clears both flags.
					envoiEnVol = true;
					if (champMotDePasse != null)
					{
						champMotDePasse.interactable = false;
					}
					PoserLaConfirmation(langue);
					Dire(UI2Strings.Resolve("ui2_suppr_refus_deja_programmee", langue,
						"A deletion is already scheduled for this account."));
					Debug.Log("[BBBUI2] " + Tag + " deja-programmee=consultation-demandee");
					client.ConsulterLaSuppression(SurLaConsultation);
					return;
				}
				PoserLaPage(Page.Programmee);
				return;
			}

			// A refused password keeps the page and says why; every refusal is shown on the page.
			PoserLaConfirmation(langue);
			// A refused password that contained a line break gets the paste hint instead of
			// "Incorrect password". The flag was captured at send time because the field is
			// cleared right after.
			bool retourAuCorps = motDePasseAvecRetour
				&& servi != null
				&& servi.issue == UI2SuppressionDeCompte.Issue.MotDePasseRefuse;
			Dire(retourAuCorps
				? UI2Auth.PhraseDuCollage(langue)
				: PhraseDuRefus(servi, langue));
			if (servi != null && servi.issue == UI2SuppressionDeCompte.Issue.MotDePasseRefuse
				&& champMotDePasse != null)
			{
				// The refused password is cleared and the field reselected so the next hold cannot
				// reuse it; clearing also re-runs ArmerLeGesteDestructif through onValueChanged,
				// greying the hold button.
				champMotDePasse.text = string.Empty;
				champMotDePasse.Select();
			}
			else if (servi != null && servi.issue == UI2SuppressionDeCompte.Issue.PseudoChange)
			{
				// Nothing was deleted: the account is read again and the player chooses.
				donneesPosees = false;
				LireLesDonnees();
				PoserLaConfirmation(langue);
				Dire(PhraseDuRefus(servi, langue));
				Selectionner(boutonRetour);
			}
			else
			{
				Selectionner(boutonRetour);
			}
			Rederiver();
		}

		/// <summary>
		/// The answer to the consultation: a scheduled deletion replaces the page's result; the result
		/// page is shown either way.
		/// </summary>
		private void SurLaConsultation(UI2SuppressionDeCompte.Resultat lue)
		{
			// Same guard as SurLeResultat: the consultation answer may outlive the modal.
			if (this == null)
			{
				return;
			}

			consultationEnVol = false;
			envoiEnVol = false;
			if (champMotDePasse != null)
			{
				champMotDePasse.interactable = true;
			}
			consultation = lue;

			Debug.Log("[BBBUI2] " + Tag + " consultation=" + (lue == null ? "nulle" : lue.ToString()));

			// Only a consultation that reports a scheduled deletion replaces resultat; otherwise
			// resultat keeps the DejaProgrammee answer and Variante decides the wording from both.
			if (lue != null && lue.Programmee)
			{
				resultat = lue;
			}
			PoserLaPage(Page.Programmee);
		}

		/// <summary>
		/// The text for each refusal the server names, with the retry delay where it has one. Unknown
		/// codes take the generic line.
		/// </summary>
		private static string PhraseDuRefus(UI2SuppressionDeCompte.Resultat servi, string langue)
		{
			if (servi == null)
			{
				return UI2Strings.Resolve("ui2_suppr_refus_generique", langue,
					"The request was refused. Try again in a moment.");
			}
			string delai = UI2Auth.Delai(servi.secondesAvantDeReessayer, langue);
			switch (servi.issue)
			{
				case UI2SuppressionDeCompte.Issue.PseudoChange:
					return UI2Strings.Resolve("ui2_suppr_refus_pseudo_change", langue,
						"Your nickname changed in the meantime. Check the account shown, then try again.");
				case UI2SuppressionDeCompte.Issue.MotDePasseRefuse:
					return UI2Strings.Resolve("ui2_suppr_refus_mot_de_passe", langue, "Incorrect password.");
				case UI2SuppressionDeCompte.Issue.TropDeTentatives:
					return UI2Strings.Format("ui2_suppr_refus_trop_de_tentatives", langue,
						"Too many attempts. Try again in {0}.", delai);
				case UI2SuppressionDeCompte.Issue.DemandeTropRapprochee:
					return UI2Strings.Format("ui2_suppr_refus_trop_rapproche", langue,
						"You just cancelled a request. Try again in {0}.", delai);
				case UI2SuppressionDeCompte.Issue.AppareilNonReconnu:
					return UI2Strings.Resolve("ui2_suppr_refus_appareil", langue,
						"This device is no longer recognised for this account. Restart the game and try again.");
				case UI2SuppressionDeCompte.Issue.ConflitDeClef:
					return UI2Strings.Resolve("ui2_suppr_refus_conflit", langue,
						"The request changed along the way. Close and start again.");
				case UI2SuppressionDeCompte.Issue.SessionExpiree:
				case UI2SuppressionDeCompte.Issue.SessionAbsente:
					return UI2Strings.Resolve("ui2_suppr_refus_session", langue,
						"Your session has expired. Sign back in to start over.");
				case UI2SuppressionDeCompte.Issue.Transport:
				case UI2SuppressionDeCompte.Issue.ServeurIndisponible:
					return UI2Strings.Resolve("ui2_suppr_refus_reseau", langue,
						"The server can't be reached. Check your connection and try again.");
				case UI2SuppressionDeCompte.Issue.PseudoInconnu:
					return UI2Strings.Resolve("ui2_suppr_profil_absent", langue,
						"Your account is still loading. Try again in a moment.");
				case UI2SuppressionDeCompte.Issue.PreuveManquante:
					return UI2Strings.Resolve("ui2_suppr_mdp_requis", langue,
						"Enter your password to continue.");
				default:
					return UI2Strings.Resolve("ui2_suppr_refus_generique", langue,
						"The request was refused. Try again in a moment.");
			}
		}

		/// <summary>
		/// Acknowledges the result: the session is forgotten, the deletion mark is kept on the device
		/// when the deletion is scheduled, the modal closes and the title screen is shown.
		/// </summary>
		private void Compris()
		{
			Debug.Log("[BBBUI2] " + Tag + " decision=compris issue=" + (resultat == null ? "sans-resultat" : resultat.issue.ToString()));
			// The session ends before the modal closes.
			OublierLaSessionEtPoserLaMarque();
			Fermer();
			RevenirAuTitre();
		}

		private void OublierLaSessionEtPoserLaMarque()
		{
			string pourquoi;
			if (!UI2CompteAppareil.OublierLaSessionDeCompte(out pourquoi))
			{
				Debug.LogWarning("[BBBUI2] " + Tag + " oubli-session=echec cause=" + pourquoi);
			}

			// The mark is written only for a deletion the server confirmed as scheduled; an
			// uncertain or refused answer still ends the session but leaves no mark.
			if (resultat == null || !resultat.Programmee)
			{
				// Without a scheduled deletion no mark is written.
				Debug.Log("[BBBUI2] " + Tag + " marque=laissee-en-doute cause="
					+ (resultat == null ? "sans-resultat" : resultat.issue.ToString()));
				return;
			}
			string pourquoiPasMarque;
			// Called after OublierLaSessionDeCompte; it still reads IdentifiantDeSession, so
			// reordering these calls changes which identifier the mark is written for.
			if (!UI2CompteAppareil.TryConfirmerLaMarqueDeSuppression(UI2CompteAppareil.IdentifiantDeSession,
				resultat.echeanceUtc, out pourquoiPasMarque))
			{
				Debug.LogWarning("[BBBUI2] " + Tag + " marque=non-confirmee cause=" + pourquoiPasMarque);
			}
		}

		private void Fermer()
		{
			UI2Menus.CloseTop();
		}

		private static bool RevenirAuTitre()
		{
			// Outside play mode, without a UIManager or without the title screen in the catalog,
			// only the modal is closed and false is returned.
			if (!Application.isPlaying || !Singleton<UIManager>.InstanceExists || !UI2Menus.Has("UI2TitleScreen"))
			{
				Debug.LogWarning("[BBBUI2] " + Tag + " retour-titre=impossible consequence=modale-fermee-seulement");
				return false;
			}
			// Every menu is popped before the title opens, so no screen from the deleted session
			// stays on the stack.
			Singleton<UIManager>.Instance.PopAllMenus();
			return UI2Menus.Open("UI2TitleScreen");
		}

		// ------------------------------------------------------------------------
		// Escape: leaves the password field first, then takes the page's harmless action.
		// ------------------------------------------------------------------------
		private void Update()
		{
			if (!Application.isPlaying || !IsOpen || !IsTopMenu())
			{
				return;
			}

			if (!ReadCancelDown())
			{
				return;
			}

			// While a request is out, escape waits for the answer.
			if (envoiEnVol)
			{
				return;
			}

			// The first escape only leaves the password field; a second one takes the page's
			// action.
			if (Defocaliser())
			{
				return;
			}

			GesteSansConsequence();
		}

		private bool Defocaliser()
		{
			if (champMotDePasse == null || !champMotDePasse.isFocused)
			{
				return false;
			}

			// false keeps the typed text; focus moves to the back button so the next escape goes
			// back.
			champMotDePasse.DeactivateInputField(false);
			Selectionner(boutonRetour);
			return true;
		}

		private void RendreLeFocus()
		{
			if (!Application.isPlaying)
			{
				return;
			}

			switch (page)
			{
				case Page.Avant:
					Selectionner(boutonGarder);
					break;
				case Page.Confirmer:
					// A guest has no password field, so focus goes to the back button instead.
					if (compteComplet && champMotDePasse != null && champMotDePasse.gameObject.activeInHierarchy)
					{
						SelectionnerObjet(champMotDePasse.gameObject);
					}
					else
					{
						Selectionner(boutonRetour);
					}
					break;
				default:
					Selectionner(boutonCompris);
					break;
			}
		}

		private static void Selectionner(UI2ButtonStyle style)
		{
			if (style != null)
			{
				SelectionnerObjet(style.gameObject);
			}
		}

		private static void SelectionnerObjet(GameObject cible)
		{
			// Inactive objects are not selected, since Unity's event system would route input to a
			// hidden control.
			if (cible == null || !cible.activeInHierarchy || EventSystem.current == null)
			{
				return;
			}
			EventSystem.current.SetSelectedGameObject(cible);
		}
	}
}
