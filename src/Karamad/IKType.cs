namespace Karamad {
	/// <summary>
	/// A karaoke format codec: the file extensions it reads, a decode of a file into the neutral
	/// KMKaraoke model, and an encode of that model back into the format's bytes.
	/// </summary>
	public interface IKType {
		string[] fileExtensions { get; }
		KMKaraoke Decode(System.IO.FileInfo file, KMCoreParams kparams);
		IEncodeResult Encode(KMKaraoke KMKar, string fileName);
		IEncodeResult Encode(KMKaraoke KMKar, string fileName, KMCoreParams kparams);
	}
}
