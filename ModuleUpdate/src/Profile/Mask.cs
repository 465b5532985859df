/*
 * Holds two directory strings and a list of mask strings, with no logic of its own.
 */
using System.Collections.Generic;

namespace ModuleUpdate.Profile
{
    public class Mask
    {
        public string Directory;
        public string OutDirectory;
        public List<string> MaskCollection = new List<string>();
    }
}
