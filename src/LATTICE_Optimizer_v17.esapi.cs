/*
 * Builds a WPF 3D viewer and a side panel for placing spheres inside a chosen GTV structure and
 * then writing them as one new structure. LatticeScene3D draws the GTV as plane-section tubes,
 * selected organs and the body as translucent surfaces, and the candidate spheres. Every model is
 * shifted so the GTV center point becomes the world origin. A perspective camera orbits, pans and
 * zooms around that origin, and clicks are turned back into sphere indices by ray casting. Heavy
 * layers are built one step per Background-priority dispatcher callback, guarded by a shared
 * revision counter, and while dragging, lighter reduced meshes stand in for the full models.
 * Script.Execute wires the inputs to LatticeGeometryEngine.FindCentersDetailed and to the scene,
 * and CreateLatticeStructure writes the last computed centers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using VMS.TPS.Common.Model.API;
using VMS.TPS.Common.Model.Types;

[assembly: ESAPIScript(IsWriteable = true)]

namespace VMS.TPS
{
    /// <summary>
    /// Owns the viewport, input layer, axis widget and label canvas that the host stacks in one
    /// grid. Scene coordinates are patient coordinates minus displayedGtv.CenterPoint, so every
    /// model carries a translation by the negated GTV center and the camera focus starts at the
    /// origin.
    /// </summary>
    internal sealed class LatticeScene3D
    {
        /// <summary>
        /// Unit sphere of radius 1 at the origin, built and frozen once; every preview sphere
        /// shares it and gets its size and position from its own scale-then-translate transform.
        /// </summary>
        private static readonly MeshGeometry3D SphereGeometry = SphereMesh();
        /// <summary>
        /// Cache key for SetMarginGuide together with marginGuideMm: a repeated call with the same
        /// GTV and margin returns without rebuilding the segments.
        /// </summary>
        private Structure marginGuideGtv;
        private bool marginGuideVisible;
        private Model3D navigationGtvModel;
        private Model3D navigationAnatomyModel;
        private Model3D navigationBodyModel;
        /// <summary>
        /// Full layer models parked during fast navigation and restored by EndFastNavigation; layer
        /// steps that finish mid-drag store their result here, not in the visible slot.
        /// </summary>
        private Model3D savedGtvModel;
        private Model3D savedAnatomyModel;
        private Model3D savedBodyModel;
        /// <summary>
        /// True from the first mouse move past the drag threshold until mouse up or loss of
        /// capture.
        /// </summary>
        private bool fastNavigation;
        /// <summary>
        /// Incremented by every RebuildLayersIncrementally and by Clear; a queued layer step
        /// compares its captured value with this field and stops when they differ, which cancels
        /// older rebuilds.
        /// </summary>
        private int layerRevision;
        /// <summary>
        /// Set by RequestInitialBodyFit and consumed by the first RenderBodyOnly that has a body,
        /// which then calls FitBody once.
        /// </summary>
        private bool initialBodyFitPending;
        /// <summary>
        /// Organ colors picked by organ index modulo 6, so the seventh organ repeats the first
        /// color.
        /// </summary>
        private static readonly Color[] OrganPalette = new[]
        {
            Color.FromRgb(226, 105, 82), Color.FromRgb(103, 145, 202),
            Color.FromRgb(130, 171, 104), Color.FromRgb(163, 117, 184),
            Color.FromRgb(212, 151, 77), Color.FromRgb(76, 170, 167)
        };

        /// <summary>
        /// Raised with an index into displayedCenters when a left click without drag hits a sphere.
        /// </summary>
        public event Action<int> VertexClicked;
        /// <summary>
        /// Carries a status message and whether layers are still being built.
        /// </summary>
        public event Action<string, bool> LayerStateChanged;
        /// <summary>
        /// Not hit-testable: all mouse input goes to InputLayer on top, and picking is done by
        /// HitSelect's own ray cast rather than WPF hit testing.
        /// </summary>
        public readonly Viewport3D Viewport = new Viewport3D { ClipToBounds = false, IsHitTestVisible = false, SnapsToDevicePixels = false };
        /// <summary>
        /// A transparent brush rather than a null background lets the empty grid receive mouse
        /// events across its whole area.
        /// </summary>
        public readonly Grid InputLayer = new Grid { Background = Brushes.Transparent, Focusable = true };
        /// <summary>
        /// Drawn by UpdateAxisWidget around a fixed center at (68, 74) inside this 140 by 148
        /// canvas.
        /// </summary>
        public readonly Canvas AxisWidget = new Canvas { Width = 140, Height = 148, IsHitTestVisible = false };
        /// <summary>
        /// Holds the label of the selected sphere, positioned by a manual projection in
        /// UpdateVertexLabels.
        /// </summary>
        public readonly Canvas VertexLabels = new Canvas { IsHitTestVisible = false };
        private readonly ModelVisual3D sphereVisual = new ModelVisual3D();
        private readonly ModelVisual3D gtvVisual = new ModelVisual3D();
        private readonly ModelVisual3D marginGuideVisual = new ModelVisual3D();
        /// <summary>
        /// -1 marks "no guide cached", so any positive margin counts as a change.
        /// </summary>
        private double marginGuideMm = -1;
        /// <summary>
        /// Per GTV, three section meshes indexed by stage (0 axial, 1 coronal, 2 sagittal). Show
        /// keeps them when the GTV changes; only Clear empties them.
        /// </summary>
        private readonly Dictionary<Structure, MeshGeometry3D[]> gtvContourMeshes = new Dictionary<Structure, MeshGeometry3D[]>();
        private readonly ModelVisual3D bodyVisual = new ModelVisual3D();
        private readonly ModelVisual3D anatomyVisual = new ModelVisual3D();
        private readonly ModelVisual3D navigationGtvVisual = new ModelVisual3D();
        private readonly ModelVisual3D navigationAnatomyVisual = new ModelVisual3D();
        private readonly ModelVisual3D navigationBodyVisual = new ModelVisual3D();
        /// <summary>
        /// Full-view mesh per structure, taken unchanged or reduced with the budget of the first
        /// request; later requests with other budgets get this cached mesh.
        /// </summary>
        private readonly Dictionary<Structure, MeshGeometry3D> drawingMeshes =
            new Dictionary<Structure, MeshGeometry3D>();
        /// <summary>
        /// Drag-time mesh per structure, derived from its drawing mesh and reduced further when
        /// that exceeds the navigation budget.
        /// </summary>
        private readonly Dictionary<Structure, MeshGeometry3D> navigationMeshes =
            new Dictionary<Structure, MeshGeometry3D>();
        /// <summary>
        /// Grows to the largest center count seen and is never shortened; label i reads VS plus i +
        /// 1 in two digits, matching the center list text.
        /// </summary>
        private readonly List<TextBlock> cachedVertexLabels = new List<TextBlock>();
        /// <summary>
        /// Index 0, 1 and 2 hold the X, Y and Z axis parts of the widget.
        /// </summary>
        private readonly Line[] axisLines = new Line[3];
        private readonly Ellipse[] axisDots = new Ellipse[3];
        private readonly TextBlock[] axisTexts = new TextBlock[3];
        private readonly PerspectiveCamera camera = new PerspectiveCamera();
        /// <summary>
        /// Spherical camera coordinates around focus: yaw turns about Z, pitch lifts toward +Z,
        /// both in radians, and distance is in mm. ResetCamera restores these yaw and pitch values.
        /// </summary>
        private double yaw = 0.72;
        private double pitch = 0.40;
        private double distance = 250;
        /// <summary>
        /// Clamped to 0.06..0.48 by SetBodyOpacity and turned into an alpha byte; 0.22 gives
        /// round(56.1) = 56.
        /// </summary>
        private double bodyOpacity = 0.22;
        /// <summary>
        /// Mouse position at the previous move event of a drag; null while no drag is active.
        /// </summary>
        private Point? dragOrigin;
        private MouseButton activeButton;
        /// <summary>
        /// Stays false while each move step stays within 1.5 px; a left release with it still false
        /// counts as a click that selects.
        /// </summary>
        private bool hasMoved;
        /// <summary>
        /// Point the camera looks at and orbits, in scene coordinates (GTV center at the origin).
        /// </summary>
        private Point3D focus = new Point3D(0, 0, 0);
        /// <summary>
        /// At most 18 organ structures kept in the order SetAdditionalStructures received them.
        /// </summary>
        private readonly List<Structure> visibleStructures = new List<Structure>();
        private Structure displayedGtv;
        private IList<VVector> displayedCenters;
        private Structure visibleBody;
        /// <summary>
        /// Sphere radius in mm, used both to scale the rendered spheres and in the ray-sphere test.
        /// </summary>
        private double displayedRadius;
        /// <summary>
        /// Index of the highlighted sphere; -1 means none.
        /// </summary>
        private int selected = -1;
        /// <summary>
        /// Maps each rendered sphere model to its center index; RenderSpheresOnly rebuilds it with
        /// each sphere group.
        /// </summary>
        private readonly Dictionary<GeometryModel3D, int> vertices = new Dictionary<GeometryModel3D, int>();

        /// <summary>
        /// Attaches the eight visuals, sets up the camera and axis widget, and wires all mouse
        /// handling onto InputLayer.
        /// </summary>
        public LatticeScene3D()
        {
            // Children render in this order, so the opaque spheres come before the translucent
            // GTV, organ and body layers that blend over them.
            Viewport.Camera = camera;
            Viewport.Children.Add(sphereVisual);
            Viewport.Children.Add(gtvVisual);
            Viewport.Children.Add(marginGuideVisual);
            Viewport.Children.Add(anatomyVisual);
            Viewport.Children.Add(bodyVisual);
            Viewport.Children.Add(navigationGtvVisual);
            Viewport.Children.Add(navigationAnatomyVisual);
            Viewport.Children.Add(navigationBodyVisual);
            // WPF treats FieldOfView as the horizontal angle; the far plane of 10000 mm stays
            // beyond the 4500 mm zoom limit plus the scene extent.
            camera.FieldOfView = 47; camera.NearPlaneDistance = 0.1; camera.FarPlaneDistance = 10000;
            BuildAxisWidget();
            // Projection depends on the canvas width, so labels are re-placed whenever its size
            // changes.
            VertexLabels.SizeChanged += (sender, e) => UpdateVertexLabels();
            InputLayer.MouseDown += (s, e) =>
            {
                // Only left (orbit or select) and right (pan) start a drag.
                if (e.ChangedButton != MouseButton.Left && e.ChangedButton != MouseButton.Right) return;
                // A double-click resets the view and starts no drag.
                if (e.ClickCount == 2) { ResetCamera(); e.Handled = true; return; }
                dragOrigin = e.GetPosition(InputLayer);
                activeButton = e.ChangedButton;
                hasMoved = false;
                // Labels are hidden for the whole drag; capturing the mouse keeps move and up
                // events coming when the pointer leaves the layer.
                HideFloatingLabels();
                InputLayer.CaptureMouse();
                e.Handled = true;
            };
            InputLayer.MouseMove += (s, e) =>
            {
                if (!dragOrigin.HasValue) return;
                Point p = e.GetPosition(InputLayer);
                double dx = p.X - dragOrigin.Value.X, dy = p.Y - dragOrigin.Value.Y;
                // The 1.5 px Manhattan threshold is checked per move event, since dragOrigin is
                // advanced each time; the first step over it swaps in the proxy meshes.
                if (Math.Abs(dx) + Math.Abs(dy) > 1.5)
                {
                    if (!hasMoved) BeginFastNavigation();
                    hasMoved = true;
                }
                if (activeButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
                {
                    // 0.022 rad per pixel: a 100 px drag to the right lowers yaw by 2.2 rad.
                    yaw -= dx * 0.022;
                    // Pitch is clamped to ±1.47 rad so the look direction never becomes parallel
                    // to Z, where its cross product with Z used for the right vector would vanish.
                    pitch = Math.Max(-1.47, Math.Min(1.47, pitch + dy * 0.022));
                    UpdateCameraInteractive();
                }
                else if (activeButton == MouseButton.Right && e.RightButton == MouseButtonState.Pressed)
                {
                    // Panning moves focus in the camera's screen plane, built from the look
                    // direction and world Z as in UpdateAxisWidget.
                    Vector3D look = camera.LookDirection; look.Normalize();
                    Vector3D right = Vector3D.CrossProduct(look, new Vector3D(0, 0, 1)); right.Normalize();
                    Vector3D up = Vector3D.CrossProduct(right, look); up.Normalize();
                    // Pan speed grows with zoom: at distance 250, 0.875 mm per pixel; the minus on
                    // dx moves the scene along with the cursor.
                    double scale = distance * 0.0035;
                    focus += (right * -dx + up * dy) * scale;
                    UpdateCameraInteractive();
                }
                // Advancing the origin makes every dx and dy relative to the previous event, not
                // to the press point.
                dragOrigin = p; e.Handled = true;
            };
            InputLayer.MouseUp += (s, e) =>
            {
                // Only the release of the button that started the drag ends it.
                if (!dragOrigin.HasValue || e.ChangedButton != activeButton) return;
                // A left press and release without movement is a pick, evaluated in viewport
                // coordinates.
                if (activeButton == MouseButton.Left && !hasMoved) HitSelect(e.GetPosition(Viewport));
                // UpdateCamera (not the interactive variant) runs after the full models are back,
                // so the selected label is projected again.
                dragOrigin = null; InputLayer.ReleaseMouseCapture(); EndFastNavigation(); UpdateCamera();
                e.Handled = true;
            };
            // Also covers capture lost without a MouseUp; after MouseUp's own release it runs
            // again, where EndFastNavigation returns at once and the camera update repeats
            // harmlessly.
            InputLayer.LostMouseCapture += (s, e) => { dragOrigin = null; EndFastNavigation(); UpdateCamera(); };
            InputLayer.MouseWheel += (s, e) =>
            {
                // Exponential zoom: one wheel notch (Delta 120) multiplies distance by exp(-0.216)
                // ≈ 0.806, so 250 mm becomes about 201.5 mm; the result is clamped to 15..4500 mm.
                distance = Math.Max(15, Math.Min(4500, distance * Math.Exp(-e.Delta * 0.0018)));
                UpdateCameraInteractive(); e.Handled = true;
            };
            UpdateCamera();
        }

        /// <summary>
        /// Moves the camera and hides labels, without re-projecting them.
        /// </summary>
        private void RequestFrame()
        {
            UpdateCameraInteractive();
        }

        /// <summary>
        /// Swaps the full layer models into the saved slots and shows the lighter proxies.
        /// </summary>
        private void BeginFastNavigation()
        {
            // Without a GTV proxy (before layer step 0 has run) nothing is swapped and the drag
            // keeps the full models.
            if (fastNavigation || navigationGtvModel == null) return;
            fastNavigation = true;
            savedGtvModel = gtvVisual.Content;
            savedAnatomyModel = anatomyVisual.Content;
            savedBodyModel = bodyVisual.Content;
            gtvVisual.Content = null;
            anatomyVisual.Content = null;
            bodyVisual.Content = null;
            navigationGtvVisual.Content = navigationGtvModel;
            navigationAnatomyVisual.Content = navigationAnatomyModel;
            navigationBodyVisual.Content = navigationBodyModel;
        }

        /// <summary>
        /// Reverses BeginFastNavigation: hides proxies and puts back whatever the saved slots hold,
        /// including models finished by layer steps during the drag.
        /// </summary>
        private void EndFastNavigation()
        {
            if (!fastNavigation) return;
            navigationGtvVisual.Content = null;
            navigationAnatomyVisual.Content = null;
            navigationBodyVisual.Content = null;
            gtvVisual.Content = savedGtvModel;
            anatomyVisual.Content = savedAnatomyModel;
            bodyVisual.Content = savedBodyModel;
            // Emptying the slots keeps a later swap from restoring models from an earlier scene.
            savedGtvModel = null; savedAnatomyModel = null; savedBodyModel = null;
            fastNavigation = false;
        }

        private void BuildNavigationProxy()
        {
            if (displayedGtv == null) return;
            Model3DGroup group = new Model3DGroup();
            group.Children.Add(new AmbientLight(Colors.White));
            // This call also stores the 1800-triangle mesh as the GTV's drawing mesh in
            // drawingMeshes.
            AddGhost(group, displayedGtv, SceneOrigin(), Color.FromArgb(92, 17, 126, 176), 1800);
            navigationGtvModel = group;
        }

        /// <summary>
        /// Hides every cached label without removing it from the canvas.
        /// </summary>
        private void HideFloatingLabels()
        {
            for (int i = 0; i < cachedVertexLabels.Count; i++) cachedVertexLabels[i].Visibility = Visibility.Collapsed;
        }

        /// <summary>Moves the camera without rebuilding or orthogonally projecting CT geometry each frame.</summary>
        private void UpdateCameraInteractive()
        {
            // Spherical to Cartesian: with the defaults yaw 0.72, pitch 0.40, distance 250 the
            // offset is about (173.2, 151.8, 97.4) mm from focus.
            Vector3D offset = new Vector3D(
                distance * Math.Cos(pitch) * Math.Cos(yaw),
                distance * Math.Cos(pitch) * Math.Sin(yaw),
                distance * Math.Sin(pitch));
            camera.Position = focus + offset;
            camera.LookDirection = focus - camera.Position;
            camera.UpDirection = new Vector3D(0, 0, 1);
            UpdateAxisWidget();
            HideFloatingLabels();
        }

        /// <summary>
        /// Same placement as UpdateCameraInteractive, but re-projects the selected label instead of
        /// hiding all labels.
        /// </summary>
        private void UpdateCamera()
        {
            Vector3D offset = new Vector3D(
                distance * Math.Cos(pitch) * Math.Cos(yaw),
                distance * Math.Cos(pitch) * Math.Sin(yaw),
                distance * Math.Sin(pitch));
            camera.Position = focus + offset;
            camera.LookDirection = focus - camera.Position;
            camera.UpDirection = new Vector3D(0, 0, 1);
            UpdateAxisWidget();
            // Keep the projection in sync with the exact camera used by Viewport3D, including
            // cases where the viewport rect has not yet changed.
            UpdateVertexLabels();
        }

        /// <summary>
        /// Creates the fixed widget parts once: title, one line, dot and text per axis (moved later
        /// by UpdateAxisWidget), and a small patient sketch at the lower left.
        /// </summary>
        private void BuildAxisWidget()
        {
            AxisWidget.Children.Clear();
            TextBlock title = new TextBlock
            {
                Text = "ORIENTACION CT", FontSize = 10,
                FontWeight = FontWeights.Bold, Foreground = Brushes.SteelBlue
            };
            Canvas.SetLeft(title, 13); Canvas.SetTop(title, 7);
            AxisWidget.Children.Add(title);

            Brush[] colors = { Brushes.IndianRed, Brushes.SeaGreen, Brushes.RoyalBlue };
            string[] labels = { "X / L", "Y / P", "Z / S" };
            for (int i = 0; i < 3; i++)
            {
                Line line = new Line { Stroke = colors[i], StrokeThickness = 2.8 };
                axisLines[i] = line; AxisWidget.Children.Add(line);
                Ellipse dot = new Ellipse { Width = 6, Height = 6, Fill = colors[i] };
                axisDots[i] = dot; AxisWidget.Children.Add(dot);
                TextBlock text = new TextBlock
                {
                    Text = labels[i], Foreground = colors[i], FontWeight = FontWeights.Bold,
                    FontSize = 10
                };
                axisTexts[i] = text; AxisWidget.Children.Add(text);
            }
            Ellipse center = new Ellipse
            {
                Width = 9, Height = 9, Fill = Brushes.LightSlateGray
            };
            // The sketch is a head dot and two lines near (28.5, 119..136), under the area where
            // the axis texts are clamped.
            Canvas.SetLeft(center, 24); Canvas.SetTop(center, 110);
            AxisWidget.Children.Add(center);
            AxisWidget.Children.Add(new Line { X1 = 28.5, Y1 = 119, X2 = 28.5,
                Y2 = 136, Stroke = Brushes.LightSlateGray, StrokeThickness = 4 });
            AxisWidget.Children.Add(new Line { X1 = 17, Y1 = 124, X2 = 39, Y2 = 124,
                Stroke = Brushes.LightSlateGray, StrokeThickness = 2 });
            TextBlock note = new TextBlock
            {
                Text = "Paciente (esquema)\nZ: hacia cabeza",
                FontSize = 9, Foreground = Brushes.SlateGray
            };
            Canvas.SetLeft(note, 45); Canvas.SetTop(note, 115);
            AxisWidget.Children.Add(note);
        }

        /// <summary>
        /// Projects each world unit axis onto the camera's right and up vectors and draws it as up
        /// to 35 px from the widget center (68, 74).
        /// </summary>
        private void UpdateAxisWidget()
        {
            Vector3D look = camera.LookDirection; look.Normalize();
            Vector3D right = Vector3D.CrossProduct(look, new Vector3D(0, 0, 1)); right.Normalize();
            Vector3D up = Vector3D.CrossProduct(right, look); up.Normalize();
            Vector3D[] axes = { new Vector3D(1, 0, 0), new Vector3D(0, 1, 0), new Vector3D(0, 0, 1) };
            for (int i = 0; i < 3; i++)
            {
                // A world axis pointing straight right gives x = 35, y = 0: the line ends at (103,
                // 74) and its text starts at min(107, 106) = 106.
                double x = Vector3D.DotProduct(axes[i], right) * 35.0;
                // Negated because canvas y grows downward while the camera up vector points up on
                // screen.
                double y = -Vector3D.DotProduct(axes[i], up) * 35.0;
                axisLines[i].X1 = 68; axisLines[i].Y1 = 74;
                axisLines[i].X2 = 68 + x; axisLines[i].Y2 = 74 + y;
                Canvas.SetLeft(axisDots[i], 65 + x); Canvas.SetTop(axisDots[i], 71 + y);
                // The dot is 6 px wide, so left 65 + x centers it on the line end; texts go 3 px
                // right of a right-pointing axis or 31 px left of a left-pointing one, clamped to
                // 1..107.
                Canvas.SetLeft(axisTexts[i], Math.Max(1, Math.Min(107, 68 + x + (x >= 0 ? 3 : -31))));
                // Vertical clamp 27..100 keeps texts below the title and above the patient sketch.
                Canvas.SetTop(axisTexts[i], Math.Max(27, Math.Min(100, 74 + y - 5)));
            }
        }

        private void UpdateVertexLabels()
        {
            // Returns before layout has given the viewport a size, and while no GTV or centers are
            // shown.
            if (displayedCenters == null || displayedGtv == null
                || Viewport.ActualWidth < 2 || Viewport.ActualHeight < 2) return;

            // Only create/positions labels for spheres the user actually asked to insert.
            while (cachedVertexLabels.Count < displayedCenters.Count)
            {
                // Labels are created lazily and keep their index-based text.
                int index = cachedVertexLabels.Count;
                TextBlock label = new TextBlock
                {
                    Text = "VS" + (index + 1).ToString("D2", CultureInfo.InvariantCulture),
                    FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.Cyan, Background = new SolidColorBrush(Color.FromArgb(218, 255, 255, 255)),
                    Padding = new Thickness(3, 1, 3, 1)
                };
                cachedVertexLabels.Add(label);
                VertexLabels.Children.Add(label);
            }
            // All labels start hidden, so at most the selected one becomes visible.
            for (int i = 0; i < cachedVertexLabels.Count; i++) cachedVertexLabels[i].Visibility = Visibility.Collapsed;

            double width = Viewport.ActualWidth, height = Viewport.ActualHeight;
            Vector3D direction = camera.LookDirection; direction.Normalize();
            Vector3D right = Vector3D.CrossProduct(direction, new Vector3D(0, 0, 1)); right.Normalize();
            Vector3D up = Vector3D.CrossProduct(right, direction); up.Normalize();
            // Pinhole focal length in pixels from the horizontal field of view: width 960 and 47°
            // give 960 / (2 · tan 23.5°) ≈ 1104.
            double scale = width / (2.0 * Math.Tan(camera.FieldOfView * Math.PI / 360.0));
            Point3D origin = new Point3D(
                displayedGtv.CenterPoint.x, displayedGtv.CenterPoint.y,
                displayedGtv.CenterPoint.z);

            for (int i = 0; i < displayedCenters.Count; i++)
            {
                // No labels next to every candidate. The clinician can
                // enlarge/locate the active insertion without cluttering the CT.
                if (i != selected) continue;
                VVector center = displayedCenters[i];
                TextBlock label = cachedVertexLabels[i];
                Point3D scenePoint = new Point3D(
                    center.x - origin.X, center.y - origin.Y, center.z - origin.Z);
                // The center is converted to scene coordinates and measured along the look
                // direction.
                Vector3D fromCamera = scenePoint - camera.Position;
                double depth = Vector3D.DotProduct(fromCamera, direction);
                // Points less than 1 mm in front of the camera, or behind it, are hidden instead
                // of divided by a tiny or negative depth.
                if (depth < 1.0) { label.Visibility = Visibility.Collapsed; continue; }
                double sx = width * 0.5 + scale * Vector3D.DotProduct(fromCamera, right) / depth;
                double sy = height * 0.5 - scale * Vector3D.DotProduct(fromCamera, up) / depth;
                // Hidden when more than 30 px outside the viewport in any direction.
                label.Visibility = sx < -30 || sx > width + 30 || sy < -30 || sy > height + 30
                    ? Visibility.Collapsed : Visibility.Visible;
                // Offset 10 px right and 18 px up so the label sits beside the sphere rather than
                // over it.
                Canvas.SetLeft(label, sx + 10); Canvas.SetTop(label, sy - 18);
            }
        }

        /// <summary>
        /// Casts a ray through the clicked pixel and raises VertexClicked for the nearest sphere it
        /// enters.
        /// </summary>
        private void HitSelect(Point pt)
        {
            if (displayedGtv == null || displayedCenters == null
                || Viewport.ActualWidth <= 0 || Viewport.ActualHeight <= 0) return;

            // Unproject the click into an infinite ray using the same camera and FOV
            // WPF uses to render the Viewport3D.
            double width = Viewport.ActualWidth, height = Viewport.ActualHeight;
            Vector3D look = camera.LookDirection; look.Normalize();
            Vector3D right = Vector3D.CrossProduct(look, new Vector3D(0, 0, 1)); right.Normalize();
            Vector3D up = Vector3D.CrossProduct(right, look); up.Normalize();
            // horizontalTangent is the tangent of the horizontal half-angle. The click's X offset
            // is scaled by it and its Y offset by it times height over width, so one pixel covers
            // the same angle in both directions.
            double horizontalTangent = Math.Tan(camera.FieldOfView * Math.PI / 360.0);
            double verticalTangent = horizontalTangent * height / width;
            // Example: 960 by 540 viewport, click at (720, 135): nx = 0.5 · 0.4348 = 0.2174 and ny
            // = 0.5 · 0.4348 · 0.5625 ≈ 0.1223.
            double nx = (2.0 * pt.X / width - 1.0) * horizontalTangent;
            double ny = (1.0 - 2.0 * pt.Y / height) * verticalTangent;
            Vector3D rayDirection = look + right * nx + up * ny; rayDirection.Normalize();
            Point3D origin = new Point3D(
                displayedGtv.CenterPoint.x, displayedGtv.CenterPoint.y,
                displayedGtv.CenterPoint.z);
            // best stays -1 when the ray misses every sphere.
            int best = -1; double bestDistance = double.PositiveInfinity;
            for (int i = 0; i < displayedCenters.Count; i++)
            {
                VVector center = displayedCenters[i];
                Point3D scenePoint = new Point3D(
                    center.x - origin.X, center.y - origin.Y, center.z - origin.Z);
                // With o from sphere center to camera and unit d, the hit distance t solves t² +
                // 2(o·d)t + |o|² − r² = 0, so t = −a ± √(a² − (|o|² − r²)).
                Vector3D fromCamera = camera.Position - scenePoint;
                double a = Vector3D.DotProduct(fromCamera, rayDirection);
                // Negative means the ray passes the sphere without touching it.
                double discriminant = a * a - (fromCamera.LengthSquared - displayedRadius * displayedRadius);
                if (discriminant < 0) continue;
                // The near root is tried first; when it is not positive the camera is inside or
                // past the sphere, and the far root is used.
                double distanceToSphere = -a - Math.Sqrt(discriminant);
                if (distanceToSphere <= 0) distanceToSphere = -a + Math.Sqrt(discriminant);
                if (distanceToSphere > 0 && distanceToSphere < bestDistance)
                {
                    bestDistance = distanceToSphere;
                    best = i;
                }
            }
            // A miss raises nothing, so the current selection stays.
            if (best >= 0 && VertexClicked != null) VertexClicked(best);
        }


        /// <summary>
        /// Restores the default angles and centers the view on the GTV at a distance sized to its
        /// bounds.
        /// </summary>
        public void ResetCamera()
        {
            yaw = 0.72; pitch = 0.40;
            focus = new Point3D(0, 0, 0);
            if (displayedGtv != null && displayedGtv.MeshGeometry != null)
            {
                Rect3D b = displayedGtv.MeshGeometry.Bounds;
                // 2.2 times the largest GTV bounds edge, at least 75 mm: a 40 mm GTV gives 88 mm,
                // a 30 mm GTV gives 66 and so 75. Without a GTV mesh the previous distance stays.
                if (!b.IsEmpty) distance = Math.Max(75, Math.Max(b.SizeX, Math.Max(b.SizeY, b.SizeZ)) * 2.2);
            }
            UpdateCamera();
        }

        /// <summary>
        /// Only sets the flag; RenderBodyOnly performs the fit once a body is rendered.
        /// </summary>
        public void RequestInitialBodyFit()
        {
            initialBodyFitPending = true;
        }

        /// <summary>
        /// Centers the view on the body's bounding box and backs off to 1.8 times its largest edge
        /// (a 400 mm body gives 720 mm, at least 75 mm).
        /// </summary>
        public void FitBody()
        {
            if (displayedGtv == null || visibleBody == null) return;
            MeshGeometry3D mesh = visibleBody.MeshGeometry;
            if (mesh == null) return;
            Rect3D b = mesh.Bounds;
            if (b.IsEmpty) return;
            VVector c = displayedGtv.CenterPoint;
            // The box center is shifted by the GTV center into scene coordinates, like every
            // model.
            focus = new Point3D(
                b.X + b.SizeX * 0.5 - c.x,
                b.Y + b.SizeY * 0.5 - c.y,
                b.Z + b.SizeZ * 0.5 - c.z);
            distance = Math.Max(75, Math.Max(b.SizeX, Math.Max(b.SizeY, b.SizeZ)) * 1.8);
            UpdateCamera();
        }

        /// <summary>
        /// Clamps to the slider range and redraws only the body layer, and only when both a GTV and
        /// a body are shown.
        /// </summary>
        public void SetBodyOpacity(double v) { bodyOpacity = Math.Max(0.06, Math.Min(0.48, v)); if (displayedGtv != null && visibleBody != null) RenderBodyOnly(); }
        /// <summary>
        /// Rebuilds all sphere models so only the new index gets the specular highlight; -1
        /// highlights none.
        /// </summary>
        public void SelectVertex(int index)
        {
            selected = index;
            RenderSpheresOnly();
        }
        /// <summary>
        /// Records the organs and body to show; the anatomy layers are rebuilt only when a GTV is
        /// displayed, otherwise the next new-GTV Show builds them.
        /// </summary>
        public void SetAdditionalStructures(IEnumerable<Structure> structures, Structure body)
        {
            // Null and empty structures are dropped and at most the first 18 are kept.
            List<Structure> next = structures == null
                ? new List<Structure>()
                : structures.Where(s => s != null && !s.IsEmpty).Take(18).ToList();
            Structure nextBody = body != null && !body.IsEmpty ? body : null;
            // SequenceEqual compares order too, so the same organs in a new order count as a
            // change and cause a full layer rebuild.
            bool sameOrgans = next.Count == visibleStructures.Count && next.SequenceEqual(visibleStructures);
            if (ReferenceEquals(nextBody, visibleBody) && sameOrgans) return;
            // When only the body changed, the body layer is redrawn without rebuilding organs or
            // GTV contours.
            if (sameOrgans)
            {
                visibleBody = nextBody;
                if (displayedGtv != null) RenderBodyOnly();
                return;
            }
            visibleStructures.Clear();
            visibleStructures.AddRange(next);
            visibleBody = nextBody;
            if (displayedGtv != null) RebuildLayersIncrementally();
        }

        /// <summary>
        /// Empties every layer and cache; the organ and body choices, camera and selection stay as
        /// they are.
        /// </summary>
        public void Clear()
        {
            // Bumping the revision stops any queued layer step from drawing into the cleared
            // scene.
            layerRevision++;
            // Ends fast navigation before dropping models so the saved full models are not
            // restored later.
            EndFastNavigation();
            navigationGtvModel = null;
            navigationAnatomyModel = null;
            navigationBodyModel = null;
            navigationGtvVisual.Content = null;
            navigationAnatomyVisual.Content = null;
            navigationBodyVisual.Content = null;
            sphereVisual.Content = null;
            gtvVisual.Content = null;
            marginGuideVisual.Content = null;
            bodyVisual.Content = null;
            anatomyVisual.Content = null;
            marginGuideGtv = null; marginGuideMm = -1; marginGuideVisible = false;
            HideFloatingLabels();
            vertices.Clear();
            displayedCenters = null;
            displayedGtv = null;
            drawingMeshes.Clear();
            navigationMeshes.Clear();
            gtvContourMeshes.Clear();
            if (LayerStateChanged != null)
                LayerStateChanged("Visor limpio", false);
        }



        /// <summary>
        /// Removes only the spheres and their labels; GTV, organ and body layers keep their
        /// content.
        /// </summary>
        public void ClearPreviewSpheres()
        {
            // User-action update only. CT/body/OAR remain as they are inside the same viewport.
            selected = -1;
            vertices.Clear();
            displayedCenters = null;
            sphereVisual.Content = null;
            foreach (TextBlock label in cachedVertexLabels) label.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Switching to a different GTV goes through Show with no centers, which resets the camera
        /// and rebuilds its layers; the same GTV only loses its spheres.
        /// </summary>
        public void ShowGtvOnly(Structure gtv)
        {
            if (gtv == null || gtv.MeshGeometry == null) { Clear(); return; }
            // If this GTV's CT structures are already loaded, only remove preview spheres.
            if (!ReferenceEquals(displayedGtv, gtv))
                Show(gtv, new List<VVector>(), 0);
            else
                ClearPreviewSpheres();
        }

        /// <summary>
        /// Displays spheres for a GTV; a GTV change also resets the camera and starts a fresh layer
        /// build.
        /// </summary>
        public void Show(Structure gtv, IList<VVector> centers, double radius)
        {
            if (gtv == null || gtv.MeshGeometry == null) { Clear(); return; }
            // GTV identity is by reference, so the same Structure object keeps its layers and
            // camera.
            bool newGtv = !ReferenceEquals(displayedGtv, gtv);
            // The centers list object itself is stored, and later projections and hit tests read
            // it.
            displayedGtv = gtv; displayedCenters = centers; displayedRadius = radius;
            // A new GTV invalidates mesh caches, proxies, margin guide and selection, all built in
            // the previous GTV's scene.
            if (newGtv)
            {
                EndFastNavigation();
                selected = -1;
                drawingMeshes.Clear();
                navigationMeshes.Clear();
                marginGuideGtv = null; marginGuideMm = -1; marginGuideVisual.Content = null;
                navigationGtvModel = null; navigationAnatomyModel = null; navigationBodyModel = null;
                navigationGtvVisual.Content = null;
                navigationAnatomyVisual.Content = null;
                navigationBodyVisual.Content = null;
                ResetCamera();
            }
            // Spheres are drawn at once, before the slower layer steps begin.
            RenderSpheresOnly();
            // PTV/OAR/Body depend on richer CT geometry. Build them incrementally so
            // the WPF window remains responsive after each meaningful layer.
            if (newGtv) RebuildLayersIncrementally();
        }

        /// <summary>
        /// Draws short tubes from sampled GTV surface triangles into the GTV over the margin depth,
        /// each ending in a small crossbar, to show where the inner margin lies.
        /// </summary>
        public void SetMarginGuide(Structure gtv, double mm, bool visible)
        {
            // Hidden when switched off, when the margin is not positive, or when the GTV is not
            // the one displayed.
            if (!visible || mm <= 0 || gtv == null || !ReferenceEquals(gtv, displayedGtv))
            {
                marginGuideVisual.Content = null;
                marginGuideVisible = false;
                return;
            }
            // Same GTV and a margin within 0.001 mm of the cached one: the current guide stays.
            if (marginGuideVisible && ReferenceEquals(gtv, marginGuideGtv)
                && Math.Abs(mm - marginGuideMm) < 0.001) return;
            marginGuideVisible = true;
            marginGuideGtv = gtv; marginGuideMm = mm;
            MeshGeometry3D mesh = gtv.MeshGeometry;
            // A missing mesh or one without a full triangle leaves no guide; the cache fields
            // above are already updated.
            if (mesh == null || mesh.TriangleIndices.Count < 3) { marginGuideVisual.Content = null; return; }
            MeshGeometry3D contour = new MeshGeometry3D();
            int triangleCount = mesh.TriangleIndices.Count / 3;
            // About 200 samples: 5000 triangles give step 25 and 200 sampled triangles; fewer than
            // 400 triangles give step 1 and every one.
            int step = Math.Max(1, triangleCount / 200);
            for (int index = 0; index < triangleCount; index += step)
            {
                Point3D a = mesh.Positions[mesh.TriangleIndices[3 * index]];
                Point3D b = mesh.Positions[mesh.TriangleIndices[3 * index + 1]];
                Point3D c = mesh.Positions[mesh.TriangleIndices[3 * index + 2]];
                Point3D centroid = new Point3D((a.X+b.X+c.X)/3, (a.Y+b.Y+c.Y)/3, (a.Z+b.Z+c.Z)/3);
                Vector3D normal = Vector3D.CrossProduct(b - a, c - a);
                if (normal.LengthSquared < 1e-9) continue;
                normal.Normalize();
                Vector3D outward = normal;
                // A probe at min(0.7, mm/2) along the normal is tested; when it lies outside the
                // GTV the direction is flipped, so outward ends up pointing into the GTV.
                VVector probe = new VVector(centroid.X + normal.X * Math.Min(0.7, mm * 0.5), centroid.Y + normal.Y * Math.Min(0.7, mm * 0.5), centroid.Z + normal.Z * Math.Min(0.7, mm * 0.5));
                if (!gtv.IsPointInsideSegment(probe)) outward = -normal;
                Point3D end = centroid + outward * mm;
                // Samples whose full-depth end point falls outside the GTV are skipped, where the
                // structure is thinner than the margin.
                if (!gtv.IsPointInsideSegment(new VVector(end.X, end.Y, end.Z))) continue;
                AddSectionSegment(contour, centroid, end, 0.27);
                // Crossbar 0.84 mm long along X through the end point.
                AddSectionSegment(contour, end + new Vector3D(0.42,0,0), end - new Vector3D(0.42,0,0), 0.29);
            }
            if (contour.Positions.Count == 0) { marginGuideVisual.Content = null; return; }
            if (contour.CanFreeze) contour.Freeze();
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(205, 0, 160, 124));
            if (brush.CanFreeze) brush.Freeze();
            DiffuseMaterial material = new DiffuseMaterial(brush); if (material.CanFreeze) material.Freeze();
            // Shifted by the negated GTV center like the other layers.
            marginGuideVisual.Content = new GeometryModel3D
            {
                Geometry = contour, Material = material, BackMaterial = material,
                Transform = new TranslateTransform3D(-SceneOrigin().X, -SceneOrigin().Y, -SceneOrigin().Z)
            };
        }

        /// <summary>
        /// Requires a displayed GTV; every caller checks displayedGtv first.
        /// </summary>
        private Point3D SceneOrigin()
        {
            return new Point3D(displayedGtv.CenterPoint.x, displayedGtv.CenterPoint.y, displayedGtv.CenterPoint.z);
        }

        private void NotifyLayerState(string message, bool loading)
        {
            if (LayerStateChanged != null) LayerStateChanged(message, loading);
        }

        private void RenderBodyOnly()
        {
            if (displayedGtv == null) return;
            Model3DGroup bodyGroup = new Model3DGroup();
            bodyGroup.Children.Add(new AmbientLight(Colors.White));
            Model3DGroup navigation = new Model3DGroup();
            navigation.Children.Add(new AmbientLight(Colors.White));
            if (visibleBody != null)
            {
                // Only the alpha follows bodyOpacity; the RGB stays fixed.
                Color bodyColor = Color.FromArgb((byte)Math.Round(bodyOpacity * 255), 38, 111, 175);
                AddGhost(bodyGroup, visibleBody, SceneOrigin(), bodyColor, 6000);
                AddNavigationGhost(navigation, visibleBody, SceneOrigin(), bodyColor, 1100);
            }
            navigationBodyModel = visibleBody != null ? navigation : null;
            if (fastNavigation) { savedBodyModel = bodyGroup; navigationBodyVisual.Content = navigationBodyModel; }
            else bodyVisual.Content = bodyGroup;
            // The pending initial fit runs here once, after the first body render.
            if (initialBodyFitPending && visibleBody != null)
            {
                initialBodyFitPending = false;
                FitBody();
            }
        }

        /// <summary>
        /// Rebuilds GTV sections, organs and body in steps, each queued at Background priority so
        /// the window handles input and rendering between steps.
        /// </summary>
        private void RebuildLayersIncrementally()
        {
            // The captured revision ties every queued step to this rebuild; a later rebuild or
            // Clear makes them return without drawing.
            int revision = ++layerRevision;
            // Leaving fast navigation first keeps the parked models from coming back over the new
            // layers.
            EndFastNavigation();
            anatomyVisual.Content = null; bodyVisual.Content = null; gtvVisual.Content = null;
            navigationAnatomyModel = null; navigationBodyModel = null;
            navigationAnatomyVisual.Content = null;
            navigationBodyVisual.Content = null;
            if (displayedGtv == null)
            {
                NotifyLayerState("Sin GTV", false);
                return;
            }
            // The GTV and the body are drawn by their own steps, so they are removed from the
            // organ list.
            List<Structure> organs = visibleStructures
                .Where(s => s != displayedGtv && s != visibleBody).ToList();
            Model3DGroup anatomyGroup = new Model3DGroup();
            anatomyGroup.Children.Add(new AmbientLight(Colors.White));
            Model3DGroup navigationAnatomyGroup = new Model3DGroup();
            navigationAnatomyGroup.Children.Add(new AmbientLight(Colors.White));
            Model3DGroup gtvGroup = new Model3DGroup();
            gtvGroup.Children.Add(new AmbientLight(Colors.White));
            Point3D origin = SceneOrigin();
            // Step count: one proxy step, three section steps, one per organ and one for the body;
            // two organs and a body give 7 steps.
            int total = 1 + 3 + organs.Count + (visibleBody != null ? 1 : 0);
            int step = 0;
            NotifyLayerState("GTV obligatorio · iniciando contornos anatomicos", true);
            // The delegate reaches itself through this variable so each step can queue the next.
            Action work = null;
            work = () =>
            {
                // Each step runs only while it still belongs to the latest rebuild.
                if (revision != layerRevision) return;
                try
                {
                    if (step == 0)
                    {
                        NotifyLayerState("Preparando GTV anatomico de navegacion rapida", true);
                        BuildNavigationProxy();
                    }
                    else if (step <= 3)
                    {
                        string[] names = { "axiales", "coronales", "sagitales" };
                        NotifyLayerState("GTV " + displayedGtv.Id + " · contornos " + names[step - 1]
                            + " (" + step + "/3)", true);
                        AddGtvContourAxis(gtvGroup, displayedGtv, origin, step - 1);
                        // During a drag the contours go to the saved slot, as the body does.
                        if (fastNavigation) savedGtvModel = gtvGroup;
                        else gtvVisual.Content = gtvGroup;
                    }
                    else if (step < 4 + organs.Count)
                    {
                        int organIndex = step - 4;
                        Structure organ = organs[organIndex];
                        Color c = OrganPalette[organIndex % OrganPalette.Length];
                        NotifyLayerState("Preparando " + organ.Id + " · " + (step + 1) + "/" + total, true);
                        Color anatomyColor = Color.FromArgb(158, c.R, c.G, c.B);
                        AddGhost(anatomyGroup, organ, origin, anatomyColor, 8000);
                        AddNavigationGhost(navigationAnatomyGroup, organ, origin,
                            anatomyColor, 550);
                        // The same groups grow across steps and are assigned again, so each
                        // finished organ appears without waiting for the rest.
                        navigationAnatomyModel = navigationAnatomyGroup;
                        if (fastNavigation) { savedAnatomyModel = anatomyGroup; navigationAnatomyVisual.Content = navigationAnatomyModel; }
                        else anatomyVisual.Content = anatomyGroup;
                    }
                    else if (visibleBody != null)
                    {
                        NotifyLayerState("Preparando BODY · " + (step + 1) + "/" + total, true);
                        RenderBodyOnly();
                    }
                    // After a step the next one is queued only if no newer rebuild started
                    // meanwhile.
                    step++;
                    if (revision != layerRevision) return;
                    if (step < total)
                        Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, work);
                    else
                        NotifyLayerState("GTV visible · " + organs.Count + " OAR · visor listo", false);
                }
                catch (Exception ex)
                {
                    // An exception, such as a GTV mesh without triangles, reports its message and
                    // ends this rebuild, since no further step is queued.
                    if (revision != layerRevision) return;
                    NotifyLayerState("Error representando GTV/OAR: " + ex.Message, false);
                }
            };
            // The first step is queued rather than run, so Show returns before any layer work.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, work);
        }

        /// <summary>
        /// Builds a new sphere group from displayedCenters and displayedRadius and re-projects the
        /// selected label.
        /// </summary>
        private void RenderSpheresOnly()
        {
            if (displayedGtv == null || displayedCenters == null) return;
            Point3D origin = SceneOrigin();
            vertices.Clear();
            Model3DGroup group = new Model3DGroup();
            group.Children.Add(new AmbientLight(Color.FromRgb(177,194,215)));
            group.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1,-1,-1)));
            for (int i = 0; i < displayedCenters.Count; i++)
            {
                VVector p = displayedCenters[i];
                Color color = SphereColor(i);
                MaterialGroup material = new MaterialGroup();
                material.Children.Add(new DiffuseMaterial(new SolidColorBrush(color)));
                // The selected sphere alone gets a specular layer on top of its diffuse color.
                if (i == selected) material.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromRgb(255,249,223)), 28));
                if (material.CanFreeze) material.Freeze();
                GeometryModel3D sphere = new GeometryModel3D { Geometry = SphereGeometry, Material = material, BackMaterial = material };
                // Scale is applied before Translate, so the unit sphere is sized by the radius
                // first and then moved to its scene position.
                Matrix3D transform = Matrix3D.Identity;
                transform.Scale(new Vector3D(displayedRadius, displayedRadius, displayedRadius));
                transform.Translate(new Vector3D(p.x - origin.X, p.y - origin.Y, p.z - origin.Z));
                sphere.Transform = new MatrixTransform3D(transform);
                group.Children.Add(sphere);
                // The model-to-index map is refreshed with each rebuild.
                vertices[sphere] = i;
            }
            // Replacing the content at once swaps all spheres in a single assignment.
            sphereVisual.Content = group;
            UpdateVertexLabels();
        }

        /// <summary>
        /// HSV to RGB for sphere i; index 0 gives hue 208, saturation 0.70 and value 0.86, which
        /// comes out as RGB (66, 148, 219).
        /// </summary>
        internal static Color SphereColor(int index)
        {
            // Golden-angle hue walk keeps consecutive indices visually distinct.
            double h = (index * 137.50776405003785 + 208.0) % 360.0;
            // Saturation repeats every 3 indices and value every 4, so neighbors differ in more
            // than hue.
            double s = 0.70 + 0.06 * (index % 3);
            double v = 0.86 + 0.035 * (index % 4);
            // c is the chroma and x the second component for the 60° sector; for index 0, c =
            // 0.602 and x ≈ 0.321.
            double c = v * s, x = c * (1 - Math.Abs((h / 60.0) % 2 - 1));
            double r, g, b;
            double hh = h / 60.0;
            // hh selects the sector: for index 0, hh ≈ 3.47 picks r = 0, g = x, b = c before m =
            // 0.258 is added.
            if (hh < 1) { r = c; g = x; b = 0; }
            else if (hh < 2) { r = x; g = c; b = 0; }
            else if (hh < 3) { r = 0; g = c; b = x; }
            else if (hh < 4) { r = 0; g = x; b = c; }
            else if (hh < 5) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            double m = v - c;
            return Color.FromRgb(
                (byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255),
                (byte)Math.Round((b + m) * 255));
        }

        /// <summary>Draws 0.58 mm tubes formed by the real surface intersections with GTV planes.</summary>
        private void AddGtvContourAxis(Model3DGroup group, Structure gtv, Point3D origin, int stage)
        {
            // Stage 0 cuts along Z with 11 planes, stage 1 along Y and stage 2 along X with 7
            // each; the section mesh is computed once per GTV and stage and reused.
            MeshGeometry3D[] sections;
            if (!gtvContourMeshes.TryGetValue(gtv, out sections))
            {
                sections = new MeshGeometry3D[3];
                gtvContourMeshes.Add(gtv, sections);
            }
            if (sections[stage] == null)
            {
                MeshGeometry3D source = gtv.MeshGeometry;
                if (source == null || source.TriangleIndices.Count < 3)
                    throw new InvalidOperationException("La malla del GTV no contiene triangulos.");
                int axis = stage == 0 ? 2 : stage == 1 ? 1 : 0;
                int sectionCount = stage == 0 ? 11 : 7;
                sections[stage] = BuildRealMeshSections(source, axis, sectionCount, 0.58);
            }
            // Each stage has its own shade of blue so the three section families can be told
            // apart.
            Color c = stage == 0 ? Color.FromRgb(0, 110, 150)
                : stage == 1 ? Color.FromRgb(0, 166, 186) : Color.FromRgb(0, 83, 137);
            SolidColorBrush brush = new SolidColorBrush(c); if (brush.CanFreeze) brush.Freeze();
            DiffuseMaterial material = new DiffuseMaterial(brush); if (material.CanFreeze) material.Freeze();
            group.Children.Add(new GeometryModel3D
            {
                Geometry = sections[stage], Material = material, BackMaterial = material,
                Transform = new TranslateTransform3D(-origin.X, -origin.Y, -origin.Z)
            });
        }

        /// <summary>
        /// Axis 0 is X, 1 is Y and any other value is Z.
        /// </summary>
        private static double AxisCoordinate(Point3D p, int axis)
        {
            return axis == 0 ? p.X : axis == 1 ? p.Y : p.Z;
        }

        /// <summary>
        /// Finds where edge a–b crosses the plane at the given axis coordinate.
        /// </summary>
        private static bool EdgePlaneCross(Point3D a, Point3D b, int axis, double plane,
            out Point3D intersection)
        {
            intersection = default(Point3D);
            double da = AxisCoordinate(a, axis) - plane, db = AxisCoordinate(b, axis) - plane;
            // Both ends on one side, or an end exactly on the plane, count as no crossing.
            if ((da >= 0 && db >= 0) || (da <= 0 && db <= 0)) return false;
            // Linear interpolation: da = 2 and db = −6 give fraction 0.25, a quarter of the way
            // from a to b.
            double fraction = da / (da - db);
            // Crossings within 1e-8 of either end are rejected as well.
            if (fraction <= 1e-8 || fraction >= 1 - 1e-8) return false;
            intersection = a + (b - a) * fraction; return true;
        }

        /// <summary>
        /// Adds a five-sided open tube from a to b: two rings of 5 vertices and 10 triangles, with
        /// no caps or normals.
        /// </summary>
        private static void AddSectionSegment(MeshGeometry3D output, Point3D a, Point3D b, double radius)
        {
            Vector3D axis = b - a;
            // Segments shorter than 1e-4 mm add nothing.
            if (axis.LengthSquared < 1e-8) return; axis.Normalize();
            // Z serves as the reference unless the tube runs nearly along Z (|axis.Z| ≥ 0.88),
            // where Y gives a better-conditioned cross product.
            Vector3D reference = Math.Abs(axis.Z) < 0.88 ? new Vector3D(0,0,1) : new Vector3D(0,1,0);
            Vector3D u = Vector3D.CrossProduct(axis, reference); u.Normalize();
            Vector3D v = Vector3D.CrossProduct(axis, u); v.Normalize();
            int start = output.Positions.Count;
            for (int ring=0; ring<2; ring++)
            {
                Point3D center = ring==0?a:b;
                for (int i=0;i<5;i++)
                {
                    double theta = 2*Math.PI*i/5.0;
                    Vector3D offset = u*(radius*Math.Cos(theta)) + v*(radius*Math.Sin(theta));
                    output.Positions.Add(center + offset);
                }
            }
            for (int i=0;i<5;i++)
            {
                // Each side quad joins ring vertices i and i+1 of both rings and is split into two
                // triangles; the modulo closes the ring.
                int a0=start+i, a1=start+(i+1)%5, b0=start+5+i, b1=start+5+(i+1)%5;
                output.TriangleIndices.Add(a0); output.TriangleIndices.Add(a1); output.TriangleIndices.Add(b0);
                output.TriangleIndices.Add(a1); output.TriangleIndices.Add(b1); output.TriangleIndices.Add(b0);
            }
        }

        /// <summary>Returns the real triangle/plane intersections as display tubes.</summary>
        private static MeshGeometry3D BuildRealMeshSections(MeshGeometry3D source, int axis, int numberOfSections, double tubeDiameterMm)
        {
            // Slices the mesh with evenly spaced planes along one axis and turns each triangle's
            // crossing chord into a tube.
            MeshGeometry3D output = new MeshGeometry3D();
            Rect3D bounds = source.Bounds;
            double min = axis == 0 ? bounds.X : axis == 1 ? bounds.Y : bounds.Z;
            double size = axis == 0 ? bounds.SizeX : axis == 1 ? bounds.SizeY : bounds.SizeZ;
            // A flat extent along the axis gives an empty mesh.
            if (size <= 1e-6) return output;
            // Split equal parts through the real extent of the contour.
            double spacing = size / (numberOfSections + 1);
            double[] planes = new double[numberOfSections];
            // Planes stay strictly inside the bounds: a 44 mm extent with 11 sections gives
            // spacing 3.667 mm and planes from min + 3.667 to min + 40.33.
            for (int i=0;i<numberOfSections;i++) planes[i]=min+spacing*(i+1);
            for (int t=0;t+2<source.TriangleIndices.Count;t+=3)
            {
                Point3D a = source.Positions[source.TriangleIndices[t]];
                Point3D b = source.Positions[source.TriangleIndices[t+1]];
                Point3D c = source.Positions[source.TriangleIndices[t+2]];
                double a0=AxisCoordinate(a,axis), b0=AxisCoordinate(b,axis), c0=AxisCoordinate(c,axis);
                double tMin=Math.Min(a0,Math.Min(b0,c0)), tMax=Math.Max(a0,Math.Max(b0,c0));
                // Triangles flat in the slicing axis cannot cross a plane and are skipped.
                if (tMax-tMin<1e-7) continue;
                // Plane i sits at min + spacing·(i + 1); first..last is a candidate range that may
                // include planes beyond the triangle, and the check below drops those.
                int first=Math.Max(0,(int)Math.Floor((tMin-min)/spacing));
                int last=Math.Min(numberOfSections-1,(int)Math.Ceiling((tMax-min)/spacing));
                for (int i=first;i<=last;i++)
                {
                    double plane=planes[i];
                    if (plane<=tMin+1e-7 || plane>=tMax-1e-7) continue;
                    Point3D p0,p1,p2;
                    bool h01=EdgePlaneCross(a,b,axis,plane,out p0);
                    bool h12=EdgePlaneCross(b,c,axis,plane,out p1);
                    bool h20=EdgePlaneCross(c,a,axis,plane,out p2);
                    // A plane strictly inside a triangle's span crosses exactly two of its edges;
                    // the chord between those two crossings becomes the tube.
                    if (h01 && h12) AddSectionSegment(output,p0,p1,tubeDiameterMm*0.5);
                    else if (h12 && h20) AddSectionSegment(output,p1,p2,tubeDiameterMm*0.5);
                    else if (h20 && h01) AddSectionSegment(output,p2,p0,tubeDiameterMm*0.5);
                }
            }
            if (output.CanFreeze) output.Freeze();
            return output;
        }

        /// <summary>
        /// Adds a flat-shaded translucent surface with the same material on both faces, so inner
        /// surfaces stay visible through it.
        /// </summary>
        private void AddGhost(Model3DGroup group, Structure structure, Point3D origin, Color shade, int triangleBudget)
        {
            MeshGeometry3D mesh = GetDrawingMesh(structure, triangleBudget);
            if (mesh == null) return;
            SolidColorBrush brush = new SolidColorBrush(shade); if (brush.CanFreeze) brush.Freeze();
            DiffuseMaterial material = new DiffuseMaterial(brush); if (material.CanFreeze) material.Freeze();
            GeometryModel3D ghost = new GeometryModel3D
            {
                Geometry = mesh, Material = material, BackMaterial = material,
                Transform = new TranslateTransform3D(-origin.X, -origin.Y, -origin.Z)
            };
            group.Children.Add(ghost);
        }

        /// <summary>
        /// Same as AddGhost but with the lighter drag mesh.
        /// </summary>
        private void AddNavigationGhost(Model3DGroup group, Structure structure, Point3D origin,
            Color shade, int triangleBudget)
        {
            MeshGeometry3D mesh = GetNavigationMesh(structure, triangleBudget);
            if (mesh == null) return;
            SolidColorBrush brush = new SolidColorBrush(shade);
            if (brush.CanFreeze) brush.Freeze();
            DiffuseMaterial material = new DiffuseMaterial(brush);
            if (material.CanFreeze) material.Freeze();
            GeometryModel3D ghost = new GeometryModel3D
            {
                Geometry = mesh, Material = material, BackMaterial = material,
                Transform = new TranslateTransform3D(-origin.X, -origin.Y, -origin.Z)
            };
            // The model is frozen only when its mesh already is, such as reduced meshes; a
            // structure's own mesh passed through unchanged keeps the model unfrozen.
            if (mesh.IsFrozen && ghost.CanFreeze) ghost.Freeze();
            group.Children.Add(ghost);
        }

        /// <summary>
        /// The first call per structure fixes its drag mesh; later budgets are ignored.
        /// </summary>
        private MeshGeometry3D GetNavigationMesh(Structure structure, int budget)
        {
            MeshGeometry3D cached;
            if (navigationMeshes.TryGetValue(structure, out cached)) return cached;
            MeshGeometry3D source;
            // Without a cached drawing mesh, one is made with the navigation budget and also
            // becomes the structure's drawing mesh.
            if (!drawingMeshes.TryGetValue(structure, out source))
                source = GetDrawingMesh(structure, budget);
            if (source == null) return null;
            // Example: a body whose drawing mesh has 6000 triangles is reduced again toward 1100;
            // one already within budget is reused as is.
            cached = source.TriangleIndices.Count / 3 > budget
                ? ReduceMeshForDisplay(source, budget) : source;
            navigationMeshes[structure] = cached;
            return cached;
        }

        /// <summary>
        /// Structures within budget use their own mesh; larger ones get a reduced copy, and either
        /// is cached under the structure.
        /// </summary>
        private MeshGeometry3D GetDrawingMesh(Structure structure, int budget)
        {
            MeshGeometry3D cached;
            if (drawingMeshes.TryGetValue(structure, out cached)) return cached;
            MeshGeometry3D original = structure.MeshGeometry;
            if (original == null) return null;
            int triangles = original.TriangleIndices.Count / 3;
            if (triangles <= budget)
            {
                drawingMeshes[structure] = original;
                return original;
            }
            MeshGeometry3D reduced = ReduceMeshForDisplay(original, budget);
            drawingMeshes[structure] = reduced;
            return reduced;
        }

        /// <summary>
        /// Vertex clustering: every vertex snaps to the first vertex seen in its cubic grid cell,
        /// and triangles with two corners in one cell are dropped.
        /// </summary>
        private static MeshGeometry3D ReduceMeshForDisplay(MeshGeometry3D original, int budget)
        {
            Rect3D b = original.Bounds;
            double maxAxis = Math.Max(1.0, Math.Max(b.SizeX, Math.Max(b.SizeY, b.SizeZ)));
            // Cell edge from budget: 8000 gives (3200)^(1/3) ≈ 14.7 cells along the largest axis,
            // so about 10.2 mm for a 150 mm organ; budgets below about 1280 use 8 cells.
            double cell = maxAxis / Math.Max(8.0, Math.Pow(budget / 2.5, 1.0 / 3.0));
            MeshGeometry3D result = original;
            // Up to three passes, each with cells 1.65 times larger; the third pass is returned
            // even if it still exceeds the budget.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                Dictionary<SpatialCell, int> indexByCell = new Dictionary<SpatialCell, int>(
                    Math.Min(original.Positions.Count, budget * 8));
                List<Point3D> points = new List<Point3D>();
                int[] mapped = new int[original.Positions.Count];
                for (int i = 0; i < original.Positions.Count; i++)
                {
                    Point3D p = original.Positions[i];
                    int ix = (int)Math.Floor((p.X - b.X) / cell);
                    int iy = (int)Math.Floor((p.Y - b.Y) / cell);
                    int iz = (int)Math.Floor((p.Z - b.Z) / cell);
                    SpatialCell key = new SpatialCell(ix, iy, iz);
                    int j;
                    if (!indexByCell.TryGetValue(key, out j))
                    {
                        j = points.Count;
                        indexByCell[key] = j;
                        points.Add(p);
                    }
                    mapped[i] = j;
                }
                List<int> remapped = new List<int>();
                for (int t = 0; t + 2 < original.TriangleIndices.Count; t += 3)
                {
                    int v0 = mapped[original.TriangleIndices[t]];
                    int v1 = mapped[original.TriangleIndices[t + 1]];
                    int v2 = mapped[original.TriangleIndices[t + 2]];
                    if (v0 == v1 || v1 == v2 || v0 == v2) continue;
                    remapped.Add(v0); remapped.Add(v1); remapped.Add(v2);
                }
                // When every triangle collapses the original mesh is returned unchanged.
                if (remapped.Count == 0) return original;
                MeshGeometry3D next = new MeshGeometry3D();
                foreach (Point3D p in points) next.Positions.Add(p);
                foreach (int idx in remapped) next.TriangleIndices.Add(idx);
                if (next.CanFreeze) next.Freeze();
                result = next;
                if (remapped.Count / 3 <= budget) break;
                cell *= 1.65;
            }
            return result;
        }

        /// <summary>Value key for a spatial display cell during mesh reduction.</summary>
        private struct SpatialCell : IEquatable<SpatialCell>
        {
            /// <summary>
            /// Integer cell indices; equality compares all three, making the struct a value key for
            /// the dictionary.
            /// </summary>
            public readonly int X;
            public readonly int Y;
            public readonly int Z;

            public SpatialCell(int x, int y, int z)
            {
                X = x; Y = y; Z = z;
            }

            public bool Equals(SpatialCell other)
            {
                return X == other.X && Y == other.Y && Z == other.Z;
            }

            public override bool Equals(object value)
            {
                return value is SpatialCell && Equals((SpatialCell)value);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Mixes the three indices by multiplication and XOR; unchecked lets the
                    // products wrap instead of throwing.
                    return X * 73856093 ^ Y * 19349663 ^ Z * 83492791;
                }
            }
        }

        /// <summary>
        /// UV sphere with 12 latitude bands and 18 longitude steps: 13 × 19 = 247 vertices and 432
        /// triangles, with the seam and pole vertices repeated.
        /// </summary>
        private static MeshGeometry3D SphereMesh()
        {
            MeshGeometry3D mesh = new MeshGeometry3D();
            int lat = 12, lon = 18;
            for (int i = 0; i <= lat; i++)
            {
                double phi = Math.PI * i / lat;
                for (int j = 0; j <= lon; j++)
                {
                    double theta = 2 * Math.PI * j / lon;
                    // On a unit sphere the position and the outward normal are the same vector.
                    Vector3D n = new Vector3D(Math.Sin(phi) * Math.Cos(theta), Math.Sin(phi) * Math.Sin(theta), Math.Cos(phi));
                    mesh.Positions.Add(new Point3D(n.X, n.Y, n.Z)); mesh.Normals.Add(n);
                }
            }
            for (int i = 0; i < lat; i++)
                for (int j = 0; j < lon; j++)
                {
                    // a is the quad's lower-left vertex; each quad is split into two triangles
                    // sharing the diagonal a+1 to a+lon+1.
                    int a = i * (lon + 1) + j;
                    mesh.TriangleIndices.Add(a); mesh.TriangleIndices.Add(a + lon + 1); mesh.TriangleIndices.Add(a + 1);
                    mesh.TriangleIndices.Add(a + 1); mesh.TriangleIndices.Add(a + lon + 1); mesh.TriangleIndices.Add(a + lon + 2);
                }
            // Frozen so every sphere model can share it.
            mesh.Freeze();
            return mesh;
        }
    }

    /// <summary>
    /// Entry point that the planning system creates and calls: a panel of inputs beside the 3D
    /// viewer. It keeps no field of a WPF type, so CreateLatticeStructure also runs without WPF.
    /// </summary>
    public class Script
    {
        /// <summary>
        /// Builds the panel and viewer as locals; the handlers share the captured centers,
        /// centersRadius and scene.
        /// </summary>
        public void Execute(ScriptContext context, Window window)
        {
            StructureSet structureSet = context.StructureSet;
            // Only non-empty structures feed the GTV box and the organ list.
            List<Structure> structures = structureSet.Structures.Where(s => !s.IsEmpty).ToList();
            // The body is the first EXTERNAL-typed structure, or null when there is none.
            Structure body = structures.FirstOrDefault(s => s.DicomType == "EXTERNAL");
            // The reserve is added to the inner margin both for the guide and for center
            // placement.
            double reserve = LatticeGeometryEngine.CtGeometrySafetyReserveMm(structureSet.Image);
            LatticeScene3D scene = new LatticeScene3D();
            // Replaced by each compute and by each GTV change, and read by the create button.
            IList<VVector> centers = new List<VVector>();
            double centersRadius = 0;

            ComboBox gtvBox = new ComboBox { ItemsSource = structures, DisplayMemberPath = "Id" };
            TextBox radiusBox = new TextBox { Text = "7.5" }, spacingBox = new TextBox { Text = "30" },
                marginBox = new TextBox { Text = "5" }, countBox = new TextBox { Text = "10" },
                organMarginBox = new TextBox { Text = "5" };
            ListBox organList = new ListBox
            {
                ItemsSource = structures.Where(s => s != body).ToList(), DisplayMemberPath = "Id",
                SelectionMode = SelectionMode.Multiple, Height = 120
            };
            Button computeButton = new Button { Content = "Calcular esferas", Margin = new Thickness(0, 8, 0, 0) };
            ListBox centerList = new ListBox { Height = 140 };
            CheckBox marginGuideBox = new CheckBox { Content = "Guia de margen interno (margen + reserva CT)", Margin = new Thickness(0, 8, 0, 0) };
            Slider bodyOpacity = new Slider { Minimum = 0.06, Maximum = 0.48, Value = 0.22 };
            Button fitButton = new Button { Content = "Ajustar al cuerpo" }, resetButton = new Button { Content = "Restablecer vista" };
            Button createButton = new Button { Content = "Crear estructura de esferas", Margin = new Thickness(0, 8, 0, 0) };
            TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

            // The guide depth is inner margin plus reserve; an unreadable margin only sets the
            // status text and leaves the guide as it was.
            Action updateMarginGuide = () =>
            {
                double margin;
                if (!TryReadMm(marginBox.Text, out margin)) { status.Text = "Margen interno no valido."; return; }
                scene.SetMarginGuide(gtvBox.SelectedItem as Structure, margin + reserve, marginGuideBox.IsChecked == true);
            };
            // A GTV change empties the centers, so creating refuses until spheres are computed for
            // the new GTV.
            gtvBox.SelectionChanged += (s, e) =>
            {
                centers = new List<VVector>();
                centerList.ItemsSource = null;
                scene.ShowGtvOnly(gtvBox.SelectedItem as Structure);
                updateMarginGuide();
            };
            // SelectedItems follows selection order, which SetAdditionalStructures compares as a
            // sequence.
            organList.SelectionChanged += (s, e) => scene.SetAdditionalStructures(organList.SelectedItems.Cast<Structure>(), body);
            computeButton.Click += (s, e) =>
            {
                Structure gtv = gtvBox.SelectedItem as Structure;
                double radius, spacing, margin, organMargin;
                int count;
                if (gtv == null) { status.Text = "Seleccione un GTV."; return; }
                // Any unreadable field stops the compute with a single message.
                if (!TryReadMm(radiusBox.Text, out radius) || !TryReadMm(spacingBox.Text, out spacing)
                    || !TryReadMm(marginBox.Text, out margin) || !TryReadMm(organMarginBox.Text, out organMargin)
                    || !int.TryParse(countBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
                {
                    status.Text = "Valor no valido: revise radio, separacion, margenes y numero de esferas.";
                    return;
                }
                // Every selected organ except the GTV gets the same margin and its mesh bounds.
                List<OrganExclusion> exclusions = organList.SelectedItems.Cast<Structure>().Where(o => o != gtv)
                    .Select(o => new OrganExclusion { Organ = o, MarginMm = organMargin, Bounds = o.MeshGeometry.Bounds }).ToList();
                LatticeGeometryEngine.PlacementResult result =
                    LatticeGeometryEngine.FindCentersDetailed(gtv, radius, spacing, margin, count, reserve, exclusions);
                centers = result.Centers;
                centersRadius = radius;
                // The returned centers and radius replace the preview; for the same GTV only
                // spheres are redrawn.
                scene.Show(gtv, centers, radius);
                updateMarginGuide();
                status.Text = result.Diagnostic;
                // Center text uses the same VS numbering as the 3D labels, with one decimal in mm.
                centerList.ItemsSource = centers.Select((c, i) => string.Format(CultureInfo.InvariantCulture,
                    "VS{0:D2}  ({1:F1}, {2:F1}, {3:F1}) mm", i + 1, c.x, c.y, c.z)).ToList();
            };
            // A cleared list selection passes -1, which removes the highlight.
            centerList.SelectionChanged += (s, e) => scene.SelectVertex(centerList.SelectedIndex);
            // A picked sphere selects its list row, whose SelectionChanged then highlights it in
            // 3D.
            scene.VertexClicked += index => centerList.SelectedIndex = index;
            // Layer progress messages replace any status text, including an earlier placement
            // diagnostic.
            scene.LayerStateChanged += (message, loading) => status.Text = message;
            marginGuideBox.Checked += (s, e) => updateMarginGuide();
            marginGuideBox.Unchecked += (s, e) => updateMarginGuide();
            bodyOpacity.ValueChanged += (s, e) => scene.SetBodyOpacity(e.NewValue);
            fitButton.Click += (s, e) => scene.FitBody();
            resetButton.Click += (s, e) => scene.ResetCamera();
            createButton.Click += (s, e) =>
            {
                try
                {
                    // Writes the centers and radius from the last compute, not the current text
                    // box values.
                    Structure created = CreateLatticeStructure(context.Patient, structureSet, centers, centersRadius);
                    status.Text = "Estructura " + created.Id + " creada con " + centers.Count + " esferas.";
                }
                catch (Exception ex) { status.Text = "No se pudo crear la estructura: " + ex.Message; }
            };

            StackPanel panel = new StackPanel { Margin = new Thickness(10) };
            AddLabeled(panel, "GTV", gtvBox);
            AddLabeled(panel, "Radio de esfera (mm)", radiusBox);
            AddLabeled(panel, "Separacion entre centros (mm)", spacingBox);
            AddLabeled(panel, "Margen interno (mm)", marginBox);
            AddLabeled(panel, "Numero de esferas", countBox);
            AddLabeled(panel, "Organos protegidos", organList);
            AddLabeled(panel, "Margen de organos (mm)", organMarginBox);
            panel.Children.Add(computeButton);
            AddLabeled(panel, "Esferas", centerList);
            panel.Children.Add(marginGuideBox);
            AddLabeled(panel, "Opacidad del cuerpo", bodyOpacity);
            panel.Children.Add(fitButton);
            panel.Children.Add(resetButton);
            panel.Children.Add(createButton);
            panel.Children.Add(status);

            Grid viewer = new Grid { Background = new SolidColorBrush(Color.FromRgb(246, 248, 251)) };
            scene.AxisWidget.HorizontalAlignment = HorizontalAlignment.Left;
            scene.AxisWidget.VerticalAlignment = VerticalAlignment.Bottom;
            // InputLayer is added last so it lies on top and gets the mouse; the labels and axis
            // widget underneath are not hit-testable.
            viewer.Children.Add(scene.Viewport);
            viewer.Children.Add(scene.VertexLabels);
            viewer.Children.Add(scene.AxisWidget);
            viewer.Children.Add(scene.InputLayer);
            Grid root = new Grid();
            // Fixed 320 px input column; the viewer takes the rest.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Grid.SetColumn(viewer, 1);
            root.Children.Add(viewer);
            window.Title = "LATTICE Optimizer v17";
            window.Width = 1280; window.Height = 860;
            window.Content = root;

            // Order matters: the fit is requested first, the body is stored while no GTV is shown,
            // and selecting a GTV-typed structure starts the layer build whose body step performs
            // the fit.
            scene.RequestInitialBodyFit();
            scene.SetAdditionalStructures(new List<Structure>(), body);
            gtvBox.SelectedItem = structures.FirstOrDefault(s => s.DicomType == "GTV");
        }

        /// <summary>
        /// Writes each sphere as contours of one new structure. Its signature holds no WPF type, so
        /// it runs without WPF.
        /// </summary>
        internal static Structure CreateLatticeStructure(Patient patient, StructureSet structureSet, IList<VVector> centers, double radius)
        {
            // Empty centers throw before any modification begins.
            if (centers.Count == 0) throw new InvalidOperationException("Calcule las esferas antes de crear la estructura.");
            patient.BeginModifications();
            // AddStructure takes the DICOM type first and the Id second.
            Structure lattice = structureSet.AddStructure("PTV", "LATTICE");
            foreach (VVector center in centers) LatticeContourWriter.SphereContours(lattice, structureSet.Image, center, radius);
            return lattice;
        }

        /// <summary>
        /// Commas become dots before an invariant parse, so "7,5" reads as 7.5; text with both
        /// separators, such as "1,234.5", fails.
        /// </summary>
        private static bool TryReadMm(string text, out double value)
        {
            return double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Adds a caption above the control in the panel's vertical order.
        /// </summary>
        private static void AddLabeled(Panel panel, string label, UIElement control)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) });
            panel.Children.Add(control);
        }
    }
}
