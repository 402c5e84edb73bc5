using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SQL
{
    /// <summary>
    /// Access to the table of one collection (id, name, path, created) in the SQLite file that
    /// CollectionController opens. Table names are user text and are escaped; values go in as
    /// parameters.
    /// </summary>
    public static class PlaylistStatic
    {
        public static Task CreateTable(string tableName)
        {
            throw new NotImplementedException("issue 4");
        }

        public static Task<List<(string name, string path, string created)>> GetTracksAsync(string tableName)
        {
            throw new NotImplementedException("issue 4");
        }

        public static Task AddTracks(string tableName, string path)
        {
            throw new NotImplementedException("issue 4");
        }

        public static Task AddTracks(string tableName, List<string> paths, IProgress<(int current, int total)> progress = null)
        {
            throw new NotImplementedException("issue 4");
        }

        public static Task AddTracks(string tableName, List<(string name, string path, string created)> tracks)
        {
            throw new NotImplementedException("issue 4");
        }

        public static Task DeleteTrack(string tableName, string path)
        {
            throw new NotImplementedException("issue 4");
        }

        public static Task ClearTable(string tableName)
        {
            throw new NotImplementedException("issue 4");
        }

        /// <summary>
        /// File paths to (name, path, created) entries; touches no engine API, so it may run on the
        /// thread pool.
        /// </summary>
        public static List<(string name, string path, string created)> AtoListTrack(List<string> paths)
        {
            throw new NotImplementedException("issue 4");
        }

        public static Task UpdatePathByOldPath(string tableName, string oldPath, string newPath)
        {
            throw new NotImplementedException("issue 4");
        }

        /// <summary>
        /// Inserts the tracks that the table lacks and, for a path already there, keeps the entry
        /// with the newer created value.
        /// </summary>
        public static Task UpsertIfNewerByCreated(string tableName, List<(string name, string path, string created)> tracks)
        {
            throw new NotImplementedException("issue 4");
        }
    }
}
