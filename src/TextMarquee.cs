using UnityEngine;
using TMPro;

[RequireComponent(typeof(TextMeshProUGUI))]
public class TextMarquee : MonoBehaviour
{
    [Header("Настройки бегущей строки")]
    [SerializeField] private float scrollSpeed = 50f; // Скорость бегущей строки
    [SerializeField] private float startDelay = 2f; // Задержка в начале бегущей строки
    [SerializeField] private float endDelay = 2f; // Задержка в конце бегущей строки
    [SerializeField] private bool loop = true; // Зацикливание бегущей строки
    [SerializeField] private bool playOnAwake = true; // Запускать автоматически при старте

    // Приватные переменные
    private TextMeshProUGUI tmpText;
    private RectTransform textRectTransform;
    private string originalText;
    /// <summary>
    /// The exit test waits for the wider of the text and the container to pass the left edge.
    /// </summary>
    private float textWidth;
    private float containerWidth;
    private bool isPlaying;
    private float delayTimer;
    private bool isInDelay;

    void Awake()
    {
        tmpText = GetComponent<TextMeshProUGUI>();
        textRectTransform = tmpText.rectTransform;
        originalText = tmpText.text;

        // The starting position is set here, so the text begins off to the right.
        CalculateTextDimensions();

        if (playOnAwake)
        {
            Play();
        }
        else
        {
            Pause();
        }
    }

    void Update()
    {
        if (!isPlaying)
            return;

        // The delay only pauses movement; it elapses only while playing.
        if (isInDelay)
        {
            delayTimer -= Time.deltaTime;
            if (delayTimer <= 0)
            {
                isInDelay = false;
            }
            return;
        }

        // Двигаем текст
        textRectTransform.anchoredPosition -= new Vector2(scrollSpeed * Time.deltaTime, 0);

        // Проверяем, ушел ли текст полностью за пределы контейнера
        if (textRectTransform.anchoredPosition.x <= -Mathf.Max(textWidth, containerWidth))
        {
            if (loop)
            {
                ResetPosition();

                // The end delay is waited on top of the start delay that ResetPosition has set.
                if (endDelay > 0)
                {
                    delayTimer = (isInDelay ? delayTimer : 0f) + endDelay;
                    isInDelay = true;
                }
            }
            else
            {
                // Without looping it stops past the left edge; Restart or Stop is needed to bring
                // it back.
                Pause();
            }
        }
    }

    private void CalculateTextDimensions()
    {
        // Принудительно обновляем размеры текста
        tmpText.ForceMeshUpdate();

        // Получаем ширину текста и контейнера
        textWidth = tmpText.preferredWidth;
        containerWidth = textRectTransform.rect.width;

        // Устанавливаем начальную позицию
        ResetPosition();
    }

    /// <summary>
    /// Keeps the vertical position and puts the text one container width to the right.
    /// </summary>
    private void ResetPosition()
    {
        // Начальная позиция - справа от контейнера
        textRectTransform.anchoredPosition = new Vector2(containerWidth, textRectTransform.anchoredPosition.y);

        // Если есть начальная задержка
        if (startDelay > 0)
        {
            isInDelay = true;
            delayTimer = startDelay;
        }
    }

    // Методы управления бегущей строкой
    public void Play()
    {
        isPlaying = true;
    }

    public void Pause()
    {
        isPlaying = false;
    }

    public void Stop()
    {
        Pause();
        ResetPosition();
    }

    public void Restart()
    {
        Stop();
        Play();
    }

    // Обновляем текст, если он был изменен
    public void SetText(string newText)
    {
        originalText = newText;
        tmpText.text = newText;
        // Re-measures and restarts from the right after every text change.
        CalculateTextDimensions();
    }

    // Обновляем размеры текста после изменения размеров контейнера
    public void UpdateTextDimensions()
    {
        CalculateTextDimensions();
    }
}
