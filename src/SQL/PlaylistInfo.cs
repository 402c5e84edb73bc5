namespace SQL
{
    /// <summary>
    /// Header of one collection: its name (also the name of its table) and its kind.
    /// Type 0 is a built-in local collection ("Tracks", "Favourites"), 1 a web collection behind a
    /// login, 2 a local folder. Url is the web address for type 1 and the folder for type 2.
    /// </summary>
    public class PlaylistInfo
    {
        public string Name { get; set; }
        public int Type { get; set; }
        public string Url { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }

        public PlaylistInfo(string name, int type)
        {
            Name = name;
            Type = type;
        }
    }
}
