/*
 * Event arguments that carry a save-data string to event handlers.
 */
using System;
using UnityEngine;

public class SaveDataEventArgs : EventArgs {
  public string saveData { get; set; } // property
}
