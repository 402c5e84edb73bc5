using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws CD+G packets into a 300x216 color buffer and copies it to a texture. The coroutine paces
/// packets at 300 per second of elapsed Time.time.
/// </summary>
public class CDGPlayer : MonoBehaviour
{
    /// <summary>
    /// Row-major, with the pixel at index y * 300 + x. The size must equal the texture's 300 * 216
    /// so SetPixels covers it exactly.
    /// </summary>
    private Color[] screenBuffer = new Color[300 * 216];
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
            while (currentPacket < targetPacket && currentPacket * 24 < cdgData.Length - 24)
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

        byte command = cdgData[offset];
        byte instruction = cdgData[offset + 1];

        // Only packets whose first two bytes are 0x09 and 0x01 reach the decoder. All other
        // packets are skipped.
        if (command == 0x09 && instruction == 0x01)
        {
            byte[] packetData = new byte[16];
            // The payload is packet bytes 4 to 19, so data[0] in ParseCDGCommand is packet byte 4.
            Array.Copy(cdgData, offset + 4, packetData, 0, 16);
            ParseCDGCommand(packetData);
        }
    }

    private void ParseCDGCommand(byte[] data)
    {
        // The low 6 bits of the first payload byte select the command.
        byte instruction = (byte)(data[0] & 0x3F);
        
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
                
            case 7: // Tile Block XOR
                TileBlock(data, true);
                break;
                
            case 20: // Load Color Table (High)
                LoadColorTable(data, 0);
                break;
                
            case 21: // Load Color Table (Low)
                LoadColorTable(data, 8);
                break;
                
            case 28: // Scroll Preset
                ScrollPreset(data);
                break;
                
            case 30: // Scroll Copy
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
        byte color = (byte)(data[1] & 0x0F);
        
        // 整个屏幕填充指定颜色
        Color fillColor = palette[color];
        for (int i = 0; i < screenBuffer.Length; i++)
        {
            screenBuffer[i] = fillColor;
        }
        
        Debug.Log($"Memory Preset: Color {color}");
    }

    private void BorderPreset(byte[] data)
    {
        byte color = (byte)(data[1] & 0x0F);
        borderColor = palette[color];
        
        // 设置边框颜色 (边框厚度为6像素)
        for (int y = 0; y < 216; y++)
        {
            for (int x = 0; x < 300; x++)
            {
                // 检查是否在边框区域
                if (x < 6 || x >= 294 || y < 6 || y >= 210)
                {
                    screenBuffer[y * 300 + x] = borderColor;
                }
            }
        }
        
        Debug.Log($"Border Preset: Color {color}");
    }

    private void TileBlock(byte[] data, bool xor)
    {
        byte color1 = (byte)(data[1] & 0x0F);
        byte color2 = (byte)(data[2] & 0x0F);
        // A row can reach 31, which gives y up to 31 * 12 + 5 = 377. The bounds check below clips
        // such pixels one by one instead of rejecting the whole packet.
        byte row = (byte)(data[3] & 0x1F);
        byte col = (byte)(data[4] & 0x3F);
        
        Color c1 = palette[color1];
        Color c2 = palette[color2];
        
        for (int i = 0; i < 6; i++)
        {
            byte tileData = data[5 + i];
            
            for (int j = 0; j < 12; j++)
            {
                int x = col * 6 + j;
                int y = row * 12 + i;
                
                if (x < 300 && y < 216)
                {
                    int pixelIndex = y * 300 + x;
                    Color pixelColor = (tileData & (1 << (11 - j))) != 0 ? c2 : c1;
                    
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
            // Each entry is two bytes, high byte first. For example, i = 2 reads data[5] and
            // data[6].
            int colorCode = (data[(2*i)+1] << 8) | data[(2*i)+2];
            
            // Each 4-bit channel is scaled by 17 to reach 0 to 255. For example, bytes 0x0A and
            // 0x5F give r = 170, g = 85 and b = 255.
            int r = ((colorCode >> 8) & 0x0F) * 17;
            int g = ((colorCode >> 4) & 0x0F) * 17;  
            int b = (colorCode & 0x0F) * 17;
            
            // Alpha defaults to 1, so loaded colors are opaque.
            palette[paletteOffset + i] = new Color(r / 255f, g / 255f, b / 255f);
        }
        
        Debug.Log($"Loaded color table offset: {paletteOffset}");
    }

    private void ScrollPreset(byte[] data)
    {
        byte color = (byte)(data[1] & 0x0F);
        byte horizontalScroll = (byte)(data[2] & 0x3F);
        byte verticalScroll = (byte)(data[3] & 0x3F);
        
        Color fillColor = palette[color];
        
        Debug.Log($"Scroll Preset: Color {color}, H: {horizontalScroll}, V: {verticalScroll}");
    }

    private void ScrollCopy(byte[] data)
    {
        byte horizontalScroll = (byte)(data[2] & 0x3F);
        byte verticalScroll = (byte)(data[3] & 0x3F);
        
        Debug.Log($"Scroll Copy: H: {horizontalScroll}, V: {verticalScroll}");
    }

    private Color BlendXOR(Color existing, Color newColor)
    {
        return new Color(
            (existing.r != newColor.r) ? 1f : 0f,
            (existing.g != newColor.g) ? 1f : 0f,
            (existing.b != newColor.b) ? 1f : 0f
        );
    }

    private void ClearScreen()
    {
        for (int i = 0; i < screenBuffer.Length; i++)
        {
            screenBuffer[i] = Color.black;
        }
        UpdateTexture();
    }

    private void UpdateTexture()
    {
        if (cdgTexture != null)
        {
            cdgTexture.SetPixels(screenBuffer);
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
        // This runs only while the coroutine is not playing. It decodes just the single packet at
        // audioTime; for example, 1.5 s gives packet 450.
        if (!isPlaying && cdgData != null)
        {
            // 非实时播放模式：根据音频时间手动处理
            currentPacket = (int)(audioTime * 300);
            
            if (currentPacket * 24 < cdgData.Length - 24)
            {
                ProcessPacket(currentPacket);
                UpdateTexture();
            }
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
