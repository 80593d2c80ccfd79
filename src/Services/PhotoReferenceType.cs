namespace ShadowBoardDesigner.Services;

/// <summary>Member names are parsed from the Tags in PhotoImportOptionsWindow.xaml; DinA4 is the default.</summary>
public enum PhotoReferenceType { DinA4, DinA3, DinA2, PapierEigeneMasse, Leuchttisch, Millimeterpapier, Lineal, VierEcken, PdfSeite, Artikelvorlage }
