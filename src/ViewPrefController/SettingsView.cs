using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ViewPrefController
{
    /// <summary>
    /// The settings view. Each setting is kept in PlayerPrefs under the name of its ApplicationData
    /// field and loaded in Awake, which runs first in the scene, before any component reads it. A bool
    /// setting is set by a toggle named after its field, with "Toggle" appended unless the name already
    /// ends in it; the lyrics font, the coffee-break video folder and the score mode have their own
    /// controls.
    /// </summary>
    public class SettingsView : MonoBehaviour
    {
        public Toggle[] toggles;
        public TMP_Dropdown modeDropdown;
        /// <summary>The chosen lyrics font and coffee-break video folder, as the view shows them.</summary>
        public TMP_Text fontText;
        public TMP_Text videoFolderText;

        void Awake()
        {
            foreach (var toggle in toggles)
            {
                FieldInfo field = typeof(ApplicationData).GetField(toggle.name)
                    ?? typeof(ApplicationData).GetField(toggle.name.Substring(0, toggle.name.Length - "Toggle".Length));
                field.SetValue(null, PlayerPrefsHelper.GetBool(field.Name, (bool)field.GetValue(null)));
                toggle.SetIsOnWithoutNotify((bool)field.GetValue(null));
                toggle.onValueChanged.AddListener(on =>
                {
                    field.SetValue(null, on);
                    PlayerPrefsHelper.SetBool(field.Name, on);
                });
            }
            ApplicationData.fontFont = FontLoader.LoadTTF(PlayerPrefs.GetString("fontFont", "")) ?? ApplicationData.fontFont;
            string folder = PlayerPrefs.GetString("videoPhoneCoffeeBreakeFolder", "");
            if (folder != "" && Directory.Exists(folder))
                ApplicationData.videoPhoneCoffeeBreakeFolder = folder;
            modeDropdown.value = PlayerPrefs.GetInt("modeDropdown", modeDropdown.value);
            modeDropdown.onValueChanged.AddListener(mode => PlayerPrefs.SetInt("modeDropdown", mode));
            ShowChoices();
        }

        /// <summary>The font dialog; a font that loads becomes the lyrics font, anything else keeps the current one.</summary>
        public async void ChooseFont()
        {
            string path = await FilePickerLandeBex.OpenFileDialogAsync("ttf");
            TMP_FontAsset font = FontLoader.LoadTTF(path);
            if (font == null)
                return;
            ApplicationData.fontFont = font;
            PlayerPrefs.SetString("fontFont", path);
            ShowChoices();
        }

        /// <summary>The folder dialog; the chosen folder's videos become the coffee-break clips.</summary>
        public async void ChooseVideoFolder()
        {
            string folder = await FilePickerLandeBex.OpenFolderDialogAsync();
            if (string.IsNullOrEmpty(folder))
                return;
            ApplicationData.videoPhoneCoffeeBreakeFolder = folder;
            PlayerPrefs.SetString("videoPhoneCoffeeBreakeFolder", folder);
            ApplicationData.videoPlayerBackground.ListCoffeeBreakeFolder();
            ShowChoices();
        }

        void ShowChoices()
        {
            fontText.text = ApplicationData.fontFont != null ? ApplicationData.fontFont.name : "";
            videoFolderText.text = ApplicationData.videoPhoneCoffeeBreakeFolder ?? "";
        }
    }
}
