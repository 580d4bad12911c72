/*
 * Tests for the rules behind the features and their edge cases. These cover upgrade pricing by
 * night and the depth limit when searching nested operations for upgrade lines. They also cover
 * shop ticking against the money left, the first evening the shop opens, the notepad's limit of
 * ten notes, and journal trimming. The rest cover long clock jumps, the CapsLock and "²" key
 * clash, calls made outside a day, and how Aucune treats citation papers and stats.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using app.vis;
using data;
using PapersPleasePlus.Core;
using PapersPleasePlus.Gameplay;
using PapersPleasePlus.Interface;
using PapersPleasePlus.Triche;
using play.day.booth;
using play.night;
using UnityEngine;
using Xunit;

namespace PapersPleasePlus.Tests;

/// <summary>The rules and error paths that the jobs rest on.</summary>
public class RuleTests : GameTest
{
    [Fact]
    public void PriceIsTheEarlyPriceBeforeTheNormalNightAndPrixNormalFromIt()
    {
        ModConfig.PrixInspection.Value = 30;
        ModConfig.PrixNormal.Value = 7;
        var inspect = Ameliorations.Offers.First(o => o.Tag == "INSPECT_HOTKEY");
        // With these settings, INSPECT_HOTKEY costs the early price of 30 on night 4 and
        // PrixNormal of 7 from night 5. The notepad costs PrixBlocNotes on any night, here night
        // 30.
        Assert.Equal(30, Ameliorations.PriceFor(inspect, 4));
        Assert.Equal(7, Ameliorations.PriceFor(inspect, 5));
        Assert.Equal(ModConfig.PrixBlocNotes.Value, Ameliorations.PriceFor(Ameliorations.Notepad, 30));
    }

    [Fact]
    public void UpgradeLineIsFoundThroughNestedRunStepsUpToTheDepthStop()
    {
        static Op Nest(int levels, Op inner) =>
            levels == 0 ? inner : new Op_RUNSTEPS("step", new Array(Nest(levels - 1, inner)));
        static Line LineWith(Op op) => new Line { name = "EVENT", yesNoOp = op };
        var setUpgrade = new Op_SETFACT("Game/Upgrade/TABS", "YES");

        // Four nested RUNSTEPS still reach the upgrade fact and five do not, so the search stops
        // between those depths. A fact outside Game/Upgrade never counts, while a line named
        // "Booth Upgrade" counts by its name alone.
        Assert.True(Ameliorations.IsVanillaUpgradeLine(LineWith(Nest(4, setUpgrade))));
        Assert.False(Ameliorations.IsVanillaUpgradeLine(LineWith(Nest(5, setUpgrade))));
        Assert.False(Ameliorations.IsVanillaUpgradeLine(LineWith(Nest(2, new Op_SETFACT("Game/Rent", "PAID")))));
        Assert.True(Ameliorations.IsVanillaUpgradeLine(new Line { name = "Booth Upgrade" }));
    }

    [Fact]
    public void ShopRefusesWhatTheMoneyCannotCoverUnticksAndForgetsTicksOnANewEvening()
    {
        ModConfig.AmeliorationsAToutMoment.Value = true;
        var evening = new Evening(night: 3, money: 60);
        evening.Frame();
        // With 60 credits, SPACE and NOTES fit in 55 and TAB is refused with "Not enough money".
        // Clicking a ticked offer unticks it, and a new evening clears all ticks.
        Click(Find(evening.Drawer, "SPACE"), evening.GameInput, evening.Frame);
        Click(Find(evening.Drawer, "NOTES"), evening.GameInput, evening.Frame);
        Click(Find(evening.Drawer, "TAB"), evening.GameInput, evening.Frame);
        Assert.Contains(Texts(evening.Drawer), t => t.text == "Not enough money");
        Assert.Equal(new[] { "INSPECT_HOTKEY", "PPP_NOTEPAD" }, NightShop.Selected.OrderBy(s => s));

        Click(Find(evening.Drawer, "SPACE"), evening.GameInput, evening.Frame);
        Assert.Equal(new[] { "PPP_NOTEPAD" }, NightShop.Selected);

        new Evening(night: 4, money: 60).Frame();
        Assert.Empty(NightShop.Selected);
    }

    [Fact]
    public void BeforeTheFirstEveningTheGameKeepsItsUpgradeEventsAndLinesAndNoShopShows()
    {
        ModConfig.AmeliorationsAToutMoment.Value = true;
        ModConfig.AmeliorationsPremierSoir.Value = 5;
        // Before night 5 (AmeliorationsPremierSoir) the game's BOOTH line and upgrade events stay,
        // and no shop is drawn. From night 5 both "upgrade-inspect" and "UPGRADE_TABS" are removed
        // along with BOOTH.
        var early = new Evening(night: 3, money: 60, "upgrade-inspect", "news", "UPGRADE_TABS");
        early.Frame();
        Assert.Equal(new[] { "BOOTH", "RENT", "upgrade-inspect", "news", "UPGRADE_TABS" }, early.LineNames);
        Assert.DoesNotContain(Texts(early.Drawer), t => t.text == "SPACE");

        var first = new Evening(night: 5, money: 60, "upgrade-inspect", "news", "UPGRADE_TABS");
        first.Frame();
        Assert.Equal(new[] { "RENT", "news" }, first.LineNames);
        Assert.Contains(Texts(first.Drawer), t => t.text == "SPACE");
    }

    [Fact]
    public void NotepadKeepsTheTenLatestNotesAndARightClickOnANotedFieldRemovesIt()
    {
        var desk = new Desk();
        desk.Story.facts.setValueText("Game/PPP/Notepad", "YES");
        var ui = desk.Booth.inspectUi;
        ui.open = true;
        for (int i = 0; i < 11; i++)
        {
            ui.inspectables.Add(new Inspectable($"Paper/Field{i}", new Rect(190, 130 + 12 * i, 60, 12)));
            desk.Booth.boothEnv.facts.setValueText($"Paper/Field{i}", $"V{i}");
            // Field i sits at y = 130 + 12i, so each click hits only its own field. The eleventh
            // note pushes out the oldest, leaving 10.
            Click((190, 130 + 12 * i), desk.GameInput, desk.Frame, button: 1);
        }
        Assert.Contains(Texts(desk.Drawer), t => t.text == "NOTES 10");

        // Field10 is among the ten notes kept, so right-clicking it again removes its note: 10
        // becomes 9.
        Click((190, 130 + 12 * 10), desk.GameInput, desk.Frame, button: 1);
        Assert.Contains(Texts(desk.Drawer), t => t.text == "NOTES 9");
    }

    [Fact]
    public void JournalPastMaxBytesKeepsItsSecondHalfBeforeTheSessionHeader()
    {
        var path = Path.Combine(Loader.Root, "PapersPleasePlus-journal.log");
        // At 2,100,000 bytes the file is past the limit, so it is cut to its last half of
        // 1,050,000 characters: the last 50,000 'a' and all 1,000,000 'b'.
        File.WriteAllText(path, new string('a', 1_100_000) + new string('b', 1_000_000));
        // Clearing the flag makes Write add a session header again in this test. That header
        // starts after a newline at index 1,050,000.
        typeof(Journal).GetField("_sessionWritten", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);

        Journal.Write("après la coupe");

        var text = File.ReadAllText(path);
        Assert.StartsWith(new string('a', 50_000) + new string('b', 1_000_000), text);
        Assert.Equal(1_050_000, text.IndexOf('\n'));
        Assert.EndsWith("après la coupe\n", text);
    }

    [Fact]
    public void FrozenClockLetsALongJumpThrough()
    {
        ModConfig.GelHorlogeInspection.Value = true;
        var desk = new Desk();
        desk.Entrant();
        desk.Frame();
        double before = Horloge.EffectiveTime(desk.Booth.boothClock);
        // A single 5 s frame moves the frozen clock by the full 5 s.
        desk.Frame(5f);
        Assert.Equal(before + 5, Horloge.EffectiveTime(desk.Booth.boothClock), 2);
    }

    [Fact]
    public void TypedSquareRightAfterCapsLockDoesNotOpenThePanel()
    {
        var desk = new Desk();
        // "²" typed in the same frame as CapsLock is taken as that key's text, not as the menu
        // key.
        Tap(KeyCode.CapsLock, () =>
        {
            UnityEngine.Input.inputString = "²";
            desk.Frame();
        });
        Assert.False(ModMenu.Visible);
    }

    [Fact]
    public void OutsideADayThereIsNoProgressAndNoEndToRequest()
    {
        var desk = new Desk();
        // Before any frame the desk's day reports 0 of 8 served. Three frames without a day then
        // give null, and a toggle there requests nothing.
        Assert.Equal((0, 8), GameState.DayProgress());
        for (int i = 0; i < 3; i++) UnityEngine.Frame.Step();
        Assert.Null(GameState.DayProgress());
        GameState.ToggleEndDay();
        Assert.False(GameState.EndDayRequested);
    }

    [Fact]
    public void CitationPaperWaitsForTheInspectionToCloseAndAucuneBlocksOnlyCitationCounts()
    {
        ModConfig.ModeCitations.Value = CitationMode.Aucune;
        ModConfig.DelaiDisparitionCitation.Value = 1f;
        var desk = new Desk();
        desk.Booth.inspectUi.open = true;
        desk.Day.addCitation("x");
        // Even past the 1 s delay, the paper stays while the inspection is open and is removed on
        // the first frame after it closes.
        desk.Frame(2f);
        Assert.Contains(desk.Papers, p => p.StartsWith("Citation"));
        desk.Booth.inspectUi.open = false;
        desk.Frame();
        Assert.Empty(desk.Papers);

        // Under Aucune only Stats/NumCitations is kept from rising; other counters such as
        // NumEntrants still count.
        desk.Story.facts.incInt("Stats/NumCitations");
        desk.Story.facts.incInt("Stats/NumEntrants");
        Assert.Equal(0, desk.Story.facts.getValueInt("Stats/NumCitations", 0));
        Assert.Equal(1, desk.Story.facts.getValueInt("Stats/NumEntrants", 0));
    }
}
