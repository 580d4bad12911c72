// Stand-in for the game's story and day (namespaces play, play.day, play.day.booth).
using System.Collections.Generic;
using System.Linq;
using app.vis;
using data;
using play.day;

namespace play
{
    public class Upgrade : Il2CppSystem.Object
    {
        public static readonly Upgrade INSPECT_HOTKEY = new("INSPECT_HOTKEY"), STAMPBAR_HOTKEY = new("STAMPBAR_HOTKEY"),
            RULEBOOK_TABS = new("RULEBOOK_TABS"), INSPECT_DOUBLECLICK = new("INSPECT_DOUBLECLICK");
        private readonly string _name;
        private Upgrade(string name) { _name = name; }
        public override string ToString() => _name;
    }

    public class StoryState : Il2CppSystem.Object
    {
        public static Array kValidUpgradesDesktop = new(Upgrade.INSPECT_HOTKEY, Upgrade.STAMPBAR_HOTKEY, Upgrade.RULEBOOK_TABS, Upgrade.INSPECT_DOUBLECLICK);

        public string saveId;
        public FactSet facts = new();
        private readonly List<Upgrade> _upgrades = new();

        public StoryState(string saveId) { this.saveId = saveId; }

        public bool hasUpgrade(Upgrade upgrade) => _upgrades.Contains(upgrade);
        public void giveUpgrade(Upgrade upgrade) { if (!hasUpgrade(upgrade)) _upgrades.Add(upgrade); }
        public void incStat(string stat) => facts.incInt("Stats/" + stat);
    }
}

namespace play.day
{
    public class Day : Il2CppSystem.Object
    {
        public int id, minTravelers;
        public StoryState storyState;
        public FactSet facts = new();
        public Array citations = new(), criminals = new(), nightEventIds = new();
        public int numProcessedTravelersPaid, numProcessedTravelersUnpaid;
        public readonly List<string> confiscated = new();
        /// <summary>The desk where citations are laid, set by the booth.</summary>
        public BoothEnv boothEnv;

        public Day(int id, StoryState storyState, int minTravelers)
        {
            this.id = id;
            this.storyState = storyState;
            this.minTravelers = minTravelers;
            facts.setValueInt("Game/Day", id);
        }

        private IEnumerable<Citation> All => Enumerable.Range(0, citations.length).Select(i => (Citation)citations.__get(i));

        /// <summary>The day's first citation is a warning, later ones carry a fine.</summary>
        public Citation addCitation(string reason)
        {
            bool first = citations.length == 0;
            var citation = new Citation
            {
                reason = reason,
                type = first ? CitationType.WARNING : CitationType.CITATION,
                penaltyCost = first ? 0 : 5,
                penaltyMessage = first ? "WARNING" : "CITATION - PENALTY 5",
            };
            citations.push(citation);
            boothEnv?.addPaper("Citation");
            incStat("NumCitations");
            storyState?.incStat("NumCitations");
            return citation;
        }

        public void addConfiscatedPaper(string paperId) => confiscated.Add(paperId);
        public void incStat(string stat) => facts.incInt("Stats/" + stat);
        public int penaltyCost => All.Sum(c => c.penaltyCost);
        public int numPenalties => All.Count(c => c.penaltyCost > 0);

        public Summary getSummary() =>
            new(id, numProcessedTravelersPaid, numProcessedTravelersUnpaid, citations.length, penaltyCost, nightEventIds);
    }

    public class Summary : Il2CppSystem.Object
    {
        public int id, numPaid, numUnpaid, numCitations, penalty;
        public Array nightEventIds;

        public Summary(int id, int numPaid, int numUnpaid, int numCitations, int penalty, Array nightEventIds)
        {
            this.id = id; this.numPaid = numPaid; this.numUnpaid = numUnpaid;
            this.numCitations = numCitations; this.penalty = penalty; this.nightEventIds = nightEventIds;
        }
    }

    public class Citation : Il2CppSystem.Object
    {
        public string reason, penaltyMessage;
        public CitationType type;
        public int penaltyCost;
    }

    public class CitationType : Il2CppSystem.Object
    {
        public static readonly CitationType WARNING = new("WARNING"), CITATION = new("CITATION");
        private readonly string _name;
        private CitationType(string name) { _name = name; }
        public override string ToString() => _name;
    }

    public class Criminal : Il2CppSystem.Object
    {
        public Face face;
        public FaceSpec spec;
        public Face getFace(FaceLib lib) => lib.makeFace(spec, false);
    }

    public class EngineEvent : Il2CppSystem.Object
    {
        private readonly string _name;
        public EngineEvent(string name) { _name = name; }
        public override string ToString() => _name;
    }

    public class EngineAction : Il2CppSystem.Object
    {
        private readonly string _name;
        public EngineAction(string name) { _name = name; }
        public override string ToString() => _name;
    }

    /// <summary>The desk and the entrant: papers by id with index, the entrant's facts and images.</summary>
    public class BoothEnv : Il2CppSystem.Object
    {
        public bool hasTraveler;
        public FactSet facts = new();
        public readonly List<string> papers = new(), filer = new(), invalidFactPaths = new();
        public readonly Dictionary<string, StampApprovalKind> stamps = new();
        public readonly Dictionary<string, Image> images = new();
        private int _nextPaper;

        public string addPaper(string kind)
        {
            var id = kind + ":" + _nextPaper++;
            papers.Add(id);
            return id;
        }

        public Array getPaperIdWithIndexes() => new(papers.ToArray());
        public Array debugGetInvalidFactPaths() => new(invalidFactPaths.ToArray());
        public void makeNewTraveler() => hasTraveler = true;
        public string getFactValueText(string path, string defaultValue) => facts.getValueText(path, defaultValue);

        public FactValue getFactValue(string path)
        {
            var text = facts.getValueText(path, null);
            return text == null ? null : new FactValue(text);
        }

        public Image getImage(string category, string name, double scale, int x, int y) =>
            images.TryGetValue(category + "/" + name, out var image)
                ? new Image((int)(image.width * scale), (int)(image.height * scale)) : null;
    }

    /// <summary>Counts the entrants and acts on the desk's papers.</summary>
    public class BoothEngine : Il2CppSystem.Object
    {
        public int numTravelers;
        private readonly BoothEnv _env;
        private readonly Day _day;

        public BoothEngine(BoothEnv env, Day day) { _env = env; _day = day; }

        public readonly List<string> log = new();
        public void handleEvent(EngineEvent e) => log.Add("event " + e);
        public void clickAction(EngineAction a) => log.Add("action " + a);
        public void stampPaper(string paperId, StampApprovalKind kind) => _env.stamps[paperId] = kind;
        public void givePaperToTraveler(string paperId) => _env.papers.Remove(paperId);

        public void confiscatePaper(string paperId)
        {
            _env.papers.Remove(paperId);
            _day.addConfiscatedPaper(paperId);
        }

        public void putPaperInFiler(string paperId, bool firstTime)
        {
            if (_env.papers.Remove(paperId)) _env.filer.Add(paperId);
        }

        public void removePaperFromFiler(string paperId)
        {
            if (_env.filer.Remove(paperId)) _env.papers.Add(paperId);
        }

        public void removePaper(string paperId) => _env.papers.Remove(paperId);

        /// <summary>The entrant leaves the booth and is counted, paid or not.</summary>
        public void travelerLeaves(bool paid)
        {
            _env.hasTraveler = false;
            numTravelers++;
            if (paid) _day.numProcessedTravelersPaid++;
            else _day.numProcessedTravelersUnpaid++;
        }
    }
}

namespace play.day.booth
{
    public class Booth : app.ent.Ent
    {
        public Day day;
        public StoryState storyState;
        public BoothEnv boothEnv = new();
        public BoothEngine engine;
        public app.Clock boothClock = new();
        public InspectUi inspectUi = new();
        public app.ent.Trunk trunk;
        /// <summary>Seconds of service from opening to 6 PM.</summary>
        public double shiftLength = 600;

        public Booth(Day day, app.ent.Trunk trunk)
        {
            this.day = day;
            this.trunk = trunk;
            storyState = day.storyState;
            engine = new BoothEngine(boothEnv, day);
            day.boothEnv = boothEnv;
        }

        public void update() => boothClock.update();
        private double Elapsed => boothClock.sysCurTime - boothClock.sysStartTime;
        public bool timeIsUp => Elapsed >= shiftLength;
        public bool isBefore6PM() => Elapsed < shiftLength;
    }

    public class Inspectable : Il2CppSystem.Object
    {
        public string factPath;
        public Rect area;
        public Inspectable(string factPath, Rect area) { this.factPath = factPath; this.area = area; }
    }

    public class InspectUi : Il2CppSystem.Object
    {
        public bool open;
        public readonly List<Inspectable> inspectables = new();
        public Inspectable selected;

        public void selectInspectableAt(PointData at)
        {
            var found = inspectables.FirstOrDefault(i => i.area.contains(at));
            if (found != null) selectInspectable(found);
        }

        public void selectInspectable(Inspectable inspectable) => selected = inspectable;
    }

    public class InspectLense : Il2CppSystem.Object
    {
        public InspectUi ui;
        public Inspectable highlightInspectable;
        public PointData at = new(0, 0);
        public InspectLense(InspectUi ui) { this.ui = ui; }

        public void reactHighlightInspectableAt(PointData point) =>
            highlightInspectable = ui.inspectables.FirstOrDefault(i => i.area.contains(point));

        public void update() => reactHighlightInspectableAt(at);
    }
}
