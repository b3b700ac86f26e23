/*
 * Player character whose behavior is entirely CharacterPlayer's, with no overrides.
 */
using UnityEngine;
using UnityEngine.Events;

public class CharacterViolo : CharacterPlayer
{

}
