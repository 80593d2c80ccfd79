using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

/// <summary>Four markers on a wave's flanks: two cross-sections, each a pair of opposite points.</summary>
internal sealed class WaveStretchSelection
{
    private readonly List<(Point Point, double StationMm, bool IsRight)> _marks = [];
    private readonly Matrix _align, _world;
    private readonly double _origin, _unitsPerMm;
    private readonly (double Start, double End) _flanks;
    private readonly PlanarLineCut.Edge[] _edges;
    private readonly double[] _vertexStations;

    internal WaveStretchSelection(ParametricFigureDefinition wave, Geometry positioned, double angle)
    {
        _align = new RotateTransform(-angle).Value;
        _world = new RotateTransform(angle).Value;
        var aligned = BoardRecessProfile.Transform(positioned, _align);
        var bounds = aligned.Bounds;
        _origin = bounds.Left;
        _unitsPerMm = bounds.Width / wave.LengthMm;
        _flanks = WaveProfile.FlankRange(wave);
        _vertexStations = [.. WaveProfile.Create(wave).Vertices.Select(vertex => vertex.Position.X).Distinct()];
        // The 0.025 mm tolerance is scaled into geometry units before flattening the outline into
        // edges.
        _edges = [.. PlanarLineCut.Edges(aligned, 0.025 * _unitsPerMm)];
    }

    internal int Count => _marks.Count;
    internal string Hint => Count switch
    {
        0 => "Ersten Punkt auf einer Wellenflanke anklicken.",
        1 => "Gegenüberliegenden Punkt für den ersten Querschnitt anklicken.",
        2 => "Ersten Punkt des zweiten Querschnitts anklicken.",
        _ => "Gegenüberliegenden Punkt für den zweiten Querschnitt anklicken.",
    };

    internal bool TryMark(Point pointer, double radius)
    {
        var aligned = _align.Transform(pointer);
        var nearest = radius * radius;
        (Point Point, double StationMm, bool IsRight)? hit = null;
        foreach (var edge in _edges)
        {
            var direction = edge.End - edge.Start;
            // Vertical edges carry no flank direction and would give no single station, so they
            // are never markable.
            if (Math.Abs(direction.X) < 1e-8)
                continue;
            var t = Math.Clamp(Vector.Multiply(aligned - edge.Start, direction) / direction.LengthSquared, 0, 1);
            var point = edge.Start + direction * t;
            var station = (point.X - _origin) / _unitsPerMm;
            var distance = (point - aligned).LengthSquared;
            // Only points within radius of the pointer and inside the flank range are considered;
            // the nearest such point wins.
            if (distance >= nearest || station < _flanks.Start || station > _flanks.End)
                continue;
            nearest = distance;
            hit = (_world.Transform(point), station, direction.X > 0);
        }
        // The second mark of a cross-section must lie on the opposite flank from the first.
        if (hit is null || Count % 2 == 1 && hit.Value.IsRight == _marks[^1].IsRight)
            return false;
        _marks.Add(hit.Value);
        return true;
    }

    internal bool TryMarkFrame(Rect frame)
    {
        if (frame.IsEmpty || frame.Width <= 0 || frame.Height <= 0)
            return false;
        var forward = new List<(double Start, double End)>();
        var backward = new List<(double Start, double End)>();
        foreach (var edge in _edges)
        {
            var direction = edge.End - edge.Start;
            if (Math.Abs(direction.X) < 1e-8)
                continue;
            var start = _world.Transform(edge.Start);
            var step = _world.Transform(edge.End) - start;
            var enter = 0.0;
            var leave = 1.0;
            // Liang-Barsky style clipping of the edge parameter to the frame: side is the signed
            // step across one frame side, distance the gap to it. A zero step keeps the edge only
            // if it starts inside.
            bool Clip(double side, double distance)
            {
                if (Math.Abs(side) < 1e-12)
                    return distance >= 0;
                var crossing = distance / side;
                if (side < 0)
                    enter = Math.Max(enter, crossing);
                else
                    leave = Math.Min(leave, crossing);
                return enter <= leave;
            }
            // The frame is in world coordinates, so the edge is clipped after rotating it back;
            // the resulting parameters still apply to the aligned edge.
            if (!Clip(-step.X, start.X - frame.Left) || !Clip(step.X, frame.Right - start.X)
                || !Clip(-step.Y, start.Y - frame.Top) || !Clip(step.Y, frame.Bottom - start.Y))
                continue;
            var first = (edge.Start.X + direction.X * enter - _origin) / _unitsPerMm;
            var second = (edge.Start.X + direction.X * leave - _origin) / _unitsPerMm;
            var low = Math.Max(_flanks.Start, Math.Min(first, second));
            var high = Math.Min(_flanks.End, Math.Max(first, second));
            if (high > low)
                (direction.X > 0 ? forward : backward).Add((low, high));
        }
        // Only stretches covered by both a forward and a backward edge become candidates, so both
        // flanks exist there; overlaps shorter than 1 mm are dropped.
        var overlaps = MergeOverlaps(forward)
            .SelectMany(a => MergeOverlaps(backward), (a, b) => (a, b))
            .Select(pair => (start: Math.Max(pair.a.Start, pair.b.Start), end: Math.Min(pair.a.End, pair.b.End)))
            .Where(pair => pair.end - pair.start >= 1)
            .Select(pair => (Start: pair.start, End: pair.end))
            .ToArray();
        if (overlaps.Length == 0)
            return false;
        var widest = overlaps.MaxBy(span => span.End - span.Start);
        var marks = new List<(Point Point, double StationMm, bool IsRight)>();
        // Marks are laid out as right then left at the start station, then the same at the end,
        // matching the pairing TryMark enforces.
        foreach (var station in (double[])[widest.Start, widest.End])
        {
            foreach (var right in (bool[])[true, false])
            {
                var x = _origin + station * _unitsPerMm;
                var found = false;
                foreach (var edge in _edges)
                {
                    var direction = edge.End - edge.Start;
                    if (Math.Abs(direction.X) < 1e-8 || direction.X > 0 != right)
                        continue;
                    var t = (x - edge.Start.X) / direction.X;
                    // A small tolerance accepts stations that fall exactly on an edge end despite
                    // rounding.
                    if (t < -1e-8 || t > 1.00000001)
                        continue;
                    marks.Add((_world.Transform(edge.Start + direction * Math.Clamp(t, 0, 1)), station, right));
                    found = true;
                    break;
                }
                // If either flank has no edge at a station, no marks change.
                if (!found)
                    return false;
            }
        }
        // A frame selection replaces any earlier marks in one step, leaving the selection either
        // unchanged or complete with four marks.
        _marks.Clear();
        _marks.AddRange(marks);
        return true;
    }

    internal Geometry Preview(double radius)
    {
        var geometry = new GeometryGroup();
        for (var i = 0; i < Count; i++)
        {
            geometry.Children.Add(new EllipseGeometry(_marks[i].Point, radius, radius));
            // Every completed pair is joined by a line to show its cross-section.
            if (i % 2 == 1)
                geometry.Children.Add(new LineGeometry(_marks[i - 1].Point, _marks[i].Point));
        }
        return geometry;
    }

    internal void EditLength(Window owner, Action<WaveStretch> apply)
    {
        // Each cross-section's station is the midpoint of its two marks, so slightly offset clicks
        // on opposite flanks still give one cut position.
        var firstCut = (_marks[0].StationMm + _marks[1].StationMm) / 2;
        var secondCut = (_marks[2].StationMm + _marks[3].StationMm) / 2;
        // Min and max let the two cross-sections be marked in either order along the wave.
        var start = SnapStation(Math.Min(firstCut, secondCut));
        var end = SnapStation(Math.Max(firstCut, secondCut));
        var length = end - start;
        if (length < 1)
            throw new ArgumentException("Die markierten Querschnitte müssen mindestens 1 mm auseinanderliegen.");

        var body = new StackPanel { Margin = new Thickness(16) };
        var input = new TextBox { Text = length.ToString("0.###") };
        body.Children.Add(new Label { Content = "Neue Abschnittslänge (mm)", Target = input });
        body.Children.Add(input);
        var error = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };
        body.Children.Add(error);
        var button = new Button { Content = "Übernehmen", IsDefault = true, Margin = new Thickness(0, 8, 0, 0) };
        body.Children.Add(button);
        var dialog = new Window
        {
            Owner = owner,
            Title = "Wellenabschnitt dehnen oder stauchen",
            Width = 345, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, Content = body,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        dialog.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        dialog.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) dialog.Close(); };
        button.Click += (_, _) =>
        {
            if (!double.TryParse(input.Text, out var target) || !double.IsFinite(target) || target < 1)
            {
                error.Text = "Gib eine Abschnittslänge ab 1 mm ein.";
                return;
            }
            try
            {
                // A target within 0.001 mm of the current length is passed as the exact current
                // length, so reapplying the shown value leaves the wave unchanged.
                apply(new WaveStretch(start, end, Math.Abs(target - length) < 0.001 ? length : target));
                dialog.DialogResult = true;
            }
            catch (ArgumentException exception)
            {
                // An ArgumentException from apply keeps the dialog open and shows its message; any
                // other exception propagates out of ShowDialog.
                error.Text = exception.Message;
            }
        };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Snaps a station to the nearest profile vertex within 0.02 mm and inside the flank range;
    /// with no such vertex the station is kept as is.
    /// </summary>
    private double SnapStation(double station) => _vertexStations
        .Where(candidate => candidate >= _flanks.Start && candidate <= _flanks.End
            && Math.Abs(candidate - station) <= 0.02)
        .DefaultIfEmpty(station)
        .MinBy(candidate => Math.Abs(candidate - station));

    internal static IEnumerable<(double Start, double End)> MergeOverlaps(List<(double Start, double End)> spans)
    {
        if (spans.Count == 0)
            yield break;
        var sorted = spans.OrderBy(span => span.Start).ToArray();
        var current = sorted[0];
        foreach (var span in sorted.Skip(1))
        {
            // Spans touching within 1e-6 are merged so rounding gaps don't split one run into two.
            if (span.Start <= current.End + 1e-6)
                current.End = Math.Max(current.End, span.End);
            else
            {
                yield return current;
                current = span;
            }
        }
        yield return current;
    }
}
