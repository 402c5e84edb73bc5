using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using Mono.Data.Sqlite;
using UnityEngine;

namespace SQL
{
    /// <summary>
    /// Access to the table of one collection (id, name, path, created) in the SQLite file that
    /// CollectionController opens. Table names are user text and are escaped; values go in as
    /// parameters.
    /// </summary>
    public static class PlaylistStatic
    {
        /// <summary>
        /// The file CollectionController's own SQL opens (its connectionPath). Application.dataPath
        /// may only be read on the main thread, so callers read this before leaving it.
        /// </summary>
        internal static string ConnectionPath
        {
            get { return "URI=file:" + Application.dataPath + "/Database.db"; }
        }

        internal static SqliteCommand Command(SqliteConnection connection, string sql, params (string name, object value)[] parameters)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value ?? "");
            return command;
        }

        static async Task Execute(string sql, params (string name, object value)[] parameters)
        {
            using (SqliteConnection connection = new SqliteConnection(ConnectionPath))
            {
                await connection.OpenAsync();
                using (SqliteCommand command = Command(connection, sql, parameters))
                    await command.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// CollectionController.CreateDatabase is the same job, and this calls it; it opens the same
        /// file.
        /// </summary>
        public static Task CreateTable(string tableName)
        {
            return ApplicationData.collectionController.CreateDatabase(tableName);
        }

        public static async Task<List<(string name, string path, string created)>> GetTracksAsync(string tableName)
        {
            var tracks = new List<(string name, string path, string created)>();
            using (SqliteConnection connection = new SqliteConnection(ConnectionPath))
            {
                await connection.OpenAsync();
                using (SqliteCommand command = Command(connection, "SELECT name, path, created FROM " + CollectionController.EscapeTableName(tableName) + " ORDER BY id"))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                        tracks.Add((reader.GetString(0), reader.GetString(1), reader.IsDBNull(2) ? "" : reader.GetString(2)));
                }
            }
            return tracks;
        }

        public static Task AddTracks(string tableName, string path)
        {
            return AddTracks(tableName, new List<string> { path });
        }

        public static Task AddTracks(string tableName, List<string> paths, IProgress<(int current, int total)> progress = null)
        {
            return AddTracks(tableName, AtoListTrack(paths), progress);
        }

        public static Task AddTracks(string tableName, List<(string name, string path, string created)> tracks)
        {
            return AddTracks(tableName, tracks, null);
        }

        /// <summary>
        /// One transaction on the thread pool, so a large folder does not stall the frame; progress
        /// is reported at each whole percent (never for an empty list: the reader divides by total).
        /// </summary>
        static async Task AddTracks(string tableName, List<(string name, string path, string created)> tracks, IProgress<(int current, int total)> progress)
        {
            string connectionPath = ConnectionPath;
            string sql = "INSERT INTO " + CollectionController.EscapeTableName(tableName) + " (name, path, created) VALUES (@name, @path, @created)";
            await UniTask.RunOnThreadPool(() =>
            {
                using (SqliteConnection connection = new SqliteConnection(connectionPath))
                {
                    connection.Open();
                    using (var transaction = connection.BeginTransaction())
                    {
                        for (int i = 0; i < tracks.Count; i++)
                        {
                            using (SqliteCommand command = Command(connection, sql, ("@name", tracks[i].name), ("@path", tracks[i].path), ("@created", tracks[i].created)))
                                command.ExecuteNonQuery();
                            if (progress != null && (i + 1) * 100 / tracks.Count != i * 100 / tracks.Count)
                                progress.Report((i + 1, tracks.Count));
                        }
                        transaction.Commit();
                    }
                }
            });
        }

        public static Task DeleteTrack(string tableName, string path)
        {
            return Execute("DELETE FROM " + CollectionController.EscapeTableName(tableName) + " WHERE path = @path", ("@path", path));
        }

        public static Task ClearTable(string tableName)
        {
            return Execute("DELETE FROM " + CollectionController.EscapeTableName(tableName));
        }

        /// <summary>
        /// File paths to (name, path, created) entries; touches no engine API, so it may run on the
        /// thread pool. The name is the file name without its extension, created the moment the
        /// track enters the collection.
        /// </summary>
        public static List<(string name, string path, string created)> AtoListTrack(List<string> paths)
        {
            string created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var tracks = new List<(string name, string path, string created)>();
            foreach (string path in paths)
                tracks.Add((Path.GetFileNameWithoutExtension(path), path, created));
            return tracks;
        }

        public static Task UpdatePathByOldPath(string tableName, string oldPath, string newPath)
        {
            return Execute("UPDATE " + CollectionController.EscapeTableName(tableName) + " SET path = @newPath WHERE path = @oldPath",
                ("@newPath", newPath), ("@oldPath", oldPath));
        }

        /// <summary>
        /// Inserts the tracks that the table lacks and, for a file name already there, keeps the
        /// entry with the newer created value (a downloaded track's row holds its local path, whose
        /// file name the download keeps).
        /// </summary>
        public static async Task UpsertIfNewerByCreated(string tableName, List<(string name, string path, string created)> tracks)
        {
            string connectionPath = ConnectionPath;
            string table = CollectionController.EscapeTableName(tableName);
            await UniTask.RunOnThreadPool(() =>
            {
                using (SqliteConnection connection = new SqliteConnection(connectionPath))
                {
                    connection.Open();
                    var idsByFileName = new Dictionary<string, long>();
                    using (SqliteCommand select = Command(connection, "SELECT id, path FROM " + table))
                    using (var reader = select.ExecuteReader())
                        while (reader.Read())
                            idsByFileName[TrackFileName(reader.GetString(1))] = reader.GetInt64(0);
                    using (var transaction = connection.BeginTransaction())
                    {
                        foreach (var track in tracks)
                        {
                            if (idsByFileName.TryGetValue(TrackFileName(track.path), out long id))
                                using (SqliteCommand update = Command(connection, "UPDATE " + table + " SET path = @path, created = @created WHERE id = @id AND created < @created", ("@path", track.path), ("@created", track.created), ("@id", id)))
                                    update.ExecuteNonQuery();
                            else
                                using (SqliteCommand insert = Command(connection, "INSERT INTO " + table + " (name, path, created) VALUES (@name, @path, @created)", ("@name", track.name), ("@path", track.path), ("@created", track.created)))
                                    insert.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                }
            });
        }

        /// <summary>A web track's file name as its download names it, or a local path's.</summary>
        static string TrackFileName(string path)
        {
            return Path.GetFileName(path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? Uri.UnescapeDataString(new Uri(path).AbsolutePath) : path);
        }
    }
}
