namespace RCMGeometry
{
    /// <summary>
    /// Named only by a using alias (MowPage.MapMower.cs); nothing constructs or reads it.
    /// </summary>
    public class Rectangle
    {
    }
}
