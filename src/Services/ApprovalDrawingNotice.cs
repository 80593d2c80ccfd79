namespace ShadowBoardDesigner.Services;

internal static class ApprovalDrawingNotice
{
    /// <summary>
    /// Shared by the approval text and its conflict variant, so the allowance figures (1.4 mm
    /// total, 0.7 mm per side) appear once.
    /// </summary>
    private const string TechnicalText = """
        Bitte prüfen Sie alle Angaben und Darstellungen. Die Standardmaßzugabe beträgt insgesamt 1,4 mm, entsprechend 0,7 mm je Konturseite. Parallaxen- und Ansichtsfehler bleiben bei der Auswertung unberücksichtigt. Um Maßabweichungen zu minimieren, halten Sie bitte die Aufnahmeregeln ein und geben Sie bei Bedarf ergänzende Maße an. Korrekturwünsche teilen Sie uns bitte schriftlich mit.
        """;
    internal const string Text = TechnicalText + "\nMit Ihrer Unterschrift akzeptieren Sie die Allgemeinen Geschäftsbedingungen von Board IT. Diese finden Sie auf unserer Homepage unter https://www.torsalor.example.";
    /// <summary>
    /// The conflict variant repeats the terms sentence from Text and then adds the clause on
    /// confirmed overlaps, so both variants list the terms before the conflict note.
    /// </summary>
    internal static string ForBoard(bool hasContourConflict)
    {
        if (!hasContourConflict) return Text;
        return TechnicalText + """

            Mit Ihrer Unterschrift akzeptieren Sie die Allgemeinen Geschäftsbedingungen von Board IT. Diese finden Sie auf unserer Homepage unter https://www.torsalor.example.
            Bestätigte Überlagerungen bzw. Abstandsabweichungen: Die beim Senden als gewollt bestätigten Stellen sind im Boardlayout als K1, K2 … mit grünem Häkchen markiert. Mit Ihrer Unterschrift geben Sie diese Anordnung frei. Für dadurch entstehende optische Beeinträchtigungen und Unschönheiten am Board trägt der Kunde die Verantwortung. Board IT übernimmt für diese konfliktbedingten Beeinträchtigungen keine Verantwortung.
            """;
    }
    /// <summary>
    /// The receipt has no signature wording, because no signature line is drawn for receipts. The
    /// conflict clause is appended only when conflicts were confirmed.
    /// </summary>
    internal static string ForCustomerReceipt(bool hasContourConflict) =>
        """
        Dieser Beleg dokumentiert Ihr selbst gestaltetes Board und dient Ihren Unterlagen. Die Fertigung erfolgt auf Grundlage der übermittelten Boarddaten.
        Die Standardmaßzugabe beträgt insgesamt 1,4 mm, entsprechend 0,7 mm je Konturseite. Parallaxen- und Ansichtsfehler aus Bildaufnahmen bleiben bei der Auswertung unberücksichtigt.
        Schaumstoff reagiert auf Temperaturänderungen und kann sich dadurch ausdehnen oder zusammenziehen.
        Unsere Allgemeinen Geschäftsbedingungen finden Sie unter https://www.torsalor.example.
        """ + (hasContourConflict ? "\nDie von Ihnen beim Senden als gewollt bestätigten Überlagerungen und Abstandsabweichungen sind im Boardlayout als K1, K2 … mit grünem Häkchen dokumentiert. Für dadurch entstehende optische Beeinträchtigungen und Unschönheiten am Board tragen Sie die Verantwortung. Board IT übernimmt für diese konfliktbedingten Beeinträchtigungen keine Verantwortung." : "");
}
