using System.Collections.Generic;

namespace ModuleUpdate.Profile
{
    /// <summary>
    /// One copy block of a source directory, its file patterns such as "*.*", and a target
    /// directory, which may be null.
    /// </summary>
    public class Mask
    {
        public string         Directory;
        public string         OutDirectory;
        public List<string>   MaskCollection;

        public Mask()
        {
            MaskCollection = new List<string>();
        }
    }
}
