#nullable disable
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Marque de sélection locale : l'anneau de focus du kit (`AnneauFocus` / `AnneauFocusTuile`) posé sur le site
    /// s'allume quand le site reçoit un vrai focus et s'éteint à la désélection, à l'activation et à la désactivation.
    /// Rien ne se fait sous un hub caché.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2MarqueClaireLocale : MonoBehaviour, IUI2MarqueDeSelectionLocale, ISelectHandler, IDeselectHandler
    {
        [Tooltip("L'anneau de focus du kit (`AnneauFocus` / `AnneauFocusTuile`) posé sur ce site : c'est LUI la marque.")]
        public UI2Surface anneau;

        /// <summary>
        /// True as soon as a ring is assigned, whether lit or not. The ancestor queries read this
        /// to decide that a local mark exists.
        /// </summary>
        public bool MarqueDeSelectionActive => anneau != null && anneau.gameObject != null;

        public void OnSelect(BaseEventData evenement)
        {
            if (UI2MenuBase.EstSousUnHubCache(this)) return;
            // Only a real focus, as judged by UI2FocusReel.EstUnFocus, lights the ring. Any other
            // select event turns it off.
            Allumer(UI2FocusReel.EstUnFocus(evenement));
        }

        public void OnDeselect(BaseEventData evenement)
        {
            if (UI2MenuBase.EstSousUnHubCache(this)) return;
            Allumer(false);
        }

        /// <summary>
        /// Enabling and disabling both force the ring off, so it never stays lit across a hide or a
        /// reuse of the object.
        /// </summary>
        private void OnEnable() => Allumer(false);

        private void OnDisable() => Allumer(false);

        private void Allumer(bool voulu)
        {
            if (anneau == null || anneau.gameObject == null) return;
            // Comparing activeSelf first avoids calling SetActive when the ring is already in the
            // wanted state.
            if (anneau.gameObject.activeSelf != voulu) anneau.gameObject.SetActive(voulu);
        }
    }

    /// <summary>Les constats de marque de sélection d'un site, lus sur sa chaîne d'ancêtres.</summary>
    public static class UI2MarqueDeSelection
    {
        public const string RaisonRetrait = "marque-locale";
        public const string RaisonActifDejaSouligne = "actif-deja-souligne";
        public const string RaisonBoutonDejaPeint = "bouton-deja-peint";

        /// <summary>
        /// Le site peint déjà son survol : un `UI2ButtonStyle` d'ancêtre à survol propre, ou un `UI2SoulignementActif`
        /// qui peint le survol du site.
        /// </summary>
        public static bool PeintDejaSonSurvol(GameObject site)
        {
            if (site == null) return false;
            // Passing true means inactive ancestors are read too.
            var styles = site.GetComponentsInParent<UI2ButtonStyle>(true);
            if (styles == null) return false;
            for (int i = 0; i < styles.Length; i++)
                if (styles[i] != null && styles[i].PeintSonPropreSurvol) return true;
            // Ancestor styles are tried before active underlines, and the first match wins.
            foreach (var soulignement in site.GetComponentsInParent<UI2SoulignementActif>(true))
                if (soulignement.PeintLeSurvol(site.transform)) return true;
            return false;
        }

        /// <summary>
        /// Le site est déjà souligné comme actif : par un style d'ancêtre, par une barre d'onglet qui le désigne, ou par
        /// un soulignement actif.
        /// </summary>
        public static bool DejaSouligneCommeActif(GameObject site)
        {
            if (site == null) return false;
            var styles = site.GetComponentsInParent<UI2ButtonStyle>(true);
            if (styles != null)
            {
                for (int i = 0; i < styles.Length; i++)
                    if (styles[i] != null && styles[i].SouligneDeSiteAllume) return true;
            }
            // A tab bar counts only if it designates this very site as its active one.
            var barres = site.GetComponentsInParent<UI2BarreOnglet>(true);
            if (barres != null)
            {
                for (int i = 0; i < barres.Length; i++)
                    if (barres[i] != null && barres[i].DesigneCommeActif(site.transform)) return true;
            }
            if (UI2SoulignementActif.DejaSouligne(site)) return true;
            return false;
        }

        /// <summary>Une marque locale active est portée par le site ou l'un de ses ancêtres.</summary>
        public static bool PorteeParLeSite(GameObject site)
        {
            if (site == null) return false;
            // The search is by interface, so any component implementing
            // IUI2MarqueDeSelectionLocale on the site or an ancestor can answer.
            var supports = site.GetComponentsInParent<IUI2MarqueDeSelectionLocale>(true);
            if (supports == null) return false;
            for (int i = 0; i < supports.Length; i++)
                if (supports[i] != null && supports[i].MarqueDeSelectionActive) return true;
            return false;
        }

        /// <summary>
        /// Les mêmes constats, sur une chaîne d'ancêtres relevée une fois et réutilisée tant que le site, son parent et
        /// la révision visuelle des menus ne changent pas.
        /// </summary>
        public sealed class Cache
        {
            private GameObject siteMemo;
            private int revision = -1;
            private Transform parentMemo;
            /// <summary>
            /// Counts real ancestor reads, not calls. It stays put on a memo hit and for a null
            /// site.
            /// </summary>
            public int Releves { get; private set; }

            private readonly List<UI2ButtonStyle> styles = new List<UI2ButtonStyle>();
            private readonly List<UI2BarreOnglet> barres = new List<UI2BarreOnglet>();
            private readonly List<UI2SoulignementActif> soulignements = new List<UI2SoulignementActif>();
            private readonly List<IUI2MarqueDeSelectionLocale> marques = new List<IUI2MarqueDeSelectionLocale>();

            private void Resoudre(GameObject site)
            {
                // Re-reads only when the site, its direct parent or the visual revision differ. A
                // null site never matches, so it clears the lists on every call.
                if (site == siteMemo && revision == UI2Menus.RevisionVisuelle && site != null && parentMemo == site.transform.parent) return;
                siteMemo = site;
                revision = UI2Menus.RevisionVisuelle;
                parentMemo = site != null ? site.transform.parent : null;

                // The lists are emptied before the null check, so a null site leaves every query
                // answering false.
                styles.Clear();
                barres.Clear();
                soulignements.Clear();
                marques.Clear();
                if (site == null) return;

                Releves++;
                // The list overloads fill the existing lists, reusing their storage from one read
                // to the next.
                site.GetComponentsInParent(true, styles);
                site.GetComponentsInParent(true, barres);
                site.GetComponentsInParent(true, soulignements);
                site.GetComponentsInParent(true, marques);
            }

            /// <summary>La relevée de [`PorteeParLeSite`], mémoïsée.</summary>
            public bool PorteeParLeSite(GameObject site)
            {
                Resoudre(site);
                for (int i = 0; i < marques.Count; i++)
                {
                    // The cast to Component lets Unity's overloaded null check catch a destroyed
                    // component still held in the list.
                    var marque = marques[i] as Component;
                    if (marque != null && marque != null && marques[i].MarqueDeSelectionActive) return true;
                }
                return false;
            }

            /// <summary>La relevée de [`PeintDejaSonSurvol`], mémoïsée — le même filtre des styles, sur l'arbre déjà relevé.</summary>
            public bool PeintDejaSonSurvol(GameObject site)
            {
                Resoudre(site);
                // Same order as the static query: styles first, then underlines.
                for (int i = 0; i < styles.Count; i++)
                    if (styles[i] != null && styles[i].PeintSonPropreSurvol) return true;
                for (int i = 0; i < soulignements.Count; i++)
                    if (soulignements[i] != null && soulignements[i].PeintLeSurvol(site.transform)) return true;
                return false;
            }

            /// <summary>La relevée de [`DejaSouligneCommeActif`], mémoïsée.</summary>
            public bool DejaSouligneCommeActif(GameObject site)
            {
                Resoudre(site);
                for (int i = 0; i < styles.Count; i++)
                    if (styles[i] != null && styles[i].SouligneDeSiteAllume) return true;
                for (int i = 0; i < barres.Count; i++)
                    if (barres[i] != null && barres[i].DesigneCommeActif(site.transform)) return true;
                for (int i = 0; i < soulignements.Count; i++)
                    if (soulignements[i] != null && soulignements[i].Designe(site.transform)) return true;
                return false;
            }

        }
    }
}
