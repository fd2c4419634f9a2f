/*
 * Draws holiday art into an Avalonia DrawingContext. Small colour helpers (Fade, Lighter, Darker,
 * Shine, Solid) feed shape primitives such as Bauble, Balloon, Heart, Star, Flower and Polygon,
 * and four entry points compose them: DrawTakenMark reads the occasion from Festive.Current,
 * DrawTileDecoration is handed one, and DrawBack and DrawFront paint a HolidayMotion scene behind
 * and in front of the log-in box. The class keeps no state beyond its four palette colours, and
 * every call builds fresh brushes, pens and geometries. Transforms and clips are pushed in using
 * blocks, so each is popped before the method that pushed it returns.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Collections;
using ZalmeVex.Till;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalmeVex.Avalonia.Controls
{
    /// <summary>
    /// The drawing room of <see cref="Festive"/>: every version of every holiday vignette.
    /// </summary>
    public static class HolidayArt
    {
        /// <summary>
        /// Shared palette, reused by the stamps, the tile decorations and the scene pieces.
        /// </summary>
        public static readonly Color Red = Color.FromRgb(0xE5, 0x39, 0x35);
        public static readonly Color Gold = Color.FromRgb(0xFF, 0xD5, 0x4F);
        public static readonly Color Pink = Color.FromRgb(0xF0, 0x62, 0x92);
        public static readonly Color Orange = Color.FromRgb(0xFF, 0x5A, 0x00);

        /// <summary>A System.Drawing colour as an Avalonia one.</summary>
        public static Color Of(System.Drawing.Color c) => Color.FromArgb(c.A, c.R, c.G, c.B);

        /// <summary>
        /// Scales the colour's own alpha rather than replacing it. The factor is clamped first, so
        /// out-of-range values cannot wrap the byte: 0.5 on A=255 gives 127.5, which Math.Round
        /// takes to 128.
        /// </summary>
        public static Color Fade(Color c, double alpha) =>
            Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * c.A), c.R, c.G, c.B);

        /// <summary>
        /// Moves each channel halfway to white with integer division and keeps alpha. For example
        /// R=0xE5 (229) becomes 229 + 26/2 = 242, and no channel can pass 255.
        /// </summary>
        public static Color Lighter(Color c) => Color.FromArgb(c.A,
            (byte)(c.R + (255 - c.R) / 2), (byte)(c.G + (255 - c.G) / 2), (byte)(c.B + (255 - c.B) / 2));

        /// <summary>
        /// Cuts each channel to 60% with integer arithmetic and keeps alpha, so 229 becomes 1374/10
        /// = 137.
        /// </summary>
        public static Color Darker(Color c) =>
            Color.FromArgb(c.A, (byte)(c.R * 6 / 10), (byte)(c.G * 6 / 10), (byte)(c.B * 6 / 10));

        /// <summary>A sphere: a highlight over its own colour over a darker edge.</summary>
        public static IBrush Shine(Rect bounds, Point focus, Color centre, Color edge) => new RadialGradientBrush
        {
            GradientOrigin = new RelativePoint(
                bounds.Width <= 0 ? 0.5 : (focus.X - bounds.X) / bounds.Width,
                bounds.Height <= 0 ? 0.5 : (focus.Y - bounds.Y) / bounds.Height, RelativeUnit.Relative),
            GradientStops = new GradientStops
            {
                new GradientStop(centre, 0.0),
                new GradientStop(edge, 1.0),
            },
        };

        /// <summary>
        /// Builds a new brush on every call; nothing is cached or shared between draws.
        /// </summary>
        private static SolidColorBrush Solid(Color c) => new(c);

        // ---- the till's "stamp" -----------------------------------------------------
        // Drawn on a tile someone has already visited, so a holiday is never a reason to
        // lose track of who has been helped, and never changes the proportions of any till.

        /// <summary>The day's visited-customer mark when a festival has it; false otherwise.</summary>
        public static bool DrawTakenMark(DrawingContext g, Rect dot, double alpha = 1)
        {
            // The null check comes before the festival lookup, so a null context throws even when
            // no festival is active.
            ArgumentNullException.ThrowIfNull(g);
            // The shape depends only on the occasion that Festive.Current reports at draw time.
            var occasion = Festive.Current.Occasion;
            // Returning false without drawing lets the caller fall back to its ordinary visited
            // mark.
            if (occasion == Occasion.None) return false;
            var centre = dot.Center;
            // The radius is 0.62 of the dot's width, larger than the dot's own half-width of 0.5,
            // so the mark spills slightly past the dot. A 20-wide dot gives a radius of 12.4.
            var radius = dot.Width * 0.62;

            // An occasion other than None that has no case here draws nothing but still returns
            // true.
            switch (occasion)
            {
                case Occasion.Christmas:
                case Occasion.Winter:
                    Bauble(g, centre, radius, Red, alpha);
                    break;
                case Occasion.Easter:
                    Balloon(g, centre, radius, Orange, alpha);
                    break;
                case Occasion.Valentines:
                    // The heart gets 1.15 times the radius and a white rim, unlike the other two
                    // stamps.
                    Heart(g, centre, radius * 1.15, Red, alpha, rim: true);
                    break;
            }
            return true;
        }

        /// <summary>
        /// The cap is painted first and the sphere over it. The cap spans c.Y-1.32r to c.Y-0.87r
        /// while the disc's top is c.Y-r, so the disc covers the cap's lower 0.13r.
        /// </summary>
        public static void Bauble(DrawingContext g, Point c, double radius, Color colour, double alpha = 1)
        {
            ArgumentNullException.ThrowIfNull(g);
            // The cap and hanger above, off the disc like a real one.
            g.FillRectangle(Solid(Fade(Color.FromRgb(0xD6, 0xA0, 0x00), alpha)),
                new Rect(c.X - radius * 0.35, c.Y - radius * 1.32, radius * 0.7, radius * 0.45));

            // This square only places the gradient's origin. The ellipse itself is drawn from the
            // centre and radius.
            var bounds = new Rect(c.X - radius, c.Y - radius, radius * 2, radius * 2);
            // The highlight sits up and to the left at (-0.35r, -0.35r), which is a relative
            // origin of 0.325 on both axes. The white rim is max(1.5, r/7) wide, so it never drops
            // below 1.5 even for small radii.
            g.DrawEllipse(Shine(bounds, new Point(c.X - radius * 0.35, c.Y - radius * 0.35),
                    Fade(Lighter(colour), alpha), Fade(Darker(colour), alpha)),
                new Pen(Solid(Fade(Colors.White, alpha)), Math.Max(1.5, radius / 7)), c, radius, radius);
        }

        /// <summary>
        /// The string is drawn before the body so the balloon covers the string's top. The body
        /// spans c.Y-1.10r to c.Y+1.15r, the knot spans 1.12r to 1.40r, and the string starts at
        /// 1.25r inside the knot.
        /// </summary>
        public static void Balloon(DrawingContext g, Point c, double radius, Color colour, double alpha = 1)
        {
            ArgumentNullException.ThrowIfNull(g);
            // The knot-end and the string, under the balloon proper.
            var geometry = new StreamGeometry();
            using (var path = geometry.Open())
            {
                // Unfilled, open figure: the string is only stroked, never filled.
                path.BeginFigure(new Point(c.X, c.Y + radius * 1.25), false);
                path.CubicBezierTo(new Point(c.X + radius * 0.4, c.Y + radius * 1.70),
                    new Point(c.X - radius * 0.3, c.Y + radius * 2.10), new Point(c.X + radius * 0.1, c.Y + radius * 2.60));
                path.EndFigure(false);
            }
            // Pen only, with a floor of width 1 so the string stays visible at small radii.
            g.DrawGeometry(null, new Pen(Solid(Fade(Color.FromRgb(0x90, 0xA4, 0xAE), alpha)), Math.Max(1, radius / 10)),
                geometry);

            // The body is an ellipse 1.7r wide and 2.25r tall, taller than it is wide, and its
            // centre is 0.025r below c.
            var bounds = new Rect(c.X - radius * 0.85, c.Y - radius * 1.10, radius * 1.7, radius * 2.25);
            g.DrawEllipse(Shine(bounds, new Point(c.X - radius * 0.3, c.Y - radius * 0.45),
                    Fade(Lighter(colour), alpha), Fade(Darker(colour), alpha)), null,
                bounds.Center, bounds.Width / 2, bounds.Height / 2);
            // The knot, a small triangle at its foot.
            g.DrawGeometry(Solid(Fade(colour, alpha)), null, Polygon(new Point(c.X - radius * 0.2, c.Y + radius * 1.12),
                new Point(c.X + radius * 0.2, c.Y + radius * 1.12), new Point(c.X, c.Y + radius * 1.40)));
            // The rim is drawn last so the white outline stays over the knot's top edge where the
            // two meet.
            g.DrawEllipse(null, new Pen(Solid(Fade(Colors.White, alpha)), Math.Max(1.5, radius / 7)), bounds.Center,
                bounds.Width / 2, bounds.Height / 2);
        }

        public static void Heart(DrawingContext g, Point c, double size, Color colour, double alpha = 1, bool rim = false)
        {
            ArgumentNullException.ThrowIfNull(g);
            var geometry = HeartPath(c, size);
            // The highlight is placed against the heart path's own bounds, not a square around c,
            // so it stays up and left inside the actual shape.
            var brush = Shine(geometry.Bounds, new Point(c.X - size * 0.35, c.Y - size * 0.30),
                Fade(Lighter(colour), alpha), Fade(Darker(colour), alpha));
            g.DrawGeometry(brush, rim
                ? new Pen(Solid(Fade(Colors.White, alpha)), Math.Max(1.5, size / 7)) : null, geometry);
        }

        /// <summary>
        /// Builds a closed, filled heart. It starts at the bottom tip (c.Y+0.9s), runs one lobe up
        /// to the top notch at c.Y-0.9s, and runs the mirrored lobe back. A cubic stays inside its
        /// control points' hull, so although those reach 1.9s sideways, the left lobe is only about
        /// 1.13s from centre at t=0.5.
        /// </summary>
        public static Geometry HeartPath(Point c, double s)
        {
            var geometry = new StreamGeometry();
            using (var path = geometry.Open())
            {
                path.BeginFigure(new Point(c.X, c.Y + s * 0.9), true);
                path.CubicBezierTo(new Point(c.X - s * 1.9, c.Y - s * 0.3),
                    new Point(c.X - s * 1.1, c.Y - s * 1.9), new Point(c.X, c.Y - s * 0.9));
                path.CubicBezierTo(new Point(c.X + s * 1.1, c.Y - s * 1.9),
                    new Point(c.X + s * 1.9, c.Y - s * 0.3), new Point(c.X, c.Y + s * 0.9));
                path.EndFigure(true);
            }
            return geometry;
        }

        public static void Flower(DrawingContext g, Point centre, double radius, Color petals)
        {
            ArgumentNullException.ThrowIfNull(g);
            // The flower has no alpha parameter; it is always drawn at the colours given.
            var brush = Solid(petals);
            // Half-transparent white outline (alpha 160) so overlapping petals stay
            // distinguishable.
            var pen = new Pen(Solid(Color.FromArgb(160, 0xFF, 0xFF, 0xFF)), Math.Max(1, radius / 9));
            var petalSize = radius * 0.62;
            for (int i = 0; i < 5; i++)
            {
                // Five petals spaced 72 degrees apart, the first pointing straight up (-pi/2).
                var angle = -Math.PI / 2 + i * 2 * Math.PI / 5;
                var at = new Point(centre.X + Math.Cos(angle) * radius * 0.5,
                    centre.Y + Math.Sin(angle) * radius * 0.5);
                // Each petal is centred 0.5r out with radius 0.62r, so neighbours overlap and
                // reach past the centre.
                g.DrawEllipse(brush, pen, at, petalSize, petalSize);
            }
            // The gold centre is drawn last, hiding the petals' inner ends.
            g.DrawEllipse(Solid(Gold), null, centre, radius * 0.4, radius * 0.4);
        }

        public static void Star(DrawingContext g, Point c, double radius, Color colour, double alpha = 1)
        {
            ArgumentNullException.ThrowIfNull(g);
            var points = new Point[10];
            for (int i = 0; i < 10; i++)
            {
                // Ten vertices 36 degrees apart from the top; even indices sit on the full radius
                // and odd ones on 0.45r, which makes a five-pointed star.
                var angle = -Math.PI / 2 + i * Math.PI / 5;
                var r = i % 2 == 1 ? radius * 0.45 : radius;
                points[i] = new Point(c.X + Math.Cos(angle) * r, c.Y + Math.Sin(angle) * r);
            }
            g.DrawGeometry(Solid(Fade(colour, alpha)), null, Polygon(points));
        }

        /// <summary>
        /// Closed, filled outline through the points in order. An empty array throws at points[0],
        /// and a single point yields a figure with no edges.
        /// </summary>
        public static Geometry Polygon(params Point[] points)
        {
            var geometry = new StreamGeometry();
            using (var path = geometry.Open())
            {
                path.BeginFigure(points[0], true);
                foreach (var point in points.Skip(1)) path.LineTo(point, true);
                path.EndFigure(true);
            }
            return geometry;
        }

        public static void Snowflake(DrawingContext g, Point c, double radius, Color colour)
        {
            ArgumentNullException.ThrowIfNull(g);
            // Three lines have all six arms.
            var pen = new Pen(Solid(colour), Math.Max(1, radius / 4.5), lineCap: PenLineCap.Round);
            for (int i = 0; i < 3; i++)
            {
                var angle = i * Math.PI / 3;
                var arm = new Vector(Math.Cos(angle) * radius, Math.Sin(angle) * radius);
                g.DrawLine(pen, c - arm, c + arm);
            }
        }

        /// <summary>The laid-away mark inside a relaxation tile. Folded into the tile rather
        /// than floating on top of it, so layout - text size, button height, where the mark
        /// sits - is exactly what it is when the feature is off.</summary>
        public static void DrawTileDecoration(DrawingContext g, Rect tile, Occasion occasion)
        {
            ArgumentNullException.ThrowIfNull(g);
            // The art's sizes are given for a 46-unit-tall tile and scale with the real height, so
            // a 92-tall tile gives s=2.
            var s = tile.Height / 46;
            // Occasions without a case add nothing, leaving the tile exactly as it is without
            // decoration.
            switch (occasion)
            {
                case Occasion.Christmas:
                case Occasion.Winter:
                    // The hat sits 60% across and 10% down, slightly enlarged and tilted 18
                    // degrees.
                    SantaHat(g, new Point(tile.X + tile.Width * 0.60, tile.Y + tile.Height * 0.10),
                        s * 1.05, tilt: 18);
                    break;
                case Occasion.Easter:
                    PartyHat(g, new Point(tile.X + tile.Width * 0.72, tile.Y + tile.Height * 0.18), s);
                    break;
                case Occasion.Valentines:
                    Flower(g, new Point(tile.X + tile.Width * 0.84, tile.Y + tile.Height * 0.14),
                        10.5 * s, Pink);
                    break;
            }
        }

        /// <summary>Father Christmas's red cap with its white fur, in its own little space.</summary>
        public static void SantaHat(DrawingContext g, Point at, double scale, double tilt)
        {
            ArgumentNullException.ThrowIfNull(g);
            // With Avalonia's row-vector matrices, a point is scaled first, then rotated about the
            // local origin, then moved to at. The hat is therefore designed around (0,0), and the
            // using pops the transform when the method ends.
            using var _ = g.PushTransform(Matrix.CreateScale(scale, scale)
                           * Matrix.CreateRotation(tilt * Math.PI / 180) * Matrix.CreateTranslation(at.X, at.Y));
            var cap = new StreamGeometry();
            using (var path = cap.Open())
            {
                // The cap outline rises from the left base to the tip at (17,-10), then returns
                // along a tighter inner curve to (-5,6), giving a cone that bends to the right.
                path.BeginFigure(new Point(-17, 6), true);
                path.CubicBezierTo(new Point(-11, -12), new Point(5, -20), new Point(17, -10));
                path.LineTo(new Point(13, -6), true);
                path.CubicBezierTo(new Point(7, -11), new Point(-1, -8), new Point(-5, 6));
                path.EndFigure(true);
            }
            g.DrawGeometry(Solid(Color.FromRgb(0xD3, 0x2F, 0x2F)), null, cap);
            var fur = Solid(Color.FromRgb(0xFA, 0xFA, 0xFA));
            // The rounded fur band spans y 3 to 11, covering the cap's base at y 6.
            g.DrawRectangle(fur, null, new Rect(-19, 3, 30, 8), 4, 4);
            // The pompom is centred at (18,-10), right at the cap's tip.
            g.DrawEllipse(fur, null, new Point(18, -10), 5, 5);
        }

        /// <summary>The gold party cone with its black brim.</summary>
        public static void PartyHat(DrawingContext g, Point at, double scale)
        {
            ArgumentNullException.ThrowIfNull(g);
            // Same transform order as SantaHat, with a fixed 16-degree tilt.
            using var _ = g.PushTransform(Matrix.CreateScale(scale, scale)
                           * Matrix.CreateRotation(Math.PI / 180 * 16) * Matrix.CreateTranslation(at.X, at.Y));
            // The cone's apex is at (0,-28) and its base runs from -12 to 12 at y 2.
            var cone = Polygon(new Point(0, -28), new Point(-12, 2), new Point(12, 2));
            g.DrawGeometry(Solid(Gold), null, cone);
            // Clipping to the cone trims the stripes at its sides. Disposing the clip before the
            // pompom lets the pompom extend past the apex.
            using (g.PushGeometryClip(cone))
            {
                var decor = new Pen(Solid(Orange), 3);
                g.DrawLine(decor, new Point(-10, -10), new Point(10, -16));
                g.DrawLine(decor, new Point(-12, -2), new Point(12, -9));
                g.DrawLine(decor, new Point(-8, -18), new Point(8, -22));
            }
            g.DrawEllipse(Solid(Orange), null, new Point(0, -28), 4, 4);
        }

        // ---- whole-room effects ----------------------------------------------------

        /// <summary>Snow-capped walls: a rug of white thickening towards the top of each wall.</summary>
        public static void SnowOnWalls(DrawingContext g, Rect room)
        {
            ArgumentNullException.ThrowIfNull(g);
            // Near-opaque white (alpha 0xF5).
            var white = Solid(Color.FromArgb(0xF5, 0xFF, 0xFF, 0xFF));
            // The top drift is max(6, width/140) deep and the bottom one max(4, width/220). A
            // 1400-wide room gives 10 and about 6.4.
            Drift(g, white, room.Left, room.Right, room.Top, Math.Max(6, room.Width / 140));
            Drift(g, white, room.Left, room.Right, room.Bottom, Math.Max(4, room.Width / 220));
        }

        private static void Drift(DrawingContext g, IBrush brush, double left, double right, double y, double depth)
        {
            // One wave period is nine depths. The loop below places a point every half period.
            var width = depth * 9;
            var path = new List<Point> { new(left, y + depth * 0.4) };
            var wave = 0;
            var x = left;
            while (x <= right)
            {
                // Crests alternate between 0.55 and 1.0 depth above y, so the edge rises and
                // falls. With depth 10, left 0 and right 100, points land at x 0, 45 and 90, at
                // heights y-5.5, y-10 and y-5.5.
                path.Add(new Point(Math.Min(x, right), y - depth * (wave % 2 == 0 ? 0.55 : 1.0)));
                x += width / 2;
                wave++;
            }
            // These two points bring the right end down to the base. The curve runs through every
            // listed point, including this last corner.
            path.Add(new Point(right, y - depth * 0.6));
            path.Add(new Point(right, y + depth * 0.4));
            var geometry = new StreamGeometry();
            using (var drawing = geometry.Open())
            {
                drawing.BeginFigure(path[0], true);
                // With tension 0.5, t is 1/6, the factor used when converting a uniform
                // Catmull-Rom spline to Bézier segments.
                Curve(drawing, path, 0.5);
                // The straight base at y+0.4 depth runs back left, and closing the figure returns
                // to path[0], which is on that same base.
                drawing.LineTo(new Point(right, y + depth * 0.4));
                drawing.LineTo(new Point(left, y + depth * 0.4));
                drawing.EndFigure(true);
            }
            g.DrawGeometry(brush, null, geometry);
        }

        // A small Catmull-Rom through the points, so the drift bulges between its waves.
        private static void Curve(StreamGeometryContext path, IReadOnlyList<Point> p, double tension)
        {
            // Draws Count-1 cubic segments, each ending on the next point, so the figure must
            // already be begun at p[0]. Fewer than two points draws nothing.
            var t = tension / 3;
            for (int i = 0; i < p.Count - 1; i++)
            {
                // At the ends, the missing neighbour is clamped to the endpoint itself, which
                // shortens the first and last tangents.
                var previous = p[Math.Max(0, i - 1)];
                var next = p[Math.Min(p.Count - 1, i + 2)];
                // The first control point follows the direction from the previous point to the
                // next one, and the second mirrors this at p[i+1]. This keeps the curve smooth
                // through every point.
                var control1 = new Point(p[i].X + t * (p[i + 1].X - previous.X), p[i].Y + t * (p[i + 1].Y - previous.Y));
                var control2 = new Point(p[i + 1].X - t * (next.X - p[i].X), p[i + 1].Y - t * (next.Y - p[i].Y));
                path.CubicBezierTo(control1, control2, p[i + 1]);
            }
        }

        /// <summary>A candle flame with a whiter core.</summary>
        public static void Flame(DrawingContext g, Point c, double rx, double ry)
        {
            ArgumentNullException.ThrowIfNull(g);
            // Outer amber body first, then the paler core over it.
            g.DrawEllipse(Solid(Color.FromRgb(0xFF, 0xB3, 0x00)), null, c, rx, ry);
            // The core spans c.Y-0.25ry to c.Y+0.65ry, so its centre is 0.2ry below the flame's.
            // Its half-width is 0.43rx.
            var core = new Rect(c.X - rx * 0.43, c.Y - ry * 0.25, rx * 0.86, ry * 0.9);
            g.DrawEllipse(Solid(Color.FromRgb(0xFF, 0xF8, 0xE1)), null, core.Center, core.Width / 2, core.Height / 2);
        }

        // ---- the overlay scenes, drawn around the log-in box --------------------------

        /// <summary>What goes behind the box: trees, the sky's star, the village - a theme's
        /// decor in the order the theme lists it.</summary>
        public static void DrawBack(DrawingContext g, HolidayMotion scene)
        {
            ArgumentNullException.ThrowIfNull(g);
            ArgumentNullException.ThrowIfNull(scene);
            // Positions are offsets from the box centre in scene units, multiplied by the scale k.
            var centre = new Point(scene.Centre.X, scene.Centre.Y);
            var k = scene.Scale;
            // Items are painted in the order the theme lists them, so later items overlap earlier
            // ones.
            foreach (var decor in scene.Theme.Decor)
            {
                switch (decor)
                {
                    case HolidayDecor.Tree:
                        Tree(g, new Point(centre.X + 158 * k, centre.Y + 140 * k), k); break;
                    case HolidayDecor.Tree2:
                        // Tree2 and Candle share the same anchor at (168k,170k), so a theme
                        // listing both stacks them.
                        Tree(g, new Point(centre.X + 168 * k, centre.Y + 170 * k), k * 0.8); break;
                    case HolidayDecor.Candle:
                        Candle(g, new Point(centre.X + 168 * k, centre.Y + 170 * k), k); break;
                    case HolidayDecor.Star:
                        // The sky star sits 214k above the centre at 0.95 opacity.
                        Star(g, new Point(centre.X, centre.Y - 214 * k), 18 * k, Gold, 0.95); break;
                    case HolidayDecor.Village:
                        // The village is placed from the scene's box rather than from the centre.
                        Village(g, scene); break;
                    case HolidayDecor.Bouquet:
                        Bouquet(g, new Point(centre.X + 164 * k, centre.Y + 140 * k), k); break;
                    case HolidayDecor.Cake:
                        Cake(g, new Point(centre.X + 158 * k, centre.Y + 170 * k), k, scene.Age); break;
                }
            }
        }

        /// <summary>What falls past it: baubles, hearts, balloons, snow, sparks and a shooting star.</summary>
        public static void DrawFront(DrawingContext g, HolidayMotion scene)
        {
            ArgumentNullException.ThrowIfNull(g);
            ArgumentNullException.ThrowIfNull(scene);
            var k = scene.Scale;
            // Each field pairs one effect with its bits, and every bit in it is drawn the same
            // way.
            foreach (var (effect, bits) in scene.Fields)
            {
                foreach (var bit in bits)
                {
                    var c = new Point(bit.X, bit.Y);
                    switch (effect)
                    {
                        case HolidayEffect.Snow:
                            // Snow uses Size as the dot's radius.
                            g.DrawEllipse(Solid(Of(bit.Colour)), null, c, bit.Size, bit.Size); break;
                        case HolidayEffect.Sparkle:
                            // Opacity swings between 0.35 and 0.90 with Phase: sin of pi/2 gives
                            // 0.9 and sin of -pi/2 gives 0.35.
                            var alpha = 0.35 + 0.55 * (0.5 + 0.5 * Math.Sin(bit.Phase));
                            g.DrawEllipse(Solid(Fade(Of(bit.Colour), alpha)), null, c, bit.Size, bit.Size); break;
                        case HolidayEffect.Leaf:
                            using (Turned(g, bit, bit.Angle))
                            {
                                // The leaf's height shrinks with |cos(2·Phase)| to look like it
                                // flips. It is floored at 0.15, so 9k never drops below 1.35k.
                                var squash = Math.Max(0.15, Math.Abs(Math.Cos(bit.Phase * 2)));
                                // The rectangle is centred on the origin, so Turned rotates it
                                // about the bit's own position.
                                g.FillRectangle(Solid(Of(bit.Colour)), new Rect(-2 * k, -4.5 * k * squash, 4 * k, 9 * k * squash));
                            }
                            break;
                        case HolidayEffect.Petal:
                            using (Turned(g, bit, bit.Angle))
                            {
                                var colour = Of(bit.Colour);
                                // Petals take the bit's colour but always at alpha 230, ignoring
                                // the colour's own alpha.
                                g.DrawEllipse(Solid(Color.FromArgb(230, colour.R, colour.G, colour.B)), null,
                                    new Point(0, 0), 5 * k, 9 * k);
                            }
                            break;
                        case HolidayEffect.Confetti:
                            // Confetti wobbles up to 20 degrees either way with Phase rather than
                            // using the bit's Angle.
                            using (Turned(g, bit, Math.Sin(bit.Phase) * 20))
                            {
                                var strip = new StreamGeometry();
                                using (var path = strip.Open())
                                {
                                    path.BeginFigure(new Point(0, 0), false);
                                    // An S-shaped strip hangs 48k down from the bit in two
                                    // mirrored cubics. It is open and stroked only.
                                    path.CubicBezierTo(new Point(6 * k, 6 * k), new Point(-6 * k, 18 * k), new Point(0, 24 * k));
                                    path.CubicBezierTo(new Point(6 * k, 30 * k), new Point(-6 * k, 42 * k), new Point(0, 48 * k));
                                    path.EndFigure(false);
                                }
                                g.DrawGeometry(null, new Pen(Solid(Of(bit.Colour)), 3 * k, lineCap: PenLineCap.Round), strip);
                            }
                            break;
                        case HolidayEffect.Bauble:
                            // This effect is drawn with the Balloon shape, using the bit's size as
                            // the radius.
                            Balloon(g, c, bit.Size, Of(bit.Colour)); break;
                        case HolidayEffect.Heart:
                            // Hearts fade in as they fall: opacity is 0.25 at the box top, reaches
                            // 0.85 at 120k below it, and clamps outside that band. With k=1, 60
                            // below the top gives 0.55.
                            var alpha2 = 0.25 + 0.6 * Math.Clamp((bit.Y - scene.Box.Top) / (120 * k), 0, 1);
                            Heart(g, c, bit.Size, Of(bit.Colour), alpha2); break;
                    }
                }
            }
            // Only drawn when the scene reports a shooting star, with its start point and
            // progress.
            if (scene.Shooting is var (sx, sy, progress))
            {
                // The fade peaks at progress 0.45 and is zero at 0 and 0.9. Past 0.9 the sine
                // turns negative and Fade clamps it to invisible.
                var fade = Math.Sin(Math.PI * progress / 0.9);
                // Over progress 0 to 0.9 the head moves 260k left and 120k down.
                var from = new Point(sx - 260 * k * progress / 0.9, sy + 120 * k * progress / 0.9);
                // The 40k segment points up and right, behind the direction of travel, so it reads
                // as a tail.
                g.DrawLine(new Pen(Solid(Fade(Colors.White, fade)), 2 * k, lineCap: PenLineCap.Round),
                    from, new Point(from.X + 40 * k, from.Y - 18 * k));
            }
            foreach (var spark in scene.Sparks)
            {
                // Sparks fade linearly with age, so Age 0.3 of Life 1.2 gives 0.75 opacity. Once
                // Age reaches Life the clamp makes them invisible.
                g.DrawEllipse(Solid(Fade(Of(spark.Colour), 1 - spark.Age / spark.Life)), null,
                    new Point(spark.X, spark.Y), spark.Size, spark.Size);
            }
        }

        /// <summary>
        /// Rotation about the origin, then translation to the bit. Shapes drawn around (0,0) spin
        /// about the bit's position, and the caller must dispose the returned state to pop it.
        /// </summary>
        private static DrawingContext.PushedState Turned(DrawingContext g, HolidayBit b, double degrees) =>
            g.PushTransform(Matrix.CreateRotation(degrees * Math.PI / 180) * Matrix.CreateTranslation(b.X, b.Y));

        private static void Tree(DrawingContext g, Point at, double k)
        {
            var trunk = Solid(Color.FromRgb(0x6D, 0x4C, 0x41));
            // The trunk spans 78k to 94k below at, under the lowest layer's base at 82k.
            g.FillRectangle(trunk, new Rect(at.X - 7 * k, at.Y + 78 * k, 14 * k, 16 * k));
            // Each layer gives apex offset, half-width and base height: 10/42/82, -6/34/52 and
            // -20/24/24. They are drawn widest first so the smaller upper layers lie on top.
            var greens = new[] { (c: 10.0, hw: 42.0, h: 82.0, Color.FromRgb(0x1B, 0x5E, 0x20)),
                                 (c: -6.0, hw: 34.0, h: 52.0, Color.FromRgb(0x2E, 0x7D, 0x32)),
                                 (c: -20.0, hw: 24.0, h: 24.0, Color.FromRgb(0x38, 0x8E, 0x3C)) };
            foreach (var layer in greens)
            {
                g.DrawGeometry(Solid(layer.Item4), null, Polygon(new Point(at.X, at.Y + layer.c * k),
                    new Point(at.X - layer.hw * k, at.Y + layer.h * k), new Point(at.X + layer.hw * k, at.Y + layer.h * k)));
            }
            // Five ornaments at fixed offsets, each a 4.2k-radius dot.
            foreach (var (dx, dy, colour) in new[] { (-14.0, 62.0, Red), (16.0, 70.0, Gold), (10.0, 38.0, Red),
                                                     (-10.0, 30.0, Color.FromRgb(0x42, 0xA5, 0xF5)), (0.0, 8.0, Gold) })
            {
                g.DrawEllipse(Solid(colour), null, new Point(at.X + dx * k, at.Y + dy * k), 4.2 * k, 4.2 * k);
            }
            // The topper is centred 30k above at with radius 11k, so its lower points reach down
            // over the top layer's apex at -20k.
            Star(g, new Point(at.X, at.Y - 30 * k), 11 * k, Gold);
        }

        private static void Candle(DrawingContext g, Point at, double k)
        {
            // The wax runs from 10k above at to 60k below, with a red band 8k to 14k below.
            g.FillRectangle(Solid(Color.FromRgb(0xFA, 0xFA, 0xFA)), new Rect(at.X - 9 * k, at.Y - 10 * k, 18 * k, 70 * k));
            g.FillRectangle(Solid(Red), new Rect(at.X - 9 * k, at.Y + 8 * k, 18 * k, 6 * k));
            // The flame spans 39k to 17k above at, leaving a 7k gap above the wax top.
            Flame(g, new Point(at.X, at.Y - 28 * k), 6 * k, 11 * k);
        }

        private static void Village(DrawingContext g, HolidayMotion scene)
        {
            var k = scene.Scale;
            var ground = scene.Box.Bottom - 6 * k;
            var left = scene.Box.Left;
            var walls = Solid(Color.FromRgb(0x16, 0x20, 0x2A));
            var edge = new Pen(Solid(Color.FromArgb(230, 0xFF, 0xFF, 0xFF)), 4 * k, lineJoin: PenLineJoin.Round);
            var window = Solid(Color.FromRgb(0xFF, 0xCC, 0x66));
            // Six houses given as left offset, width and height; together they span 502 scene
            // units of k from the box's left.
            foreach (var (dx, width, height) in new[] { (0.0, 80.0, 40.0), (80.0, 68.0, 50.0), (166.0, 92.0, 32.0),
                                                        (258.0, 76.0, 40.0), (334.0, 88.0, 28.0), (422.0, 80.0, 36.0) })
            {
                var x = left + dx * k;
                var house = new Rect(x, ground - height * k, width * k, height * k);
                // The roof overhangs each wall by 2k and peaks 26k above it.
                var roof = new[] { new Point(x - 2 * k, house.Top), new Point(x + width / 2 * k, house.Top - 26 * k),
                                   new Point(x + width * k + 2 * k, house.Top) };
                g.FillRectangle(walls, house);
                g.DrawGeometry(walls, null, Polygon(roof));
                var path = new StreamGeometry();
                using (var drawing = path.Open())
                {
                    // Open path, so the white edge strokes only the two roof slopes and not the
                    // eaves line.
                    drawing.BeginFigure(roof[0], false);
                    drawing.LineTo(roof[1]);
                    drawing.LineTo(roof[2]);
                    drawing.EndFigure(false);
                }
                g.DrawGeometry(null, edge, path);
                // Two windows at 25% and 60% of the width, their top edges 65% of the house's
                // height above the ground.
                g.FillRectangle(window, new Rect(x + width * k * 0.25, ground - height * k * 0.65, 9 * k, 10 * k));
                g.FillRectangle(window, new Rect(x + width * k * 0.60, ground - height * k * 0.65, 9 * k, 10 * k));
            }
        }

        private static void Bouquet(DrawingContext g, Point at, double k)
        {
            // Stems are drawn in list order, so the tallest gold one, last, lies over the others.
            foreach (var (dx, height, colour) in new[] { (-22.0, 70.0, Red), (-8.0, 88.0, Pink), (8.0, 80.0, Color.FromRgb(0xFF, 0x8A, 0x65)),
                                                         (22.0, 66.0, Color.FromRgb(0xE9, 0x1E, 0x63)), (0.0, 98.0, Gold) })
            {
                var stem = new StreamGeometry();
                using (var path = stem.Open())
                {
                    // Every stem starts at the shared base 60k below at and curves out to its head
                    // at dx, 60-height. The height-98 stem ends 38k above at.
                    path.BeginFigure(new Point(at.X, at.Y + 60 * k), false);
                    path.CubicBezierTo(new Point(at.X + dx / 2 * k, at.Y + (60 - height / 2) * k),
                        new Point(at.X + dx * k, at.Y + (60 - height * 0.8) * k), new Point(at.X + dx * k, at.Y + (60 - height) * k));
                    path.EndFigure(false);
                }
                g.DrawGeometry(null, new Pen(Solid(Color.FromRgb(0x43, 0xA0, 0x47)), 3 * k), stem);
                var head = new Point(at.X + dx * k, at.Y + (60 - height) * k);
                var petals = new StreamGeometry();
                using (var path = petals.Open())
                {
                    // Each head is a closed teardrop: up from the left to a tip 18k above the head
                    // point, down the right side, and back under a shallow curve.
                    path.BeginFigure(new Point(head.X - 8 * k, head.Y), true);
                    path.CubicBezierTo(new Point(head.X - 8 * k, head.Y - 14 * k), new Point(head.X, head.Y - 18 * k),
                        new Point(head.X, head.Y - 18 * k));
                    path.CubicBezierTo(new Point(head.X + 8 * k, head.Y - 14 * k), new Point(head.X + 8 * k, head.Y),
                        new Point(head.X + 8 * k, head.Y));
                    path.CubicBezierTo(new Point(head.X, head.Y + 6 * k), new Point(head.X, head.Y + 6 * k),
                        new Point(head.X - 8 * k, head.Y));
                    path.EndFigure(true);
                }
                g.DrawGeometry(Solid(colour), null, petals);
            }
            // The wrap is a trapezoid from 40k wide at 48k down to 16k at 78k. Drawn after the
            // stems, it covers their lower ends from 60k.
            g.DrawGeometry(Solid(Color.FromRgb(0xFC, 0xE4, 0xEC)), null, Polygon(new Point(at.X - 20 * k, at.Y + 48 * k),
                new Point(at.X + 20 * k, at.Y + 48 * k), new Point(at.X + 8 * k, at.Y + 78 * k), new Point(at.X - 8 * k, at.Y + 78 * k)));
            // A ribbon band across the wrap from 52k to 58k.
            g.FillRectangle(Solid(Color.FromRgb(0xE9, 0x1E, 0x63)), new Rect(at.X - 10 * k, at.Y + 52 * k, 20 * k, 6 * k));
        }

        private static void Cake(DrawingContext g, Point at, double k, int age)
        {
            // The body is 80k by 30k hanging below at, with an 8k white icing strip on top and a
            // 96k-wide plate under it.
            g.FillRectangle(Solid(Color.FromRgb(0xFF, 0x8A, 0x65)), new Rect(at.X - 40 * k, at.Y, 80 * k, 30 * k));
            g.FillRectangle(Brushes.White, new Rect(at.X - 40 * k, at.Y, 80 * k, 8 * k));
            g.FillRectangle(Solid(Color.FromRgb(0xEC, 0xEF, 0xF1)), new Rect(at.X - 48 * k, at.Y + 30 * k, 96 * k, 6 * k));
            for (int i = 0; i < age; i++)
            {
                // age candles, 12k apart and centred on at.X. For age 3 the offsets are -12k, 0
                // and 12k. An age of zero or less draws no candles.
                var candleX = at.X + (-(age - 1) * 12 / 2.0 + i * 12) * k;
                g.FillRectangle(Solid(Gold), new Rect(candleX - 2.5 * k, at.Y - 16 * k, 5 * k, 16 * k));
                // Each flame spans 27k to 15k above at, overlapping the candle's top at 16k by 1k.
                Flame(g, new Point(candleX, at.Y - 21 * k), 3 * k, 6 * k);
            }
        }
    }
}
