using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaPen = System.Windows.Media.Pen;
using DrawingBrush = System.Drawing.Brush;
using DrawingBrushes = System.Drawing.Brushes;
using DrawingPen = System.Drawing.Pen;
using DrawingPoint = System.Drawing.Point;
using DrawingPointF = System.Drawing.PointF;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingRectangleF = System.Drawing.RectangleF;

namespace ShadowBoardDesigner;

public partial class MainWindow
{
  private sealed partial class cp
  {
    internal void OnAcceptClick(object a, System.Windows.RoutedEventArgs b)
    {
      int columnCount;
      int rowCount;
      double gapXMm;
      double gapYMm;
      // All four fields must parse before anything changes. Parsing uses the current culture's
      // number format.
      if (!int.TryParse(columns.Text, out columnCount) || !int.TryParse(rows.Text, out rowCount) || !double.TryParse(gapX.Text, out gapXMm) || !double.TryParse(gapY.Text, out gapYMm))
      {
        error.Text = "Gib ganze Zahlen für die Anzahl und Zahlen in Millimetern für den Abstand ein.";
        return;
      }

      try
      {
        // Set before the call so the dialog knows work is in progress while the grid is built. The
        // button is disabled to block a second click.
        packing = true;
        accept.IsEnabled = false;
        var created = model.DuplicateLayoutGrid(selection, columnCount, rowCount, gapXMm, gapYMm);
        // Nothing fitted, so the dialog stays open with a message. The finally block re-enables
        // the button.
        if (created.Count == 0)
        {
          error.Text = "Mit diesen Abständen passt keine weitere Kopie auf die freie Boardfläche.";
          return;
        }

        dkd.ClearanceOverlay.ShowPlacement(board, created, true);
        // Cleared before DialogResult so closing the dialog is not blocked by the busy flag.
        packing = false;
        dialog.DialogResult = true;
      }
      catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or COMException)
      {
        error.Text = ex.Message;
      }
      finally
      {
        packing = false;
        accept.IsEnabled = true;
      }
    }

    internal void OnLoaded(object a, System.Windows.RoutedEventArgs b)
    {
      // Focuses the columns box, or the X gap box when there is no columns field.
      var first = columns ?? gapX;
      first.Focus();
      first.SelectAll();
    }

    /// <summary>
    /// Adds a label bound to its text box, so the access key focuses the box. The box is returned
    /// so the caller can read it.
    /// </summary>
    internal System.Windows.Controls.TextBox AddField(string label, string value)
    {
      var box = new System.Windows.Controls.TextBox
      {
        Text = value,
        Margin = new System.Windows.Thickness(0, 0, 0, 5)
      };
      panel.Children.Add(new System.Windows.Controls.Label
      {
        Content = label,
        Target = box
      });
      panel.Children.Add(box);
      return box;
    }
  }

  private sealed partial class cp
  {
    public System.Windows.Controls.TextBox columns;
    public System.Windows.Controls.TextBox rows;
    public System.Windows.Controls.TextBox gapX;
    public System.Windows.Controls.TextBox gapY;
    public System.Windows.Controls.TextBlock error;
    public bool packing;
    public System.Windows.Controls.Button accept;
    public ShadowBoardDesigner.ViewModels.MainWindowViewModel model;
    public ShadowBoardDesigner.ViewModels.ObjectViewModel[] selection;
    public MainWindow dkd;
    public ShadowBoardDesigner.ViewModels.BoardViewModel board;
    public System.Windows.Window dialog;
    public System.Windows.Controls.StackPanel panel;
  }

  private sealed class LayerArrangementScope
  {
    public System.Collections.Generic.Dictionary<ShadowBoardDesigner.ViewModels.ObjectViewModel, System.Windows.Rect> trial;
    public System.Collections.Generic.IReadOnlySet<ShadowBoardDesigner.ViewModels.ObjectViewModel> bottom;
    public double scale;
    public ShadowBoardDesigner.ViewModels.ObjectViewModel[][] lower;
    public System.Windows.Rect area;
    public System.Windows.Media.Geometry material;
    public System.Collections.Generic.IReadOnlyDictionary<ShadowBoardDesigner.ViewModels.ObjectViewModel, double> angles;
    public System.Collections.Generic.HashSet<ShadowBoardDesigner.ViewModels.ObjectViewModel> upperItems;
    public ShadowBoardDesigner.ViewModels.ObjectViewModel[][] upper;
    public System.Windows.Rect[] upperBounds;
    public System.Func<ShadowBoardDesigner.ViewModels.ObjectViewModel, bool> notBottomFilter;
    public System.Func<ShadowBoardDesigner.ViewModels.ObjectViewModel, double> leftSelector;
    public System.Func<ShadowBoardDesigner.ViewModels.ObjectViewModel, bool> notUpperFilter;
    public System.Func<int, System.Windows.Rect> upperBoundsSelector;

    internal System.Windows.Rect TrialBounds(ShadowBoardDesigner.ViewModels.ObjectViewModel item)
    {
      // A trial position overrides the object's current display rectangle. Objects that have not
      // been moved yet keep where they are.
      return System.Collections.Generic.CollectionExtensions.GetValueOrDefault<ShadowBoardDesigner.ViewModels.ObjectViewModel, System.Windows.Rect>(trial, item, new System.Windows.Rect(item.DisplayX, item.DisplayY, item.DisplayWidth, item.DisplayHeight));
    }

    /// <summary>
    /// The filter delegate is created once on first use and reused for later calls.
    /// </summary>
    internal bool HasItemOutsideBottom(ShadowBoardDesigner.ViewModels.ObjectViewModel[] group) => System.Linq.Enumerable.Any<ShadowBoardDesigner.ViewModels.ObjectViewModel>(group, notBottomFilter ?? (notBottomFilter = new System.Func<ShadowBoardDesigner.ViewModels.ObjectViewModel, bool>(IsNotBottom)));

    internal bool IsNotBottom(ShadowBoardDesigner.ViewModels.ObjectViewModel item) => !this.bottom.Contains(item);

    internal MainWindow.PreparedChoice PrepareChoice(MainWindow.IntelligentChoice choice) => MainWindow.Prepare(choice, this.scale);

    internal double GroupLeft(int i) => System.Linq.Enumerable.Min<ShadowBoardDesigner.ViewModels.ObjectViewModel>(this.lower[i], leftSelector ?? (leftSelector = new System.Func<ShadowBoardDesigner.ViewModels.ObjectViewModel, double>(TrialLeft)));

    internal double TrialLeft(ShadowBoardDesigner.ViewModels.ObjectViewModel item) => TrialBounds(item).Left;

    /// <summary>
    /// Only items outside the bottom set that are not finger recesses, through cuts or edge
    /// recesses may be moved on the upper layer.
    /// </summary>
    internal bool IsMovableUpperItem(ShadowBoardDesigner.ViewModels.ObjectViewModel item) => !this.bottom.Contains(item) && !item.IsFingerRecess && !item.IsThroughCut && !item.IsEdgeRecess;

    internal double AngleOf(ShadowBoardDesigner.ViewModels.ObjectViewModel item) => System.Collections.Generic.CollectionExtensions.GetValueOrDefault<ShadowBoardDesigner.ViewModels.ObjectViewModel, double>(this.angles, item, item.Rotation);

    /// <summary>
    /// The frame clearance shrinks by 0.15 mm, is never negative, and is then scaled to display
    /// units. For example, a 2 mm frame at scale 4 gives 1.85 × 4 = 7.4. Objects that ignore
    /// conflicts get zero.
    /// </summary>
    internal double GapOf(ShadowBoardDesigner.ViewModels.ObjectViewModel item) => item.IgnoreObjectConflicts ? 0.0 : Math.Max(0.0, ShadowBoardDesigner.Services.BoardClearanceCheck.ObjectFrameMm(item) - 0.15) * this.scale;

    internal bool HasItemOutsideUpper(ShadowBoardDesigner.ViewModels.ObjectViewModel[] group) => System.Linq.Enumerable.Any<ShadowBoardDesigner.ViewModels.ObjectViewModel>(group, notUpperFilter ?? (notUpperFilter = new System.Func<ShadowBoardDesigner.ViewModels.ObjectViewModel, bool>(IsNotUpper)));

    internal bool IsNotUpper(ShadowBoardDesigner.ViewModels.ObjectViewModel item) => !this.upperItems.Contains(item);

    internal MainWindow.PreparedChoice PrepareUpperChoice(MainWindow.IntelligentChoice choice) => MainWindow.Prepare(choice, this.scale);

    internal bool IsOutsideUpper(ShadowBoardDesigner.ViewModels.ObjectViewModel item) => !this.upperItems.Contains(item);

    internal System.Windows.Media.Geometry ClearanceGeometry(ShadowBoardDesigner.ViewModels.ObjectViewModel item)
    {
      System.Windows.Media.Geometry geometry = this.PlacedGeometry(item);
      // Uses the same gap formula as GapOf. With a zero gap the placed geometry is returned
      // unexpanded.
      double gap = item.IgnoreObjectConflicts ? 0.0 : Math.Max(0.0, ShadowBoardDesigner.Services.BoardClearanceCheck.ObjectFrameMm(item) - 0.15) * this.scale;
      return gap <= 0.0 ? geometry : ShadowBoardDesigner.Services.BoardClearanceCheck.Expand(geometry, gap, this.scale);
    }

    internal ShadowBoardDesigner.Services.IntelligentBoardArrangement.Block CreateBlock(MainWindow.PreparedChoice model, int index)
    {
      // A block spans the union of its group's trial bounds. It counts as circular only when every
      // member has a positive circle diameter. Aggregate throws on an empty group.
      return new ShadowBoardDesigner.Services.IntelligentBoardArrangement.Block(System.Linq.Enumerable.Aggregate<System.Windows.Rect>(System.Linq.Enumerable.Select<ShadowBoardDesigner.ViewModels.ObjectViewModel, System.Windows.Rect>(this.upper[index], new System.Func<ShadowBoardDesigner.ViewModels.ObjectViewModel, System.Windows.Rect>(this.TrialBounds)), System.Windows.Rect.Union), System.Linq.Enumerable.All<ShadowBoardDesigner.ViewModels.ObjectViewModel>(this.upper[index], item => item.CircleDiameterMm() > 0.0), new ShadowBoardDesigner.Services.IntelligentBoardArrangement.Variant[] { model.Model });
    }

    /// <summary>
    /// Aggregate without a seed throws on an empty group, so callers must pass at least one item.
    /// </summary>
    internal System.Windows.Rect GroupBounds(ShadowBoardDesigner.ViewModels.ObjectViewModel[] group) => System.Linq.Enumerable.Aggregate<System.Windows.Rect>(System.Linq.Enumerable.Select<ShadowBoardDesigner.ViewModels.ObjectViewModel, System.Windows.Rect>(group, new System.Func<ShadowBoardDesigner.ViewModels.ObjectViewModel, System.Windows.Rect>(this.TrialBounds)), System.Windows.Rect.Union);

    internal System.Windows.Rect UpperBoundsAt(int index) => this.upperBounds[index];

    internal double UpperAngleOf(ShadowBoardDesigner.ViewModels.ObjectViewModel item) => System.Collections.Generic.CollectionExtensions.GetValueOrDefault<ShadowBoardDesigner.ViewModels.ObjectViewModel, double>(this.angles, item, item.Rotation);

    internal double PoseAngleOf(ShadowBoardDesigner.ViewModels.ObjectViewModel item) => System.Collections.Generic.CollectionExtensions.GetValueOrDefault<ShadowBoardDesigner.ViewModels.ObjectViewModel, double>(this.angles, item, item.Rotation);

    internal double FrameGapOf(ShadowBoardDesigner.ViewModels.ObjectViewModel item) => item.IgnoreObjectConflicts ? 0.0 : Math.Max(0.0, ShadowBoardDesigner.Services.BoardClearanceCheck.ObjectFrameMm(item) - 0.15) * this.scale;

    internal System.Windows.Media.Geometry PlacedGeometry(ShadowBoardDesigner.ViewModels.ObjectViewModel item)
    {
      System.Windows.Media.GeometryGroup rotated = item.CreateRotatedGeometry(System.Collections.Generic.CollectionExtensions.GetValueOrDefault<ShadowBoardDesigner.ViewModels.ObjectViewModel, double>(this.angles, item, item.Rotation));
      // Moves the rotated outline so its bounding box starts at the trial top-left. The trial
      // rectangle is treated as the outer bounds of the rotated shape.
      Vector shift = TrialBounds(item).TopLeft - rotated.Bounds.TopLeft;
      System.Windows.Media.Geometry geometry = ShadowBoardDesigner.Services.BoardRecessProfile.Transform(rotated, new Matrix(1, 0, 0, 1, shift.X, shift.Y));
      // Frozen so the returned geometry cannot be modified afterwards.
      geometry.Freeze();
      return geometry;
    }

    internal MainWindow.IntelligentChoice CreateChoice(ShadowBoardDesigner.ViewModels.ObjectViewModel[] group)
    {
      (ShadowBoardDesigner.ViewModels.ObjectViewModel Item, System.Windows.Point TopLeftOffset, double Angle, System.Windows.Rect Bounds)[] poses = System.Linq.Enumerable.ToArray<System.ValueTuple<ShadowBoardDesigner.ViewModels.ObjectViewModel, System.Windows.Point, double, System.Windows.Rect>>(System.Linq.Enumerable.Select<ShadowBoardDesigner.ViewModels.ObjectViewModel, System.ValueTuple<ShadowBoardDesigner.ViewModels.ObjectViewModel, System.Windows.Point, double, System.Windows.Rect>>(group, (item => {
          double angle = System.Collections.Generic.CollectionExtensions.GetValueOrDefault<ShadowBoardDesigner.ViewModels.ObjectViewModel, double>(angles, item, item.Rotation);
          Rect bounds = item.BoundsAtRotation(angle);
          // Stores the offset from the rotated shape's own bounds origin to its trial top-left, so
          // the group can be moved later by one vector.
          System.Windows.Point offset = TrialBounds(item).TopLeft - (Vector)bounds.TopLeft;
          return new System.ValueTuple<ShadowBoardDesigner.ViewModels.ObjectViewModel, System.Windows.Point, double, System.Windows.Rect>(item, offset, angle, bounds);
        })));
      // Two items are linked when they share a touch group or a cut group id. A null id never
      // links anything, and every item with an id is linked to itself.
      bool[,] touchGroups = new bool[group.Length, group.Length];
      for (int y = 0; y < group.Length; y++)
        for (int i = 0; i < group.Length; i++)
          touchGroups[y, i] = group[y].TouchGroup is Guid g && group[i].TouchGroup == g
              || group[y].CutGroup is Guid c && group[i].CutGroup == c;
      // Third array is the conflict gap (same formula as GapOf). Fourth is a per-item value of the
      // larger of 10 mm and 5 mm plus the frame width, scaled. For example, a 2 mm frame gives
      // max(10, 7) = 10 mm.
      return new IntelligentChoice(poses, System.Linq.Enumerable.ToArray<System.Windows.Media.Geometry>(System.Linq.Enumerable.Select<ShadowBoardDesigner.ViewModels.ObjectViewModel, System.Windows.Media.Geometry>(group, new System.Func<ShadowBoardDesigner.ViewModels.ObjectViewModel, System.Windows.Media.Geometry>(this.PlacedGeometry))), System.Linq.Enumerable.ToArray<double>(System.Linq.Enumerable.Select<ShadowBoardDesigner.ViewModels.ObjectViewModel, double>(group, item => item.IgnoreObjectConflicts ? 0.0 : Math.Max(0.0, ShadowBoardDesigner.Services.BoardClearanceCheck.ObjectFrameMm(item) - 0.15) * scale)), System.Linq.Enumerable.ToArray<double>(System.Linq.Enumerable.Select<ShadowBoardDesigner.ViewModels.ObjectViewModel, double>(group, item => Math.Max(10, 5 + ShadowBoardDesigner.Services.BoardClearanceCheck.ObjectFrameMm(item)) * scale)), touchGroups);
    }

    internal void ApplyTrial(MainWindow.IntelligentChoice choice, MainWindow.PreparedChoice model, System.Windows.Point point)
    {
      // A pose's final position is its rotated bounds, shifted by its own offset plus the prepared
      // shift and the chosen point.
      Vector right = model.Shift + (Vector)point;
      foreach ((ShadowBoardDesigner.ViewModels.ObjectViewModel Item, System.Windows.Point TopLeftOffset, double Angle, System.Windows.Rect Bounds) pose in choice.Poses)
      {
        Rect rect = pose.Item4;
        rect.Offset((Vector)pose.Item2 + right);
        trial[pose.Item1] = rect;
      }
    }
  }

  private sealed class ClearanceTest
  {
    public System.Windows.Media.Matrix move;
    public MainWindow.LayerArrangementScope scope;

    internal bool IsOutsideMaterial(ShadowBoardDesigner.Services.IntelligentBoardArrangement.Shape shape)
    {
      System.Windows.Media.Geometry geometry = ShadowBoardDesigner.Services.BoardRecessProfile.Transform(shape.Clearance, this.move);
      // A shape fails if its moved clearance bounds leave the area or its outline is not fully
      // inside the material, tested with a 0.005 absolute tolerance.
      return !this.scope.area.Contains(geometry.Bounds) || !this.scope.material.FillContains(geometry, 0.005, System.Windows.Media.ToleranceType.Absolute);
    }
  }

  private sealed class UpperLabelCheck
  {
    public ShadowBoardDesigner.ViewModels.ObjectViewModel item;
    public MainWindow.LayerArrangementScope scope;
    public System.Func<ShadowBoardDesigner.ViewModels.ObjectViewModel, bool> otherFilter;

    internal bool OverlapsLabel(ShadowBoardDesigner.ViewModels.BoardLabelViewModel label)
    {
      // Label overlap is tested on axis-aligned rectangles only, not on outlines.
      return scope.TrialBounds(item).IntersectsWith(new System.Windows.Rect(label.Left, label.Top, label.Width, label.Height));
    }

    /// <summary>
    /// Counts as another lower item if it is not this item, not on the upper layer and not a finger
    /// recess.
    /// </summary>
    internal bool IsOtherLowerItem(ShadowBoardDesigner.ViewModels.ObjectViewModel other) => other != item && !this.scope.upperItems.Contains(other) && !other.IsFingerRecess;
  }

  private sealed class LowerLabelCheck
  {
    public ShadowBoardDesigner.ViewModels.ObjectViewModel item;
    public MainWindow.LayerArrangementScope scope;

    internal bool OverlapsLabel(ShadowBoardDesigner.ViewModels.BoardLabelViewModel label)
    {
      return scope.TrialBounds(item).IntersectsWith(new System.Windows.Rect(label.Left, label.Top, label.Width, label.Height));
    }
  }

  private sealed class ArrangeDialogState
  {
    public System.Windows.Controls.TextBlock summary;
    public System.Windows.Controls.TextBox columns, gapX, gapY;
    public ShadowBoardDesigner.ViewModels.ObjectViewModel[][] groups;
    public bool busy;
    public System.Windows.Controls.TextBlock error;
    public System.Windows.Controls.Button accept;
    public ShadowBoardDesigner.ViewModels.MainWindowViewModel model;
    public MainWindow owner;
    public ShadowBoardDesigner.ViewModels.BoardViewModel board;
    public System.Windows.Window dialog;
    public System.Windows.Controls.StackPanel panel;

    internal void UpdateSummary()
    {
      int columns;
      // The summary is shown only for 1 to groups.Length columns. The row count rounds up, so 7
      // groups in 3 columns gives 3 rows.
      this.summary.Text = int.TryParse(this.columns.Text, out columns) && columns > 0 && columns <= this.groups.Length ? $"{this.groups.Length} vorhandene Positionen · {Math.Ceiling((double)this.groups.Length / columns)} Reihe(n) · {columns} Spalte(n) · bisheriger Mittelpunkt bleibt erhalten." : "Gib eine Spaltenzahl zwischen 1 und der Anzahl der Objektgruppen ein.";
    }

    internal void OnColumnsChanged(object a, System.Windows.Controls.TextChangedEventArgs b) => UpdateSummary();

    /// <summary>
    /// The window cannot close while an arrangement is running.
    /// </summary>
    internal void OnClosing(object a, System.ComponentModel.CancelEventArgs args) => args.Cancel = busy;

    /// <summary>
    /// Async void event handler. Exceptions outside the filtered types go unobserved by the caller.
    /// </summary>
    internal async void OnAcceptClick(object a, System.Windows.RoutedEventArgs b)
    {
      if (!int.TryParse(columns.Text, out int columnCount) || !double.TryParse(gapX.Text, out double gapXMm) || !double.TryParse(gapY.Text, out double gapYMm))
      {
        error.Text = "Gib eine ganze Spaltenzahl und gültige Abstände in Millimetern ein.";
        return;
      }
      // Set before awaiting so the window cannot close and the button cannot trigger a second
      // arrangement while the work is running.
      busy = true;
      accept.IsEnabled = false;
      error.Text = "Auswahl mit der gewählten Spaltenzahl an ihrer bisherigen Lage anordnen …";
      try
      {
        IReadOnlyList<ObjectViewModel> placed = await model.ArrangeExistingLayout(groups, columnCount, gapXMm, gapYMm);
        owner.ClearanceOverlay.ShowPlacement(board, placed, true);
        // Cleared before DialogResult, because setting it closes the window and OnClosing would
        // otherwise cancel the close.
        busy = false;
        dialog.DialogResult = true;
      }
      catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or COMException)
      {
        error.Text = ex.Message;
      }
      finally
      {
        busy = false;
        accept.IsEnabled = true;
      }
    }

    internal void OnLoaded(object a, System.Windows.RoutedEventArgs b)
    {
      columns.Focus();
      columns.SelectAll();
    }

    internal System.Windows.Controls.TextBox AddField(string label, string value)
    {
      var box = new System.Windows.Controls.TextBox
      {
        Text = value,
        Margin = new System.Windows.Thickness(0, 0, 0, 5)
      };
      panel.Children.Add(new System.Windows.Controls.Label
      {
        Content = label,
        Target = box
      });
      panel.Children.Add(box);
      return box;
    }
  }

  private sealed class RecessPlanState
  {
    public double scale;
    public ShadowBoardDesigner.Services.AutomaticRecessPlanner.Input input;
    public ShadowBoardDesigner.ViewModels.BoardViewModel board;

    internal ShadowBoardDesigner.Services.AutomaticRecessPlanner.Source CreateSource(System.ValueTuple<ShadowBoardDesigner.ViewModels.ObjectViewModel, double, double, double, double, double, System.Windows.Media.Geometry, System.ValueTuple<int[]>> start)
    {
      ShadowBoardDesigner.ViewModels.ObjectViewModel item = start.Item1;
      // Clones and freezes the outline so the planner works on a snapshot that later edits to
      // Kontur cannot change.
      System.Windows.Media.Geometry geometry = item.Kontur.CloneCurrentValue();
      geometry.Freeze();
      // The spine array is copied so the planner's figure does not share it with the live object.
      ShadowBoardDesigner.Services.ParametricFigureDefinition figure = item.Figure is null ? null : item.Figure with { Spine = item.Figure.Spine?.ToArray() };
      // Positions are converted from display units to millimetres by dividing by scale. Polygons
      // are copied with their effective depth already applied.
      return new AutomaticRecessPlanner.Source(item.Name, geometry, item.X / scale, item.Y / scale, item.BreiteMm, item.HoeheMm, item.Rotation, System.Linq.Enumerable.ToArray<ShadowBoardDesigner.Services.ObjectPolygon>(System.Linq.Enumerable.Select<ShadowBoardDesigner.Services.ObjectPolygon, ShadowBoardDesigner.Services.ObjectPolygon>(item.Polygone, new System.Func<ShadowBoardDesigner.Services.ObjectPolygon, ShadowBoardDesigner.Services.ObjectPolygon>(polygon => item.WithEffectiveDepth(polygon).Copy()))), figure, item.IsFingerRecess);
    }

    internal ShadowBoardDesigner.Services.AutomaticRecessPlanner.Result Plan() => ShadowBoardDesigner.Services.AutomaticRecessPlanner.Plan(input);

    /// <summary>
    /// Treats the recess plan as stale if the object left the board or any captured value differs
    /// from the start snapshot: X, Y, Rotation, BreiteMm, HoeheMm, the Kontur instance (by
    /// reference), or the per-polygon effective depths.
    /// </summary>
    internal bool HasChanged(System.ValueTuple<ShadowBoardDesigner.ViewModels.ObjectViewModel, double, double, double, double, double, System.Windows.Media.Geometry, System.ValueTuple<int[]>> start) => !board.Objekte.Contains(start.Item1) || start.Item2 != start.Item1.X || start.Item3 != start.Item1.Y || start.Item4 != start.Item1.Rotation || start.Item5 != start.Item1.BreiteMm || start.Item6 != start.Item1.HoeheMm || !object.ReferenceEquals(start.Item7, start.Item1.Kontur) || !start.Rest.Item1.SequenceEqual<int>(start.Item1.Polygone.Select<ShadowBoardDesigner.Services.ObjectPolygon, int>(polygon => start.Item1.WithEffectiveDepth(polygon).DepthMm));
  }

  private sealed class PolygonCopy
  {
    public ShadowBoardDesigner.ViewModels.ObjectViewModel item;

    internal ShadowBoardDesigner.Services.ObjectPolygon CopyPolygon(ShadowBoardDesigner.Services.ObjectPolygon polygon) => item.WithEffectiveDepth(polygon).Copy();
  }

  private sealed class LayoutApplyState
  {
    public ShadowBoardDesigner.ViewModels.BoardViewModel board;
    public bool layoutApplied;
    public MainWindow owner;
    public ShadowBoardDesigner.ViewModels.MainWindowViewModel model;

    internal bool HasChanged((ShadowBoardDesigner.ViewModels.ObjectViewModel item, double X, double Y, double Rotation, double Width, double Height, System.Windows.Media.Geometry Kontur) start)
    {
      // Same staleness test as the recess snapshot, but it compares preview width and height
      // (VorschauBreite/VorschauHoehe) and never looks at polygon depths.
      return !board.Objekte.Contains(start.item) || start.X != start.item.X || start.Y != start.item.Y || start.Rotation != start.item.Rotation || start.Width != start.item.VorschauBreite || start.Height != start.item.VorschauHoehe || !object.ReferenceEquals(start.Kontur, start.item.Kontur);
    }
  }

  private sealed partial class dz
  {
    public System.Collections.Generic.HashSet<ShadowBoardDesigner.ViewModels.ObjectViewModel> conflicts;
    public double scale;
    public System.Collections.Generic.HashSet<ShadowBoardDesigner.ViewModels.ObjectViewModel> members;
    public MainWindow.IntelligentChoice[][] choices;
    public System.Windows.Rect[] originals;
    public bool[] circles;
    public System.ValueTuple<System.Windows.Media.Geometry, double>[] fixedShapes;
    public System.Windows.Rect[] labelBounds;
    public System.Windows.Rect area;
    public System.Windows.Media.Geometry material;
    public bool preferOriginal;
    public System.Collections.Generic.Dictionary<int, ShadowBoardDesigner.Services.IntelligentBoardArrangement.Position> positions;
    public System.ValueTuple<MainWindow.PreparedChoice[][], ShadowBoardDesigner.Services.IntelligentBoardArrangement.Result> calculated;
    public System.ValueTuple<ShadowBoardDesigner.ViewModels.ObjectViewModel, System.Windows.Point, double, System.Windows.Rect>[] planned;
    public MainWindow.LayoutApplyState dnz;
    public System.Func<ShadowBoardDesigner.ViewModels.ObjectViewModel, double> doa;
    public System.Func<ShadowBoardDesigner.ViewModels.ObjectViewModel, double> dob;
    public System.Func<MainWindow.IntelligentChoice, MainWindow.PreparedChoice> doc;
    public System.Func<MainWindow.IntelligentChoice[], MainWindow.PreparedChoice[]> dod;
    public System.Func<MainWindow.PreparedChoice[], int, ShadowBoardDesigner.Services.IntelligentBoardArrangement.Block> doe;
    public System.Func<System.ValueTuple<System.Windows.Media.Geometry, double>, System.Windows.Media.Geometry> dof;
  }
}
