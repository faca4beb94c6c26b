/*
 * Round-trips a Dbase holding each value kind JsonBinary is expected to carry, with shared strings
 * on and off. It checks that the reader rejects an element count larger than its input and an
 * unknown type code. It also checks that a refused value leaves nothing behind for the next
 * Serialize.
 */
using System;
using System.Collections.Generic;
using Swift.Lib;
using Xunit;

public class JsonBinaryTests
{
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RoundTripsADbase(bool sharestring)
    {
        Dbase db = new Dbase
        {
            ["sub"] = new Dbase { ["name"] = "inner", ["empty"] = new Dbase() },
            ["int"] = -5,
            ["long"] = 1L << 40,
            ["float"] = 1.5f,
            ["double"] = 2.25,
            ["bool"] = true,
            ["name"] = "outer",
            ["fixed"] = Float.New(3),
            ["null"] = null,
            ["ints"] = new[] { 1, -2 },
            ["strings"] = new[] { "a", "" },
            ["objects"] = new object[] { 1, "x", new Dbase { ["name"] = "deep" } },
            ["intDict"] = new Dictionary<int, object> { [7] = "seven" },
        };

        Dbase back = JsonBinary.Deserialize<Dbase>(JsonBinary.Serialize(db, sharestring));

        // Comparing the key sequences requires the order to be kept and the key whose value is
        // null to survive.
        Assert.Equal(db.Keys, back.Keys);
        Assert.Equal("inner", ((Dbase)back["sub"])["name"]);
        Assert.Empty((Dbase)((Dbase)back["sub"])["empty"]);
        Assert.Equal(-5, back["int"]);
        Assert.Equal(1L << 40, back["long"]);
        Assert.Equal(1.5f, back["float"]);
        Assert.Equal(2.25, back["double"]);
        Assert.Equal(true, back["bool"]);
        Assert.Equal("outer", back["name"]);
        Assert.Equal(Float.New(3), back["fixed"]);
        Assert.Null(back["null"]);
        Assert.Equal(new[] { 1, -2 }, back["ints"]);
        Assert.Equal(new[] { "a", "" }, back["strings"]);
        object[] objects = (object[])back["objects"];
        // The first two elements keep their boxed int and string; the nested Dbase is checked
        // separately.
        Assert.Equal(new object[] { 1, "x" }, objects[..2]);
        Assert.Equal("deep", ((Dbase)objects[2])["name"]);
        Assert.Equal("seven", ((Dictionary<int, object>)back["intDict"])[7]);
    }

    [Fact]
    public void ReaderRefusesOverlongCountsAndUnknownTypes()
    {
        // no share strings, an array of 1000 elements
        Exception overflow = Assert.Throws<Exception>(() => JsonBinary.Deserialize(new byte[] { 0, JsonBinary.TYPE_ARRAY, 0xE8, 0x07 }));
        // The four bytes hold only the header, so no element follows the declared count and the
        // reader reports overflow.
        Assert.Contains("overflow", overflow.Message);
        Exception unknown = Assert.Throws<Exception>(() => JsonBinary.Deserialize(new byte[] { 0, 99 }));
        // 99 is not a type the reader knows, and the message names it.
        Assert.Equal("Failed to parse type:99", unknown.Message);
    }

    [Fact]
    public void RefusedValueLeavesNothingForTheNextSerialize()
    {
        Exception refused = Assert.Throws<Exception>(() => JsonBinary.Serialize(new Dbase { ["ok"] = 1, ["when"] = DateTime.Now }, false));
        Assert.Equal("Failed to encode type:System.DateTime", refused.Message);

        // Single proves the fresh output holds only ab, with nothing of the refused Dbase mixed
        // in.
        Dbase back = JsonBinary.Deserialize<Dbase>(JsonBinary.Serialize(new Dbase { ["ab"] = 2 }, false));

        Assert.Equal(2, back["ab"]);
        Assert.Single(back);
    }
}
