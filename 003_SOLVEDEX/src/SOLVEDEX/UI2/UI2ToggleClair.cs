using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le commutateur des menus recolore sa piste : elle reçoit son preset Clair ou
    /// Fermé selon l'état, relu sur l'événement ET à chaque LateUpdate (un clic direct
    /// sur l'Image ne prévient personne).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2ToggleClair : MonoBehaviour
    {
        public UI2Switch commutateur;
        public UI2Surface piste;
        public UI2Surface jeton;

        private bool dernierEtat;
        private bool dejaPeint;

        private void OnEnable()
        {
            if (commutateur != null && commutateur.toggle != null)
            {
                // Subscribed only while enabled and removed in OnDisable, so a disabled switch
                // gets no calls.
                commutateur.toggle.onValueChanged.AddListener(Peindre);
                // Paints at once, so the track matches a state that changed while disabled.
                Peindre(commutateur.toggle.isOn);
            }
        }

        private void OnDisable()
        {
            if (commutateur != null && commutateur.toggle != null)
                commutateur.toggle.onValueChanged.RemoveListener(Peindre);
        }

        private void LateUpdate()
        {
            // Catches state changes that did not raise onValueChanged.
            if (commutateur != null && commutateur.toggle != null && dernierEtat != commutateur.toggle.isOn)
                Peindre(commutateur.toggle.isOn);
        }

        public void Rafraichir()
        {
            if (commutateur != null && commutateur.toggle != null) Peindre(commutateur.toggle.isOn);
        }

        private void Peindre(bool allume)
        {
            // The first call always paints, even if the state equals the default false.
            if (dejaPeint && dernierEtat == allume) return;
            dejaPeint = true;
            dernierEtat = allume;
            if (piste != null)
            {
                // The preset sets the visual state; the white tint below leaves it unchanged.
                piste.PoserLePreset(allume ? UI2Surface.Preset.ClairActif : UI2Surface.Preset.Ferme, true);
                // Teinte neutre : le preset teinte déjà selon l'état, la teinte doit
                // le laisser surgir.
                var image = piste.GetComponent<Image>();
                if (image != null) image.color = Color.white;
            }
            if (jeton != null)
            {
                var image = jeton.GetComponent<Image>();
                // The knob is reset to white too; it has no preset of its own.
                if (image != null) image.color = Color.white;
            }
        }
    }
}
