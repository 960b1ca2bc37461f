namespace RCMGeometry
{
    /// <summary>
    /// Named only by a using alias (MowPage.4); nothing constructs or reads it.
    /// </summary>
    public class Rectangle
    {
    }
}
