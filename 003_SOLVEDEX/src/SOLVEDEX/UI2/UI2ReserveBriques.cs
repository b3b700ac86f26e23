using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// Réserve de briques d'interface : au lieu de détruire et de recréer une brique
    /// à chaque usage, on la rend à la réserve et on la reprend ensuite.
    ///
    ///        LIBRES <= CAPACITÉ
    ///
    /// Une brique reprise retrouve la géométrie relevée à sa naissance.
    public sealed class UI2ReserveBriques
    {
        /// <summary>
        /// Default upper bound on free bricks. Bricks that are in use do not count toward it.
        /// </summary>
        public const int Capacite = 128;

        readonly int capacite;
        readonly List<GameObject> libres = new List<GameObject>();
        // Le prefab d'origine de chaque objet du pool : une brique n'est reprise
        // que pour le prefab dont elle est née.
        readonly Dictionary<GameObject, GameObject> origines =
            new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// Index 0 of each array is the brick's own root, since GetComponentsInChildren returns the
        /// root first.
        /// </summary>
        readonly Dictionary<GameObject, Pose[]?> geometrieDeNaissance =
            new Dictionary<GameObject, Pose[]?>();
        // Les briques préchauffées qui n'ont encore jamais été prises.
        readonly HashSet<GameObject> jamaisServies = new HashSet<GameObject>();
        // Combien de briques la réserve a réellement instanciées.
        public int NombreDeNaissances { get; private set; }
        public UI2ReserveBriques() : this(Capacite) { }

        public UI2ReserveBriques(int capacite)
        {
            // A capacity of zero or less is raised to 1.
            this.capacite = Mathf.Max(1, capacite);
        }

        public int NombreLibres => libres.Count;

        /// <summary>
        /// Destroyed bricks compare equal to null through Unity's overloaded equality and are not
        /// counted.
        /// </summary>
        public int NombreDeVivantes(GameObject? prefab)
        {
            int n = 0;
            foreach (KeyValuePair<GameObject, GameObject> couple in origines)
            {
                if (couple.Value == prefab && couple.Key != null) n++;
            }
            return n;
        }

        /// Le nombre de briques préchauffées JAMAIS servies.
        public int NombreJamaisServies => jamaisServies.Count;

        // Reprend une brique libre du même prefab : elle est rattachée au parent,
        // placée au dernier rang, remise à sa géométrie de naissance et ACTIVÉE.
        // Sans brique libre, une nouvelle est instanciée.
        public GameObject Prendre(GameObject prefab, Transform parent, out bool nouvelle)
        {
            for (int i = 0; i < libres.Count; i++)
            {
                GameObject candidat = libres[i];
                if (candidat == null)
                {
                    // A destroyed entry is pruned from every table while the loop runs. i--
                    // compensates for the removal so no element is skipped.
                    origines.Remove(candidat!);
                    geometrieDeNaissance.Remove(candidat!);
                    libres.RemoveAt(i);
                    i--;
                    continue;
                }
                if (!origines.TryGetValue(candidat, out GameObject? forme)
                    || forme != prefab)
                {
                    continue;
                }
                libres.RemoveAt(i);
                if (candidat.transform.parent != parent)
                {
                    candidat.transform.SetParent(parent, false);
                }
                candidat.transform.SetAsLastSibling();
                ReposerLaGeometrie(candidat);
                candidat.SetActive(true);
                // True for a prewarmed brick served for the first time, so its caller initialises
                // it just as it would a freshly instantiated one.
                nouvelle = jamaisServies.Remove(candidat);
                return candidat;
            }

            GameObject neuve = Object.Instantiate(prefab, parent, false);
            origines[neuve] = prefab;
            geometrieDeNaissance[neuve] = ReleverLaGeometrie(neuve);
            NombreDeNaissances++;
            nouvelle = true;
            return neuve;
        }

        /// <summary>
        /// Shared buffer that avoids an allocation on every capture. It is cleared on both sides,
        /// so no references stay held between calls.
        /// </summary>
        static readonly List<RectTransform> piecesTampon = new List<RectTransform>();
        struct Pose
        {
            public RectTransform piece;
            public Vector2 ancreMin, ancreMax, pivot;
            public Vector3 position;
            public Vector2 taille;
            public Vector3 echelle;
            public Quaternion rotation;
            public bool actif;
        }
        /// <summary>
        /// Captures inactive children too, along with each one's own active flag.
        /// </summary>
        static Pose[]? ReleverLaGeometrie(GameObject brique)
        {
            piecesTampon.Clear();
            brique.GetComponentsInChildren<RectTransform>(true, piecesTampon);
            var pieces = new Pose[piecesTampon.Count];
            for (int i = 0; i < piecesTampon.Count; i++)
            {
                RectTransform piece = piecesTampon[i];
                pieces[i] = new Pose
                {
                    piece = piece,
                    ancreMin = piece.anchorMin,
                    ancreMax = piece.anchorMax,
                    pivot = piece.pivot,
                    position = piece.anchoredPosition3D,
                    taille = piece.sizeDelta,
                    echelle = piece.localScale,
                    rotation = piece.localRotation,
                    actif = piece.gameObject.activeSelf,
                };
            }
            piecesTampon.Clear();
            return pieces;
        }

        // Vrai si la pièce s'écarte de la géométrie relevée.
        static bool ARemodele(Pose pose)
        {
            RectTransform? piece = pose.piece;
            return piece != null
                   && (piece.sizeDelta != pose.taille
                       || piece.anchoredPosition3D != pose.position
                       || piece.anchorMin != pose.ancreMin
                       || piece.anchorMax != pose.ancreMax
                       || piece.pivot != pose.pivot
                       || piece.localScale != pose.echelle
                       || piece.localRotation != pose.rotation);
        }

        void ReposerLaGeometrie(GameObject brique)
        {
            if (!geometrieDeNaissance.TryGetValue(brique, out Pose[]? pieces)
                || pieces.Length == 0)
            {
                return;
            }
            // Chaque pièce est comparée : une brique dont toutes les pièces sont intactes
            // ne reçoit aucune écriture. Sinon chaque pièce retrouve ses valeurs
            // d'origine, parent d'abord.
            bool remodele = false;
            for (int i = 0; i < pieces.Length && !remodele; i++)
            {
                remodele = ARemodele(pieces[i])
                           || (i > 0 && pieces[i].piece != null
                               && pieces[i].piece.gameObject.activeSelf != pieces[i].actif);
            }
            if (!remodele)
            {
                return;
            }
            for (int i = 0; i < pieces.Length; i++)
            {
                RectTransform piece = pieces[i].piece;
                if (piece == null) continue;
                if (piece.anchorMin != pieces[i].ancreMin) piece.anchorMin = pieces[i].ancreMin;
                if (piece.anchorMax != pieces[i].ancreMax) piece.anchorMax = pieces[i].ancreMax;
                if (piece.pivot != pieces[i].pivot) piece.pivot = pieces[i].pivot;
                if (piece.anchoredPosition3D != pieces[i].position)
                    piece.anchoredPosition3D = pieces[i].position;
                if (piece.sizeDelta != pieces[i].taille) piece.sizeDelta = pieces[i].taille;
                if (piece.localScale != pieces[i].echelle) piece.localScale = pieces[i].echelle;
                if (piece.localRotation != pieces[i].rotation)
                    piece.localRotation = pieces[i].rotation;
                // The root's active state is skipped because Prendre activates it right after
                // this.
                if (i > 0
                    && piece.gameObject.activeSelf != pieces[i].actif)
                {
                    piece.gameObject.SetActive(pieces[i].actif);
                }
            }
        }
        public int Prechauffer(GameObject prefab,
                               Transform parent,
                               int nombre,
                               System.Action<GameObject>? aLaNaissance = null)
        {
            if (prefab == null || parent == null || nombre <= 0)
            {
                return 0;
            }
            int construites = 0;
            int calque = parent.gameObject.layer;

            // Stops at whichever comes first, the requested count or capacity. Returns how many
            // bricks were actually built, which may be 0 when the pool is already full.
            while (construites < nombre && libres.Count < capacite)
            {
                GameObject neuve = Object.Instantiate(prefab, parent, false);
                // Désactivée avant son premier passage de Start().
                neuve.SetActive(false);
                if (neuve.layer != calque)
                {
                    // The brick is moved onto the parent's layer so it renders under the same
                    // camera mask as the parent.
                    UI2Build.SetLayerRecursively(neuve, calque);
                }
                origines[neuve] = prefab;
                geometrieDeNaissance[neuve] = ReleverLaGeometrie(neuve);
                aLaNaissance?.Invoke(neuve);
                jamaisServies.Add(neuve);
                libres.Add(neuve);
                construites++;
                NombreDeNaissances++;
            }
            return construites;
        }

        // Au-delà de la capacité, ou pour un objet étranger à la réserve, l'objet
        // rendu est détruit.
        public void Rendre(GameObject objet)
        {
            // Ignores a brick that is already free, so returning the same brick twice cannot put
            // it in the free list twice.
            if (objet == null || libres.Contains(objet))
            {
                return;
            }
            objet.SetActive(false);
            if (libres.Count < capacite && origines.ContainsKey(objet))
            {
                libres.Add(objet);
                return;
            }
            origines.Remove(objet);
            geometrieDeNaissance.Remove(objet);
            // Destroy is deferred and works only in play mode. In the editor the brick has to be
            // destroyed immediately.
            if (Application.isPlaying)
            {
                Object.Destroy(objet);
            }
            else
            {
                Object.DestroyImmediate(objet);
            }
        }
    }
}
