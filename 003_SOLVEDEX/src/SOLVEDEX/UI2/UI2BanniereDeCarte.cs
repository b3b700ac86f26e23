using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    // ================================================================
    // Les bannières de cartes : le composant qui pose la bannière
    //      sur une carte (couvrir, monter, fondu) et le composant porté
    //      par la racine du prefab de bannière, avec ses deux formats.
    // ================================================================

    /// <summary>
    /// La pose d'une bannière : le prefab de la bannière, couvert au
    /// format demandé et rogné par la forme de la carte. Un repli mat est
    /// montré tant qu'aucun contenu n'est monté ; un contenu arrivé après
    /// coup apparaît en fondu. Un calque « Fondu » peut aussi être posé
    /// par l'hôte devant la bannière.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2BanniereDeCarte : MonoBehaviour
    {
        /// <summary>Le nœud qui porte la bannière, sous l'hôte.</summary>
        public const string NomDeLaBanniere = "Banniere";

        /// <summary>
        /// Le calque du fondu d'apparition : créé par code sous la
        /// bannière, jamais dans un prefab.
        /// </summary>
        public const string NomDuFondu = "Fondu";

        [System.NonSerialized] private RectTransform racine;
        [System.NonSerialized] private Image repli;
        [System.NonSerialized] private Image fondu;
        [System.NonSerialized] private GameObject instance;
        [System.NonSerialized] private UI2BanniereDeContenu contenu;
        [System.NonSerialized] private string cle;
        [System.NonSerialized] private bool posee;
        [System.NonSerialized] private UI2FormatDeBanniere format;
        [System.NonSerialized] private RectTransform forme;
        [System.NonSerialized] private float rayon;
        [System.NonSerialized] private float retrait;
        [System.NonSerialized] private bool fige;
        [System.NonSerialized] private float dephasage;
        [System.NonSerialized] private int demande;
        /// <summary>L'apparition en fondu du contenu monté.</summary>
        [System.NonSerialized] private DG.Tweening.Sequence arrivee;
        [System.NonSerialized] private System.Action<UI2BanniereDeContenu> quandMontee;

        /// <summary>L'ancrage de la couverture hors du format plaque.
        /// `null` = le centre (0,5 ; 0,5).</summary>
        [System.NonSerialized] private System.Nullable<Vector2> ancrageDeLaCouverture;

        /// <summary>Le contenu monté (null avant qu'un prefab ne soit monté).</summary>
        public UI2BanniereDeContenu Contenu => contenu;

        /// <summary>La clé posée.</summary>
        public string Cle => cle;

        /// <summary>Assure le composant sur l'hôte (ajouté à la volée).</summary>
        public static UI2BanniereDeCarte Assurer(RectTransform hote)
        {
            if (hote == null)
            {
                return null;
            }

            // Reuses the component already on the host, so repeated calls never stack a second
            // one; a null host gives null rather than throwing.
            return hote.TryGetComponent<UI2BanniereDeCarte>(out UI2BanniereDeCarte c)
                ? c
                : hote.gameObject.AddComponent<UI2BanniereDeCarte>();
        }

        /// <summary>
        /// Pose la bannière au format demandé, couverte sur la forme de la
        /// carte. Une clé vide pose la bannière par défaut ; une clé
        /// inchangée ne fait que régler les calques si le réglage a changé.
        /// </summary>
        public void Poser(
            string cleDeBanniere,
            UI2FormatDeBanniere formatVoulu,
            RectTransform formeHote,
            float rayonDeLaForme,
            float retraitDeLaForme,
            bool figee,
            float dephasageDeLInstance,
            System.Action<UI2BanniereDeContenu> montee = null)
        {
            // A null, empty or blank key falls back to the default banner; any other key is
            // trimmed, so " x " and "x" count as the same key.
            string cleRetenue = string.IsNullOrWhiteSpace(cleDeBanniere)
                ? "banner_default"
                : cleDeBanniere.Trim();
            // Computed before the fields below are overwritten, since it compares the stored
            // setting with the incoming one.
            bool reglageModifie =
                format != formatVoulu
                || forme != formeHote
                || !Mathf.Approximately(rayon, rayonDeLaForme)
                || !Mathf.Approximately(retrait, retraitDeLaForme)
                || fige != figee
                || !Mathf.Approximately(dephasage, dephasageDeLInstance);

            format = formatVoulu;
            // A null shape falls back to the host's own rect, so clipping always has a target.
            forme = formeHote != null ? formeHote : (RectTransform)transform;
            rayon = rayonDeLaForme;
            retrait = retraitDeLaForme;
            fige = figee;
            dephasage = dephasageDeLInstance;
            // The callback is replaced on every call, so only the latest caller is told when
            // content is mounted.
            quandMontee = montee;

            // Must run before loading: mounting needs the root node, and it returns early while
            // the root is missing.
            Assembler();

            // A new key, or the first placement, reloads content; comparison is ordinal, so keys
            // differing only in case reload.
            if (!posee || !string.Equals(cleRetenue, cle, System.StringComparison.Ordinal))
            {
                bool premiere = !posee;
                cle = cleRetenue;
                // Only the first placement may mount the fallback while nothing is ready; later
                // key changes keep the current content until the new one arrives.
                Charger(premiere);
            }
            else if (reglageModifie)
            {
                // The same key with a changed setting only re-clips and re-covers, with no reload.
                Regler();
            }

            posee = true;
        }

        /// <summary>
        /// Pose le calque du fondu : sa couleur (éteint si transparente),
        /// son axe (`vertical` faux : le long de x) et ses paramètres
        /// début, milieu, alpha au milieu et fin, découpé sur la forme.
        /// </summary>
        public void PoserLeFondu(bool vertical, float debut, float milieu, float alphaMilieu, float fin, Color couleur)
        {
            Assembler();
            if (fondu == null)
            {
                return;
            }

            fondu.color = couleur;
            // A nearly transparent colour (alpha up to 0.001) turns the layer off rather than
            // drawing it invisible.
            fondu.enabled = couleur.a > 0.001f;

            UI2CalqueAnime anime = fondu.GetComponent<UI2CalqueAnime>();
            // The shader reads this flag as "along x", so it is the inverse of the vertical
            // argument.
            anime.axeOuMetal = !vertical;
            anime.parametres = new Vector4(debut, milieu, alphaMilieu, fin);
            anime.Decouper(forme, rayon, retrait);
            anime.Rafraichir();
        }

        /// <summary>
        /// Fixe l'ancrage de la couverture (null = le centre) et recouvre
        /// si un contenu est déjà posé.
        /// </summary>
        public void AncrerLaCouverture(Vector2? ancrage)
        {
            ancrageDeLaCouverture = ancrage;
            // Before any content is mounted the anchor is only stored; the next cover pass applies
            // it.
            if (posee && contenu != null)
            {
                Couvrir();
            }
        }

        private void OnDisable()
        {
            // Kills the fade-in when disabled; its kill callback sets the group alpha to 1, so
            // content is not left half-faded.
            arrivee = UI2Motion.Tuer(arrivee);
        }

        private void OnRectTransformDimensionsChange()
        {
            // Re-covers on every host resize so the banner keeps filling the card.
            if (posee && contenu != null)
            {
                Couvrir();
            }
        }

        /// <summary>
        /// L'assemblage par code : le nœud de la bannière en premier enfant
        /// de l'hôte (un nœud existant du même nom est remplacé), avec le
        /// repli mat et le calque du fondu, éteint, en dernier.
        /// </summary>
        private void Assembler()
        {
            // Assembly runs once per component; the root reference is the guard.
            if (racine != null)
            {
                return;
            }

            Transform existant = transform.Find(NomDeLaBanniere);
            if (existant != null)
            {
                // Removes a node of the same name left on the host so two banner roots never
                // stack.
                Detruire(existant.gameObject);
            }

            GameObject noeud = new GameObject(NomDeLaBanniere, typeof(RectTransform));
            racine = (RectTransform)noeud.transform;
            racine.SetParent(transform, false);
            // First child of the host, so the banner draws behind the card's other children.
            racine.SetAsFirstSibling();
            UI2CalquesDeCarte.Etirer(racine, 0f);

            CanvasGroup groupe = noeud.AddComponent<CanvasGroup>();
            // The banner never blocks clicks meant for the card.
            groupe.blocksRaycasts = false;

            repli = UI2CalquesDeCarte.Procedural("Repli", racine, UI2CalqueAnime.Mode.Statique, UI2Clair.Teinte);

            // Le fondu reste le dernier frère, donc devant tout contenu monté plus tard.
            fondu = UI2CalquesDeCarte.Procedural(NomDuFondu, racine, UI2CalqueAnime.Mode.Fondu, UI2Clair.Blanc);
            // The fade layer starts off; only a visible colour passed in later turns it on.
            fondu.enabled = false;
            fondu.transform.SetAsLastSibling();
        }

        private void Charger(bool premiere)
        {
            // Each request takes a new ticket; a late callback from an older request finds a
            // different number and is dropped.
            int tour = ++demande;
            string cleDemandee = cle;
            GameObject livree = UI2ContenuDeCarte.Prefab(
                "banner",
                cleDemandee,
                prefab =>
                {
                    // Also drops the callback if this component has been destroyed while loading.
                    if (this == null || tour != demande)
                    {
                        return;
                    }

                    // Content that arrives later fades in; content ready at once appears without
                    // animation.
                    Monter(prefab, enFondu: true);
                });

            if (livree != null)
            {
                Monter(livree, enFondu: false);
                return;
            }

            // Pas de prefab prêt : le repli est monté à la première pose ou
            // quand la bannière est connue absente ; sinon le contenu en
            // place reste jusqu'au chargement.
            if (premiere || UI2ContenuDeCarte.EstConnuAbsent(
                SOLVEDEX.Recompenses.RecompenseFamilles.Adresse("banner", cleDemandee)))
            {
                // Mounting null destroys current content and re-enables the fallback.
                Monter(null, false);
            }
        }

        private void Monter(GameObject prefab, bool enFondu)
        {
            if (racine == null)
            {
                return;
            }

            // Stops any fade still running before its instance is destroyed.
            arrivee = UI2Motion.Tuer(arrivee);
            if (instance != null)
            {
                Detruire(instance);
                instance = null;
                contenu = null;
            }

            if (prefab != null)
            {
                instance = Instantiate(prefab, racine, false);
                // Drops the "(Clone)" suffix Unity adds to instantiated objects.
                instance.name = prefab.name;
                if (instance.transform is RectTransform r)
                {
                    // Stretches the instance over the whole banner root.
                    UI2CalquesDeCarte.Etirer(r, 0f);
                }

                // Juste après le repli : le repli derrière le contenu, le fondu devant tout.
                instance.transform.SetSiblingIndex(repli != null
                    ? repli.transform.GetSiblingIndex() + 1
                    : 0);
                // Null if the prefab root lacks the component; it is then treated as having no
                // content, so the fallback stays.
                contenu = instance.GetComponent<UI2BanniereDeContenu>();
            }

            // Le repli mat cède la forme au contenu monté.
            if (repli != null)
            {
                // The fallback shows only while there is no usable content.
                repli.enabled = contenu == null;
            }

            // Clips, shows and covers the new content before the fade starts, so the first visible
            // frame is already in place.
            Regler();
            if (enFondu && instance != null)
            {
                CanvasGroup groupe = instance.GetComponent<CanvasGroup>();
                if (groupe == null)
                {
                    groupe = instance.AddComponent<CanvasGroup>();
                }

                groupe.blocksRaycasts = false;
                // Si la séquence est tuée avant sa fin, le groupe est remis à l'alpha final.
                float duree = UI2Motion.DureeClaire(0.22f);
                // When motion is set to apply without animation, the group keeps its current alpha
                // and no sequence is made.
                if (!UI2Motion.PoserSansAnimer(duree))
                {
                    groupe.alpha = 0f;
                    arrivee = UI2Motion.Sequence(gameObject);
                    arrivee.Append(groupe.DOFade(1f, duree).SetEase(Ease.OutQuart));
                    arrivee.OnKill(() => { if (groupe != null) groupe.alpha = 1f; });
                }
            }

            // Called with null when only the fallback is mounted.
            quandMontee?.Invoke(contenu);
        }

        /// <summary>
        /// Découpe le repli et le fondu sur la forme, puis montre, couvre
        /// et règle le format voulu du contenu.
        /// </summary>
        private void Regler()
        {
            if (repli != null)
            {
                repli.GetComponent<UI2CalqueAnime>().Decouper(forme, rayon, retrait);
            }

            if (fondu != null)
            {
                fondu.GetComponent<UI2CalqueAnime>().Decouper(forme, rayon, retrait);
            }

            if (contenu == null)
            {
                return;
            }

            contenu.Montrer(format);
            Couvrir();
            contenu.Regler(format, forme, rayon, retrait, fige, dephasage);
        }

        /// <summary>
        /// La couverture : le nœud du format est mis à l'échelle pour
        /// remplir entièrement la racine, ancré sur l'ancrage de la plaque
        /// (format plaque) ou sur celui de la couverture.
        /// </summary>
        private void Couvrir()
        {
            // The format node is the one the content exposes for the current format; a missing
            // node makes this a no-op.
            RectTransform node = contenu != null ? contenu.Format(format) : null;
            if (node == null || racine == null)
            {
                return;
            }

            Vector2 cadre = racine.rect.size;
            Vector2 cadreUtile = contenu.Taille(format);

            // A zero or negative size would divide by zero or give a degenerate scale, so covering
            // is skipped.
            if (cadreUtile.x <= 0f || cadreUtile.y <= 0f || cadre.x <= 0f || cadre.y <= 0f)
            {
                return;
            }

            // Taking the larger ratio fills both axes and crops the other. Example: a 300×300
            // frame over the 460×124 plate gives max(0.65, 2.42) = 2.42, so 1113×300.
            float echelle = Mathf.Max(cadre.x / cadreUtile.x, cadre.y / cadreUtile.y);
            // The plate format always uses the anchor from its prefab; other formats use the
            // host-set anchor or the centre.
            Vector2 ancrage = format == UI2FormatDeBanniere.Plaque
                ? contenu.ancrageDeLaPlaque
                : ancrageDeLaCouverture ?? new Vector2(0.5f, 0.5f);
            // Anchor and pivot are the same point, so the crop stays attached to that point of the
            // frame as it grows.
            node.anchorMin = node.anchorMax = ancrage;
            node.pivot = ancrage;
            node.sizeDelta = cadreUtile * echelle;
            node.anchoredPosition = Vector2.zero;
            node.localScale = Vector3.one;
        }

        private static void Detruire(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            // Destroy is deferred and only allowed in play mode; in the editor the object must go
            // at once.
            if (Application.isPlaying)
            {
                Destroy(go);
            }
            else
            {
                DestroyImmediate(go);
            }
        }
    }

    /// <summary>
    /// Le composant à la racine d'un prefab de bannière : la rareté et les
    /// deux formats (vertical et horizontal), chacun avec ses proportions
    /// d'auteur.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2BanniereDeContenu : MonoBehaviour
    {
        [Tooltip("La rareté (D, C, B, A, S) : elle colore le vrai cadre de la carte de chargement (D7) quand la palette n'en décide pas.")]
        public string rarete = "D";

        [Tooltip("Le format vertical (carte de chargement) : un nœud dont les calques couvrent `TailleCarte`.")]
        public RectTransform carte;

        [Tooltip("Le format horizontal (plaque, bandeau) : un nœud dont les calques couvrent `TaillePlaque`.")]
        public RectTransform plaque;

        [Tooltip("Les proportions d'auteur du format vertical (px au repère 1920).")]
        public Vector2 tailleCarte = new Vector2(272f, 552f);

        [Tooltip("Les proportions d'auteur du format horizontal (px au repère 1920).")]
        public Vector2 taillePlaque = new Vector2(460f, 124f);

        [Tooltip("Où la bannière s'ancre quand elle est rognée (0,5 ; 0,5 = centrée) — format horizontal : garder le motif derrière l'icône.")]
        public Vector2 ancrageDeLaPlaque = new Vector2(0.5f, 0.5f);

        /// <summary>Le rang de la rareté.</summary>
        public int Rang => UI2RaretesDeRecompenses.RangDeLaLettre(rarete);

        /// <summary>Le nœud du format.</summary>
        public RectTransform Format(UI2FormatDeBanniere format) => format == UI2FormatDeBanniere.Carte ? carte : plaque;

        /// <summary>La taille d'auteur du format.</summary>
        public Vector2 Taille(UI2FormatDeBanniere format) => format == UI2FormatDeBanniere.Carte ? tailleCarte : taillePlaque;

        /// <summary>Active le nœud du format voulu et éteint l'autre.</summary>
        public RectTransform Montrer(UI2FormatDeBanniere format)
        {
            // Only toggles when the state differs, avoiding needless enable and disable callbacks.
            if (carte != null && carte.gameObject.activeSelf != (format == UI2FormatDeBanniere.Carte))
            {
                carte.gameObject.SetActive(format == UI2FormatDeBanniere.Carte);
            }

            if (plaque != null && plaque.gameObject.activeSelf != (format == UI2FormatDeBanniere.Plaque))
            {
                plaque.gameObject.SetActive(format == UI2FormatDeBanniere.Plaque);
            }

            return Format(format);
        }

        public void Regler(UI2FormatDeBanniere format, RectTransform forme, float rayon, float retrait, bool fige, float dephasage)
        {
            RectTransform r = Format(format);
            if (r == null)
            {
                return;
            }

            // Includes inactive children, so layers that are hidden now still get clipped and
            // phased for later.
            UI2CalqueAnime[] effets = r.GetComponentsInChildren<UI2CalqueAnime>(true);
            for (int i = 0; i < effets.Length; i++)
            {
                effets[i].Decouper(forme, rayon, retrait);
                effets[i].Figer(fige);
                effets[i].Dephaser(dephasage);
            }
        }
    }
}
