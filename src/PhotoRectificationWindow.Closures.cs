using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ShadowBoardDesigner.Services;

namespace ShadowBoardDesigner;

// State the photo window's nested helpers share: the window, tool buttons, mm per pixel, a loop
// index, the object dialog's edit state, field bindings and interior editors, contour vertices.
internal sealed partial class PhotoRectificationWindow
{
    private sealed class kc
    {
        public PhotoRectificationWindow exb;
    }

    private sealed partial class kf
    {
        public ToggleButton tool;
        public fbs fbs;
    }

    private sealed class fbs
    {
        public List<ToggleButton> polygonTools;
        public fbb fbb;
    }

    private sealed class fbb
    {
        public PhotoRectificationWindow exb;
    }

    private struct kv
    {
        public PhotoRectificationWindow fcz;
        public double mmPerPixel;
    }

    private struct kw
    {
        public int i;
    }

    private sealed class li
    {
        public int? removedInterior;
        public bool removedExterior;
        public bool detachCutPart;
        public bool refitted;
        public Window dialog;
        public BinaryPolygonRecognition.RecognizedObject item;
        public int index;
        public PhotoRectificationWindow fee;
    }

    /// <summary>
    /// Binds one text field of the object dialog: the text is applied on leaving the field, on
    /// Enter, on double-click and when the dialog closes.
    /// </summary>
    private sealed class ll
    {
        public ObjectDialog ffp;
        public TextBox field;
        public Func<bool> apply;
        public Func<bool>? confirmUnchanged;
        public Func<bool>? confirmOnClose;
        public bool closeOnEnter;
        public string appliedText;

        internal bool Commit(bool explicitConfirmation)
        {
            // Nothing is applied to an object that is being removed or detached.
            if (ffp.removedInterior.HasValue || ffp.removedExterior || ffp.detachCutPart)
                return true;
            if (field.Text == appliedText && (!explicitConfirmation || confirmUnchanged?.Invoke() != true))
                return true;
            if (!apply())
                return false;
            appliedText = field.Text;
            return true;
        }

        internal void ffr(object sender, KeyboardFocusChangedEventArgs e) => Commit(false);

        internal void ffs(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            if (Commit(true) && closeOnEnter)
                ffp.dialog.Close();
        }

        internal void fft(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount != 2)
                return;
            e.Handled = true;
            if (!Commit(true) || !closeOnEnter)
                return;
            ffp.dialog.Close();
            // A shape in the mat colour loses frame and selection once its dialog closes.
            if ((ffp.item.IsGeometricShape || ffp.item.HasBuiltShape) && ffp.window._useMatColor[ffp.index])
            {
                ffp.window._framedObject = -1;
                ffp.window.SelectedObject = -1;
            }
        }

        internal void ffu(object sender, CancelEventArgs e)
        {
            if (ffp.removedInterior.HasValue || ffp.removedExterior || ffp.detachCutPart || ffp.refitted)
                return;
            if (field.Text == appliedText && (confirmOnClose?.Invoke() ?? false))
            {
                apply();
                return;
            }
            Commit(false);
        }
    }

    private sealed class ffi
    {
        public int interiorIndex;
        public Geometry contour;
        public ffg ffg;
    }

    private sealed class ffg
    {
        public TextBlock error;
        public PhotoRectificationWindow fee;
        public int index;
        public BinaryPolygonRecognition.RecognizedObject item;
        public ObjectDialog editor;

        /// <summary>
        /// The dialog's RememberEdit, so an offset edit shares the one undo entry of the dialog
        /// session with its other fields.
        /// </summary>
        internal void fet() => editor.RememberEdit();
    }

    private sealed partial class InteriorOffsetEditor
    {
        public TextBox offsetField;
        public ffi ffi;
    }

    private struct lz
    {
        public List<ContourVertex> vertices;
    }

    private static void bqu(Point point, ref lz scope) => AddCloseableVertex(point, scope.vertices);
}
