using System;
using System.Threading.Tasks;

/// <summary>
/// Client of the lyrics service: SendFile sends an mp3 and writes the LRC answer into its lyrics
/// tag. errorMessage is null after a success. Reached through ApplicationData.NeuroCreator.
/// </summary>
public class NeuroCreator
{
    public string errorMessage;

    public Task SendFile(string path)
    {
        throw new NotImplementedException("issue 5");
    }

    /// <summary>A user-facing text for the last error.</summary>
    public string GetUserErrorMessage()
    {
        throw new NotImplementedException("issue 5");
    }
}
