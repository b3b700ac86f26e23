using System;
using UnityEngine;

namespace SOLVEDEX.Recompenses
{
    /// <summary>
    /// Un skin de disque remplace le maillage et le materiau du disque du jeu. Chaque renderer remonte a SON
    /// proprietaire (Disc.DiscOwner) : le disque depend du skin de celui qui l'a lance, pas de celui qui le regarde.
    /// </summary>
    public static class DisqueDeSkin
    {
        /// <summary>L'enfant du prefab-aspect qui remplace le disque de jeu.</summary>
        public const string EnfantDisque = "Disque";
        public const string PrefixeDesSkins = "disque_";

        public static bool EstUnSkinDeDisque(string cle)
        {
            return !string.IsNullOrEmpty(cle) && cle.StartsWith(PrefixeDesSkins, StringComparison.Ordinal);
        }

        /// <summary>Retient le materiau du jeu et l'etat de jeu du renderer, puis pose le skin du proprietaire ou rend le disque du jeu. etatDeJeu = true garde le disque du jeu.</summary>
        public static void Poser(Renderer rendu, bool etatDeJeu)
        {
            if (VfxCosmetiques.SurLeServeur || rendu == null) return;
            try
            {
                var memoire = Memoire(rendu);
                // The current material is taken as the game's base each call, so calling Poser
                // while a skin is on would record the skin as the base.
                memoire.materiauDuJeu = rendu.sharedMaterial;
                memoire.etatDeJeu = etatDeJeu;
                Appliquer(rendu, memoire);
            }
            catch (Exception e)
            {
                VfxCosmetiques.DireLEchec("disque-skin", e);
            }
        }

        /// <summary>Le renderer redevient tout de suite le disque du jeu, sans passer par Appliquer.</summary>
        public static void ForcerLaBase(Renderer rendu)
        {
            if (VfxCosmetiques.SurLeServeur || rendu == null) return;
            try
            {
                var memoire = rendu.GetComponent<MemoireDuDisque>();
                if (memoire == null) return;
                // Stays in game state, so later reapplies keep the base until Poser is called
                // again.
                memoire.etatDeJeu = true;
                RendreLaBase(rendu, memoire);
            }
            catch (Exception e)
            {
                VfxCosmetiques.DireLEchec("disque-skin-base", e);
            }
        }

        /// <summary>
        /// Repose le skin du porteur sur ses disques : ceux de son perso, et pour un joueur ceux qu'il a lances,
        /// son disque d'or et tout disque dont il est le proprietaire.
        /// </summary>
        public static void RappliquerA(Actor porteur)
        {
            if (VfxCosmetiques.SurLeServeur || porteur == null) return;
            try
            {
                if (porteur.character != null)
                    foreach (var memoire in porteur.character.GetComponentsInChildren<MemoireDuDisque>(true))
                        Rappliquer(memoire);
                // Only players have thrown discs; other actors update just the discs under their
                // character.
                if (porteur is Player joueur)
                {
                    if (joueur.thrownDiscs != null)
                        for (int i = 0; i < joueur.thrownDiscs.Count; i++)
                        {
                            var disque = joueur.thrownDiscs[i];
                            if (disque != null && disque.discRenderer != null)
                                Rappliquer(disque.discRenderer.GetComponent<MemoireDuDisque>());
                        }
                    if (joueur.thrownGoldenDisc != null && joueur.thrownGoldenDisc.discRenderer != null)
                        Rappliquer(joueur.thrownGoldenDisc.discRenderer.GetComponent<MemoireDuDisque>());
                    // Les disques en vol, retrouves par leur proprietaire.
                    foreach (var disque in UnityEngine.Object.FindObjectsByType<Disc>(FindObjectsSortMode.None))
                        if (disque != null && disque.DiscOwner == joueur && disque.discRenderer != null)
                            Rappliquer(disque.discRenderer.GetComponent<MemoireDuDisque>());
                }
            }
            catch (Exception e)
            {
                VfxCosmetiques.DireLEchec("disque-skin-rappel", e);
            }
        }

        /// <summary>Pose directement un aspect de disque sur un renderer, sans passer par son proprietaire.</summary>
        public static bool AppliquerLaPiece(Renderer rendu, GameObject piece)
        {
            if (rendu == null || piece == null) return false;
            var memoire = Memoire(rendu);
            // The base material is taken only when nothing has been recorded, so a piece's
            // material is never mistaken for the base.
            if (memoire.materiauDuJeu == null && memoire.piece == null) memoire.materiauDuJeu = rendu.sharedMaterial;
            return PoserLaPiece(rendu, memoire, piece);
        }

        /// <summary>L'aspect actuellement monte sur un renderer, pour pouvoir l'enlever de ce boomerang-la.</summary>
        public static GameObject PieceMontree(Renderer rendu)
        {
            var memoire = rendu != null ? rendu.GetComponent<MemoireDuDisque>() : null;
            return memoire != null ? memoire.piece : null;
        }

        public static GameObject PieceDuProprietaire(Renderer rendu)
        {
            // Le disque remonte a SON proprietaire : un disque bonus garde la reference du joueur qui l'a lance.
            var disque = rendu.GetComponentInParent<Disc>();
            Actor proprietaire;
            if (disque != null)
            {
                // Un disque d'or, un mini-disque ou un explosif garde l'aspect du jeu.
                if (disque.IsGoldenDisc || disque.isMiniDisc || disque.IsAnExplosive()) return null;
                proprietaire = disque.DiscOwner;
            }
            else
            {
                // Hors d'un disque : le proprietaire est le perso qui porte le renderer.
                var creature = rendu.GetComponentInParent<Character>();
                proprietaire = creature != null ? creature.actor : null;
            }
            return PieceDeLaCle(VfxCosmetiques.CleDuSkinDeDisque(proprietaire));
        }

        /// <summary>L'aspect du disque de CETTE cle dans les recompenses boomerang. Null sans cle ou sans aspect.</summary>
        public static GameObject PieceDeLaCle(string cle)
        {
            if (string.IsNullOrEmpty(cle)) return null;
            var prefab = ChargeurDeRecompenses.Prefab("boomerang", cle);
            if (prefab == null) return null;
            // Looks only for a direct child named "Disque" of the prefab.
            var piece = prefab.transform.Find(EnfantDisque);
            return piece != null ? piece.gameObject : null;
        }

        /// <summary>Rien a faire tant que la memoire n'a pas retenu le materiau du jeu.</summary>
        private static void Rappliquer(MemoireDuDisque memoire)
        {
            // Renderers never passed through Poser have no recorded base and are left alone.
            if (memoire == null || memoire.materiauDuJeu == null) return;
            var rendu = memoire.GetComponent<Renderer>();
            if (rendu != null) Appliquer(rendu, memoire);
        }

        private static void Appliquer(Renderer rendu, MemoireDuDisque memoire)
        {
            var piece = memoire.etatDeJeu ? null : PieceDuProprietaire(rendu);
            // A piece without a material falls back to the base instead of leaving the disc half
            // changed.
            if (piece == null || !PoserLaPiece(rendu, memoire, piece)) RendreLaBase(rendu, memoire);
        }

        /// <summary>La piece d'aspect prend la place du disque sur CE renderer : son materiau, et son maillage si elle en a un. Faux si la piece n'a pas de materiau.</summary>
        private static bool PoserLaPiece(Renderer rendu, MemoireDuDisque memoire, GameObject piece)
        {
            var maillagesDuProprietaire = piece.GetComponent<MeshRenderer>();
            var materiauDuProprietaire = maillagesDuProprietaire != null ? maillagesDuProprietaire.sharedMaterial : null;
            if (materiauDuProprietaire == null) return false;
            var filtre = rendu.GetComponent<MeshFilter>();
            // The base mesh is recorded once, before any piece mesh is put on, so a later piece
            // does not overwrite it.
            if (filtre != null && !memoire.baseConnue)
            {
                memoire.maillageDeBase = filtre.sharedMesh;
                memoire.baseConnue = true;
            }
            var pieceMesh = piece.GetComponent<MeshFilter>();
            // A piece without a mesh takes back the base mesh, undoing a previous piece's shape.
            var maillageAMettre = pieceMesh != null && pieceMesh.sharedMesh != null ? pieceMesh.sharedMesh : memoire.maillageDeBase;
            if (filtre != null && maillageAMettre != null && filtre.sharedMesh != maillageAMettre) filtre.sharedMesh = maillageAMettre;
            if (rendu.sharedMaterial != materiauDuProprietaire) rendu.sharedMaterial = materiauDuProprietaire;
            memoire.piece = piece;
            return true;
        }

        private static void RendreLaBase(Renderer rendu, MemoireDuDisque memoire)
        {
            // With no piece on, there is nothing to undo, which also keeps the base from being
            // overwritten when no piece was ever put on.
            if (memoire.piece == null) return;
            var filtre = rendu.GetComponent<MeshFilter>();
            if (filtre != null && memoire.baseConnue && filtre.sharedMesh != memoire.maillageDeBase) filtre.sharedMesh = memoire.maillageDeBase;
            if (memoire.materiauDuJeu != null && rendu.sharedMaterial != memoire.materiauDuJeu) rendu.sharedMaterial = memoire.materiauDuJeu;
            memoire.piece = null;
        }

        /// <summary>Composant cree au besoin, jamais sauvegarde.</summary>
        private static MemoireDuDisque Memoire(Renderer rendu)
        {
            var memoire = rendu.GetComponent<MemoireDuDisque>();
            if (memoire == null)
            {
                memoire = rendu.gameObject.AddComponent<MemoireDuDisque>();
                // Kept out of scenes and prefabs so runtime skin state never ends up saved.
                memoire.hideFlags = HideFlags.DontSave;
            }
            return memoire;
        }
    }
}
