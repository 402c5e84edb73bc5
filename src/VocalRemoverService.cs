/// <summary>
/// The vocal remover service. KARAOKECONTROLLER keeps a reference to it
/// (ApplicationData.VocalRemoverService); no member of it is used yet.
/// </summary>
public class VocalRemoverService
{
}
