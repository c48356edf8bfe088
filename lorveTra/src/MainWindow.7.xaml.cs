/*
 * Handles copy and paste, the nested busy overlay, the draw and revolve profile modes, and box
 * painting for the editor window. Copy writes the selected roots and one step width into two
 * custom clipboard formats. Paste reads them back and moves each repeat of the same text by a
 * growing multiple of that step, and its undo entry removes and re-adds the same node instances.
 * ShowBusy and HideBusy nest through a depth counter; WithBusy and WithProgressBusy pair them in
 * try/finally, so the overlay always closes and keys typed meanwhile are flushed. PlanePoint and
 * ClampToAxis keep revolve profiles at x ≥ 0.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
namespace lorveTra
{
    /// <summary>
    /// The main editor window.
    /// </summary>
    public partial class MainWindow : Window
    {
        // The overlay shown while a long operation runs.
        private Popup _busyPopup;
        private TextBlock _busyText;
        private ProgressBar _busyBar;
        /// <summary>
        /// Nesting count of open ShowBusy calls; the overlay closes only when HideBusy brings it
        /// back to zero.
        /// </summary>
        private int _busyDepth;

        private const long SlowKeyMs = 150L;

        // PM_REMOVE, and the message ids DiscardQueuedKeyDowns looks for.
        private const uint WM_KEYDOWN = 0x0100u;
        private const uint WM_CHAR = 0x0102u;
        private const uint WM_SYSKEYDOWN = 0x0104u;
        private const uint PM_REMOVE = 1u;

        /// <summary>
        /// Win32 PeekMessage: with PM_REMOVE it takes the matched message off the calling thread's
        /// queue and returns false once none is left.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PeekMessage")]
        private static extern bool PeekMessage(out NativeMsg msg, IntPtr hwnd, uint min, uint max, uint remove);

        private const float EdgePickPixels = 12f;
        private EdgeOp? _edgeOp;
        private (SceneNode, SharpEdge, Vector3, Vector3)? _edgeHover;
        private bool _edgeBusy;

        private bool _eyeOn;
        private bool _eyeSwallowUp;
        private ToggleButton _eyeBtn;
        private ToggleButton _eyePaintBtn;
        private Border _eyeChip;

        private string _filePath;
        private bool _closeConfirmed;

        private bool _paletteArmed;
        private bool _paletteDragging;
        private Point _paletteStart;

        private const string ProjectFilter = "lorveTra project (*.pccd)|*.pccd";

        private GenDef _genDef;
        private GenInputs _genInputs;
        private SceneNode _genNode;
        private SceneNode _genDismissed;
        private bool _genBusy;

        private bool _magnetOn;
        private MagnetSide _magnetA;
        private MagnetSide _magnetB;

        private bool _rulerOn;
        private RulerMeasure _rulerActive;
        private bool _rulerLive;

        private const string PaintHelpText = "Paint blends a color onto a body with a smooth gradient between its vertices.\n\nPick a color from the swatches or the color picker, then drag over a body. With Feather on (the default) the color fades out toward the edge of the brush. Turn Feather off for a stroke with a crisp edge. Size and Strength set the brush.\n\nPainted shapes are multicolor and locked: the color controls don't change them, and Allow Multicolor stays on. Clear Paint removes the paint and returns the shape to its node color.\n\nFill (the Fill button) paints the whole flat side or plane under the click, with a crisp edge that stops at neighboring faces. Raise the Tolerance slider to fill a rough or bumpy surface, such as a textured porch, as one area: faces that tilt less than the tolerance count as the same side. On a curved surface, Fill covers the part that stays within the tolerance of the clicked area's average direction.\n\nBox (the Box button) paints just one part of a body. Drag a rectangle over the part. Only the faces you can see inside the rectangle are painted, and faces that cross the rectangle's edge are cut so the color stops at the edge. Box and Fill can't be on at the same time.\n\nJoins, booleans, sculpting and textures keep the paint, so you can paint a shape before you sculpt or texture it.";

        private SceneNode _pTarget;
        private bool _pStroking;
        private Vector3 _pLastWorld;
        private StrokePt? _pHover;

        private bool _revertingTable;

        private const int MaxStrokePoints = 150;
        private SceneNode _sTarget;
        private StrokePt? _sEnd;
        private Vector3 _sLastWorld;
        private bool _sStroking;
        private bool _sAdd;
        private bool _sBusy;
        private StrokePt? _sHover;

        private SceneNode _pickedNode;
        private EditMesh _pickedMesh;
        private int _pickedVersion;

        private string _texFile;

        private int _downX;
        private int _downY;
        private bool _toolMoved;
        private (SceneNode, bool, bool)? _bodyClick;
        private bool _marqueeIsPaint;
        private Xform _dragStart;
        private SceneNode _dragNode;

        private int _counter;
        private bool _fromTree;
        private bool _rebuildingTree;
        private bool _updatingProps;

        private ToggleButton _snapOnBtn;
        private Button _themeBtn;
        private ComboBox _gridSizeBox;

        private FitRequest? _fitWanted;
        private bool _fitRunning;
        private int _fitEpoch;

        private List<(SceneNode, Xform)> _nudgeStart;

        private int _treeCount;
        private bool _historyScrollPending;
        private bool _treeScrollPending;
        private bool _dropdownSwallowUp;

        /// <summary>Whether the Box button is on: paint only inside a dragged rectangle.</summary>
        private bool BoxOn => PaintBoxBtn.IsChecked == true;

        /// <summary>Box and Fill exclude each other.</summary>
        private void PaintBox_Changed(object sender, RoutedEventArgs e)
        {
            // Turning Box off changes nothing else; only turning it on clears Fill, so the two
            // never stay on together.
            if (!BoxOn) return;
            PaintFillBtn.IsChecked = false;
            // The hint shows only while the paint tool is active, since Box can be toggled from
            // other tools too.
            if (Painting)
                Info("Box: drag a rectangle over a part of a body. Only the faces you can see inside the box are painted.");
        }

        /// <summary>
        /// Paints the faces of every visible body seen inside the screen
        /// rectangle from (x0, y0) to (x1, y1) with the paint color.
        /// </summary>
        private void BoxPaintInRect(int x0, int y0, int x1, int y1)
        {
            // A paint job still running blocks a new box, so two paints never work on the same
            // meshes at once.
            if (_sBusy) return;

            var (viewProj, width, height) = _gl.ViewProjection();
            // The rectangle is built from the two corners in any order, with the max edge made
            // exclusive by +1 and every edge clamped to the viewport; a drag from (100, 50) to
            // (40, 80) gives (40, 50, 101, 81).
            var rect = new BoxPaint.Rect(
                Math.Clamp(Math.Min(x0, x1), 0, width),
                Math.Clamp(Math.Min(y0, y1), 0, height),
                Math.Clamp(Math.Max(x0, x1) + 1, 0, width),
                Math.Clamp(Math.Max(y0, y1) + 1, 0, height));

            // Only visible, non-hole bodies that have a mesh take part, and BoxPaint.Find returns
            // one hit per body with faces seen inside the rectangle.
            List<BoxPaint.Hit> hits = BoxPaint.Find(
                _scene.Nodes.Where(n => n.Mesh != null && n.Visible && !n.IsHole).ToList(),
                viewProj, width, height, rect);
            if (hits.Count == 0)
            {
                Info("Nothing visible inside the box. Drag over a part of a body.");
                return;
            }

            Vector3 color = _paintColor;
            var paints = new List<(SceneNode Node, Func<EditMesh, Vector3, IProgress<double>, EditMesh> Paint)>();
            foreach (BoxPaint.Hit hit in hits)
            {
                SceneNode node = hit.Node;
                // The mesh is stored without the node's scale, so take it back
                // out of the world matrix; a zero scale can't be undone.
                if (!Matrix4x4.Invert(Matrix4x4.CreateScale(node.Scale), out Matrix4x4 unscale))
                    continue;
                // System.Numerics multiplies row vectors left to right, so a vertex first loses
                // the node scale, then goes to world space, then to clip space, matching the
                // unscaled stored mesh.
                Matrix4x4 mvp = unscale * node.WorldMatrix * viewProj;
                // Copied into a local so each closure keeps its own body's face visibility rather
                // than reading the loop variable later.
                bool[] visible = hit.Visible;
                // The closure ignores the color and progress arguments it is passed; the color was
                // fixed when the box was dragged.
                paints.Add((node, (mesh, _, _) =>
                    BoxPaint.Paint(mesh, _paintColorUnused(color), visible, mvp, width, height, rect, color)));
            }
            // Reached only when every hit body was skipped for a scale that can't be inverted.
            if (paints.Count == 0)
            {
                Info("This body has a zero size in one direction, so it can't be painted.");
                return;
            }

            // The painted bodies become the selection before the asynchronous paint starts.
            _scene.SetSelection(paints.Select(p => p.Node));
            ApplyPaintsAsync(paints, "box " + Hex(color));
        }

        /// <summary>
        /// Shows the busy overlay over the viewport, with a progress bar when
        /// asked. Calls nest: each one needs a matching <see cref="HideBusy"/>.
        /// </summary>
        private void ShowBusy(string message, bool showProgress = false)
        {
            // The overlay is built once on first use and reused; later calls only change its text
            // and bar.
            if (_busyPopup == null)
            {
                _busyText = new TextBlock
                {
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                // A resource reference rather than a fixed brush, so the text follows a theme
                // switch while the overlay exists.
                _busyText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                _busyBar = new ProgressBar
                {
                    IsIndeterminate = true,
                    Width = 220,
                    Height = 6,
                    Margin = new Thickness(0, 8, 0, 0),
                    Visibility = Visibility.Collapsed,
                };
                var panel = new StackPanel();
                panel.Children.Add(_busyText);
                panel.Children.Add(_busyBar);
                var frame = new Border
                {
                    BorderBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(18, 10, 18, 10),
                    Margin = new Thickness(10),
                    Child = panel,
                };
                // The popup centers on the viewport host and floats above it, since it is a
                // separate window.
                _busyPopup = new Popup
                {
                    PlacementTarget = ViewportHost,
                    Placement = PlacementMode.Center,
                    AllowsTransparency = true,
                    PopupAnimation = PopupAnimation.None,
                    Child = frame,
                };
                frame.SetResourceReference(Border.BackgroundProperty, "OverlayBrush");
            }
            // A nested call replaces the message and bar visibility of the outer one; they are not
            // restored when it ends.
            _busyText.Text = message;
            _busyBar.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
            _busyDepth++;
            _busyPopup.IsOpen = true;
        }

        /// <summary>
        /// Ends one <see cref="ShowBusy"/>; the last one closes the overlay and
        /// drops the keys pressed in the meantime.
        /// </summary>
        private void HideBusy()
        {
            // Extra HideBusy calls can't push the depth below zero.
            if (_busyDepth > 0) _busyDepth--;
            if (_busyDepth == 0 && _busyPopup != null) _busyPopup.IsOpen = false;
            // BusyProgress leaves the bar determinate, so it is reset here; otherwise the next
            // ShowBusy with a bar would show a stale frozen value.
            if (_busyDepth == 0 && _busyBar != null) _busyBar.IsIndeterminate = true;
            // Flushing happens only when the last overlay closes, so keystrokes queued during long
            // UI-thread work don't fire commands after it ends.
            if (_busyDepth == 0) DiscardQueuedKeyDowns();
        }

        /// <summary>
        /// Throws away keyboard input still queued from while the app was busy.
        /// </summary>
        private static void DiscardQueuedKeyDowns()
        {
            // Each message id is drained separately with min and max set to that id; a null window
            // handle matches every window of this thread.
            foreach (uint nextMessage in new[] { WM_KEYDOWN, WM_SYSKEYDOWN, WM_CHAR })
            {
                while (PeekMessage(out NativeMsg _, IntPtr.Zero, nextMessage,
                                                 nextMessage, PM_REMOVE)) { }
            }
        }

        /// <summary>Lets the dispatcher draw, so the overlay shows before the work starts.</summary>
        private async Task YieldToPaint()
        {
            // ApplicationIdle is below render priority, so the dispatcher lays out and draws the
            // newly opened popup before this await resumes.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        }

        /// <summary>Runs work on the UI thread with the busy overlay up.</summary>
        private async Task WithBusy(string message, Action work)
        {
            ShowBusy(message);
            try
            {
                // Without this yield the synchronous work below would block the UI thread before
                // the overlay had ever been drawn.
                await YieldToPaint();
                // The work runs on the UI thread, so the window stays frozen until it returns;
                // finally still closes the overlay if it throws.
                work();
            }
            finally
            {
                HideBusy();
            }
        }

        /// <summary>Switches the busy bar to a determinate 0..1 bar and reports into it.</summary>
        private IProgress<double> BusyProgress()
        {
            _busyBar.Visibility = Visibility.Visible;
            _busyBar.IsIndeterminate = false;
            _busyBar.Maximum = 1;
            _busyBar.Value = 0;
            // Progress<double> is created here on the UI thread, so it captures that context and
            // its reports update the bar on that thread even when work reports from another
            // thread.
            return new Progress<double>(v => _busyBar.Value = v);
        }

        /// <summary>Runs asynchronous work with the busy overlay and its progress bar.</summary>
        private async Task WithProgressBusy(string message, Func<IProgress<double>, Task> work)
        {
            ShowBusy(message, true);
            try
            {
                // The bar is switched to determinate before the yield, so the first drawn frame
                // already shows an empty 0..1 bar.
                IProgress<double> progress = BusyProgress();
                await YieldToPaint();
                await work(progress);
            }
            finally
            {
                HideBusy();
            }
        }

        // Clipboard formats: the copied nodes, and the step each paste moves.
        private const string ClipNodes = "lorveTra.nodes";
        private const string ClipShift = "lorveTra.shift";

        /// <summary>The clipboard text pasted last; a different one restarts the paste count.</summary>
        private string _lastPasted;

        /// <summary>Pastes since the copy; each one moves a further step right.</summary>
        private int _pasteCount;

        /// <summary>
        /// Copies the selected roots to the clipboard, replacing whatever the
        /// clipboard held.
        /// </summary>
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Only selected roots are copied; a selected child inside a selected group travels
            // with its group.
            var roots = _scene.SelectedRoots();
            if (roots.Count == 0) { Info("Select something to copy first."); return; }

            var copies = roots.Select(r =>
            {
                SceneNode c = CopyTree(r);
                // Each copy takes the node's world placement.
                Matrix4x4.Decompose(r.WorldMatrix, out Vector3 s, out Quaternion q,
                                    out Vector3 t);
                // A copied node becomes a root on paste, so its world placement is baked into its
                // own scale, rotation and position to keep it where it appears now.
                c.Scale = s; c.Rotation = q; c.Position = t;
                return c;
            }).ToList();
            SceneNode.RelinkCopies(roots, copies);

            // Each paste moves the copies along x by the selection's width,
            // so they sit beside the original instead of on top of it.
            var (lo, hi) = PositionBounds(roots.SelectMany(WorldPoints).ToList());
            // The step is the selection's width along x in world units; a selection spanning x
            // from 2 to 12 gives a step of 10, so pastes land at +10, +20, +30.
            float shift = hi.X - lo.X;
            if (shift < 0.001f) shift = DrawHeight; // one bare point is zero wide

            try
            {
                // The nodes and the step go into one data object, so Paste reads a step that
                // belongs to these nodes.
                var data = new DataObject();
                data.SetData(ClipNodes, FileIO.SaveNodes(copies));
                // "R" with the invariant culture keeps the float exact and reads back with a dot
                // decimal in every locale.
                data.SetData(ClipShift, shift.ToString("R", CultureInfo.InvariantCulture));
                // Passing true keeps the data on the clipboard after the application exits.
                Clipboard.SetDataObject(data, true);
            }
            catch (Exception ex) when (ex is ExternalException
                                    || ex is InvalidOperationException)
            {
                // The clipboard can be held open by another process; a failed copy leaves the
                // paste count as it was.
                Info("Could not reach the clipboard. Try again.");
                return;
            }
            // Clearing the last text makes the next paste start at one step, even if the new
            // copy's text matches the old.
            _lastPasted = null;  // a fresh copy starts over
            _pasteCount = 0;
            Info($"Copied {roots.Count} object{(roots.Count == 1 ? "" : "s")}.");
        }

        /// <summary>
        /// Pastes the clipboard's nodes as new roots. Pasting the same text
        /// again moves each paste a further step along x.
        /// </summary>
        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            string text = null;
            // Used when the clipboard has no step format or it can't be parsed.
            float shift = DrawHeight;
            try
            {
                IDataObject data = Clipboard.GetDataObject();
                if (data != null && data.GetDataPresent(ClipNodes))
                {
                    text = data.GetData(ClipNodes) as string;
                    if (data.GetData(ClipShift) is string sStr
                     && float.TryParse(sStr, NumberStyles.Float,
                                       CultureInfo.InvariantCulture, out float sVal))
                        shift = sVal;
                }
            }
            catch (Exception ex) when (ex is ExternalException
                                    || ex is InvalidOperationException)
            {
                Info("Could not reach the clipboard. Try again.");
                return;
            }
            if (string.IsNullOrEmpty(text)) { Info("Clipboard is empty."); return; }

            List<SceneNode> pasted;
            // Any load error is reported and nothing is added to the scene.
            try { pasted = FileIO.LoadNodes(text); }
            catch (Exception ex) { Fail("Paste", ex); return; }
            if (pasted.Count == 0) { Info("Clipboard is empty."); return; }

            // A step along x per paste of the same text.
            if (text != _lastPasted) { _lastPasted = text; _pasteCount = 0; }
            _pasteCount++;
            // Offsets are relative to the copied world positions, not to the previous paste; with
            // step 10 the third paste sits 30 to the right.
            Vector3 shiftVec = new Vector3(shift * _pasteCount, 0f, 0f);

            // Pasted nodes are added as new roots, so adding to Position shifts them in world
            // space.
            foreach (SceneNode n in pasted) { MarkCopy(n); n.Position += shiftVec; _scene.Add(n); }
            _scene.SetSelection(pasted);

            // Undo and redo both act on this same list, so redo brings back the same node objects
            // rather than loading new ones.
            _undo.Push("Paste " + NamesOf(pasted), () =>
            {
                foreach (SceneNode n in pasted) _scene.Remove(n);
            }, () =>
            {
                foreach (SceneNode n in pasted) _scene.Add(n);
                _scene.SetSelection(pasted);
            });
            Info($"Pasted {pasted.Count} object{(pasted.Count == 1 ? "" : "s")}.");
        }

        /// <summary>
        /// Adds " copy" to the name of every shape in a pasted tree; groups
        /// keep their names.
        /// </summary>
        private static void MarkCopy(SceneNode n)
        {
            // Recurses through every child; nodes without a mesh, such as groups, keep their
            // names.
            if (n.Mesh != null) n.Name += " copy";
            foreach (SceneNode child in n.Children) MarkCopy(child);
        }

        /// <summary>
        /// Selects every visible root. Children are never added; the groups
        /// select whole.
        /// </summary>
        private void SelectAll()
        {
            // With no visible roots the current selection is left as it is.
            var roots = _scene.Root.Children.Where(n => n.Visible).ToList();
            if (roots.Count > 0) _scene.SetSelection(roots);
        }

        // ---------------- Draw Shape ---------------------------------------

        // Default height for drawn shapes; also the paste step for a copy
        // with no width.
        private const float DrawHeight = 10f;

        /// <summary>Null when not drawing.</summary>
        private DrawKind? _drawKind;

        /// <summary>The preview point under the cursor.</summary>
        private Vector2? _drawCur;

        /// <summary>A point, or one of its handles, held down until release.</summary>
        private (DrawNode Node, int Part, int Handle)? _drawDrag;

        private long _drawClickTick;
        private int _drawClickX;
        private int _drawClickY;

        private Popup _drawHelp;
        private TextBlock _drawHelpTitle;
        private TextBlock _drawHelpBody;

        /// <summary>Start of a dragged selection rectangle.</summary>
        private (int X, int Y)? _marqueeFrom;
        private bool _marqueeAdd;
        private bool _marqueeDrawn;

        /// <summary>Whether a plane is being picked to draw on.</summary>
        private bool _planePicking;

        /// <summary>Toggles drawing rather than insisting: re-clicking the button stops it.</summary>
        private void Draw_Click(object sender, RoutedEventArgs e)
            => SetDrawKind(DrawBtn.IsChecked == true ? DrawKind.Extrude : (DrawKind?)null);

        /// <summary>
        /// Mirrors Draw_Click for the revolve button: checking it starts revolve, unchecking it
        /// stops drawing.
        /// </summary>
        private void Revolve_Click(object sender, RoutedEventArgs e)
            => SetDrawKind(RevolveBtn.IsChecked == true ? DrawKind.Revolve : (DrawKind?)null);

        /// <summary>Turns drawing on for one DrawKind, or off for null.</summary>
        private void SetDrawKind(DrawKind? kind)
        {
            // Switching between Extrude and Revolve keeps the points placed so far; only turning
            // drawing off clears them.
            if (kind != null)
            {
                // Drawing ends the ruler, the magnet and plane picking.
                SetRuler(false);
                SetMagnet(false);
                // Plane picking runs as an edge operation, so it is stopped through SetEdgeOp.
                if (_planePicking) SetEdgeOp(null);

                // Sculpt, Paint and Texture give way to the select tool.
                if (Sculpting || Painting || TextureBtn.IsChecked == true)
                    SelectBtn.IsChecked = true;
                // Drawing starts with nothing selected.
                _scene.Selected = null;
            }
            else
                ClearDraw();

            // Starting to draw turns the view top-down.
            bool enteredOnTop = kind != null && _drawKind == null;
            _drawKind = kind;
            // Points kept from an extrude drawing may sit left of the axis, so they are pulled
            // onto the revolve side.
            if (kind == DrawKind.Revolve) ClampToAxis();
            if (enteredOnTop) TopDownView();

            UpdateDrawHelp();

            // Setting IsChecked here doesn't raise Click, so this keeps the two buttons exclusive
            // without calling back into SetDrawKind.
            DrawBtn.IsChecked = (kind == DrawKind.Extrude);
            RevolveBtn.IsChecked = (kind == DrawKind.Revolve);
            Info(kind switch
            {
                DrawKind.Extrude => "Draw shape: click to place points, drag a point to pull its curve handles, double-click or Enter to finish. Backspace removes the last point, Esc cancels.",
                DrawKind.Revolve => "Revolve: draw a profile on the right of the blue axis. Click to place points, drag a point to curve it, double-click or Enter to finish. Esc cancels.",
                _ => "Ready",
            });
        }

        /// <summary>Drops the points placed so far, whether finishing or giving up.</summary>
        private void ClearDraw()
        {
            // Also clears the hover preview and any drag in progress, so a half-done drag can't
            // move a point that is gone.
            _drawPts.Clear();
            _drawCur = null;
            _drawDrag = null;
        }

        /// <summary>
        /// The ray's hit with the drawing plane, in the plane's own 2D frame
        /// and snapped to the grid. Null when the ray runs parallel to the
        /// plane or meets it behind the eye.
        /// </summary>
        private Vector2? PlanePoint(Ray ray)
        {
            Vector3 n = PlaneNormal;
            float facing = Vector3.Dot(ray.Direction, n);
            // A ray nearly parallel to the plane would give a huge or infinite t, so it has no
            // hit.
            if (Math.Abs(facing) <= 1e-6f) return null;
            // Ray-plane distance along the ray; with origin (0, 0, 10), direction (0, 0, -1) and
            // plane z = 0 with normal (0, 0, 1), facing is -1 and t is 10, a hit at the origin.
            float t = Vector3.Dot(PlaneOrigin - ray.Origin, n) / facing;
            if (t < 0f) return null; // behind
            // The plane frame maps plane coordinates to world, so its inverse gives the hit in
            // plane coordinates, where X and Y lie in the plane.
            if (!Matrix4x4.Invert(_planeFrame, out Matrix4x4 inverse)) return null;
            Vector3 hit = Vector3.Transform(ray.Origin + ray.Direction * t, inverse);

            // A revolve profile stays on the right of its axis.
            float u = SnapToGrid(hit.X);
            // Clamped after snapping, so a click just left of the axis lands exactly on it at u =
            // 0.
            if (_drawKind == DrawKind.Revolve) u = Math.Max(u, 0f);
            return new Vector2(u, SnapToGrid(hit.Y));
        }

        /// <summary>
        /// Pulls a revolve profile onto its side of the axis: points to x at
        /// least 0, each out handle between the axis and twice its point's x,
        /// and the in handle mirrored from it.
        /// </summary>
        private void ClampToAxis()
        {
            foreach (DrawNode node in _drawPts)
            {
                // A point left of the axis moves onto it; its y is kept.
                node.P = new Vector2(Math.Max(node.P.X, 0f), node.P.Y);
                if (node.Out is Vector2 o)
                {
                    // Clamped after the point moves, so the out handle never reaches past the axis
                    // and never goes beyond twice the point's x.
                    node.Out = new Vector2(Math.Clamp(o.X, 0f, 2f * node.P.X), o.Y);
                    // Mirroring keeps the in handle on the axis side too: point (3, 5) with out
                    // handle (8, 6) gives out (6, 6) and in (0, 4), both inside [0, 6].
                    node.In = node.Out is Vector2 h ? 2f * node.P - h : null;
                }
            }
        }
    }
}
