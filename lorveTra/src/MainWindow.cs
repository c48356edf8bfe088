/*
 * Holds the main window's working state and implements box painting, the busy overlay, the length
 * converter, and copy and paste of parts. Box painting clamps the dragged rectangle to the
 * viewport and finds the visible faces off the UI thread while the busy overlay is up. It then
 * gives ApplyPaintsAsync one paint function per body. ShowBusy and HideBusy keep a depth count so
 * nested callers share one overlay, and the last HideBusy drops the key presses queued meanwhile.
 * Copy puts world-placed copies and a step width on the clipboard, and each repeated Paste lands
 * one step further along X.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace lorveTra
{
    public partial class MainWindow : Window
    {
        /// <summary>The overlay shown over the viewport while long work runs.</summary>
        private ChildOverlay? _busyPopup;
        /// <summary>
        /// ShowBusy creates these together with _busyPopup the first time it runs, so they are
        /// non-null whenever the popup exists.
        /// </summary>
        private TextBlock? _busyText;
        private ProgressBar? _busyBar;
        /// <summary>How many callers currently want the busy overlay shown.</summary>
        private int _busyDepth;

        private const long SlowKeyMs = 150L;
        /// <summary>
        /// Win32 message ids for key down, character and system key down, used as filters by
        /// DiscardQueuedKeyDowns. PM_REMOVE makes PeekMessage take a matched message out of the
        /// queue.
        /// </summary>
        private const uint WM_KEYDOWN = 256u;
        private const uint WM_CHAR = 258u;
        private const uint WM_SYSKEYDOWN = 260u;
        private const uint PM_REMOVE = 1u;

        /// <summary>
        /// The conversion factor is exact, and every converter box is converted through inches
        /// using it.
        /// </summary>
        private const double MmPerInch = 25.4;
        /// <summary>True while the converter writes its own boxes, so their change events are ignored.</summary>
        private bool _calcBusy;

        /// <summary>
        /// Custom clipboard format names. Copy writes both of them, and Paste reads the shift only
        /// when the nodes format is present.
        /// </summary>
        private const string ClipNodes = "lorveTra.nodes";
        private const string ClipShift = "lorveTra.shift";
        /// <summary>The clipboard text pasted last, so repeated pastes of it step further along.</summary>
        private string? _lastPasted;
        /// <summary>
        /// How many times _lastPasted has been pasted in a row. It scales the paste offset, and
        /// Copy resets it to zero.
        /// </summary>
        private int _pasteCount;

        /// <summary>
        /// Besides drawing, this is the paste step used when the copied selection has almost no X
        /// width or the clipboard carries no readable shift.
        /// </summary>
        private const float DrawHeight = 10f;
        /// <summary>What a drawn shape becomes on finish.</summary>
        private enum DrawKind { Extrude, Revolve }
        private DrawKind? _drawKind;
        private Vector2? _drawCur;
        private (DrawNode Node, int X, int Y)? _drawDrag;
        private long _drawClickTick;
        private int _drawClickX;
        private int _drawClickY;
        private ChildOverlay? _drawHelp;
        private TextBlock? _drawHelpTitle;
        private TextBlock? _drawHelpBody;

        private const float EdgePickPixels = 12f;
        private EdgeOp? _edgeOp;
        private (SceneNode node, SharpEdge edge, Vector3 a, Vector3 b)? _edgeHover;
        private bool _edgeBusy;

        private bool _eyeOn;
        private bool _eyeSwallowUp;
        private ToggleButton? _eyeBtn;
        private ToggleButton? _eyePaintBtn;
        private Border? _eyeChip;

        private string? _filePath;
        private bool _closeConfirmed;

        private bool _paletteArmed;
        private bool _paletteDragging;
        private Point _paletteStart;

        /// <summary>
        /// Project files open and save with this filter.
        /// </summary>
        private const string ProjectFilter =
            "lorveTra project (*.pccd)|*.pccd";

        /// <summary>Which generator is open, or null.</summary>
        private GenDef? _genDef;

        /// <summary>The open generator's inputs, or null.</summary>
        private GenInputs? _genInputs;

        /// <summary>The node being edited, or null when no generator is open.</summary>
        private SceneNode? _genNode;

        /// <summary>The last node a generator was dismissed for, so reselection reopens it.</summary>
        private SceneNode? _genDismissed;

        /// <summary>True while a matching body is being built off the UI thread.</summary>
        private bool _genBusy;

        /// <summary>
        /// The manual's web address, fixed at build time and never built from scene or user data.
        /// </summary>
        private const string ManualUrl = "https://docs.example/manual/";

        /// <summary>Magnet mode is on, so a body can be snapped to another by dragging it in the viewport.</summary>
        private bool _magnetOn;

        /// <summary>The drag's two anchors.</summary>
        private MagnetSide _magnetA;
        private MagnetSide _magnetB;

        /// <summary>
        /// Ruler mode is on: the next two clicks in the viewport mark distances, nothing is moved while
        /// measuring. Toggled by the toolbar button.
        /// </summary>
        private bool _rulerOn;

        /// <summary>The measurement in progress.</summary>
        private RulerMeasure _rulerActive;

        /// <summary>True while the in-progress box end drag has moved, so it updates the measure live.</summary>
        private bool _rulerLive;

        /// <summary>The help text behind the toolbar's Paint (?) button.</summary>
        private const string PaintHelpText =
            "Paint blends a color onto a body with a smooth gradient between its vertices.\n\n" +
            "Pick a color from the swatches or the color picker, then drag over a body. With Feather on " +
            "(the default) the color fades out toward the edge of the brush. Turn Feather off for a stroke " +
            "with a crisp edge. Size and Strength set the brush.\n\n" +
            "Painted shapes are multicolor and locked: the color controls don't change them, and Multicolor " +
            "stays on. Clear Paint removes the paint and returns the shape to its node color.\n\n" +
            "Fill (the Fill button) paints the whole flat side or plane under the click, with a crisp edge " +
            "that stops at neighboring faces. Raise the Tolerance slider to fill a rough or bumpy surface, " +
            "such as a textured porch, as one area: faces that tilt less than the tolerance count as the " +
            "same side. On a curved surface, Fill covers the part that stays within the tolerance of the " +
            "clicked area's average direction.\n\n" +
            "Box (the Box button) paints just one part of a body. Drag a rectangle over the part. Only the " +
            "faces you can see inside the rectangle are painted, and faces that cross the rectangle's edge " +
            "are cut so the color stops at the edge. Box and Fill can't be on at the same time.\n\n" +
            "Joins, booleans, sculpting and textures keep the paint, so you can paint a shape before you " +
            "sculpt or texture it.";

        /// <summary>The node a stroke is painting, held for the whole drag so moves past the body's silhouette keep painting it.</summary>
        private SceneNode? _pTarget;
        /// <summary>True while a paint or sculpt drag has begun on a body.</summary>
        private bool _pStroking;
        /// <summary>The most recent world-space contact point of the stroke, used when the cursor leaves the body.</summary>
        private Vector3 _pLastWorld;
        /// <summary>The stroke point under the cursor while hovering, or null.</summary>
        private StrokePt? _pHover;

        /// <summary>
        /// The next click on a body sets the drawing plane to that body's face under the cursor.
        /// </summary>
        private bool _planePicking;

        private bool _revertingTable;
        private const int MaxStrokePoints = 150;

        /// <summary>The node a sculpt stroke is working on.</summary>
        private SceneNode? _sTarget;
        /// <summary>The stroke's latest point, or null.</summary>
        private StrokePt? _sEnd;
        /// <summary>The last world point the stroke crossed, the anchor fallback when the cursor leaves the body.</summary>
        private Vector3 _sLastWorld;
        /// <summary>True while a sculpt drag is underway.</summary>
        private bool _sStroking;
        /// <summary>The shift modifier captured at mouse down, so it never changes mid drag.</summary>
        private bool _sAdd;
        /// <summary>True while a stroke is being applied off thread, blocking new strokes.</summary>
        private bool _sBusy;
        /// <summary>The stroke point under the cursor while hovering, or null.</summary>
        private StrokePt? _sHover;

        /// <summary>The node the decal is placed on, set when the picture is loaded.</summary>
        private SceneNode? _pickedNode;
        /// <summary>The node's edit mesh at pick time.</summary>
        private EditMesh? _pickedMesh;
        /// <summary>The node's mesh version at pick time, checked so a membership list isn't trusted for a re-tessellated mesh.</summary>
        private int _pickedVersion;
        private string? _texFile;

        private const double WidgetSize = 92d;
        /// <summary>
        /// WidgetCenter is half of WidgetSize (92 / 2 = 46).
        /// </summary>
        private const double WidgetCenter = 46d;
        private const double WidgetLength = 34d;
        private const double WidgetBall = 8d;
        private const double WidgetDim = 0.45;
        private const double WidgetOpacity = 0.85;
        private UIElement? _viewWidgetContent;
        /// <summary>The global view widget lives inside a small flyout window so it can sit over the 3D viewport.</summary>
        private ChildOverlay? _viewWidget;
        /// <summary>The widget's drawing surface.</summary>
        private Canvas? _axisCanvas;
        /// <summary>The view direction each widget axis cube stands for.</summary>
        private Vector3[] _axisDirs = [];
        private Slider? _zoomSlider;

        private bool _presenting;
        private int _downX;
        private int _downY;
        private bool _toolMoved;
        private (SceneNode, bool, bool)? _bodyClick;
        private (int, int)? _marqueeFrom;
        private bool _marqueeAdd;
        private bool _marqueeDrawn;
        private bool _marqueeIsPaint;

        /// <summary>The rest pose of the selected body while a transform is being dragged.</summary>
        private Xform _dragStart;
        /// <summary>The node <see cref="_dragStart"/> belongs to.</summary>
        private SceneNode? _dragNode;

        private int _counter;
        private bool _fromTree;
        private bool _rebuildingTree;
        private bool _updatingProps;
        private ToggleButton? _snapOnBtn;
        private Button? _themeBtn;
        private ComboBox? _gridSizeBox;
        private FitRequest? _fitWanted;
        private bool _fitRunning;
        private int _fitEpoch;
        private List<(SceneNode Node, Xform Start)>? _nudgeStart;
        private int _treeCount;
        private bool _historyScrollPending;
        private bool _treeScrollPending;
        private bool _dropdownSwallowUp;

        /// <summary>
        /// With a null window handle, PeekMessage looks at messages for any window of the calling
        /// thread. Passing the same id as both min and max filters it to that one message.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PeekMessage")]
        private static extern bool PeekMessage(out System.Windows.Interop.MSG msg, nint hwnd, uint min, uint max, uint remove);

        /// <summary>Box painting is switched on in the paint panel.</summary>
        private bool BoxOn => PaintBoxBtn.IsChecked == true;

        /// <summary>
        /// Turning Box on unchecks Fill so the two modes stay exclusive. Turning Box off changes
        /// nothing else, and the hint appears only while painting is active.
        /// </summary>
        private void PaintBox_Changed(object sender, RoutedEventArgs e) {
            if (!BoxOn) {
                return;
            }

            PaintFillBtn.IsChecked = false;
            if (Painting) {
                Info("Box: drag a rectangle over a part of a body. Only the faces you can see inside the box are painted.");
            }
        }

        /// <summary>Paints the faces visible inside a screen rectangle with the current paint color.</summary>
        private async void BoxPaintInRect(int x0, int y0, int x1, int y1) {
            // A stroke being applied off thread blocks box painting, and this drag is dropped
            // rather than queued.
            if (_sBusy) {
                return;
            }

            (Matrix4x4 viewProj, int w, int h) = _gl.ViewProjection();
            // Min and max let the drag run in any direction, and +1 makes the right and bottom
            // edges exclusive so a one-pixel click still covers a pixel. For example, a drag from
            // (120,80) back to (100,60) gives Rect(100,60,121,81). Coordinates past the viewport
            // are clamped to 0..w and 0..h.
            var rect = new BoxPaint.Rect(
                Math.Clamp(Math.Min(x0, x1), 0, w),
                Math.Clamp(Math.Min(y0, y1), 0, h),
                Math.Clamp(Math.Max(x0, x1) + 1, 0, w),
                Math.Clamp(Math.Max(y0, y1) + 1, 0, h));
            // The candidate list is built on the UI thread before Task.Run, so the worker gets a
            // fixed list instead of the live scene collection. Hidden bodies, holes and nodes
            // without a mesh are left out.
            List<SceneNode> nodes = _scene.Nodes.Where(n => n.Mesh != null && n.Visible && !n.IsHole).ToList();

            List<BoxPaint.Hit> hits;
            // Disabling the window blocks input while the search runs. The finally block
            // re-enables it and hides the overlay on success and on failure alike.
            IsEnabled = false;
            ShowBusy("Finding the faces in the box...");
            try {
                // The search runs on the thread pool, and the await resumes back on the UI thread.
                hits = await Task.Run(() => BoxPaint.Find(nodes, viewProj, w, h, rect));
            }
            catch (Exception ex) {
                // Failure returns before any paint closure is built, so no mesh is touched.
                Info("Box paint failed. The body was not changed.");
                MessageDialog.Show(this, "Could not find the faces in the box: " + ex.Message, "Paint");
                return;
            }
            finally {
                HideBusy();
                IsEnabled = true;
            }

            if (hits.Count == 0) {
                Info("Nothing visible inside the box. Drag over a part of a body.");
                return;
            }

            // The color is captured now, so changing the paint color while ApplyPaintsAsync runs
            // does not affect this box.
            Vector3 color = _paintColor;
            var paints = new List<(SceneNode, Func<EditMesh, Vector3, IProgress<double>, EditMesh>)>();
            foreach (BoxPaint.Hit hit in hits) {
                SceneNode node = hit.Node;
                // The projection given to the paint step removes the node's own scale from its
                // world matrix before projecting. A zero scale component makes the scale matrix
                // singular, so that body is skipped.
                if (!Matrix4x4.Invert(Matrix4x4.CreateScale(node.Scale), out Matrix4x4 unscale)) {
                    continue;
                }

                Matrix4x4 mvp = unscale * node.WorldMatrix * viewProj;
                // These locals are per iteration, so each closure keeps its own visibility array
                // and projection. The progress argument the closure receives is ignored.
                bool[] visible = hit.Visible;
                paints.Add((node, (mesh, baseColor, _) => BoxPaint.Paint(mesh, baseColor, visible, mvp, w, h, rect, color)));
            }

            // The list is empty here only when every hit was skipped for a singular scale, which
            // is why the message speaks of zero size.
            if (paints.Count == 0) {
                Info("This body has a zero size in one direction, so it can't be painted.");
                return;
            }

            // The painted bodies become the selection before the paint is applied.
            // ApplyPaintsAsync is not awaited, so this method returns while it runs.
            _scene.SetSelection(paints.Select(p => p.Item1));
            ApplyPaintsAsync(paints, "box " + Hex(color));
        }

        /// <summary>Shows the busy overlay centered over the viewport; calls nest with <see cref="HideBusy"/>.</summary>
        private void ShowBusy(string message, bool showProgress = false) {
            // The overlay and its controls are built once and reused, and later calls only change
            // the text and the bar's visibility.
            if (_busyPopup == null) {
                _busyText = new TextBlock {
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                _busyText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                // The bar starts hidden and indeterminate. Passing showProgress shows it as a
                // spinner until BusyProgress switches it to a determinate bar.
                _busyBar = new ProgressBar {
                    IsIndeterminate = true,
                    Width = 220,
                    Height = 6,
                    Margin = new Thickness(0, 8, 0, 0),
                    Visibility = Visibility.Collapsed,
                };

                var panel = new StackPanel();
                panel.Children.Add(_busyText);
                panel.Children.Add(_busyBar);
                var frame = new Border {
                    BorderBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(18, 10, 18, 10),
                    Child = panel,
                };
                frame.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
                _busyPopup = new ChildOverlay(this, frame, true, 1);
            }

            // Each call overwrites the text, so a nested call's message replaces the outer one and
            // stays until the overlay hides.
            _busyText!.Text = message;
            _busyBar!.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
            // Every ShowBusy must be matched by exactly one HideBusy, which is why the wrappers
            // below call HideBusy in finally blocks.
            _busyDepth++;
            PlaceOverlay(_busyPopup, ViewportHost, 0.5, 0.5, 0, 8);
        }

        /// <summary>Positions an overlay over a target element, fx and fy giving its place from 0 (left, top) to 1.</summary>
        private void PlaceOverlay(ChildOverlay overlay, FrameworkElement target, double fx, double fy, double margin = 0, double cornerRadius = 0) {
            // The overlay is placed in device pixels, so the target's size in device-independent
            // units is scaled by the window's DPI before use.
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            Size size = overlay.PixelSize;
            Point origin = overlay.ScreenToOwnerClient(target.PointToScreen(new Point(0, 0)));
            double marginX = margin * dpi.DpiScaleX;
            double marginY = margin * dpi.DpiScaleY;
            // The margin term is zero when centered, +margin at fx 0 and -margin at fx 1, which
            // keeps the overlay inside the target. For example, an 800-unit-wide target at 1.5
            // scale is 1200 px wide, so a 300 px overlay at fx 0.5 sits at origin.X + 450.
            int x = (int)(origin.X + (target.ActualWidth * dpi.DpiScaleX - size.Width) * fx + (0.5 - fx) * 2 * marginX);
            int y = (int)(origin.Y + (target.ActualHeight * dpi.DpiScaleY - size.Height) * fy + (0.5 - fy) * 2 * marginY);
            overlay.Show(x, y, cornerRadius);
        }

        private void HideBusy() {
            // The depth never drops below zero, so an extra HideBusy cannot leave a negative count
            // that would swallow a later ShowBusy.
            if (_busyDepth > 0) {
                _busyDepth--;
            }

            if (_busyDepth != 0) {
                return;
            }

            _busyPopup?.Hide();
            if (_busyBar != null) {
                // The bar is reset to indeterminate, so the next progress overlay starts as a
                // spinner until BusyProgress runs again.
                _busyBar.IsIndeterminate = true;
            }

            // Queued key presses are dropped only when the last nested caller has finished.
            DiscardQueuedKeyDowns();
        }

        /// <summary>Hides the overlay once for a caller that may reach several hide points; the flag is cleared on the first.</summary>
        private void HideBusy(ref bool shown) {
            if (!shown) {
                return;
            }

            shown = false;
            HideBusy();
        }

        /// <summary>Replaces the busy overlay's text while it is up.</summary>
        private void SetBusyMessage(string message) {
            if (_busyText != null) {
                _busyText.Text = message;
            }
        }

        /// <summary>Drops key presses typed while the window was busy, so they don't act once it is free.</summary>
        private static void DiscardQueuedKeyDowns() {
            // The empty loop body is intended, because PeekMessage with PM_REMOVE removes the
            // message. The loop runs until no message of that kind is left.
            foreach (uint message in new[] { WM_KEYDOWN, WM_SYSKEYDOWN, WM_CHAR }) {
                while (PeekMessage(out _, IntPtr.Zero, message, message, PM_REMOVE)) {
                }
            }
        }

        private async Task YieldToPaint() {
            // Yielding at ApplicationIdle lets the dispatcher finish rendering, so the overlay is
            // on screen before the work holds the UI thread.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// The work runs synchronously on the UI thread after the yield. If it throws, the finally
        /// block still hides the overlay and the exception passes to the awaiter.
        /// </summary>
        private async Task WithBusy(string message, Action work) {
            ShowBusy(message);
            try {
                await YieldToPaint();
                work();
            }
            finally {
                HideBusy();
            }
        }

        /// <summary>Switches the busy bar to a determinate 0 to 1 bar and returns a reporter for it.</summary>
        private IProgress<double> BusyProgress() {
            // This requires an earlier ShowBusy, which creates _busyBar. A Progress<double>
            // created on the UI thread posts its reports back to that thread, so workers on other
            // threads may report through it.
            _busyBar!.Visibility = Visibility.Visible;
            _busyBar.IsIndeterminate = false;
            _busyBar.Maximum = 1;
            _busyBar.Value = 0;
            return new Progress<double>(v => _busyBar!.Value = v);
        }

        private async Task WithProgressBusy(string message, Func<IProgress<double>, Task> work) {
            ShowBusy(message, true);
            try {
                // The bar is switched to determinate before the yield, so the first frame drawn
                // already shows it at zero.
                IProgress<double> progress = BusyProgress();
                await YieldToPaint();
                await work(progress);
            }
            finally {
                HideBusy();
            }
        }

        /// <summary>
        /// Converts live as the user types, without rewriting the box being typed in. The flag
        /// skips the change events caused by the converter's own writes.
        /// </summary>
        private void CalcBox_TextChanged(object sender, TextChangedEventArgs e) {
            if (_calcBusy) {
                return;
            }

            CalcFrom((TextBox)sender, false);
        }

        /// <summary>
        /// Enter converts with tidy set, which also rewrites the source box in normalized form.
        /// Marking the event handled stops any further handling of the Enter key.
        /// </summary>
        private void CalcBox_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key != Key.Enter) {
                return;
            }

            CalcFrom((TextBox)sender, true);
            e.Handled = true;
        }

        /// <summary>Converts the value typed in one converter box into the others; with tidy the source box is rewritten too.</summary>
        private void CalcFrom(TextBox source, bool tidy) {
            // CalcFrom is reached from both handlers, so the guard is checked here as well.
            if (_calcBusy) {
                return;
            }

            _calcBusy = true;
            try {
                double inches;
                // Only the millimetre box is parsed as a plain number. The inch and feet-inch
                // boxes both go through TryParseFeetInches, so the inch box also accepts 3 1/2.
                // For example, 50.8 in the mm box gives 2 inches: the inch box shows 2 and the
                // feet-inch box shows 0' 2".
                if (source == CalcMmBox) {
                    if (!TryCalcNumber(source.Text, out double mm)) {
                        // Text that does not parse leaves the other boxes as they are, and the
                        // finally block still clears the flag.
                        return;
                    }

                    inches = mm / MmPerInch;
                }
                else if (!TryParseFeetInches(source.Text, out inches)) {
                    return;
                }

                if (tidy || source != CalcMmBox) {
                    CalcMmBox.Text = CalcNumber(inches * MmPerInch);
                }

                if (tidy || source != CalcInBox) {
                    CalcInBox.Text = CalcNumber(inches);
                }

                if (tidy || source != CalcFtInBox) {
                    CalcFtInBox.Text = FormatFeetInches(inches);
                }
            }
            finally {
                _calcBusy = false;
            }
        }

        private static bool TryCalcNumber(string text, out double value) {
            // Negative, NaN and infinite values are rejected, and the current culture's decimal
            // separator is expected.
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                && double.IsFinite(value)
                && value >= 0;
        }

        private static string CalcNumber(double value) {
            // Rounds to four places, then the format drops trailing zeros: 1.23456 gives 1.2346
            // and 2.0 gives 2.
            return Math.Round(value, 4).ToString("0.####", CultureInfo.CurrentCulture);
        }

        /// <summary>Reads text such as 5' 3 1/2", 3-1/2 or 7/8 as a number of inches.</summary>
        private static bool TryParseFeetInches(string text, out double inches) {
            inches = 0;
            string rest = text.Trim();
            if (rest.Length == 0) {
                return false;
            }

            double feet = 0;
            // Only the first apostrophe counts. The text before it is feet, which may be decimal
            // or empty, so ' 6 reads as 0 feet 6 inches.
            int tick = rest.IndexOf('\'');
            if (tick >= 0) {
                string feetText = rest.Substring(0, tick).Trim();
                if (feetText.Length > 0 && !TryCalcNumber(feetText, out feet)) {
                    return false;
                }

                rest = rest.Substring(tick + 1);
            }

            // A leading minus is rejected. Any other hyphen becomes a separator, so 3-1/2 reads as
            // 3 and 1/2.
            if (rest.TrimStart().StartsWith('-')) {
                return false;
            }

            // Quotes and hyphens become spaces. For example, 5' 3 1/2" gives 5 feet and the parts
            // 3 and 1/2, which makes 63.5 inches.
            string[] parts = rest.Replace('"', ' ').Replace('-', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // At most a whole number and a fraction are allowed, and a second part must contain a
            // slash, so 3 4 is rejected.
            if (parts.Length > 2) {
                return false;
            }

            if (parts.Length == 2 && !parts[1].Contains('/')) {
                return false;
            }

            // With no inch parts the inch value stays 0, so 5' reads as 60 inches.
            double inchPart = 0;
            foreach (string part in parts) {
                if (!TryCalcFraction(part, out double value)) {
                    return false;
                }

                inchPart += value;
            }

            inches = feet * 12 + inchPart;
            return true;
        }

        /// <summary>
        /// A part with a slash needs non-negative numbers on both sides and a denominator above
        /// zero, so 1/0 fails while 7/8 gives 0.875. A second slash stays in the denominator text
        /// and fails to parse.
        /// </summary>
        private static bool TryCalcFraction(string text, out double value) {
            int slash = text.IndexOf('/');
            if (slash < 0) {
                return TryCalcNumber(text, out value);
            }

            value = 0;
            if (!TryCalcNumber(text.Substring(0, slash), out double numerator)
                || !TryCalcNumber(text.Substring(slash + 1), out double denominator)
                || denominator <= 0) {
                return false;
            }

            value = numerator / denominator;
            return true;
        }

        /// <summary>Writes inches as feet and inches rounded to the nearest sixteenth, e.g. 5' 3 1/2".</summary>
        private static string FormatFeetInches(double inches) {
            // There are 192 sixteenths per foot (12 * 16). For example, 63.5 inches gives 1016
            // sixteenths, so 5 feet with remainder 56, which is 3 whole inches and 8 sixteenths.
            long sixteenths = (long)Math.Round(inches * 16, MidpointRounding.AwayFromZero);
            long feet = sixteenths / 192;
            long remainder = sixteenths % 192;
            long whole = remainder / 16;
            long fraction = remainder % 16;

            string inchText;
            if (fraction == 0) {
                inchText = whole.ToString(CultureInfo.InvariantCulture);
            }
            else {
                // fraction & -fraction isolates the lowest set bit, the largest power of two that
                // divides fraction. Because 16 is a power of two, dividing both parts by it
                // reduces the fraction: 8 gives 1/2, 12 gives 3/4 and 6 gives 3/8.
                long divisor = fraction & -fraction;
                string fractionText = $"{fraction / divisor}/{16 / divisor}";
                // With no whole inches only the fraction is shown, so 0.875 gives 0' 7/8". Feet
                // are always written, so 60 inches gives 5' 0".
                inchText = whole == 0 ? fractionText : $"{whole} {fractionText}";
            }

            return $"{feet}' {inchText}\"";
        }

        private void Copy_Click(object sender, RoutedEventArgs e) {
            List<SceneNode> roots = _scene.SelectedRoots();
            if (roots.Count == 0) {
                Info("Select something to copy first.");
                return;
            }

            List<SceneNode> copies = roots.Select(root => {
                SceneNode copy = CopyTree(root);
                // Each copy gets the world position, rotation and scale of its original in its own
                // fields. Paste adds nodes with no parent, so a copy lands where its original was.
                Matrix4x4.Decompose(root.WorldMatrix, out Vector3 scale, out Quaternion rotation, out Vector3 position);
                copy.Scale = scale;
                copy.Rotation = rotation;
                copy.Position = position;
                return copy;
            }).ToList();
            // The originals and their copies are passed in the same order.
            SceneNode.RelinkCopies(roots, copies);

            (Vector3 min, Vector3 max) = PositionBounds(roots.SelectMany(WorldPoints).ToList());
            float shift = max.X - min.X;
            if (shift < 0.001f) {
                shift = DrawHeight;
            }

            try {
                var data = new DataObject();
                data.SetData(ClipNodes, FileIO.SaveNodes(copies));
                // The round-trip format written in the invariant culture lets Paste's invariant
                // parse recover the same float.
                data.SetData(ClipShift, shift.ToString("R", CultureInfo.InvariantCulture));
                // Passing true asks the clipboard to keep the data after the application exits.
                Clipboard.SetDataObject(data, true);
            }
            catch (Exception ex) when (ex is ExternalException || ex is InvalidOperationException) {
                Info("Could not reach the clipboard. Try again.");
                return;
            }

            // A new copy always starts the paste offset again at one step, even when its text
            // equals the last paste.
            _lastPasted = null;
            _pasteCount = 0;
            Info($"Copied {roots.Count} object{(roots.Count == 1 ? "" : "s")}.");
        }

        private void Paste_Click(object sender, RoutedEventArgs e) {
            string? text = null;
            float shift = DrawHeight;
            try {
                IDataObject? data = Clipboard.GetDataObject();
                // Only this program's format is read, so other clipboard content is reported as
                // empty.
                if (data != null && data.GetDataPresent(ClipNodes)) {
                    text = data.GetData(ClipNodes) as string;
                    if (data.GetData(ClipShift) is string shiftText
                        && float.TryParse(shiftText, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)) {
                        shift = parsed;
                    }
                }
            }
            catch (Exception ex) when (ex is ExternalException || ex is InvalidOperationException) {
                Info("Could not reach the clipboard. Try again.");
                return;
            }

            if (string.IsNullOrEmpty(text)) {
                Info("Clipboard is empty.");
                return;
            }

            List<SceneNode> nodes;
            try {
                // Each paste parses the text again. Any parse failure goes to Fail and adds
                // nothing.
                nodes = FileIO.LoadNodes(text);
            }
            catch (Exception ex) {
                Fail("Paste", ex);
                return;
            }

            if (nodes.Count == 0) {
                Info("Clipboard is empty.");
                return;
            }

            // Pasting the same text again moves the next copy one more step along. Different text
            // starts the count again.
            if (text != _lastPasted) {
                _lastPasted = text;
                _pasteCount = 0;
            }

            _pasteCount++;
            // The offset is along X only, step times count. For example, with a step of 40 the
            // third paste lands at +120.
            var offset = new Vector3(shift * _pasteCount, 0, 0);
            foreach (SceneNode node in nodes) {
                // Names are marked before the nodes are added, and every node is added at the top
                // level.
                MarkCopy(node);
                node.Position += offset;
                _scene.Add(node, null);
            }

            _scene.SetSelection(nodes);
            // Undo removes these same node objects, and redo adds them back and selects them
            // again.
            _undo.Push("Paste " + NamesOf(nodes),
                () => {
                    foreach (SceneNode n in nodes) {
                        _scene.Remove(n);
                    }
                },
                () => {
                    foreach (SceneNode n in nodes) {
                        _scene.Add(n, null);
                    }

                    _scene.SetSelection(nodes);
                },
                null);
            Info($"Pasted {nodes.Count} object{(nodes.Count == 1 ? "" : "s")}.");
        }

        /// <summary>Appends " copy" to the name of every body in a pasted tree.</summary>
        private static void MarkCopy(SceneNode n) {
            // Only nodes with a mesh get the suffix. Nodes without one keep their names but are
            // still searched for children.
            if (n.Mesh != null) {
                n.Name = n.Name + " copy";
            }

            foreach (SceneNode child in n.Children) {
                MarkCopy(child);
            }
        }
    }
}
