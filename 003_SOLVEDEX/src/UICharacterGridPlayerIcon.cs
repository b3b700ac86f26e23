/*
 * Places a player icon in a three-column grid inside its character cell, from its index in the
 * cell's active list.
 */
using UnityEngine;

public class UICharacterGridPlayerIcon : UIPlayerIcon
{
    private Vector2 cellSize = new Vector2(100, 100);

    public void SetPositionByIndex(UICharacterGridCell targetCell, int index)
    {
        Vector2 anchor          = new Vector2(-cellSize.x, cellSize.y);
        Vector2 startMargin     = anchor / 2;
        // Integer division picks the row. Index 4 gives (1,-2); scaled by half the 100×100 cell,
        // that is (50,-100); adding the margin (-50,50) gives (0,-50).
        Vector2 position        = new Vector2((float)index % 3, -Mathf.Floor(index / 3) * 2);
        SetAnchoredPosition(startMargin + Vector2.Scale(cellSize, position) * 0.5f);
    }
}
