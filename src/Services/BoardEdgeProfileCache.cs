using System.Runtime.CompilerServices;

using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner.Services;

internal sealed class BoardEdgeProfileCache
{
    internal ClosedPolyline Create(
        BoardViewModel board,
        ObjectViewModel item)
    {
        State state = new(
            board,
            board.BoardContours,
            board.Corners,
            board.Laenge,
            board.Breite,
            board.VorschauSkalierung,
            item.Polygone,
            item.Kontur,
            item.Figure,
            item.X,
            item.Y,
            item.Rotation,
            item.VorschauBreite,
            item.VorschauHoehe,
            item.BreiteMm,
            item.HoeheMm,
            item.IsThroughCut);

        Entry entry = _entries.GetValue(
            item,
            static _ => new Entry());

        // Record equality compares every field, so any changed number, swapped reference or
        // different board forces a rebuild. The doubles must match exactly, so even a tiny
        // position change counts.
        if (entry.State == state)
        {
            return entry.Profile;
        }

        // The profile is stored on the per-item entry, so each item keeps only its latest result.
        ClosedPolyline profile = BoardEdgeRecessProfile.Create(board, item);
        entry.Profile = profile;
        entry.State = state;
        return profile;
    }

    private sealed record State(
        BoardViewModel Board,
        object BoardContours,
        object Corners,
        double Length,
        double Width,
        double Scale,
        object Polygons,
        object Outline,
        object Figure,
        double X,
        double Y,
        double Rotation,
        double PreviewWidth,
        double PreviewHeight,
        double ObjectWidth,
        double ObjectHeight,
        bool ThroughCut);

    private sealed class Entry
    {
        internal State? State;
        /// <summary>
        /// Never returned while unset: a new entry's State is null, which never equals a built
        /// state.
        /// </summary>
        internal ClosedPolyline Profile = null!;
    }

    /// <summary>
    /// Weak keys let an entry go away with its item, so removed objects need no cleanup here.
    /// </summary>
    private readonly ConditionalWeakTable<ObjectViewModel, Entry> _entries = new();
}
