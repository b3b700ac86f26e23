/*
 * Defines roster identities: a runtime package identity made of a character id and a lowercase
 * SHA-256 hash, a key that is either a built-in type or such an identity, and a holder for a
 * resolved entry. A pinning helper copies a fixed set of tuning fields from an authoritative cast
 * character onto a body and checks that the copy holds. A marker component ties a body's
 * GameObject to a character id and a template, and is usable only while that template is still
 * alive.
 */
using System;
using SOLVEDEX.Net.Attestation;
using UnityEngine;

namespace Refonte.Hermes
{
    /// <summary>
    /// Stable identity of a runtime character package: character id and
    /// package SHA-256 hash.
    /// </summary>
    [Serializable]
    public struct HermesRuntimeCharacterIdentity : IEquatable<HermesRuntimeCharacterIdentity>
    {
        [SerializeField] private string characterId;
        [SerializeField] private string packageHash;

        public string CharacterId { get { return characterId; } }
        public string PackageHash { get { return packageHash; } }

        /// <summary>
        /// Both arguments are validated and an invalid one throws; the hash format is checked by
        /// HermesRuntimeCompilerCore.IsSha256. The hash is stored lowercased, while the id is
        /// stored exactly as given.
        /// </summary>
        public HermesRuntimeCharacterIdentity(string characterId, string packageHash)
        {
            if (string.IsNullOrWhiteSpace(characterId))
            {
                throw new ArgumentException("character_id absent", nameof(characterId));
            }
            if (!HermesRuntimeCompilerCore.IsSha256(packageHash))
            {
                throw new ArgumentException("package_hash n'est pas un SHA-256", nameof(packageHash));
            }
            this.characterId = characterId;
            this.packageHash = packageHash.ToLowerInvariant();
        }

        /// <summary>
        /// Serialized or default-constructed values skip the constructor checks, so this re-checks
        /// them; a default identity with null fields is invalid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return !string.IsNullOrWhiteSpace(characterId)
                    && HermesRuntimeCompilerCore.IsSha256(packageHash);
            }
        }

        /// <summary>
        /// The id compares case-sensitively, the hash ignoring case. For example, the same id with
        /// an uppercase hash and a lowercase hash counts as equal.
        /// </summary>
        public bool Equals(HermesRuntimeCharacterIdentity other)
        {
            return string.Equals(
                    characterId,
                    other.characterId,
                    StringComparison.Ordinal)
                && string.Equals(
                    packageHash,
                    other.packageHash,
                    StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is HermesRuntimeCharacterIdentity && Equals((HermesRuntimeCharacterIdentity)obj);
        }

        /// <summary>
        /// The hash is lowercased here too, so identities that Equals treats as equal also produce
        /// the same hash code.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return ((characterId != null ? characterId.GetHashCode() : 0) * 397)
                    ^ (packageHash != null ? packageHash.ToLowerInvariant().GetHashCode() : 0);
            }
        }
    }

    /// <summary>
    /// Composite roster identity: either a built-in CharacterType or a
    /// runtime package identity.
    /// </summary>
    [Serializable]
    public struct HermesRosterCharacterKey
    {
        [SerializeField] private HermesRosterCharacterKind kind;
        [SerializeField] private CharacterType builtInCharacterType;
        [SerializeField] private HermesRuntimeCharacterIdentity runtimeIdentity;

        public HermesRosterCharacterKind Kind { get { return kind; } }
        public CharacterType BuiltInCharacterType { get { return builtInCharacterType; } }
        public HermesRuntimeCharacterIdentity RuntimeIdentity { get { return runtimeIdentity; } }

        /// <summary>
        /// None is rejected. The runtime identity is left at its default, which is invalid.
        /// </summary>
        public static HermesRosterCharacterKey BuiltIn(CharacterType characterType)
        {
            if (characterType == CharacterType.None)
            {
                throw new ArgumentException("CharacterType.None n'est pas une entrée roster", nameof(characterType));
            }
            return new HermesRosterCharacterKey
            {
                kind = HermesRosterCharacterKind.BuiltIn,
                builtInCharacterType = characterType,
            };
        }

        /// <summary>
        /// Only valid identities are accepted, and the built-in type is forced to None so the two
        /// kinds cannot be mixed.
        /// </summary>
        public static HermesRosterCharacterKey RuntimePackage(
            HermesRuntimeCharacterIdentity identity
        )
        {
            if (!identity.IsValid)
            {
                throw new ArgumentException("Identité runtime invalide", nameof(identity));
            }
            return new HermesRosterCharacterKey
            {
                kind = HermesRosterCharacterKind.RuntimePackage,
                builtInCharacterType = CharacterType.None,
                runtimeIdentity = identity,
            };
        }
    }

    /// <summary>
    /// Resolved roster entry: a built-in prefab or a compiled runtime package.
    /// </summary>
    public sealed class HermesResolvedRosterCharacter
    {
        public HermesRosterCharacterKey key;
        public Character builtInPrefab;
        public HermesRuntimeCompilerCore.CharacterPackage runtimePackage;
        public string displayName;
    }

    public static class HermesCorpsCanonique
    {
        public const string Tag = "HERMES_CORPS_CANONIQUE";

        /// <summary>
        /// Names exactly the fields that Piner copies and EstPine compares; all three must change
        /// together.
        /// </summary>
        public static readonly string[] ChampsPines =
        {
            "characterOffset",
            "shadowOffset",
            "groundSlamDelayOnSpawn",
            "slicedFaceplantDelay",
            "colorTeamOne",
            "colorTeamTwo",
            "idleFace",
            "blinkFace",
            "victoryFace",
            "spawnFace",
        };

        /// <summary>Champs que le pin ne touche volontairement pas, avec leur raison.</summary>
        public static readonly string[] ChampsNonPines =
        {
            "characterType:identite-du-corps-REELLEMENT-monte-relue-pour-le-reconstruire",
            "equippedHat:canal-autoritaire-du-snapshot-jamais-recalcule",
            "colorDefault:couleur-d-identite-du-corps-genere",
            "hipJointPosZ:calibre-sur-le-rig-du-corps-echelle-d-ombre-seule",
            "shadowScale:calibre-sur-le-rig-du-corps-echelle-d-ombre-seule",
            "characterMode:pose-par-InitCharacter",
            "facialExpressionTimer:etat-d-execution-remis-par-Reset",
        };

        /// <summary>Copie les champs pinnés du cast autoritaire sur le corps.</summary>
        public static bool Piner(Character corps, Character castAutoritaire)
        {
            // If either side is null, nothing is written; the warning is logged and false is
            // returned.
            if (corps == null || castAutoritaire == null)
            {
                UnityEngine.Debug.LogWarning("[SOLVEDEXNet] " + Tag + "_PIN_SANS_DONNEUR"
                    + " corps=" + (corps != null ? corps.name : "(aucun)")
                    + " cast=" + (castAutoritaire != null ? castAutoritaire.name : "(aucun)")
                    + " action=valeurs-du-corps-conservees-simulation-non-garantie");
                return false;
            }
            // If an assignment throws, the fields copied before it keep their new values, so a
            // false return can mean a partial copy.
            try
            {
                corps.characterOffset = castAutoritaire.characterOffset;
                corps.shadowOffset = castAutoritaire.shadowOffset;
                corps.groundSlamDelayOnSpawn = castAutoritaire.groundSlamDelayOnSpawn;
                corps.slicedFaceplantDelay = castAutoritaire.slicedFaceplantDelay;
                corps.colorTeamOne = castAutoritaire.colorTeamOne;
                corps.colorTeamTwo = castAutoritaire.colorTeamTwo;
                corps.idleFace = castAutoritaire.idleFace;
                corps.blinkFace = castAutoritaire.blinkFace;
                corps.victoryFace = castAutoritaire.victoryFace;
                corps.spawnFace = castAutoritaire.spawnFace;
                return true;
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("[SOLVEDEXNet] " + Tag + "_PIN_ECHOUE"
                    + " reason=" + exception.GetType().Name
                    + " action=corps-conserve-simulation-non-garantie");
                return false;
            }
        }

        /// <summary>True si le corps porte les valeurs du donneur autoritaire sur tous
        /// les champs pinnés.</summary>
        public static bool EstPine(Character corps, Character castAutoritaire)
        {
            // False if either side is null; otherwise every pinned field must compare equal with
            // ==.
            if (corps == null || castAutoritaire == null)
            {
                return false;
            }
            return corps.characterOffset == castAutoritaire.characterOffset
                && corps.shadowOffset == castAutoritaire.shadowOffset
                && corps.groundSlamDelayOnSpawn == castAutoritaire.groundSlamDelayOnSpawn
                && corps.slicedFaceplantDelay == castAutoritaire.slicedFaceplantDelay
                && corps.colorTeamOne == castAutoritaire.colorTeamOne
                && corps.colorTeamTwo == castAutoritaire.colorTeamTwo
                && corps.idleFace == castAutoritaire.idleFace
                && corps.blinkFace == castAutoritaire.blinkFace
                && corps.victoryFace == castAutoritaire.victoryFace
                && corps.spawnFace == castAutoritaire.spawnFace;
        }
    }

    public sealed class HermesCorpsDeSiegeMarqueur : MonoBehaviour
    {
        public string characterId;
        public Character gabarit;
        public const string MarqueurOrphelinTag = "CORPS_MARQUEUR_ORPHELIN";

        /// <summary>
        /// Reuses an existing marker rather than adding a second one, and overwrites both fields. A
        /// null id is stored as an empty string. A null target returns null.
        /// </summary>
        public static HermesCorpsDeSiegeMarqueur Poser(GameObject cible, string characterId, Character gabarit)
        {
            if (cible == null)
            {
                return null;
            }
            HermesCorpsDeSiegeMarqueur marqueur = cible.GetComponent<HermesCorpsDeSiegeMarqueur>();
            if (marqueur == null)
            {
                marqueur = cible.AddComponent<HermesCorpsDeSiegeMarqueur>();
            }
            marqueur.characterId = characterId ?? string.Empty;
            marqueur.gabarit = gabarit;
            return marqueur;
        }

        /// <summary>Marqueur sain d'une coquille, ou null.</summary>
        public static HermesCorpsDeSiegeMarqueur Utilisable(Character coquille)
        {
            // A destroyed template compares equal to null under Unity's equality, so a marker
            // whose template is gone is treated as orphaned. Each such call logs the warning again
            // and returns null.
            if (coquille == null)
            {
                return null;
            }
            HermesCorpsDeSiegeMarqueur marqueur =
                coquille.GetComponent<HermesCorpsDeSiegeMarqueur>();
            if (marqueur == null)
            {
                return null;
            }
            if (marqueur.gabarit != null)
            {
                return marqueur;
            }
            UnityEngine.Debug.LogWarning("[Hermes] " + MarqueurOrphelinTag
                + " corps=" + coquille.name
                + " personnage=" + (string.IsNullOrEmpty(marqueur.characterId)
                    ? "(aucun)" : marqueur.characterId)
                + " cause=gabarit-evince"
                + " action=voie-legacy-du-cast-donneur");
            return null;
        }
    }
}
