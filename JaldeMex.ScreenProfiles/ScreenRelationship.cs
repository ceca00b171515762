using System.Windows;

namespace JaldeMex.ScreenProfiles.Model
{
    /// <summary>The side of its neighbour on which a screen lies.</summary>
    public enum ScreenRelationshipDirection
    {
        Left,
        Right,
        Up,
        Down,
        Above,
        Below
    }

    /// <summary>
    /// How a screen's edge lines up with its neighbour's: Top/Bottom (screens left/right of it) and Left/Right (screens above
    /// or below it) when one edge is shared, All* when both are, Bound* when the screen reaches past that edge.
    /// </summary>
    public enum ScreenRelationshipAlignment
    {
        Undefined,
        Left,
        Right,
        Top,
        Bottom,
        AllLeft,
        AllRight,
        AllTop,
        BoundLeft,
        BoundRight,
        BoundTop,
        BoundBottom
    }

    /// <summary>A neighbour of a screen, the side of it the screen lies on and how their edges line up.</summary>
    public class ScreenRelationship
    {
        public ScreenRelationship(Screen neighbor, ScreenRelationshipDirection direction, ScreenRelationshipAlignment alignment)
        {
            this.Neighbor = neighbor;
            this.NeighborName = neighbor?.Name;
            this.Direction = direction;
            this.Alignment = alignment;
        }

        public Screen Neighbor { get; }

        public string NeighborName { get; set; }

        public ScreenRelationshipDirection Direction { get; }

        public ScreenRelationshipAlignment Alignment { get; }

        /// <summary>Describes where <paramref name="screenArea"/> lies as seen from <paramref name="neighborArea"/>.</summary>
        public static ScreenRelationship Create(Rect screenArea, Rect neighborArea, Screen neighbor)
        {
            ScreenRelationshipDirection direction;
            if (neighborArea.Left >= screenArea.Right)
            {
                direction = ScreenRelationshipDirection.Left;
            }
            else if (neighborArea.Right <= screenArea.Left)
            {
                direction = ScreenRelationshipDirection.Right;
            }
            else if (neighborArea.Bottom <= screenArea.Top)
            {
                direction = ScreenRelationshipDirection.Down;
            }
            else
            {
                direction = ScreenRelationshipDirection.Up;
            }

            ScreenRelationshipAlignment alignment;
            if (direction == ScreenRelationshipDirection.Left || direction == ScreenRelationshipDirection.Right)
            {
                alignment = Align(neighborArea.Top, neighborArea.Bottom, screenArea.Top, screenArea.Bottom,
                    ScreenRelationshipAlignment.AllTop, ScreenRelationshipAlignment.Top, ScreenRelationshipAlignment.Bottom,
                    ScreenRelationshipAlignment.BoundTop, ScreenRelationshipAlignment.BoundBottom);
            }
            else
            {
                alignment = Align(neighborArea.Left, neighborArea.Right, screenArea.Left, screenArea.Right,
                    ScreenRelationshipAlignment.AllLeft, ScreenRelationshipAlignment.Left, ScreenRelationshipAlignment.Right,
                    ScreenRelationshipAlignment.BoundLeft, ScreenRelationshipAlignment.BoundRight);
            }

            return new ScreenRelationship(neighbor, direction, alignment);
        }

        /// <summary>True when the insides of the two areas overlap (shared edges do not count).</summary>
        public static bool IsOverlapping(Rect a, Rect b)
        {
            return a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;
        }

        /// <summary>True when the areas share a stretch of edge without overlapping.</summary>
        public static bool IsTouching(Rect a, Rect b)
        {
            bool rowsMeet = a.Top < b.Bottom && b.Top < a.Bottom;
            bool columnsMeet = a.Left < b.Right && b.Left < a.Right;
            return ((a.Right == b.Left || b.Right == a.Left) && rowsMeet) || ((a.Bottom == b.Top || b.Bottom == a.Top) && columnsMeet);
        }

        /// <summary>True when the areas share a row or column band, so moving one straight across passes the other.</summary>
        public static bool PathsIntersect(Rect a, Rect b)
        {
            return (a.Left < b.Right && b.Left < a.Right) || (a.Top < b.Bottom && b.Top < a.Bottom);
        }

        private static ScreenRelationshipAlignment Align(double start, double end, double neighborStart, double neighborEnd,
            ScreenRelationshipAlignment both, ScreenRelationshipAlignment first, ScreenRelationshipAlignment second,
            ScreenRelationshipAlignment boundFirst, ScreenRelationshipAlignment boundSecond)
        {
            if (start == neighborStart && end == neighborEnd)
            {
                return both;
            }

            if (start == neighborStart)
            {
                return first;
            }

            if (end == neighborEnd)
            {
                return second;
            }

            if (neighborStart < start)
            {
                return boundFirst;
            }

            return neighborEnd > end ? boundSecond : ScreenRelationshipAlignment.Undefined;
        }
    }
}
