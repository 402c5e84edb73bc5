using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.IO;

#region Model

/// <summary>
/// 卡拉OK内容 
/// </summary>
public class KMKaraoke
{
    /// <summary>
    /// Media lists all the media read in, while Audio and Video hold the selected entries. Audio
    /// and Video are null until they are set.
    /// </summary>
    public KMKaraoke() { }
    /// <summary>
    /// 类型
    /// </summary>
    public string DataType { get; set; } = "ActualGames";
    /// <summary>
    /// 自动读取并更新的音频信息
    /// </summary>
    public KMMedia Audio { get; set; }
    /// <summary>
    /// 自动读取并更新的视频信息
    /// </summary>
    public KMMedia Video { get; set; }
    /// <summary>
    /// 自动读取的全部媒体信息
    /// </summary>
    public List<KMMedia> Media { get; set; } = new List<KMMedia>();
    /// <summary>
    /// 歌词信息
    /// </summary>
    public KMLyric Lyric { get; set; } = new KMLyric();
    /// <summary>
    /// 自动读取并更新的数据源属性
    /// </summary>
    public string? SourceDescription { get; set; }
    /// <summary>
    /// 读取失败时的错误信息 
    /// </summary>
    public string? SourceError { get; set; }
    /// <summary>
    /// 全局查询对象属性集
    /// </summary>
    public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
}

/// <summary>
/// 媒体信息
/// </summary>
public class KMMedia
{
    /// <summary>
    /// 文件名
    /// </summary>
    public string? FileName { get; set; }
    /// <summary>
    /// 文件名编码 
    /// </summary>
    public Encoding FileNameEncoding { get; set; } = Encoding.UTF8;
    /// <summary>
    /// 文件数据 
    /// </summary>
    public byte[]? Data { get; set; }
}


/// <summary>
/// 歌词信息
/// </summary>
public class KMLyric
{
    /// <summary>
    /// A single timed lyric unit. stime is in centiseconds, so 1234 means 12.34 s. etime is null
    /// when no end time was given.
    /// </summary>
    public class LyricWord
    {
        /// <summary>
        /// 歌词文本
        /// </summary>
        public string? word { get; set; }
        /// <summary>
        /// 开始时间，UINT32
        /// 歌词开始时间
        /// 单位：厘秒
        /// </summary>
        public uint stime { get; set; }
        /// <summary>
        /// 结束时间 
        /// </summary>
        public uint? etime { get; set; }
        /// <summary>
        /// 换行标记
        /// </summary>
        public bool eol { get; set; }
        /// <summary>
        /// 歌词显示时间轴
        /// 以厘秒为单位的时间数组
        /// </summary>
        public List<uint>? times { get; set; }
    }
    /// <summary>
    /// 字幕数组
    /// </summary>
    public List<LyricWord> Words { get; set; } = new List<LyricWord>();
    /// <summary>
    /// 二重唱
    /// </summary>
    public List<List<LyricWord>> Duets { get; set; } = new List<List<LyricWord>>();
    /// <summary>
    /// 歌词元数据
    /// </summary>
    public KMMeta Meta { get; set; } = new KMMeta();
    /// <summary>
    /// 配置编码类型 
    /// 默认UTF-8 
    /// </summary>
    public Encoding Encoding { get; set; } = Encoding.UTF8;
    /// <summary>
    /// .kfn示例文本
    /// </summary>
    public string Example { get; set; } = string.Empty;
}

/// <summary>
/// KFN头信息
/// </summary>
public class KMMeta
{
    /// <summary>
    /// 歌曲名称
    /// </summary>
    public string? title { get; set; }
    /// <summary>
    /// 歌曲歌手
    /// </summary>
    public string? artist { get; set; }
    /// <summary>
    /// 专辑
    /// </summary>
    public string? album { get; set; }
    /// <summary>
    /// 歌词制作人
    /// </summary>
    public string? creator { get; set; }
    /// <summary>
    /// 版本号
    /// </summary>
    public string? version { get; set; }
}

/// <summary>
/// KMLib核心参数
/// </summary>
public class KMCoreParams
{
    /// <summary>
    /// 合并单词结束时间，长度和下一个单词开始时间一致
    /// </summary>
    public bool kfn_add_word_endtime { get; set; } = true;
    /// <summary>
    /// 增加歌词结束行
    /// </summary>
    public bool kfn_add_line_endtime { get; set; } = true;
    /// <summary>
    /// .krc二重唱解码
    /// </summary>
    public bool kfn_enable_duets { get; set; } = true;
    /// <summary>
    /// 尝试将.mpg转换为.avi视频格式 
    /// </summary>
    public bool kfn_video_to_avi { get; set; } = true;
    /// <summary>
    /// 元数据优先级处理顺序 
    /// </summary>
    public string MetaPriority { get; set; } = "kfn";
}

#endregion

#region Encode & Decode & Convert
/// <summary>
/// 编码结果
/// </summary>
public class IEncodeResult
{
    /// <summary>
    /// 编码错误信息 
    /// </summary>
    public string? EncodeError { get; set; }
    /// <summary>
    /// 媒体文件 
    /// </summary>
    public List<KFNSaveFile> Media { get; set; } = new List<KFNSaveFile>();
}

/// <summary>
/// 编码信息
/// </summary>
public class KFNSaveFile
{
    /// <summary>
    /// 文件名
    /// </summary>
    public string? fileName { get; set; }
    /// <summary>
    /// 文件数据
    /// </summary>
    public byte[]? Data { get; set; }
}

#endregion

#region KMTools
public static class KMTools
{
    #region 方法
    /// <summary>
    /// 检测数据编码
    /// 始终返回UTF-8
    /// </summary>
    /// <param name="data">数据</param>
    /// <returns>检测到的编码</returns>
    public static Encoding DetectEncoding(byte[] data)
    {
        // The input is never read, so null or empty data also returns UTF-8.
        return Encoding.UTF8;
    }

    /// <summary>
    /// 检测字符串编码
    /// 始终返回UTF-8
    /// </summary> 
    /// <param name="data">数据</param> 
    /// <returns>检测到的编码</returns>
    public static Encoding DetectEncoding(string data)
    {
        // The input is never read, so a null string also returns UTF-8.
        return Encoding.UTF8;
    }

    /// <summary>
    /// 处理信息
    /// </summary>
    /// <param name="metaPriority">优先信息</param>
    /// <param name="fileName">歌曲名</param>
    /// <param name="audio">媒体文件</param>
    /// <param name="meta">当前元数据</param>
    public static void SetLyricMeta(string? metaPriority, string fileName, KMMedia audio, KMMeta meta)
    {
        // Only title changes. For "song.kfn" it becomes "song", and for "a.b.mp3" it becomes
        // "a.b".
        meta.title = Path.GetFileNameWithoutExtension(fileName);
    }
    public class Media
    {
        public MediaType MediaType { get; }

        public Media(byte[] data)
        {
            // The data is not inspected, so MediaType is always audio.
            MediaType = MediaType.audio;
        }

        public byte[] ConvertToAvi()
        {
            return new byte[0];
        }
    }

    public enum MediaType
    {
        audio,
        video
    }
    #endregion
}
#endregion
