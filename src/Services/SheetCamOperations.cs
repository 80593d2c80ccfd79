using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Übersetzt vorhandene SheetCam-Bearbeitungsvorgaben auf die pro Brettdicke
/// erkannten Plan-Layer.
/// </summary>
internal sealed class SheetCamOperations {
    private readonly SheetCamTemplate _template;

    internal const double ThroughFloorMm = 0.05;
    internal IReadOnlyList<Step> BaseSteps { get; }
    internal List<Step> Steps { get; } = new();
    internal List<SheetCamDrawing.Group> Extras { get; } = new();

    internal SheetCamOperations(SheetCamTemplate template, SheetCamDrawing drawing, StoredBoard board) {
        _template = template;
        var lines = drawing.Groups.Where(group => DxfLayerRules.IsLineLayer(group.SourceLayer)).ToArray();
        var usedLines = new HashSet<SheetCamDrawing.Group>();
        var recipes = template.Operations.Where(operation =>
            operation.Values.GetValueOrDefault("Enabled") == "1" ||
            operation.Layer == board.Height.ToString("00", CultureInfo.InvariantCulture) + "_MM_UR" ||
            operation.Layer == board.Height.ToString("00", CultureInfo.InvariantCulture) + "_MM_DB").ToArray();
        void AddRecipe(SheetCamDrawing.Group group, SheetCamTemplate.Operation recipe) {
            var values = new Dictionary<string, string>(recipe.Values) { ["Layer"] = group.Layer };
            if (values["Type"] == "ZigzagPocketOperation") values["Fill angle"] = Format(group.Angle);
            Add(group, values);
        }
        for(int recipeIndex = 0; recipeIndex < recipes.Length; recipeIndex++) {
            var recipe = recipes[recipeIndex];
            string operationType = recipe.Values.GetValueOrDefault("Type", "");
            bool pocket = operationType is "PocketOperation" or "ZigzagPocketOperation";
            SheetCamTemplate.Operation? cleanupRecipe = null;
            // A finishing contour directly after a pocket, with the same tool, layer and depth and
            // no allowance, is taken as that pocket's cleanup. It is consumed here so it follows
            // each pocket group instead of running as its own recipe.
            if (pocket && recipeIndex + 1 < recipes.Length) {
                var next = recipes[recipeIndex + 1];
                if (next.Values.GetValueOrDefault("Type", "") == "ContourOperation" &&
                    next.Tool == recipe.Tool && next.Layer.Equals(recipe.Layer, StringComparison.OrdinalIgnoreCase) &&
                    Math.Abs(next.Depth - recipe.Depth) <= 0.001 &&
                    Math.Abs(next.Number("Finish allowance")) <= 0.001) {
                    cleanupRecipe = next;
                    recipeIndex++;
                }
            }
            var pockets = drawing.Groups.Where(group => group.SourceLayer.Equals(recipe.Layer, StringComparison.OrdinalIgnoreCase));
            foreach(var group in pockets) {
                // A T16 pocket that leaves a finish allowance must have that cleanup contour.
                // Otherwise the allowance would be left in the material.
                if(pocket && recipe.Tool == 16 && recipe.Number("Finish allowance") > 0.001 && cleanupRecipe is null)
                    throw new InvalidDataException($"Für {recipe.Layer} bei {recipe.Depth:0.###} mm fehlt unmittelbar nach der Tasche die passende T16-Innenkontur ohne Aufmaß in der SheetCam-Vorlage.");
                if(pocket) {
                    var matchingLines = lines.Where(line =>
                        !usedLines.Contains(line) && line.IsRecess == group.IsRecess &&
                        Math.Abs(line.Depth + 1 - recipe.Depth) <= 0.001 && InsideLine(line, group)).ToArray();
                    foreach(var line in matchingLines) {
                        var lineTemplate = template.Operations.FirstOrDefault(operation =>
                            operation.Tool == (line.IsRecess ? 6 : 16) &&
                            operation.Values.GetValueOrDefault("Type") == "ContourOperation") ??
                            throw new InvalidDataException($"Keine Konturvorgabe für T{(line.IsRecess ? 6 : 16)} vorhanden.");
                        // Lines are added before their pocket, so the chip breaker is cut before
                        // the pocket clears around it.
                        Add(line, LineValues(lineTemplate.Values, line.IsRecess ? 6 : 16, line.Depth));
                        usedLines.Add(line);
                    }
                }
                AddRecipe(group, recipe);
                if (cleanupRecipe is not null) AddRecipe(group, cleanupRecipe);
            }
        }
        // Every chip-breaker line must end up with a pocket. An unmatched line is an error and is
        // never dropped.
        if (lines.Any(line => !usedLines.Contains(line)))
            throw new InvalidDataException("Eine Spanbrechlinie konnte keiner passenden Taschenbearbeitung zugeordnet werden: " +
                string.Join(", ", lines.Where(line => !usedLines.Contains(line)).Select(line => line.SourceLayer).Distinct()));
        foreach(var group in drawing.Groups) {
            var operations = Steps.Where(step => ReferenceEquals(step.Group, group)).ToArray();
            if (operations.Length == 0)
                throw new InvalidDataException("Für den Layer " + group.SourceLayer + " fehlt eine freigegebene SheetCam-Bearbeitungsvorgabe.");
            // The deepest step of a pocket group must reach the group's depth, within 0.001 mm.
            if (group.IsPocket && operations.Max(step => step.Depth) < group.Depth - 0.001)
                throw new InvalidDataException("Die SheetCam-Vorlage erreicht für " + group.SourceLayer + " nicht die gewünschte Endtiefe.");
        }
        ArrangeDepthPasses(board.Height);
        BaseSteps = Steps.ToArray();
        ValidateTools();
    }

    internal sealed record Step(SheetCamDrawing.Group Group, Dictionary<string, string> Values) {
        internal string Name => Values["Name"];
        internal double Depth => double.Parse(Values["Cut depth"], CultureInfo.InvariantCulture);
        internal bool Pocket => Values["Type"] is "PocketOperation" or "ZigzagPocketOperation";
    }

    internal sealed record Section(Point Start, Point End, double Depth, bool ResumedAfterClearance = false, double? PreviousDepth = null);

    /// <summary>
    /// Ergänzt ausschließlich örtliche Vorfräsungen, aber weder Materialaufmaß
    /// noch Profilbahnen.
    /// </summary>
    internal void AddReliefProcesses(string firstNc) {
        if (!BaseSteps.Any(step => step.Pocket && step.Group.IsPocket &&
                SheetCamDrawing.NeedsRelief(step.Group.Depth) && step.Depth >= step.Group.Depth - 0.001)) return;
        double clearance;
        var clearanceText = _template.Sections
            .Select(section => section.Values.GetValueOrDefault("Clearance"))
            .FirstOrDefault(value => value is not null);
        if (!double.TryParse(clearanceText?.ToString(), CultureInfo.InvariantCulture, out clearance) ||
            !double.IsFinite(clearance) || clearance <= 0)
            throw new InvalidDataException("Die SheetCam-Vorlage enthält keinen gültigen Sicherheitsabstand für die Ansatz-Vorfräsung.");
        var sections = ReadSections(firstNc, BaseSteps, clearance);
        var addedBands = new HashSet<string>(StringComparer.Ordinal);
        // Steps is rebuilt from BaseSteps so that each pre-clear step comes directly before the
        // pocket pass it belongs to, and step numbers follow that new order.
        Steps.Clear();
        foreach(var step in BaseSteps) {
            var group = step.Group;
            if (step.Pocket && group.IsPocket && SheetCamDrawing.NeedsRelief(group.Depth) && step.Depth >= group.Depth - 0.001 &&
                sections.TryGetValue(step.Name.Split(' ', 2)[0], out var opRuns)) {
                // Only runs that resumed at the same depth as the run before them get a pre-clear
                // band. A resumed run at a new depth is skipped.
                foreach(var run in opRuns.Where(run => run.ResumedAfterClearance && run.PreviousDepth.HasValue && Math.Abs(run.PreviousDepth.Value - run.Depth) <= 0.001)) {
                    foreach(var contact in new[] { run.Start, run.End }) {
                        // Offset of the contact point across the pocket fill direction,
                        // perpendicular to the fill angle.
                        double offset = -contact.X * Math.Sin(group.Angle) + contact.Y * Math.Cos(group.Angle);
                        var bands = SheetCamDrawing.PreclearBand(group, contact);
                        if (bands.Count == 0)
                            throw new InvalidDataException($"Eine Ansatz-Vorfräsung für {group.SourceLayer} bei X={Format(contact.X)}, Y={Format(contact.Y)} ergibt keine bearbeitbare Fläche.");
                        var bounds = bands.Select(band => new ClosedPolyline(band.Vertices).Geometry().Bounds).Aggregate(Rect.Union);
                        // The key is the band position across the fill angle plus its rounded
                        // bounds, so a contact point seen again in another run adds its pre-clear
                        // only once.
                        string key = group.Layer + ":" + string.Join(":", new[] { offset, bounds.Left, bounds.Top, bounds.Right, bounds.Bottom }
                            .Select(value => Format(Math.Round(value, 2))));
                        if (!addedBands.Add(key)) continue;
                        var preclear = Extra(group, "VOR", bands);
                        int tool = group.IsRecess ? 6 : 16;
                        var pocketTemplate = _template.Operations.FirstOrDefault(operation =>
                            operation.Tool == tool && operation.Values.GetValueOrDefault("Type") == "ZigzagPocketOperation") ??
                            throw new InvalidDataException($"Keine Taschenvorgabe für T{tool} vorhanden.");
                        var values = new Dictionary<string, string>(pocketTemplate.Values) {
                            ["Cut depth"] = Format(group.Depth - 5), ["Start depth"] = "0", ["Depth per pass"] = Format(group.Depth - 5),
                            ["Finish allowance"] = "0", ["Fill angle"] = Format(group.Angle), ["Layer"] = preclear.Layer,
                            ["Name"] = "Vorfräsung 7 mm"
                        };
                        Add(preclear, values);
                    }
                }
            }
            Add(step.Group, new Dictionary<string, string>(step.Values));
        }
        ValidateTools();
    }

    private SheetCamDrawing.Group Extra(SheetCamDrawing.Group parent, string kind, IReadOnlyList<SheetCamDrawing.Shape> shapes) {
        // The 2048 cap keeps the four-digit suffix of extra layer names unique.
        if (Extras.Count >= 2048) throw new InvalidDataException("Zu viele örtliche Zusatzprozesse für die automatische CAM-Ausgabe.");
        var group = new SheetCamDrawing.Group(parent.Layer + "_" + kind + Extras.Count.ToString("0000", CultureInfo.InvariantCulture), parent.SourceLayer, shapes);
        Extras.Add(group);
        return group;
    }

    private void Add(SheetCamDrawing.Group group, Dictionary<string, string> values) {
        values["Layer"] = group.Layer;
        string description = values.GetValueOrDefault("Name", "Board IT");
        // A name that already carries this layer's prefix has it removed, so that re-adding a step
        // never stacks prefixes.
        if (description.StartsWith(group.Layer + "__", StringComparison.Ordinal)) {
            int descriptionStart = description.IndexOf(' ');
            if (descriptionStart >= 0) description = description[(descriptionStart + 1)..];
        }
        // The name prefix layer__NNNN is unique per step in Steps order. ReadSections and
        // MatchesHeader rely on this prefix.
        values["Name"] = group.Layer + "__" + Steps.Count.ToString("0000", CultureInfo.InvariantCulture) + " " +
            description;
        Steps.Add(new Step(group, values));
    }

    private Dictionary<string, string> LineValues(IReadOnlyDictionary<string, string> recipe, int tool, double depth) {
        var tools = _template.Tool(tool);
        var values = new Dictionary<string, string>(recipe) {
            ["Type"] = "ContourOperation", ["Tool"] = tool.ToString(CultureInfo.InvariantCulture),
            ["Name"] = "Spanbrecher ohne Radiuskorrektur", ["Cut depth"] = Format(depth), ["Start depth"] = "0",
            ["Depth per pass"] = Format(depth), ["Contour method"] = "2", ["Finish allowance"] = "0",
            ["Lead in"] = "0", ["Lead out"] = "0", ["Lead in type"] = "0", ["Lead out type"] = "0", ["Ramp Angle"] = "0", ["Offset open paths"] = "0"
        };
        // Speeds come from the tool entry where it has them, and otherwise stay as in the contour
        // recipe.
        foreach(string key in new[] { "Feed rate", "Plunge rate", "Spindle speed" })
            if (tools.TryGetValue(key, out string? value)) values[key] = value;
        return values;
    }

    private void ValidateTools() {
        foreach(var step in Steps) {
            int tool = int.Parse(step.Values["Tool"], CultureInfo.InvariantCulture);
            // A missing or unreadable flute length fails too, not only one that is too short.
            if (!double.TryParse(_template.Tool(tool).GetValueOrDefault("Flute length"), CultureInfo.InvariantCulture, out double fluteLength) ||
                fluteLength < step.Depth - 0.001)
                throw new InvalidDataException($"T{tool} besitzt laut SheetCam-Vorlage nicht genügend Schneidenlänge für {step.Depth:0.###} mm.");
            foreach(string key in new[] { "Feed rate", "Plunge rate", "Spindle speed", "Depth per pass" })
                if (!double.TryParse(step.Values.GetValueOrDefault(key), CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value) || value <= 0)
                    throw new InvalidDataException($"Ungültige SheetCam-Vorgabe {key} bei T{tool}.");
        }
    }

    internal static Dictionary<string, List<Section>> ReadSections(string nc, IReadOnlyList<Step>? expected = null, double? requiredClearance = null) {
        var result = new Dictionary<string, List<Section>>(StringComparer.Ordinal);
        string? operation = null;
        int motion = 0;
        double x = 0, y = 0, z = 0, deepest = 0;
        Point? start = null, previousEnd = null;
        Point end = default;
        double? previousDepth = null, resumedFromDepth = null;
        bool requireClearance = false, resumed = false;
        void EndSection() {
            if (start is Point startPoint && operation is not null) {
                if (!result.TryGetValue(operation, out var list)) result[operation] = list = new();
                list.Add(new Section(startPoint, end, deepest, resumed, resumedFromDepth));
                previousEnd = end;
                previousDepth = deepest;
            }
            start = null; deepest = 0; resumed = false; resumedFromDepth = null;
        }
        int expectedIndex = 0;
        foreach(string line in File.ReadLines(nc)) {
            var header = Regex.Match(line, @"\(Operation: (.*?)\)");
            if (header.Success) {
                EndSection();
                // Continuity is tracked per operation, so a new header clears the previous end
                // point and the pending clearance lift.
                previousEnd = null; previousDepth = null; requireClearance = false;
                if (expected is not null) {
                    if (expectedIndex >= expected.Count || !MatchesHeader(header.Groups[1].Value, expected[expectedIndex]))
                        throw new InvalidDataException("Die NC-Bearbeitungsfolge entspricht nicht dem vorbereiteten SheetCam-Job.");
                    // With an expected job, sections are keyed by the prepared step name prefix,
                    // not by the header text, so the keys match Step.Name in AddReliefProcesses.
                    operation = expected[expectedIndex++].Name.Split(' ', 2)[0];
                } else operation = header.Groups[1].Value.Split(' ', 2)[0];
            }
            // Comments are removed first so that text in operation headers is not read as G words
            // or coordinates.
            string command = Regex.Replace(line, @"\([^)]*\)", "");
            if (Regex.IsMatch(command, @"\bG(?:20|91)(?![\d.])")) throw new InvalidDataException("Die CAM-Ausgabe verwendet unerwartete Einheiten oder inkrementelle Koordinaten.");
            // Modal motion: the last G0 to G3 on a line stays in force for following lines without
            // a G word.
            foreach(Match m in Regex.Matches(command, @"\bG0?([0123])(?![\d.])")) motion = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var previous = new Point(x, y);
            foreach(Match coordinate in Regex.Matches(command, @"([XYZ])(-?\d+(?:\.\d+)?)")) {
                double value = double.Parse(coordinate.Groups[2].Value, CultureInfo.InvariantCulture);
                switch(coordinate.Groups[1].Value) { case "X": x = value; break; case "Y": y = value; break; case "Z": z = value; break; }
            }
            // A rapid move at or above Z0 closes the current section. Feed moves below zero then
            // open a new one.
            if (motion == 0 && z >= 0) EndSection();
            if (start is null && requiredClearance is double clearance && z >= clearance - 0.001) requireClearance = true;
            if ((motion is 1 or 2 or 3) && z < 0 && Regex.IsMatch(command, @"[XYZ]-?\d")) {
                if (start is null) {
                    // A section counts as resumed only if the tool rose to the safety clearance
                    // since the last section of this operation and re-entered more than 0.01 mm
                    // away from where that section ended.
                    resumed = requireClearance && previousEnd is Point recorded && (previous - recorded).Length > 0.01;
                    resumedFromDepth = resumed ? previousDepth : null;
                    start = previous;
                    requireClearance = false;
                }
                end = new Point(x, y);
                deepest = Math.Max(deepest, -z);
            }
        }
        EndSection();
        if (expected is not null && expectedIndex != expected.Count) throw new InvalidDataException("Die NC-Ausgabe enthält nicht alle vorbereiteten Bearbeitungen.");
        return result;
    }
    private static bool MatchesHeader(string header, Step step) {
        var layer = Regex.Match(header, @", (BI_[A-Za-z0-9_.-]+), T(\d+):");
        // The header depth may use a comma or a dot, and German or English wording.
        var depth = Regex.Match(header, @", (\d+(?:[.,]\d+)?) mm (?:Tief|[Dd]eep)");
        return layer.Success && layer.Groups[1].Value == step.Group.Layer && layer.Groups[2].Value == step.Values["Tool"] &&
            depth.Success && double.TryParse(depth.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture, out double textDepth) &&
            Math.Abs(textDepth - step.Depth) <= 0.001;
    }

    private static string Format(double number) => number.ToString("G17", CultureInfo.InvariantCulture);

    internal static bool IsBoardCut(SheetCamDrawing.Group group, int thickness) =>
        group.SourceLayer.Equals(thickness.ToString("00", CultureInfo.InvariantCulture) + "_MM_DB", StringComparison.OrdinalIgnoreCase) ||
        group.SourceLayer.Equals(thickness.ToString("00", CultureInfo.InvariantCulture) + "_MM_UR", StringComparison.OrdinalIgnoreCase);

    private void ArrangeDepthPasses(int thickness) {
        var operations = Steps.ToArray();
        var targetDepths = operations
            .Where(step => IsBoardCut(step.Group, thickness))
            .GroupBy(step => step.Group)
            .ToDictionary(group => group.Key, group => group.Max(step => step.Depth));
        double Read(Step step, string key) =>
            double.TryParse(step.Values.GetValueOrDefault(key), CultureInfo.InvariantCulture, out double number) ? number : double.NaN;
        var queue = new List<(Step step, int block, int phase, int order)>();
        int block = -1;
        int? activeTool = null;
        foreach(var step in operations) {
            // A new block starts only when the tool differs from the previous step, so the same
            // tool reached again later opens a new block.
            bool previous = int.Parse(step.Values["Tool"], CultureInfo.InvariantCulture) == activeTool;
            int tool = int.Parse(step.Values["Tool"], CultureInfo.InvariantCulture);
            if (!previous) { block++; activeTool = tool; }
            double start = Read(step, "Start depth");
            double target = step.Depth;
            // The deepest step of a board cut is moved to board thickness minus ThroughFloorMm,
            // whatever depth the template gives. For an 19 mm board the final pass ends at 18.95
            // mm.
            if (targetDepths.TryGetValue(step.Group, out double groupTarget) && Math.Abs(target - groupTarget) <= 0.001)
                target = thickness - ThroughFloorMm;
            double perPass = Read(step, "Depth per pass");
            if (!double.IsFinite(start) || !double.IsFinite(target) || !double.IsFinite(perPass) || start < 0 || target <= start || perPass <= 0)
                throw new InvalidDataException("Ungültige Tiefenzustellung für " + step.Group.SourceLayer + ".");
            int phase = IsBoardCut(step.Group, thickness) ? step.Group.SourceLayer.EndsWith("_DB", StringComparison.OrdinalIgnoreCase) ? 0 : 2 : 1;
            // Rounds up to whole passes; the 1e-9 keeps an exact multiple from adding an extra
            // pass. Example: start 0, target 18.95, per pass 6 gives 3.16, so 4 passes ending at
            // 6, 12, 18 and 18.95.
            int passes = (int)Math.Ceiling((target - start) / perPass - 1e-9);
            if (passes < 1 || passes > 128) throw new InvalidDataException("Nicht unterstützte Anzahl Tiefenzustellungen für " + step.Group.SourceLayer + ".");
            for(int pass = 0; pass < passes; pass++) {
                double passStart = start + pass * perPass;
                double passEnd = Math.Min(target, start + (pass + 1) * perPass);
                var values = new Dictionary<string, string>(step.Values) {
                    ["Start depth"] = Format(passStart), ["Cut depth"] = Format(passEnd), ["Depth per pass"] = Format(passEnd - passStart)
                };
                queue.Add((new Step(step.Group, values), block, phase, queue.Count));
            }
        }
        Steps.Clear();
        // Passes stay in tool blocks so tools change only where the template changed them. Inside
        // a block all shallow passes run before deeper ones, and at equal depth the _DB cut goes
        // first, then other layers, then _UR.
        foreach(var entry in queue.OrderBy(entry => entry.block).ThenBy(entry => entry.step.Depth).ThenBy(entry => entry.phase).ThenBy(entry => entry.order))
            Add(entry.step.Group, entry.step.Values);
    }

    internal static bool InsideLine(SheetCamDrawing.Group line, SheetCamDrawing.Group pocket) {
        var area = pocket.Area();
        return line.Shapes.All(shape =>
            shape.Vertices.All(vertex => area.FillContains(vertex.Position, 0.001, ToleranceType.Absolute)) &&
            shape.Vertices.Zip(shape.Vertices.Skip(1)).All(pair => area.FillContains(pair.First.Position + (pair.Second.Position - pair.First.Position) / 2, 0.001, ToleranceType.Absolute)));
    }
}
