/*
 * Round-trips egg records through EggCodec and take and meal messages through TakeCodec, and
 * checks that each decoder refuses malformed text while each encoder throws on values it cannot
 * carry.
 */
using System;
using System.Linq;
using Xunit;
using ZalraRia.Shepherd.Breeding;
using ZalraRia.Shepherd.Take;

namespace ZalraRia.Shepherd.Tests.Core;

public class CodecTests
{
    [Fact]
    public void EggRoundTripsEscapedFieldsAndDropsTraitsBeforeNames()
    {
        // Semicolons and backslashes inside fields must survive escaping.
        var egg = new EggRecord("m;1", "s\\2", "Mo;ther", "", 3, 12, "Breeder", "traits;x");
        Assert.True(EggCodec.TryDecode(EggCodec.Encode(egg), out EggRecord back));
        Assert.Equal(("m;1", "s\\2", "Mo;ther", "", 3, 12, "Breeder", "traits;x"),
            (back.MotherToken, back.SireToken, back.MotherName, back.SireName, back.Generation, back.BornDay,
                back.Breeder, back.Traits));

        // When the fields run long the traits are dropped while the 400-character mother name
        // stays whole; an 1100-character token cannot be encoded at all.
        var heavy = new EggRecord("m", "s", new string('n', 400), "n", 0, 0, new string('b', 400), new string('t', 600));
        Assert.True(EggCodec.TryDecode(EggCodec.Encode(heavy), out EggRecord trimmed));
        Assert.Equal("", trimmed.Traits);
        Assert.Equal(400, trimmed.MotherName.Length);

        var huge = new EggRecord(new string('m', 1100), "s", "", "", 0, 0, "", "");
        Assert.Throws<ArgumentException>(() => EggCodec.Encode(huge));
    }

    /// <summary>
    /// Refused in turn: empty text, version v2, one field short, a negative generation, a dangling
    /// backslash and an unknown escape; on failure the record is null.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("v2;m;s;a;b;1;2;c;t")]
    [InlineData("v1;m;s;a;b;1;2;c")]
    [InlineData("v1;m;s;a;b;-1;2;c;t")]
    [InlineData("v1;m;s;a;b;1;2;c;t\\")]
    [InlineData("v1;m;s;a;b;1;2;c;t\\x")]
    public void EggRefusesBadInput(string text)
    {
        Assert.False(EggCodec.TryDecode(text, out EggRecord egg));
        Assert.Null(egg);
    }

    [Fact]
    public void TakeAndMealRoundTripAndRefuseBadInput()
    {
        var take = new TakeRequest(new TakeRequestId(-5, 7), "Raspberry", new NetObjectId(9, 3));
        string wire = TakeCodec.Encode(take);
        // Each id is written as its two numbers joined by a colon, and a negative first part is
        // allowed.
        Assert.Equal("v1|take|-5:7|9:3|Raspberry", wire);
        Assert.True(TakeCodec.TryDecodeTake(wire, out TakeRequest back));
        Assert.Equal((take.Id, take.Animal, take.ItemName), (back.Id, back.Animal, back.ItemName));

        Assert.True(TakeCodec.TryDecodeMeal(TakeCodec.Encode(new MealMessage(take.Id, "Carrot")), out MealMessage meal));
        Assert.Equal((take.Id, "Carrot"), (meal.Id, meal.ItemName));

        // Refused: a meal tag read as a take, a three-part id, a negative second id part and a
        // 129-character item name; a '|' in a name throws.
        Assert.False(TakeCodec.TryDecodeTake("v1|meal|-5:7|9:3|Raspberry", out _));
        Assert.False(TakeCodec.TryDecodeTake("v1|take|5:7:1|9:3|Raspberry", out _));
        Assert.False(TakeCodec.TryDecodeTake("v1|take|5:-7|9:3|Raspberry", out _));
        Assert.False(TakeCodec.TryDecodeMeal("v1|meal|5:7|" + new string('x', 129), out _));
        Assert.Throws<ArgumentException>(() => TakeCodec.Encode(new MealMessage(take.Id, "a|b")));
    }
}
