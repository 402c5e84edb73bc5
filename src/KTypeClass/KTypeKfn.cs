/*
 * Reads and writes KFN karaoke containers. Decode reads a header of four-character property blocks
 * up to ENDH, then a resource table, then copies the chosen audio, the other audio entries, the
 * first video and the config out of the data area that follows the table; the config is decrypted
 * with the key property when it is flagged as encrypted. ParseConfig and ParseLyric turn the
 * config's Sync and Text keys into timed words. A second signature is handed to
 * DecodeEncoreKarafun, which finds audio blocks and the settings section by scanning bytes. Encode
 * writes the same layout back, with CreateConfig and LyricEffect building the INI text, and the
 * dictionaries built in the constructor are shared by both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using IniParser;
using IniParser.Parser;

namespace KTypeClass {
	/// <summary>
	/// Format handler for the .kfn extension; the constructor must run before any instance method,
	/// because all of them read the four lookup dictionaries it fills.
	/// </summary>
	public class KTypeKfn : Karamad.IKType {
		/// <summary>
		/// Splits a lyric block into lines; either newline style is accepted.
		/// </summary>
		private static readonly string[] KFNIniStringSeparator = new[] { "\n", "\r\n" };
		/// <summary>
		/// Separates syllables inside a Text line; ParseLyric first rewrites each space as " /", so
		/// a space also ends a syllable.
		/// </summary>
		private static readonly string[] KFNWordSeparator = new[] { "/" };
		/// <summary>
		/// Separates the times in a Sync line. The file holds a tenth of the internal time:
		/// ParseLyric multiplies by 10, and LyricEffect divides by 10 and floors.
		/// </summary>
		private static readonly string[] KFNSyncSeparator = new[] { "," };
		/// <summary>
		/// Added to a line-ending word's start time to give its end time when no later time
		/// supplies one, in the same units as stime.
		/// </summary>
		private static readonly uint eol_time_offset = 450;
		/// <summary>
		/// Captures everything after "Source=1,I," up to the end of the line, which
		/// GetAudioResourceFromConfig uses as the audio name.
		/// </summary>
		private static readonly Regex _kfnSourceNameRegex = new Regex(@"Source=1,I,([^\r\n]+)", RegexOptions.Compiled);
		/// <summary>
		/// Any non-digit makes GetPropertyType write a value as a string block.
		/// </summary>
		private static readonly Regex _isStringRegex = new Regex(@"[^0-9]", RegexOptions.Compiled);
		/// <summary>
		/// Keys named Sync or Text plus digits, with either case for the first letter; only these
		/// are copied into a lyric block.
		/// </summary>
		private static readonly Regex _kfnLyricRegex = new Regex(@"^([Ss]ync|[Tt]ext)[0-9]+", RegexOptions.Compiled);
		private static readonly Regex _kfnLyricTextRegex = new Regex(@"^[Tt]ext[0-9]+=(.+)", RegexOptions.Compiled);
		/// <summary>
		/// The capture holds only digits and commas, so any other character ends the list of times.
		/// </summary>
		private static readonly Regex _kfnLyricSyncRegex = new Regex(@"^[Ss]ync[0-9]+=([0-9,]+)", RegexOptions.Compiled);
		/// <summary>
		/// A token ending in a newline closes a Text line in LyricEffect.
		/// </summary>
		private static readonly Regex _kfnLyricEolRegex = new Regex(@"\n$", RegexOptions.Compiled);
		/// <summary>
		/// Exactly one leading space followed by a non-space: " x" matches, while "  x" and " " do
		/// not.
		/// </summary>
		private static readonly Regex _kfnLyricFirstSpaceRegex = new Regex(@"^ [^\s]", RegexOptions.Compiled);
		/// <summary>
		/// Four-character header code to readable name, used in SourceDescription. Decode also
		/// finds the key property through its name, and Encode writes any code listed here.
		/// </summary>
		private readonly Dictionary<string, string> propsDesc;
		/// <summary>
		/// Header codes whose values live in Lyric.Meta; the value is the Meta property name, read
		/// and set through reflection.
		/// </summary>
		private readonly Dictionary<string, string> _meta;
		/// <summary>
		/// Header code to the key name used in the config's [General] section.
		/// </summary>
		private readonly Dictionary<string, string> propsConfig;
		/// <summary>
		/// Resource type number from the table to a name; Decode acts only on Audio, Video and
		/// Config.
		/// </summary>
		private readonly Dictionary<int, string> fileTypes;

		public string[] fileExtensions => new[] { ".kfn" };
	/// <summary>
	/// Returns a KMKaraoke with SourceError set on the first structural problem. Some failures
	/// return a new, empty object, and others return the partly filled one. Every offset in the
	/// resource table is counted from dataStart, the position just after the table.
	/// </summary>
	public KMKaraoke Decode(FileInfo file, KMCoreParams kparams ) {
		var KMKar = new KMKaraoke {
			DataType = "Karafun",
			Lyric = new KMLyric()
		};
		
		// The stream stays open for the whole decode, because the resources are read by seeking
		// back into it.
		using (var reader = new FileStream(file.FullName, FileMode.Open, FileAccess.Read)) {
			ResourceData videoRes = null;
			ResourceData audioRes = null;
			List<ResourceData> audioResList = new List<ResourceData>();
			ResourceData configRes = null;
			ResourceData fallbackAudioRes = null;
			byte[] decKey = null;
			// The first four bytes decide the variant: "KFNB" for the main layout, or the byte
			// 0xCA followed by "FNB" for the Encore layout.
			byte[] signature = new byte[4];
			reader.Read(signature, 0, signature.Length);
			var sig = Encoding.UTF8.GetString(signature, 0, 4);
			var sigEncoreKarafun = Encoding.UTF8.GetString(signature, 1, 3);
			if (signature[0] == 0xCA && sigEncoreKarafun == "FNB") {
				return DecodeEncoreKarafun(reader);
			}

			if (sig != "KFNB")
				return new KMKaraoke { SourceError = "Unknown KFN signature" };
			var head = new byte[5];
			var proplen = new byte[4];
			// At most 40 header blocks are read. Each block is a 4-byte code, a 1-byte type and a
			// 4-byte field, and ENDH ends the header after its 4-byte field is skipped.
			for (var r = 40; r > 0; r--) {
				reader.Read(head, 0, head.Length);
				var propName = new string(Encoding.UTF8.GetChars(new ArraySegment<byte>(head, 0, 4).ToArray()));
				if (propName == "ENDH") {
					reader.Position += 4;
					break;
				}
				var propDesc = GetPropDesc(propName);
				reader.Read(proplen, 0, proplen.Length);
				// For type 1 the 4-byte field is the value itself, kept as a decimal string; for
				// type 2 it is the byte length of the UTF-8 value that follows.
				var len = BitConverter.ToUInt32(proplen, 0);
				string propVal = null;
				if (head[4] == 1)
					propVal = len.ToString();
				else if (head[4] == 2) {
					// The length is checked before allocating, so a corrupt length cannot ask for
					// more bytes than remain in the file.
					if (len > reader.Length - reader.Position) {
						KMKar.SourceError = "property value exceeds file size: prop - " + propDesc;
						return KMKar;
					}
					var value = new byte[len];
					reader.Read(value, 0, value.Length);
					if (propDesc == "AES-ECB-128 Key") {
						// The key is kept as an uppercase hex string for Properties.
						propVal = value.Select(b => (int)b).Sum() == 0 ? "" : value.Select(b => b.ToString("X2")).Aggregate((s1, s2) => s1 + s2);
						// Turns the hex string back into raw bytes, two characters per byte, so
						// "0AFF" gives { 0x0A, 0xFF }; DecryptData later uses these bytes.
						decKey = Enumerable.Range(0, propVal.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(propVal.Substring(x, 2), 16)).ToArray();
					} else
						propVal = new string(Encoding.UTF8.GetChars(value));
				} else {
					KMKar.SourceError = "unknown property block type: prop - " + propDesc + ", type - " + head[4];
					return KMKar;
				}

				// The key's value is never written into SourceDescription; only whether it is set.
				if (propDesc == "AES-ECB-128 Key") {
					if (propVal != "") {
						KMKar.Properties.Add("Secret key", propVal);
						KMKar.SourceDescription += propDesc + ": Set\n";
					} else
						KMKar.SourceDescription += propDesc + ": Not set\n";
				} else {
					KMKar.SourceDescription += propDesc + ": " + propVal + "\n";
					// Codes in _meta set the Meta property they name; the null-conditional skips a
					// name that the Meta type lacks. Every other code is stored raw in Properties.
					if (_meta.TryGetValue(propName, out var metaProp)) {
						KMKar.Lyric.Meta.GetType().GetProperty(metaProp)?.SetValue(KMKar.Lyric.Meta, propVal);
					} else
						KMKar.Properties.Add(propName, propVal);
				}
			}
			var resCount = new byte[4];
			reader.Read(resCount, 0, resCount.Length);
			// Read as signed, so a count of zero or below yields no entries.
			var resc = BitConverter.ToInt32(resCount, 0);
			KMKar.SourceDescription += $"Resources:\n";
			for (; resc > 0; resc--) {
				var nameLenBA = new byte[4];
				var resType = new byte[4];
				var resLength = new byte[4];
				var encLength = new byte[4];
				var offset = new byte[4];
				var encrypted = new byte[4];
				// Only the name-length read checks for truncation; the later fields rely on the
				// name-length check against the remaining bytes.
				if (reader.Read(nameLenBA, 0, nameLenBA.Length) < nameLenBA.Length) {
					KMKar.SourceError = "resource table is truncated";
					return KMKar;
				}

				// Each resource entry is a 4-byte name length, the name, then five 4-byte fields
				// in this order: type, length, offset, stored (encrypted) length, encrypted flag.
				var nameLen = BitConverter.ToUInt32(nameLenBA, 0);
				if (nameLen > reader.Length - reader.Position) {
					KMKar.SourceError = "resource name exceeds file size";
					return KMKar;
				}
				var resName = new byte[nameLen];
				reader.Read(resName, 0, resName.Length);
				reader.Read(resType, 0, resType.Length);
				reader.Read(resLength, 0, resLength.Length);
				reader.Read(offset, 0, offset.Length);
				reader.Read(encLength, 0, encLength.Length);
				reader.Read(encrypted, 0, encrypted.Length);
				// Any positive flag value counts as encrypted.
				var isEncrypted = BitConverter.ToInt32(encrypted, 0);
				// The name's encoding is guessed from its bytes, with ASCII as the fallback, and
				// it is kept so Encode can write the name back the same way.
				var detectedEnc = KMTools.DetectEncoding(resName);
				detectedEnc = detectedEnc ?? Encoding.ASCII;
				var fileName = new string(detectedEnc.GetChars(resName));
				var fileType = GetResourceType(BitConverter.ToInt32(resType, 0));
				KMKar.SourceDescription += $"\t[{fileType}] {fileName}\n";
				// Every audio entry is listed. The one whose name equals the SORC property, minus
				// its "1,I," prefix, becomes the main audio. Until such a match is found, each
				// audio entry replaces the fallback, so with entries A, B, C and no SORC, C is
				// used.
				if (fileType == "Audio") {
					var audio = new ResourceData {
						Name = fileName,
						NameEncoding = detectedEnc,
						isEncrypted = (isEncrypted > 0),
						Offset = BitConverter.ToInt32(offset, 0),
						Length = BitConverter.ToInt32(resLength, 0),
						EncLength = BitConverter.ToInt32(encLength, 0)
					};
					audioResList.Add(audio);
					KMKar.Properties.TryGetValue("SORC", out var source);
					if (source != null)
						source = Regex.Replace((string)source, "^1,I,", "");
					if (source != null && source.ToString() == fileName) {
						audioRes = audio;
						
					} else if (audioRes == null) {
						fallbackAudioRes = audio;
					}
				} else if (fileType == "Video" && videoRes == null) {
					videoRes = new ResourceData {
						Name = fileName,
						NameEncoding = detectedEnc,
						isEncrypted = (isEncrypted > 0),
						Offset = BitConverter.ToInt32(offset, 0),
						Length = BitConverter.ToInt32(resLength, 0),
						EncLength = BitConverter.ToInt32(encLength, 0)
					};
				} else if (fileType == "Config") {
					configRes = new ResourceData {
						Name = fileName,
						NameEncoding = detectedEnc,
						isEncrypted = (isEncrypted > 0),
						Offset = BitConverter.ToInt32(offset, 0),
						Length = BitConverter.ToInt32(resLength, 0),
						EncLength = BitConverter.ToInt32(encLength, 0)
					};
				}
			}

			// Data offsets are relative to this position, the first byte after the table.
			var dataStart = reader.Position;
			var audioResource = audioRes ?? fallbackAudioRes;
			if (audioResource == null) {
				KMKar.SourceError = "no audio";
				return KMKar;
			}
			// The range is checked before the buffer is allocated, so a bad table entry fails here
			// instead of causing a huge allocation.
			if (!IsWithinStream(reader, dataStart + audioResource.Offset, audioResource.Length)) {
				KMKar.SourceError = "audio resource exceeds file size";
				return KMKar;
			}
			reader.Position = dataStart + audioResource.Offset;
			KMKar.Audio = new KMMedia {
				FileName = audioResource.Name,
				FileNameEncoding = audioResource.NameEncoding,
				Data = new byte[audioResource.Length]
			};
			reader.Read(KMKar.Audio.Data, 0, audioResource.Length);
			
			// Each audio entry that differs from the main one in offset, length or name is added
			// to Media. Entries that are empty or out of range are dropped without an error.
			foreach (var res in audioResList) {
				if (res.Offset != audioResource.Offset ||
					res.Length != audioResource.Length ||
					res.Name != audioResource.Name) {

					if (res.Length > 0 && IsWithinStream(reader, dataStart + res.Offset, res.Length)) {
						reader.Position = dataStart + res.Offset;
						KMMedia media = new KMMedia {
							FileName = res.Name,
							FileNameEncoding = res.NameEncoding,
							Data = new byte[res.Length]
						};
						reader.Read(media.Data, 0, res.Length);
						KMKar.Media.Add(media);
					}
				}
			}
			// Runs only after the header's Meta values and Audio are set, because it receives
			// both.
			KMTools.SetLyricMeta (kparams.MetaPriority, file.Name, KMKar.Audio, KMKar.Lyric.Meta);
			if (videoRes != null) {
				if (!IsWithinStream(reader, dataStart + videoRes.Offset, videoRes.Length)) {
					KMKar.SourceError = "video resource exceeds file size";
					return KMKar;
				}
				reader.Position = dataStart + videoRes.Offset;
				KMKar.Video = new KMMedia {
					FileName = videoRes.Name,
					FileNameEncoding = videoRes.NameEncoding,
					Data = new byte[videoRes.Length]
				};
				reader.Read(KMKar.Video.Data, 0, videoRes.Length);
			}
			
			if (configRes != null) {
				// An encrypted config is stored in EncLength bytes and a plain one in Length
				// bytes, so the range check uses whichever will be read.
				if (!IsWithinStream(reader, dataStart + configRes.Offset, configRes.isEncrypted ? configRes.EncLength : configRes.Length) ||
					configRes.Length < 0 || configRes.Length > reader.Length) {
					KMKar.SourceError = "config resource exceeds file size";
					return KMKar;
				}
				reader.Position = dataStart + configRes.Offset;
				var confData = configRes.isEncrypted ? new byte[configRes.EncLength] : new byte[configRes.Length];
				reader.Read(confData, 0, configRes.isEncrypted ? configRes.EncLength : configRes.Length);
				// Decryption needs both a key and the encrypted flag. With ECB and no padding it
				// returns whole blocks, so the result is cut back to the plain Length.
				if (decKey != null && configRes.isEncrypted) {
					confData = DecryptData(confData, decKey);
					Array.Resize(ref confData, configRes.Length);
				}

				// No encoding is passed, so the config is read as UTF-8, as CreateConfig writes
				// it.
				ParseConfig(KMKar.Lyric, confData);
			}
		}
		return KMKar;
	}
		
		/// <summary>
		/// Scans the file byte by byte from the start. Each audio block starts at one of the start
		/// patterns below and ends after a trailing tag or an APE tag; the config runs from its
		/// "[General]" header to the end of the file. The config supplies the lyric and the audio
		/// name, and each block becomes a KMMedia.
		/// </summary>
		private KMKaraoke DecodeEncoreKarafun(FileStream fs) {
			var KMKar = new KMKaraoke {
				DataType = "Karafun Encore",
				Lyric = new KMLyric()
			};
			// Start offset to exclusive end offset for each audio block found.
			var audioOffsets = new Dictionary<long, long>();
			// Zero means the settings section has not been found, and the outer scan stops as soon
			// as it is set.
			var configOffset = 0L;

			// Decode has already read the signature, so the scan starts again from the first byte.
			fs.Position = 0;
			var nextSig = new byte[3];
			// Each pass reads 3 bytes and then steps back 2, so the scan advances one byte at a
			// time. Scanning stops once the settings section is found, or when fewer than 3 bytes
			// are left.
			while (fs.Read(nextSig, 0, nextSig.Length) == nextSig.Length && configOffset == 0) {
				// Two two-byte patterns and one three-byte marker open an audio block.
				if ((nextSig[0] == 255 && nextSig[1] == 250) || (nextSig[0] == 255 && nextSig[1] == 251) ||
					(nextSig[0] == 0x49 && nextSig[1] == 0x44 && nextSig[2] == 0x33)) {
					// The block starts at the first byte of the matched pattern.
					var oStart = fs.Position - 3;
					var checker = new byte[9];

					// Each pass reads 9 bytes and steps back 8, moving one byte at a time until a
					// trailing tag or the settings section ends the audio block, or fewer than 9
					// bytes are left.
					while (fs.Read(checker, 0, checker.Length) == checker.Length) {
						var checkerText = Encoding.GetEncoding(1251).GetString(checker);
						// Code page 1251 is single-byte, so the 9 bytes give 9 characters, and the
						// first 8 can be compared with the APE marker.
						var first8Chars = checkerText.Remove(8);
						if (checker[0] == 0x54 && checker[1] == 0x41 && checker[2] == 0x47) {
							// A trailing tag has a fixed size of 0x80 bytes counted from its
							// start. The recorded end is the position just past that tag, as the
							// ends are exclusive.
							fs.Position += 0x80 - 9;
							audioOffsets.Add(oStart, fs.Position);
							break;
						} else if (first8Chars == "APETAGEX") {
							try {
								// The stream is 9 bytes past the start of the marker;
								// APEv2EndOffset walks the tag from there and returns 0 when it
								// gives up.
								fs.Position = APEv2EndOffset(fs);
							} catch (Exception e) {
								return new KMKaraoke { SourceError = "APEv2 detect error: " + e.Message };
							}

							if (fs.Position == 0) {
								return new KMKaraoke { SourceError = "APEv2 key name limit fail!" };
							}
							
							audioOffsets.Add(oStart, fs.Position);
							break;
						} else if (checkerText == "[General]") {
							// The section starts at the first byte of the 9-byte window.
							configOffset = fs.Position - 9;
							break;
						} else
							fs.Position -= 8;
					}
				} else if (nextSig[0] == 0x5B && nextSig[1] == 0x47 && nextSig[2] == 0x65) {
					// These three bytes begin "[General]"; the scan steps back to re-read the
					// whole nine-byte header from the match.
					fs.Position -= 3;
					var checker = new byte[9];
					// A short read near the end steps back to one byte past the match, not
					// before it, so the scan still moves on.
					var read = fs.Read(checker, 0, checker.Length);
					if (Encoding.GetEncoding(1251).GetString(checker) == "[General]") {
						configOffset = fs.Position - 9;
						break;
					} else
						fs.Position -= read - 1;
				} else
					fs.Position -= 2;
			}

			if (audioOffsets.Count == 0) {
				return new KMKaraoke { SourceError = "Not found audio!" };
			}

			if (configOffset == 0) {
				return new KMKaraoke { SourceError = "Not found lyric!" };
			}

			// The config is taken from its header to the end of the file, so any trailing bytes
			// are part of the settings text.
			var confData = new byte[fs.Length - configOffset];
			fs.Position = configOffset;
			fs.Read(confData, 0, confData.Length);
			// The settings of this variant are in the code page the scan above reads them in.
			ParseConfig(KMKar.Lyric, confData, Encoding.GetEncoding(1251));
			// This detects its own encoding from the bytes and falls back to 1251, independently
			// of the fixed 1251 that ParseConfig uses above.
			var audioRes = GetAudioResourceFromConfig(confData);
			if (audioRes == null) {
				return new KMKaraoke { SourceError = "No audio source file name!" };
			}

			KMKar.SourceDescription += $"Resources:\n";
			// Numbers the output names: for "song.mp3" and two blocks, "song_1.mp3" and
			// "song_2.mp3".
			var n = 1;
			foreach (var offset in audioOffsets) {
				var mBytes = new byte[offset.Value - offset.Key];
				fs.Position = offset.Key;
				fs.Read(mBytes, 0, mBytes.Length);
				var mediaInfo = new KMTools.Media(mBytes);
				if (mediaInfo.MediaType == KMTools.MediaType.audio)
					KMKar.SourceDescription += $"\t[Audio] {audioRes.Name}\n";
				else if (mediaInfo.MediaType == KMTools.MediaType.video) {
					// This renames audioRes itself, so every later block also gets the .avi name;
					// audio then video gives "song_1.mp3" and "song_2.avi".
					audioRes.Name = Path.GetFileNameWithoutExtension(audioRes.Name) + ".avi";
					KMKar.SourceDescription += $"\t[Video] {audioRes.Name}\n";
				}

				var media = new KMMedia {
					FileNameEncoding = audioRes.NameEncoding,
					FileName = Path.GetFileNameWithoutExtension(audioRes.Name) + '_' + n++ + Path.GetExtension(audioRes.Name),
					Data = mBytes
				};
				// The first audio block becomes Audio. Video blocks and later audio go to Media,
				// so Video is never set here.
				if (mediaInfo.MediaType == KMTools.MediaType.audio && KMKar.Audio == null)
					KMKar.Audio = media;
				else
					KMKar.Media.Add(media);
			}

			KMKar.SourceDescription += $"\t[Config] Song.ini\n";
			return KMKar;
		}

		/// <summary>
		/// Called with the stream 9 bytes past the start of an "APETAGEX" marker. It skips 23
		/// bytes, then reads items until another marker appears. Each item is a 4-byte value size,
		/// 4 skipped bytes, a zero-terminated key and the value. A found marker returns 23 bytes
		/// past the end of its 8 bytes. Returns 0 if the key bytes exceed the budget or a size is
		/// negative or past the end.
		/// </summary>
		private long APEv2EndOffset(FileStream fs) {
			fs.Position += 23;
			var item = new byte[4];
			fs.Read(item, 0, item.Length);
			// If a marker follows at once there are no items. A partial match steps back so that
			// the 4 bytes are used as the item size.
			if (item[0] == 0x41 && item[1] == 0x50 && item[2] == 0x45 && item[3] == 0x54) {
				fs.Position -= 4;
				var APETAGEX = new byte[8];
				fs.Read(APETAGEX, 0, APETAGEX.Length);
				if (Encoding.ASCII.GetString(APETAGEX) == "APETAGEX")
					return fs.Position + 23;
				fs.Position -= 4;
			}

			var itemSize = BitConverter.ToInt32(item);
			fs.Position += 4;
			// One budget covers the key bytes of every item. At the end of the stream ReadByte
			// returns -1, not 0, so the loop runs the budget down and the method returns 0.
			var keyBudget = 2048;
			for (; fs.ReadByte() != 0 && keyBudget > 0; keyBudget--) { }

			if (keyBudget == 0)
				return 0;
			if (itemSize < 0 || itemSize > fs.Length - fs.Position)
				return 0;
			var firstItemValue = new byte[itemSize];
			fs.Read(firstItemValue, 0, firstItemValue.Length);
			while (fs.Read(item, 0, item.Length) > 0) {
				if (item[0] == 0x41 && item[1] == 0x50 && item[2] == 0x45 && item[3] == 0x54) {
					fs.Position -= 4;
					var APETAGEX = new byte[8];
					fs.Read(APETAGEX, 0, APETAGEX.Length);
					if (Encoding.ASCII.GetString(APETAGEX) == "APETAGEX")
						return fs.Position + 23;
					fs.Position -= 4;
				}

				itemSize = BitConverter.ToInt32(item);
				fs.Position += 4;
				for (; fs.ReadByte() != 0 && keyBudget > 0; keyBudget--) { }

				if (keyBudget == 0)
					return 0;
				if (itemSize < 0 || itemSize > fs.Length - fs.Position)
					return 0;
				var itemValue = new byte[itemSize];
				fs.Read(itemValue, 0, itemValue.Length);
			}

			// Reached only when no closing marker comes before the end of the stream.
			return fs.Position;
		}

		public IEncodeResult Encode(KMKaraoke KMKar, string fileName) => Encode(KMKar, fileName, new KMCoreParams());
		/// <summary>
		/// Writes "KFNB", the properties, a fixed RGHT, SORC if it is missing, the Meta values,
		/// ENDH, the resource table and then the data. Data is written in the same order as the
		/// table offsets: video, audio, media, config. At most three duets fit, since LyricEffect
		/// has colours and offsets for four lyric tracks.
		/// </summary>
		public IEncodeResult Encode(KMKaraoke KMKar, string fileName, KMCoreParams kparams) {
			if (KMKar.Lyric == null || KMKar.Lyric.Words.Count == 0)
				return new IEncodeResult { EncodeError = "no lyric" };
			if (KMKar.Audio == null || KMKar.Audio.Data.Length == 0)
				return new IEncodeResult { EncodeError = "no audio" };

			if (!kparams.kfn_enable_duets && KMKar.Lyric.Duets.Count > 0)
				return new IEncodeResult { EncodeError = "duets disabled" };

			if (KMKar.Lyric.Duets.Count > 3)
				return new IEncodeResult { EncodeError = "too much duets" };

			var content = new List<byte>();
			content.AddRange(Encoding.UTF8.GetBytes("KFNB"));
			bool sourcesIsSet = false;
			// Only string values are written, and only for known codes or keys of exactly four
			// UTF-8 bytes; "Secret key", which Decode adds, is therefore left out.
			foreach (var prop in KMKar.Properties) {
				if (prop.Value is string) {
					var fourCC = Encoding.UTF8.GetBytes(prop.Key);
					if ((propsDesc.ContainsKey(prop.Key) || fourCC.Length == 4)) {
						// RGHT is skipped here because it is always written once, as "0", below.
						if (prop.Key == "RGHT") continue;
						var propValue = prop.Value;
						if (prop.Key == "SORC") {
							sourcesIsSet = true;
							// Commas are removed from the source name only, because the config's Source
							// line uses commas as field separators; the "1,I," prefix is kept.
							propValue = "1,I," + Regex.Replace((string)prop.Value, "^1,I,", "").Replace(",", "");
						}

						// WriteProperty picks the block type from the value, so a value made only
						// of digits becomes a type 1 number.
						content.AddRange(WriteProperty(fourCC, propValue));
					}
				}
			}

			content.AddRange(WriteProperty(Encoding.UTF8.GetBytes("RGHT"), "0"));
			if (!sourcesIsSet)
				content.AddRange(WriteProperty(Encoding.UTF8.GetBytes("SORC"), $"1,I,{KMKar.Audio.FileName.Replace(",", "")}"));
			foreach (var metaProp in _meta) {
				var metaValue = (string)KMKar.Lyric.Meta.GetType().GetProperty(metaProp.Value)?.GetValue(KMKar.Lyric.Meta);
				if (metaValue != null) {
					var fourCC = Encoding.UTF8.GetBytes(metaProp.Key);
					if (fourCC.Length == 4) {
						content.AddRange(WriteProperty(fourCC, metaValue));
					}
				}
			}

			content.AddRange(Encoding.UTF8.GetBytes("ENDH"));
			// ENDH is followed by a type byte and a 4-byte field, which Decode skips.
			content.AddRange(new byte[] { 0x01, 0xFF, 0xFF, 0xFF, 0xFF });
			var mediaCount = KMKar.Media?.Count ?? 0;
			// Video, if present, plus audio, media entries and the config: with video and two
			// media entries that is 5.
			uint resCount = (uint) (((KMKar.Video != null) ? 1 : 0) + 1 + mediaCount + 1);
			content.AddRange(BitConverter.GetBytes(resCount));
			// Offsets count from the start of the data area and add up in the order in which the
			// data is appended below, so the two orders must stay the same.
			uint resOffset = 0;
			if (KMKar.Video != null) {
				var videoFileName = KMKar.Video.FileNameEncoding.GetBytes(KMKar.Video.FileName);
				content.AddRange(WriteResource(videoFileName, 5, KMKar.Video.Data.Length, resOffset));
				resOffset += (uint)KMKar.Video.Data.Length;
			}

			// Commas are removed to match the Source line that CreateConfig writes, since Decode
			// matches the audio by name.
			var audioFileName = KMKar.Audio.FileNameEncoding.GetBytes(KMKar.Audio.FileName.Replace(",", ""));
			content.AddRange(WriteResource(audioFileName, 2, KMKar.Audio.Data.Length, resOffset));
			resOffset += (uint)KMKar.Audio.Data.Length;
			foreach (var media in KMKar.Media) {
				var mediaFileName = media.FileNameEncoding.GetBytes(media.FileName.Replace(",", ""));
				content.AddRange(WriteResource(mediaFileName, 2, media.Data.Length, resOffset));
				resOffset += (uint)media.Data.Length;
			}
			
			var configFileName = Encoding.ASCII.GetBytes("Song.ini");
			// Built once here, because its length goes into the table before its bytes are
			// appended.
			var configData = CreateConfig(KMKar, kparams);
			content.AddRange(WriteResource(configFileName, 1, configData.Length, resOffset));
			if (KMKar.Video != null)
				content.AddRange(KMKar.Video.Data);
			content.AddRange(KMKar.Audio.Data);
			foreach (var media in KMKar.Media) {
				content.AddRange(media.Data);
			}
			content.AddRange(configData);

			return new IEncodeResult {
				Media = new List<KFNSaveFile> {
					new KFNSaveFile() {
						fileName = fileName,
						Data = content.ToArray()
					}
				}
			};
		}
		
		/// <summary>
		/// Writes one table entry in the order Decode reads it: name length, name, type as a
		/// little-endian 32-bit value, length, offset, and a stored length equal to the length. The
		/// flag is 0, so nothing is marked encrypted.
		/// </summary>
		private static byte[] WriteResource(byte[] name, int type, int length, uint offset) {
			var content = new List<byte>();
			content.AddRange(BitConverter.GetBytes(name.Length));
			content.AddRange(name);
			content.AddRange(new byte[] { (byte)type, 0, 0, 0 });
			content.AddRange(BitConverter.GetBytes(length));
			content.AddRange(BitConverter.GetBytes(offset));
			content.AddRange(BitConverter.GetBytes(length));
			content.AddRange(new byte[] { 0, 0, 0, 0 });
			return content.ToArray();
		}

		/// <summary>
		/// Type 2 writes a UTF-8 length and the bytes; type 1 stores the number itself in the
		/// 4-byte field. "5" becomes type 1 with 5, while "1,I,a.mp3" and "" become type 2.
		/// </summary>
		private static byte[] WriteProperty(byte[] pkey, object pval) {
			var type = GetPropertyType((string)pval);
			var content = new List<byte>();
			content.AddRange(pkey);
			content.Add(type == "string" ? (byte)0x02 : (byte)0x01);
			if (type == "string") {
				var data = Encoding.UTF8.GetBytes((string)pval);
				content.AddRange(BitConverter.GetBytes(data.Length));
				content.AddRange(data);
			} else
				content.AddRange(BitConverter.GetBytes(Convert.ToUInt32((string)pval)));
			return content.ToArray();
		}

		private static Regex KFNSourceNameRegex() {
			return _kfnSourceNameRegex;
		}

		/// <summary>
		/// Returns the Source line's name together with the encoding used to read it; the encoding
		/// is detected from the config bytes, with 1251 as the fallback.
		/// </summary>
		private static ResourceData GetAudioResourceFromConfig(byte[] config) {
			var enc = KMTools.DetectEncoding(config);
			enc = enc ?? Encoding.GetEncoding(1251);
			var configText = enc.GetString(config);
			var m = KFNSourceNameRegex().Match(configText);
			if (m.Groups.Count > 1)
				return new ResourceData {
					NameEncoding = enc,
					Name = m.Groups[1].Value
				};
			return null;
		}

		/// <summary>
		/// Sets lyric.Encoding, parses the INI text and treats every section that holds a Sync0
		/// key, in either case, as one lyric track. The first track that yields words fills Words,
		/// and the later ones are added to Duets. A parse error returns silently and leaves the
		/// lyric empty.
		/// </summary>
		private static void ParseConfig(KMLyric lyric, byte[] config, Encoding encoding = null) {
				lyric.Encoding = encoding ?? Encoding.UTF8;
				var configString = lyric.Encoding.GetString(config);
				var configParser = new IniDataParser();
				IniParser.Model.IniData iniConfig;
				try {
					iniConfig = configParser.Parse(configString);
				} catch (Exception) {
					return;
				}

				var lyricBlocks = new List<string>();
				foreach (var section in iniConfig.Sections) {
					if (section.Keys["Sync0"] != null || section.Keys["sync0"] != null) {
						var block = "";
						foreach (var key in section.Keys) {
							// Only Sync and Text keys are rebuilt as "key=value" lines, the form
							// ParseLyric splits on.
							if (KFNLyricRegex().IsMatch(key.KeyName))
								block += $"{key.KeyName}={key.Value}\n";
						}

						lyricBlocks.Add(block);
					}
				}

				// A track that parses to no words does not fill Words, so the next track takes its
				// place.
				foreach (var block in lyricBlocks) {
					if (lyric.Words.Count == 0)
						lyric.Words = ParseLyric(block);
					else
						lyric.Duets.Add(ParseLyric(block));
				}

				// lyric.Example gets the first 4 lines of the main track, joined by newlines.
				string exampleLines = "";
				int linesCount = 4;
				foreach (var w in lyric.Words) {
					exampleLines += w.word;
					if (w.eol) {
						linesCount--;
						// After the fourth line end the loop stops without adding a newline, so
						// the text never ends in one.
						if (linesCount == 0)
							break;
						exampleLines += "\n";
					}
				}

				lyric.Example = exampleLines;
			}
		
		private static Regex KFNLyricRegex() {
			return _kfnLyricRegex;
		}

		private static Regex KFNLyricTextRegex() {
			return _kfnLyricTextRegex;
		}

		private static Regex KFNLyricSyncRegex() {
			return _kfnLyricSyncRegex;
		}

		private static Regex KFNLyricEOLRegex() {
			return _kfnLyricEolRegex;
		}

		private static Regex KFNLyricFirstSpace() {
			return _kfnLyricFirstSpaceRegex;
		}

		/// <summary>
		/// Works in three passes. First it collects every sync time in order, with empty text. Then
		/// it gives each Text syllable to the next time slot, marking line ends with a null slot of
		/// time 0 or, after a "/_" or " _" ending, a "$" on the next slot. Last it turns the slots
		/// into words with start and end times.
		/// </summary>
		internal static List<KMLyric.LyricWord> ParseLyric(string lyricBlock) {
			var lyric = new List<KMLyric.LyricWord>();
			var textLinePattern = KFNLyricTextRegex();
			var tagSyncPattern = KFNLyricSyncRegex();
			// One pass over non-overlapping pairs, so three spaces become two, not one.
			lyricBlock = lyricBlock.Replace("  ", " ");
			var lyricSyncList = new List<KeyValuePair<decimal, string>>();
			foreach (var line in lyricBlock.Split(KFNIniStringSeparator, StringSplitOptions.RemoveEmptyEntries)) {
				var tagMatch = tagSyncPattern.Match(line);
				if (tagMatch.Groups.Count > 1) {
					var syncTags = tagMatch.Groups[1].Value.Split(KFNSyncSeparator, StringSplitOptions.RemoveEmptyEntries)
						.Select(s => int.Parse(s)).ToArray();
					foreach (var syncTag in syncTags) {
						lyricSyncList.Add(new KeyValuePair<decimal, string>(syncTag, ""));
					}
				}
			}

			if (lyricSyncList.Count > 0) {
				var c = 0;
				foreach (var line in lyricBlock.Split(KFNIniStringSeparator, StringSplitOptions.RemoveEmptyEntries)) {
					var lineMatch = textLinePattern.Match(line);
					if (lineMatch.Groups.Count > 1) {
						var value = lineMatch.Groups[1].Value;
						var endOfLineMark = false;
						if (value.Length > 1) {
							// A line ending in "/_" or " _" marks that the next sync time ends the
							// line: "abc/_" becomes "abc".
							if (value[value.Length - 2] == '/' || value[value.Length - 2] == ' ') {
								if (value[value.Length - 1] == '_') {
									value = value.Substring(0, value.Length - 2);
									endOfLineMark = true;
								}
							}
						}

						// Each space stays with the syllable before it: "Hello world" becomes
						// "Hello /world" and then "Hello " and "world".
						value = value.Replace(" ", " /");
						var lineWords = value.Split(KFNWordSeparator, StringSplitOptions.None);
						foreach (var w in lineWords) {
							// Underscores stand for spaces inside a syllable; EncodeKfnTextToken
							// writes them the other way round.
							var tagValue = Regex.Replace(w, "_", " ");
							lyricSyncList[c] = new KeyValuePair<decimal, string>(lyricSyncList[c].Key, tagValue);
							c++;
							// Once every time slot has text, any further syllables are ignored.
							if (lyricSyncList.Count == c)
								break;
						}

						if (lyricSyncList.Count == c)
							break;
						// The slot after the line takes "$", which makes its time the end time of
						// the line's last word.
						if (endOfLineMark)
							lyricSyncList[c] = new KeyValuePair<decimal, string>(lyricSyncList[c++].Key, "$");
						else if (lyricSyncList.Count > c) {
							// A line end without its own time is recorded as a null slot inserted
							// before the next line's first time.
							lyricSyncList.Insert(c++, new KeyValuePair<decimal, string>(0, null));
						} else if (lyricSyncList.Count <= c) {
							lyricSyncList.Add(new KeyValuePair<decimal, string>(0, null));
							break;
						}
					}
				}
			}

			if (lyricSyncList.Count > 0) {
				for (var j = 0; j < lyricSyncList.Count; j++) {
					// An empty slot is a time with no syllable, used as the previous word's end
					// time.
					if (lyricSyncList[j].Value == "" && lyric.Count > 0)
						lyric.Last().etime = (uint)(lyricSyncList[j].Key * 10);
					else if (lyricSyncList[j].Value == null && lyric.Count > 0)
						lyric.Last().eol = true;
					else if (lyricSyncList[j].Value == "$" && lyric.Count > 0) {
						lyric.Last().eol = true;
						lyric.Last().etime = (uint)(lyricSyncList[j].Key * 10);
					} else {
						// A new word gives its start time to the previous word if that word has no
						// end yet. For a line-ending word the end is its start plus 450, unless
						// that passes the next start: with a start of 1000 and a next start of
						// 1200 the end is 1190; with a next start of 2000 it is 1450.
						if (lyric.Count > 0)
							if (!lyric.Last().etime.HasValue) {
								var endTime = (uint)(lyricSyncList[j].Key * 10);
								if (lyric.Last().eol) {
									var eolEndTime = lyric.Last().stime + eol_time_offset;
									endTime = eolEndTime > endTime ? endTime - 10 : eolEndTime;
								}
								lyric.Last().etime = endTime;
							}

						lyric.Add(new KMLyric.LyricWord {
							word = lyricSyncList[j].Value,
							stime = (uint)(lyricSyncList[j].Key * 10)
						});
					}

					// The last slot always ends a line, and its word's end is set to its start
					// plus 450, replacing any end set above.
					if (j == lyricSyncList.Count - 1) {
						lyric.Last().eol = true;
						lyric.Last().etime = lyric.Last().stime + eol_time_offset;
					}
				}
			}

			return lyric;
		}

		/// <summary>
		/// Writes [General] from the mapped properties and Meta, the Source line and EffectCount,
		/// then [Materials], then the effects. With video, Eff1 is the video and the lyric tracks
		/// follow from Eff2; with video and two duets the effects are Eff1 to Eff4 and EffectCount
		/// is 4.
		/// </summary>
		private byte[] CreateConfig(KMKaraoke KMKar, KMCoreParams kparams) {
			var data = "[General]\n";
			foreach (var prop in KMKar.Properties) {
				// SORC is left out here because the Source line below is always written from the
				// audio name.
				if (prop.Value is string && propsConfig.TryGetValue(prop.Key, out var _) && prop.Key != "SORC")
					data += propsConfig[prop.Key] + "=" + (prop.Value?.ToString() ?? "") + "\n";
			}

			foreach (var metaProp in _meta) {
				var metaValue = (string)KMKar.Lyric.Meta.GetType().GetProperty(metaProp.Value)
					?.GetValue(KMKar.Lyric.Meta);
				if (metaValue != null && propsConfig.TryGetValue(metaProp.Key, out _)) {
					data += (propsConfig[metaProp.Key] + "=" + metaValue + "\n");
				}
			}

			bool hasVideo = KMKar.Video != null && KMKar.Video.Data.Length != 0;
			var audioName = KMKar.Audio.FileName.Replace(",", "");
			data += $"Source=1,I,{audioName}\n";
			var effcount = 1 + KMKar.Lyric.Duets.Count;
			if (hasVideo)
				effcount++;

			data += $"EffectCount=" + effcount + "\n";
			data += "\n[Materials]\nMatCount=";
			data += hasVideo ? "2\n" : "1\n";
			data += $"Mat0={audioName}\n";
			if (hasVideo)
				data += $"Mat1={KMKar.Video.FileName.Replace(",", "")}\n";
			data += "\n";

			var lyricEff = LyricEffect(KMKar.Lyric.Words, kparams, hasVideo ? 2 : 1, hasVideo);
			var effnum = hasVideo ? 3 : 2;
			for (var i = 0; i < KMKar.Lyric.Duets.Count; i++) {
				lyricEff += LyricEffect(KMKar.Lyric.Duets[i], kparams, i+effnum, hasVideo);
			}

			if (hasVideo)
				data += VideoEffect(KMKar.Video.FileName, 1);
			data += lyricEff;

			// Plain UTF-8 bytes, which ParseConfig reads back by default.
			return new UTF8Encoding(false).GetBytes(data);
		}

		/// <summary>
		/// Builds one lyric effect section. effNum selects the colour and vertical offset, and with
		/// video the first slot is unused because Eff1 is the video. The words become (time, text)
		/// tokens that are sorted by time and written as SyncN lines of times and TextN lines of
		/// syllables, one Text line for each line end.
		/// </summary>
		private static string LyricEffect(List<KMLyric.LyricWord> words, KMCoreParams kparams, int effNum, bool hasVideo) {
			var eff_colors = hasVideo ? new[] {
				"",
				"00ACFFFF",
				"FF0000FF",
				"00FF00FF",
				"FFFF00FF"
			} : new []{"00ACFFFF", "FF0000FF", "00FF00FF", "FFFF00FF"};
			var eff_h_offset = hasVideo ? new[] {0, -150, 150, 50, -50} : new[] {-150, 150, 50, -50};
			var header = $"[Eff{effNum}]\nID=2\nLocked=0\nFont=Tahoma*28\nActiveColor=#{eff_colors[effNum - 1]}\n" +
			                 $"InactiveColor=#FFFFFFFF\n";
			header += "FrameColor=#000000\nInactiveFrameColor=#000000\nFrameType=Frame5\nAlignment=Center\n";
			header += $"Trajectory=PlainBottomToTop*1*1*1*1\nSelTextEffect=MoveBottomLeft*2*1*1*1\n" +
			          $"OffsetX=0\nOffsetY={eff_h_offset[effNum-1]}\n";
			header += "OffsetZ=30\nIsFade=1\nAspectRatio=1.5\nLineCount=2\nIsFill=1\nNbAnim=0\n";
			header += "Preview=1\n";
			var lyric = new List<KeyValuePair<uint, string>>();
			uint textCount = 1;
			uint lastEndTime = 0;
			foreach (var word in words) {
				var w = word.word;
				
				// Words with empty text produce no token and no time.
				if (w == "")
					continue;
				if (KFNLyricFirstSpace().IsMatch(w)) {
					w = Regex.Replace(w, "^ ", "");
					// After a token that ended a line no space is needed, and one would hide the
					// line break.
					if (lyric.Count > 0 && !KFNLyricEOLRegex().IsMatch(lyric.Last().Value)) {
						var lastToken = lyric.Last();
						lyric[lyric.Count - 1] = new KeyValuePair<uint, string>(lastToken.Key, lastToken.Value + " ");
					}
				}

				// Inner spaces become underscores and trailing spaces are kept, so ParseLyric
				// splits the syllable at the same place.
				w = EncodeKfnTextToken(w);

				// Each line end adds a newline to the token and one to textCount, which starts at
				// 1 for the first line.
				if (word.eol) {
					w += '\n';
					textCount++;
				}

				// With the option set, a gap between the previous word's end and this word's start
				// gets an empty token at that end time. lastEndTime is 0 after a line end, so no
				// such token follows a line end.
				if (kparams.kfn_add_word_endtime && lastEndTime > 0 && lastEndTime != word.stime)
					lyric.Add(new KeyValuePair<uint, string>(lastEndTime, ""));
				lyric.Add(new KeyValuePair<uint, string>(word.stime, w));
				// Each extra time repeats the word's raw text as a separate token.
				if (word.times != null) {
					foreach (var time in word.times) {
						lyric.Add(new KeyValuePair<uint, string>(time, word.word));
					}
				}

				lastEndTime = word.eol ? 0 : word.etime.Value;
			}

			uint counter = 0, line = 0, eolLine = 0;
			var sync = "Sync0=";
			var text = "Text0=";
			// A stable sort: tokens with the same time keep their order.
			lyric = lyric.OrderBy(x => x.Key).ToList();
			// The final token must end in a newline so that the last Text line is closed.
			if (!KFNLyricEOLRegex().IsMatch(lyric.Last().Value)) {
				var last = lyric.Last();
				lyric.RemoveAt(lyric.Count-1);
				lyric.Add(new KeyValuePair<uint, string>(last.Key, last.Value + '\n'));
			}
			for (var i = 0; i < lyric.Count; i++) {
				// Internal time to file time: 12345 is written as 1234.
				sync += Math.Floor((decimal)lyric[i].Key / 10);
				// Once more than 40 values have been written a new SyncN key begins; ParseLyric
				// reads all Sync lines of a block in order, so the split does not change the
				// times.
				if (counter > 40) {
					sync += "\n";
					if (i <= lyric.Count) {
						line++;
						sync += "Sync" + line + "=";
					}

					counter = 0;
				} else if (i < lyric.Count - 1)
					sync += ",";

				counter++;
				var current = lyric[i].Value ?? "";
				// A token with a newline closes the current Text line and opens the next TextN
				// key.
				if (KFNLyricEOLRegex().IsMatch(current)) {
					eolLine++;
					var noEol = Regex.Replace(current, @"\n$", "");
					text = text + noEol + "\nText" + eolLine + "=";
				} else if (current.Length > 0) {
                    text += current;
					if (NeedsInvisibleDelimiter(lyric, i, current))
						text += "/";
				} else {
					// An empty token is written as an empty syllable, "/", which Decode pairs with
					// its sync and reads as the previous word's end time.
					text += "/";
				}
			}

			return header + sync + "\nTextCount=" + textCount + "\n" + text + "\nInSync=1\n";
		}

		/// <summary>
		/// Turns a word into Text-line form: line breaks are removed, inner spaces become "_" and
		/// trailing spaces are kept, so "a b  " becomes "a_b  ".
		/// </summary>
		private static string EncodeKfnTextToken(string raw) {
			if (string.IsNullOrEmpty(raw))
				return string.Empty;
			raw = raw.Replace("\r", "").Replace("\n", "");
			var trailingSpaces = 0;
			for (var k = raw.Length - 1; k >= 0 && raw[k] == ' '; k--) {
				trailingSpaces++;
			}
			var body = trailingSpaces > 0 ? raw.Substring(0, raw.Length - trailingSpaces) : raw;
			return body.Replace(" ", "_") + new string(' ', trailingSpaces);
		}

		/// <summary>
		/// Decides whether a "/" must follow a token so ParseLyric sees a syllable break. None is
		/// needed if the token already ends in a space, "/" or a newline, if the next non-empty
		/// token is "$", or if no non-empty token follows.
		/// </summary>
		private static bool NeedsInvisibleDelimiter(List<KeyValuePair<uint, string>> lyric, int index, string current) {
			if (string.IsNullOrEmpty(current))
				return false;
			if (current.EndsWith(" ") || current.EndsWith("/") || KFNLyricEOLRegex().IsMatch(current))
				return false;
			for (var k = index + 1; k < lyric.Count; k++) {
				var next = lyric[k].Value ?? "";
				if (next.Length == 0)
					continue;
				if (next == "$")
					return false;
				return true;
			}
			return false;
		}

		/// <summary>
		/// A fixed video effect section that names the video file.
		/// </summary>
		private static string VideoEffect(string fileName, int effNum) {
			return $"[Eff{effNum}]\nID=62\nInPractice=1\nEnabled=-1\nLocked=0\nPlayAtStart=1\n" +
			       $"VideoFile={fileName}\n" +
			       $"SeekTime=0\nLoopVideo=1\nDisplayLastFrame=0\nOffsetX=0\nOffsetY=0\nZoomScale=100\n" +
			       $"Filter=#FFFFFFFF\nAlphaBlending=Opacity\nNbAnim=1\nAnim0=25000|ChgColFilter:TargetColor=#000000FF,FadeTime=5\n";
		}

		/// <summary>
		/// Fills the four lookup tables. FLID's description is the name Decode compares against to
		/// find the key property, and FLID has no config key, so the key never reaches the INI
		/// text.
		/// </summary>
		public KTypeKfn() {
			propsDesc = new Dictionary<string, string> {
				{ "DIFM", "Man difficult" },
				{ "DIFW", "Woman difficult" },
				{ "GNRE", "Genre" },
				{ "FLID", "AES-ECB-128 Key" },
				{ "TITL", "Title" },
				{ "ARTS", "Artist" },
				{ "ALBM", "Album" },
				{ "COMP", "Composer" },
				{ "SORC", "Source" },
				{ "TRAK", "Track number" },
				{ "COPY", "Copyright" },
				{ "COMM", "Comment" },
				{ "LANG", "Language" },
				{ "KFNZ", "KFN Author" },
				{ "YEAR", "Year" },
				{ "KARV", "Karaoke version" },
				{ "VOCG", "Lead vocal" }
			};

			_meta = new Dictionary<string, string> {
				{ "ARTS", "artist" },
				{ "ALBM", "album" },
				{ "TITL", "title" },
				{ "KFNZ", "creator" },
				{ "KARV", "version" }
			};

			propsConfig = new Dictionary<string, string> {
				{ "DIFM", "DiffMen" },
				{ "DIFW", "DiffWomen" },
				{ "GNRE", "GenreID" },
				{ "TITL", "Title" },
				{ "ARTS", "Artist" },
				{ "ALBM", "Album" },
				{ "COMP", "Composer" },
				{ "SORC", "Source" },
				{ "TRAK", "Track" },
				{ "COPY", "Copyright" },
				{ "COMM", "Comment" },
				{ "LANG", "LanguageID" },
				{ "KFNZ", "KaraFunization" },
				{ "YEAR", "Year" },
				{ "KARV", "KaraokeVersion" },
				{ "VOCG", "VocalGuide" }
			};

			fileTypes = new Dictionary<int, string> {
				{0, "Text"},
				{1, "Config"},
				{2, "Audio"},
				{3, "Image"},
				{4, "Font"},
				{5, "Video"},
				{6, "Visualization"},
			};
		}
		
		/// <summary>
		/// Unknown codes are described by the code itself.
		/// </summary>
		private string GetPropDesc(string propName) {
			if (propsDesc.TryGetValue(propName, out var name))
				return name;
			return propName;
		}

		/// <summary>
		/// An unknown number gives a name such as "Unknown (7)", which no branch in Decode acts on.
		/// </summary>
		internal string GetResourceType(int type) {
			if (fileTypes.TryGetValue(type, out var name))
				return name;
			return "Unknown (" + type + ")";
		}
		
		/// <summary>
		/// "12" gives "int", while "1a", "" and numbers too big for UInt32 give "string", because
		/// the conversion throws for the last two.
		/// </summary>
		private static string GetPropertyType(string value) {
			if (IsString().IsMatch(value)) {
				return "string";
			} else {
				try {
					Convert.ToUInt32(value);
					return "int";
				} catch {
					return "string";
				}
			}
		}
		
		/// <summary>
		/// Compares length with the bytes left after start, so start + length is never computed.
		/// With a stream of 100 bytes and a start of 90, a length of 10 passes and 11 fails.
		/// </summary>
		internal static bool IsWithinStream(Stream stream, long start, long length) {
			return start >= 0 && length >= 0 && start <= stream.Length && length <= stream.Length - start;
		}

		/// <summary>
		/// AES-128 in ECB mode with no padding, so the input must be a whole number of 16-byte
		/// blocks and the output has the same length; the caller trims it.
		/// </summary>
		internal byte[] DecryptData(byte[] data, byte[] key) {
			var rk = new RijndaelManaged {
				KeySize = 128,
				Padding = PaddingMode.None,
				Mode = CipherMode.ECB
			};
			using (var decryptor = rk.CreateDecryptor(key, null)) {
				var decMem = decryptor.TransformFinalBlock(data, 0, data.Length);
				decryptor.Dispose();
				return decMem;
			}
		}

		/// <summary>
		/// One resource table entry. Offset is relative to the data area, and EncLength is the
		/// stored size when the entry is encrypted.
		/// </summary>
		private class ResourceData {
			public string Name { get; set; } = "resource";
			public Encoding NameEncoding { get; set; } = Encoding.ASCII;
			public bool isEncrypted { get; set; }
			public long Offset { get; set; }
			public int Length { get; set; }
			public int EncLength { get; set; }
		}

		private static Regex IsString() {
			return _isStringRegex;
		}

	}
}
