/*
 * Tests for each feature of the plug-in, run through the stub frame loop. Each test sets ModConfig
 * values, builds a booth desk or a night Evening, and feeds input through UnityEngine.Input or the
 * Tap and Click helpers. It then steps frames and checks game state, the texts drawn, the config
 * text, the log or the journal. Evening wires a StoryState, a Day with chosen night events, a
 * budget and the night-screen entities, so that Frame updates game input before it draws the
 * budget and trunk.
 */
using System.IO;
using System.Linq;
using app.ent;
using app.vis;
using data;
using PapersPleasePlus.Core;
using PapersPleasePlus.Gameplay;
using PapersPleasePlus.Interface;
using PapersPleasePlus.Triche;
using play;
using play.day;
using play.day.booth;
using play.night;
using play.night.ent;
using play.screen;
using UnityEngine;
using Xunit;

namespace PapersPleasePlus.Tests;

/// <summary>One short test a job, from the plug-in started by the loader.</summary>
public class JobTests : GameTest
{
    [Fact]
    public void StartWritesEverySettingLogsTheSummaryAndRunsThePanel()
    {
        // Every setting must appear under its section header. The leading newline makes "Key = "
        // match only at the start of a line, so a longer key ending in the same text cannot
        // satisfy the check.
        var config = Loader.Config;
        foreach (var entry in Loader.Settings)
            Assert.Contains($"[{entry.Section}]", config);
        Assert.All(Loader.Settings, e => Assert.Contains("\n" + e.Key + " = ", config));

        // The summary and the panel's "Update actif" line are checked only after one frame has
        // run.
        UnityEngine.Frame.Step();
        var log = Loader.Log;
        Assert.Contains("Papers Please Plus 1.1.0 chargé.", log);
        Assert.Contains("[Gameplay] Améliorations à tout moment : False", log);
        Assert.Contains("[Interface] Update actif.", log);
    }

    [Fact]
    public void MenuKeyOpensThePanelAndItsClickSetsTheSettingUnseenByTheGame()
    {
        var desk = new Desk();
        Tap(KeyCode.F9, desk.Frame);
        Assert.True(ModMenu.Visible);

        desk.Frame();
        // Click returns whether the game's own input saw the click. The panel must take it, so the
        // desk under the panel does not act on it.
        bool seen = Click(Find(desk.Drawer, "Yes", after: "Family never sick"), desk.GameInput, desk.Frame);
        Assert.True(ModConfig.FamilleJamaisMalade.Value);
        Assert.False(seen);
        // The new value is written back to the config text at once, not at shutdown.
        Assert.Contains("FamilleJamaisMalade = true", Loader.Config);

        // Typing "²" as text toggles the panel like F9, so this frame closes it again.
        UnityEngine.Input.inputString = "²";
        desk.Frame();
        Assert.False(ModMenu.Visible);
    }

    [Fact]
    public void FamilyNeverSick()
    {
        // With the setting on, updateSickness leaves the son at 0. A forced level of 2 reads as
        // neither sick nor very sick, and applyBudget sets it back to 0.
        ModConfig.FamilleJamaisMalade.Value = true;
        var son = new FamilyMember("son");
        var family = new Family(new StoryState("f"), new Array(son), new Budget(10), 0, new Day(9, null, 0).getSummary());

        son.updateSickness();
        Assert.Equal(0, son.sick.val);
        son.sick.val = 2;
        Assert.False(son.isSick);
        Assert.False(son.isVerySick);
        family.applyBudget();
        Assert.Equal(0, son.sick.val);
    }

    [Fact]
    public void SansAmendeMakesAFreeWarningAndAucuneLeavesNoTrace()
    {
        ModConfig.ModeCitations.Value = CitationMode.SansAmende;
        var desk = new Desk();
        desk.Day.addCitation("first");
        // Under SansAmende the second citation becomes a WARNING with no cost. No penalty is
        // counted, but the counter still counts both citations.
        var second = desk.Day.addCitation("second");
        Assert.Same(CitationType.WARNING, second.type);
        Assert.Equal("WARNING", second.penaltyMessage);
        Assert.Equal(0, desk.Day.penaltyCost);
        Assert.Equal(0, desk.Day.numPenalties);
        Assert.Equal(2, desk.Counter);

        // Under Aucune the counter stays at 0, yet the citation paper still appears. With a 1 s
        // delay, a 2 s frame leaves it on the desk until the traveler leaves.
        ModConfig.ModeCitations.Value = CitationMode.Aucune;
        ModConfig.DelaiDisparitionCitation.Value = 1f;
        desk = new Desk();
        desk.Entrant();
        desk.Day.addCitation("third");
        Assert.Equal(0, desk.Counter);
        desk.Frame(2f);
        Assert.Contains(desk.Papers, p => p.StartsWith("Citation"));

        desk.Booth.engine.travelerLeaves(false);
        desk.Frame();
        Assert.DoesNotContain(desk.Papers, p => p.StartsWith("Citation"));
        Assert.Contains("1 papier(s) de citation retiré(s) du bureau", Loader.Journal);
        var summary = desk.Day.getSummary();
        // The summary shows one paid entrant and no citation, so nothing of the citation reaches
        // the day's results.
        Assert.Equal((1, 0, 0), (summary.numPaid, summary.numUnpaid, summary.numCitations));
    }

    [Fact]
    public void JournalTellsWhatLedToACitation()
    {
        var desk = new Desk();
        // The name is set before Entrant because the journal reads it when the new entrant
        // arrives.
        desk.Booth.boothEnv.facts.setValueText("Passport/Name", "IVAN PETROV");
        var passport = desk.Booth.boothEnv.addPaper("Passport");
        desk.Entrant();
        desk.Booth.engine.stampPaper(passport, StampApprovalKind.DENIED);
        desk.Booth.engine.confiscatePaper(passport);
        desk.Day.addCitation("Passport expired");

        var journal = Loader.Journal;
        Assert.Contains("======== Session du", journal);
        Assert.Contains($"[J{desk.Day.id}] ---- Nouvel entrant : IVAN PETROV", journal);
        Assert.Contains($"Tampon DENIED sur {passport}", journal);
        Assert.Contains($"Confisqué : {passport}", journal);
        // The citation line lists the papers on the desk by kind and count, here one citation
        // paper.
        Assert.Contains("**** CITATION : « Passport expired » | papiers : Citation:1", journal);
    }

    [Fact]
    public void CitationCounterIsResetBySettingAndByPanelButton()
    {
        var desk = new Desk();
        desk.Day.addCitation("a");
        desk.Day.addCitation("b");
        Assert.Equal(2, desk.Counter);
        // The reset setting fires once: a frame clears the counter and writes the setting back as
        // false.
        ModConfig.RemettreCompteurCitationsAZero.Value = true;
        desk.Frame();
        Assert.Equal(0, desk.Counter);
        Assert.Contains("RemettreCompteurCitationsAZero = false", Loader.Config);

        desk.Day.addCitation("c");
        // "c" was counted before Aucune was set, so the counter holds 1 and the panel's button
        // names that one citation.
        ModConfig.ModeCitations.Value = CitationMode.Aucune;
        ModMenu.Visible = true;
        desk.Frame();
        Click(Find(desk.Drawer, "Clear the 1 citations already counted"), desk.GameInput, desk.Frame);
        Assert.Equal(0, desk.Counter);
    }

    [Fact]
    public void ClockFreezesWhileAnEntrantIsInTheBooth()
    {
        ModConfig.GelHorlogeInspection.Value = true;
        var desk = new Desk();
        desk.Booth.shiftLength = 20;
        desk.Entrant();
        // 120 frames of 0.5 s make 60 s of real time, far past a shift of 20, yet the frozen clock
        // keeps time from running out.
        for (int i = 0; i < 120; i++) desk.Frame(0.5f);
        Assert.False(desk.Booth.timeIsUp);
        ModMenu.Visible = true;
        desk.Frame();
        Assert.Contains(Texts(desk.Drawer), t => t.text == "FROZEN");

        // At speed 0.25 the same 60 s advance the clock by 120 × 0.5 × 0.25 = 15 s.
        ModConfig.VitesseHorlogeInspection.Value = 0.25f;
        double before = Horloge.EffectiveTime(desk.Booth.boothClock);
        for (int i = 0; i < 120; i++) desk.Frame(0.5f);
        Assert.Equal(before + 15, Horloge.EffectiveTime(desk.Booth.boothClock), 2);

        // Once the traveler leaves, the clock runs at full speed: 20 × 0.5 = 10 s more, 25 in all.
        // That ends the shift and sets the label back to "running".
        desk.Booth.engine.travelerLeaves(true);
        for (int i = 0; i < 20; i++) desk.Frame(0.5f);
        Assert.Equal(before + 25, Horloge.EffectiveTime(desk.Booth.boothClock), 2);
        Assert.True(desk.Booth.timeIsUp);
        Assert.Contains(Texts(desk.Drawer), t => t.text == "running");
    }

    [Fact]
    public void EntrantLimitEndsTheDayOnceTheMinimumIsServed()
    {
        ModConfig.LimiteEntrants.Value = 5;
        // The limit of 5 is below the day's minimum of 8, so the day goes on after 5 entrants and
        // ends only once 8 are served. The clock is then past 6 PM, and the next frame plays the
        // time-up sound once.
        var desk = new Desk(minTravelers: 8);
        desk.Serve(5);
        Assert.False(desk.Booth.timeIsUp);

        desk.Serve(3);
        Assert.True(desk.Booth.timeIsUp);
        Assert.False(desk.Booth.isBefore6PM());
        desk.Frame();
        Assert.Equal(new[] { "time-up" }, desk.Trunk.trunkEnv.speaker.played);
    }

    [Fact]
    public void EndOfDayKeySchedulesCancelsAndEndsAtOnce()
    {
        ModMenu.Visible = true;
        var desk = new Desk(minTravelers: 2);
        Assert.Contains(Texts(desk.Drawer), t => t.text == "Schedule end of day");
        // F8 schedules the end. The day still runs until the minimum of 2 entrants is served.
        Tap(KeyCode.F8, desk.Frame);
        desk.Frame();
        Assert.Contains(Texts(desk.Drawer), t => t.text == "End scheduled - cancel");
        Assert.False(desk.Booth.timeIsUp);
        desk.Serve(2);
        Assert.True(desk.Booth.timeIsUp);

        desk = new Desk(minTravelers: 2);
        // A second F8 cancels the schedule, so serving 2 does not end the day. With the minimum
        // met, the panel offers "End the day", and a third F8 ends it at once.
        Tap(KeyCode.F8, desk.Frame);
        Tap(KeyCode.F8, desk.Frame);
        desk.Serve(2);
        Assert.False(desk.Booth.timeIsUp);
        Assert.Contains(Texts(desk.Drawer), t => t.text == "End the day");

        Tap(KeyCode.F8, desk.Frame);
        Assert.True(desk.Booth.timeIsUp);
    }

    [Fact]
    public void UpgradesAreSoldEveryEveningAndBilledAtSleep()
    {
        ModConfig.AmeliorationsAToutMoment.Value = true;
        // On night 3, with the setting on, the shop takes over. The game's BOOTH line and the
        // "upgrade-inspect" event are removed, leaving RENT and news.
        var evening = new Evening(night: 3, money: 60, "upgrade-inspect", "news");
        Assert.Equal(new[] { "RENT", "news" }, evening.LineNames);

        evening.Frame();
        Click(Find(evening.Drawer, "SPACE"), evening.GameInput, evening.Frame);
        Click(Find(evening.Drawer, "NOTES"), evening.GameInput, evening.Frame);
        // SPACE and NOTES together cost 55 of the 60 credits.
        Assert.Contains(Texts(evening.Drawer), t => t.text == "Upgrades: 55 credits");
        // Sleeping bills the ticked offers as one BOOTH UPGRADES line of -55 and grants each
        // upgrade to the story.
        new NightScreen().onClickSleep(evening.Family);

        Assert.Contains(evening.Lines, l => l.name == "BOOTH UPGRADES" && l.cost == -55);
        Assert.True(evening.Story.hasUpgrade(Upgrade.INSPECT_HOTKEY));
        Assert.True(Ameliorations.Notepad.Owned(evening.Story));

        // The same story carries into night 4, so the owned SPACE offer is gone while TAB is still
        // for sale.
        var next = new Evening(night: 4, money: 60, story: evening.Story);
        next.Frame();
        Assert.DoesNotContain(Texts(next.Drawer), t => t.text == "SPACE");
        Assert.Contains(Texts(next.Drawer), t => t.text == "TAB");
    }

    [Fact]
    public void NotepadNotesARightClickedItemAndATypedNote()
    {
        var desk = new Desk();
        // Setting this fact marks the notepad as owned, which makes a right-click note the field
        // instead of selecting it.
        desk.Story.facts.setValueText("Game/PPP/Notepad", "YES");
        desk.Booth.boothEnv.facts.setValueText("Passport/Name", "IVAN");
        var ui = desk.Booth.inspectUi;
        ui.open = true;
        ui.inspectables.Add(new Inspectable("Passport/Name", new Rect(200, 150, 60, 12)));
        desk.Frame();
        Click((200, 150), desk.GameInput, desk.Frame, button: 1);
        Assert.Null(ui.selected);
        Assert.Contains("[Bloc-notes] Passport/Name = « IVAN »", Loader.Log);
        // The game hands a small placeholder for this photo: the criminal's own face is noted.
        var portrait = new Image(24, 30);
        desk.Day.criminals.push(new Criminal { face = new Face { headOnlyImage = portrait } });
        desk.Booth.boothEnv.images["Bulletin/Criminal0"] = new Image(40, 40);
        ui.inspectables.Add(new Inspectable("Bulletin/Criminal0", new Rect(200, 180, 60, 12)));
        Click((200, 180), desk.GameInput, desk.Frame, button: 1);

        // The label counts the notes taken so far, two here.
        Click(Find(desk.Drawer, "NOTES 2"), desk.GameInput, desk.Frame);
        for (int i = 0; i < 15; i++) desk.Frame();
        // The drawn sprite uses the criminal's portrait, not the 40 by 40 bulletin image under the
        // click.
        Assert.Contains(desk.Drawer.items, i => (i.item as Sprite)?.part.image == portrait);
        Click(Find(desk.Drawer, "WRITE"), desk.GameInput, desk.Frame);
        // While a note is being written, keys are kept from the game. F9, F8 and typed text do not
        // reach the panel or the end-of-day toggle.
        UnityEngine.Input.Press(KeyCode.A);
        Assert.False(desk.GameInput.getKeyJustDown((int)KeyCode.A));
        UnityEngine.Input.Press(KeyCode.F9);
        UnityEngine.Input.Press(KeyCode.F8);
        UnityEngine.Input.inputString = "abc";
        desk.Frame();
        Assert.False(ModMenu.Visible);
        Assert.False(GameState.EndDayRequested);

        // Return saves the typed text in upper case as the third note. After that, key A reaches
        // the game input again.
        Tap(KeyCode.Return, desk.Frame);
        Assert.Contains("[Bloc-notes] Note écrite : « ABC » (3 note(s)).", Loader.Log);
        UnityEngine.Input.Press(KeyCode.A);
        Assert.True(desk.GameInput.getKeyJustDown((int)KeyCode.A));
    }

    [Fact]
    public void JorjiReprisalMakesTheSonSickOnce()
    {
        var story = new StoryState("j");
        story.facts.setValueText("Game/JorjiHurt", "YES");
        var wife = new FamilyMember("wife");
        var son = new FamilyMember("son");
        var summary = new Day(20, story, 8).getSummary();
        // Building the family twice with the same story must not double the reprisal. The first
        // build makes the son sick at level 1 and sets the fact to DONE, so the second build skips
        // it.
        new Family(story, new Array(wife, son), new Budget(10), 0, summary);
        new Family(story, new Array(wife, son), new Budget(10), 0, summary);

        Assert.Equal((0, 1), (wife.sick.val, son.sick.val));
        Assert.Equal("DONE", story.facts.getValueText("Game/JorjiHurt", ""));
    }
}

/// <summary>An evening of the story: the family's budget on the night screen, played frame by frame.</summary>
internal sealed class Evening
{
    /// <summary>
    /// Each new evening without a story gets a new save id, because purchases are kept per save id
    /// for the session.
    /// </summary>
    private static int _nextSave = 1;
    public readonly StoryState Story;
    public readonly Family Family;
    public readonly BudgetEnt Budget;
    public readonly Trunk Trunk = new();
    public readonly app.ent.Input GameInput = new();
    public readonly Drawer Drawer = new();

    public Evening(int night, int money, params string[] events) : this(night, money, null, events) { }

    public Evening(int night, int money, StoryState story, params string[] events)
    {
        // Purchases are kept per save id for the session: each evening of a new game has its own.
        Story = story ?? new StoryState("soir-" + _nextSave++);
        var day = new Day(night, Story, 8);
        day.nightEventIds = new Array(events);
        var budget = new play.night.Budget(money);
        // A line the game offers outside the night events: its operation sets an upgrade fact.
        budget.addLine(LineKind.CUSTOM("EVENT"), "BOOTH", 0, MustPay.NO,
            new Op_RUNSTEPS("booth", new Array(new Op_SETFACT("Game/Upgrade/STAMPBAR", "YES"))));
        new FamilyVisuals();
        Family = new Family(Story, new Array(new FamilyMember("son")), budget, 0, day.getSummary());
        Budget = new BudgetEnt(Family, new PointData(100, 20));
    }

    /// <summary>
    /// Copies the budget lines by index into an array so tests can query them with LINQ.
    /// </summary>
    public Line[] Lines => Enumerable.Range(0, Family.budget.lines.length).Select(i => (Line)Family.budget.lines.__get(i)).ToArray();
    public string[] LineNames => Lines.Select(l => l.name).ToArray();

    public void Frame() => UnityEngine.Frame.Step(() =>
    {
        // Game input is updated before drawing so that a click in this frame reaches the budget
        // and trunk.
        GameInput.update();
        Budget.draw(Drawer);
        Trunk.draw(Drawer);
    });
}
