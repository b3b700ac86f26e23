using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    /// Porteur des VFX cosmétiques de disque. Il monte le modèle équipé sur le disque actif et le teint à
    /// l'équipe. Il éteint aussi la lueur de base du disque, c'est-à-dire le rendu de `controlledPFX` et
    /// l'anneau tournant de `retrievePFX`, tant que le modèle la remplace. `Rendre` rallume la lueur et
    /// recycle le modèle. `DisallowMultipleComponent` : le disque actif n'en porte qu'un.
    [DisallowMultipleComponent]
    public sealed class PorteurDeVfxDuDisque : MonoBehaviour
    {
        private Disc disque;
        private GameObject modele;
        private GameObject instance; // l'enfant cosmétique monté sur le disque
        private bool porteLEquipe;   // au moins une couche d'équipe de l'instance rend
        private bool reduite;        // VFX réduits par le plafond
        private bool couleursFixes;  // couleurs intrinsèques du kit : pas de teinte d'équipe

        private ParticleSystemRenderer renduDeLaLueur;
        /// L'anneau tournant de retour (`retrievePFX`), le second rendu éteint avec la lueur.
        private ParticleSystemRenderer renduDeLAnneau;
        /// Vrai tant que le porteur a éteint la lueur de base (les deux rendus).
        private bool lueurTue;

        /// L'enfant cosmétique monté sur le disque, ou `null` quand rien n'est porté.
        public GameObject Instance
        {
            get { return this.instance; }
        }

        /// Vrai quand le porteur a éteint la lueur de base du disque.
        public bool LaLueurDeBaseEstTue { get { return this.lueurTue; } }

        /// Tenue sans les couleurs fixes du kit.
        public void Tenir(Disc cible, GameObject piece, PlafondVfx plafond, float echelle, Color equipe)
        {
            Tenir(cible, piece, plafond, echelle, equipe, false);
        }

        /// Monte le modèle équipé sur le disque actif. L'appel est idempotent : un modèle déjà monté pour la
        /// même pièce est conservé et seulement reteint. Une pièce ou une cible `null` rend le disque.
        public void Tenir(Disc cible, GameObject piece, PlafondVfx plafond, float echelle, Color equipe, bool couleursFixesDuKit)
        {
            this.disque = cible;
            // Reuse path: the same piece is kept and only retinted, so repeated calls each frame
            // do not respawn the model.
            if (this.instance != null && this.modele == piece)
            {
                // The kit flag passed on this call is checked here, not the stored
                // `couleursFixes`, which keeps the value from the first mount.
                if (!couleursFixesDuKit) MonteurDeVfx.TeinterLEquipe(this.instance, piece, equipe, plafond.alpha);
                this.reduite = plafond.reduit; // le plafond peut changer d'état pendant la tenue
                this.enabled = true;
                // Recomputed on every call because the cap state or the disc's glow may have
                // changed since the mount.
                TaireLaLueurDeBase(LaPieceFaitTaireLaLueur());
                return;
            }
            // Any previous model is recycled and the glow restored before a different piece or a
            // null target is handled.
            Rendre();
            if (cible == null || piece == null) return;
            this.modele = piece;
            // Le modèle se pose sur le disque, à plat (`RotationDebout`). Le vol reste celui du disque.
            this.instance = MonteurDeVfx.Monter(piece, cible.transform, cible.transform.position, MonteurDeVfx.RotationDebout, plafond, echelle, cible.gameObject.layer);
            // A failed mount leaves no model recorded, so the next call with the same piece tries
            // again instead of reusing.
            if (this.instance == null) { this.modele = null; return; }
            this.couleursFixes = couleursFixesDuKit;
            if (!this.couleursFixes) MonteurDeVfx.TeinterLEquipe(this.instance, piece, equipe, plafond.alpha);
            // Flashes are silenced according to the global reduced-motion setting, not the
            // per-disc cap.
            VfxCosmetiques.TaireLesEclairs(this.instance, VfxCosmetiques.MouvementReduit);
            // Counted after tinting, because the glow is only silenced when a team layer actually
            // renders.
            this.porteLEquipe = MonteurDeVfx.CouchesDEquipeQuiRendent(this.instance, this.couleursFixes) > 0;
            this.reduite = plafond.reduit;
            this.enabled = true;
            TaireLaLueurDeBase(LaPieceFaitTaireLaLueur());
        }

        /// Vrai tant que la lueur de base du disque (`controlledPFX`) est active dans la hiérarchie.
        public bool LaLueurDuJeuBrille()
        {
            return this.disque != null && this.disque.controlledPFX != null
                && this.disque.controlledPFX.gameObject.activeInHierarchy;
        }

        /// Délègue à `PorteurDeVfxCosmetiques.LaBaseSeTait`. La lueur ne se tait en outre que si elle brille.
        private bool LaPieceFaitTaireLaLueur()
        {
            return PorteurDeVfxCosmetiques.LaBaseSeTait(
                this.instance != null && this.instance.activeInHierarchy, this.porteLEquipe, this.reduite)
                && this.LaLueurDuJeuBrille();
        }

        private void LateUpdate()
        {
            // The instance can be destroyed from outside; the glow is then restored and the
            // component sleeps until the next `Tenir`.
            if (this.instance == null)
            {
                TaireLaLueurDeBase(false);
                this.modele = null;
                this.enabled = false;
                return;
            }
            // Le disque ne montre plus sa lueur : on rend le modèle.
            if (!LaLueurDuJeuBrille())
            {
                Rendre();
                this.enabled = false;
                return;
            }
            TaireLaLueurDeBase(LaPieceFaitTaireLaLueur());
        }

        /// Rend le disque : rallume sa lueur de base et recycle le modèle monté.
        public void Rendre()
        {
            TaireLaLueurDeBase(false);
            if (this.instance != null)
            {
                // Rallumé s'il a été désactivé sans passer par le stock.
                if (!this.instance.activeSelf) this.instance.SetActive(true);
                MonteurDeVfx.Recycler(this.instance);
            }
            this.instance = null;
            this.modele = null;
            this.porteLEquipe = false;
            this.reduite = false;
            this.couleursFixes = false;
        }

        /// Éteint ou rallume les deux rendus de la lueur de base : la particule de `controlledPFX` et
        /// l'anneau tournant de `retrievePFX`. Les rendus éteints sont mémorisés pour le rallumage.
        private void TaireLaLueurDeBase(bool taire)
        {
            // Idempotent: the renderers are only touched on a state change, so calling every frame
            // is cheap.
            if (taire == this.lueurTue) return;
            if (taire)
            {
                // Renderers are looked up only when silencing and kept, so unsilencing re-enables
                // exactly the ones that were turned off, even if the disc changed meanwhile.
                this.renduDeLaLueur = this.disque != null && this.disque.controlledPFX != null
                    ? this.disque.controlledPFX.GetComponent<ParticleSystemRenderer>()
                    : null;
                // Without a glow renderer nothing is silenced and `lueurTue` stays false, so the
                // next call tries again.
                if (this.renduDeLaLueur == null) return;
                this.renduDeLAnneau = this.disque.retrievePFX != null
                    ? this.disque.retrievePFX.GetComponent<ParticleSystemRenderer>()
                    : null;
            }
            if (this.renduDeLaLueur != null) this.renduDeLaLueur.enabled = !taire;
            if (this.renduDeLAnneau != null) this.renduDeLAnneau.enabled = !taire;
            if (!taire)
            {
                this.renduDeLaLueur = null;
                this.renduDeLAnneau = null;
            }
            this.lueurTue = taire;
        }

        /// <summary>
        /// Disabling the component must never leave the disc without its glow.
        /// </summary>
        private void OnDisable()
        {
            TaireLaLueurDeBase(false);
        }
    }
}
