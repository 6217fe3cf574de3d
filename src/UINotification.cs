using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Modal message box (UIManager.notification): shows one ErrorNotification until its button is
/// pressed, then hides and runs the callback given with it.
/// </summary>
public class UINotification : MonoBehaviour {

    public Text txtTitle;
    public Text txtMessage;
    public Image icon;
    public Button btnDismiss;

    public void Show(ErrorNotification notification, Action onDismiss = null) {
        if (txtTitle != null)
            txtTitle.text = notification.title ?? string.Empty;
        txtMessage.text = notification.message;
        if (icon != null) {
            icon.sprite = notification.icon;
            icon.enabled = notification.icon != null;
        }

        // Listeners are replaced, so a box shown again never runs an earlier callback.
        btnDismiss.onClick.RemoveAllListeners();
        btnDismiss.onClick.AddListener(() => {
            gameObject.SetActive(false);
            if (onDismiss != null)
                onDismiss();
        });
        gameObject.SetActive(true);
    }
}
