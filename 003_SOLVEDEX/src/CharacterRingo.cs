/*
 * Player character using CharacterPlayer's behavior with nothing added or changed.
 */
using UnityEngine;

public class CharacterRingo : CharacterPlayer
{

}
