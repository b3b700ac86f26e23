/*
 * Maps a player's creation records and content identifiers to display terms, glyph names and tints
 * for a result screen, and decides whether its equip button can be pressed. VisibiliteDe derives a
 * gallery visibility from a dossier, and EtatDuContenuDe folds the cosmetic or character package
 * state into one content state. EtatDEquipementDe and BoutonDEquipementActif then combine the
 * equip request state with that content state. DemanderLEquipement sends equip requests either to
 * the replaceable TransportDEquipementPourLesBancs delegate or to UI2Cosmetiques. Static
 * ContenuRegarde holds the identifier being viewed, and the naming helpers resolve display names
 * and check private names against LongueurMaximaleDuNom.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    public static class UI2Resultat
    {
        public enum EtatDuContenu
        {
            Inconnu = 0,

            EnCours = 1,

            Pret = 2,

            Indisponible = 3
        }

        public enum EtatDEquipement
        {
            Repos = 0,

            EnVol = 1,

            Equipee = 2,

            Refuse = 3
        }

        public enum Visibilite
        {
            Privee = 0,

            Publique = 1,

            EnExamen = 2,

            RetireeParLaModeration = 3
        }

        public const string Tag = "UI2_RESULTAT";

        public const string TermeDuRefusDEquipement = "ui2_u4_equipement_refuse";

        public const string TermeDuProchainMatch = "ui2_u4_equipement_prochain_match";

        public const string TermeDeLaRegleClassee = "ui2_u4_classee";

        /// <summary>
        /// When this is non-null, DemanderLEquipement passes every request to it (identifier, piece
        /// flag, completion callback) and skips UI2Cosmetiques entirely. The callback receives a
        /// success flag and a reason string.
        /// </summary>
        public static Action<string, bool, Action<bool, string>> TransportDEquipementPourLesBancs;

        /// <summary>
        /// The order of checks sets precedence. A null dossier is Privee, removal by moderation
        /// outranks review, and review outranks the publiee flag. Example: a dossier that is both
        /// removed and in Examen yields RetireeParLaModeration.
        /// </summary>
        public static Visibilite VisibiliteDe(UI2Creation.Dossier dossier)
        {
            if (dossier == null)
            {
                return Visibilite.Privee;
            }

            if (dossier.retireeParLaModeration)
            {
                return Visibilite.RetireeParLaModeration;
            }

            if (dossier.Etat == UI2Creation.EtatDeDossier.Examen)
            {
                return Visibilite.EnExamen;
            }

            return dossier.publiee ? Visibilite.Publique : Visibilite.Privee;
        }

        public static string TermeDeVisibilite(Visibilite visibilite)
        {
            switch (visibilite)
            {
                case Visibilite.Publique: return "ui2_u4_visibilite_publique";
                case Visibilite.EnExamen: return "ui2_u4_visibilite_examen";
                case Visibilite.RetireeParLaModeration: return "ui2_u4_visibilite_retiree";
                default: return "ui2_u4_visibilite_privee";
            }
        }

        public static string PhraseDeVisibilite(Visibilite visibilite)
        {
            switch (visibilite)
            {
                case Visibilite.Publique: return "ui2_u4_visibilite_publique_suite";
                case Visibilite.EnExamen: return "ui2_u4_visibilite_examen_suite";
                case Visibilite.RetireeParLaModeration: return "ui2_u4_visibilite_retiree_suite";
                default: return "ui2_u4_visibilite_privee_suite";
            }
        }

        public static string GlypheDeVisibilite(Visibilite visibilite)
        {
            switch (visibilite)
            {
                case Visibilite.Publique: return "Globe";
                case Visibilite.EnExamen: return "MagnifyingGlass";
                case Visibilite.RetireeParLaModeration: return "EyeSlash";
                default: return "Lock";
            }
        }

        /// <summary>
        /// Any value not listed, including Privee, falls back to the neutral UI2Clair.Teinte.
        /// </summary>
        public static UnityEngine.Color TeinteDeVisibilite(Visibilite visibilite)
        {
            switch (visibilite)
            {
                case Visibilite.Publique: return UI2Clair.Accents.MenthePale;
                case Visibilite.EnExamen: return UI2Clair.BleuPale;
                case Visibilite.RetireeParLaModeration: return UI2Clair.DangerPale;
                default: return UI2Clair.Teinte;
            }
        }

        /// <summary>
        /// True for Publique and EnExamen only; Privee and RetireeParLaModeration return false.
        /// </summary>
        public static bool DejaEngageeDansLaGalerie(Visibilite visibilite)
        {
            return visibilite == Visibilite.Publique || visibilite == Visibilite.EnExamen;
        }

        /// <summary>
        /// Null or empty identifiers are Inconnu. Identifiers whose kind is neither cosmetic nor
        /// character are reported as Pret, since no package state is looked up for them.
        /// </summary>
        public static EtatDuContenu EtatDuContenuDe(string identifiant)
        {
            if (string.IsNullOrEmpty(identifiant))
            {
                return EtatDuContenu.Inconnu;
            }

            UI2ContenuDescripteur.Sorte sorte = UI2ContenuDescripteur.SorteDeLIdentifiant(identifiant);

            if (sorte == UI2ContenuDescripteur.Sorte.Cosmetique)
            {
                UI2PaquetsDeCosmetique.Etat etat = UI2PaquetsDeCosmetique.EtatDe(identifiant);
                return Traduire(etat == UI2PaquetsDeCosmetique.Etat.EnCours,
                                etat == UI2PaquetsDeCosmetique.Etat.Pret,
                                etat == UI2PaquetsDeCosmetique.Etat.Refuse,
                                UI2PaquetsDeCosmetique.EstUnRefusTemporaire(identifiant));
            }

            if (sorte == UI2ContenuDescripteur.Sorte.Personnage)
            {
                UI2PaquetsDePersonnage.Etat etat = UI2PaquetsDePersonnage.EtatDe(identifiant);
                return Traduire(etat == UI2PaquetsDePersonnage.Etat.EnCours,
                                etat == UI2PaquetsDePersonnage.Etat.Pret,
                                etat == UI2PaquetsDePersonnage.Etat.Refuse,
                                UI2PaquetsDePersonnage.EstUnRefusTemporaire(identifiant));
            }

            return EtatDuContenu.Pret;
        }

        /// <summary>
        /// Ready wins first, then in progress, and a refusal marked temporary still counts as in
        /// progress rather than unavailable. Example: refuse true with temporaire true gives
        /// EnCours; refuse true with temporaire false gives Indisponible; all flags false gives
        /// Inconnu.
        /// </summary>
        private static EtatDuContenu Traduire(bool enCours, bool pret, bool refuse, bool temporaire)
        {
            if (pret)
            {
                return EtatDuContenu.Pret;
            }

            if (enCours || (refuse && temporaire))
            {
                return EtatDuContenu.EnCours;
            }

            return refuse ? EtatDuContenu.Indisponible : EtatDuContenu.Inconnu;
        }

        /// <summary>
        /// Pret and Inconnu map to an empty term, so callers get no sentence for those states.
        /// </summary>
        public static string PhraseDuContenu(EtatDuContenu etat)
        {
            switch (etat)
            {
                case EtatDuContenu.EnCours: return "ui2_u4_contenu_en_cours";
                case EtatDuContenu.Indisponible: return "ui2_u4_contenu_indisponible";
                default: return string.Empty;
            }
        }

        public static string GlypheDuContenu(EtatDuContenu etat)
        {
            switch (etat)
            {
                case EtatDuContenu.EnCours: return "ArrowsClockwise";
                case EtatDuContenu.Indisponible: return "WarningCircle";
                default: return "CheckSimple";
            }
        }

        public static UnityEngine.Color TeinteDuContenu(EtatDuContenu etat)
        {
            switch (etat)
            {
                case EtatDuContenu.EnCours: return UI2Clair.BleuPale;
                case EtatDuContenu.Indisponible: return UI2Clair.Accents.OrangePale;
                default: return UI2Clair.Teinte;
            }
        }

        /// <summary>
        /// Equipping is blocked while the package is in progress or unavailable; Inconnu and Pret
        /// do not block it.
        /// </summary>
        public static bool EquipementEmpeche(EtatDuContenu etat)
        {
            return etat == EtatDuContenu.EnCours || etat == EtatDuContenu.Indisponible;
        }

        /// <summary>
        /// The flags are checked in order, so an in-flight request hides an already-worn or refused
        /// state.
        /// </summary>
        public static EtatDEquipement EtatDEquipementDe(bool enVol, bool porte, bool refuse)
        {
            if (enVol)
            {
                return EtatDEquipement.EnVol;
            }

            if (porte)
            {
                return EtatDEquipement.Equipee;
            }

            return refuse ? EtatDEquipement.Refuse : EtatDEquipement.Repos;
        }

        public static string TermeDuBoutonDEquipement(EtatDEquipement etat)
        {
            switch (etat)
            {
                case EtatDEquipement.EnVol: return "ui2_u4_equipement_en_vol";
                case EtatDEquipement.Equipee: return "ui2_u4_equipee";
                default: return "ui2_u4_equiper";
            }
        }

        /// <summary>
        /// The button is enabled only from Repos or Refuse, so a refused attempt can be retried,
        /// and only when the content state does not block equipping. Example: Refuse with Pret is
        /// enabled; Refuse with EnCours is not.
        /// </summary>
        public static bool BoutonDEquipementActif(EtatDEquipement etat, EtatDuContenu contenu)
        {
            return (etat == EtatDEquipement.Repos || etat == EtatDEquipement.Refuse) && !EquipementEmpeche(contenu);
        }

        /// <summary>
        /// True only while matchmaking is not inactive and the current mode is ranked.
        /// </summary>
        public static bool EnFileClassee
        {
            get
            {
                return UI2Matchmaking.Courant != UI2Matchmaking.Etat.Inactif && UI2Matchmaking.ModeClassePourTelemetrie();
            }
        }

        /// <summary>
        /// Whole creatures (piece false) are compared with the player's creature, while pieces also
        /// need a category. Generated pieces must match exactly, by ordinal comparison, what
        /// UI2CreationsServies reports as equipped in that category. Other pieces compare
        /// case-insensitively against the canonical key of the identifier.
        /// </summary>
        public static bool EstPorte(string identifiant, bool piece, string categorie)
        {
            if (string.IsNullOrEmpty(identifiant))
            {
                return false;
            }

            if (!piece)
            {
                return UI2Cosmetiques.EstLaCreatureDuJoueur(identifiant);
            }

            if (string.IsNullOrEmpty(categorie))
            {
                return false;
            }

            if (UI2Cosmetiques.EstUnePieceGeneree(identifiant))
            {
                return string.Equals(
                    UI2CreationsServies.EquipeeDans(UI2Cosmetiques.CreatureDuJoueur, categorie),
                    identifiant,
                    StringComparison.Ordinal);
            }

            return string.Equals(
                UI2Cosmetiques.ObjetDe(UI2Cosmetiques.CreatureDuJoueur, categorie),
                UI2Cosmetiques.CleCanonique(identifiant),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// fini may be null, and both UI2Cosmetiques paths check it before calling. The piece path
        /// unpacks the verdict into its reussi and raison fields.
        /// </summary>
        public static void DemanderLEquipement(string identifiant, bool piece, Action<bool, string> fini)
        {
            if (TransportDEquipementPourLesBancs != null)
            {
                TransportDEquipementPourLesBancs(identifiant, piece, fini);
                return;
            }

            if (piece)
            {
                UI2Cosmetiques.DemanderLEquipementDeduit(
                    UI2Cosmetiques.CreatureDuJoueur,
                    identifiant,
                    delegate (UI2Cosmetiques.VerdictDEquipement verdict)
                    {
                        if (fini != null)
                        {
                            fini(verdict.reussi, verdict.raison);
                        }
                    });
                return;
            }

            UI2Cosmetiques.DemanderLaCreature(
                identifiant,
                delegate (bool ok, string raison)
                {
                    if (fini != null)
                    {
                        fini(ok, raison);
                    }
                });
        }

        /// <summary>
        /// Both setters store an empty string rather than null; empty means no specific content,
        /// which the log shows as the roster.
        /// </summary>
        public static string ContenuRegarde { get; private set; }

        public static void Regarder(string identifiantDuContenu)
        {
            ContenuRegarde = identifiantDuContenu ?? string.Empty;
            UnityEngine.Debug.Log("[BBBUI2] UI2_RESULTAT regarde=" + (ContenuRegarde.Length > 0 ? ContenuRegarde : "(roster)"));
        }

        public static void OublierLObjetRegarde()
        {
            ContenuRegarde = string.Empty;
        }

        /// <summary>
        /// A linear scan that returns the first dossier whose snapshot and result are both served
        /// and whose result identifier matches ordinally. Null entries and entries not yet served
        /// are skipped, so this method does not find a creation that is still pending.
        /// </summary>
        public static UI2Creation.Dossier DossierDuContenu(string identifiantDuContenu)
        {
            if (string.IsNullOrEmpty(identifiantDuContenu))
            {
                return null;
            }

            IList<UI2Creation.Dossier> dossiers = UI2Creation.Dossiers;

            for (int i = 0; i < dossiers.Count; i++)
            {
                UI2Creation.Dossier dossier = dossiers[i];

                if (dossier == null || !dossier.instantane.servi || !dossier.instantane.resultat.servi)
                {
                    continue;
                }

                if (string.Equals(dossier.instantane.resultat.Identifiant, identifiantDuContenu, StringComparison.Ordinal))
                {
                    return dossier;
                }
            }

            return null;
        }

        public static bool EstUneCreationDuJoueur(string identifiantDuContenu)
        {
            return DossierDuContenu(identifiantDuContenu) != null;
        }

        /// <summary>
        /// Returns a default struct when nothing applies. If no served dossier matches, a dossier
        /// awaiting review for the identifier supplies the character id, hash and route from its
        /// agreement package. A served dossier contributes only if it is a creature and was not
        /// removed by moderation. In that case its URL is rebuilt from the character id by
        /// UI2Loadout.RouteDePaquetAttendue instead of being read from the dossier.
        /// </summary>
        public static UI2Loadout.PersonnageGenere PersonnageDuContenu(string identifiantDuContenu)
        {
            UI2Loadout.PersonnageGenere personnage = default(UI2Loadout.PersonnageGenere);

            UI2Creation.Dossier dossier = DossierDuContenu(identifiantDuContenu);

            if (dossier == null)
            {
                UI2Creation.Dossier enAttente = UI2Creation.DossierEnAttenteDAvisDe(identifiantDuContenu);
                if (enAttente != null)
                {
                    personnage.characterId = enAttente.instantane.accord.paquet.characterId;
                    personnage.packageSha256 = enAttente.instantane.accord.paquet.packageHash;
                    personnage.packageUrl = enAttente.instantane.accord.paquet.route;
                    return personnage;
                }
            }

            if (dossier == null || dossier.instantane.genre != UI2CreationContrat.Genre.Creature || dossier.retireeParLaModeration)
            {
                return personnage;
            }

            personnage.characterId = dossier.instantane.resultat.characterId ?? string.Empty;
            personnage.packageSha256 = dossier.instantane.resultat.packageHash ?? string.Empty;
            personnage.packageUrl = UI2Loadout.RouteDePaquetAttendue(personnage.characterId);
            return personnage;
        }

        /// <summary>
        /// For identifiers that are not generated bodies, a studio-form identifier uses its
        /// catalogue display name when that name is non-empty; otherwise the identifier itself is
        /// returned. Generated bodies use the studio name when in studio form; otherwise they use
        /// the private name of the matching dossier, or the fixed "MIRLO" when no dossier is found.
        /// </summary>
        public static string NomDansMesVues(string identifiant)
        {
            if (!UI2Stubs.EstUnCorpsGenere(identifiant))
            {
                if (UI2CreaturesDeStudio.EstDeLaFormeStudio(identifiant))
                {
                    string nomDuCatalogue = UI2CreatureCatalog.NomAffichable(identifiant);
                    if (nomDuCatalogue.Length > 0)
                    {
                        return nomDuCatalogue;
                    }
                }

                return identifiant ?? string.Empty;
            }

            if (UI2CreaturesDeStudio.EstDeLaFormeStudio(identifiant))
            {
                return UI2CreaturesDeStudio.NomAAfficher(identifiant);
            }

            UI2Creation.Dossier dossier = DossierDuContenu(identifiant);
            return dossier == null ? "MIRLO" : NomPrive(dossier);
        }

        /// <summary>
        /// Unknown or null categories log a warning and use the neutral "Package" glyph.
        /// </summary>
        public static string GlypheDeLEmplacement(string categorie)
        {
            switch (categorie)
            {
                case "hats": return "ChapeauHautDeForme";
                case "shoes": return "Botte";
                case "glasses": return "LunettesRondes";
                case "boomerangs": return "Boomerang";
                default:
                    UnityEngine.Debug.LogWarning("[BBBUI2] UI2_RESULTAT categorie inconnue=" + (categorie ?? "(nulle)") + " consequence=glyphe-neutre");
                    return "Package";
            }
        }

        /// <summary>
        /// A non-empty name set on the dossier wins, then the snapshot's private name when both the
        /// snapshot and that name are marked as served, then the fixed fallback "MIRLO".
        /// </summary>
        public static string NomPrive(UI2Creation.Dossier dossier)
        {
            if (dossier == null)
            {
                return string.Empty;
            }

            if (dossier.nomPrive.Length > 0)
            {
                return dossier.nomPrive;
            }

            if (dossier.instantane.servi && dossier.instantane.nomPriveServi && !string.IsNullOrEmpty(dossier.instantane.nomPrive))
            {
                return dossier.instantane.nomPrive;
            }

            return "MIRLO";
        }

        public static string NomPourAutrui(UI2Creation.Dossier dossier)
        {
            return string.Empty;
        }

        /// <summary>
        /// Returns an empty string when the name is acceptable, otherwise a message term. Checks
        /// run on the trimmed name in this order: empty, longer than LongueurMaximaleDuNom (24),
        /// then any control character. Example: "  Bob  " trims to "Bob" and passes, while 25
        /// letters return the length term.
        /// </summary>
        public static string RefusDeForme(string nom)
        {
            string propre = (nom ?? string.Empty).Trim();

            if (propre.Length == 0)
            {
                return "ui2_u4_nom_vide";
            }

            if (propre.Length > LongueurMaximaleDuNom)
            {
                return "ui2_u4_nom_long";
            }

            for (int i = 0; i < propre.Length; i++)
            {
                if (char.IsControl(propre[i]))
                {
                    return "ui2_u4_nom_caracteres";
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Trims the same way as RefusDeForme, and substitutes "MIRLO" for a null, empty or
        /// all-whitespace name.
        /// </summary>
        public static string Normaliser(string nom)
        {
            string propre = (nom ?? string.Empty).Trim();
            return propre.Length == 0 ? "MIRLO" : propre;
        }

        public const string TermeDuNomPrive = "ui2_creation_nom_prive";

        public const int LongueurMaximaleDuNom = 24;
    }
}
