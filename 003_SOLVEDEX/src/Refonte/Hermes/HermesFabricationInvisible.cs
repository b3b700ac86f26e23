using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using GLTFast;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Refonte.Hermes
{
    /// <summary>
    /// Un agent de fabrication qui enveloppe l'agent de fabrication standard et rend la coque
    /// invisible pendant les cessions du chargement.
    ///
    /// <list type="bullet">
    /// <item>on ne coupe pas le rendu, on le rend invisible (forceRenderingOff) : les rendus
    ///   restent actifs ;</item>
    /// <item>les comportements de la coque qui ont une mise a jour (Update, LateUpdate,
    ///   FixedUpdate) sont figes pendant la fabrication ;</item>
    /// <item>apres chaque retour, les peaux deja rendues sont preparees (mesh retire du
    ///   rendu puis reattribue) ;</item>
    /// <item>Rendre remet rendus et comportements dans l'etat ou on les a trouves.</item>
    /// </list>
    /// </summary>
    internal sealed class HermesFabricationInvisible : IDeferAgent, IHermesMesureDeTranche, IHermesMesureDAppel, IHermesPointDeCession
    {
        /// <summary>
        /// DeclaredOnly means each type in the chain is inspected alone; AUneMiseAJour walks the
        /// base types itself so inherited Update methods are still found.
        /// </summary>
        private const BindingFlags MethodesDInstance = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private readonly IDeferAgent agent;
        private readonly Transform racine;
        /// <summary>
        /// Renderers this wrapper switched off itself; renderers already hidden are never added, so
        /// Rendre leaves them hidden.
        /// </summary>
        private readonly List<Renderer> pris = new List<Renderer>();
        private readonly List<Renderer> tampon = new List<Renderer>();
        /// <summary>
        /// Behaviours this wrapper disabled; ones that were already disabled are never recorded, so
        /// Rendre does not wake them.
        /// </summary>
        private readonly List<MonoBehaviour> figes = new List<MonoBehaviour>();
        private readonly List<MonoBehaviour> tamponComportements = new List<MonoBehaviour>();
        private readonly List<SkinnedMeshRenderer> tamponPeaux = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Cache per concrete type, because the reflection walk runs for every behaviour at every
        /// break point.
        /// </summary>
        private readonly Dictionary<System.Type, bool> miseAJourParType = new Dictionary<System.Type, bool>();

        public HermesFabricationInvisible(IDeferAgent agent, Transform racine)
        {
            this.agent = agent;
            this.racine = racine;
        }

        public int Coupes => this.pris.Count;
        public int Figes => this.figes.Count;

        public void Suspendre()
        {
            // Freeze before hiding so no behaviour can switch a renderer back on between the two
            // steps.
            this.Figer();
            this.CouperMaintenant();
            (this.agent as IHermesMesureDeTranche)?.Suspendre();
        }

        public void Reprendre()
        {
            (this.agent as IHermesMesureDeTranche)?.Reprendre();
            this.CommeApresUneImage();
        }

        public void AppelTermine(string nom, double ms)
        {
            (this.agent as IHermesMesureDAppel)?.AppelTermine(nom, ms);
        }

        public void PasseSansCeder()
        {
            this.CommeApresUneImage();
        }

        public bool ShouldDefer()
        {
            // With no inner agent there is never a reason to defer, and BreakPoint then returns an
            // already completed task.
            return this.agent != null && this.agent.ShouldDefer();
        }

        public bool ShouldDefer(float duration)
        {
            return this.agent != null && this.agent.ShouldDefer(duration);
        }

        public Task BreakPoint()
        {
            return this.Couper(this.agent != null ? this.agent.BreakPoint() : Task.CompletedTask);
        }

        public Task BreakPoint(float duration)
        {
            return this.Couper(this.agent != null ? this.agent.BreakPoint(duration) : Task.CompletedTask);
        }

        /// <summary>
        /// Fige les comportements de la coque a chaque point de synchronisation. Si l'attente
        /// est deja achevee, on prepare les peaux tout de suite ; sinon on rend la coque
        /// invisible et on prepare les peaux au retour de l'attente.
        /// </summary>
        private Task Couper(Task attente)
        {
            // Without a root there is nothing to hide or freeze, so the inner wait is passed
            // through unchanged.
            if (this.racine == null)
            {
                return attente;
            }

            // Les comportements de la coque sont figes pendant toute la fabrication,
            // attente comprise.
            this.Figer();

            // An already finished wait means no frame passes, so hiding the renderers would only
            // add work; the skins are prepared at once instead.
            if (attente.IsCompleted)
            {
                this.CommeApresUneImage();
                return attente;
            }

            this.CouperMaintenant();
            // Renderers stay hidden across the await; only Rendre shows them again, never the
            // return of the wait.
            return this.CommeApresUneImageAuRetour(attente);
        }

        private async Task CommeApresUneImageAuRetour(Task attente)
        {
            await attente;
            this.CommeApresUneImage();
        }

        /// <summary>
        /// Le retour du depot : on fige les comportements apparus depuis et on prepare les
        /// peaux actives de la coque ; la fin de parcours (Rendre) achevera ce qu'il reste.
        /// </summary>
        private void CommeApresUneImage()
        {
            if (this.racine == null)
            {
                return;
            }

            // Behaviours added while the loader was waiting are caught here before they can run an
            // update.
            this.Figer();
            HermesPeauxPreparees.PreparerSous(this.racine, this.tamponPeaux);
        }

        /// <summary>
        /// On rend INVISIBLE les rendus de la coque : l'attente de la fabrication ne
        /// s'imprime pas a l'ecran. A la fin de parcours, Rendre remet chaque rendu dans
        /// l'etat ou on l'a trouve.
        /// </summary>
        public void CouperMaintenant()
        {
            if (this.racine == null)
            {
                return;
            }

            // Includes inactive children so renderers on objects switched on later in the load are
            // hidden too.
            this.racine.GetComponentsInChildren(true, this.tampon);
            for (int i = 0; i < this.tampon.Count; i++)
            {
                Renderer rendu = this.tampon[i];
                // Renderers already forced off, including ones taken on an earlier call, are
                // skipped, so each is recorded only once.
                if (rendu == null || rendu.forceRenderingOff)
                {
                    continue;
                }

                rendu.forceRenderingOff = true;
                this.pris.Add(rendu);
            }

            this.tampon.Clear();
        }

        /// <summary>
        /// Fige les comportements actifs de la coque qui ont une mise a jour. Resolution par
        /// chaine d'heritage, puis cache par type.
        /// </summary>
        private void Figer()
        {
            if (this.racine == null)
            {
                return;
            }

            this.racine.GetComponentsInChildren(true, this.tamponComportements);
            for (int i = 0; i < this.tamponComportements.Count; i++)
            {
                MonoBehaviour comportement = this.tamponComportements[i];
                if (comportement == null || !comportement.enabled || !this.AUneMiseAJour(comportement.GetType()))
                {
                    continue;
                }

                comportement.enabled = false;
                this.figes.Add(comportement);
            }

            this.tamponComportements.Clear();
        }

        private bool AUneMiseAJour(System.Type type)
        {
            if (this.miseAJourParType.TryGetValue(type, out bool resultat))
            {
                return resultat;
            }

            System.Type courant = type;
            // Stops at MonoBehaviour and at the first match; for example, a subclass whose base
            // declares LateUpdate is frozen even though it declares nothing itself.
            while (courant != null && courant != typeof(MonoBehaviour) && !resultat)
            {
                // Only parameterless overloads count, matching the signatures Unity calls each
                // frame.
                resultat = courant.GetMethod("Update", MethodesDInstance, null, System.Type.EmptyTypes, null) != null
                    || courant.GetMethod("LateUpdate", MethodesDInstance, null, System.Type.EmptyTypes, null) != null
                    || courant.GetMethod("FixedUpdate", MethodesDInstance, null, System.Type.EmptyTypes, null) != null;
                courant = courant.BaseType;
            }

            this.miseAJourParType[type] = resultat;
            return resultat;
        }

        public void Rendre()
        {
            for (int i = 0; i < this.pris.Count; i++)
            {
                if (this.pris[i] != null)
                {
                    this.pris[i].forceRenderingOff = false;
                }
            }

            this.pris.Clear();

            for (int i = 0; i < this.figes.Count; i++)
            {
                // A behaviour already enabled again by other code is left alone; destroyed ones
                // compare equal to null and are skipped.
                if (this.figes[i] != null && !this.figes[i].enabled)
                {
                    this.figes[i].enabled = true;
                }
            }

            this.figes.Clear();
        }
    }
}
