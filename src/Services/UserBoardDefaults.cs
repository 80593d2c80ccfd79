namespace ShadowBoardDesigner.Services;

/// <summary>Board dimensions that apply from the moment the app opens, independently of any project on disk.</summary>
internal sealed record UserBoardDefaults(double Length, double Width, int Thickness, string Material, BoardCornerSettings Corners = null);
