/*
 * A Unity selectable button that raises SurMaintienAccompli only after it has been held for three
 * seconds, by the left pointer button or by the submit action while it has focus. Pointer and
 * submit handlers start a hold through Commencer. Update calls Avancer every frame, which fills
 * the gauge in proportion to the time elapsed, calls Accomplir at three seconds, and ends holds
 * that were released. Cesser either drains the gauge during the Vidage phase or resets it at once.
 * Time and the submit key come from the Horloge and ValidationTenue delegates when they are set.
 */
using System;

using UnityEngine;
using UnityEngine.EventSystems;

using SOLVEDEX.UI2;

namespace SOLVEDEX.UI2
{

public sealed class UI2BoutonAMaintien : UnityEngine.UI.Selectable, UnityEngine.EventSystems.ISubmitHandler
{
    public const string Tag = "UI2_BOUTON_A_MAINTIEN";
    public enum Phase { Repos, Maintien, Accompli, Vidage }
    public enum Source { Aucune, Pointeur, Validation }
    public UnityEngine.UI.Image jauge;
    [System.NonSerialized] public System.Func<float> Horloge;
    [System.NonSerialized] public System.Func<bool> ValidationTenue;
    public event System.Action SurMaintienAccompli;
    [System.NonSerialized] private Phase phase = Phase.Repos;
    [System.NonSerialized] private Source source = Source.Aucune;
    [System.NonSerialized] private float debut;
    [System.NonSerialized] private float remplissage;
    [System.NonSerialized] private float vidageDepuis;
    [System.NonSerialized] private float vidageDepart;
    [System.NonSerialized] private bool selectionne;

    // Vrai une fois la touche de validation vue relachee pendant que le bouton a le focus.
    [System.NonSerialized] private bool validationArmee;

    public Phase PhaseCourante { get { return phase; } }
    public Source SourceCourante { get { return source; } }
    public float Remplissage { get { return remplissage; } }
    public bool ValidationArmee { get { return validationArmee; } }

    public override void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
    {
        base.OnPointerDown(eventData);
        if (eventData != null && eventData.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left)
        {
            return;
        }
        // Presses during Maintien or Accompli are ignored so that a running or finished hold is
        // not restarted; a press during Vidage starts again from zero fill.
        if (!IsInteractable() || phase == Phase.Maintien || phase == Phase.Accompli)
        {
            return;
        }
        Commencer(Source.Pointeur);
    }

    public override void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
    {
        base.OnPointerUp(eventData);
        if (eventData != null && eventData.button != UnityEngine.EventSystems.PointerEventData.InputButton.Left)
        {
            return;
        }
        // Only a hold started by the pointer ends here; a submit hold ends in Avancer once the key
        // is no longer read as held.
        if (source == Source.Pointeur)
        {
            Cesser("relache");
        }
    }

    public override void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
    {
        base.OnPointerExit(eventData);
        if (source == Source.Pointeur)
        {
            Cesser("sorti");
        }
    }

    public void OnSubmit(UnityEngine.EventSystems.BaseEventData eventData)
    {
        if (!IsInteractable() || phase == Phase.Maintien || phase == Phase.Accompli)
        {
            return;
        }
        if (!validationArmee)
        {
            // Ancre : l'appui existant n'est jamais compte comme un maintien.
            Debug.Log("[BBBUI2] " + Tag + " bouton=" + name + " appui=ignore cause=validation-deja-tenue-a-l-arrivee");
            return;
        }
        Commencer(Source.Validation);
    }

    public override void OnSelect(UnityEngine.EventSystems.BaseEventData eventData)
    {
        // Under a hidden hub, a selection change is ignored entirely, leaving selectionne,
        // validationArmee and any running hold as they were.
        if (UI2MenuBase.EstSousUnHubCache(this))
        {
            return;
        }
        base.OnSelect(eventData);
        selectionne = true;
        // Every new selection disarms submit, so a key still held on arrival cannot start a hold
        // until Avancer sees it up.
        validationArmee = false;
    }

    public override void OnDeselect(UnityEngine.EventSystems.BaseEventData eventData)
    {
        if (UI2MenuBase.EstSousUnHubCache(this))
        {
            return;
        }
        base.OnDeselect(eventData);
        selectionne = false;
        validationArmee = false;
        Cesser("selection-perdue");
    }

    private void Update()
    {
        if (UnityEngine.Application.isPlaying)
        {
            Avancer();
        }
    }

    public void Avancer()
    {
        float maintenant = Maintenant();
        // The key is only read while the button is selected, so an unselected button never arms
        // validationArmee.
        bool tenue = selectionne && LireLaValidationTenue();
        if (selectionne && !tenue)
        {
            validationArmee = true;
        }

        switch (phase)
        {
            case Phase.Maintien:
                if (!IsInteractable())
                {
                    Cesser("desactive");
                    break;
                }
                // A pointer hold is not checked here; OnPointerUp, OnPointerExit or a deselect end
                // it.
                if (source == Source.Validation && !tenue)
                {
                    Cesser("relache");
                    break;
                }
                // Evolution 2 : le remplissage est proportionnel au temps passe.
                float ecoule = maintenant - debut;
                // For example, 1.5 s after debut the fill is 0.5. From 3 s on, Clamp01 caps it at
                // 1 and Accomplir runs once, because the phase then leaves Maintien.
                PoserLeRemplissage(UnityEngine.Mathf.Clamp01(ecoule / 3f));
                if (ecoule >= 3f)
                {
                    Accomplir();
                }
                break;

            case Phase.Accompli:
                // Evolution 3 : un accompli intact ne recommence pas.
                if (!IsInteractable() || (source == Source.Validation && !tenue))
                {
                    Cesser("fin-apres-accompli");
                }
                break;

            case Phase.Vidage:
                AvancerLeVidage(maintenant);
                break;
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        Reposer();
        // The event system may still hold this button as selected from before the disable.
        selectionne = EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
    }

    protected override void OnDisable()
    {
        // Reposer below resets the phase without going through Cesser, so a cancel here must be
        // logged directly.
        if (phase == Phase.Maintien)
        {
            Debug.Log("[BBBUI2] " + Tag + " bouton=" + name + " maintien=annule cause=desactive");
        }
        Reposer();
        selectionne = false;
        validationArmee = false;
        base.OnDisable();
    }

    private void Commencer(Source quelle)
    {
        source = quelle;
        phase = Phase.Maintien;
        debut = Maintenant();
        PoserLeRemplissage(0f);
        Debug.Log("[BBBUI2] " + Tag + " bouton=" + name + " maintien=commence source=" + quelle);
    }

    private void Accomplir()
    {
        phase = Phase.Accompli;
        PoserLeRemplissage(1f);
        Debug.Log("[BBBUI2] " + Tag + " bouton=" + name + " maintien=accompli source=" + source);
        // Pont 1 : l'evenement part aux abonnes de facon synchrone.
        var abonnes = SurMaintienAccompli;
        if (abonnes != null)
        {
            abonnes();
        }
    }

    private void Cesser(string cause)
    {
        // In Repos or Vidage this does nothing, so a late release or deselect does not restart a
        // drain.
        if (phase != Phase.Maintien && phase != Phase.Accompli)
        {
            return;
        }
        if (phase == Phase.Maintien)
        {
            Debug.Log("[BBBUI2] " + Tag + " bouton=" + name + " maintien=annule cause=" + cause
                + " remplissage=" + remplissage.ToString("0.00"));
        }
        source = Source.Aucune;
        // With a zero drain duration or an empty gauge, the button resets at once instead of
        // entering Vidage.
        if (UI2Motion.DureeClaire(0.16f) <= 0f || remplissage <= 0f)
        {
            Reposer();
            return;
        }
        phase = Phase.Vidage;
        vidageDepuis = Maintenant();
        // The drain scales down from the fill reached at the moment of release.
        vidageDepart = remplissage;
    }

    private void AvancerLeVidage(float maintenant)
    {
        float duree = UI2Motion.DureeClaire(0.16f);
        // For example, with a duration of 0.16 s and 0.08 s elapsed, progression is 0.5 and the
        // fill is vidageDepart times (1 - ProgressionDeSortie(0.5)).
        float progression = duree <= 0f ? 1f : (maintenant - vidageDepuis) / duree;
        if (progression >= 1f)
        {
            Reposer();
            return;
        }
        PoserLeRemplissage(vidageDepart * (1f - UI2Motion.ProgressionDeSortie(progression)));
    }

    private void Reposer()
    {
        phase = Phase.Repos;
        source = Source.Aucune;
        PoserLeRemplissage(0f);
    }

    private void PoserLeRemplissage(float valeur)
    {
        remplissage = valeur;
        // fillAmount is assigned only when it differs, so an unchanged frame leaves the Image
        // alone.
        if (jauge != null && !UnityEngine.Mathf.Approximately(jauge.fillAmount, valeur))
        {
            jauge.fillAmount = valeur;
        }
    }

    // Seams de test : les tests fixent l'horloge et la touche sans simuler le temps.
    private float Maintenant()
    {
        // Without a test clock, unscaled time is used, so holds still advance while Time.timeScale
        // is zero.
        return Horloge == null ? UnityEngine.Time.unscaledTime : Horloge();
    }

    private bool LireLaValidationTenue()
    {
        // Without a test delegate, the held state of the "UISubmit" action is read through
        // UI2MenuBase.
        return ValidationTenue == null ? UI2MenuBase.ReadActionHeld("UISubmit") : ValidationTenue();
    }
}

}
