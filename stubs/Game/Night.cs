// Stand-in for the game's evening (namespaces play.night, play.night.ent, play.screen): family, budget, shop layout.
using app.vis;
using data;
using play.day;

namespace play.night
{
    public class Stat : Il2CppSystem.Object
    {
        public int val;
    }

    public class FamilyMember : Il2CppSystem.Object
    {
        public string id;
        public bool isAlive = true;
        public Stat sick = new();
        public FamilyMember(string id) { this.id = id; }

        /// <summary>The evening's sickness roll: the member gets sicker.</summary>
        public void updateSickness() => sick.val++;
        public bool isSick => sick.val >= 1;
        public bool isVerySick => sick.val >= 2;
    }

    public class Family : Il2CppSystem.Object
    {
        public StoryState storyState;
        public Array members;
        public Budget budget;
        public Summary daySummary;

        public Family(StoryState storyState, Array members, Budget budget, int rent, Summary daySummary) =>
            __hx_ctor_play_night_Family(this, storyState, members, budget, rent, daySummary);

        /// <summary>Haxe constructor body: the rent line, then one line per night event of the day's summary.</summary>
        public static void __hx_ctor_play_night_Family(Family self, StoryState storyState, Array members, Budget budget, int rent, Summary daySummary)
        {
            self.storyState = storyState;
            self.members = members;
            self.budget = budget;
            self.daySummary = daySummary;
            budget.addLine(LineKind.CUSTOM("RENT"), "RENT", -rent, MustPay.YES, null);
            for (int i = 0; i < daySummary.nightEventIds.length; i++)
            {
                var id = daySummary.nightEventIds.__get(i).ToString();
                budget.addLine(LineKind.CUSTOM("EVENT"), id, 0, MustPay.NO, new Op_RUNSTEPS(id, new Array(new Op_SETFACT("Game/Event/" + id, "YES"))));
            }
        }

        public void applyBudget()
        {
            for (int i = 0; i < members.length; i++) ((FamilyMember)members.__get(i)).updateSickness();
        }

        public void applyEvent(string id) => storyState.facts.setValueText("Game/Event/" + id, "DONE");

        public void applyOp(Op op)
        {
            if (op is Op_SETFACT set) storyState.facts.setValueText(set.factPath, set.value);
            if (op is Op_RUNSTEPS run)
                for (int i = 0; i < run.ops.length; i++) applyOp((Op)run.ops.__get(i));
        }
    }

    public class Budget : Il2CppSystem.Object
    {
        private readonly int _savings;
        public Array lines = new();
        public Budget(int savings) { _savings = savings; }

        public int total
        {
            get
            {
                int sum = _savings;
                for (int i = 0; i < lines.length; i++) sum += ((Line)lines.__get(i)).cost;
                return sum;
            }
        }

        public void addLine(LineKind kind, string name, int cost, MustPay mustPay, Op yesNoOp) =>
            lines.push(new Line { kind = kind, name = name, cost = cost, mustPay = mustPay, yesNoOp = yesNoOp });
    }

    public class Line : Il2CppSystem.Object
    {
        public string name;
        public int cost;
        public LineKind kind;
        public MustPay mustPay;
        public Op yesNoOp;
    }

    public class LineKind : Il2CppSystem.Object
    {
        private readonly string _name;
        private LineKind(string name) { _name = name; }
        public static LineKind CUSTOM(string name) => new(name);
        public override string ToString() => "CUSTOM(" + _name + ")";
    }

    public class MustPay : Il2CppSystem.Object
    {
        public static readonly MustPay YES = new(), NO = new();
    }

    /// <summary>Where the evening board lays its upgrade slots.</summary>
    public class FamilyVisuals : Il2CppSystem.Object
    {
        public PointData upgradesPos0, upgradesStep;

        public FamilyVisuals() => __hx_ctor_play_night_FamilyVisuals(this);

        public static void __hx_ctor_play_night_FamilyVisuals(FamilyVisuals self)
        {
            self.upgradesPos0 = new PointData(20, 40);
            self.upgradesStep = new PointData(0, 40);
        }
    }

    public class FamilyVisualsDim : Il2CppSystem.Object
    {
        public int kUpgradeWidth, kUpgradeHeight;

        public FamilyVisualsDim() => __hx_ctor_play_night_FamilyVisualsDim(this);

        public static void __hx_ctor_play_night_FamilyVisualsDim(FamilyVisualsDim self)
        {
            self.kUpgradeWidth = 100;
            self.kUpgradeHeight = 36;
        }
    }
}

namespace play.night.ent
{
    public class BudgetEnt : app.ent.Ent
    {
        public play.night.Family family;
        private readonly PointData _pos;
        public int drawn;
        public BudgetEnt(play.night.Family family, PointData pos) { this.family = family; _pos = pos; }
        public PointData worldPos() => _pos;
        public void draw(Drawer drawer) => drawn++;
    }
}

namespace play.screen
{
    public class NightScreen : Il2CppSystem.Object
    {
        public bool slept;

        public void onClickSleep(play.night.Family family)
        {
            family.applyBudget();
            slept = true;
        }
    }
}
