using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SQL
{
    /// <summary>
    /// A collection in memory: its header and its tracks as (name, path, created).
    /// </summary>
    public class Playlist
    {
        public PlaylistInfo playlistInfo;
        public List<(string name, string path, string created)> list;

        public Playlist(PlaylistInfo playlistInfo, List<(string name, string path, string created)> list)
        {
            this.playlistInfo = playlistInfo;
            this.list = list;
        }

        /// <summary>
        /// A remote web collection: the address and credentials are kept until
        /// LoginAndLoadDataAsync fills list; list stays null until then.
        /// </summary>
        public Playlist(string url, string login, string password, string tableName)
        {
            playlistInfo = new PlaylistInfo(tableName, 1)
            {
                Url = url,
                Login = login,
                Password = password
            };
            list = null;
        }

        /// <summary>
        /// Logs in at playlistInfo.Url and fills list with the remote tracks; leaves list null on
        /// failure.
        /// </summary>
        public Task LoginAndLoadDataAsync()
        {
            throw new NotImplementedException("issue 6");
        }

        /// <summary>
        /// Appends the tracks of a folder to list (memory only).
        /// </summary>
        public void AddTracks(string folderPath)
        {
            throw new NotImplementedException("issue 4");
        }

        /// <summary>
        /// Appends one entry per file path to list (memory only).
        /// </summary>
        public void AddTracks(List<string> filePaths)
        {
            throw new NotImplementedException("issue 4");
        }
    }
}
