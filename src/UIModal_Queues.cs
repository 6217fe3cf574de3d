/*
 * Offers two buttons that switch the queue mouse controller between expanding and shrinking
 * queues, each with its own tooltip text. Showing the modal starts edit mode and sets its height
 * to 150. Disabling it ends edit mode unless the game is quitting.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using System.Collections.Generic;

public class UIModal_Queues : UIModal
{
    void Start()
    {
        AddButton("Expand Queue", SpriteManager.Get("ButtonQueueAdd"), QueuesMouseController.EditModes.ExpandQueue);
        AddButton("Shrink Queue", SpriteManager.Get("ButtonQueueSubtract"), QueuesMouseController.EditModes.ShrinkQueue);
    }

    public override void ShowModal()
    {
        Game.current.ui.queuesController.StartEditMode();
        base.ShowModal();
        SetHeight(150);
    }

    protected override void OnDisable()
    {
        // While quitting, this returns before both EndEditMode and base.OnDisable.
        if (Game.isQuitting) { return; }
        Game.current.ui.queuesController.EndEditMode();
        base.OnDisable();
    }

    

    private void AddButton(string name, Sprite sprite, QueuesMouseController.EditModes edit_mode)
    {
        var button = Instantiate(prefabButton).GetComponent<Button>();
        button.transform.SetParent(ContentContainer.transform, false);
        button.name = name;
        button.GetComponentInChildren<Text>().text = name;
        button.GetComponent<Image>().sprite = sprite;
        button.onClick.AddListener(() => {
            // The mode is set before edit mode starts, so the controller begins in the mode chosen
            // by this button.
            Game.current.ui.GetComponent<QueuesMouseController>().SetEditMode(edit_mode);
            Game.current.ui.GetComponent<QueuesMouseController>().StartEditMode();
            SetSelectedButton(button);
        });
        _buttons.Add(button);
        var btn = button.GetComponent<UIModalButton>();
        // The tooltip is chosen by button name, so any name other than "Expand Queue" gets the
        // shrink text.
        if (name == "Expand Queue")
        {
            btn.override_heading = "Expand Queue";
            btn.override_subheading = "免费";
            btn.override_othertext = "点击&拖拉来创建或扩展已定义队列分配至目标来提升其生产量。";
        }
        else
        {
            btn.override_heading = "Shrink Queue";
            btn.override_subheading = "免费";
            btn.override_othertext = "点击&拖拉来缩短队列结束时间。";
        }
    }

}
