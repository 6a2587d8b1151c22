using System.Collections.Generic;
using System.Diagnostics;
using RavenDesktop;
using Xunit;

public class PolicyTests {
    /// <summary>
    /// "key" is added only when given, so leaving it out tests a missing field rather than a null
    /// one.
    /// </summary>
    private static Dictionary<string, object> Command(string action, object x, object y, object amount, object key = null) {
        var p = new Dictionary<string, object> { { "action", action }, { "x", x }, { "y", y }, { "amount", amount } };
        if (key != null) p["key"] = key;
        return p;
    }
    [Fact]
    public void ValidAcceptsTheAllowlistAndBoundsOnly() {
        // Coordinates run from 0 to 1 inclusive and may be int, decimal or double. Amount is a
        // whole number from -10 to 10.
        Assert.True(Policy.Valid(Command("click", 0, 1, 0)));
        Assert.True(Policy.Valid(Command("scroll", 0.25m, 0.75m, -10)));
        Assert.True(Policy.Valid(Command("key", 0.5, 0.5, 10, "PGDN")));
        Assert.True(Policy.Valid(Command("key", 0.5, 0.5, 0, "7")));
        Assert.False(Policy.Valid(Command("drag", 0.5, 0.5, 0)));
        // Keys come from a fixed list: "PGDN" and "7" pass, while lowercase "w" and "F4" fail.
        Assert.False(Policy.Valid(Command("key", 0.5, 0.5, 0, "w")));
        Assert.False(Policy.Valid(Command("key", 0.5, 0.5, 0, "F4")));
        Assert.False(Policy.Valid(Command("key", 0.5, 0.5, 0)));
        Assert.False(Policy.Valid(Command("move", -0.01, 0.5, 0)));
        Assert.False(Policy.Valid(Command("move", 0.5, 1.01m, 0)));
        Assert.False(Policy.Valid(Command("scroll", 0.5, 0.5, 11)));
        Assert.False(Policy.Valid(Command("scroll", 0.5, 0.5, 1.5m)));
    }
    [Fact]
    public void ValidRefusesMissingFieldsAndOtherTypes() {
        // Numbers given as strings, a null coordinate, a non-string key or action, and a missing
        // amount all fail.
        Assert.False(Policy.Valid(Command("move", "0.5", 0.5, 0)));
        Assert.False(Policy.Valid(Command("move", 0.5, null, 0)));
        Assert.False(Policy.Valid(Command("key", 0.5, 0.5, 0, 5)));
        Assert.False(Policy.Valid(new Dictionary<string, object> { { "action", "move" }, { "x", 0.5 }, { "y", 0.5 } }));
        Assert.False(Policy.Valid(new Dictionary<string, object> { { "action", 1 }, { "x", 0.5 }, { "y", 0.5 }, { "amount", 0 } }));
    }
    [Fact]
    public void TimeRulesHoldAtTheirEdges() {
        long now = Stopwatch.GetTimestamp(), second = Stopwatch.Frequency;
        Assert.True(Policy.Fresh(now, now));
        // Fresh holds only for stamps under two seconds old. One tick short passes, exactly two
        // seconds fails, and a stamp ahead of now fails.
        Assert.True(Policy.Fresh(now, now - 2 * second + 1));
        Assert.False(Policy.Fresh(now, now - 2 * second));
        Assert.False(Policy.Fresh(now, now + 1));
        // Refreshable allows up to 61 seconds in the same way, and needs both strings present and
        // non-empty.
        Assert.True(Policy.Refreshable(now, now - 61 * second + 1, "t", "t"));
        Assert.False(Policy.Refreshable(now, now - 61 * second, "t", "t"));
        Assert.False(Policy.Refreshable(now, now + 1, "t", "t"));
        Assert.False(Policy.Refreshable(now, now, null, null));
        Assert.False(Policy.Refreshable(now, now, "t", ""));
    }
    [Fact]
    public void TextValidTakesOneTo80CharactersOnOneLine() {
        // Text is 1 to 80 characters, and a carriage return is refused.
        Assert.True(Policy.TextValid("a"));
        Assert.True(Policy.TextValid(new string('a', 80)));
        Assert.False(Policy.TextValid(""));
        Assert.False(Policy.TextValid(null));
        Assert.False(Policy.TextValid("a\rb"));
    }
}
