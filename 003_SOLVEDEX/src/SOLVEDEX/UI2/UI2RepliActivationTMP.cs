/*
 * Takes the activation out of a TMP input field for one frame. Preparer saves its read-only,
 * soft-keyboard and activate-on-select settings plus the current selection, then forces them off.
 * Terminer runs at the next LateUpdate or OnDisable: it deactivates the field, returns the
 * selection if the field took it, restores the saved settings and closes the UI2Focus bracket.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
namespace SOLVEDEX.UI2
{
  [DisallowMultipleComponent]
  [DefaultExecutionOrder(50)]
  internal sealed class UI2RepliActivationTMP : MonoBehaviour
  {
    TMP_InputField champ;
    EventSystem systeme;
    GameObject selection;
    bool enCours;
    bool lectureSeule;
    bool clavierCache;
    bool activationSurSelection;
    /// <summary>
    /// While a pass is running, further calls are ignored, so the saved values are never
    /// overwritten by the forced ones.
    /// </summary>
    internal void Preparer(TMP_InputField cible)
    {
      if (enCours)
      {
        return;
      }
      champ = cible;
      systeme = EventSystem.current;
      selection = systeme != null ? systeme.currentSelectedGameObject : null;
      lectureSeule = champ.readOnly;
      clavierCache = champ.shouldHideSoftKeyboard;
      activationSurSelection = champ.shouldActivateOnSelect;
      champ.readOnly = true;
      champ.shouldHideSoftKeyboard = true;
      champ.shouldActivateOnSelect = false;
      enCours = true;
      UI2Focus.DebutDeRestitution();
    }
    void LateUpdate()
    {
      Terminer();
    }
    void OnDisable()
    {
      Terminer();
    }
    void Terminer()
    {
      if (!enCours)
      {
        return;
      }
      // Because of finally, the settings, the flag and FinDeRestitution are restored even when
      // champ is gone or deactivation throws.
      try
      {
        if (champ == null)
        {
          return;
        }
        champ.DeactivateInputField();
        if (systeme != null &&
            systeme.currentSelectedGameObject == champ.gameObject &&
            selection != champ.gameObject)
        {
          systeme.SetSelectedGameObject(selection != null && selection.activeInHierarchy ? selection : null);
        }
      }
      finally
      {
        if (champ != null)
        {
          champ.readOnly = lectureSeule;
          champ.shouldHideSoftKeyboard = clavierCache;
          champ.shouldActivateOnSelect = activationSurSelection;
        }
        enCours = false;
        UI2Focus.FinDeRestitution();
        champ = null;
        systeme = null;
        selection = null;
      }
    }
  }
}
