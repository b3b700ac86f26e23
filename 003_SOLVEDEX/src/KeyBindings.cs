/*
 * Holds one keyboard's keys for player actions and interface commands, serialized by Unity, with
 * useCustomBindings marking whether these fields are used. Clone gives a copy to edit on trial;
 * CopyFrom writes every field back into this same instance, so callers holding it see the result.
 */
using UnityEngine;

[System.Serializable]
public class KeyBindings
{
    public bool useCustomBindings;
    public KeyCode MoveUp;
    public KeyCode MoveRight;
    public KeyCode MoveDown;
    public KeyCode MoveLeft;
    public KeyCode Dash;
    public KeyCode Swipe;
    public KeyCode Throw;
    public KeyCode Back;

    public KeyCode UISubmit;
    public KeyCode UICancel;
    public KeyCode UITabLeft;
    public KeyCode UITabRight;
    public KeyCode UIRestore;

    /// <summary>
    /// MemberwiseClone is enough because every field is a bool or enum, so the copy shares nothing
    /// with the original.
    /// </summary>
    public KeyBindings Clone() => (KeyBindings)MemberwiseClone();

    public void CopyFrom(KeyBindings source)
    {
        useCustomBindings = source.useCustomBindings;
        MoveUp = source.MoveUp;
        MoveRight = source.MoveRight;
        MoveDown = source.MoveDown;
        MoveLeft = source.MoveLeft;
        Dash = source.Dash;
        Swipe = source.Swipe;
        Throw = source.Throw;
        Back = source.Back;
        UISubmit = source.UISubmit;
        UICancel = source.UICancel;
        UITabLeft = source.UITabLeft;
        UITabRight = source.UITabRight;
        UIRestore = source.UIRestore;
    }
}
