/*
 * Player character that adds nothing to CharacterPlayer's team, disc and slice handling.
 */
using UnityEngine;
using UnityEngine.Events;

public class CharacterRoulo : CharacterPlayer
{

}
