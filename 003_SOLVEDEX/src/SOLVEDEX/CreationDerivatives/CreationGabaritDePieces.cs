/*
 * Loads a ScriptableObject that holds shader and material arrays from a content catalogue address.
 * Outside play mode it resolves the asset in one synchronous call. In play mode, while the
 * content-update flag is on and content is not yet mounted, it reports a phase string once, waits
 * frame by frame and times that wait. It then steps the registry's enumerator-based resolution
 * once per frame, and the result comes back through a callback. The asset and the wait time are
 * returned together in a Chargement.
 */
using System;
using System.Collections;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using Application = UnityEngine.Application;
using Awaitable = UnityEngine.Awaitable;
using Resources = UnityEngine.Resources;
using Shader = UnityEngine.Shader;
using Material = UnityEngine.Material;
using ScriptableObject = UnityEngine.ScriptableObject;
using Tasks = System.Threading.Tasks;

namespace SOLVEDEX.CreationDerivatives
{
    /// <summary>
    /// Gabarit additif des effets de pièces source et de ses matériaux d’origine.
    /// </summary>
    public sealed class CreationGabaritDePieces : ScriptableObject
    {
        public const string CheminDeLActif =
            "Assets/SolvedexContenu/Refonte/CreationGabaritDePieces.asset";

        public const string AncienCheminSousResources =
            "Assets/Resources/Refonte/CreationGabaritDePieces.asset";

        public const string NomDansLeCatalogue = "gabarit-de-pieces";
        public const string PhaseDAttenteDuContenu = "gabarit:attente-du-contenu";

        public static string Adresse => SolvedexRegistreDeContenu.AdresseDeCatalogue(NomDansLeCatalogue);

        public static async Tasks.Task<Chargement> ChargerDepuisLeContenuAsync(Action<string> phase)
        {
            var resultat = new Chargement();
            string adresse = Adresse;

            // Outside play mode the asset is resolved synchronously, so AttenteDuContenuMs stays
            // at 0.
            if (!Application.isPlaying)
            {
                resultat.Gabarit = SolvedexRegistreDeContenu.ResoudreOptionnelle<CreationGabaritDePieces>(adresse);
                return resultat;
            }

            if (ContentUpdateFlag.Enabled && !ContentUpdateService.ContenuMonte)
            {
                var attente = Stopwatch.StartNew();
                phase?.Invoke(PhaseDAttenteDuContenu);
                // The condition is checked again every frame, so switching the flag off also ends
                // the wait, not only the content being mounted.
                while (ContentUpdateFlag.Enabled && !ContentUpdateService.ContenuMonte)
                {
                    await Awaitable.NextFrameAsync();
                }
                resultat.AttenteDuContenuMs = attente.Elapsed.TotalMilliseconds;
            }

            CreationGabaritDePieces gabarit = null;
            // The enumerator is driven by hand, with one MoveNext per awaited frame, instead of
            // being started as a coroutine. The lambda's assignment is the only thing that sets
            // gabarit, so it stays null if the resolver never calls back.
            IEnumerator resolution = SolvedexRegistreDeContenu.ResoudreOptionnelleAsync<CreationGabaritDePieces>(
                adresse,
                x => gabarit = x);
            while (resolution.MoveNext())
            {
                await Awaitable.NextFrameAsync();
            }
            resultat.Gabarit = gabarit;
            return resultat;
        }

        /// <summary>
        /// Returned to the caller: the resolved asset, which may be null, and the time spent
        /// waiting for content in milliseconds, which is 0 when no wait happened.
        /// </summary>
        public sealed class Chargement
        {
            public CreationGabaritDePieces Gabarit;
            public double AttenteDuContenuMs;
        }

        public Shader[] shaders = new Shader[0];
        public Material[] variantes = new Material[0];
    }
}
