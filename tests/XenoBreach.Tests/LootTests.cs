/*
 * Plays the two hacks through a Play session: REWIRE on vending machines and SKIM on people. It
 * checks their payouts in dirty money, the daily limits, the practice runs and the shop. Skim and
 * Rewire read the puzzle from the screen or UI dump and answer it, optionally with slips. Two
 * tests reach private parts directly: the wiring walk through reflection, and the rarity roll
 * through Rarity.RarityOf with the clock set. As in the other tests, every Do call advances time,
 * so command order matters.
 */
using System.Text.RegularExpressions;

namespace XenoBreach.Tests;

/// <summary>REWIRE, SKIM, their practice runs and the HACKS shop, played through the stand-in game.</summary>
public class LootTests
{
    /// <summary>
    /// The file where passed practice runs are recorded, read back to seed a second game.
    /// </summary>
    private const string PracticeFile = "com.zenrobex.xenobreach.practice.txt";

    // A skim that has just opened: reads the arrows' key letters during the count, then pops every arrow of
    // W first, presses W `slips` more times (a screen after each), then pops the rest if `finish`.
    // Returns what followed, with a screen 1 s after the last key and 2.5 s in all.
    private static string Skim(Play g, int slips = 0, bool finish = true)
    {
        // Reads the letters after 1 s, while the count is still running.
        var letters = g.Do("wait 1", "screen").Split('\n').Select(l => l.Trim().ToLowerInvariant()).Where(l => l is "w" or "a" or "s" or "d").ToList();
        Assert.True(letters.Count >= 8, g.All);
        // The W arrows go first, then each slip is an extra w press with a screen, so the slips
        // land after every W arrow is gone.
        var keys = letters.Where(l => l == "w").Select(l => "press w").ToList();
        for (var i = 0; i < slips; i++) keys.AddRange(new[] { "press w", "screen" });
        if (finish) keys.AddRange(letters.Where(l => l != "w").Select(l => "press " + l));
        // The 3.4 s wait makes 4.4 s after opening, so the first key comes after the count ends.
        g.Do("wait 3.4");
        return g.Do(keys.Concat(new[] { "wait 1", "screen", "wait 1.5" }).ToArray());
    }

    // A wiring board that has just opened. Every tile's wire is drawn at -90° per clockwise turn away from
    // its solved shape, so a left click (clockwise) per 90° on screen brings it home.
    private static string Rewire(Play g)
    {
        // Each tile's "rot" in degrees becomes clockwise clicks modulo four: rot 270 needs 3
        // clicks and rot 0 needs none.
        var rots = Regex.Matches(g.Do("wait 3", "ui Wire"), @"rot (\d+)").Select(m => int.Parse(m.Groups[1].Value) / 90 % 4).ToList();
        // At least 25 tiles are expected on the board.
        Assert.True(rots.Count >= 25, g.All);
        // The 2 s wait comes before any click.
        g.Do("wait 2");
        // Face buttons are numbered from 1, so tile index i is clicked as Face i+1, r times.
        var clicks = rots.SelectMany((r, i) => Enumerable.Repeat($"click Face {i + 1}", r));
        return g.Do(clicks.Append("wait 3.5").ToArray());
    }

    [Fact]
    public void RewirePaysDirtyAndDrainsTheMachineButNotInYourOwnVenue()
    {
        using var g = new Play();
        // With no practice file, buying REWIRE starts its practice right away.
        Assert.Contains("vend practice started", g.Do("buy vend"));
        Assert.Contains("[practice] vend passed", Rewire(g));

        // Unlike vend1, vend2 is a machine that doesn't belong to your venue.
        g.Do("goto vend2", "hold rmb", "wait 1");
        Assert.Contains("wiring open on VEND-", g.Do("press lmb"));
        var won = Rewire(g);
        var paid = Regex.Match(won, @"\[loot\] VEND-\d+: \+\$(\d+) dirty");
        Assert.True(paid.Success, won);
        Assert.Contains($"+${paid.Groups[1].Value} dirty (vending)", won);

        // A second try on the same machine that day only shows the drained notice.
        var again = g.Do("wait 1", "screen", "press lmb", "wait 1");
        Assert.Contains("DRAINED  ·  BACK TOMORROW", again);
        Assert.DoesNotContain("wiring open", again);

        var own = g.Do("goto vend1", "wait 1", "screen", "press lmb", "wait 1");
        Assert.Contains("YOUR VENUE'S MACHINE  ·  CAN'T HACK IT", own);
        Assert.DoesNotContain("wiring open", own);

        // On day 2 at noon the drain has lifted and the machine opens again.
        Assert.Contains("wiring open on VEND-", g.Do("clock 2 12:00", "goto vend2", "wait 1", "press lmb"));
    }

    [Fact]
    public void WiringGivesUpAWalkThatHasSealedTheExitAway()
    {
        // A 7x7 board whose walk has already boxed the exit cell in: no route is left to it.
        const System.Reflection.BindingFlags Own = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
        // Private statics set a 7-wide board with the exit on row 3.
        typeof(WireScreen).GetField("_n", Own).SetValue(null, 7);
        typeof(WireScreen).GetField("_endRow", Own).SetValue(null, 3);
        var seen = new bool[7, 7];
        // The three marked cells box in (6, 3) on its board-side neighbours (5, 3), (6, 2) and (6,
        // 4), and (7, 3) is off the board.
        seen[6, 2] = seen[5, 3] = seen[6, 4] = true;
        // Runs the walk from (0, 3) on another thread; it must return false within 10 s rather
        // than keep searching.
        var walk = Task.Run(() => typeof(WireScreen).GetMethod("Walk", Own).Invoke(null, new object[] { 0, 3, new List<(int, int)>(), seen, 0 }));
        Assert.True(walk.Wait(TimeSpan.FromSeconds(10)) && !(bool)walk.Result);
    }

    [Fact]
    public void SkimPaysDirtyUpToTheDailyCapAndASpareKeyLoses()
    {
        // A cap of $10 means the first win reaches the limit for the day.
        using var g = new Play("[People Hack]\nDailyCap = 10\n");
        Assert.Contains("ppl practice started", g.Do("buy ppl"));
        Assert.Contains("[practice] ppl passed", Skim(g));

        g.Do("goto student", "hold rmb", "wait 1");
        Assert.Contains("skim on MIA NOVAK", g.Do("press lmb"));
        var won = Skim(g);
        Assert.Matches(@"\[loot\] ID-\d+: \+\$10 dirty", won);
        Assert.Contains("+$10 dirty (MIA NOVAK)", won);

        // A second person the same day is refused at the limit without opening a skim.
        var capped = g.Do("goto rich", "wait 1", "screen", "press lmb", "wait 1");
        Assert.Contains("DAILY LIMIT", capped);
        Assert.DoesNotContain("skim on", capped);

        // Moving to day 2 at noon lifts the limit.
        g.Do("clock 2 12:00", "goto rich", "wait 1");
        Assert.Contains("skim on VICTOR HALE", g.Do("press lmb"));
        // One slip with no finish loses: the target catches you, and nothing is paid.
        var lost = Skim(g, 1, false);
        Assert.Contains("caught (VICTOR HALE caught you skimming their phone.)", lost);
        Assert.DoesNotContain("dirty (VICTOR HALE)", lost);
    }

    [Fact]
    public void LostPracticeRetriesAfterThreeSecondsEscSkipsAndAPassIsRemembered()
    {
        using var g = new Play();
        Assert.Contains("ppl practice started", g.Do("buy ppl"));
        var lost = Skim(g, 1, false);
        Assert.DoesNotContain("passed", lost);
        // Within 2 s of Skim's return the practice hasn't restarted; it restarts in the next
        // second.
        Assert.DoesNotContain("practice started", g.Do("wait 2"));
        Assert.Contains("ppl practice started", g.Do("wait 1"));

        Skim(g, 1, false);
        // Esc during the practice skips it, and no retry follows.
        var skipped = g.Do("press esc", "wait 1", "screen", "wait 3");
        Assert.Contains("PRACTICE SKIPPED", skipped);
        Assert.DoesNotContain("practice started", skipped);

        g.Do("goto student", "hold rmb", "wait 1");
        // A skipped practice isn't a pass, so a real skim still queues it.
        Assert.Contains("ppl practice started", g.Do("press lmb"));
        Assert.Contains("[practice] ppl passed", Skim(g));
        var file = File.ReadAllText(Path.Combine(g.Config, PracticeFile));

        // A new game seeded with the practice file counts the pass, so the real skim opens
        // directly.
        using var next = new Play(null, (PracticeFile, file));
        Assert.DoesNotContain("practice started", next.Do("buy ppl", "wait 1", "goto student", "hold rmb", "wait 1"));
        Assert.Contains("skim on MIA NOVAK", next.Do("press lmb"));
    }

    [Fact]
    public void BuyingTakesThePriceUnlocksAndQueuesPracticeUntilThePhoneCloses()
    {
        using var g = new Play();
        // While the phone is open the practice waits; it starts once the phone closes.
        var bought = g.Do("phone open", "buy ppl", "money", "hacks", "wait 1");
        Assert.Contains("OK|SKIM bought for $600", bought);
        // The $600 price comes off the balance, leaving $400.
        Assert.Contains("money $400.00", bought);
        Assert.Matches(@"ppl +SKIM +\$600 +OWNED", bought);
        Assert.DoesNotContain("practice started", bought);
        Assert.Contains("ppl practice started", g.Do("phone close", "wait 1"));

        // A $900 item is refused against $400; money is unchanged, and the row stays unowned.
        var refused = g.Do("buy scan3", "money", "hacks");
        Assert.Contains("NO|GHOST SIGNAL is $900. You have $400.", refused);
        Assert.Contains("money $400.00", refused);
        Assert.Matches(@"scan3 +GHOST SIGNAL +\$900 +- ", refused);
    }

    [Fact]
    public void ShopRefusesUnknownAndOwnedItemsAndDollarUpgradesPriceEachAtOne()
    {
        using var g = new Play("[Debug]\nDollarUpgrades = true\n");
        var bought = g.Do("hacks", "buy scan1", "money", "wait 1");
        // Every one of the 20 shop rows is priced at $1.
        Assert.Equal(20, Regex.Matches(bought, @" \$1  (OWNED|-) ").Count);
        Assert.Contains("OK|LONG-RANGE ANTENNA bought for $1.", bought);
        Assert.Contains("money $999.00", bought);
        // The antenna starts no practice.
        Assert.DoesNotContain("PRACTICE FIRST", bought);

        var refused = g.Do("buy scan1", "buy nope", "money");
        Assert.Contains("NO|You already have LONG-RANGE ANTENNA.", refused);
        Assert.Contains("NO|There's no 'nope' in the shop.", refused);
        Assert.Contains("money $999.00", refused);
    }

    /// <summary>
    /// Pulls each "(x, y) wxh" rectangle from a UI dump, so lock overlays can be matched to faces
    /// by equal rectangles.
    /// </summary>
    private static List<string> Boxes(string ui) => Regex.Matches(ui, @"#\d+ (\(\d+, \d+\) \d+x\d+)").Select(m => m.Groups[1].Value).ToList();

    [Fact]
    public void UpgradesForgiveOneSlipPerSkimAddTimeAndLockTwoSolvedTiles()
    {
        using var g = new Play("[Debug]\nUnlockAllUpgrades = true\n");
        g.Do("goto student", "hold rmb", "wait 1");
        Assert.Contains("ppl practice started", g.Do("press lmb"));
        // Two slips: the first is forgiven as ERROR CORRECTED, and the second finds no arrow and
        // loses.
        var twice = Skim(g, 2, false);
        Assert.Contains("ERROR CORRECTED", twice);
        Assert.Contains("NO ARROW LEFT FOR THAT KEY", twice);
        // ppl1: the common clock is 3.5 s + 1 s, and a second more.
        Assert.True(float.Parse(Regex.Match(twice, @"(\d+\.\d\d)s").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > 4.6f, twice);
        // The lost practice restarts within 3.5 s.
        Assert.Contains("ppl practice started", g.Do("wait 3.5"));
        // One slip is forgiven, and the practice still passes.
        var once = Skim(g, 1);
        Assert.Contains("ERROR CORRECTED", once);
        Assert.Contains("[practice] ppl passed", once);

        g.Do("goto vend2", "wait 1");
        Assert.Contains("vend practice started", g.Do("press lmb"));
        Assert.Contains("38.0s", g.Do("wait 3", "screen"));
        var faces = Boxes(g.Do("ui Face"));
        // Each lock's index among the faces, or -1 when no face has the same rectangle; exactly
        // two must match.
        var locked = Boxes(g.Do("ui Lock")).Select(b => faces.IndexOf(b)).ToList();
        Assert.Equal(2, locked.Count(i => i >= 0));
        g.Do("wait 2");
        // Clicking the locked tiles doesn't turn them, so their rot stays 0.
        var rots = Regex.Matches(g.Do(locked.Select(i => $"click Face {i + 1}").Append("ui Wire").ToArray()), @"rot (\d+)").Select(m => m.Groups[1].Value).ToList();
        Assert.All(locked, i => Assert.Equal("0", rots[i]));
    }

    [Fact]
    public void RarityFollowsTheOddsAndHoldsForADayOrACamerasNight()
    {
        // Sets the clock, then rolls the tier for 4000 distinct ids of one kind.
        int[] Tiers(Kind k, int day, int hour)
        {
            Nivalis.TimeOfDayManager.Set(day, hour, 0);
            return Enumerable.Range(0, 4000).Select(i => Rarity.RarityOf(new Target { Kind = k, Id = "id" + i })).ToArray();
        }
        foreach (var (kind, odds) in new[] { (Kind.Vending, new[] { 55, 28, 13, 4 }), (Kind.Person, new[] { 60, 25, 11, 4 }), (Kind.Camera, new[] { 55, 28, 13, 4 }) })
        {
            var tiers = Tiers(kind, 3, 23);
            // Dividing a count by 40 gives the percentage of 4000; 2200 rolls gives 55.0, which
            // must fall within 2.5 points of the odds.
            for (var r = 0; r < 4; r++) Assert.InRange(tiers.Count(x => x == r) / 40.0, odds[r] - 2.5, odds[r] + 2.5);
            // Loot rolls again on the new day; a camera keeps its roll until noon.
            Assert.Equal(kind == Kind.Camera, tiers.SequenceEqual(Tiers(kind, 4, 6)));
            // The roll holds at 11:00, on day 3 for loot and on day 4 for a camera, which is still
            // before noon.
            Assert.Equal(tiers, Tiers(kind, kind == Kind.Camera ? 4 : 3, 11));
        }
    }
}
