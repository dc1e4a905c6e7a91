/*
 * Tests the shepherd console command from input to effect: a host with the Breeding Commands cheat
 * on, a tame boar two metres ahead of the player, and console lines typed through Terminal. Each
 * command prints "Command sent." at once and its result only after a few frames, so Type clears
 * the output, runs the line, steps five 0.1 s frames and returns what was printed. While a command
 * has no reply yet, a second one is turned away. The command exists only while the plug-in is
 * running.
 */
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Shepherd.Tests.Runtime;

/// <summary>Issue 16: the "shepherd breed" and "shepherd stars" console commands.</summary>
public class CommandTests
{
    private const string Sent = "Command sent.", Done = "Done.";

    /// <summary>A started host with the Breeding Commands cheat on and a tame boar two metres in front of the player.</summary>
    private static Host Cheating(out Character boar, bool cheats = true, string prefab = "Boar")
    {
        // The host is returned undisposed; each test owns it through using.
        var host = new Host();
        Terminal.Output.Lines.Clear();
        CyribexMischief.WorldAllowsCheats = cheats;
        host.Setting<bool>("12 - Cheats", "Breeding Commands").Value = true;
        boar = host.Spawn(prefab, new Vector3(0f, 0f, 2f)).GetComponent<Character>();
        boar.GetComponent<Tameable>().Tame();
        return host;
    }

    /// <summary>Types the line at the console and lets the reply arrive; what the console printed.</summary>
    private static string[] Type(string line)
    {
        Terminal.Output.Lines.Clear();
        Assert.True(Terminal.TryRunCommand(line));
        // Five frames of 0.1 s give the sent command time to get its reply before the output is
        // read.
        FrameLoop.Step(5, 0.1f);
        return Terminal.Output.Lines.ToArray();
    }

    [Fact]
    public void BreedMakesTheAimedTameGiveBirth()
    {
        using Host host = Cheating(out Character boar);
        host.Setting<float>("6 - Breeding", "Twins At 100").Value = 0f;
        Assert.Equal(new[] { Sent, Done }, Type("shepherd breed"));
        Procreation procreation = boar.GetComponent<Procreation>();
        // breed makes the target pregnant and due at once, so the birth comes at the next check
        // within 10 s.
        Assert.True(procreation.IsPregnant() && procreation.IsDue());
        Host.Run(10f);
        Assert.False(procreation.IsPregnant());
        Assert.NotNull(Character.GetAllCharacters().Find(c => Utils.GetPrefabName(c.gameObject) == "Boar_piggy"));
    }

    [Fact]
    public void StarsSetsTheLevel()
    {
        using Host host = Cheating(out Character boar);
        Assert.Equal(new[] { Sent, Done }, Type("shepherd stars 2"));
        // The count is stars, one less than the level, so "stars 2" sets level 3.
        Assert.Equal(3, boar.GetLevel());
    }

    [Theory]
    [InlineData("shepherd stars 3")]
    [InlineData("shepherd stars -1")]
    [InlineData("shepherd stars two")]
    [InlineData("shepherd calve")]
    [InlineData("shepherd")]
    public void OtherInputPrintsHelp(string line)
    {
        using Host host = Cheating(out Character boar);
        // Three stars, a negative count, a non-number, an unknown subcommand and a bare command
        // all print the usage line and leave the level at 1.
        Assert.Equal(new[] { "Usage: shepherd breed | shepherd stars <n>" }, Type(line));
        Assert.Equal(1, boar.GetLevel());
    }

    [Fact]
    public void OffWithoutCheats()
    {
        using Host host = Cheating(out Character boar, cheats: false);
        Assert.Equal(new[] { "Breeding commands are off." }, Type("shepherd stars 2"));
        Assert.Equal(1, boar.GetLevel());
    }

    [Fact]
    public void NoTargetBehindThePlayer()
    {
        using Host host = Cheating(out Character boar);
        // Moved behind the player, the boar is no longer in front of the player, so no target is
        // found.
        boar.transform.position = new Vector3(0f, 0f, -2f);
        Assert.Equal(new[] { "Look at a tamed animal first." }, Type("shepherd stars 2"));
        Assert.Equal(1, boar.GetLevel());
    }

    [Fact]
    public void BusyUntilTheReplyArrives()
    {
        using Host host = Cheating(out Character boar);
        Assert.True(Terminal.TryRunCommand("shepherd stars 1"));
        Assert.True(Terminal.TryRunCommand("shepherd stars 2"));
        FrameLoop.Step(5, 0.1f);
        // The second line arrives while the first still has no reply, so it is dropped; the level
        // ends at 2, which is one star from the first command.
        Assert.Equal(new[] { Sent, "Still sending the last command.", Done }, Terminal.Output.Lines);
        Assert.Equal(2, boar.GetLevel());
    }

    [Fact]
    public void RefusedWhenTheTameCannotBreed()
    {
        using Host host = Cheating(out Character piggy, prefab: "Boar_piggy");
        // A piggy cannot breed, so the command is sent but the reply is a refusal.
        Assert.Equal(new[] { Sent, "The command was refused." }, Type("shepherd breed"));
    }

    [Fact]
    public void CommandLeavesTheConsoleAtShutdown()
    {
        using (Cheating(out _))
            Assert.True(Terminal.commands.ContainsKey("shepherd"));
        // Disposing the host shuts the plug-in down, and that removes the console command.
        Assert.False(Terminal.commands.ContainsKey("shepherd"));
    }
}
