namespace SnakeRPG
{
    /// <summary>
    /// Facing in quarter turns clockwise from north; the value times pi/2 is the head's rotation.
    /// </summary>
    public enum Direction { North, East, South, West }
}
