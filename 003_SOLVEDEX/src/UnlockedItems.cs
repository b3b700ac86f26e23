/*
 * Stores serialisable unlock progress: which hats each character owns, which characters are
 * unlocked, match counters and highlight lists. AddUnlockedHat records a hat for a character and,
 * on the way, repairs the stored data: it rebuilds null lists, merges repeated entries for one
 * character into the first, and makes sure each owned list holds hat 0. Its result reports whether
 * anything in the data changed, not only whether the hat was new.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class UnlockedCharacterHats
{
    public CharacterType characterType;
    public List<int> unlockedHats;
    public HatType lastSelectedHat;

    /// <summary>
    /// A fresh entry owns only hat 0 and leaves lastSelectedHat unset.
    /// </summary>
    public UnlockedCharacterHats(CharacterType characterType)
    {
        unlockedHats = new List<int>(1) { 0 };
        this.characterType = characterType;
    }
}

[Serializable]
public class UnlockedItems
{
    /// <summary>
    /// Starting table; when it holds more than one entry for a character, AddUnlockedHat folds them
    /// into the first the next time it handles that character.
    /// </summary>
    public List<UnlockedCharacterHats> unlockedCharacterHats = new List<UnlockedCharacterHats>()
            {
                new UnlockedCharacterHats(CharacterType.Noyo),
                new UnlockedCharacterHats(CharacterType.Rosco),
                new UnlockedCharacterHats(CharacterType.Ziggy),
                new UnlockedCharacterHats(CharacterType.Stacko),
                new UnlockedCharacterHats(CharacterType.Migo),
                new UnlockedCharacterHats(CharacterType.Fano),
                new UnlockedCharacterHats(CharacterType.Moka),
                new UnlockedCharacterHats(CharacterType.Ringo),
                new UnlockedCharacterHats(CharacterType.Violo),
                new UnlockedCharacterHats(CharacterType.Fuego),
                new UnlockedCharacterHats(CharacterType.Blanco),
                new UnlockedCharacterHats(CharacterType.Frosti),
                new UnlockedCharacterHats(CharacterType.Stacko),
                new UnlockedCharacterHats(CharacterType.Punko),
                new UnlockedCharacterHats(CharacterType.Roulo),
                new UnlockedCharacterHats(CharacterType.Rayo),
            };

    public List<CharacterType> unlockedCharacters = new List<CharacterType>()
            {
                CharacterType.Noyo,
                CharacterType.Rosco,
                CharacterType.Ziggy,
                CharacterType.Migo,
                CharacterType.Fano,
                CharacterType.Moka,
                CharacterType.Ringo,
                CharacterType.Violo,
                CharacterType.Blanco,
                CharacterType.Frosti,
                CharacterType.Roulo,
                CharacterType.Rayo,
                CharacterType.Pico,
                CharacterType.Boro,
                CharacterType.Salsa,
                CharacterType.Mochi,
                CharacterType.Taro,
                CharacterType.Vega,
                CharacterType.Fizz,
                CharacterType.Chapo,
                CharacterType.Lori,
            };

    public int matchesPlayedSinceLastCharacterUnlock;
    public int totalMatchesPlayed;

    public int totalProgress;

    /// <summary>
    /// Hat ids unlocked across all characters; AddUnlockedHat never adds HatType.None here.
    /// </summary>
    public List<int> hatTypesUnlockedSoFar = new List<int>();
    public List<CharacterType> newCharactersToHighlight = new List<CharacterType>();

    public bool AddUnlockedHat(CharacterType characterType, HatType hatType)
    {
        bool unlocked = false;

        // Null lists are replaced with empty ones so the later steps can use them.
        if (unlockedCharacterHats == null)
        {
            unlockedCharacterHats = new List<UnlockedCharacterHats>();
        }

        if (hatTypesUnlockedSoFar == null)
        {
            hatTypesUnlockedSoFar = new List<int>();
        }

        UnlockedCharacterHats existing = null;

        // Scans the whole list: the first entry for the character is kept and repaired, and each
        // later one has its hats and last selection copied in before it is removed.
        for (int i = 0; i < unlockedCharacterHats.Count; i++)
        {
            var bar = unlockedCharacterHats[i];
            if (bar != null && bar.characterType == characterType)
            {
                if (existing == null)
                {
                    existing = bar;

                    if (existing.unlockedHats == null)
                    {
                        existing.unlockedHats = new List<int>();
                        unlocked = true;
                    }

                    if (existing.unlockedHats.Count == 0)
                    {
                        existing.unlockedHats.Add(0);
                        unlocked = true;
                    }
                }
                else
                {
                    if (bar.unlockedHats != null)
                    {
                        for (int j = 0; j < bar.unlockedHats.Count; j++)
                        {
                            if (!existing.unlockedHats.Contains(bar.unlockedHats[j]))
                            {
                                existing.unlockedHats.Add(bar.unlockedHats[j]);
                                unlocked = true;
                            }
                        }
                    }

                    // A later entry's last selection is taken only when the kept entry has none.
                    if (existing.lastSelectedHat == HatType.None && bar.lastSelectedHat != HatType.None)
                    {
                        existing.lastSelectedHat = bar.lastSelectedHat;
                        unlocked = true;
                    }

                    // Decrementing i after RemoveAt makes the loop revisit the index that the next
                    // entry shifted into.
                    unlockedCharacterHats.RemoveAt(i--);
                    unlocked = true;
                }
            }
        }

        // A character with no entry gets a new one holding hat 0.
        if (existing == null)
        {
            existing = new UnlockedCharacterHats(characterType);
            unlockedCharacterHats.Add(existing);
            unlocked = true;
        }

        if (existing.unlockedHats == null)
        {
            existing.unlockedHats = new List<int>();
            unlocked = true;
        }

        if (existing.unlockedHats.Count == 0)
        {
            existing.unlockedHats.Add(0);
            unlocked = true;
        }

        // Example: owned [0, 2] plus hat 5 gives [0, 2, 5] and returns true; calling again with
        // hat 5 changes nothing and returns false, provided the data needed no repair.
        if (!existing.unlockedHats.Contains((int)hatType))
        {
            existing.unlockedHats.Add((int)hatType);
            unlocked = true;
        }

        if (hatType != HatType.None && !hatTypesUnlockedSoFar.Contains((int)hatType))
        {
            hatTypesUnlockedSoFar.Add((int)hatType);
            unlocked = true;
        }

        return unlocked;
    }
}
