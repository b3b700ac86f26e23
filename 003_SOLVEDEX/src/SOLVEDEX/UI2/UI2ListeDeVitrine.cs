using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Liste scrollable de cartes : contrat abstrait d'une bande liée à une
    /// source de données, centrée sur un index, rafraîchie, reconstruite et
    /// reliée à la navigation de ses voisins.
    /// </summary>
    public abstract class UI2ListeDeVitrine : MonoBehaviour
    {
        /// <summary>Index de cellule actuellement au centre.</summary>
        public abstract int IndexCentre { get; }

        /// <summary>Nombre d'éléments adressables de la bande.</summary>
        public abstract int Nombre { get; }

        /// <summary>Nombre de cartes instanciées.</summary>
        public abstract int CartesNees { get; }

        /// <summary>Lie la source de données.</summary>
        public abstract void Lier(UI2ISourceDeBande source);

        /// <summary>Reconstruit la bande et replace le centre sur index.</summary>
        public abstract void Reconstruire(int index, bool anime);

        /// <summary>Redessine les cartes vivantes.</summary>
        public abstract void Rafraichir();

        /// <summary>Centre la cellule index.</summary>
        public abstract void Centrer(int index, bool anime, bool parGeste);

        /// <summary>GameObject de carte d'un index instancié ; null hors
        ///  fenêtre.</summary>
        public abstract GameObject CarteDe(int index);

        /// <summary>Sélectionnable du centre.</summary>
        public abstract Selectable EntreeDuCentre();

        /// <summary>Préchauffe par lots jusqu'à voulues cartes ; renvoie le
        ///  nombre atteint.</summary>
        public abstract int Prechauffer(int voulues, int lot);

        /// <summary>Pose la navigation côté liste.</summary>
        public abstract void PoserLesVoisins(Selectable haut, Selectable bas);
    }
}
