/*
 * Records the outcome of one profile's synchronisation for a client: a result code that starts at
 * 1 (errors) and is set to 0 by Good, and a list of the files that failed.
 */
using System.Collections.Generic;
using ModuleUpdate.Profile;

namespace ModuleUpdate.Client
{
    public class ClientResult
    {
        private readonly Profile.Profile _profile;
        public int Result { get; set; }
        private readonly List<SFile> _fileCollection = new List<SFile>();

        public ClientResult(Profile.Profile profile)
        {
            _profile = profile;
            Result = 1; // result = 1 всегда показывает что были ошибки
        }
        public Profile.Profile Profile { get { return _profile; } }


        public void AddFileError(SFile file)
        {
            _fileCollection.Add(file);
        }

        public void AddFileCollection(List<SFile> fileCollection)
        {
            _fileCollection.AddRange(fileCollection);
        }

        /// <summary>
        /// Returns null instead of throwing for an index outside 0..Count-1.
        /// </summary>
        public SFile At(int index)
        {
            return index >= 0 && index < _fileCollection.Count ? _fileCollection[index] : null;
        }

        /// <summary>
        /// Returns the live list, so changes made by the caller show up here.
        /// </summary>
        public List<SFile> GetFileCollection()
        {
            return _fileCollection;
        }
        public void Remove(SFile file)
        {
            _fileCollection.Remove(file);
        }
        public void Good()
        {
            Result = 0;
        }
    }
}
