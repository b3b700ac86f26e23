using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Une liste déroulante virtuelle : seules les entrées visibles, plus une
    /// réserve de part et d'autre, ont un objet. Les lignes et les en-têtes ont
    /// chacun leur hauteur fixe.
    ///
    /// ─── Ce qu'il faut pour l'utiliser ───────────────────────────────────────
    ///   • fenetre  : la zone de la liste, à l'intérieur du ScrollRect ;
    ///   • contenu  : l'objet du ScrollRect, ancré en haut ;
    ///   • fabriqueDeLigne / lierLaLigne : créer et remplir une ligne ;
    ///   • gabaritEntete : optionnel. Un objet, sous-titre posé au début d'un
    ///     groupe. Laissez-le vide et la liste n'a pas d'en-têtes.
    /// </summary>
    public sealed class UI2ListeVirtuelle : MonoBehaviour
    {
        public ScrollRect defilement;
        public RectTransform fenetre;
        public RectTransform contenu;
        public RectTransform gabaritEntete;
        /// <summary>
        /// Fixed heights. A bound object's real content never changes where it is placed.
        /// </summary>
        public float hauteurDeLigne = UI2Clair.LigneAmi.y;
        public float hauteurDEntete = 48f;
        public float ecart = 8f;
        public float airAvantEntete = 8f;
        public int reserve = 2;

        /// <summary>
        /// Une entrée, ligne comme en-tête. La clef sert à retrouver un objet entre
        /// deux poses.
        /// </summary>
        public struct Entree
        {
            public string clef;
            public bool entete;
        }

        private readonly List<Entree> entrees = new List<Entree>();
        private readonly List<float> hauts = new List<float>();
        private readonly List<float> hauteurs = new List<float>();

        /// <summary>
        /// Deux réserves, une par genre : une ligne ne reprend jamais un objet d'en-tête,
        /// ni l'inverse.
        /// </summary>
        private readonly List<GameObject> poolLignes = new List<GameObject>();
        private readonly List<GameObject> poolEntetes = new List<GameObject>();

        // Les objets, d'après la clef de l'entrée qu'ils représentent.
        private readonly Dictionary<string, GameObject> lies =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);
        /// <summary>
        /// The reverse index of each object, with -1 meaning free. It covers every object ever
        /// created, free ones included.
        /// </summary>
        private readonly Dictionary<GameObject, int> indexDe = new Dictionary<GameObject, int>();

        private int premier = -1;
        private int dernier = -1;
        private float hauteurTotale;
        private bool abonne;

        /// <summary>
        /// Crée un objet de ligne ; la liste le range sous <see cref="contenu"/>.
        /// </summary>
        [NonSerialized] public System.Func<GameObject> fabriqueDeLigne;

        /// <summary>
        /// Appelée pour chaque ligne liée, avec son index et son objet.
        /// </summary>
        [NonSerialized] public Action<int, GameObject> lierLaLigne;

        /// <summary>
        /// Appelée pour chaque en-tête lié, avec son index et son objet.
        /// </summary>
        [NonSerialized] public Action<int, GameObject> lierLEntete;

        public event Action FenetreChangee;

        public int Nombre => entrees.Count;
        public int PremierLie => premier;
        public int DernierLie => dernier;
        public float HauteurDuContenu => hauteurTotale;
        /// <summary>
        /// Counts every object ever created, bound or free. The pools never shrink.
        /// </summary>
        public int ObjetsNes => poolLignes.Count + poolEntetes.Count;
        public int LignesNees => poolLignes.Count;

        // ---- inspection ---------------------------------------------------

        // Lecture seule, sans reposer la liste.
        public bool EstEntete(int index) =>
            index >= 0 && index < entrees.Count && entrees[index].entete;

        public string ClefDe(int index) =>
            (index < 0 || index >= entrees.Count) ? null : entrees[index].clef;

        /// <summary>L'objet lié à l'entrée, s'il en existe un.</summary>
        public GameObject ObjetDe(int index)
        {
            if (index < 0 || index >= entrees.Count) return null;
            return lies.TryGetValue(entrees[index].clef, out GameObject go) ? go : null;
        }

        public int IndexDe(GameObject go)
        {
            return (go != null && indexDe.TryGetValue(go, out int index)) ? index : -1;
        }

        public List<GameObject> ObjetsLiesDansLOrdre()
        {
            var liste = new List<GameObject>();
            for (int i = premier; i >= 0 && i <= dernier && i < entrees.Count; i++)
            {
                GameObject go = ObjetDe(i);
                if (go != null) liste.Add(go);
            }
            return liste;
        }

        // ---- abonnement ---------------------------------------------------

        private void OnEnable()
        {
            if (defilement != null && !abonne)
            {
                defilement.onValueChanged.AddListener(SurDefilement);
                abonne = true;
            }
        }

        private void OnDisable()
        {
            if (defilement != null && abonne)
                defilement.onValueChanged.RemoveListener(SurDefilement);
            abonne = false;
        }

        private void SurDefilement(Vector2 position)
        {
            if (Refenetrer(false)) FenetreChangee?.Invoke();
        }

        // ---- poser --------------------------------------------------------

        /// <summary>
        /// Poser la liste. <paramref name="remonter"/> ramène en haut ;
        /// <paramref name="ordonnerPourLaCascade"/> range les objets liés dans
        /// l'ordre de la liste.
        /// </summary>
        public void Poser(IList<Entree> nouvelles, bool remonter, bool ordonnerPourLaCascade)
        {
            // Pendant la pose, Prendre ne fait pas accepter les enfants par la cascade.
            poseEnCours = true;
            try { PoserVraiment(nouvelles, remonter, ordonnerPourLaCascade); }
            finally { poseEnCours = false; }
        }

        private void PoserVraiment(IList<Entree> nouvelles, bool remonter, bool ordonnerPourLaCascade)
        {
            // L'ordre vient de qui appelle ; tout le reste se calcule ici.
            entrees.Clear();
            if (nouvelles != null) entrees.AddRange(nouvelles);
            // Measuring must come before the content is sized and before the window search. Both
            // read hauts and hauteurTotale.
            Mesurer();

            if (contenu != null)
            {
                contenu.sizeDelta = new Vector2(contenu.sizeDelta.x, hauteurTotale);
                if (remonter) contenu.anchoredPosition = new Vector2(contenu.anchoredPosition.x, 0f);
            }

            // Un objet dont l'entrée a disparu (un salon qui part) retourne à la réserve.
            List<string> perdus = null;
            // Keys are collected first and released afterwards. Removing from lies during the
            // foreach would break the enumeration.
            foreach (var paire in lies)
            {
                if (!ClefExiste(paire.Key))
                {
                    perdus ??= new List<string>();
                    perdus.Add(paire.Key);
                }
            }
            if (perdus != null)
                for (int i = 0; i < perdus.Count; i++) Liberer(perdus[i]);

            // Chaque objet lié suit sa clef à son nouvel index.
            for (int i = 0; i < entrees.Count; i++)
                if (entrees[i].clef != null && lies.TryGetValue(entrees[i].clef, out GameObject suivi) && suivi != null)
                    indexDe[suivi] = i;

            Refenetrer(true);
            if (ordonnerPourLaCascade) Ordonner();
        }

        private bool ClefExiste(string clef)
        {
            // This is a linear search, so releasing lost keys costs entries × bound objects on
            // each layout.
            for (int i = 0; i < entrees.Count; i++)
                if (string.Equals(entrees[i].clef, clef, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Positions et hauteurs de chaque entrée, d'après les hauteurs fixées de ligne
        /// et d'en-tête.
        /// </summary>
        private void Mesurer()
        {
            hauts.Clear();
            hauteurs.Clear();
            float haut = 0f;
            for (int i = 0; i < entrees.Count; i++)
            {
                float hauteur = entrees[i].entete ? hauteurDEntete : hauteurDeLigne;
                // The gap comes before every entry except the first. A header also gets
                // airAvantEntete. For example, row, header, row with 64/48/64 heights, ecart 8 and
                // air 8 gives hauts 0, 80, 136 and hauteurTotale 200.
                if (i > 0) haut += ecart + (entrees[i].entete ? airAvantEntete : 0f);
                hauts.Add(haut);
                hauteurs.Add(hauteur);
                haut += hauteur;
            }
            hauteurTotale = haut;
        }

        // ---- fenêtre ------------------------------------------------------

        public float Offset
        {
            get
            {
                if (contenu == null) return 0f;
                // The scroll limit is the content height minus the window height, never below
                // zero. Content shorter than the window therefore always sits at offset 0.
                float borne = Mathf.Max(0f, hauteurTotale - HauteurDeLaFenetre);
                return Mathf.Clamp(contenu.anchoredPosition.y, 0f, borne);
            }
        }

        private float HauteurDeLaFenetre
        {
            get
            {
                float h = fenetre != null ? fenetre.rect.height : 0f;
                // An unmeasured or collapsed window counts as showing the whole content. Every
                // entry then gets bound rather than none.
                return h > 0f ? h : hauteurTotale;
            }
        }

        private float PasDeReserve => hauteurDeLigne + ecart;

        /// <summary>
        /// Lie les entrées visibles selon l'offset courant, avec une réserve de part
        /// et d'autre. Sans <paramref name="force"/>, ne retravaille que si l'intervalle
        /// visible a changé.
        /// </summary>
        public bool Refenetrer(bool force)
        {
            if (entrees.Count == 0)
            {
                // Reports a change only if something was bound before, or if force asks for it.
                // This way, scrolling over an empty list raises no FenetreChangee.
                bool etaitRempli = premier >= 0 || lies.Count > 0;
                LibererTout();
                premier = -1;
                dernier = -1;
                return etaitRempli || force;
            }

            float offset = Offset;
            // The reserve is measured in row steps, even where headers are involved. With reserve
            // 2, a row height of 64 and ecart 8, that is 144 units above and below the visible
            // area.
            float reserveUnites = reserve * PasDeReserve;
            float haut = offset - reserveUnites;
            float bas = offset + HauteurDeLaFenetre + reserveUnites;

            // Première entrée dont le bas est visible ; dernière dont le haut l'est.
            int nouveauPremier = PremiereEntreeSous(haut);
            int nouveauDernier = DerniereEntreeAuDessus(bas);
            // If the window falls entirely in a gap between two entries, the two searches can
            // cross. The window is then clamped so it still holds one entry.
            if (nouveauDernier < nouveauPremier) nouveauDernier = nouveauPremier;

            // A scroll inside the same interval does nothing. Only force rebinds entries that are
            // already bound, for instance after a new layout.
            if (!force && nouveauPremier == premier && nouveauDernier == dernier) return false;

            // Un objet sorti de la fenêtre.
            List<string> aLiberer = null;
            foreach (var paire in lies)
            {
                int index = IndexDe(paire.Value);
                if (index < nouveauPremier || index > nouveauDernier)
                {
                    aLiberer ??= new List<string>();
                    aLiberer.Add(paire.Key);
                }
            }
            if (aLiberer != null)
                for (int i = 0; i < aLiberer.Count; i++) Liberer(aLiberer[i]);

            for (int index = nouveauPremier; index <= nouveauDernier; index++) Lier(index);

            bool change = force || nouveauPremier != premier || nouveauDernier != dernier;
            premier = nouveauPremier;
            dernier = nouveauDernier;
            return change;
        }

        private int PremiereEntreeSous(float y)
        {
            int bas = 0, haut = entrees.Count - 1;
            while (bas < haut)
            {
                int milieu = (bas + haut) / 2;
                if (hauts[milieu] + hauteurs[milieu] < y) bas = milieu + 1;
                else haut = milieu;
            }
            // Binary search for the first entry whose bottom edge reaches y. It relies on hauts
            // being sorted ascending, which Mesurer guarantees. With an empty list haut is -1 and
            // the loop is skipped, but Refenetrer returns early before that case can arise.
            return bas;
        }

        private int DerniereEntreeAuDessus(float y)
        {
            int bas = 0, haut = entrees.Count - 1;
            while (bas < haut)
            {
                // The +1 rounds the midpoint up. Without it, bas = milieu could leave the range
                // unchanged and the loop would never end once bas and haut are adjacent.
                int milieu = (bas + haut + 1) / 2;
                if (hauts[milieu] <= y) bas = milieu;
                else haut = milieu - 1;
            }
            return bas;
        }

        // ---- lier / libérer / prendre ------------------------------------

        private void Lier(int index)
        {
            Entree entree = entrees[index];

            // A key keeps its object only if the object is of the same kind as the entry. An entry
            // that switches between row and header gets its old object released first.
            if (lies.TryGetValue(entree.clef, out GameObject go) && go != null &&
                EstUnEntete(go) == entree.entete)
            {
                // Déjà le bon objet.
                indexDe[go] = index;
            }
            else
            {
                if (go != null) Liberer(entree.clef);
                go = Prendre(entree.entete);
                // With no factory, or with no header template, the entry simply stays unbound.
                // ObjetDe then returns null for it.
                if (go == null) return;
                lies[entree.clef] = go;
                indexDe[go] = index;
            }

            Placer(go, hauts[index], hauteurs[index]);
            Allumer(go, true);

            Action<int, GameObject> lier = entree.entete ? lierLEntete : lierLaLigne;
            lier?.Invoke(index, go);
        }

        private void Liberer(string clef)
        {
            if (!lies.TryGetValue(clef, out GameObject go)) return;
            lies.Remove(clef);
            if (go == null) return;

            // Libre : index -1, éteint et rangé sous le bas du contenu.
            indexDe[go] = -1;
            Allumer(go, false);
            // The free object is parked below the end of the content, just out of view. Its size
            // is set to its kind's height, ready for reuse.
            Placer(go, hauteurTotale + 2f * PasDeReserve,
                EstUnEntete(go) ? hauteurDEntete : hauteurDeLigne);
        }

        private void LibererTout()
        {
            var clefs = new List<string>(lies.Keys);
            for (int i = 0; i < clefs.Count; i++) Liberer(clefs[i]);
        }

        /// <summary>
        /// Un objet libre du genre demandé, ou un nouveau.
        /// </summary>
        private GameObject Prendre(bool entete)
        {
            var pool = entete ? poolEntetes : poolLignes;

            // Libre : sorti de la fenêtre, son index remis à -1.
            for (int i = 0; i < pool.Count; i++)
            {
                GameObject candidat = pool[i];
                // Only an index below zero means free. This is why every bound object must have
                // its index set in indexDe straight away.
                if (candidat != null && IndexDe(candidat) < 0) return candidat;
            }

            GameObject go = entete ? NaitreUnEntete() : (fabriqueDeLigne != null ? fabriqueDeLigne() : null);
            if (go == null) return null;

            // The anchors and pivot are set to the top-left. Placer's anchoredPosition of (0,
            // -haut) then measures downward from the top of the content.
            if (go.transform.parent != contenu) go.transform.SetParent(contenu, false);
            if (go.transform is RectTransform rect)
            {
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 1f);
            }
            go.SetActive(true);
            pool.Add(go);
            indexDe[go] = -1;
            // Hors d'une pose, la cascade accepte le nouvel enfant.
            if (!poseEnCours) AccepterLaCascade();
            return go;
        }

        /// <summary>Le code qui pose la liste est-il en cours de route ?</summary>
        [NonSerialized] private bool poseEnCours;

        private void AccepterLaCascade()
        {
            UI2Cascade cascade = contenu != null ? contenu.GetComponent<UI2Cascade>() : null;
            if (cascade != null) cascade.AccepterLesEnfantsActuels();
        }

        private GameObject NaitreUnEntete()
        {
            if (gabaritEntete == null) return null;
            GameObject go = Instantiate(gabaritEntete.gameObject, contenu, false);
            go.name = "EnteteDeSection";
            return go;
        }

        private bool EstUnEntete(GameObject go) =>
            go != null && go.GetComponent<UI2EnteteDeSection>() != null;

        private void Placer(GameObject go, float haut, float hauteur)
        {
            if (!(go.transform is RectTransform rect)) return;
            float largeur = contenu != null ? contenu.rect.width : rect.sizeDelta.x;
            rect.sizeDelta = new Vector2(largeur, hauteur);
            rect.anchoredPosition = new Vector2(0f, -haut);
        }

        private static void Allumer(GameObject go, bool allume)
        {
            // Un CanvasGroup, pas un SetActive : l'objet reste actif.
            var groupe = go.GetComponent<CanvasGroup>();
            if (groupe == null) groupe = go.AddComponent<CanvasGroup>();

            groupe.alpha = allume ? 1f : 0f;
            groupe.interactable = allume;
            groupe.blocksRaycasts = allume;
        }

        /// <summary>
        /// Range les objets liés dans l'ordre de la liste, puis met le gabarit
        /// d'en-tête en dernier.
        /// </summary>
        private void Ordonner()
        {
            int place = 0;
            for (int index = premier; index >= 0 && index <= dernier && index < entrees.Count; index++)
            {
                GameObject go = ObjetDe(index);
                // Bound objects take the first sibling slots in list order. Free objects and the
                // header template come after them.
                if (go != null) go.transform.SetSiblingIndex(place++);
            }
            if (gabaritEntete != null) gabaritEntete.SetAsLastSibling();
        }

        /// <summary>Défiler pour qu'une entrée soit en haut.</summary>
        public void DefilerVers(int index)
        {
            if (contenu == null || index < 0 || index >= hauts.Count) return;
            // The offset is clamped so that entries near the end stop at the bottom of the list
            // instead of reaching the top.
            float borne = Mathf.Max(0f, hauteurTotale - HauteurDeLaFenetre);
            contenu.anchoredPosition = new Vector2(contenu.anchoredPosition.x,
                Mathf.Clamp(hauts[index], 0f, borne));
            // Only a change of interval raises FenetreChangee.
            if (Refenetrer(false)) FenetreChangee?.Invoke();
        }

        public void RemonterEnHaut()
        {
            if (contenu == null) return;
            contenu.anchoredPosition = new Vector2(contenu.anchoredPosition.x, 0f);
            if (Refenetrer(false)) FenetreChangee?.Invoke();
        }
    }
}
