/*
 * Character that inherits CharacterZiggy's extra slice behavior without adding anything.
 */
using UnityEngine;
using UnityEngine.Events;

public class CharacterStacko : CharacterZiggy
{
    
}
