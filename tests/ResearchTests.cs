/*
 * Drives the research panel of a new default game the way a player would. It checks that the
 * panel's buttons mirror the map's tech-tree levels, that a locked level refuses a click, and that
 * an available one joins the queue. Queued research then runs at top speed until it completes,
 * which unlocks the dependent level, and researching that level enables the pricing panel's usage
 * controls. EngineLoop.frameStep is shared engine state, so it is set back in a finally block
 * whatever the asserts do.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The research panel, opened as the build menus are, from the started default game.</summary>
public class ResearchTests
{
    [Fact]
    public void ResearchBegunFromThePanelCompletesAndUnlocksThePricingPanel()
    {
        var game = Start.NewGame();
        var panel = GameObject.Find("UI").GetComponentInChildren<UIModal_Research>(true);
        panel.ShowModal();
        EngineLoop.RunFrame();
        var levels = game.Map().TechTreeLevels;
        // Assert.Equal on sequences also compares order, so the panel must build one button per
        // level, in the level list's order, named by the level's friendly name.
        Assert.Equal(levels.Select(t => t.config.friendly_name), panel._buttons.Select(b => b.name));
        var finance = panel._buttons.Single(b => b.name == "财务");
        var pricing = panel._buttons.Single(b => b.name == "定价");
        var pricingLevel = levels.Single(t => t.tech_level == TechTreeLevel.TechTreeLevels.Pricing);

        // Pricing needs Finance first: its entry is locked, says what it needs, and a click is refused.
        Assert.False(pricing.interactable);
        Assert.Equal("不可用。条件未达到。", pricing.GetComponent<UIModalButton>().override_subheading);
        Assert.Contains("需要研究财务", pricing.GetComponent<UIModalButton>().override_othertext);
        // Clicking a locked entry must change nothing: the level stays Unavailable and no entry is
        // added to the shared research queue.
        pricing.onClick.Invoke();
        Assert.Equal(TechTreeLevel.TechLevelStatus.Unavailable, pricingLevel.Status);
        Assert.Empty(TechTreeLevel.ResearchQueue);

        Assert.True(finance.interactable);
        Assert.StartsWith("Available.", finance.GetComponent<UIModalButton>().override_subheading);
        finance.onClick.Invoke();
        Assert.Equal("已加入研究队列", finance.GetComponent<UIModalButton>().override_subheading);
        // Once queued, the entry is no longer clickable, so the same research cannot be queued
        // twice.
        Assert.False(finance.interactable);

        // At top speed, in frames of a second, the hour of research shows its progress, then completes.
        GameTimer.instance.btnGameSpeed3.onClick.Invoke();
        // With one-second frames, 6 frames at top speed land partway through the research (the 0.1
        // to 0.9 range checked below) and 10 more finish it; at the default 1/30 s step these
        // frame counts would be far too few.
        EngineLoop.frameStep = 1f;
        try {
            EngineLoop.RunFrames(6);
            var financeLevel = levels.Single(t => t.tech_level == TechTreeLevel.TechTreeLevels.Finance);
            Assert.Equal(TechTreeLevel.TechLevelStatus.InProgress, financeLevel.Status);
            Assert.InRange(financeLevel.CompletionPercent, 0.1f, 0.9f);
            // The expected label is built with the same "P0" formatting the game uses, so the
            // check holds whatever the culture's percent format is.
            Assert.Equal("财务\n" + financeLevel.CompletionPercent.ToString("P0"), finance.GetComponentInChildren<Text>().text);
            Assert.StartsWith("研究进行中。", finance.GetComponent<UIModalButton>().override_subheading);
            EngineLoop.RunFrames(10);
            Assert.Equal(TechTreeLevel.TechLevelStatus.Completed, financeLevel.Status);
            Assert.Equal("财务\n" + 1f.ToString("P0"), finance.GetComponentInChildren<Text>().text);

            Assert.True(pricing.interactable);
            pricing.onClick.Invoke();
            // Twenty frames give the pricing research time to finish; its status is checked after
            // the frame step has been set back.
            EngineLoop.RunFrames(20);
        } finally {
            // The default 1/30 s step that other tests' frame counts assume.
            EngineLoop.frameStep = 1f / 30f;
        }
        Assert.Equal(TechTreeLevel.TechLevelStatus.Completed, pricingLevel.Status);

        var prices = GameObject.Find("UI").transform.Find("Pricing").GetComponent<UIPricing>();
        // Toggle opens the pricing panel, and one frame lets it refresh before its controls are
        // read.
        prices.Toggle();
        EngineLoop.RunFrame();
        Assert.True(prices.RunwayUsage.interactable);
        Assert.True(prices.TerminalUsage.interactable);
        // Start.NewGame zeroes this counter, so zero means no exception was logged during this
        // test.
        Assert.Equal(0, Debug.exceptionCount);
    }
}
