using System;

/// <summary>
/// The start: builds the scene on the engine stand-in, then reads one command a line from standard
/// input until `quit` or the end of input. Usage: Player [--data DIR] [--log-server URL] [--web-server URL] …
/// </summary>
public static class StartProgram
{
    public static int Main(string[] args)
    {
        try
        {
            StartSettings.Parse(args);
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine("usage: Player [--data DIR] [--log-server URL] [--web-server URL] [--NAME VALUE]…");
            return 2;
        }
        using (var session = new StartSession(StartSettings.DataRoot, args))
        {
            Console.Out.Flush();
            string line;
            while (!session.Quit && (line = Console.In.ReadLine()) != null)
            {
                Console.Out.Write(session.Command(line));
                Console.Out.Flush();
            }
        }
        return 0;
    }
}
