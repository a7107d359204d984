/*
 * Renders an artwork bitmap on a WPF 3D grid mesh whose vertices are pushed toward the camera,
 * with a canvas of drifting spark ellipses on top, and animates both from the pointer. The
 * constructor computes base vertices and per-vertex wind weights once. It inserts the viewport and
 * the spark canvas beneath the container's existing children, hooks window events and starts a
 * render-priority timer. Mouse handlers set a target offset in -1..1. Each tick eases toward that
 * target, adds a slow sway and calls Pose, which moves the camera and rebuilds mesh positions from
 * the stored base vertices. SetEnabled and Dispose stop the timer, and Dispose also unhooks the
 * window events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Meltalor
{
    public sealed class Scene3D : IDisposable
    {
        /// <summary>
        /// Grid cell counts: 65 x 41 = 2665 vertices and 64 x 40 x 2 = 5120 triangles.
        /// </summary>
        private const int Columns = 64, Rows = 40;
        private const double Width = 1278, Height = 580, CameraDistance = 18;
        private readonly Window host;
        private readonly MeshGeometry3D mesh = new MeshGeometry3D();
        private readonly PerspectiveCamera camera = new PerspectiveCamera();
        private readonly DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Render);
        private readonly Canvas sparks = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        /// <summary>
        /// Both arrays are row-major with Columns + 1 entries per row; Pose reads them every frame
        /// and never changes them.
        /// </summary>
        private readonly Point3D[] baseVertices = new Point3D[(Columns + 1) * (Rows + 1)];
        private readonly double[] capeWeights = new double[(Columns + 1) * (Rows + 1)];
        private readonly Ellipse[] particles = new Ellipse[38];
        /// <summary>
        /// Parallel to particles. Depth runs from 0.2 to 1 and scales each spark's size, opacity,
        /// rise speed and parallax.
        /// </summary>
        private readonly double[] particleX = new double[38], particleY = new double[38], particleDepth = new double[38];
        private bool enabled = true, disposed;
        private DateTime last = DateTime.UtcNow;
        private double targetX, targetY, currentX, currentY, time;

        public Viewport3D Viewport { get; private set; }
        public Point3D CameraPosition { get { return camera.Position; } }
        public int TriangleCount { get { return mesh.TriangleIndices.Count / 3; } }

        public Scene3D(Window window, Grid container, BitmapSource artwork)
        {
            host = window;
            Viewport = new Viewport3D { IsHitTestVisible = false, ClipToBounds = true };
            camera.FieldOfView = 45; camera.NearPlaneDistance = .1; camera.FarPlaneDistance = 80;
            camera.UpDirection = new Vector3D(0, 1, 0);
            Viewport.Camera = camera;
            double imageAspect = Width / Height;
            double textureAspect = artwork.PixelWidth / (double)artwork.PixelHeight;
            // Ratio of the artwork's aspect to the surface's; below 1 the artwork is taller, so
            // only a centered horizontal band of it is shown. Example: a 1920x1080 artwork gives
            // 1.778 / 2.203, about 0.81.
            double heightRatio = textureAspect / imageAspect;
            // Half the visible width at the camera distance for a 45 degree (horizontal) field of
            // view, widened by 6 percent; with distance 18 this is about 7.9.
            double halfWidth = CameraDistance * Math.Tan(22.5 * Math.PI / 180) * 1.06;
            // Derived from the surface aspect: about 7.9 / 2.203 ≈ 3.6.
            double halfHeight = halfWidth / imageAspect;
            var points = new Point3DCollection(baseVertices.Length);
            var uvs = new PointCollection(baseVertices.Length);
            for (int row = 0; row <= Rows; row++)
                for (int column = 0; column <= Columns; column++)
                {
                    double u = column / (double)Columns, v = row / (double)Rows;
                    // Maps grid v into the artwork's own vertical coordinate, matching the Viewbox
                    // crop below. With a ratio of 0.81, v = 0 gives 0.095 and v = 1 gives 0.905.
                    double artworkV = (v - .5) * heightRatio + .5;
                    double goldMask = (1 - Smooth(.31, .43, u)) * Smooth(.14, .36, artworkV);
                    double cape = Smooth(.63, 1, artworkV);
                    double columnLight = (1 - Smooth(.04, .22, artworkV)) * (1 - Smooth(.30, .63, u));
                    // Depth is a 0.15 baseline plus weighted smoothstep masks over regions of the
                    // artwork.
                    double towardCamera = .15 + goldMask * 3.2 + cape * .6 + columnLight * .9;
                    // Shrinks X and Y by (18 - z) / 18 so a raised vertex projects to the same
                    // screen point as if flat; z = 3.35 gives about 0.81. The relief only shows
                    // once the camera moves.
                    double perspective = 1 - towardCamera / CameraDistance;
                    var point = new Point3D((u - .5) * 2 * halfWidth * perspective, (.5 - v) * 2 * halfHeight * perspective, towardCamera);
                    // Columns + 1 is the number of vertices in a row.
                    int index = row * (Columns + 1) + column;
                    baseVertices[index] = point;
                    points.Add(point);
                    uvs.Add(new System.Windows.Point(u, v));
                    // Only vertices with u below about .31 and artworkV between .23 and .94 get a
                    // nonzero weight, so only that patch waves in Pose.
                    capeWeights[index] = (1 - Smooth(.16, .31, u)) * Smooth(.23, .40, artworkV) * (1 - Smooth(.75, .94, artworkV));
                }
            var indices = new Int32Collection(Rows * Columns * 6);
            for (int row = 0; row < Rows; row++)
                for (int column = 0; column < Columns; column++)
                {
                    // a is the cell's top-left vertex, b the one to its right, c the one below a,
                    // and d the one below b; each cell becomes two triangles.
                    int a = row * (Columns + 1) + column, b = a + 1, c = a + Columns + 1, d = c + 1;
                    indices.Add(a); indices.Add(c); indices.Add(b);
                    indices.Add(b); indices.Add(c); indices.Add(d);
                }
            mesh.Positions = points; mesh.TextureCoordinates = uvs; mesh.TriangleIndices = indices;
            // The Viewbox crops the same centered band that heightRatio described, so texture
            // coordinates 0..1 land on the visible part of the artwork.
            var paint = new ImageBrush(artwork)
            {
                ViewportUnits = BrushMappingMode.RelativeToBoundingBox,
                ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                Viewbox = new Rect(0, (1 - heightRatio) / 2, 1, heightRatio),
                Stretch = Stretch.Fill
            };
            paint.Freeze();
            var material = new DiffuseMaterial(paint); material.Freeze();
            // BackMaterial keeps triangles visible when their back face points at the camera.
            var model = new GeometryModel3D(mesh, material) { BackMaterial = material };
            Viewport.Children.Add(new ModelVisual3D { Content = new AmbientLight(System.Windows.Media.Colors.White) });
            Viewport.Children.Add(new ModelVisual3D { Content = model });
            // Indices 0 and 1 put the viewport beneath everything already in the container, with
            // the sparks directly above it.
            container.Children.Insert(0, Viewport);
            container.Children.Insert(1, sparks);
            // A fixed seed gives the same spark layout on every run.
            var random = new Random(27);
            for (int i = 0; i < particles.Length; i++)
            {
                particleX[i] = random.NextDouble() * Width;
                particleY[i] = random.NextDouble() * Height;
                particleDepth[i] = .2 + random.NextDouble() * .8;
                // Diameter runs from 1.4 to 3 and alpha from 65 to 145 as depth grows.
                var spark = new Ellipse
                {
                    Width = 1 + particleDepth[i] * 2, Height = 1 + particleDepth[i] * 2,
                    Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(45 + particleDepth[i] * 100), 255, 166, 76)),
                    IsHitTestVisible = false
                };
                particles[i] = spark;
                sparks.Children.Add(spark);
            }
            host.PreviewMouseMove += MouseMoved;
            host.MouseLeave += MouseLeft;
            host.Closed += Closed;
            // About 30 ticks per second.
            timer.Interval = TimeSpan.FromMilliseconds(33);
            timer.Tick += Tick;
            // Sets the rest pose before the first tick.
            Pose(0, 0, 0);
            timer.Start();
        }

        /// <summary>
        /// Smoothstep: 0 at or below a, 1 at or above b, with an eased curve between; the midpoint
        /// gives 0.5.
        /// </summary>
        private static double Smooth(double a, double b, double value)
        {
            double v = Math.Max(0, Math.Min(1, (value - a) / (b - a)));
            return v * v * (3 - 2 * v);
        }

        private void MouseMoved(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Point p = e.GetPosition(Viewport);
            // Before layout the actual size is zero, which would divide by zero below.
            if (Viewport.ActualWidth <= 0 || Viewport.ActualHeight <= 0)
                return;
            // The pointer at the viewport center maps to 0 and the edges to ±1; positions outside
            // are clamped.
            targetX = Math.Max(-1, Math.Min(1, (p.X / Viewport.ActualWidth - .5) * 2));
            targetY = Math.Max(-1, Math.Min(1, (p.Y / Viewport.ActualHeight - .5) * 2));
        }

        private void MouseLeft(object sender, System.Windows.Input.MouseEventArgs e) { targetX = targetY = 0; }
        private void Closed(object sender, EventArgs e) { Dispose(); }

        private void Tick(object sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            // Capping elapsed at 65 ms stops a stalled frame from jumping the animation. last is
            // updated even on paused ticks, so time spent paused is never counted.
            double elapsed = Math.Min(.065, (now - last).TotalSeconds); last = now;
            if (!enabled || !host.IsVisible || host.WindowState == WindowState.Minimized) return;
            time += elapsed;
            // Frame-rate independent exponential easing: at 33 ms, blend ≈ 0.166 of the remaining
            // distance per tick.
            double blend = 1 - Math.Exp(-elapsed * 5.5);
            currentX += (targetX - currentX) * blend; currentY += (targetY - currentY) * blend;
            // Adds a slow sway of at most 0.19 horizontally and 0.1 vertically to the eased
            // pointer.
            Pose(currentX + Math.Sin(time * .32) * .19, currentY + Math.Cos(time * .27) * .1, time);
            // Overwrites the spark positions Pose just set, so the sparks' parallax follows the
            // eased pointer without the sway term.
            for (int i = 0; i < particles.Length; i++)
            {
                particleY[i] -= elapsed * (7 + particleDepth[i] * 16);
                particleX[i] += Math.Sin(time * .4 + i) * elapsed * 4;
                // Sparks rise at 7 to 23 units per second and wrap from 8 above the top to 8 below
                // the bottom.
                if (particleY[i] < -8) particleY[i] = Height + 8;
                Canvas.SetLeft(particles[i], particleX[i] + currentX * particleDepth[i] * CameraDistance);
                Canvas.SetTop(particles[i], particleY[i] + currentY * particleDepth[i] * 10);
            }
        }

        /// <summary>Poses the camera and painted surface from normalized pointer x/y and phase.</summary>
        public void Pose(double x, double y, double phase)
        {
            // Small camera offsets: x = 1 moves the camera 0.3 units sideways.
            double yaw = x * .30, pitch = -y * .19;
            camera.Position = new Point3D(yaw, pitch, CameraDistance);
            // The look direction turns back by 0.32 of the offset, so the view stays near the
            // center while parallax appears.
            camera.LookDirection = new Vector3D(-yaw * .32, -pitch * .32, -CameraDistance);
            var points = new Point3DCollection(baseVertices.Length);
            for (int i = 0; i < baseVertices.Length; i++)
            {
                Point3D p = baseVertices[i];
                // A wave travelling along Y, scaled by the vertex's cape weight; vertices with
                // weight 0 stay at their base position.
                double wind = Math.Sin(p.Y * 3.3 - phase * 1.35) * capeWeights[i];
                p.X += wind * .023; p.Z += wind * .035;
                points.Add(p);
            }
            // A fresh collection is assigned each frame rather than the existing one being
            // mutated.
            mesh.Positions = points;
            for (int i = 0; i < particles.Length; i++)
            {
                Canvas.SetLeft(particles[i], particleX[i] + x * particleDepth[i] * CameraDistance);
                Canvas.SetTop(particles[i], particleY[i] + y * particleDepth[i] * 10);
            }
        }

        /// <summary>
        /// Enabling resets last so the next tick's elapsed excludes the pause. Disabling clears all
        /// offsets and shows the rest pose.
        /// </summary>
        public void SetEnabled(bool value)
        {
            enabled = value;
            if (value) { last = DateTime.UtcNow; timer.Start(); }
            else { timer.Stop(); targetX = targetY = currentX = currentY = 0; Pose(0, 0, 0); }
        }

        public void Dispose()
        {
            // Repeated calls, including the one triggered by the window's Closed event, do nothing
            // after the first.
            if (disposed) return;
            disposed = true; timer.Stop(); timer.Tick -= Tick;
            host.PreviewMouseMove -= MouseMoved; host.MouseLeave -= MouseLeft; host.Closed -= Closed;
        }
    }
}
