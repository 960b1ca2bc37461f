/*
 * Holds one settable name, supplied at construction or left null.
 */
namespace FenroMex.Views
{
    public class MountPoint
    {
        public string Name { get; set; }
        public MountPoint(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Leaves Name null until it is set.
        /// </summary>
        public MountPoint()
        {
            Name = null;
        }
    }
}
