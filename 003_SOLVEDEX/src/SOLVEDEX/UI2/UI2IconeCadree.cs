/*
 * Draws a player icon inside a decorative frame over a RectTransform host. Poser first normalises
 * the icon and frame keys. Assembler then builds the child hierarchy once, and Poser reloads only
 * the icon or frame whose key changed. Each load uses the value returned at once and accepts a
 * later callback only while the key, or the request counter, still matches. Monter swaps the frame
 * prefab instance and moves the portrait into that prefab's portrait slot or the procedural
 * fallback ring. Adapter rescales stroke widths and the mask inset to the host's smaller side;
 * size changes trigger it only after the first Poser.
 */
#nullable disable
using SOLVEDEX.Recompenses;
using DG.Tweening;
using System;
using UnityEngine;
using UnityEngine.UI;
using Ease = DG.Tweening.Ease;
namespace SOLVEDEX.UI2;
/// Pilote l'icône du joueur et son cadre de remplacement.
[DisallowMultipleComponent]
public sealed class UI2IconeCadree : MonoBehaviour
{
    public const string NomDuCadre = "Cadre";

    public const string NomDuRepli = "Repli";

    public const string NomDuPortrait = "Icone";

    [NonSerialized]
    private RectTransform racineDuCadre;

    [NonSerialized]
    private GameObject repli;

    [NonSerialized]
    private RectTransform emplacementDuRepli;

    [NonSerialized]
    private UI2CalqueAnime anneauDuRepli;

    [NonSerialized]
    private GameObject instance;

    [NonSerialized]
    private UI2CadreDeContenu contenu;

    [NonSerialized]
    private Image portrait;

    [NonSerialized]
    private string cleIcone;

    [NonSerialized]
    private string cleCadre;

    /// <summary>
    /// Set by the first Poser; until then both keys are applied unconditionally and size changes
    /// are ignored.
    /// </summary>
    [NonSerialized]
    private bool posee;

    [NonSerialized]
    private float dephasage;

    /// <summary>
    /// Last diameter pushed by Adapter; -1 marks that none has been applied, and Monter resets it
    /// to this after swapping content.
    /// </summary>
    [NonSerialized]
    private float diametreAdapte = -1f;

    /// <summary>
    /// Frame request counter; every PoserLeCadre increments it, so a late load callback from an
    /// earlier request no longer matches and is dropped.
    /// </summary>
    [NonSerialized]
    private int demande;

    [NonSerialized]
    private Sequence arrivee;

    /// <summary>Diamètre utile, le plus petit côté du rectangle hôte.</summary>
    public float Diametre
    {
        get
        {
            var rt = transform as RectTransform;
            if (rt == null) return 0f;
            Vector2 taille = rt.rect.size;
            // Smaller side of the host rect, e.g. 120x80 gives 80; a host without a RectTransform
            // yields 0.
            return Mathf.Max(0f, Mathf.Min(taille.x, taille.y));
        }
    }

    public UI2CadreDeContenu Contenu => contenu;

    /// <summary>L'Image de portrait.</summary>
    public Image Portrait => portrait;

    public string CleDuCadre => cleCadre;

    public string CleDeLIcone => cleIcone;

    public static UI2IconeCadree Assurer(RectTransform hote)
    {
        if (hote == null) return null;
        // Reuses the component already on the host, otherwise adds one; a null host returns null.
        return hote.TryGetComponent(out UI2IconeCadree icone) ? icone : hote.gameObject.AddComponent<UI2IconeCadree>();
    }

    public void Poser(string icone, string cadre,
        float dephasageDeLInstance = 0f)
    {
        // Blank keys fall back to default names and others are trimmed, so " a " and "a" count as
        // the same key below.
        string icone2 = string.IsNullOrWhiteSpace(icone) ? "icon_default" : icone.Trim();
        string cadre2 = string.IsNullOrWhiteSpace(cadre) ? "frame_default" : cadre.Trim();
        dephasage = dephasageDeLInstance;
        // Must run before keys are applied, because PoserLIcone and Monter return early while
        // portrait or racineDuCadre is missing.
        Assembler();
        // After the first call an unchanged key (ordinal comparison) skips the reload entirely.
        if (!posee || !string.Equals(icone2, cleIcone, StringComparison.Ordinal))
        {
            cleIcone = icone2;
            PoserLIcone();
        }
        if (!posee || !string.Equals(cadre2, cleCadre, StringComparison.Ordinal))
        {
            cleCadre = cadre2;
            // premiere tells PoserLeCadre this is the first placement, so the fallback ring is
            // shown even when the frame prefab is not available yet.
            PoserLeCadre(premiere: !posee);
        }
        posee = true;
        // Forced so a new dephasage reaches the content even when the size has not changed.
        Adapter(force: true);
    }

    public void Poser(UI2CarteDeJoueur carte, float dephasageDeLInstance = 0f)
    {
        UI2CarteDeJoueur carte2 = carte.AvecDefauts();
        Poser(carte2.icone, carte2.cadre, dephasageDeLInstance);
    }

    private void OnDisable()
    {
        arrivee = UI2Motion.Tuer(arrivee);
    }

    private void OnRectTransformDimensionsChange()
    {
        if (posee) Adapter(force: false);
    }

    private void LateUpdate()
    {
        // Called every frame only while the mounted frame's content reports the Anime regime.
        if (contenu != null && contenu.RegimeCourant == UI2CadreDeContenu.Regime.Anime) UI2Motion.PublierAuxShaders();
    }

    private void Assembler()
    {
        // racineDuCadre being set means the hierarchy already exists; any stale child named Cadre
        // is destroyed so only one frame root remains.
        if (racineDuCadre != null) return;
        Transform existant = transform.Find("Cadre");
        if (existant != null) Detruire(existant.gameObject);
        racineDuCadre = CreerRect("Cadre", transform);
        // Anchors span 0.5 ± 0.875, i.e. -0.375 to 1.375, so the frame root is 1.75 times the host
        // on each axis and centred on it.
        float facteur = 1.75f;
        racineDuCadre.anchorMin = new Vector2(0.5f - facteur * 0.5f, 0.5f - facteur * 0.5f);
        racineDuCadre.anchorMax = new Vector2(0.5f + facteur * 0.5f, 0.5f + facteur * 0.5f);
        racineDuCadre.offsetMin = racineDuCadre.offsetMax = Vector2.zero;
        // The CanvasGroup keeps the frame from catching raycasts, and Fondre fades its alpha.
        racineDuCadre.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
        repli = ConstruireLeRepli(racineDuCadre, out emplacementDuRepli, out anneauDuRepli);
        GameObject icone = new GameObject("Icone", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        portrait = icone.GetComponent<Image>();
        portrait.raycastTarget = false;
        portrait.preserveAspect = true;
        // The portrait starts in the fallback slot; Monter may later move it into a prefab's slot.
        Placer(portrait.rectTransform, emplacementDuRepli);
        UI2MasqueDeForme masque = icone.AddComponent<UI2MasqueDeForme>();
        masque.suivreLaSurfaceParente = false;
        masque.pilule = true;
        ((Behaviour)portrait).enabled = false;
    }

    private static GameObject ConstruireLeRepli(RectTransform parent, out RectTransform emplacement, out UI2CalqueAnime anneauDuRepli)
    {
        RectTransform repli = CreerRect("Repli", parent);
        Etirer(repli);
        // 1/1.75, so the disc and portrait slot inside the 1.75x root end up the host's own size;
        // the ring at 1.06 times that sits just outside.
        float largeur = 0.5714286f;
        Image disque = UI2CalquesDeCarte.Procedural("Disque", repli, UI2CalqueAnime.Mode.Disque, UI2Clair.Teinte);
        UI2CalquesDeCarte.AncrerAuCentre(disque.rectTransform, largeur);
        UI2CalqueAnime disqueAnime = ((Component)disque).GetComponent<UI2CalqueAnime>();
        disqueAnime.couleurSecondaire = UI2Clair.Blanc;
        disqueAnime.parametres = new Vector4(0.15f, 0f, 0.3f, 0f);
        emplacement = CreerRect("Portrait", repli);
        UI2CalquesDeCarte.AncrerAuCentre(emplacement, largeur);
        Image anneau = UI2CalquesDeCarte.Procedural("Anneau", repli, UI2CalqueAnime.Mode.Bord, UI2Clair.TeinteBord);
        UI2CalquesDeCarte.AncrerAuCentre(anneau.rectTransform, largeur * 1.06f);
        UI2CalqueAnime anneauAnime = ((Component)anneau).GetComponent<UI2CalqueAnime>();
        // y is left at 0 here; Adapter writes the ring stroke width into it.
        anneauAnime.parametres = new Vector4(-1f, 0f, 0f, 0f);
        anneauAnime.filetBlanc = true;
        anneauDuRepli = anneauAnime;
        return repli.gameObject;
    }

    private void PoserLIcone()
    {
        if (portrait == null) return;
        // The key is captured so the callback can tell whether a newer icon was requested
        // meanwhile.
        string cle = cleIcone;
        float taille = Mathf.Max(Diametre, 1f);
        Sprite apercu = UI2ContenuDeCarte.Icone(cle, taille, delegate(Sprite sprite)
        {
            // The Unity null check on this drops callbacks arriving after the component was
            // destroyed.
            if (this != null && portrait != null && string.Equals(cle, cleIcone, StringComparison.Ordinal)) PoserLeSprite(sprite);
        });
        PoserLeSprite(apercu);
    }

    private void PoserLeSprite(Sprite s)
    {
        if (portrait == null) return;
        // Properties are written only on change, and the Image is disabled while no sprite is
        // available so an empty graphic is not drawn.
        if (portrait.sprite != s) portrait.sprite = s;
        bool presence = s != null;
        if (((Behaviour)portrait).enabled != presence) ((Behaviour)portrait).enabled = presence;
    }

    private void PoserLeCadre(bool premiere)
    {
        int tour = ++demande;
        string cle = cleCadre;
        // The callback fades the frame in only if no later PoserLeCadre has run (tour still equals
        // demande).
        GameObject prefab = UI2ContenuDeCarte.Prefab("frame", cle, delegate(GameObject go)
        {
            if (this != null && tour == demande) Monter(go, enFondu: true);
        });
        // Available now: mount without fade. Known absent: mount the fallback. Otherwise the
        // fallback is shown only on first placement, and later changes keep the current frame
        // until the callback arrives.
        if (prefab != null)
        {
            Monter(prefab, enFondu: false);
        }
        else if (UI2ContenuDeCarte.EstConnuAbsent(RecompenseFamilles.Adresse("frame", cle)))
        {
            Monter(null, enFondu: false);
        }
        else if (premiere) Monter(null, enFondu: false);
    }

    private void Monter(GameObject prefab, bool enFondu)
    {
        if (racineDuCadre == null) return;
        arrivee = UI2Motion.Tuer(arrivee);
        // The portrait is moved back to the fallback slot before the old instance is destroyed,
        // since it may be parented inside that instance and would be destroyed with it.
        if (portrait != null && emplacementDuRepli != null && ((Transform)portrait.rectTransform).parent != emplacementDuRepli)
            Placer(portrait.rectTransform, emplacementDuRepli);
        if (instance != null)
        {
            Detruire(instance);
            instance = null;
            contenu = null;
        }
        RectTransform emplacement = emplacementDuRepli;
        if (prefab != null)
        {
            instance = UnityEngine.Object.Instantiate(prefab, ((Transform)racineDuCadre), false);
            // Copying the prefab name drops the "(Clone)" suffix Instantiate adds.
            instance.name = prefab.name;
            if (instance.transform is RectTransform rt) Etirer(rt);
            contenu = instance.GetComponent<UI2CadreDeContenu>();
            if (contenu != null && contenu.portrait != null) emplacement = contenu.portrait;
        }
        // The fallback stays visible whenever the mounted prefab has no UI2CadreDeContenu,
        // including when no prefab is mounted.
        if (repli != null) repli.SetActive(contenu == null);
        if (portrait != null && ((Transform)portrait.rectTransform).parent != emplacement)
            Placer(portrait.rectTransform, emplacement);
        diametreAdapte = -1f;
        Adapter(force: true);
        // Only late-arriving frames fade in; immediate mounts appear at full alpha.
        if (enFondu && instance != null)
        {
            CanvasGroup groupe = ((Component)racineDuCadre).GetComponent<CanvasGroup>();
            Fondre(groupe);
        }
    }
    private void Fondre(CanvasGroup groupe)
    {
        float duree = UI2Motion.DureeClaire(0.22f);
        // When PoserSansAnimer returns true, no tween is created and alpha is left as it is.
        if (groupe == null || UI2Motion.PoserSansAnimer(duree)) return;
        groupe.alpha = 0f;
        arrivee = UI2Motion.Sequence(((Component)this).gameObject);
        arrivee.Append(groupe.DOFade(1f, duree).SetEase(Ease.OutQuart));
        // Restores full alpha if the fade is killed midway, e.g. by OnDisable or the next Monter,
        // so the frame is never left half transparent.
        TweenSettingsExtensions.OnKill<Sequence>(arrivee, (TweenCallback)delegate
        {
            if (groupe != null) groupe.alpha = 1f;
        });
    }

    private void Adapter(bool force)
    {
        float diametre = Diametre;
        // Without force, changes under half a unit are ignored, e.g. 100 to 100.3.
        if (!force && Mathf.Abs(diametre - diametreAdapte) < 0.5f) return;
        diametreAdapte = diametre;
        if (contenu != null) contenu.Adapter(diametre, dephasage);
        if (anneauDuRepli != null)
        {
            Vector4 p = anneauDuRepli.parametres;
            // Ring width is 3.5% of the diameter with a floor of 2: d=40 gives 1.4 and so 2, d=200
            // gives 7.
            p.y = Mathf.Max(2f, diametre * 0.035f);
            anneauDuRepli.parametres = p;
            anneauDuRepli.Rafraichir();
        }
        if (portrait != null)
        {
            UI2MasqueDeForme masque = ((Component)portrait).GetComponent<UI2MasqueDeForme>();
            // Mask inset is 2% of the diameter with a floor of 1, e.g. d=200 gives 4.
            if (masque != null) masque.retrait = Mathf.Max(1f, diametre * 0.02f);
            portrait.SetVerticesDirty();
        }
    }

    private static RectTransform CreerRect(string nom, Transform parent)
    {
        GameObject go = new GameObject(nom, new Type[]{typeof(RectTransform)});
        RectTransform rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        return rt;
    }

    private static void Etirer(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        rt.localScale = Vector3.one;
        ((Transform)rt).localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Reparents without keeping world position, fills the new parent, and moves to last sibling so
    /// it draws above the slot's other children.
    /// </summary>
    private static void Placer(RectTransform rt, RectTransform parent)
    {
        ((Transform)rt).SetParent(parent, false);
        Etirer(rt);
        ((Transform)rt).SetAsLastSibling();
    }

    private static void Detruire(GameObject go)
    {
        if (go == null) return;
        // Destroy is deferred during play; edit mode requires DestroyImmediate.
        if (Application.isPlaying) UnityEngine.Object.Destroy(go);
        else UnityEngine.Object.DestroyImmediate(go);
    }
}
