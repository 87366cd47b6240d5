namespace DeepTip.Core
{
    /// <summary>Rechteck mit Kanten links, oben, rechts, unten.</summary>
    public struct Box
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;

        public Box(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public float Width { get { return Right - Left; } }
        /// <summary>
        /// Y grows downward here: Height is positive only when Bottom is greater than Top.
        /// </summary>
        public float Height { get { return Bottom - Top; } }

        /// <summary>Liegt der Punkt im Rechteck, um <paramref name="pad"/> nach allen Seiten erweitert?</summary>
        public bool Contains(float x, float y, float pad = 0f)
        {
            // Edges are inclusive. With pad 4, a box from 0 to 10 accepts x from -4 to 14.
            return x >= Left - pad && x <= Right + pad && y >= Top - pad && y <= Bottom + pad;
        }
    }
}
