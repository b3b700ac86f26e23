using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    /// <summary>La couche visible de la récompense-effet.</summary>
    /// <remarks>
    /// <para>Chaque point d'appel passe par ici, et ici seulement.</para>
    /// <para>Rien de visuel sur le serveur.</para>
    /// </remarks>
    public static class VfxCosmetiques
    {
        /// <summary>Les enfants du disque, dans le prefab de récompense.</summary>
        public const string EnfantTrainee = "Trainee";

        /// <summary>L'étincelle d'un ricochet.</summary>
        public const string EnfantEtincelle = "Etincelle";

        /// <summary>L'éclat d'un KO : sur le joueur.</summary>
        public const string EnfantEclat = "Eclat";

        /// <summary>L'enfant de la traînée qui porte la matière nacrée.</summary>
        public const string EnfantMatiere = "Matiere";

        /// <summary>
        /// These test and tool overrides are static, so they persist until they are reset.
        /// </summary>
        static bool s_serveurSimule;
        static bool? s_autresReduitsSimules;
        static bool? s_mouvementReduitSimule;
        static TenueDuDecorDExplosion? s_tenueSimulee;

        /// <summary>Le nom de l'onde d'une explosion de base.</summary>
        public const string OndeDUneExplosionDeBase = "DistortionSphere";

        /// <summary>Vrai quand ce programme est le serveur, réel ou simulé.</summary>
        public static bool SurLeServeur => NetMode.IsServer || s_serveurSimule;

        /// <summary>Simule le serveur dans un test, sans le lancer.</summary>
        public static void SimulerLeServeurPourTests(bool serveur)
        {
            s_serveurSimule = serveur;
        }

        /// <summary>Simule les réglages dans un test en mode édition.</summary>
        /// <remarks><c>null</c> rend le domaine de la chaîne réelle.</remarks>
        public static void SimulerLesReglagesPourTests(bool? autresReduits, bool? mouvementReduit)
        {
            s_autresReduitsSimules = autresReduits;
            s_mouvementReduitSimule = mouvementReduit;
        }

        /// <summary>Les effets des autres sont-ils estompés ?</summary>
        public static bool EffetsDesAutresReduits
        {
            get
            {
                // A simulated value overrides the real setting. A missing manager or a thrown
                // exception reads as not reduced.
                if (s_autresReduitsSimules.HasValue) return s_autresReduitsSimules.Value;
                try { return Singleton<SettingsManager>.InstanceExists && Singleton<SettingsManager>.Instance.GameOptions != null && Singleton<SettingsManager>.Instance.GameOptions.othersEffectsReduced; }
                catch (Exception) { return false; }
            }
        }

        /// <summary>Le porteur est-il le joueur local ?</summary>
        /// <remarks>
        /// En ligne, le joueur local est celui du siège de la session. Hors ligne, c'est
        /// le joueur humain, ou le propriétaire humain d'un leurre.
        /// </remarks>
        public static bool EstLocal(Actor porteur)
        {
            if (porteur == null) return false;
            var session = PlayableOnlineRuntime.Instance;
            // In an online session, only the seat number decides who is local. The actor type is
            // not checked.
            if (session != null) return porteur.playerID == session.LocalSlot;
            Player proprietaire = porteur as Player;
            if (proprietaire == null)
            {
                Decoy leurre = porteur as Decoy;
                proprietaire = leurre != null ? leurre.owner : null;
            }
            // Offline, a decoy counts as local when its owner is human.
            return proprietaire != null && proprietaire.playerType == PlayerType.Human;
        }

        /// <summary>Le plafond d'une classe de pièces, pour un porteur.</summary>
        public static PlafondVfx PlafondPour(PieceVfx piece, Actor porteur)
        {
            // The cap depends on the current level, on whether the carrier is local, and on the
            // reduced-effects setting for other players.
            return PlafondsVfx.Calculer(piece, PlafondsVfx.NiveauCourant(),
                                        EstLocal(porteur), EffetsDesAutresReduits);
        }

        /// <summary>L'Apparition du joueur, à sa naissance.</summary>
        /// <remarks>Rend vrai quand l'effet est bien parti.</remarks>
        public static bool Apparition(Actor porteur)
        {
            if (SurLeServeur || porteur == null) return false;
            try
            {
                var vfx = PorteurDeVfxCosmetiques.Brancher(porteur);
                if (vfx == null) return false;
                // Old trails are cleared before the spawn effect, so none are carried over to the
                // new life.
                vfx.ViderLesTrainees();
                bool monte;
                // The return value reflects whether the one-shot was actually mounted, as reported
                // through the out parameter.
                vfx.JouerUnPonctuel("spawn_effect", PieceVfx.Apparition, out monte);
                return monte;
            }
            catch (Exception e)
            {
                DireLEchec("apparition", e);
                return false;
            }
        }

        /// <summary>La Victoire, au sacre du vainqueur.</summary>
        /// <remarks>Rend vrai quand l'effet est bien parti.</remarks>
        public static bool Victoire(Actor vainqueur)
        {
            if (SurLeServeur || vainqueur == null) return false;
            try
            {
                var vfx = PorteurDeVfxCosmetiques.Brancher(vainqueur);
                return vfx != null && vfx.JouerUnPonctuel("victory_effect", PieceVfx.Victoire);
            }
            catch (Exception e)
            {
                DireLEchec("victoire", e);
                return false;
            }
        }

        /// <summary>La Téléportation : les traînées du porteur sont vidées.</summary>
        public static void Teleporte(Actor porteur)
        {
            if (SurLeServeur || porteur == null) return;
            try
            {
                // Only an existing holder is used here, because clearing trails needs none to be
                // created.
                var vfx = porteur.GetComponent<PorteurDeVfxCosmetiques>();
                if (vfx != null) vfx.ViderLesTrainees();
            }
            catch (Exception e)
            {
                DireLEchec("teleport", e);
            }
        }

        /// <summary>
        /// Le KO infligé par le frisbee : l'éclat sur le corps, tourné dans le sens du coup.
        /// </summary>
        public static void KoParUnFrisbee(Actor victime, Player tueur) { KoParUnFrisbee(victime, tueur, Vector2.zero); }

        /// <summary>Le KO infligé par le frisbee, la direction du coup donnée.</summary>
        public static void KoParUnFrisbee(Actor victime, Player tueur, Vector2 sensDuCoup)
        {
            // No burst for a self-kill or without both actors.
            if (SurLeServeur || victime == null || tueur == null || tueur == victime) return;
            try
            {
                // When the victim's death piece owns this KO, the burst stays silent so that only
                // one of the two plays.
                if (PieceQuiParleAuKo(victime, tueur) == PieceDuKo.Mort) return;
                GameObject piece = PieceDuSkin(tueur, EnfantEclat);
                if (piece == null) return;
                PlafondVfx plafond = PlafondPour(PieceVfx.EclatDuFrisbee, tueur);

                float echelle = EchelleMonde(victime, "boomerang", CleDuFrisbee(tueur), plafond);
                var instance = MonteurDeVfx.Monter(piece, null, victime.transform.position,
                    RotationDuCoup(SensDuCoupConnu(victime, sensDuCoup)), plafond, echelle,
                    LayerDuCorps(victime));
                if (instance == null) return;

                if (!CouleursFixes(tueur, "boomerang"))
                {
                    MonteurDeVfx.Teinter(instance, piece, CouleurDEquipe(tueur), plafond.alpha);
                    MonteurDeVfx.TeinterLEquipe(instance, piece, CouleurDEquipe(victime), plafond.alpha);
                }
                TaireLesEclairs(instance, MouvementReduit);
                MonteurDeVfx.RecyclerApres(instance, plafond);
            }
            catch (Exception e)
            {
                DireLEchec("ko", e);
            }
        }

        /// <summary>Vrai si la pièce rendra assez pour faire taire l'effet de base du jeu.</summary>
        public static bool LaPieceFaitTaireLaBase(GameObject piece, PlafondVfx plafond)
        {
            return LaPieceFaitTaireLaBase(piece, plafond, false);
        }

        /// <summary>Vrai si la pièce rendra assez pour faire taire l'effet de base du jeu.</summary>
        public static bool LaPieceFaitTaireLaBase(GameObject piece, PlafondVfx plafond, bool couleursFixes)
        {
            // Silencing requires an active cap and at least one team layer that would render under
            // the current motion and colour settings.
            return piece != null && plafond.actif
                   && PorteurDeVfxCosmetiques.LaBaseSeTait(true,
                       MonteurDeVfx.CouchesDEquipeQuiRendront(piece, plafond, MouvementReduit, couleursFixes) > 0,
                       plafond.reduit);
        }

        /// <summary>La pièce qui parle au KO : l'éclat du tueur, la mort de la victime, ou la base du jeu.</summary>
        public static PieceDuKo PieceQuiParleAuKo(Actor victime, Player tueurParDisque)
        {
            bool baseTue;
            return PieceQuiParleAuKo(victime, tueurParDisque, out baseTue);
        }

        /// <summary>La pièce qui parle au KO, et si l'effet de base du jeu se tait.</summary>
        /// <remarks>Le résultat est retenu par victime et tueur.</remarks>
        public static PieceDuKo PieceQuiParleAuKo(Actor victime, Player tueurParDisque, out bool baseTue)
        {
            baseTue = false;
            if (SurLeServeur || victime == null) return PieceDuKo.Base;
            PieceDuKo piece;
            // The KO decision is cached per victim and killer. KoParUnFrisbee, Mort and
            // LEclaboussureDuKoSeTait therefore agree on which piece speaks and whether the base
            // is silenced.
            if (CachesDesPieces.TrouverLeKo(victime, tueurParDisque, out piece, out baseTue)) return piece;

            piece = PieceDuKo.Base;
            GameObject pieceDeMort = null;
            PlafondVfx plafond = default(PlafondVfx);
            try
            {
                // The killer's burst takes precedence over the victim's death piece. A self-kill
                // or a missing killer skips straight to the death piece.
                if (tueurParDisque != null && tueurParDisque != victime
                    && LaPieceFaitTaireLaBase(PieceDuSkin(tueurParDisque, EnfantEclat),
                                              PlafondPour(PieceVfx.EclatDuFrisbee, tueurParDisque),
                                              CouleursFixes(tueurParDisque, "boomerang")))
                {
                    piece = PieceDuKo.Eclat;
                    baseTue = true;
                }
                else
                {
                    plafond = PlafondPour(PieceVfx.Mort, victime);
                    // A closed or reduced cap never lets the death piece speak, even when the skin
                    // has one.
                    pieceDeMort = plafond.actif && !plafond.reduit ? PieceDe(victime.playerID, EvenementVfx.Mort) : null;
                    if (pieceDeMort != null) piece = PieceDuKo.Mort;
                }
            }
            catch (Exception e)
            {
                // Any failure while choosing falls back to the game's base effect, with the base
                // left audible.
                DireLEchec("ko-preseance", e);
                piece = PieceDuKo.Base;
                baseTue = false;
            }

            // Whether the death piece silences the base is worked out in its own try block. A
            // failure there keeps Mort as the piece but leaves the base audible.
            if (piece == PieceDuKo.Mort)
            {
                try
                {
                    baseTue = LaPieceFaitTaireLaBase(pieceDeMort, plafond, CouleursFixes(victime, "boomerang"));
                }
                catch (Exception e)
                {
                    DireLEchec("ko-base", e);
                    baseTue = false;
                }
            }
            // The decision is stored even after a failure, so the fallback is reused instead of
            // being recomputed.
            CachesDesPieces.RetenirLeKo(victime, tueurParDisque, piece, baseTue);
            return piece;
        }

        /// <summary>Vrai si l'éclaboussure de base du KO doit se taire.</summary>
        public static bool LEclaboussureDuKoSeTait(Actor victime, Player tueurParDisque)
        {
            if (SurLeServeur || victime == null) return false;
            try
            {
                bool baseTue;
                PieceQuiParleAuKo(victime, tueurParDisque, out baseTue);
                return baseTue;
            }
            catch (Exception e)
            {
                DireLEchec("ko-base", e);
                return false;
            }
        }

        /// <summary>L'enfant d'un événement dans le skin de frisbee du siège, ou null.</summary>
        public static UnityEngine.GameObject PieceDe(int siege, EvenementVfx evenement)
        {
            string nom = KitDEvenements.NomDeLEnfant(evenement);
            if (nom == null) return null;
            string skin = SourcesDEquipementVisible.De(siege).boomerang;
            if (string.IsNullOrEmpty(skin)) return null;
            var prefab = ChargeurDeRecompenses.Prefab("boomerang", skin);
            if (prefab == null) return null;
            var enfant = prefab.transform.Find(nom);
            return enfant != null ? enfant.gameObject : null;
        }

        /// <summary>Un événement centré sur son porteur, à sa position.</summary>
        public static bool Evenement(EvenementVfx evenement, Actor proprietaire)
        {
            return proprietaire != null && Evenement(evenement, proprietaire, proprietaire.transform.position);
        }

        /// <summary>Un événement à une position donnée, suivi ou non par un transform.</summary>
        public static bool Evenement(EvenementVfx evenement, Actor proprietaire, Vector3 position, Transform suivi = null)
        {
            return JouerLEvenement(evenement, proprietaire, position, suivi, MonteurDeVfx.RotationDebout);
        }

        /// <summary>La mort du joueur, tournée dans le sens du coup quand il est connu.</summary>
        /// <remarks>Sans sens connu, l'orientation est tirée au hasard si la pièce de mort existe.</remarks>
        public static bool Mort(Actor victime, Vector2 sensDuCoup, Player tueurParDisque)
        {
            if (victime == null) return false;
            // The mirror of the check in KoParUnFrisbee: when the burst owns the KO, the death
            // event does not play.
            if (PieceQuiParleAuKo(victime, tueurParDisque) == PieceDuKo.Eclat) return false;
            var sens = SensDuCoupConnu(victime, sensDuCoup);
            Quaternion rotation;
            // A known hit direction orients the death effect. Without one, a random roll around
            // the view axis is used, but only on a client and only when the death piece exists.
            // Otherwise the angle is 0.
            if (!SensNul(sens)) rotation = RotationDuCoup(sens);
            else rotation = UnityEngine.Quaternion.AngleAxis(
                !SurLeServeur && PieceDe(victime.playerID, EvenementVfx.Mort) != null
                    ? UnityEngine.Random.Range(0f, 360f) : 0f,
                Vector3.forward) * MonteurDeVfx.RotationDebout;
            return JouerLEvenement(EvenementVfx.Mort, victime,
                victime.transform.position, null, rotation);
        }

        /// <summary>La bulle d'un joueur ou d'un leurre.</summary>
        public static GameObject BulleDe(Actor porteur)
        {
            Player proprietaire = porteur as Player;
            if (proprietaire != null) return proprietaire.shield;
            Decoy leurre = porteur as Decoy;
            return leurre != null ? leurre.shield : null;
        }

        /// <summary>
        /// Le rayon de la bulle : 1,5 unité, à l'échelle du parent de la bulle, ou du porteur.
        /// </summary>
        public static float RayonDeLaBulle(Actor porteur)
        {
            if (porteur == null) return 0f;
            var bulle = BulleDe(porteur);
            var parent = bulle != null && bulle.transform.parent != null ? bulle.transform.parent
                : porteur.transform;
            // The bubble is 1.5 units at unit scale. A parent scale of -2 on x gives a radius of
            // 3, because the absolute value cancels mirroring.
            return 1.5f * Mathf.Abs(parent.lossyScale.x);
        }

        /// <summary>Le centre de la bulle, ou un point de repli derrière le porteur.</summary>
        public static Vector3 CentreDeLaBulle(Actor porteur)
        {
            var bulle = BulleDe(porteur);
            if (bulle != null) return bulle.transform.position;
            // Without a bubble, the centre falls half a radius behind the carrier along its
            // forward axis.
            return porteur.transform.position - porteur.transform.forward * (0.5f * RayonDeLaBulle(porteur));
        }

        /// <summary>Le bouclier qui tombe, au centre de la bulle.</summary>
        public static bool BouclierPerdu(Actor porteur)
        {
            // The centre is read in its own try block, so a failure here is logged under the
            // shield site and not under the event site.
            if (SurLeServeur || porteur == null) return false;
            Vector3 centre;
            try { centre = CentreDeLaBulle(porteur); }
            catch (Exception e) { DireLEchec("bouclier-perdu", e); return false; }
            return JouerLEvenement(EvenementVfx.BouclierPerdu, porteur, centre,
                null, MonteurDeVfx.RotationDebout);
        }

        /// <summary>
        /// L'appel commun de <see cref="Evenement(EvenementVfx, Actor)"/>, <see cref="Mort"/> et
        /// <see cref="BouclierPerdu"/>. Rend vrai si l'effet de base du jeu doit se taire.
        /// </summary>
        static bool JouerLEvenement(EvenementVfx evenement, Actor proprietaire,
                                    Vector3 position, Transform suivi, Quaternion rotation)
        {
            if (SurLeServeur || proprietaire == null) return false;
            // Explosions and held events never go through this path. They are handled by their own
            // methods.
            if (KitDEvenements.EstUneExplosion(evenement)) return false;
            if (KitDEvenements.EstTenue(evenement)) return false;
            try
            {
                GameObject piece = PieceDe(proprietaire.playerID, evenement);
                if (piece == null) return false;

                // Unless the event is marked to play anyway, the owner's stable state can silence
                // it before anything is mounted.
                if (!KitDEvenements.JoueMalgreLeSilence(evenement))
                {
                    var etat = PorteurDeVfxCosmetiques.LireLEtatStableDe(proprietaire);
                    if (etat.DoitSeTaire) return false;
                }

                PlafondVfx plafond = PlafondPour(KitDEvenements.Piece(evenement), proprietaire);
                // Un plafond fermé ferme la pièce.
                if (!plafond.actif) return false;

                // Bubble-normalised events scale with the bubble radius. All other events scale
                // with the frisbee catalogue scale.
                float echelle = KitDEvenements.EstNormaliseeALaBulle(evenement)
                    ? RayonDeLaBulle(proprietaire)
                    : EchelleMonde(proprietaire, "boomerang", CleDuFrisbee(proprietaire), plafond);
                var instance = MonteurDeVfx.Monter(piece, suivi, position,
                    rotation, plafond, echelle, LayerDuCorps(proprietaire));
                if (instance == null) return false;

                bool couleursFixes = CouleursFixes(proprietaire, "boomerang");
                if (!couleursFixes)
                    MonteurDeVfx.TeinterLEquipe(instance, piece, CouleurDEquipe(proprietaire), plafond.alpha);
                TaireLesEclairs(instance, MouvementReduit);

                // Counted on the live instance before it is handed over for recycling.
                bool rendQuelqueChose = MonteurDeVfx.CouchesDEquipeQuiRendent(instance, piece, couleursFixes) > 0;
                MonteurDeVfx.RecyclerApres(instance, plafond);
                // Only events allowed to replace the base can silence it, and only when a team
                // layer actually renders.
                return KitDEvenements.PeutRemplacerLaBase(evenement)
                       && PorteurDeVfxCosmetiques.LaBaseSeTait(true, rendQuelqueChose, plafond.reduit);
            }
            catch (Exception e)
            {
                DireLEchec("evenement-" + evenement, e);
                return false;
            }
        }

        /// <summary>L'événement d'une explosion, d'après l'étiquette et le type de l'explosion.</summary>
        public static EvenementVfx EvenementDExplosion(Explosion explosion)
        {
            // The freeze tag is checked first, so an explosion that is both frozen and fiery
            // counts as ice.
            if (explosion != null && explosion.CompareTag("ExplosionFreeze")) return EvenementVfx.ExplosionGlace;
            if (explosion != null && (explosion.isFireExplosion || explosion.CompareTag("ExplosionFire"))) return EvenementVfx.ExplosionFeu;
            return EvenementVfx.ExplosionNormale;
        }

        /// <summary>Impose la tenue du décor d'explosion dans un outil ; <c>null</c> rend le choix réel.</summary>
        public static void SimulerLaTenueDuDecorPourOutils(TenueDuDecorDExplosion? tenue)
        {
            s_tenueSimulee = tenue;
        }

        /// <summary>Le décor d'explosion ; rend vrai si le décor remplace le rendu de base.</summary>
        public static bool DecorDExplosion(Explosion explosion, float rayon)
        {
            if (explosion == null) return false;
            // The server never mounts décor, but it still reaches the base particle call below
            // with decorPose false.
            bool decorPose = !SurLeServeur && MonterLeDecorDExplosion(explosion, rayon);

            try
            {
                // The base explosion particles are always asked for, and are told whether the
                // décor took over. A failure here is logged on its own site and does not change
                // the return value.
                if (Singleton<ParticleManager>.InstanceExists)
                    Singleton<ParticleManager>.Instance.RendreLesPfxDExplosion(explosion.transform.position, decorPose);
            }
            catch (Exception e) { DireLEchec("explosion-base", e); }
            return decorPose;
        }

        /// <summary>Vrai si le décor couvre tout le rayon et peut faire taire la base.</summary>
        public static bool LeDecorFaitTaireLaBase(PlafondVfx plafond, float echelle, float rayon, bool rend)
        {
            // The 0.999 factor absorbs float rounding. With radius 4 the bar is 3.996, so a scale
            // of 3.997 still counts as full coverage, but 3.9 does not.
            return plafond.actif && !plafond.reduit && rend && rayon > 0f
                   && echelle >= (rayon * 0.999f);
        }

        /// <summary>Coupe et vide les particules de base d'une explosion ; rend leur nombre.</summary>
        public static int TaireLesParticulesDeBaseDUneExplosion(ParticleSystem pfx)
        {
            if (pfx == null) return 0;
            var systemes = pfx.GetComponentsInChildren<ParticleSystem>(true);
            int coupees = 0;
            for (int i = 0; i < systemes.Length; i++)
            { systemes[i].Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); coupees++; }
            return coupees;
        }

        /// <summary>
        /// Builds the explosion décor and reports whether it can replace the base render. A
        /// non-positive or NaN radius fails `!(rayon &gt; 0f)` and stops here.
        /// </summary>
        static bool MonterLeDecorDExplosion(Explosion explosion, float rayon)
        {
            if (explosion.owner == null || !(rayon > 0f)) return false;

            int demande = 0;
            GameObject trampoline = null;
            try
            {
                var player = explosion.owner;
                EvenementVfx evenement = EvenementDExplosion(explosion);
                GameObject piece = PieceDe(player.playerID, evenement);
                if (piece == null) return false;

                PlafondVfx plafond = PlafondPour(KitDEvenements.Piece(evenement), player);
                if (!plafond.actif) return false;

                Vector3 pos = explosion.transform.position;
                if (Physics2D.OverlapPoint(pos, explosion.obstacleLayer) != null) return false;

                // When nothing is simulated, GetValueOrDefault yields Masque (value 0), so the
                // mask path is tried by default. It is still only taken when a mesh filter exists
                // and MasqueDeZone accepts the piece.
                var tenue = s_tenueSimulee.GetValueOrDefault();
                if (tenue == TenueDuDecorDExplosion.Masque && explosion.meshFilter != null
                    && MasqueDeZone.Disponible && MasqueDeZone.EstMasquable(piece))
                    demande = MasqueDeZone.Reserver();
                // A reserved mask, or SansBorne, lets the décor use the full radius. Otherwise it
                // shrinks to the free radius around the centre. For example, with radius 4 and a
                // wall at 2.5, the scale is 2.5.
                float echelle = demande > 0 || tenue == TenueDuDecorDExplosion.SansBorne
                                ? rayon : EchelleDuDecor(rayon, RayonLibre(pos, rayon, explosion.obstacleLayer));
                // EchelleDuDecor returns 0 when the free space is under a quarter of the radius,
                // and nothing is mounted then.
                if (echelle <= 0f) return false;
                trampoline = MonteurDeVfx.Monter(piece, null, pos,
                    UnityEngine.Quaternion.identity, plafond, echelle, -1);
                // A failed mount hands the reservation back. Zeroing it keeps the catch block from
                // returning it a second time.
                if (trampoline == null) { MasqueDeZone.Rendre(demande); demande = 0; return false; }

                MasqueDeZone.Habiller(trampoline, piece, demande);
                if (demande > 0)
                {
                    // The reservation passes to Poser along with the recycle delay. From here
                    // Poser owns it.
                    MasqueDeZone.Poser(demande, explosion, trampoline,
                        MonteurDeVfx.AttenteAvantRecyclage(trampoline, plafond), plafond.tempsNonScale);
                    // Zeroed once ownership has moved, so a later exception does not return a
                    // reservation that is now in use.
                    demande = 0;
                }

                TaireLesEclairs(trampoline, MouvementReduit);
                // Measured before RecyclerApres schedules the instance, so the check reads a live
                // instance.
                bool decor = MonteurDeVfx.RendQuelqueChose(trampoline, piece, true);
                MonteurDeVfx.RecyclerApres(trampoline, plafond);
                return LeDecorFaitTaireLaBase(plafond, echelle, rayon, decor);
            }
            catch (Exception e)
            {
                // On failure, any reservation still held is returned and the half-built instance
                // is recycled before the failure is logged.
                MasqueDeZone.Rendre(demande);
                if (trampoline != null) MonteurDeVfx.Recycler(trampoline);
                DireLEchec("explosion", e);
                return false;
            }
        }

        /// <summary>
        /// L'échelle du décor : min(rayon, max(0, libre)), ou 0 si le rayon n'est pas positif,
        /// si libre n'est pas un nombre, ou si le résultat tombe sous le quart du rayon.
        /// </summary>
        public static float EchelleDuDecor(float rayon, float libre)
        {
            // NaN in libre, or a radius that is not positive (NaN included), gives 0. Examples
            // with radius 4: libre 10 gives 4, libre 3 gives 3, libre 0.8 gives 0 because 0.8 is
            // under the 1.0 quarter bar, and libre -1 is clamped to 0 and so also gives 0.
            if (!(rayon > 0f) || float.IsNaN(libre)) return 0f;
            float e = Mathf.Min(rayon, Mathf.Max(0f, libre));
            return e < 0.25f * rayon ? 0f : e;
        }

        /// <summary>
        /// Evenly spaced unit directions, 2π/32 apart, which is 11.25 degrees. Index 0 is (1,0) and
        /// index 8 is (0,1).
        /// </summary>
        static Vector2[] DirectionsDuRayonLibre()
        {
            var v = new Vector2[RayonsDuRayonLibre];
            for (int i = 0; i < v.Length; i++)
            {
                float a = i * (Mathf.PI * 2f / v.Length);
                v[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            }
            return v;
        }

        /// <summary>Le nombre de rayons lancés pour mesurer le rayon libre.</summary>
        public const int RayonsDuRayonLibre = 32;

        /// <summary>Le rayon libre autour d'un centre, mesuré par rayons jusqu'au premier obstacle.</summary>
        public static float RayonLibre(Vector2 centre, float rayon, int masque)
        {
            // A centre already inside an obstacle has no free radius at all. EchelleDuDecor then
            // turns that into no décor.
            if (Physics2D.OverlapPoint(centre, masque) != null) return 0f;
            float libre = rayon;
            for (int i = 0; i < s_directionsDuRayonLibre.Length; i++)
            {
                // Each ray is capped at the radius, so the result never exceeds it. Only a nearer
                // hit lowers it.
                var hit = Physics2D.Raycast(centre, s_directionsDuRayonLibre[i], rayon, masque);
                if (hit.collider != null && hit.distance < libre) libre = hit.distance;
            }
            return libre;
        }

        /// <summary>L'effet de télékinésie tenu sur un disque contrôlé, ou rendu s'il n'a pas lieu.</summary>
        public static void TenirLaTelekinesie(Disc disque)
        {
            // Without the game's controlled-disc PFX there is nothing to decorate, and any held
            // effect is left as it is.
            if (SurLeServeur || disque == null || disque.controlledPFX == null) return;
            try
            {
                Player proprietaire = disque.DiscOwner;
                var porteur = disque.GetComponent<PorteurDeVfxDuDisque>();
                GameObject piece = proprietaire != null ? PieceDe(proprietaire.playerID, EvenementVfx.Telekinesie) : null;
                PlafondVfx plafond = proprietaire != null
                    ? PlafondPour(PieceVfx.Telekinesie, proprietaire)
                    : default(PlafondVfx);
                // When there is no piece or the cap is closed, a holder that already exists gives
                // its effect back.
                if (piece == null || !plafond.actif)
                {
                    if (porteur != null) porteur.Rendre();
                    return;
                }
                // The holder component is added only the first time an effect is held, and reused
                // after that.
                if (porteur == null) porteur = disque.gameObject.AddComponent<PorteurDeVfxDuDisque>();
                porteur.Tenir(disque, piece, plafond,
                    EchelleMonde(proprietaire, "boomerang", CleDuFrisbee(proprietaire), plafond),
                    CouleurDEquipe(proprietaire), CouleursFixes(proprietaire, "boomerang"));
            }
            catch (Exception e)
            {
                DireLEchec("telekinesie", e);
            }
        }

        /// <summary>Éteint les émetteurs d'éclairs d'une instance quand le mouvement est réduit.</summary>
        public static void TaireLesEclairs(GameObject instance, bool taire)
        {
            if (!taire || instance == null) return;
            var systemes = instance.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systemes.Length; i++)
            {
                // Any particle system whose name contains "Eclair", in any case, is emptied by
                // setting its particle cap to 0. It is not deactivated.
                if (systemes[i].gameObject.name.IndexOf("Eclair", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var main = systemes[i].main;
                    main.maxParticles = 0;
                }
            }
        }

        /// <summary>La clé du frisbee du porteur, source de la taille de son prefab.</summary>
        public static string CleDuFrisbee(Actor porteur)
        {
            return porteur != null ? SourcesDEquipementVisible.De(porteur.playerID).boomerang : null;
        }

        /// <summary>La clé de la skin de disque du porteur.</summary>
        public static string CleDuSkinDeDisque(Actor porteur)
        {
            return porteur != null ? SourcesDEquipementVisible.De(porteur.playerID).skinDeDisque : null;
        }

        /// <summary>La pièce nommée du skin de frisbee du porteur, ou null.</summary>
        public static GameObject PieceDuSkin(Player proprietaire, string nom)
        {
            string cle = CleDuFrisbee(proprietaire);
            if (string.IsNullOrEmpty(cle)) return null;
            var prefab = ChargeurDeRecompenses.Prefab("boomerang", cle);
            if (prefab == null) return null;
            var enfant = prefab.transform.Find(nom);
            return enfant != null ? enfant.gameObject : null;
        }

        /// <summary>L'échelle monde cible d'un prefab pour ce porteur, d'après le catalogue et le plafond.</summary>
        public static float EchelleMonde(Actor porteur, string kind, string contentKey, PlafondVfx plafond)
        {
            // The absolute scale keeps a mirrored carrier from producing a negative effect scale.
            // Without a carrier the parent factor is 1.
            float parent = porteur != null ? Mathf.Abs(porteur.transform.lossyScale.x) : 1f;
            var catalogue = CatalogueDeRecompenses.Actuel;
            ParametresVfx parametres = catalogue != null
                ? catalogue.Vfx(kind, contentKey)
                : CatalogueDeRecompenses.Defauts;
            return parent * PlafondsVfx.Echelle(parametres.echelle, plafond);
        }

        /// <summary>La palette du porteur, sauf skin à couleurs fixes.</summary>
        public static System.Nullable<JeuDeCouleurs> PalettePour(Actor porteur, string kind)
        {
            if (porteur == null || !PaletteDesEffets.Peint(kind)) return null;
            var equipement = SourcesDEquipementVisible.De(porteur.playerID);
            string palette = equipement.palette;
            if (string.IsNullOrEmpty(palette)) return null;
            var catalogue = CatalogueDeRecompenses.Actuel;
            if (catalogue == null) return null;

            // Un skin à couleurs fixes garde les siennes.
            string cle = equipement.Cle(kind);
            // A skin with fixed colours keeps its own, so no palette is returned for it.
            if (!string.IsNullOrEmpty(cle) && catalogue.Vfx(kind, cle).couleursFixes) return null;

            return catalogue.TryPalette(palette, out JeuDeCouleurs couleurs) ? couleurs : (JeuDeCouleurs?)null;
        }

        /// <summary>Vrai si le skin du porteur de ce kind garde ses propres couleurs.</summary>
        public static bool CouleursFixes(Actor porteur, string kind)
        {
            if (porteur == null) return false;
            string cle = SourcesDEquipementVisible.De(porteur.playerID).Cle(kind);
            if (string.IsNullOrEmpty(cle)) return false;
            var catalogue = CatalogueDeRecompenses.Actuel;
            return catalogue != null && catalogue.Vfx(kind, cle).couleursFixes;
        }

        /// <summary>La couleur du joueur ; blanc tant que le personnage manque.</summary>
        public static Color CouleurDEquipe(Actor joueur)
        {
            // White is used until the character exists, so tinting never reads a missing
            // character.
            return joueur != null && joueur.character != null ? joueur.character.Color : Color.white;
        }

        /// <summary>Le layer du corps du joueur, pour y coller les particules.</summary>
        public static int LayerDuCorps(Actor porteur)
        {
            // -1 is returned when there is no character. Otherwise the body renderer's layer is
            // preferred over the character's own layer.
            if (porteur == null || porteur.character == null) return -1;
            var corps = porteur.character.GetComponentInChildren<CreatureAvatar>(true);
            return corps != null && corps.bodyRenderer != null
                ? corps.bodyRenderer.gameObject.layer
                : porteur.character.gameObject.layer;
        }

        static readonly HashSet<string> s_echecsDits = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Un échec par site, dit une seule fois.</summary>
        public static void DireLEchec(string site, Exception e)
        {
            // Each site is logged only once. Event sites include the event name, so each event
            // gets its own single warning.
            if (s_echecsDits.Add(site))
                Debug.LogWarning("[Recompenses] VFX_ECHEC site=" + site + " erreur=" + e.GetType().Name
                                 + " message=" + e.Message + " consequence=effet-muet-partie-intacte");
        }

        /// <summary>Le sens d'auteur.</summary>
        public static readonly Vector2 SensDAuteur = new Vector2(-1f, 0f);

        /// <summary>
        /// Built once from the constant ray count. Changing RayonsDuRayonLibre changes the number
        /// of raycasts made per explosion.
        /// </summary>
        static readonly Vector2[] s_directionsDuRayonLibre = DirectionsDuRayonLibre();

        /// <summary>La rotation le long du sens du coup, ou la rotation debout sans sens.</summary>
        public static Quaternion RotationDuCoup(Vector2 sensDuCoup)
        {
            if (SensNul(sensDuCoup)) return MonteurDeVfx.RotationDebout;
            // Adding 180 degrees turns the effect against the hit. A hit along (1,0) gives 180
            // degrees, and one along (0,1) gives 270 degrees, each applied on top of the upright
            // rotation.
            var vecu = (Quaternion.AngleAxis(Mathf.Atan2(sensDuCoup.y, sensDuCoup.x) * Mathf.Rad2Deg + 180f, Vector3.forward)
                        * MonteurDeVfx.RotationDebout);
            return vecu;
        }

        /// <summary>Le sens du coup, retenu seulement quand le corps de la victime est découpé.</summary>
        public static Vector2 SensDuCoupConnu(Actor victime, Vector2 sensDuCoup)
        {
            // The direction is only kept for a sliced body. In every other case it is zeroed, and
            // callers then treat it as unknown.
            return victime != null && victime.character != null && victime.character.IsSliced ? sensDuCoup : Vector2.zero;
        }

        static bool SensNul(Vector2 sensDuCoup)
        {
            // A direction shorter than 0.001 (squared length under 1e-6), or one with a NaN
            // component, counts as no direction.
            return sensDuCoup.sqrMagnitude < 1e-6f || float.IsNaN(sensDuCoup.x) || float.IsNaN(sensDuCoup.y);
        }

        /// <summary>Le ricochet : l'étincelle du skin, à la position de l'impact.</summary>
        /// <remarks>Le disque doré ne reçoit aucun effet. Rend vrai si la base du jeu doit se taire.</remarks>
        public static bool Ricochet(Projectile projectile, Vector3 position, Vector2 normale)
        {
            if (SurLeServeur || projectile == null) return false;
            try
            {
                Disc disque = projectile as Disc;
                // The golden disc gets no ricochet effect, and the game's own impact plays
                // instead.
                if (disque == null || disque.IsGoldenDisc) return false;

                Player proprietaire = disque.DiscOwner;
                var piece = PieceDuSkin(proprietaire, EnfantEtincelle);
                if (piece == null) return false; // skin sans l'enfant : le choc reste celui du jeu
                PlafondVfx plafond = PlafondPour(PieceVfx.EtincelleDuFrisbee, proprietaire);

                // Normals shorter than 0.01 (squared length under 0.0001) fall back to the upright
                // rotation. Any other normal orients the spark along it.
                var orientation = normale.sqrMagnitude > 0.0001f
                    ? UnityEngine.Quaternion.LookRotation(Vector3.forward, (Vector3)normale.normalized)
                    : MonteurDeVfx.RotationDebout;
                float echelle = EchelleMonde(proprietaire, "boomerang", CleDuFrisbee(proprietaire), plafond);
                var instance = MonteurDeVfx.Monter(piece, null, position, orientation, plafond,
                    echelle, ((Component)disque).gameObject.layer);
                if (instance == null) return false;
                bool couleursFixes = CouleursFixes(proprietaire, "boomerang");
                // The spark is tinted with the disc's projectile colour, not the team colour.
                if (!couleursFixes) MonteurDeVfx.Teinter(instance, piece, disque.projectileColor, plafond.alpha);
                TaireLesEclairs(instance, MouvementReduit);
                MonteurDeVfx.RecyclerApres(instance, plafond);
                return LaPieceFaitTaireLaBase(piece, plafond, couleursFixes);
            }
            catch (Exception e)
            {
                DireLEchec("ricochet", e);
                return false;
            }
        }

        /// <summary>
        /// La traînée du skin du tireur, accrochée au disque ; null si le skin n'en a pas,
        /// et la traînée du jeu tient sa place.
        /// </summary>
        public static ParticleSystem PoserLaTraineeDuFrisbee(Disc disque, Color couleur)
        {
            if (SurLeServeur || disque == null || disque.IsGoldenDisc) return null;
            try
            {
                Player proprietaire = disque.DiscOwner;
                var piece = PieceDuSkin(proprietaire, EnfantTrainee);
                // The trail child must itself carry a ParticleSystem, because its main module is
                // written below.
                if (piece == null || piece.GetComponent<ParticleSystem>() == null) return null;
                PlafondVfx plafond = PlafondPour(PieceVfx.TraineeDuFrisbee, proprietaire);
                if (!plafond.actif) return null;
                float echelle = EchelleMonde(proprietaire, "boomerang", CleDuFrisbee(proprietaire), plafond);
                var instance = MonteurDeVfx.Monter(piece, disque.transform, disque.transform.position,
                    MonteurDeVfx.RotationDebout, plafond, echelle, -1);
                if (instance == null) return null;
                bool couleursFixes = CouleursFixes(proprietaire, "boomerang");
                if (!couleursFixes) MonteurDeVfx.Teinter(instance, piece, couleur, plafond.alpha);
                var particule = instance.GetComponent<ParticleSystem>();
                var main = particule.main;
                // With fixed colours, the trail keeps the author's RGB but takes the game's alpha.
                // Otherwise it takes the game colour unchanged.
                main.startColor = couleursFixes
                    ? CouleurDAuteurEtCharge(piece.GetComponent<ParticleSystem>(), couleur)
                    : couleur;
                MonterLaMatiere(instance, piece, proprietaire, couleur, couleursFixes);
                return particule;
            }
            catch (Exception e)
            {
                DireLEchec("trainee-frisbee", e);
                return null;
            }
        }

        /// <summary>
        /// La couleur de l'auteur du modèle, à l'alpha de la couleur du jeu.
        /// </summary>
        public static Color CouleurDAuteurEtCharge(ParticleSystem modele, Color couleurDuJeu)
        {
            Color aauteur = modele != null ? (Color)modele.main.startColor.color : Color.white;
            // For example, author colour (1, 0.5, 0, 1) with game alpha 0.4 gives (1, 0.5, 0,
            // 0.4). A null model starts from white.
            return new Color(aauteur.r, aauteur.g, aauteur.b, couleurDuJeu.a);
        }

        /// <summary>La matière nacrée sur l'instance : l'émetteur <c>Matiere</c>.</summary>
        static void MonterLaMatiere(GameObject instance, GameObject piece,
                                    Player proprietaire, Color couleur, bool couleursFixes)
        {
            var randonneur = instance.transform.Find(EnfantMatiere);
            var modele = piece.transform.Find(EnfantMatiere);
            if (randonneur == null || modele == null) return;
            PlafondVfx plafond = PlafondPour(PieceVfx.MatiereDuFrisbee, proprietaire);
            // The child is switched off when its own cap is closed, separately from the trail's
            // cap.
            randonneur.gameObject.SetActive(plafond.actif);
            if (!plafond.actif) return;
            // The emitter is stopped before its settings are applied, and played again only once
            // the settings and tint are set.
            MonteurDeVfx.Arreter(randonneur.gameObject, true);
            MonteurDeVfx.Appliquer(randonneur.gameObject, modele.gameObject, plafond);
            if (!couleursFixes)
                MonteurDeVfx.Teinter(randonneur.gameObject, modele.gameObject, couleur, plafond.alpha);
            MonteurDeVfx.Jouer(randonneur.gameObject);
        }

        /// <summary>Réduction du mouvement.</summary>
        /// <remarks>
        /// Un secours rend <c>false</c> : sans le réglage, aucun effet n'est retiré.
        /// </remarks>
        public static bool MouvementReduit
        {
            get
            {
                // The same rule as above: a simulated value wins, and any failure means motion is
                // not reduced, so no effect is removed.
                if (s_mouvementReduitSimule.HasValue) return s_mouvementReduitSimule.Value;
                try { return Singleton<SettingsManager>.InstanceExists && Singleton<SettingsManager>.Instance.GameOptions != null && Singleton<SettingsManager>.Instance.GameOptions.uiReducedMotion; }
                catch (Exception) { return false; }
            }
        }

        /// <summary>La pièce qui parle au KO.</summary>
        public enum PieceDuKo : byte
        {
            Base = 0,
            Eclat = 1,
            Mort = 2,
        }

        /// <summary>La tenue du décor d'explosion.</summary>
        public enum TenueDuDecorDExplosion
        {
            Masque = 0,
            Repli = 1,
            SansBorne = 2,
        }
    }
}
