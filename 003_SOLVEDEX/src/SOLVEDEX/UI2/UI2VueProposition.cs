/*
 * Shows a placeholder text and loading indicator while a picture loads, then either the sprite or
 * a message. Preparer returns a version ticket, and Recevoir applies a result only when its ticket
 * is still current. Marquer shows or hides the selection overlay.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
namespace SOLVEDEX.UI2 { /// <summary>Une vue de la grille Propositions.
/// Image + etat d'attente + drapeau selection.</summary>
public sealed class UI2VueProposition : MonoBehaviour
{
    public Image image;
    public TextMeshProUGUI attente;
    public UI2ButtonStyle bouton;
    public UI2Surface cadre;
    public UI2Surface selection;
    public GameObject chargement;
    public int index;
    private int version;

    public int Preparer(string terme)
    {
        // Each call invalidates earlier tickets. If Preparer returns 1 and then 2, a late
        // Recevoir(1, ...) is ignored.
        version++;
        image.sprite = null; image.enabled = false;
        image.preserveAspect = true;
        attente.text = UI2Propositions.Texte(terme);
        attente.gameObject.SetActive(true);
        if (chargement != null) chargement.SetActive(true);
        return version;
    }

    public void Recevoir(int tour, Sprite sprite, bool echec)
    {
        // Unity reports a destroyed component as equal to null, so late callbacks on a removed
        // view do nothing.
        if (this == null || tour != version) return; // vue detruite ou tour perime
        image.sprite = sprite; image.enabled = sprite != null;
        image.preserveAspect = true;
        if (sprite != null) image.color = Color.white;
        attente.gameObject.SetActive(sprite == null);
        // The loader stays visible only while there is no sprite and no failure.
        if (chargement != null) chargement.SetActive(sprite == null && !echec);
        if (sprite == null) attente.text = UI2Propositions.Texte(echec ? "ui2_u2_vue_indisponible" : "ui2_u2_vue_chargement");
    }

    public void Marquer(bool active)
    {
        if (selection != null) selection.gameObject.SetActive(active);
    }
}
} // namespace SOLVEDEX.UI2
