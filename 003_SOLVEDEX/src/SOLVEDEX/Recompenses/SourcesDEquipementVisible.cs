using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;

namespace SOLVEDEX.Recompenses
{
    /// <summary>Ce qu’un joueur porte : les clés effectivement représentées.</summary>
    public struct EquipementVisible
    {
        /// <summary>
        /// Null or empty in any field means nothing is worn there; CompleterPar fills only those.
        /// </summary>
        public string aura;
        public string dashTrail;
        public string spawnEffect;
        public string victoryEffect;
        public string boomerang;
        public string skinDeDisque;
        public string palette;
        public string faceplate;

        /// <summary>Les réglages du visage dessiné.</summary>
        public ReglagesDuVisageV30 visage;

        /// <summary>
        /// The disc skin has no kind string here; it is set only through the disc setters.
        /// </summary>
        public string Cle(string kind)
        {
            switch (kind)
            {
                case "aura": return aura;
                case "dash_trail": return dashTrail;
                case "spawn_effect": return spawnEffect;
                case "victory_effect": return victoryEffect;
                case "boomerang": return boomerang;
                case "palette": return palette;
                case "faceplate": return faceplate;
                default: return null;
            }
        }

        /// <summary>Pose la clé du genre donné ; false pour un genre inconnu.</summary>
        public bool Poser(string kind, string contentKey)
        {
            switch (kind)
            {
                case "aura": aura = contentKey; return true;
                case "dash_trail": dashTrail = contentKey; return true;
                case "spawn_effect": spawnEffect = contentKey; return true;
                case "victory_effect": victoryEffect = contentKey; return true;
                // A non-empty key goes to skin or trail according to its kind, leaving the other
                // field untouched.
                case "boomerang":
                    // Vide efface à la fois la traînée et le skin du disque.
                    if (string.IsNullOrEmpty(contentKey))
                    {
                        boomerang = contentKey;
                        skinDeDisque = contentKey;
                    }
                    else PoserLaVueUniqueDuDisque(contentKey);
                    return true;
                case "palette": palette = contentKey; return true;
                case "faceplate": faceplate = contentKey; return true;
                default: return false;
            }
        }

        public void PoserLeSkinDeDisque(string contentKey) => skinDeDisque = contentKey;

        public void PoserLaTraineeDeDisque(string contentKey) => boomerang = contentKey;

        /// <summary>Un skin de disque est du skin, le reste est traînée.</summary>
        public void PoserLaVueUniqueDuDisque(string contentKey)
        {
            // An empty key never clears anything here.
            if (string.IsNullOrEmpty(contentKey)) return;
            if (DisqueDeSkin.EstUnSkinDeDisque(contentKey)) skinDeDisque = contentKey;
            else boomerang = contentKey;
        }

        /// <summary>Complète les champs vides par ceux de l’autre, sans écraser ce qui est déjà porté.</summary>
        public EquipementVisible CompleterPar(EquipementVisible autre)
        {
            // Works on a copy because this is a struct; the receiver is not changed.
            EquipementVisible resultat = this;
            if (string.IsNullOrEmpty(resultat.aura)) resultat.aura = autre.aura;
            if (string.IsNullOrEmpty(resultat.dashTrail)) resultat.dashTrail = autre.dashTrail;
            if (string.IsNullOrEmpty(resultat.spawnEffect)) resultat.spawnEffect = autre.spawnEffect;
            if (string.IsNullOrEmpty(resultat.victoryEffect)) resultat.victoryEffect = autre.victoryEffect;
            if (string.IsNullOrEmpty(resultat.boomerang)) resultat.boomerang = autre.boomerang;
            if (string.IsNullOrEmpty(resultat.skinDeDisque)) resultat.skinDeDisque = autre.skinDeDisque;
            if (string.IsNullOrEmpty(resultat.palette)) resultat.palette = autre.palette;
            if (string.IsNullOrEmpty(resultat.faceplate)) resultat.faceplate = autre.faceplate;
            // The face is taken whole from the other only when this one is the default.
            if (resultat.visage.EstDefaut) resultat.visage = autre.visage;
            return resultat;
        }
    }

    /// <summary>Une source de l’équipement visible, lue siège par siège.</summary>
    public interface ISourceDEquipementVisible
    {
        bool TryLire(int siege, out EquipementVisible equipement);
    }

    /// <summary>Source locale de test : l’équipement posé à la main, par siège.</summary>
    public sealed class SourceLocaleDeTest : ISourceDEquipementVisible
    {
        readonly Dictionary<int, EquipementVisible> parSiege = new Dictionary<int, EquipementVisible>();

        public bool Equiper(int siege, string kind, string contentKey)
        {
            EquipementVisible equipement;
            // A missing seat yields a default, empty kit to start from.
            parSiege.TryGetValue(siege, out equipement);
            // For an unknown kind the seat is not stored, so no empty entry is created.
            if (!equipement.Poser(kind, contentKey)) return false;
            parSiege[siege] = equipement;
            return true;
        }

        /// <summary>Pose le disque en skin ou en traînée selon le choix.</summary>
        public void EquiperLeDisque(int siege, bool skin, string contentKey)
        {
            EquipementVisible equipement;
            parSiege.TryGetValue(siege, out equipement);
            if (skin) equipement.PoserLeSkinDeDisque(contentKey);
            else equipement.PoserLaTraineeDeDisque(contentKey);
            parSiege[siege] = equipement;
        }

        /// <summary>Équipe chaque siège ; false si le genre est inconnu.</summary>
        public bool EquiperTous(string kind, string contentKey)
        {
            bool tousMemorises = true;
            for (int siege = 0; siege < SourcesDEquipementVisible.SiegesMax; siege++)
                tousMemorises &= Equiper(siege, kind, contentKey);
            return tousMemorises;
        }

        public void Vider() => parSiege.Clear();

        public bool TryLire(int siege, out EquipementVisible equipement)
            => parSiege.TryGetValue(siege, out equipement);
    }

    /// <summary>Le disque tiré du loadout du siège.</summary>
    public sealed class SourceFrisbeeDuLoadout : ISourceDEquipementVisible
    {
        public bool TryLire(int siege, out EquipementVisible equipement)
        {
            equipement = default;
            if (siege < 0) return false;
            MatchmadeSeatLoadoutV26 loadout = OnlineMatchmadeLoadouts.Get(siege);
            // Seats without a served loadout give no answer, so the caller's default stays.
            if (!loadout.Servi) return false;
            equipement.PoserLaVueUniqueDuDisque(loadout.Boomerangs);
            return true;
        }
    }

    public sealed class SourceReseauDEquipementVisible : ISourceDEquipementVisible
    {
        /// <summary>Les récompenses équipées par la chambre pour ce siège, et son Frisbee.</summary>
        public bool TryLire(int siege, out EquipementVisible equipement)
        {
            equipement = default;
            if (siege < 0) return false;
            SeatRewardsV29 rewards = OnlineRecompensesEnPartie.Recompenses(siege);
            string frisbee = OnlineRecompensesEnPartie.Frisbee(siege);
            // Answers if either the rewards or the Frisbee is known for the seat.
            if (rewards == null && string.IsNullOrEmpty(frisbee)) return false;
            if (rewards != null)
            {
                equipement.aura = rewards.Aura;
                equipement.dashTrail = rewards.TraineeDeDash;
                equipement.spawnEffect = rewards.EffetDApparition;
                equipement.victoryEffect = rewards.EffetDeVictoire;
                equipement.palette = rewards.Palette;
                equipement.faceplate = rewards.Faceplate;
                equipement.visage = rewards.Visage;
            }
            // Disque connu de la chambre : le Frisbee est la traînée, le skin vient de la chambre.
            if (rewards != null && rewards.DisqueConnu)
            {
                equipement.boomerang = frisbee;
                equipement.skinDeDisque = rewards.SkinDeDisque;
            }
            else equipement.PoserLaVueUniqueDuDisque(frisbee);
            return true;
        }
    }

    /// <summary>Aucun lecteur ne lit un tableau partagé directement : il interroge l’API de sa source.</summary>
    public static class SourcesDEquipementVisible
    {
        public const int SiegesMax = 6;

        public static readonly ISourceDEquipementVisible SourceReseau = new SourceReseauDEquipementVisible();

        /// <summary>
        /// The network source can be swapped through BrancherLeReseau; null disables it in De.
        /// </summary>
        static ISourceDEquipementVisible s_reseau = SourceReseau;
        static SourceLocaleDeTest s_locale = new SourceLocaleDeTest();
        static ISourceDEquipementVisible s_frisbeeDuLoadout = new SourceFrisbeeDuLoadout();

        public static SourceLocaleDeTest Locale => s_locale;

        public static void BrancherLeReseau(ISourceDEquipementVisible source) => s_reseau = source;

        /// <summary>Remplace la source du Frisbee pour les tests ; null rend celle du loadout.</summary>
        public static void RemplacerLaSourceDuFrisbeePourTests(ISourceDEquipementVisible source)
            => s_frisbeeDuLoadout = source ?? new SourceFrisbeeDuLoadout();

        /// <summary>La réponse effective : la chambre d’abord, puis le Frisbee du loadout si le disque manque.</summary>
        public static EquipementVisible De(int siege)
        {
            EquipementVisible resultat = default;
            // Starting from default, CompleterPar copies every field of the network answer.
            if (s_reseau != null && s_reseau.TryLire(siege, out EquipementVisible servi))
                resultat = resultat.CompleterPar(servi);
            // The loadout is asked only when no trail is known yet, and it fills only the empty
            // fields, so the network still wins.
            if (s_frisbeeDuLoadout != null
                && string.IsNullOrEmpty(resultat.boomerang)
                && s_frisbeeDuLoadout.TryLire(siege, out servi))
                resultat = resultat.CompleterPar(servi);
            return resultat;
        }
    }
}
