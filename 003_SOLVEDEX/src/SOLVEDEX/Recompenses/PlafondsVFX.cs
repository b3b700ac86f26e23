using System;
using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    /// <summary>
    /// Plafonds des effets cosmétiques : nombre de particules, durée de vie,
    /// taille, selon le niveau de qualité.
    /// </summary>
    static public class PlafondsVfx
    {
        /// <summary>L'échelle la plus petite permise à un effet.</summary>
        public const float EchelleMin = 0.25f;

        /// <summary>
        /// La qualité du jeu (qualité de rendu).
        /// </summary>
        static public NiveauVfx NiveauCourant()
        {
            return NiveauDepuisIndice(QualitySettings.GetQualityLevel());
        }

        /// <summary>0 Bas, 2 Haut ; tout le reste à Moyen.</summary>
        static public NiveauVfx NiveauDepuisIndice(int indice)
        {
            switch (indice)
            {
                case 0:
                    return NiveauVfx.Bas;
                case 2:
                    return NiveauVfx.Haut;
                default:
                    return NiveauVfx.Moyen;
            }
        }

        /// <summary>
        /// Le plafond d'une pièce à un niveau, réduit pour l'effet d'un autre
        /// joueur quand les effets des autres sont réduits.
        /// </summary>
        static public PlafondVfx Calculer(
            PieceVfx piece, NiveauVfx niveau,
            bool porteurLocal, bool autresReduits)
        {
            int n = (int)niveau;
            PlafondVfx p = Complet(piece, n);
            // The reference is always the Moyen particle count, whatever the current level, so
            // EstRiche compares against one fixed baseline.
            p.particulesDeReference = n == (int)NiveauVfx.Moyen
                                          ? p.particulesMax
                                          : Complet(piece, (int)NiveauVfx.Moyen).particulesMax;
            // Only another player's effects are reduced, and only when that option is on; the
            // local player's own effects always keep the full cap.
            if (!porteurLocal && autresReduits)
            {
                Reduire(ref p, piece);
            }
            return p;
        }

        static PlafondVfx Complet(PieceVfx piece, int n)
        {
            // Shader quality runs opposite to the level: Bas gives 2, Moyen 1, Haut 0.
            PlafondVfx p = new PlafondVfx { actif = true, qualiteDuShader = n <= 0 ? 2 : n == 1 ? 1 : 0, alpha = 1f };
            switch (piece)
            {
                case PieceVfx.Aura:
                    // Par picks by level: index 0 or below gives Bas, 1 Moyen, anything higher
                    // Haut.
                    p.particulesMax = Par(n, 12, 24, 48);
                    p.echelleMax = Par(n, 1.2f, 1.2f, 1.5f);
                    p.alpha = 0.7f;
                    break;

                case PieceVfx.TraineeDeDash:
                    p.particulesMax = Par(n, 24, 48, 96);
                    p.vieMax = Par(n, 0.5f, 0.6f, 0.8f);
                    p.echelleMax = 1.2f;
                    p.alpha = 0.85f;
                    break;

                case PieceVfx.Apparition:
                    p.particulesMax = Par(n, 40, 80, 160);
                    p.vieMax = 0.8f;
                    p.dureeMax = 1f;
                    p.echelleMax = 1.3f;
                    break;

                case PieceVfx.Victoire:
                    p.particulesMax = Par(n, 150, 300, 600);
                    p.vieMax = 2f;
                    p.dureeMax = 2.5f;
                    p.echelleMax = 1.5f;
                    p.tempsNonScale = true;
                    break;

                case PieceVfx.TraineeDuFrisbee:
                    p.particulesMax = Par(n, 30, 60, 120);
                    p.vieMax = Par(n, 0.6f, 0.8f, 1f);
                    p.echelleMax = 1.2f;
                    p.matiereAPart = true;
                    break;

                case PieceVfx.EtincelleDuFrisbee:
                    p.particulesMax = Par(n, 10, 20, 40);
                    p.vieMax = 0.35f;
                    p.dureeMax = 0.5f;
                    p.echelleMax = 1.2f;
                    break;

                case PieceVfx.EclatDuFrisbee:
                    p.particulesMax = Par(n, 24, 48, 96);
                    p.vieMax = 0.6f;
                    p.dureeMax = 0.8f;
                    p.echelleMax = 1.2f;
                    break;

                case PieceVfx.MatiereDuFrisbee:
                    p.particulesMax = Par(n, 6, 12, 24);
                    p.echelleMax = 1.2f;
                    p.alpha = 0.8f;
                    break;

                case PieceVfx.ExplosionNormale:
                case PieceVfx.ExplosionGlace:
                    p.particulesMax = Par(n, 30, 60, 120);
                    p.dureeMax = 0.2f;
                    p.vieMax = 0.7f;
                    p.echelleMax = 1f;
                    break;
                case PieceVfx.ExplosionFeu:
                    p.particulesMax = Par(n, 30, 60, 120);
                    p.dureeMax = 0.1f;
                    p.vieMax = 0.3f;
                    p.echelleMax = 1f;
                    break;

                case PieceVfx.TeleportDepart:
                case PieceVfx.TeleportArrivee:
                    p.particulesMax = Par(n, 20, 40, 80);
                    p.dureeMax = 0.4f;
                    p.vieMax = 0.7f;
                    p.echelleMax = 1.3f;
                    break;

                case PieceVfx.LeurreNaissance:
                case PieceVfx.LeurreMort:
                    p.particulesMax = Par(n, 20, 40, 80);
                    p.dureeMax = 0.4f;
                    p.vieMax = 0.6f;
                    p.echelleMax = 1.3f;
                    break;

                case PieceVfx.Mort:
                    p.particulesMax = Par(n, 24, 48, 96);
                    p.dureeMax = 0.6f;
                    p.vieMax = 0.8f;
                    p.echelleMax = 1.2f;
                    break;

                case PieceVfx.Rattrapage:
                    p.particulesMax = Par(n, 8, 16, 32);
                    p.dureeMax = 0.3f;
                    p.vieMax = 0.4f;
                    p.echelleMax = 1.2f;
                    break;

                case PieceVfx.Telekinesie:
                    p.particulesMax = Par(n, 12, 24, 48);
                    p.vieMax = 0.8f;
                    p.echelleMax = 1.2f;
                    break;

                case PieceVfx.Bouclier:
                    p.particulesMax = Par(n, 16, 32, 64);
                    p.vieMax = 1f;
                    p.echelleMax = 1f;
                    break;

                case PieceVfx.BouclierPerdu:
                    p.particulesMax = Par(n, 16, 32, 64);
                    p.dureeMax = 0.15f;
                    p.vieMax = 0.45f;
                    p.echelleMax = 1f;
                    break;
            }
            return p;
        }

        static void Reduire(ref PlafondVfx p, PieceVfx piece)
        {
            p.reduit = true;
            switch (piece)
            {
                case PieceVfx.Aura:
                    // Integer division with a floor: a Bas aura of 12 gives max(3, 3) = 3, a Haut
                    // one of 48 gives 12.
                    p.particulesMax = Mathf.Max(3, p.particulesMax / 4);
                    p.alpha *= 0.5f;
                    p.echelleMax = Mathf.Min(p.echelleMax, 0.9f);
                    break;
                case PieceVfx.TraineeDeDash:
                    p.particulesMax = Mathf.Max(4, p.particulesMax / 2);
                    p.vieMax *= 0.5f;
                    p.alpha *= 0.6f;
                    break;
                case PieceVfx.Apparition:
                case PieceVfx.Victoire:
                    // e.g. Victoire at Moyen: 300 * 3 / 10 = 90, with 6 as the lower bound; the
                    // multiply comes first so small counts are not cut to zero early.
                    p.particulesMax = Mathf.Max(6, p.particulesMax * 3 / 10);
                    p.alpha *= 0.7f;
                    break;
                case PieceVfx.EtincelleDuFrisbee:
                case PieceVfx.EclatDuFrisbee:
                    p.particulesMax = Mathf.Max(4, p.particulesMax / 2);
                    break;
                case PieceVfx.TraineeDuFrisbee:
                case PieceVfx.MatiereDuFrisbee:
                    p.actif = false;
                    break;
                default:
                    // les effets ponctuels d'un autre joueur s'éteignent
                    if ((int)piece >= (int)PieceVfx.ExplosionNormale)
                    {
                        p.actif = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// L'échelle demandée bornée par le plafond ; une valeur absurde
        /// vaut 1.
        /// </summary>
        static public float Echelle(float demandee, PlafondVfx plafond)
        {
            if (float.IsNaN(demandee) || float.IsInfinity(demandee) || demandee <= 0f)
            {
                demandee = 1f;
            }
            // The upper bound is kept at least EchelleMin so Clamp never gets max below min when a
            // cap's echelleMax is zero.
            return Mathf.Clamp(demandee, EchelleMin, Mathf.Max(EchelleMin, plafond.echelleMax));
        }

        /// <summary>
        /// Le nombre de particules qui revient à chaque système d'un effet
        /// composé, au moins une.
        /// </summary>
        static public int ParSysteme(int particulesMax, int systemes)
        {
            if (systemes <= 0)
            {
                return 0;
            }
            // Integer division may leave part of the cap unused; e.g. 10 over 3 systems gives 3
            // each.
            return Mathf.Max(1, particulesMax / systemes);
        }

        /// <summary>
        /// Sa part d'un effet à plusieurs systèmes, parts bornées au plafond
        /// total et à la demande de chaque système.
        /// </summary>
        static public int[] Repartir(int particulesMax, int[] demandes)
        {
            int n = demandes != null ? demandes.Length : 0;
            int[] parts = new int[n];
            int[] ordre = new int[n];
            for (int i = 0; i < n; ++i)
            {
                ordre[i] = i;
            }
            // les plus petits d'abord : celui qui en prend moins que sa part
            // laisse le reste aux suivants
            Array.Sort(ordre, (a, b) =>
            {
                // Demands of zero or less count as 1 when sorting; equal demands keep index order,
                // so the split is stable.
                int d = Mathf.Max(1, demandes[a]).CompareTo(Mathf.Max(1, demandes[b]));
                return d != 0 ? d : a.CompareTo(b);
            });
            // plafond plus petit que le nombre de systèmes : les plus petits
            // en ont un chacun, tant qu'il en reste
            int restant = Mathf.Max(0, particulesMax);
            // With fewer particles than systems, the smallest demands get one each and the rest
            // get zero.
            if (restant < n)
            {
                for (int i = 0; i < restant; ++i)
                {
                    parts[ordre[i]] = 1;
                }
                return parts;
            }
            // le plafond va au moins un par système : le reste se partage en
            // parts égales des systèmes restants
            for (int i = 0; i < n; ++i)
            {
                int systeme = ordre[i];
                int demande = Mathf.Max(1, demandes[systeme]);
                // Each share is the remainder split evenly over systems still to serve; e.g. cap
                // 10, demands 2, 5, 8: 2, then min(5, 4) = 4, then min(8, 4) = 4.
                int share = restant / (n - i);
                // Every system gets at least one since the cap covers one each here, and never
                // more than its own demand.
                int part = Mathf.Clamp(Mathf.Min(demande, share), 1, demande);
                parts[systeme] = part;
                restant = Mathf.Max(0, restant - part);
            }
            return parts;
        }

        /// <summary>
        /// La vie d'une traînée réduite à sa part, jamais sous le dixième.
        /// </summary>
        static public float FacteurDeVieDUneTrainee(int part, int demande)
        {
            if (demande <= 0 || part >= demande)
            {
                return 1f;
            }
            // e.g. part 3 of demand 10 gives 0.3; part 0 still gives 0.1, so a trail never drops
            // to zero length.
            return Mathf.Max(0.1f, (float)part / demande);
        }

        /// <summary>
        /// Vrai si l'émetteur déclare plus de particules que la référence du
        /// niveau moyen.
        /// </summary>
        static public bool EstRiche(int particulesDeclarees, PlafondVfx plafond)
        {
            return plafond.particulesDeReference > 0 && particulesDeclarees > plafond.particulesDeReference;
        }

        /// <summary>
        /// Le débit d'un système réduit à sa part.
        /// </summary>
        static public float FacteurDeDebit(int part, int demande)
        {
            if (demande <= 0 || part >= demande)
            {
                return 1f;
            }
            // Unlike the trail life factor there is no floor: a system with no share stops
            // emitting.
            return part > 0 ? (float)part / demande : 0f;
        }

        /// <summary>
        /// Le compte d'une rafale réduit par le facteur, arrondi ; une rafale
        /// d'au moins une particule en garde une.
        /// </summary>
        static public float CompteDUneRafale(float compte, float f)
        {
            if (f >= 1f)
            {
                return compte;
            }
            if (f <= 0f)
            {
                return 0f;
            }
            // Rounds half up; a burst of one or more never rounds down to zero, while one under
            // one can.
            float c = Mathf.Floor(compte * f + 0.5f);
            return compte >= 1f ? Mathf.Max(1f, c) : c;
        }

        /// <summary>
        /// Le facteur qui ramène le prefab à sa vie admissible : une particule
        /// ne vit jamais plus longtemps que sa vie-max.
        /// </summary>
        static public float FacteurDeVie(float vieDuPrefab, float vieMax)
        {
            // A missing cap, a prefab already within the cap, or a non-positive prefab life all
            // leave life unchanged.
            if (vieMax <= 0f || vieDuPrefab <= vieMax || vieDuPrefab <= 0f)
            {
                return 1f;
            }
            return vieMax / vieDuPrefab;
        }

        static int Par(int n, int bas, int moyen, int haut)
        {
            return n <= 0 ? bas : n == 1 ? moyen : haut;
        }

        static float Par(int n, float bas, float moyen, float haut)
        {
            return n <= 0 ? bas : n == 1 ? moyen : haut;
        }
    }
}
