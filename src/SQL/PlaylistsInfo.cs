using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mono.Data.Sqlite;

namespace SQL
{
    /// <summary>
    /// The info table: one row per registered collection (name, type, url, login, password).
    /// </summary>
    public static class PlaylistsInfo
    {
        const string CreateSql = @"CREATE TABLE IF NOT EXISTS PlaylistsInfo (
                            id INTEGER PRIMARY KEY AUTOINCREMENT,
                            name TEXT NOT NULL UNIQUE,
                            type INTEGER NOT NULL DEFAULT 0,
                            url TEXT DEFAULT '',
                            login TEXT DEFAULT '',
                            password TEXT DEFAULT ''
                        );";

        /// <summary>
        /// Registers a collection; a name that is already registered is left as it is, so this is
        /// safe to call at every start. An external collection also gives its address and
        /// login.
        /// </summary>
        public static async Task AddPlaylistInfo(string name, int type, string url = "", string login = "", string password = "")
        {
            using (SqliteConnection connection = new SqliteConnection(PlaylistStatic.ConnectionPath))
            {
                await connection.OpenAsync();
                using (SqliteCommand command = PlaylistStatic.Command(connection, CreateSql + "INSERT OR IGNORE INTO PlaylistsInfo (name, type, url, login, password) VALUES (@name, @type, @url, @login, @password);",
                    ("@name", name), ("@type", type), ("@url", url ?? ""), ("@login", login ?? ""), ("@password", password ?? "")))
                    await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Every registered collection, built-in ones included.
        /// </summary>
        public static async Task<List<PlaylistInfo>> GetAllPlaylistsInfo()
        {
            var all = new List<PlaylistInfo>();
            using (SqliteConnection connection = new SqliteConnection(PlaylistStatic.ConnectionPath))
            {
                await connection.OpenAsync();
                using (SqliteCommand command = PlaylistStatic.Command(connection, CreateSql + "SELECT name, type, url, login, password FROM PlaylistsInfo ORDER BY id;"))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                        all.Add(new PlaylistInfo(reader.GetString(0), reader.GetInt32(1))
                        {
                            Url = reader.IsDBNull(2) ? "" : reader.GetString(2),
                            Login = reader.IsDBNull(3) ? "" : reader.GetString(3),
                            Password = reader.IsDBNull(4) ? "" : reader.GetString(4)
                        });
                }
            }
            return all;
        }
    }
}
