/*
 * Plain record linking an id, directory path and active flag to a profile.
 */
using ModuleClient.Profile;

namespace ModuleClient.FileList
{
    public class LDir
    {
        public int Id;
        public string Path;
        public Profile.Profile CurrentProfile;
        public bool Active;
    }
}
