/*
 * Overlays a framed player icon on an existing portrait Image in a row without changing the row's
 * layout. Poser attaches this component to the portrait, stores a resolver that returns a player
 * card or null, and paints immediately. LateUpdate repaints whenever UI2CartesDeJoueurs.Version
 * differs from the version last seen. When a card resolves, a sibling host named IconeDeCarte is
 * reused or created beside the portrait and driven by UI2IconeCadree, and the original portrait
 * and silhouette are hidden. When none resolves, the host is deactivated. Retirer clears the
 * resolver and repaints.
 */
#nullable disable
using System;
using UnityEngine;
using UnityEngine.UI;
namespace SOLVEDEX.UI2;
/// Épingle le cadre de remplacement à un portrait existant sans modifier ses grilles.
[DisallowMultipleComponent]
public sealed class UI2IconeDeLigne : MonoBehaviour
{
    public const string NomDeLHote = "IconeDeCarte";

    [NonSerialized]
    private Image portrait;

    [NonSerialized]
    private Image silhouette;

    [NonSerialized]
    private RectTransform hote;

    /// <summary>
    /// Starts at int.MinValue so the first LateUpdate comparison cannot match a real version.
    /// </summary>
    [NonSerialized]
    private int versionVue = int.MinValue;

    [NonSerialized]
    private Func<UI2CarteDeJoueur?> resoudre;

    [NonSerialized]
    private bool cadree;

    public bool Cadree => cadree;

    public static UI2IconeDeLigne PoserDuCompte(Image portrait, Image silhouette, string compte)
    {
        // Arguments are copied into locals captured by the resolver, which runs again on every
        // repaint.
        string compte2 = compte;
        return Poser(portrait, silhouette, delegate
        {
            return (UI2CartesDeJoueurs.TryDuCompte(compte2, out var carte)) ? carte : default(UI2CarteDeJoueur?);
        });
    }

    public static UI2IconeDeLigne PoserDuSiege(Image portrait, Image silhouette, int siege, bool estLeMien)
    {
        int siege2 = siege;
        bool mien = estLeMien;
        return Poser(portrait, silhouette, delegate
        {
            // A known seat yields that seat's card; otherwise only the player's own seat falls
            // back to the local card when it is known, and anything else resolves to null.
            if (UI2CartesDeJoueurs.SiegeConnu(siege2)) return UI2CartesDeJoueurs.DuSiege(siege2, mien);
            return (!mien || !UI2CartesDeJoueurs.LocaleConnue) ? default(UI2CarteDeJoueur?) : UI2CartesDeJoueurs.Locale;
        });
    }

    public static void Retirer(Image portrait)
    {
        // Components that were never posed are left alone; clearing the resolver makes Peindre
        // hide the host.
        UI2IconeDeLigne portrait2 = (portrait == null) ? null : ((Component)portrait).GetComponent<UI2IconeDeLigne>();
        if (portrait2 != null)
        {
            portrait2.resoudre = null;
            portrait2.Peindre();
        }
    }

    private static UI2IconeDeLigne Poser(Image portrait, Image silhouette, Func<UI2CarteDeJoueur?> resolveur)
    {
        if (portrait == null) return null;
        // Reuses an existing component, so posing again just replaces the images and resolver.
        UI2IconeDeLigne portrait2 = (portrait.TryGetComponent(out UI2IconeDeLigne portrait3)) ? portrait3 : portrait.gameObject.AddComponent<UI2IconeDeLigne>();
        portrait2.portrait = portrait;
        portrait2.silhouette = silhouette;
        portrait2.resoudre = resolveur;
        portrait2.Peindre();
        return portrait2;
    }

    private void LateUpdate()
    {
        // While framed, the portrait is re-disabled every frame in case it was re-enabled
        // elsewhere.
        if (resoudre != null && versionVue != UI2CartesDeJoueurs.Version)
        {
            Peindre();
        }
        else if (cadree && portrait != null && ((Behaviour)portrait).enabled)
        {
            ((Behaviour)portrait).enabled = false;
        }
    }

    private void Peindre()
    {
        // The version is recorded before resolving, so a change raised during resolution triggers
        // another repaint.
        versionVue = UI2CartesDeJoueurs.Version;
        UI2CarteDeJoueur? carte = resoudre?.Invoke();
        cadree = carte.HasValue;
        if (!cadree)
        {
            if (hote != null && ((Component)hote).gameObject.activeSelf) ((Component)hote).gameObject.SetActive(false);
        }
        else
        {
            AssurerLHote();
            if (!((Component)hote).gameObject.activeSelf) ((Component)hote).gameObject.SetActive(true);
            // UI2IconeCadree.Poser reloads only keys that changed, so repainting on every version
            // bump is cheap when the card is unchanged.
            UI2IconeCadree.Assurer(hote).Poser(carte.Value.AvecDefauts());
            if (portrait != null) ((Behaviour)portrait).enabled = false;
            if (silhouette != null && ((Component)silhouette).gameObject.activeSelf)
            {
                ((Component)silhouette).gameObject.SetActive(false);
            }
        }
    }

    private void AssurerLHote()
    {
        if (hote != null) return;
        RectTransform modele = ((Graphic)portrait).rectTransform;
        Transform parent = ((Transform)modele).parent;
        // A sibling already named IconeDeCarte under the same parent is reused rather than
        // duplicated.
        Transform existant = (!(parent != null)) ? null : parent.Find("IconeDeCarte");
        if (existant != null)
        {
            hote = (RectTransform)existant;
            return;
        }
        GameObject gameObject = new GameObject("IconeDeCarte", typeof(RectTransform));
        hote = (RectTransform)gameObject.transform;
        ((Transform)hote).SetParent(parent, false);
        hote.anchorMin = modele.anchorMin;
        hote.anchorMax = modele.anchorMax;
        hote.pivot = modele.pivot;
        hote.anchoredPosition = modele.anchoredPosition;
        Vector2 size = modele.rect.size;
        // The square host is 82% of the portrait's smaller side, e.g. 100x60 gives 49.2.
        float cote = Mathf.Min(size.x, size.y) * 0.82f;
        RectTransform hoteMin = hote;
        RectTransform hoteMax = hote;
        Vector3 position;
        {
            Vector2 centre = new Vector2(Mathf.Lerp(modele.anchorMin.x, modele.anchorMax.x, 0.5f), Mathf.Lerp(modele.anchorMin.y, modele.anchorMax.y, 0.5f));
            hoteMax.anchorMax = centre;
            hoteMin.anchorMin = centre;
            hote.pivot = new Vector2(0.5f, 0.5f);
            // Anchors collapse to the centre of the portrait's anchor range with a centred pivot,
            // and the position is the portrait's local position shifted by (0.5 - pivot) * size to
            // its visual centre. For example, pivot (0,1) and size 100x60 shift it by (50,-30).
            // The host is then placed just after the portrait so it draws on top.
            position = ((Transform)modele).localPosition + (Vector3)Vector2.Scale(new Vector2(0.5f, 0.5f) - modele.pivot, size);
            hote.sizeDelta = new Vector2(cote, cote);
            ((Transform)hote).localPosition = position;
            ((Transform)hote).SetSiblingIndex(((Transform)modele).GetSiblingIndex() + 1);
        }
    }
}
