/*
 * Turns a font file on disk into a TextMeshPro font asset, returning null and logging an error
 * when either conversion step yields null.
 */
using UnityEngine;
using TMPro;  // Используем TMP_FontAsset вместо стандартного Font
using System.Diagnostics;

public static class FontLoader
{
    public static TMP_FontAsset LoadTTF(string fontPath)
    {
        // A null or empty path returns null without logging.
        if (string.IsNullOrEmpty(fontPath)) return null;

        // Загружаем шрифт с устройства
        Font font = new Font(fontPath);
        if (font == null)
        {
            UnityEngine.Debug.LogError("Не удалось загрузить шрифт из " + fontPath);
            return null;
        }

        // Создаем TMP_FontAsset из загруженного шрифта
        TMP_FontAsset tmpFont = TMP_FontAsset.CreateFontAsset(font);
        if (tmpFont == null)
        {
            UnityEngine.Debug.LogError("Не удалось создать TMP Font Asset из " + fontPath);
            return null;
        }

        return tmpFont;
    }
}
