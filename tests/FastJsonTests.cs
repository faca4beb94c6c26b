/*
 * Round-trips data through FastJson's binary form: a Dbase as a byte array and as a file, and a
 * plain class by its public fields. The class includes a byte-based enum, arrays, a list and
 * nested dictionaries. It also checks rejection: input without the expected four-character code
 * reads as null, and a null object cannot be written to a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Swift.Lib;
using Xunit;

public class FastJsonTests
{
    public enum Mood : byte { Glad, Sad }

    public class Save
    {
        public string name;
        public int level;
        public float speed;
        public int[] scores;
        public Dictionary<string, object> extra;
        public Mood[] moods;
        public Mood mood;
        public double weight;
        public List<string> tags;
    }

    [Fact]
    public void RoundTripsADbaseThroughBytesAndFile()
    {
        // "hero" appears three times, in two nested fields and in an array, so repeated strings
        // must come back intact at every place.
        Dbase db = new Dbase
        {
            ["player"] = new Dbase { ["name"] = "hero", ["tag"] = "hero" },
            ["gold"] = 100,
            ["big"] = 1L << 40,
            ["rate"] = 0.5f,
            ["ok"] = true,
            ["floats"] = new[] { 1.5f, 2f },
            ["names"] = new[] { "a", "hero" },
        };
        string file = Path.GetTempFileName();

        FastJson.BinarySerialize(file, db);
        // The same assertions run on the in-memory result and on the file result.
        foreach (Dbase back in new[] { FastJson.BinaryDeserialize(FastJson.BinarySerialize(db)), FastJson.BinaryDeserialize(file) })
        {
            Dbase player = (Dbase)back["player"];
            Assert.Equal("hero", player["name"]);
            Assert.Equal("hero", player["tag"]);
            Assert.Equal(100, back["gold"]);
            Assert.Equal(1L << 40, back["big"]);
            // A lone float comes back wrapped in Float, with the value in flt_value, while the
            // float array returns as a plain float[].
            Assert.Equal(0.5f, ((Float)back["rate"]).flt_value);
            Assert.Equal(true, back["ok"]);
            Assert.Equal(new[] { 1.5f, 2f }, back["floats"]);
            Assert.Equal(new[] { "a", "hero" }, back["names"]);
        }
        File.Delete(file);
    }

    [Fact]
    public void RoundTripsAClassWithPublicFields()
    {
        Save save = new Save
        {
            name = "slot1",
            level = 7,
            speed = 2.5f,
            scores = new[] { 3, 0, 9 },
            extra = new Dictionary<string, object> { ["inner"] = new Dictionary<string, object> { ["k"] = "v" } },
            moods = new[] { Mood.Glad, Mood.Sad },
            mood = Mood.Sad,
            weight = 1.5,
            tags = new List<string> { "new", "hero" },
        };

        Save back = FastJson.BinaryDeserialize<Save>(FastJson.BinarySerialize(save));

        Assert.Equal("slot1", back.name);
        Assert.Equal(7, back.level);
        Assert.Equal(2.5f, back.speed);
        Assert.Equal(new[] { 3, 0, 9 }, back.scores);
        Assert.Equal("v", ((Dictionary<string, object>)back.extra["inner"])["k"]);
        Assert.Equal(new[] { Mood.Glad, Mood.Sad }, back.moods);
        Assert.Equal(Mood.Sad, back.mood);
        Assert.Equal(1.5, back.weight);
        Assert.Equal(new List<string> { "new", "hero" }, back.tags);
    }

    [Fact]
    public void RefusesBytesWithoutFourCCAndNullToFile()
    {
        Assert.Null(FastJson.BinaryDeserialize(new byte[] { 1, 2, 3, 4, 5 }));
        Assert.Null(FastJson.BinaryDeserialize<Save>(new byte[] { 1 }));
        // Assert.Throws matches the exact type, so the write must throw System.Exception itself,
        // not a subclass.
        Assert.Throws<Exception>(() => FastJson.BinarySerialize(Path.Combine(Path.GetTempPath(), "null.fjsn"), null));
    }
}
