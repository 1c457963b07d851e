/*
 * Keeps a selection index valid against a changing item count: -1 when empty, otherwise clamped
 * into 0..Count-1, with wrapping moves and page starts derived from it.
 */
using System;

namespace BonelabCinematicCamera.Gallery;

/// <summary>
/// Bounded selection state for the gallery file index.
/// </summary>
public sealed class GalleryBrowserState
{
    public int Count { get; private set; }
    public int SelectedIndex { get; private set; } = -1;

    public void SetCount(int count)
    {
        Count = Math.Max(0, count);
        if (Count == 0)
        {
            SelectedIndex = -1;
            return;
        }
        if (SelectedIndex < 0)
            SelectedIndex = 0;
        if (SelectedIndex >= Count)
            SelectedIndex = Count - 1;
    }

    public int Move(int delta)
    {
        if (Count <= 0)
            return SelectedIndex = -1;

        // Wraps both ways: with Count 5, index 1 and delta -3, next is -2; the % operator leaves
        // it negative, so 5 is added to give 3.
        var next = SelectedIndex + delta;
        next %= Count;
        if (next < 0)
            next += Count;
        return SelectedIndex = next;
    }

    public int PageStart(int pageSize)
    {
        if (SelectedIndex < 0)
            return 0;
        var size = Math.Max(1, pageSize);
        return SelectedIndex / size * size;
    }
}
