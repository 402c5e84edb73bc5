/*
 * Pairs each button under the button container with the direct child canvas of the tab canvas at
 * the same index, and shows one tab at a time. Start adds the click listeners and opens the first
 * tab.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class TabsController : MonoBehaviour {
	
	[SerializeField] private Canvas canvasOfTabs;
	[SerializeField] private GameObject canvasOfButtons;
	[SerializeField] private GameObject settingsCanvas;
	private Button[] buttons;
	private Canvas[] tabs;

	Color activeColor = new Color(0.84f, 0.84f, 0.84f);
	Color disableColor = new Color(0.79f, 0.79f, 0.79f);

	void Start() {
		buttons = canvasOfButtons.GetComponentsInChildren<Button>(true);

		// The parent check keeps only direct children and drops the root and any nested canvases.
		Canvas[] allCanvases = canvasOfTabs.GetComponentsInChildren<Canvas>(true);
		tabs = allCanvases
			.Where(canvas => canvas.transform.parent == canvasOfTabs.transform)
			.ToArray();

		// On a count mismatch, no listeners are added and no tab is selected.
		if (buttons.Length != tabs.Length) {
			Debug.LogError("В настройках число кнопок не соответтвует числу вкладок");
			return;
		}

		for (int i = 0; i < buttons.Length; i++) {
			int currentIndex = i;
			buttons[i].onClick.AddListener(() => SetActiveTab(currentIndex));
		}

		SetActiveTab(0);
	}

	void SetActiveTab(int index) {
		for (int i = 0; i < buttons.Length; i++) {
			bool isActive = (i == index);

			// Hidden tabs stay active and are only made transparent and non-clickable through a
			// CanvasGroup, which is added if missing.
			tabs[i].gameObject.SetActive(true);
			CanvasGroup group = tabs[i].GetComponent<CanvasGroup>();
			if (group == null)
				group = tabs[i].gameObject.AddComponent<CanvasGroup>();

			group.alpha = isActive ? 1 : 0;
			group.interactable = isActive;
			group.blocksRaycasts = isActive;

			buttons[i].image.color = isActive ? activeColor : disableColor;
		}
	}
}
