using System;
using System.Threading;
using UnityEngine;

namespace Refonte.Hermes
{
    /// <summary>
    /// Garde runtime de la porte définitive Hermes V2 : toutes les fabriques autorisées appellent
    /// <see cref="Entree"/> avant d'instancier un personnage ou une pièce APV. Les anciennes
    /// DLL peuvent donc encore valider un import ou un codec de texture (hors de ces fabriques),
    /// sans pouvoir créer les actifs remplacés. Les anciennes API restent présentes mais jettent
    /// l'erreur observable ci-dessous : aucun caller legacy n'est modifié par cette garde.
    /// </summary>
    public static class CreationDerivativesGarde
    {
        /// <summary>
        /// Prefix of every refusal message and log line, so refused entries can be found by one
        /// search.
        /// </summary>
        public const string Tag = "CREATION_DERIVATIVES_FABRIQUE_INTERDITE";

        public enum Porte
        {
            FabriqueDeCorps,
            FabriqueDePiece,
            RejeuFabV1,
            /// <summary>Import d'un GLB (g3) hors rejeu du manifeste courant.</summary>
            ImportGlb,
            /// <summary>Décodage ou ré-encodage de texture (Texture2D.LoadImage, EncodeToPNG, etc.).</summary>
            CodecDeTexture,
            /// <summary>Reconstruction des mips d'une texture (Apply hors import, SetPixels).</summary>
            GenerationDeMips,
        }

        public sealed class EntreeInterditeException : InvalidOperationException
        {
            /// <summary>
            /// Lets a catch block tell which gate refused without parsing the message.
            /// </summary>
            public readonly Porte Porte;

            public EntreeInterditeException(Porte porte, string detail)
                : base(Tag + " porte=" + NomDe(porte) + " detail=" + (detail ?? string.Empty))
            {
                Porte = porte;
            }
        }

        /// <summary>
        /// 0 or 1, read with Volatile and written with Interlocked so callers on any thread see the
        /// armed state.
        /// </summary>
        private static int arme;
        private static int fabriqueDeCorps;
        private static int fabriqueDePiece;
        private static int rejeuFabV1;
        private static int importGlb;
        private static int codecDeTexture;
        private static int generationDeMips;
        private static int rejeuxFabV2;

        /// <summary>
        /// Gates stay open until Armer is called; before that Entree neither counts nor throws.
        /// </summary>
        public static bool Armee => Volatile.Read(ref arme) != 0;

        /// <summary>
        /// Arme la garde. Elle reste active une fois levée : tout appel ultérieur à
        /// <see cref="Entree"/> est compté puis refusé.
        /// </summary>
        public static void Armer()
        {
            Interlocked.Exchange(ref arme, 1);
        }

        /// <summary>
        /// Sum of body and piece factory entries only; replays, imports, codecs and mips are
        /// counted separately.
        /// </summary>
        public static int FactoryCalls => Volatile.Read(ref fabriqueDeCorps) + Volatile.Read(ref fabriqueDePiece);
        public static int FabriquesDeCorps => Volatile.Read(ref fabriqueDeCorps);
        public static int FabriquesDePieces => Volatile.Read(ref fabriqueDePiece);
        public static int FabV1ReplayCalls => Volatile.Read(ref rejeuFabV1);
        public static int GlbImportCalls => Volatile.Read(ref importGlb);
        public static int TextureCodecCalls => Volatile.Read(ref codecDeTexture);
        public static int MipGenerationCalls => Volatile.Read(ref generationDeMips);
        public static int FabV2Replays => Volatile.Read(ref rejeuxFabV2);

        /// <summary>Le rejeu idempotent d'un manifeste déjà accepté n'entre pas dans la garde :
        /// il est seulement compté.</summary>
        public static void NoterUnRejeuFabV2()
        {
            Interlocked.Increment(ref rejeuxFabV2);
        }

        /// <summary>
        /// Once armed, every call is counted and then throws; there is no allowed path through an
        /// armed gate. A gate value outside the switch still throws but increments no counter.
        /// </summary>
        public static void Entree(Porte porte, string detail = null)
        {
            if (!Armee)
                return;

            switch (porte)
            {
                case Porte.FabriqueDeCorps:
                    Interlocked.Increment(ref fabriqueDeCorps);
                    break;
                case Porte.FabriqueDePiece:
                    Interlocked.Increment(ref fabriqueDePiece);
                    break;
                case Porte.RejeuFabV1:
                    Interlocked.Increment(ref rejeuFabV1);
                    break;
                case Porte.ImportGlb:
                    Interlocked.Increment(ref importGlb);
                    break;
                case Porte.CodecDeTexture:
                    Interlocked.Increment(ref codecDeTexture);
                    break;
                case Porte.GenerationDeMips:
                    Interlocked.Increment(ref generationDeMips);
                    break;
            }

            // Counting happens before the throw, so a caller that swallows the exception still
            // leaves a trace in the counters.
            var exception = new EntreeInterditeException(porte, detail);
            Debug.LogError("[BBBUI2] " + exception.Message + " consequence=refus-aucun-repli");
            throw exception;
        }

        public static string NomDe(Porte porte)
        {
            switch (porte)
            {
                case Porte.FabriqueDeCorps: return "runtime_character_factory";
                case Porte.FabriqueDePiece: return "runtime_piece_factory";
                case Porte.RejeuFabV1: return "fab_v1_replay";
                case Porte.ImportGlb: return "glb_import";
                case Porte.CodecDeTexture: return "texture_decode_or_encode";
                case Porte.GenerationDeMips: return "mip_generation";
                // Covers enum values with no case here, so the message never holds a null name.
                default: return "inconnue";
            }
        }

        /// <summary>
        /// Désarme la garde et remet tous les compteurs à zéro, pour les bancs de test.
        /// </summary>
        public static void ReinitialiserPourLesBancs()
        {
            // The guard is disarmed first, so no Entree call racing with the reset can throw while
            // the counters are being zeroed.
            Interlocked.Exchange(ref arme, 0);
            Interlocked.Exchange(ref fabriqueDeCorps, 0);
            Interlocked.Exchange(ref fabriqueDePiece, 0);
            Interlocked.Exchange(ref rejeuFabV1, 0);
            Interlocked.Exchange(ref importGlb, 0);
            Interlocked.Exchange(ref codecDeTexture, 0);
            Interlocked.Exchange(ref generationDeMips, 0);
            Interlocked.Exchange(ref rejeuxFabV2, 0);
        }
    }
}
