using System;
using System.Text;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// L'apparence vérifiée d'un siège, servie par le backend : sa révision, la créature, le
    /// personnage et le disque, et trois emplacements (chapeau, lunettes, chaussures), chacun vide,
    /// du catalogue ou généré. Immuable : une nouvelle révision est une nouvelle instance.
    /// </summary>
    public sealed class SeatAppearanceV27
    {
        public const int Emplacements = 3;

        /// <summary>Les noms des emplacements, dans l'ordre des index 0, 1, 2.</summary>
        public static readonly string[] NomsDesEmplacements = { "hat", "glasses", "boots" };

        private readonly SeatAppearanceSlotV27[] emplacements;

        public SeatAppearanceV27(
            int seat,
            uint revision,
            string creatureSlug,
            string characterId,
            string boomerangs,
            SeatAppearanceSlotV27[] emplacements)
        {
            Seat = seat;
            Revision = revision;
            CreatureSlug = string.IsNullOrEmpty(creatureSlug) ? null : creatureSlug;
            CharacterId = string.IsNullOrEmpty(characterId) ? null : characterId;
            Boomerangs = string.IsNullOrEmpty(boomerangs) ? null : boomerangs;
            this.emplacements = new SeatAppearanceSlotV27[Emplacements];
            for (int i = 0; emplacements != null && i < Emplacements && i < emplacements.Length; i++)
            {
                this.emplacements[i] = emplacements[i];
            }
        }

        public int Seat { get; }

        public uint Revision { get; }

        public string CreatureSlug { get; }

        public string CharacterId { get; }

        public string Boomerangs { get; }

        public SeatAppearanceSlotV27 Emplacement(int index)
        {
            return index >= 0 && index < Emplacements ? emplacements[index] : SeatAppearanceSlotV27.Vide;
        }

        /// <summary>
        /// Le placement d'un emplacement. L'apparence servie ne porte aucun placement : chaque
        /// emplacement garde le placement par défaut.
        /// </summary>
        public CosmeticPlacement Placement(int index)
        {
            return CosmeticPlacement.Defaut;
        }

        /// <summary>
        /// La vue V26 (loadout) de l'apparence : les pièces du catalogue y passent par leur id ;
        /// une pièce générée n'a pas de forme V26 et reste à l'apparence, ce que degrade nomme.
        /// </summary>
        public MatchmadeSeatLoadoutV26 VueV26(out string degrade)
        {
            degrade = null;
            string[] ids = new string[Emplacements];
            for (int i = 0; i < Emplacements; i++)
            {
                SeatAppearanceSlotV27 emplacement = emplacements[i];
                if (emplacement.Kind == SeatAppearanceSlotKind.Catalog)
                {
                    ids[i] = emplacement.Id;
                }
                else if (emplacement.EstGenere)
                {
                    degrade = (degrade == null ? "piece-generee-hors-vue-v26:" : degrade + ",")
                        + NomsDesEmplacements[i];
                }
            }
            return new MatchmadeSeatLoadoutV26
            {
                Servi = true,
                CreatureSlug = CreatureSlug,
                Hats = ids[0],
                Glasses = ids[1],
                Shoes = ids[2],
                Boomerangs = Boomerangs,
                CharacterId = CharacterId,
            };
        }

        public override string ToString()
        {
            StringBuilder texte = new StringBuilder(128);
            texte.Append("rev=").Append(Revision)
                .Append(" creature=").Append(CreatureSlug ?? "(null)")
                .Append(" character=").Append(CharacterId ?? "(null)");
            for (int i = 0; i < Emplacements; i++)
            {
                texte.Append(' ').Append(NomsDesEmplacements[i]).Append('=').Append(emplacements[i]);
            }
            return texte.ToString();
        }
    }
}
