using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ShadowBoardDesigner.Services;
using ShadowBoardDesigner.ViewModels;

namespace ShadowBoardDesigner;

public partial class PhotoImportOptionsWindow : Window
{
    private readonly Action<PhotoReferenceOptions>? _continue;
    private PhotoReferenceType? _previousType;
    private bool _profileLoaded;
    private CustomerProjectDetails? Customer => (Application.Current?.MainWindow?.DataContext as MainWindowViewModel)?.CustomerDetails;
    public PhotoReferenceOptions? Auswahl { get; private set; }
    private string _paperWidth = "740", _paperHeight = "540", _lightWidth = "740", _lightHeight = "540";
    private string _rulerWidth = "", _rulerHeight = "", _manualWidth = "", _manualHeight = "";
    public PhotoImportOptionsWindow(Action<PhotoReferenceOptions>? weiter = null, bool pdf = false)
    {
        _continue = weiter;
        InitializeComponent();
        // In PDF mode the item tagged "PdfSeite" is preselected by its position in the list, so
        // that tag must stay in the XAML. First throws if no item carries it.
        ReferenceType.SelectedIndex = pdf ? ReferenceType.Items.OfType<ComboBoxItem>().Select((item, index) => (item, index)).First(entry => Equals(entry.item.Tag, "PdfSeite")).index : 0;
        ReferenzartAktualisieren();
        if (!pdf)
            ReferenceType.Loaded += LoadLightStandard;
    }
    private async void LoadLightStandard(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again if the element is loaded a second time, so the handler
        // unsubscribes itself and the stored profile is read only once.
        ReferenceType.Loaded -= LoadLightStandard;
        // Without a customer the profile stays null and the light table falls back to 600 × 400 mm
        // below.
        var profile = Customer is { } customer && Application.Current is App app ? await app.PhotoReferences.Read(PhotoReferenceProfileStore.Key(customer)) : null;
        _profileLoaded = true;
        // The user may change the reference type while the store is awaited. The fields are filled
        // only if the light table is still selected.
        var lightTableSelected = (ReferenceType.SelectedItem as ComboBoxItem)?.Tag as string == "Leuchttisch";
        if (!lightTableSelected)
            return;
        PaperWidth.Text = profile is null ? "600" : profile.LengthMm.ToString(CultureInfo.InvariantCulture);
        PaperHeight.Text = profile is null ? "400" : profile.DepthMm.ToString(CultureInfo.InvariantCulture);
        // The cache gets the loaded values too, so switching away and back keeps them.
        _lightWidth = PaperWidth.Text;
        _lightHeight = PaperHeight.Text;
    }
    private async void SaveLightStandard_Click(object sender, RoutedEventArgs e)
    {
        // The width and height are checked with the same rule as in Continue_Click before anything
        // is stored.
        if (Customer is not { } customer || Application.Current is not App app
            || !MassLesen(PaperWidth.Text, out var width)
            || !MassLesen(PaperHeight.Text, out var height))
        {
            ReferenceHint.Text = "Um das eigene Maß zu speichern, bitte zuerst einen gültigen Kunden und zulässige Längen- und Tiefenwerte angeben.";
            return;
        }
        await app.PhotoReferences.Save(PhotoReferenceProfileStore.Key(customer), new(width, height));
        // The just-saved text becomes the cached light-table value, so a later type switch
        // restores it.
        _lightWidth = PaperWidth.Text;
        _lightHeight = PaperHeight.Text;
        ReferenceHint.Text = "Leuchttischfläche als eigener Standard für diesen Kunden und Ansprechpartner gespeichert.";
    }

    private void ReferenceType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // This handler also serves PaperSize. While InitializeComponent runs, the XAML selections
        // raise it before ReferenceHint exists, and this check skips those early calls.
        if (ReferenceHint is not null)
            ReferenzartAktualisieren();
    }

    private void ReferenzartAktualisieren()
    {
        if (!TryGetReferenceType(out var type))
            return;
        // The sheet-size list is shown only for the three paper formats, which TryGetReferenceType
        // returns for the "PaperSheet" item.
        PaperSizePanel.Visibility = type == PhotoReferenceType.DinA4 || type == PhotoReferenceType.DinA3 || type == PhotoReferenceType.DinA2
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The single pair of width/height boxes is shared by four reference types, and each type
        // keeps its own cached pair. The outgoing type's text must be saved before the incoming
        // type's text is written, or one type's values would overwrite another's. On the first
        // call _previousType is null, so nothing is saved and the boxes keep whatever they already
        // show.
        // The article template uses the same boxes without a cached pair of its own.
        if (_previousType != type)
        {
            if (_previousType == PhotoReferenceType.Leuchttisch)
            {
                _lightWidth = PaperWidth.Text;
                _lightHeight = PaperHeight.Text;
            }
            if (_previousType == PhotoReferenceType.PapierEigeneMasse)
            {
                _paperWidth = PaperWidth.Text;
                _paperHeight = PaperHeight.Text;
            }
            if (_previousType == PhotoReferenceType.Lineal)
            {
                _rulerWidth = PaperWidth.Text;
                _rulerHeight = PaperHeight.Text;
            }
            if (_previousType == PhotoReferenceType.VierEcken)
            {
                _manualWidth = PaperWidth.Text;
                _manualHeight = PaperHeight.Text;
            }
            if (type == PhotoReferenceType.Leuchttisch)
            {
                PaperWidth.Text = _lightWidth;
                PaperHeight.Text = _lightHeight;
            }
            if (type == PhotoReferenceType.PapierEigeneMasse)
            {
                PaperWidth.Text = _paperWidth;
                PaperHeight.Text = _paperHeight;
            }
            if (type == PhotoReferenceType.Lineal)
            {
                PaperWidth.Text = _rulerWidth;
                PaperHeight.Text = _rulerHeight;
            }
            if (type == PhotoReferenceType.VierEcken)
            {
                PaperWidth.Text = _manualWidth;
                PaperHeight.Text = _manualHeight;
            }
            _previousType = type;
        }
        DimensionTitle.Text = type is PhotoReferenceType.Lineal or PhotoReferenceType.VierEcken
                or PhotoReferenceType.Artikelvorlage
            ? "MASSE DES REFERENZRECHTECKS"
            : "INNENMASSE DER LEUCHTFLÄCHE";
        PaperDimensionsPanel.Visibility = type is PhotoReferenceType.PapierEigeneMasse or PhotoReferenceType.Lineal or PhotoReferenceType.Leuchttisch or PhotoReferenceType.VierEcken
                or PhotoReferenceType.Artikelvorlage
            ? Visibility.Visible
            : Visibility.Collapsed;
        SaveLightStandard.Visibility = type == PhotoReferenceType.Leuchttisch ? Visibility.Visible : Visibility.Collapsed;
        GridPitchPanel.Visibility = type == PhotoReferenceType.Millimeterpapier ? Visibility.Visible : Visibility.Collapsed;
        ReferenceHint.Text = type switch
        {
            PhotoReferenceType.DinA4 or PhotoReferenceType.DinA3 or PhotoReferenceType.DinA2 => "Das Blatt vollständig mit allen vier Ecken fotografieren. Board IT entzerrt das Foto anhand des gewählten Papierformats.",
            PhotoReferenceType.PapierEigeneMasse => "Länge × Tiefe der nutzbaren Leuchtfläche ohne Rahmen in Millimetern eingeben. Die Innenkanten vollständig aufnehmen. Vorgabe: 740 × 540 mm. Das Foto wird vor dem Entzerren um 180° gedreht.",
            PhotoReferenceType.Millimeterpapier => "Das Rastermaß angeben und die Gitterlinien im Foto sichtbar lassen. Nach der Bildauswahl die vier Ecken eines Rasterquadrats dieser Seitenlänge im Uhrzeigersinn markieren, beginnend oben links.",
            PhotoReferenceType.PdfSeite => "Die Maße der ausgewählten Seite werden aus der PDF-Datei übernommen.",
            PhotoReferenceType.VierEcken => "Länge und Tiefe des Referenzrechtecks eingeben. Nach der Bildauswahl die vier Ecken im Uhrzeigersinn markieren, beginnend oben links.",
            PhotoReferenceType.Artikelvorlage => "Länge und Tiefe des Artikels eingeben. Nach der Bildauswahl seine vier Ecken im Uhrzeigersinn markieren, beginnend oben links. Die Maße werden auf die erkannte Kontur angewandt.",
            PhotoReferenceType.Lineal => "Mit dem Lineal Länge und Tiefe eines sichtbaren Rechtecks messen, das die Objekte umschließt und in derselben Ebene liegt. Das Lineal außerhalb des Rechtecks platzieren. Im nächsten Schritt die vier Ecken markieren.",
            PhotoReferenceType.Leuchttisch => "Eigene Leuchtfläche: Länge × Tiefe der Innenfläche ohne Rahmen eingeben. Mit ‚Als meinen Standard speichern‘ werden die Maße für diesen Kunden und Ansprechpartner dauerhaft vorgemerkt.",
            _ => string.Empty
        };
    }

    private void Continue_Click(object sender, RoutedEventArgs e)
    {
        if (!TryGetReferenceType(out var type))
        {
            ReferenceHint.Text = "Bitte eine Referenzart und bei Papierblatt die Blattgröße auswählen.";
            return;
        }
        switch (type)
        {
            case PhotoReferenceType.DinA4:
                // ISO 216 portrait sizes in millimetres, width × height, e.g. A4 is 210 × 297.
                Auswahl = new(type, 210, 297);
                break;
            case PhotoReferenceType.DinA3:
                Auswahl = new(type, 297, 420);
                break;
            case PhotoReferenceType.DinA2:
                Auswahl = new(type, 420, 594);
                break;
            // These four types read their size from the shared boxes, so the values belong to
            // whichever type is active.
            case PhotoReferenceType.Artikelvorlage:
            case PhotoReferenceType.PapierEigeneMasse or PhotoReferenceType.Lineal or PhotoReferenceType.Leuchttisch or PhotoReferenceType.VierEcken:
                if (!MassLesen(PaperWidth.Text, out var width) || !MassLesen(PaperHeight.Text, out var height))
                {
                    ReferenceHint.Text = "Bitte Länge und Tiefe als positive Millimeterwerte bis 10000 mm eingeben.";
                    return;
                }
                Auswahl = new(type, width, height);
                break;
            case PhotoReferenceType.PdfSeite:
                Auswahl = new(type);
                break;
            case PhotoReferenceType.Millimeterpapier:
                if (!MassLesen(GridPitch.Text, out var pitch))
                {
                    ReferenceHint.Text = "Bitte einen positiven Rasterabstand in Millimetern eingeben.";
                    return;
                }
                Auswahl = new(type, RasterabstandMm: pitch);
                break;
        }
        // With a callback the window stays open and hands over the choice. Without one, setting
        // DialogResult closes the dialog, which only works when it was shown with ShowDialog.
        if (_continue is not null && Auswahl is not null)
            _continue(Auswahl);
        else
            DialogResult = true;
    }

    /// <summary>
    /// When this returns false, type is left at DinA4 and must not be used. For "PaperSheet" the
    /// enum value comes from the sheet-size tag and must be one of the three DIN formats.
    /// </summary>
    private bool TryGetReferenceType(out PhotoReferenceType type)
    {
        type = PhotoReferenceType.DinA4;
        if (ReferenceType.SelectedItem is not ComboBoxItem referenceItem || referenceItem.Tag is not string referenceTag)
            return false;
        if (referenceTag == "PaperSheet")
        {
            if (PaperSize?.SelectedItem is not ComboBoxItem sizeItem || sizeItem.Tag is not string sizeTag)
                return false;
            return Enum.TryParse(sizeTag, out type)
                && type is PhotoReferenceType.DinA4 or PhotoReferenceType.DinA3 or PhotoReferenceType.DinA2;
        }
        // The other tags must match PhotoReferenceType member names exactly, since the enum is
        // parsed from them.
        return Enum.TryParse(referenceTag, out type);
    }

    /// <summary>
    /// Input is parsed in the current culture, so under a German culture "740,5" is read as 740.5.
    /// Only finite values in the range (0, 10000] are accepted, so zero, negatives, NaN and
    /// infinity are rejected.
    /// </summary>
    private static bool MassLesen(string eingabe, out double wert)
        => double.TryParse(eingabe, NumberStyles.Float, CultureInfo.CurrentCulture, out wert)
           && double.IsFinite(wert)
           && wert > 0
           && wert <= 10_000;
}
