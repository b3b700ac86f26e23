using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La pile dont le plancher est la rangée de gestes : quand elle déborde sous le bord haut du
    /// plancher, elle se replie, étape par étape — l'air de la ligne-repère, l'écart entre les
    /// sections, les lignes du texte repliable, puis l'écart jusqu'au dernier recours.
    ///
    /// Le repli ne touche pas les tailles fixées des sections ; le débord restant est loggué une fois
    /// (`UI2_PILE_DEBORDE`).
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(VerticalLayoutGroup))]
    public sealed class UI2PileBornee : MonoBehaviour
    {
        /// <summary>La rangée de gestes : la pile s'arrête au-dessus de son bord haut.</summary>
        [Tooltip("La rangée de gestes : la pile s'arrête au-dessus de son bord haut.")]
        public RectTransform plancher;
        /// <summary>L'air gardé entre la dernière section et le bord haut du plancher.</summary>
        [Tooltip("L'air gardé entre la dernière section et le bord haut du plancher.")]
        public float jeu;

        /// <summary>
        /// La ligne dont la hauteur authorée porte un air repliable (son contenu est aligné en bas).
        /// L'air se loge dès que la pile déborde, avant tout autre repli.
        /// </summary>
        [Tooltip("La ligne dont la hauteur authorée porte un air repliable (son contenu est aligné en bas).")]
        public LayoutElement ligneAAir;
        /// <summary>Cet air, en pixels : le premier repli.</summary>
        [Tooltip("Cet air, en pixels : le premier repli.")]
        public float air;
        /// <summary>L'écart plancher entre deux sections quand la pile replie.</summary>
        [Tooltip("L'écart plancher entre deux sections quand la pile replie.")]
        public float ecartMinimal;

        /// <summary>Le texte borné qui rend ses lignes en dernier, jusqu'à une.</summary>
        [Tooltip("Le texte borné qui rend ses lignes en dernier, jusqu'à une.")]
        public UI2LibelleBorne texteRepliable;
        /// <summary>Le DERNIER recours, après les lignes du texte repliable : l'écart descend encore jusqu'ici. Négatif = pas de dernier recours.</summary>
        [Tooltip("Le DERNIER recours, après les lignes du texte repliable : l'écart descend encore jusqu'ici. Négatif = pas de dernier recours.")]
        public float ecartPlancher = -1f;

        /// <summary>La hauteur AUTHORÉE de la ligne à air (air compris) — posée par l'outil, jamais relue sur un état replié.</summary>
        [Tooltip("La hauteur AUTHORÉE de la ligne à air (air compris) — posée par l'outil, jamais relue sur un état replié.")]
        public float hauteurAutoree = -1f;
        /// <summary>L'écart AUTHORÉ de la pile — posé par l'outil.</summary>
        [Tooltip("L'écart AUTHORÉ de la pile — posé par l'outil.")]
        public float ecartAutore = -1f;
        /// <summary>La borne AUTHORÉE du texte repliable, en lignes — posée par l'outil.</summary>
        [Tooltip("La borne AUTHORÉE du texte repliable, en lignes — posée par l'outil.")]
        public int lignesAutorees = -1;

        private readonly Vector3[] coins = new Vector3[4];
        private TMP_Text[] textes;
        private int empreinte;
        private bool tenue;
        private bool debordSignale;

        /// <summary>Le débord restant APRÈS tout repli, en pixels.</summary>
        public float Debord { get; private set; }

        /// <summary>La hauteur retirée par les replis successifs de la dernière passe.</summary>
        public float Replie { get; private set; }

        /// <summary>Force la prochaine passe et relit les textes de la pile.</summary>
        public void Invalider()
        {
            tenue = false;
            textes = null;
        }

        private void OnEnable()
        {
            tenue = false;
        }

        /// <summary>Replie la pile jusqu'à ce qu'elle tienne au-dessus du plancher. Retourne le débord résiduel en pixels.</summary>
        public float Tenir()
        {
            var groupe = GetComponent<VerticalLayoutGroup>();
            var pile = transform as RectTransform;
            var repere = pile != null ? pile.parent as RectTransform : null;
            if (groupe == null || repere == null || plancher == null || !isActiveAndEnabled)
            {
                return Debord;
            }
            // l'état du texte posé change l'empreinte : la passe se refait sur ce nouveau corps
            int cle = Empreinte(pile);
            // The pass is skipped while nothing tracked by the fingerprint changed; Invalider
            // forces a new one.
            if (tenue && cle == empreinte)
            {
                return Debord;
            }
            // Authored values are read before anything is folded, so a folded state is never taken
            // as authored.
            RelireLAutore(groupe);
            groupe.spacing = ecartAutore;
            // Spacing, air and lines are reset to their authored state before measuring, so each
            // pass starts unfolded rather than folding further.
            PoserLAir(0f);
            if (texteRepliable != null && lignesAutorees > 0)
            {
                // le texte repliable revient à sa borne authorée AVANT la mesure
                texteRepliable.PoserLesLignes(lignesAutorees);
            }
            float debord = Mesurer(pile, repere);
            float replie = 0f;
            // 1) l'air de la ligne-repère
            float grand;
            if (debord > 0f && ligneAAir != null && air > 0f)
            {
                // Example: 6.3 px of overflow with 10 px of air removes 7 px; the air never gives
                // more than its own amount.
                grand = Mathf.Min(air, Mathf.Ceil(debord));
                PoserLAir(grand);
                replie += grand;
                debord = Mesurer(pile, repere);
            }
            // 2) l'écart entre les sections, jusqu'à `ecartMinimal`
            if (debord > 0f && ecartAutore > ecartMinimal)
            {
                int ecarts = SectionsActives(pile) - 1;
                if (ecarts > 0)
                {
                    // The loss is spread over every gap: 3 gaps and 10 px of overflow cut
                    // ceil(10/3) = 4 px each, limited by authored minus minimal spacing.
                    float perdu = Mathf.Min(ecartAutore - ecartMinimal, Mathf.Ceil(debord / ecarts));
                    groupe.spacing = ecartAutore - perdu;
                    replie += perdu * ecarts;
                    debord = Mesurer(pile, repere);
                }
            }
            // 3) les lignes du texte repliable, une à une, jusqu'à une seule
            while (debord > 0f && texteRepliable != null && texteRepliable.isActiveAndEnabled && texteRepliable.lignesMax > 1)
            {
                float avant = debord;
                texteRepliable.PoserLesLignes(texteRepliable.lignesMax - 1);
                debord = Mesurer(pile, repere);
                // A line that frees no height adds nothing, so Replie never drops because of a
                // measurement.
                replie += Mathf.Max(0f, avant - debord);
            }
            // 4) le dernier recours : l'écart descend jusqu'à `ecartPlancher`
            if (debord > 0f && ecartPlancher >= 0f && groupe.spacing > ecartPlancher)
            {
                int ecarts = SectionsActives(pile) - 1;
                if (ecarts > 0)
                {
                    float perdu = Mathf.Min(groupe.spacing - ecartPlancher, Mathf.Ceil(debord / ecarts));
                    groupe.spacing -= perdu;
                    replie += perdu * ecarts;
                    debord = Mesurer(pile, repere);
                }
            }
            Debord = Mathf.Max(0f, debord);
            Replie = replie;
            empreinte = cle;
            tenue = true;
            if (Debord > 0.5f)
            {
                // The warning is logged once per overflow episode; it re-arms only after the stack
                // fits again.
                if (!debordSignale)
                {
                    debordSignale = true;
                    Debug.LogWarning($"[BBBUI2] UI2_PILE_DEBORDE pile={name} parent={repere.name} px={Mathf.CeilToInt(Debord)} consequence=la-pile-chevauche-ses-gestes (défaut de composition : une section de trop pour la carte)");
                }
            }
            else
            {
                debordSignale = false;
            }
            return Debord;
        }

        /// <summary>
        /// Le marquage AUTORÉ : hauteur de la ligne à air, écart de la pile, lignes du texte repliable — relus seulement quand l'outil ne les a pas posés.
        /// </summary>
        private void RelireLAutore(VerticalLayoutGroup groupe)
        {
            // A negative value means the tool did not set it, so the current value is taken as
            // authored.
            if (ecartAutore < 0f)
            {
                ecartAutore = groupe.spacing;
            }
            if (hauteurAutoree < 0f && ligneAAir != null)
            {
                hauteurAutoree = ligneAAir.preferredHeight;
            }
            if (lignesAutorees < 1 && texteRepliable != null)
            {
                lignesAutorees = texteRepliable.lignesMax;
            }
        }

        private void PoserLAir(float replie)
        {
            if (ligneAAir == null || hauteurAutoree < 0f)
            {
                return;
            }
            float voulu = hauteurAutoree - replie;
            ligneAAir.preferredHeight = voulu;
            // Min height is set too so the layout cannot shrink the line below what is wanted, nor
            // keep it taller.
            ligneAAir.minHeight = voulu;
        }

        /// <summary>Le bord bas de la plus basse section active (hors sections ignorées par le layout), contre le bord haut du plancher.</summary>
        private float Mesurer(RectTransform pile, RectTransform repere)
        {
            // The layout is rebuilt first so corners reflect the spacing, air and lines just set.
            LayoutRebuilder.ForceRebuildLayoutImmediate(pile);
            float plafond = float.MaxValue;
            for (int i = 0; i < pile.childCount; i++)
            {
                var section = pile.GetChild(i) as RectTransform;
                if (section == null || !section.gameObject.activeSelf)
                {
                    continue;
                }
                if (section.TryGetComponent<LayoutElement>(out var hors) && hors.ignoreLayout)
                {
                    continue;
                }
                section.GetWorldCorners(coins);
                // Corner 0 is bottom-left; the lowest bottom edge among sections counts.
                plafond = Mathf.Min(plafond, repere.InverseTransformPoint(coins[0]).y);
            }
            if (plafond == float.MaxValue)
            {
                // With no active section there is nothing to overflow, so the overflow is zero.
                return 0f;
            }
            plancher.GetWorldCorners(coins);
            // mesuré dans l'espace local du repère, pas dans le monde
            return repere.InverseTransformPoint(coins[1]).y + jeu - plafond;
        }

        private static int SectionsActives(RectTransform pile)
        {
            int actives = 0;
            for (int i = 0; i < pile.childCount; i++)
            {
                var section = pile.GetChild(i);
                if (!section.gameObject.activeSelf)
                {
                    continue;
                }
                if (section.TryGetComponent<LayoutElement>(out var hors) && hors.ignoreLayout)
                {
                    continue;
                }
                actives++;
            }
            return actives;
        }

        /// <summary>L'état posé de la pile : l'activité de ses enfants, le corps de ses textes et sa largeur.</summary>
        private int Empreinte(RectTransform pile)
        {
            int cle = 17;
            for (int i = 0; i < pile.childCount; i++)
            {
                // Inactive children add 2 rather than 0, so toggling a child changes the key.
                cle = cle * 31 + (pile.GetChild(i).gameObject.activeSelf ? 1 : 2);
            }
            if (textes == null)
            {
                // The text list is cached and only refreshed by Invalider; texts added later are
                // not seen until then.
                textes = GetComponentsInChildren<TMP_Text>(true);
            }
            for (int i = 0; i < textes.Length; i++)
            {
                var texte = textes[i];
                if (texte == null || !texte.gameObject.activeInHierarchy)
                {
                    cle *= 31;
                    continue;
                }
                cle = cle * 31 + (texte.text?.GetHashCode() ?? 0);
                // Font size is scaled by 16 so fractional size changes still move the key.
                cle = cle * 31 + Mathf.RoundToInt(texte.fontSize * 16f);
            }
            // la largeur pilote hauteur et replis : un redimensionnement rouvre la passe
            cle = cle * 31 + Mathf.RoundToInt(pile.rect.width * 4f);
            return cle;
        }
    }
}
