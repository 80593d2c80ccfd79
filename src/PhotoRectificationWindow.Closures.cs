namespace ShadowBoardDesigner;

// Decompiler-style closure classes used by the lifted twins of the photo window.
internal sealed partial class PhotoRectificationWindow
{
    private sealed class kc { }
    private struct kv { }
    private struct kw { }
    private sealed class li { }
}
