/*
 * Drives a Play session with text commands and checks the text it returns, for what follows a lost
 * skim: the access key burns, part of the dirty stash is seized, and a case file opens where a
 * venue is picked for a raid. The raid closes that venue from the next wake-up until sleep.
 * Washing turns the stash into clean money, and each save's record holds and restores this state.
 * Hacker and Loaded build the starting games, Hack and Skim play a skim, and Num, Cents and Record
 * read numbers and records back. Each Do call advances game time, so the order of the commands in
 * a test is part of what it checks.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace XenoBreach.Tests;

/// <summary>Getting caught, the raid, the new key, the wash and the saves' records, played through the stand-in game.</summary>
public class CrimeTests
{
    /// <summary>
    /// A wash rate of zero keeps the stash still between hacks, so the seizure is taken from the
    /// whole take.
    /// </summary>
    private const string NoWash = "[Breach]\nWashCentsPerSecond = 0\n";

    // A game with SKIM's practice run passed before, SKIM bought for $1 and the scanner held.
    private static Play Hacker(string config = "")
    {
        // The practice file's "ppl" line counts the practice as passed, so buying SKIM opens no
        // practice run.
        var g = new Play("[Debug]\nDollarUpgrades = true\n" + config, ("com.zenrobex.xenobreach.practice.txt", "ppl\n"));
        Assert.Contains("OK|SKIM bought for $1", g.Do("buy ppl", "hold rmb", "wait 1"));
        return g;
    }

    // A skim that has just opened: waits out its count, then pops every arrow, or presses one key once more
    // than it has arrows; returns what followed.
    private static string Skim(Play g, bool win)
    {
        // The 4.4 s wait outlasts the opening count; the screen lines that are a bare W, A, S or D
        // are the arrows' letters.
        var letters = g.Do("wait 4.4", "screen").Split('\n').Select(l => l.Trim()).Where(l => l is "W" or "A" or "S" or "D").ToList();
        // At least 8 arrows are expected, and the whole log is the failure message.
        Assert.True(letters.Count >= 8, g.All);
        // For a loss the first letter is repeated once more than it occurs; with three W arrows
        // that is four w presses, and the fourth finds no arrow.
        var keys = win ? letters : Enumerable.Repeat(letters[0], letters.Count(l => l == letters[0]) + 1);
        // The closing 2 s wait lets the result and its log lines play out before the output is
        // returned.
        return g.Do(keys.Select(k => "press " + k.ToLowerInvariant()).Append("wait 2").ToArray());
    }

    // A real skim on a person; a loss leaves the case file open long enough to take a pick.
    private static string Hack(Play g, string who, bool win)
    {
        // The short wait lets the move settle before the click, and the check proves a skim opened
        // rather than being refused.
        Assert.Contains("skim on", g.Do("goto " + who, "wait 0.3", "press lmb"));
        // After a loss, the extra half second keeps the case file on screen for the caller's pick.
        return Skim(g, win) + (win ? "" : g.Do("wait 0.5"));
    }

    /// <summary>
    /// Returns the first capture group as an invariant integer; a failed match fails the test with
    /// the whole text shown.
    /// </summary>
    private static int Num(string text, string pattern)
    {
        var m = Regex.Match(text, pattern);
        Assert.True(m.Success, text);
        return int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads the money command's dollar figure with invariant parsing and scales it to cents;
    /// "money $400.00" gives 40000.
    /// </summary>
    private static int Cents(Play g) => (int)Math.Round(decimal.Parse(Regex.Match(g.Do("money"), @"money \$([\d,.]+)").Groups[1].Value, CultureInfo.InvariantCulture) * 100);

    /// <summary>
    /// Finds the save's line by its "name|" prefix and keeps everything from that bar onward, so
    /// "a|x|y" gives "|x|y".
    /// </summary>
    private static string Record(Play g, string save) =>
        File.ReadAllLines(Path.Combine(g.Config, "com.zenrobex.xenobreach.saves.txt")).Single(l => l.StartsWith(save + "|"))[save.Length..];

    // A game loaded from save "r", whose plug-in record is written beforehand: the fields after the name.
    private static Play Loaded(string record, string config, out int money)
    {
        // The record for "r" is on disk before startup, while r.sav is a copy of a real save, so
        // "load r" finds a save file with the record attached.
        var g = new Play(config, ("com.zenrobex.xenobreach.saves.txt", "r|" + record + "\n"));
        money = Cents(g);
        g.Do("save x");
        File.Copy(Path.Combine(g.Dir, "saves", "x.sav"), Path.Combine(g.Dir, "saves", "r.sav"));
        Assert.Contains("[saves] loaded 'r'", g.Do("load r", "wait 3"));
        return g;
    }

    [Fact]
    public void LosingARealHackBurnsTheKeySeizesAQuarterAndThePickedVenueIsFlagged()
    {
        using var g = Hacker(NoWash);
        // The wash line reports whole dollars, so the stash in cents is that figure times 100.
        var stash = Num(Hack(g, "student", true), @"\[wash\] \+\$(\d+) dirty") * 100;
        var lost = Hack(g, "rich", false);
        Assert.Contains("[key] burned, new key $150", lost);
        // Integer division takes a quarter rounded down: a stash of 1000c loses 250c and keeps
        // 750c.
        Assert.Contains($"[wash] seized {stash / 4}c, stash {stash - stash / 4}c", lost);
        Assert.Contains("BUSTED", g.Do("screen"));

        // Pressing 2 picks the second venue in the case file, and the pick also closes the BUSTED
        // screen.
        var picked = g.Do("press 2", "venues", "screen");
        Assert.Contains("Pulse Club will be raided from your next wake-up", picked);
        Assert.Contains("Pulse Club [club]: OPEN  ·  RAID TOMORROW  ·  STARTS WHEN YOU WAKE UP  ·  Closed and no revenue all day", picked);
        Assert.DoesNotContain("Neon Bar [bar]: OPEN  ·  RAID", picked);
        Assert.DoesNotContain("BUSTED", picked);
    }

    [Fact]
    public void CaseFileTakesThePadAndAClickAndEachFlaggedVenueDoublesTheKey()
    {
        using var g = Hacker();
        Hack(g, "student", false);
        // Two steps down and the south button make the same pick with a gamepad.
        Assert.Contains("Pulse Club will be raided", g.Do("press dpad-down", "press dpad-down", "press south"));
        Assert.Contains("OK|New access key", g.Do("buy key"));
        // The key cost doubles for each flagged venue, so one flag turns $150 into $300.
        Assert.Contains("new key $300 (1 venue(s) already flagged)", Hack(g, "rich", false));
        // A mouse click on the option picks the other venue.
        Assert.Contains("Neon Bar will be raided", g.Do("click Opt"));
    }

    [Fact]
    public void RaidShutsTheVenueFromWakingUntilSleep()
    {
        using var g = Hacker();
        Hack(g, "student", false);
        g.Do("press 1");
        // The bar's world line is kept so the state the raid restores can be compared with it.
        var before = g.Do("world").Split('\n').Single(l => l.StartsWith("bar:"));

        // Sleeping through to the wake-up is what starts the flagged raid.
        var woke = g.Do("sleep", "world", "phone");
        Assert.Contains("[investigation] raid started: Neon Bar", woke);
        Assert.Contains("[investigation] taped 1 door(s)", woke);
        Assert.Matches(@"bar: venue ""Neon Bar"", yours, closed, crime, restore \d+, takings today \$0\.00, door locked, closed scene", woke);
        Assert.Contains("BANNER UNDER INVESTIGATION: Neon Bar  ·  ", woke);

        var money = Cents(g);
        // Selling during the raid freezes the sale instead of paying it, so money stays the same.
        var sold = g.Do("sell bar 40", "wait 1.5");
        Assert.Contains("froze 4000 from bar", sold);
        Assert.Equal(money, Cents(g));
        // At day 2 09:05 the raid shows about two hours in, and midnight is 24:00 − 9:05 = 14h 55m
        // away.
        Assert.Matches(@"Neon Bar \[bar\]: CLOSED  ·  UNDER INVESTIGATION  ·  2h 0\dm IN  ·  No revenue  ·  ends when you sleep  ·  midnight in 14h 55m",
            g.Do("clock 2 09:05", "venues"));

        var slept = g.Do("sleep", "world");
        Assert.Contains("[investigation] raid over: Neon Bar", slept);
        // Everything in the line before ", takings" must match the pre-raid line, and only the
        // door changes.
        Assert.Contains(before[..before.IndexOf(", takings", StringComparison.Ordinal)], slept);
        Assert.Contains("door shut", slept.Split('\n').Single(l => l.StartsWith("bar:")));
    }

    [Fact]
    public void BurnedKeyQuotesOnTheFirstPressAndSellsOnASecondWithinThreeSeconds()
    {
        using var g = Hacker();
        Hack(g, "student", false);
        g.Do("press 1");
        var money = Cents(g);

        // The first press only quotes the price.
        Assert.Contains("NEW KEY $150  ·  PRESS [LMB] AGAIN TO PAY", g.Do("press lmb", "screen"));
        // After 3.2 s the quote has lapsed, so this press quotes again instead of buying.
        Assert.DoesNotContain("new key bought", g.Do("wait 3.2", "press lmb"));
        Assert.Equal(money, Cents(g));
        // A press within three seconds of the quote buys, taking 15000 cents ($150).
        Assert.Contains("[key] new key bought for $150", g.Do("press lmb"));
        Assert.Equal(money - 15000, Cents(g));
        // With the new key, a skim on a person opens again.
        Assert.Contains("skim on", g.Do("goto rich", "wait 0.3", "press lmb"));
    }

    [Fact]
    public void OpenVenuesWashTheStashIntoCleanMoneyLessTheCutButNotOneUnderRaid()
    {
        // The record puts 25000 cents in the stash and holds the bar under a raid, so only the
        // club washes, at 5000c a second.
        using var g = Loaded("-1|-1|-1|-1||bar:1:Neon Bar:-1||0|25000|1|0", "[Breach]\nWashCentsPerSecond = 5000\n", out var money);
        Assert.Contains("+$85 CLEAN  ·  WASHED THROUGH YOUR VENUES", g.Do("open bar", "wait 2.2", "screen"));
        var after = g.Do("wait 4", "venues", "hacks");
        Assert.Contains("Pulse Club [club]: OPEN  ·  WASHED $250 TODAY", after);
        Assert.Contains("STASH $0 DIRTY", after);
        // $250 washes as $100, $100 and $50 at a 15% cut: 85 + 85 + 42.50 = $212.50, which is the
        // 21250 cents checked next.
        Assert.Equal(2, Regex.Matches(after, @"washed \$100 -> \$85 clean").Count);
        Assert.Equal(money + 21250, Cents(g));
    }

    [Fact]
    public void CleanKeysHalveTheKeyAndTheSeizureAndBetterCleanersKeepLess()
    {
        using var g = Hacker("[Breach]\nWashCentsPerSecond = 5000\n");
        // Closing both venues stops washing during the hacks, so the whole take is still dirty
        // when the skim is lost.
        g.Do("buy cap1", "buy cap2", "close bar", "close club");
        var money = Cents(g);
        var dirty = Num(Hack(g, "rich", true), @"\[wash\] \+\$(\d+) dirty") * 100;
        var lost = Hack(g, "student", false);
        // With no venues flagged the clean keys halve the $150 key to $75.
        Assert.Contains("new key $75 (0 venue(s) already flagged)", lost);
        // The seizure falls from a quarter to a tenth, rounded down.
        Assert.Contains($"[wash] seized {dirty / 10}c", lost);

        // With the club open, 13 s at 5000c a second washes the whole remaining stash.
        Assert.Contains("STASH $0 DIRTY", g.Do("press 1", "open club", "wait 13", "hacks"));
        // The better cleaners keep 92%, so 20000c dirty loses 2000c and gives 18000 × 0.92 =
        // 16560c clean, within a cent.
        Assert.InRange(Cents(g) - money - (dirty - dirty / 10) * 0.92, -1, 1);
    }

    [Fact]
    public void EachSaveKeepsItsStateAndLoadingPutsItBack()
    {
        using var g = Hacker(NoWash);
        // Save "a" is taken before any hack, so it holds the starting state.
        g.Do("save a");
        var take = Num(Hack(g, "student", true), @"\[wash\] \+\$(\d+) dirty");
        Hack(g, "rich", false);
        g.Do("press 1", "save b");
        var a = Record(g, "a");
        var b = Record(g, "b");
        Assert.EndsWith("||ppl|0|0|1|0", a);
        // Save "b" holds the flagged bar, the $150 key cost, the stash left after the quarter
        // seizure (take × 75 cents) and the take in dollars.
        Assert.EndsWith($"|bar:0:Neon Bar:-1|ppl|150|{take * 75}|1|{take}", b);

        // Loading and saving again must reproduce the record exactly, both for a named save and
        // for the autosave.
        g.Do("load a", "wait 3", "save a2");
        Assert.Equal(a, Record(g, "a2"));
        g.Do("load b", "wait 3", "autosave");
        Assert.Equal(b, Record(g, "AUTOSAVE"));
        // A new game empties every field and resets the stash and key cost to 0.
        g.Do("newgame", "wait 3", "save n");
        Assert.EndsWith("||||0|0|-1|0", Record(g, "n"));
        // Loading the autosave brings the flagged raid back.
        Assert.Contains("Neon Bar [bar]: OPEN  ·  RAID TOMORROW", g.Do("load AUTOSAVE", "wait 3", "venues"));
    }

    [Fact]
    public void AnOldShortRecordStillLoadsItsCaseOriginalAndUpgrades()
    {
        // A short record with only seven fields must still load; the fields it lacks take the
        // values a new game uses.
        using var g = Loaded("-1|-1|-1|-1|bar=7|bar:1:Neon Bar:-1|ppl", null, out _);
        var loaded = g.Do("hacks", "venues");
        Assert.Matches(@"ppl +SKIM +\$600 +OWNED", loaded);
        Assert.Contains("Neon Bar [bar]: CLOSED  ·  UNDER INVESTIGATION", loaded);
        // When the raid ends after sleep, the stored restore value 7 is put back into the bar's
        // world line.
        Assert.Contains("restore 7,", g.Do("sleep", "world"));
    }
}
