using DG.Tweening;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le verdict de recouvrement d'une zone, mis en cache. Il est remesuré quand l'identité change
    /// (plan, révision visuelle, sommet ouvert, hôte), quand le préavis de la zone change (zone, taille,
    /// matrice, étendue de l'écran) ou quand une transition est en vol.
    /// </summary>
    public sealed class UI2RecouvrementCache
    {
        /// <summary>Le verdict est-il scellé ?</summary>
        public bool EstScelle { get { return scelle; } }

        /// <summary>Le nombre de relevés de la hiérarchie depuis la construction.</summary>
        public int RelevesDeHierarchie { get; private set; }

        /// <summary>Les mesures rendues depuis la construction.</summary>
        public int Mesures { get; private set; }

        /// <summary>Le verdict mis en cache.</summary>
        public bool Derniere { get { return valeur; } }

        private readonly UI2Menus.PlanDeRecouvrement plan = new UI2Menus.PlanDeRecouvrement();
        private UI2MenuBase sommetMesure;

        private bool valeur;

        // Le verdict est SCELLÉ hors transition ; Invalider le lâche
        private bool scelle;

        private UI2MenuBase hoteMesure;

        // Le préavis du verdict — la zone, sa taille, sa matrice et l'étendue de l'écran
        private RectTransform zoneMesuree;
        private UnityEngine.Rect rectMesure;
        private Matrix4x4 matriceMesuree;
        private int largeur;
        private int hauteur;

        private bool planValide;
        private int revision = -1;

        public UI2RecouvrementCache()
        {
        }

        /// <summary>Relève, mesure, garde — en tenant compte d'une transition en vol.</summary>
        public bool Lire(UI2MenuBase hote, UnityEngine.RectTransform zone)
        {
            return Lire(hote, zone, UI2Transitions.UneTransitionEstEnVol);
        }

        /// <summary>Même fonction : sous une transition le verdict est recalculé à chaque appel et n'est pas scellé.</summary>
        public bool Lire(UI2MenuBase hote, UnityEngine.RectTransform zone, bool transitionEnVol)
        {
            // The open top menu is compared with the one stored at the last measurement. When a
            // different menu comes to the top, the hierarchy is read again.
            UI2MenuBase sommet = UI2Menus.SommetOuvert();
            UnityEngine.Rect rectCourant = (zone == null) ? default(UnityEngine.Rect) : zone.rect;
            UnityEngine.Matrix4x4 matriceCourante = (zone == null) ? default(UnityEngine.Matrix4x4) : zone.localToWorldMatrix;
            // The identity check decides whether the plan is rebuilt from the hierarchy. The
            // advance-notice check only decides whether the zone is measured again.
            bool identite = !planValide || revision != UI2Menus.RevisionVisuelle
                || sommetMesure != sommet || hoteMesure != hote;
            bool preavis = zoneMesuree != zone || rectMesure != rectCourant || matriceMesuree != matriceCourante
                || largeur != UnityEngine.Screen.width || hauteur != UnityEngine.Screen.height;
            // The plan is read again before the sealed check below, so that check uses the current
            // identity.
            if (identite)
            {
                plan.Relever(hote);
                RelevesDeHierarchie++;
                planValide = true;
                revision = UI2Menus.RevisionVisuelle;
                hoteMesure = hote;
            }
            // Le verdict SCELLÉ sert sans remesurer tant que rien n'a changé et qu'aucune transition n'est en vol
            if (scelle && transitionEnVol == false && identite == false && preavis == false)
            {
                return valeur;
            }
            Mesures++;
            valeur = plan.Recouvre(zone);
            zoneMesuree = zone;
            rectMesure = rectCourant;
            matriceMesuree = matriceCourante;
            largeur = UnityEngine.Screen.width;
            hauteur = UnityEngine.Screen.height;
            sommetMesure = sommet;
            // A verdict measured during a transition stays unsealed, so the next call measures
            // again even if nothing else has changed.
            scelle = !transitionEnVol;
            return valeur;
        }

        /// <summary>
        /// Lâche le verdict scellé sans le recalculer ; le prochain appel relève et remesure.
        /// </summary>
        public void Invalider()
        {
            // Clearing planValide and sommetMesure forces the next Lire to read the hierarchy
            // again and measure again.
            scelle = false;
            planValide = false;
            sommetMesure = null;
        }
    }
}
