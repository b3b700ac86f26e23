/*
 * Holds the validated, screen-ready view of generated cosmetics served by the backend, along with
 * the rules for admitting raw manifest entries. TryLire checks a raw entry in a fixed order:
 * identifier grammar, kind, known slot, moderation removal, then descriptor validity. It reports
 * the first failure as a reason string. The lookup members read the current backend snapshot only
 * while Servies holds; otherwise they behave as if nothing is owned, removed or equipped. Backend
 * names are kept only for pieces not made by the player. Player pieces take their name from the
 * matching dossier through NomDe.
 */
using SOLVEDEX.Online;
using System;
using System.Collections.Generic;

namespace SOLVEDEX.UI2
{
    public static class UI2CreationsServies
    {
        /// <summary>
        /// Assigned by OrigineServie. Only Creation counts as the player's own piece.
        /// </summary>
        public enum Origine
        {
            Creation = 0,
            Studio = 1,
            Autre = 2,
        }

        /// <summary>Pièce servie et validée, prête pour l'écran.</summary>
        public struct Creation
        {
            public string id;
            public string emplacement;
            public UI2ContenuDescripteur descripteur;
            public Origine origine;
            public string nomFr;
            public string nomEn;

            /// <summary>
            /// TryLire stores an empty portrait route when the served URL is not the canonical one,
            /// so such a piece reports no portrait.
            /// </summary>
            public bool AUnPortrait
            {
                get { return !string.IsNullOrEmpty(descripteur.portraitUrl); }
            }

            /// <summary>
            /// An entry served with no origin is mapped to Creation by OrigineServie, so it counts
            /// as the player's.
            /// </summary>
            public bool EstDuJoueur
            {
                get { return origine == Origine.Creation; }
            }
        }

        /// <summary>Entrée brute du ProductionManifest. Aucun champ optionnel n'y est déduit à l'écran.</summary>
        public struct Brute
        {
            public string kind;
            public string id;
            public string slot;
            public string packageSha256;
            public string packageUrl;
            public string portraitUrl;
            public int packageFormatVersion;
            public long packageBytes;
            public string origine;
            public string nomFr;
            public string nomEn;
        }

        public const string Tag = "UI2_CREATIONS_SERVIES";
        /// <summary>
        /// Applied after trimming. A name of 49 characters or more is dropped by NomServiRecevable.
        /// </summary>
        public const int LongueurMaxDUnNomServi = 48;

        /// <summary>
        /// A shared empty list. Callers only ever get it wrapped read-only, so it stays empty.
        /// </summary>
        private static readonly List<Creation> Aucune = new List<Creation>();

        // ---------------------------------------------------------- lecture

        /// <summary>
        /// Les créations servies avec l'inventaire cosmétique. Elles vivent
        /// dans sa reponse, pas dans le manifeste livre.
        /// </summary>
        public static bool Servies
        {
            // All snapshot-based lookups in this class depend on this check: the backend must be
            // online, the snapshot present, and cosmetics loaded.
            get
            {
                UI2BackendSnapshot snap = UI2Stubs.BackendSnapshot;
                return UI2Stubs.BackendEnLigne && snap != null && snap.CosmeticsLoaded;
            }
        }

        public static IList<Creation> Possedees
        {
            get
            {
                // AsReadOnly wraps the list without copying it, so callers see later changes to
                // the snapshot list but cannot modify it themselves.
                if (!Servies) return Aucune.AsReadOnly();
                return UI2Stubs.BackendSnapshot.CosmeticGenerated.AsReadOnly();
            }
        }

        public static List<Creation> PossedeesDans(string emplacement)
        {
            List<Creation> resultat = new List<Creation>();
            // An unknown slot gives an empty list. Otherwise pieces are matched by ordinal
            // comparison against the normalized slot name.
            string slot = UI2Cosmetiques.EmplacementConnu(emplacement);
            if (slot.Length == 0) return resultat;
            IList<Creation> toutes = Possedees;
            for (int i = 0; i < toutes.Count; i++)
            {
                if (string.Equals(toutes[i].emplacement, slot, StringComparison.Ordinal)) resultat.Add(toutes[i]);
            }
            return resultat;
        }

        public static bool TryTrouver(string id, out Creation creation)
        {
            creation = default(Creation);
            // Identifiers rejected by EstUnePieceGeneree never reach the scan. The scan is linear
            // and returns the first piece with an exactly equal id.
            if (string.IsNullOrEmpty(id) || !UI2Cosmetiques.EstUnePieceGeneree(id)) return false;
            IList<Creation> toutes = Possedees;
            for (int i = 0; i < toutes.Count; i++)
            {
                if (string.Equals(toutes[i].id, id, StringComparison.Ordinal))
                {
                    creation = toutes[i];
                    return true;
                }
            }
            return false;
        }

        public static bool EstUneCreationServie(string id)
        {
            Creation creation;
            return TryTrouver(id, out creation) && creation.EstDuJoueur;
        }

        public static bool EstUnePieceDeStudioServie(string id)
        {
            Creation creation;
            return TryTrouver(id, out creation) && creation.origine == Origine.Studio;
        }

        public static bool EstUnePieceServie(string id)
        {
            Creation creation;
            return TryTrouver(id, out creation);
        }

        /// <summary>
        /// Pièce retirée par la modération, selon l'inventaire servi.
        /// </summary>
        public static bool EstRetiree(string id)
        {
            // Outside Servies, every id reads as not removed.
            return Servies
                   && !string.IsNullOrEmpty(id)
                   && UI2Stubs.BackendSnapshot.CosmeticGeneratedRevoked.Contains(id);
        }

        public static List<string> Retirees
        {
            get
            {
                // Returns a fresh copy, so callers may modify it without touching the snapshot.
                if (!Servies) return new List<string>();
                return new List<string>(UI2Stubs.BackendSnapshot.CosmeticGeneratedRevoked);
            }
        }

        /// <summary>
        /// Pièce actuellement portée pour la créature servie, ou "" si l'écran ne
        /// peut pas l'affirmer.
        /// </summary>
        public static string EquipeeDans(string creature, string emplacement)
        {
            string slot = UI2Cosmetiques.EmplacementConnu(emplacement);
            if (slot.Length == 0 || string.IsNullOrEmpty(creature) || !Servies) return string.Empty;
            // The snapshot's equip data belongs to a single creature. Both names are converted to
            // backend identifiers and compared ignoring case. For a different creature the method
            // returns empty rather than guessing.
            if (!string.Equals(
                    UI2Cosmetiques.IdentifiantDeCreaturePourLeBackend(
                        UI2Stubs.BackendSnapshot.CosmeticsCreature),
                    UI2Cosmetiques.IdentifiantDeCreaturePourLeBackend(creature),
                    StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            string equipee;
            // A slot missing from the map and a slot mapped to null both give an empty string.
            if (!UI2Stubs.BackendSnapshot.CosmeticGeneratedEquipped.TryGetValue(slot, out equipee)) return string.Empty;
            return equipee ?? string.Empty;
        }

        public static string NomDe(string id)
        {
            Creation creation;
            // Only non-player pieces use the backend name. Player pieces, or served pieces with no
            // usable name, fall back to the dossier's private name. When no dossier matches
            // either, the fixed literal is returned.
            if (TryTrouver(id, out creation) && !creation.EstDuJoueur)
            {
                string nom = NomServi(creation, UI2Strings.CurrentLanguageCode());
                if (nom.Length > 0) return nom;
            }
            UI2Creation.Dossier dossier = UI2Resultat.DossierDuContenu(id);
            if (dossier == null)
            {
                return "MIRLO";
            }
            return UI2Resultat.NomPrive(dossier);
        }

        /// <summary>Nom de la langue demandée. À défaut, l'autre nom servi ; jamais d'invention locale.</summary>
        public static string NomServi(Creation piece, string langue)
        {
            // After trimming, a language starting with "fr" in any case selects French; anything
            // else, null included, selects English. For example, "fr-CA" takes nomFr, falls back
            // to nomEn if nomFr is empty, and returns an empty string if both are missing.
            bool aVoeuFrancais = !string.IsNullOrEmpty(langue)
                                 && langue.Trim().StartsWith(
                                        "fr", StringComparison.OrdinalIgnoreCase);
            string prefere = aVoeuFrancais ? piece.nomFr : piece.nomEn;
            if (string.IsNullOrEmpty(prefere)) prefere = aVoeuFrancais ? piece.nomEn : piece.nomFr;
            return prefere ?? string.Empty;
        }

        /// <summary>Nom borné et sans balise ; vide si rien d'autre ne peut être affirmé.</summary>
        public static string NomServiRecevable(string nom)
        {
            // Trims the name, then requires a length from 1 to 48 with no control characters or
            // angle brackets. For example, "  Hat  " becomes "Hat", while "<b>x</b>" becomes an
            // empty string.
            string propre = (nom ?? string.Empty).Trim();
            if (propre.Length == 0 || propre.Length > LongueurMaxDUnNomServi) return string.Empty;
            for (int i = 0; i < propre.Length; i++)
            {
                if (Char.IsControl(propre[i]) || propre[i] == '<' || propre[i] == '>') return string.Empty;
            }
            return propre;
        }

        /// <summary>Jamais inféré : une valeur absente ou vide vaut Creation, toute valeur inconnue passe par Autre.</summary>
        public static Origine OrigineServie(string origin)
        {
            // Null, empty or whitespace-only input gives Creation. "studio" in any case gives
            // Studio. Every other value gives Autre.
            string valeur = (origin ?? string.Empty).Trim();
            if (valeur.Length == 0 || string.Equals(valeur, "creation", StringComparison.OrdinalIgnoreCase)) return Origine.Creation;
            if (string.Equals(valeur, "studio", StringComparison.OrdinalIgnoreCase)) return Origine.Studio;
            return Origine.Autre;
        }

        /// <summary>
        /// Entrée du tableau existant des cosmétiques pour une création servie.
        /// </summary>
        public static UI2Stubs.Cosmetique CommeCosmetique(Creation creation)
        {
            // Rarity is fixed at 0 and the piece is always marked owned. It counts as equipped
            // only when the exact id is the one EquipeeDans reports for the creature of the served
            // cosmetics.
            return new UI2Stubs.Cosmetique
            {
                cle = creation.id,
                categorie = creation.emplacement,
                nom = NomDe(creation.id),
                rarete = 0,
                possede = true,
                equipe = string.Equals(
                    EquipeeDans(
                        UI2Stubs.CreatureDesCosmetiquesServis,
                        creation.emplacement),
                    creation.id, StringComparison.Ordinal),
                chapeau = HatType.None,
            };
        }


        /// <summary>
        /// Requires exactly 36 characters: the "cos_" prefix followed by 32 lowercase hex digits.
        /// Uppercase hex digits are rejected.
        /// </summary>
        public static bool IdentifiantRecevable(string id)
        {
            // Le préfixe et la suite hexadécimale ferment le cache d'image :
            // un identifiant libre ne doit pas lire un fichier.
            if (string.IsNullOrEmpty(id)
                || id.Length != ("cos_".Length + 32)
                || !id.StartsWith("cos_", StringComparison.Ordinal))
            {
                return false;
            }
            for (int i = "cos_".Length; i < id.Length; i++)
            {
                char c = id[i];
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                {
                    return false;
                }
            }
            return true;
        }

        public static string RouteDuPortrait(string id, string servie)
        {
            // An empty served URL or an empty id gives no route. Only the canonical route, or that
            // route with ".png" appended, is accepted, and it is always returned without the
            // extension. Anything else is logged with a masked URL and dropped, and the piece
            // keeps no thumbnail.
            string url = (servie ?? string.Empty).Trim();
            if (url.Length == 0 || string.IsNullOrEmpty(id)) return string.Empty;
            string canonique = UI2ContenuDescripteur.RouteDePortraitAttendue(
                UI2ContenuDescripteur.Sorte.Cosmetique, id);
            if (string.Equals(url, canonique, StringComparison.Ordinal)
                || string.Equals(url, canonique + ".png", StringComparison.Ordinal))
            {
                return canonique;
            }
            UnityEngine.Debug.LogWarning(
                "[BBBUI2] UI2_CREATIONS_SERVIES_PORTRAIT_HORS_GRAMMAIRE id=" + id
                + " url=" + UI2Loadout.MasquerUneUrl(url)
                + " consequence=creation-conservee-sans-vignette");
            return string.Empty;
        }

        // -------------------------------------------------------- validation

        /// <summary>
        /// Lit une entrée brute. Kind, s'il est présent, doit être un
        /// cosmétique. Les pièces d'une autre origine que la création du
        /// joueur restent hors Mes créations.
        /// </summary>
        public static bool TryLire(Brute? brute, ICollection<string> retirees, out Creation creation, out string raison)
        {
            // Each check below sets raison and stops at the first failure. On failure, creation
            // stays at its default value.
            creation = default(Creation);
            raison = string.Empty;
            if (!brute.HasValue)
            {
                raison = "element-nul";
                return false;
            }

            Brute une = brute.Value;
            string id = (une.id ?? string.Empty).Trim();
            if (!IdentifiantRecevable(id))
            {
                raison = "identifiant-hors-grammaire";
                return false;
            }

            // A missing or blank kind is accepted; only a present value other than "cosmetic" is
            // refused.
            string nature = (une.kind ?? string.Empty).Trim();
            if (nature.Length > 0 && !string.Equals(nature, "cosmetic", StringComparison.OrdinalIgnoreCase))
            {
                raison = "kind=" + nature;
                return false;
            }

            // The stored slot is the normalized value returned by EmplacementConnu, not the raw
            // text.
            string emplacement = UI2Cosmetiques.EmplacementConnu((une.slot ?? string.Empty).Trim());
            if (emplacement.Length == 0)
            {
                raison = "emplacement-inconnu";
                return false;
            }

            // A null removal collection skips this check.
            if (retirees != null && retirees.Contains(id))
            {
                raison = "retiree-par-la-moderation";
                return false;
            }

            // All text fields are trimmed before use. The portrait route has already been reduced
            // to the canonical route or an empty string by RouteDuPortrait.
            UI2ContenuDescripteur descripteur = new UI2ContenuDescripteur
            {
                sorte = UI2ContenuDescripteur.Sorte.Cosmetique,
                id = id,
                packageFormatVersion = une.packageFormatVersion,
                packageSha256 = (une.packageSha256 ?? string.Empty).Trim(),
                packageBytes = une.packageBytes,
                packageUrl = (une.packageUrl ?? string.Empty).Trim(),
                portraitUrl = RouteDuPortrait(id, une.portraitUrl),
            };
            if (!descripteur.Valide)
            {
                raison = "descripteur-hors-grammaire";
                return false;
            }

            Origine origine = OrigineServie(une.origine);
            // An unknown origin does not reject the entry. The piece is still returned, with a
            // warning logged.
            if (origine == Origine.Autre)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_CREATIONS_SERVIES_ORIGINE_INCONNUE id=" + id
                                             + " origin=" + (une.origine ?? string.Empty).Trim() + " consequence=piece-listee-hors-mes-creations");
            }
            // Player creations get empty names on purpose, which sends NomDe to the dossier's
            // private name. Other origins keep only names that pass NomServiRecevable.
            bool nomDuBackend = origine != Origine.Creation;
            creation = new Creation
            {
                id = id,
                emplacement = emplacement,
                descripteur = descripteur,
                origine = origine,
                nomFr = nomDuBackend ? NomServiRecevable(une.nomFr) : string.Empty,
                nomEn = nomDuBackend ? NomServiRecevable(une.nomEn) : string.Empty,
            };
            return true;
        }
    }
}
