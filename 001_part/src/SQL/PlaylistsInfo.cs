using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SQL
{
    /// <summary>
    /// The info table: one row per registered collection (name, type, url, login, password).
    /// </summary>
    public static class PlaylistsInfo
    {
        /// <summary>
        /// Registers a collection; a name that is already registered is left as it is, so this is
        /// safe to call at every start.
        /// </summary>
        public static Task AddPlaylistInfo(string name, int type)
        {
            throw new NotImplementedException("issue 4");
        }

        /// <summary>
        /// Every registered collection, built-in ones included.
        /// </summary>
        public static Task<List<PlaylistInfo>> GetAllPlaylistsInfo()
        {
            throw new NotImplementedException("issue 4");
        }
    }
}
