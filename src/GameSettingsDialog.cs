/*
 * While the dialog is enabled, it refreshes the airport status heading and lists every unmet
 * requirement, one per line, every five seconds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class GameSettingsDialog : MonoBehaviour
{
    public Text AirportRequirementsHeading;
    public Text AirportRequirements;
    private List<string> Errors = new List<string>();

    IEnumerator SetText()
    {
        while (true)
        {
            // CanBeOpened fills Errors through ref, and the list is read on the following lines.
            if (Game.current.Map().CanBeOpened(ref Errors))
            {
                AirportRequirementsHeading.text = "机场状态 - 开启&全面运转";
            }
            else
            {
                AirportRequirementsHeading.text ="机场状态 - 运转需求不满足";
            }

            AirportRequirements.text = string.Empty;
            foreach (string err in Errors)
            {
                AirportRequirements.text += err + "\n";
            }
            yield return new WaitForSeconds(5);
        }
    }

    void OnEnable()
    {
        StartCoroutine(SetText());
    }

    void OnDisable()
    {
        // Stopping here means a re-enable starts a single fresh loop.
        StopAllCoroutines();
    }
}
