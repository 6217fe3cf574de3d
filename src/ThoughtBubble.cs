using UnityEngine;

/// <summary>
/// Bubble over an agent (BaseAgent.ShowThoughtBubble) telling what keeps it from its task. It
/// hides itself after a while; the agent keeps it and shows it again on the next problem.
/// </summary>
public class ThoughtBubble : MonoBehaviour {

    /// <summary>
    /// Seconds the bubble stays up after each ShowEmotion.
    /// </summary>
    public float duration = 5f;

    private TMPro.TextMeshPro text;
    private float timer;

    /// <summary>
    /// Shows the emotion's text; the default "exclamation" is shown as "!".
    /// </summary>
    public void ShowEmotion(string emotion) {
        gameObject.SetActive(true);
        if (text == null)
            text = GetComponentInChildren<TMPro.TextMeshPro>(true);
        if (text != null)
            text.text = emotion == "exclamation" ? "!" : emotion;
        timer = duration;
    }

    void Update() {
        timer -= Time.deltaTime;
        if (timer <= 0f)
            gameObject.SetActive(false);
    }
}
