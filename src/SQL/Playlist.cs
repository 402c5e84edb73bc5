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
        public async Task LoginAndLoadDataAsync()
        {
            // One request: the login's form goes to <Url>/list, and the answer is the list of
            // tracks, each with the file's address and its created time; a refusal answers
            // {"error": "..."}.
            list = null;
            try
            {
                var form = new UnityEngine.WWWForm();
                form.AddField("login", playlistInfo.Login ?? "");
                form.AddField("password", playlistInfo.Password ?? "");
                using (var request = UnityEngine.Networking.UnityWebRequest.Post(playlistInfo.Url.TrimEnd('/') + "/list", form))
                {
                    await request.SendWebRequest();
                    string body = request.downloadHandler.text;
                    if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                    {
                        UnityEngine.Debug.LogWarning("Web collection " + playlistInfo.Url + ": " + request.error + " " + body);
                        return;
                    }
                    var reply = UnityEngine.JsonUtility.FromJson<RemoteList>(body);
                    list = new List<(string name, string path, string created)>();
                    foreach (var track in reply.tracks)
                        list.Add((track.name, track.url, track.created));
                }
            }
            catch (Exception e)
            {
                list = null;
                UnityEngine.Debug.LogWarning("Web collection " + playlistInfo.Url + ": " + e.Message);
            }
        }

        [Serializable]
        private class RemoteList
        {
            public List<RemoteTrack> tracks = new List<RemoteTrack>();
        }

        [Serializable]
        private class RemoteTrack
        {
            public string name;
            public string url;
            public string created;
        }

        /// <summary>
        /// Appends the tracks of a folder to list (memory only).
        /// </summary>
        public void AddTracks(string folderPath)
        {
            AddTracks(ApplicationData.FindAllExtFiles(folderPath, null));
        }

        /// <summary>
        /// Appends one entry per file path to list (memory only).
        /// </summary>
        public void AddTracks(List<string> filePaths)
        {
            list.AddRange(PlaylistStatic.AtoListTrack(filePaths));
        }
    }
}
