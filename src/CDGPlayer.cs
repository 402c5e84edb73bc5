using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws CD+G packets into a 300x216 buffer of palette indexes and maps it through the palette
/// into a texture. The coroutine paces packets at 300 per second of elapsed Time.time.
/// </summary>
public class CDGPlayer : MonoBehaviour
{
    /// <summary>
    /// Row-major, with the pixel at index y * 300 + x. The size must equal the texture's 300 * 216
    /// so SetPixels covers it exactly. Each entry is a palette index.
    /// </summary>
    private byte[] screenBuffer = new byte[300 * 216];
    private Color[] palette = new Color[16];
    private byte[] cdgData;
    private Color borderColor = Color.black;
    private bool isPlaying;
    private double startTime;
    private int currentPacket;
    [SerializeField] private RawImage displayImage;
    [SerializeField] private GameObject displayPanel;
    public Texture2D cdgTexture { get; private set; }

    void Start()
    {
        InitializeTexture();
        InitializePalette();
    }

    void InitializeTexture()
    {
        // CDG标准分辨率：300x216
        cdgTexture = new Texture2D(300, 216, TextureFormat.RGBA32, false);
        // Point filtering keeps the low-resolution pixels hard-edged when the image is scaled up.
        cdgTexture.filterMode = FilterMode.Point;
        cdgTexture.wrapMode = TextureWrapMode.Clamp;
        ClearScreen();
    }

    void InitializePalette()
    {
        // CDG标准库色板 (16色)
        for (int i = 0; i < 16; i++)
        {
            // This runs before the named colors below so that slots 8 to 15 are black rather than
            // the default Color, which has zero alpha.
            palette[i] = Color.black;
        }
        
        // 标准色彩
        palette[0] = Color.black;        // Black
        palette[1] = Color.red;          // Red  
        palette[2] = Color.green;        // Green
        palette[3] = Color.yellow;       // Yellow
        palette[4] = Color.blue;         // Blue
        palette[5] = Color.magenta;      // Magenta
        palette[6] = Color.cyan;         // Cyan
        palette[7] = Color.white;        // White
    }

    public void LoadCDGData(byte[] data)
    {
        // The packet loop of a track already playing ends here, so only the new one advances the
        // packet counter.
        StopAllCoroutines();
        cdgData = data;
        currentPacket = 0;
        
        Debug.Log($"CDG data loaded: {data?.Length ?? 0} bytes");
        
        // 初始化显示
        ClearScreen();
        
        if (displayPanel != null)
        {
            displayPanel.SetActive(true);
        }
        
        StartCoroutine(ProcessCDGPackets());
    }

    private IEnumerator ProcessCDGPackets()
    {
        isPlaying = true;
        // Time.time is scaled time, so changing Time.timeScale also changes the packet rate.
        startTime = Time.time;
        
        while (isPlaying && cdgData != null)
        {
            double currentTime = Time.time - startTime;
            // Worked example: 2.5 s elapsed gives packet 750, which starts at byte 750 * 24 =
            // 18000.
            int targetPacket = (int)(currentTime * 300); // CDG: 300 packets/second
            
            // 处理必要的packet
            while (currentPacket < targetPacket && currentPacket * 24 <= cdgData.Length - 24)
            {
                ProcessPacket(currentPacket);
                currentPacket++;
                
                // 批量处理避免卡顿
                if (currentPacket % 100 == 0)
                {
                    // This yields once per 100 packets, so a large catch-up is spread across
                    // frames. Being 1 s behind means 300 packets over about 3 frames.
                    yield return null;
                }
            }
            
            // 更新纹理显示
            UpdateTexture();
            
            // The texture refreshes about 30 times a second. Packets that fall due in between are
            // decoded on the next pass.
            yield return new WaitForSeconds(0.033f); // ~30fps UI更新
        }
    }

    private void ProcessPacket(int packetIndex)
    {
        // Packets are a fixed 24 bytes. A truncated last packet is ignored.
        int offset = packetIndex * 24;
        if (offset + 24 > cdgData.Length) return;

        byte command = (byte)(cdgData[offset] & 0x3F);
        byte instruction = (byte)(cdgData[offset + 1] & 0x3F);

        // Only CD+G packets (command 9 in the low 6 bits of byte 0) reach the decoder. All other
        // packets are skipped.
        if (command == 0x09)
        {
            byte[] packetData = new byte[16];
            // The payload is packet bytes 4 to 19, so data[0] in ParseCDGCommand is packet byte 4.
            Array.Copy(cdgData, offset + 4, packetData, 0, 16);
            ParseCDGCommand(instruction, packetData);
        }
    }

    private void ParseCDGCommand(byte instruction, byte[] data)
    {
        switch (instruction)
        {
            case 1: // Memory Preset
                MemoryPreset(data);
                break;
                
            case 2: // Border Preset  
                BorderPreset(data);
                break;
                
            case 6: // Tile Block
                TileBlock(data, false);
                break;
                
            case 38: // Tile Block XOR
                TileBlock(data, true);
                break;
                
            case 30: // Load Color Table (Low)
                LoadColorTable(data, 0);
                break;
                
            case 31: // Load Color Table (High)
                LoadColorTable(data, 8);
                break;
                
            case 20: // Scroll Preset
                ScrollPreset(data);
                break;
                
            case 24: // Scroll Copy
                ScrollCopy(data);
                break;
                
            default:
                // 不支持的命令只记录日志
                Debug.Log($"Unsupported CDG command: {instruction}");
                break;
        }
    }

    private void MemoryPreset(byte[] data)
    {
        // The 0x0F mask keeps the index within the 16-entry palette.
        byte color = (byte)(data[0] & 0x0F);
        
        // 整个屏幕填充指定颜色
        for (int i = 0; i < screenBuffer.Length; i++)
        {
            screenBuffer[i] = color;
        }
        
        Debug.Log($"Memory Preset: Color {color}");
    }

    private void BorderPreset(byte[] data)
    {
        byte color = (byte)(data[0] & 0x0F);
        borderColor = palette[color];
        
        // 设置边框颜色 (左右6像素, 上下12像素)
        for (int y = 0; y < 216; y++)
        {
            for (int x = 0; x < 300; x++)
            {
                // 检查是否在边框区域
                if (x < 6 || x >= 294 || y < 12 || y >= 204)
                {
                    screenBuffer[y * 300 + x] = color;
                }
            }
        }
        
        Debug.Log($"Border Preset: Color {color}");
    }

    private void TileBlock(byte[] data, bool xor)
    {
        byte color1 = (byte)(data[0] & 0x0F);
        byte color2 = (byte)(data[1] & 0x0F);
        // A row can reach 31, which gives y up to 31 * 12 + 11 = 383. The bounds check below clips
        // such pixels one by one instead of rejecting the whole packet.
        byte row = (byte)(data[2] & 0x1F);
        byte col = (byte)(data[3] & 0x3F);
        
        for (int i = 0; i < 12; i++)
        {
            byte tileData = data[4 + i];
            
            for (int j = 0; j < 6; j++)
            {
                int x = col * 6 + j;
                int y = row * 12 + i;
                
                if (x < 300 && y < 216)
                {
                    int pixelIndex = y * 300 + x;
                    byte pixelColor = (tileData & (1 << (5 - j))) != 0 ? color2 : color1;
                    
                    if (xor)
                    {
                        // XOR模式
                        screenBuffer[pixelIndex] = BlendXOR(screenBuffer[pixelIndex], pixelColor);
                    }
                    else
                    {
                        // 普通模式
                        screenBuffer[pixelIndex] = pixelColor;
                    }
                }
            }
        }
    }

    private void LoadColorTable(byte[] data, int paletteOffset)
    {
        // 8个颜色条目，每个通道4位
        for (int i = 0; i < 8; i++)
        {
            // Each entry is two bytes, high byte first. For example, i = 2 reads data[4] and
            // data[5].
            int colorCode = (data[2*i] << 8) | data[(2*i)+1];
            
            // The bytes pack xxRRRRGG xxGGBBBB; each 4-bit channel is scaled by 17 to reach 0 to
            // 255. For example, bytes 0x0A and 0x1F give r = 34, g = 153 and b = 255.
            int r = ((colorCode >> 10) & 0x0F) * 17;
            int g = (((colorCode >> 6) & 0x0C) | ((colorCode >> 4) & 0x03)) * 17;
            int b = (colorCode & 0x0F) * 17;
            
            // Alpha defaults to 1, so loaded colors are opaque.
            palette[paletteOffset + i] = new Color(r / 255f, g / 255f, b / 255f);
        }
        
        Debug.Log($"Loaded color table offset: {paletteOffset}");
    }

    private void ScrollPreset(byte[] data)
    {
        byte color = (byte)(data[0] & 0x0F);
        byte horizontalScroll = (byte)(data[1] & 0x3F);
        byte verticalScroll = (byte)(data[2] & 0x3F);
        
        Debug.Log($"Scroll Preset: Color {color}, H: {horizontalScroll}, V: {verticalScroll}");
    }

    private void ScrollCopy(byte[] data)
    {
        byte horizontalScroll = (byte)(data[1] & 0x3F);
        byte verticalScroll = (byte)(data[2] & 0x3F);
        
        Debug.Log($"Scroll Copy: H: {horizontalScroll}, V: {verticalScroll}");
    }

    private byte BlendXOR(byte existing, byte newColor)
    {
        return (byte)(existing ^ newColor);
    }

    private void ClearScreen()
    {
        for (int i = 0; i < screenBuffer.Length; i++)
        {
            screenBuffer[i] = 0;
        }
        UpdateTexture();
    }

    private void UpdateTexture()
    {
        if (cdgTexture != null)
        {
            cdgTexture.SetPixels(Array.ConvertAll(screenBuffer, i => palette[i]));
            // Apply uploads the whole 300x216 buffer on every call.
            cdgTexture.Apply();
        }
        
        // The texture is assigned only when the image has none, so a texture set elsewhere is
        // kept.
        if (displayImage != null && displayImage.texture == null)
        {
            displayImage.texture = cdgTexture;
        }
    }

    public void UpdateFrame(double audioTime)
    {
        // This runs only while the coroutine is not playing. It decodes every packet from the
        // last one decoded up to the one at audioTime; for example, a call at 1.5 s after one at
        // 1 s decodes packets 301 to 450.
        if (!isPlaying && cdgData != null)
        {
            // 非实时播放模式：根据音频时间手动处理
            int targetPacket = (int)(audioTime * 300);
            
            while (currentPacket <= targetPacket && currentPacket * 24 <= cdgData.Length - 24)
            {
                ProcessPacket(currentPacket);
                currentPacket++;
            }
            UpdateTexture();
        }
    }

    public void Stop()
    {
        isPlaying = false;
        // This stops every coroutine on this component, not just the packet loop.
        StopAllCoroutines();
        
        if (displayPanel != null)
        {
            displayPanel.SetActive(false);
        }
    }

    public void Dispose()
    {
        Stop();
        
        if (cdgTexture != null)
        {
            Destroy(cdgTexture);
            cdgTexture = null;
        }
    }

    // 调试功能
    public void DebugInfo()
    {
        if (cdgData == null)
        {
            Debug.Log("No CDG data loaded");
            return;
        }
        
        // Integer division leaves out any trailing partial packet.
        int totalPackets = cdgData.Length / 24;
        Debug.Log($"CDG Info: {totalPackets} packets, {cdgData.Length} bytes");
        Debug.Log($"Current packet: {currentPacket}/{totalPackets}");
        
        // 输出当前调色板
        string paletteInfo = "Palette: ";
        for (int i = 0; i < 8; i++)
        {
            paletteInfo += $"{i}:{ColorUtility.ToHtmlStringRGB(palette[i])} ";
        }
        Debug.Log(paletteInfo);
    }
}
