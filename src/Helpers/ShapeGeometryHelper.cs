using System;
using System.Windows;
using System.Windows.Media;

namespace AccessibleGameControls.Helpers
{
    /// <summary>
    /// Construit la géométrie d'un symbole décoratif d'overlay (Clip
    /// d'un Border => l'élément prend la forme choisie). La géométrie est
    /// gelée, donc partageable entre éléments — poids négligeable.
    /// Formes supportées : octagon, hexagon, star, heart. Les autres renvoient null.
    /// </summary>
    public static class ShapeGeometryHelper
    {
        /// <summary>
        /// Retourne la géométrie pour la forme demandée, sur un rectangle width×height.
        /// Les coordonnées sont exprimées en fraction (0..1) puis mises à l'échelle,
        /// pour que la forme s'adapte à n'importe quelle taille.
        /// </summary>
        public static Geometry Build(string shape, double width, double height)
        {
            // A zero or negative size gives null, the same as an unknown shape name.
            if (width <= 0 || height <= 0) return null;

            switch ((shape ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "octagon":
                    return BuildRegularPolygon(8, width, height);
                case "hexagon":
                    return BuildRegularPolygon(6, width, height);
                case "star":
                    return BuildStar(5, width, height);
                case "heart":
                    return BuildHeart(width, height);
                default:
                    return null;
            }
        }

        /// <summary>Cœur tracé en Bézier (4 segments), plein sur toute la bounding box.</summary>
        private static Geometry BuildHeart(double w, double h)
        {
            // Tout en fraction, mis à l'échelle.
            Point P(double px, double py) => new Point(px * w, py * h);

            // Starts at the top dip between the two lobes and goes round anticlockwise down to the
            // point at (0.5, 0.92).
            var fig = new PathFigure { IsClosed = true, StartPoint = P(0.5, 0.30) };
            // Côté gauche (lobe + bord) jusqu'en forme de pointe basse
            fig.Segments.Add(new BezierSegment(P(0.42, 0.12), P(0.18, 0.06), P(0.10, 0.22), isStroked: true));
            fig.Segments.Add(new BezierSegment(P(0.02, 0.38), P(0.12, 0.58), P(0.50, 0.92), isStroked: true));
            // Côté droit (miroir)
            fig.Segments.Add(new BezierSegment(P(0.88, 0.58), P(0.98, 0.38), P(0.90, 0.22), isStroked: true));
            fig.Segments.Add(new BezierSegment(P(0.82, 0.06), P(0.58, 0.12), P(0.50, 0.30), isStroked: true));

            var geo = new PathGeometry();
            geo.Figures.Add(fig);
            geo.Freeze();
            return geo;
        }

        private static Geometry BuildRegularPolygon(int sides, double width, double height)
        {
            var center = new Point(width / 2.0, height / 2.0);
            double rx = width / 2.0;
            double ry = height / 2.0;

            var pathFigure = new PathFigure { IsClosed = true };
            for (int i = 0; i < sides; i++)
            {
                // Début a 12 h (angle -90 degres) pour que la forme tienne "à plat" sur le haut
                double angle = -Math.PI / 2.0 + Math.PI / sides + i * 2.0 * Math.PI / sides;
                var point = new Point(
                    center.X + rx * Math.Cos(angle),
                    center.Y + ry * Math.Sin(angle));
                if (i == 0) pathFigure.StartPoint = point;
                else pathFigure.Segments.Add(new LineSegment(point, isStroked: true));
            }

            var geo = new PathGeometry();
            geo.Figures.Add(pathFigure);
            geo.Freeze();
            return geo;
        }

        private static Geometry BuildStar(int branches, double width, double height)
        {
            var center = new Point(width / 2.0, height / 2.0);
            double outerX = width / 2.0;
            double outerY = height / 2.0;
            // Inner vertices sit at 45% of the outer radius, which sets how deep the star's
            // notches are.
            var innerX = outerX * 0.45;
            var innerY = outerY * 0.45;

            var pathFigure = new PathFigure { IsClosed = true };
            int total = branches * 2;
            for (int i = 0; i < total; i++)
            {
                bool outer = (i % 2) == 0;
                double rx = outer ? outerX : innerX;
                double ry = outer ? outerY : innerY;
                // The angle step is π/branches, alternating outer and inner points; for 5 branches
                // that is 36°, with the first tip straight up.
                double angle = -Math.PI / 2.0 + i * Math.PI / branches;
                var point = new Point(
                    center.X + rx * Math.Cos(angle),
                    center.Y + ry * Math.Sin(angle));
                if (i == 0) pathFigure.StartPoint = point;
                else pathFigure.Segments.Add(new LineSegment(point, isStroked: true));
            }

            var geo = new PathGeometry();
            geo.Figures.Add(pathFigure);
            geo.Freeze();
            return geo;
        }
    }
}
