using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Lays the active children of this grid out in rows of square cells: as many columns as fit cells of at least
/// MinSize, stretched to fill the width. The grid grows to hold its rows, and the ScrollRect above it tells which
/// rows are in view.
/// </summary>
public class GridLayoutScaler : MonoBehaviour
{
    public float MinSize = 250f;
    public float Spacing = 10f;

    int columns = 1;
    float cellSize;

    RectTransform Rect { get { return (RectTransform)transform; } }

    float Step { get { return cellSize + Spacing; } }

    public int NrOfRows
    {
        get
        {
            int cells = 0;
            foreach (Transform child in transform)
            {
                if (child.gameObject.activeSelf) cells++;
            }
            return (cells + columns - 1) / columns;
        }
    }

    public int RowForCell(int index)
    {
        return index / columns;
    }

    /// <summary>
    /// Measures the cells for the current width and MinSize, then places the cells and sizes the grid.
    /// </summary>
    public void UpdateCellSize()
    {
        Measure();
        int i = 0;
        foreach (Transform child in transform)
        {
            RectTransform cell = child as RectTransform;
            if (cell == null || !child.gameObject.activeSelf) continue;
            cell.anchorMin = cell.anchorMax = cell.pivot = new Vector2(0f, 1f);
            cell.sizeDelta = new Vector2(cellSize, cellSize);
            cell.anchoredPosition = new Vector2((i % columns) * Step, -(i / columns) * Step);
            i++;
        }
        int rows = NrOfRows;
        Rect.sizeDelta = new Vector2(Rect.sizeDelta.x, Mathf.Max(0f, rows * Step - Spacing));
    }

    /// <summary>
    /// The first and last row that the view shows, partly shown rows included.
    /// </summary>
    public void VisibleRows(out int low, out int high)
    {
        float top, height;
        View(out top, out height);
        int last = Mathf.Max(NrOfRows - 1, 0);
        low = Mathf.Clamp((int)Mathf.Floor(top / Step), 0, last);
        high = Mathf.Clamp((int)Mathf.Floor((top + height) / Step), 0, last);
    }

    /// <summary>
    /// How many cells fill the view, counting a partly shown row.
    /// </summary>
    public int VisibleCellsCount()
    {
        Measure();
        float top, height;
        View(out top, out height);
        return columns * Mathf.Max(1, Mathf.CeilToInt(height / Step));
    }

    void Measure()
    {
        float width = Rect.rect.width;
        columns = Mathf.Max(1, (int)Mathf.Floor((width + Spacing) / (MinSize + Spacing)));
        cellSize = Mathf.Max(1f, (width - Spacing * (columns - 1)) / columns);
    }

    // The scrolled distance from the top of the content and the height of the view.
    void View(out float top, out float height)
    {
        ScrollRect scroll = GetComponentInParent<ScrollRect>();
        if (scroll != null && scroll.content != null)
        {
            top = Mathf.Max(0f, scroll.content.anchoredPosition.y);
            height = ((RectTransform)scroll.transform).rect.height;
        }
        else
        {
            top = 0f;
            height = Rect.rect.height;
        }
    }
}
