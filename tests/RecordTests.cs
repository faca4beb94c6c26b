/*
 * Exercises the record layer: a DataObject's fields, temp values, element writes and removal; sync
 * routines per index that receive the changed fields; a Container of Entities; and SubEntities
 * whose writes mark their owner. Domain records each object handed to AddDirtyObject, so its count
 * shows when an object is newly marked dirty.
 */
using System;
using System.Collections.Generic;
using Swift.Lib;
using Xunit;

public class RecordTests
{
    class Domain : IDataDomain
    {
        public List<DataObject> Dirty = new List<DataObject>();
        public string DomainKey { get { return "player1"; } }

        public void AddDirtyObject(DataObject obj)
        {
            Dirty.Add(obj);
        }
    }

    class Hero : DataObject
    {
        public Hero(IDataDomain domain) : base(domain, "hero")
        {
        }

        public override Dbase GetDefaultDb()
        {
            return new Dbase { ["level"] = 1 };
        }
    }

    class Item : Entity
    {
        public Item(Container container, string index, Dbase db, bool isDirty) : base(container, index, db, isDirty)
        {
        }
    }

    class Bag : Container
    {
        public Bag(IDataDomain domain) : base(domain, (c, index, db, isDirty) => new Item(c, index, db, isDirty))
        {
        }

        public override string RefreshKey { get { return "bag"; } }
    }

    class Stats : SubEntity
    {
        public Stats(string index, DataObject owner) : base(index, owner)
        {
        }
    }

    [Fact]
    public void DataObjectTracksAndSyncsChanges()
    {
        Domain domain = new Domain();
        Hero hero = new Hero(domain);
        List<Dbase> synced = new List<Dbase>();
        // Routines are registered through a static method keyed by index and name, so each test
        // unregisters its own when done.
        IDirtyObject.RegisterSyncRoutine(1, "records", (d, db, dirty) => synced.Add(dirty));

        hero.Set("hp", 10);
        hero.Set("arr", new int[] { 1, 2 });
        hero.Set("list", new List<string> { "a" });
        hero.SetTemp("t", 3);
        // Three field writes and a temp write add the hero to the domain only once.
        Assert.Single(domain.Dirty);
        Assert.Equal(1, hero.Get<int>("level"));
        Assert.Equal(3, hero.GetTemp<int>("t"));
        Assert.Equal(0, hero.GetTemp<int>("none"));

        hero.Sync(1);
        // Only the fields set since creation reach the routine, in write order; the default level
        // and the temp value t are absent.
        Assert.Equal(new[] { "hp", "arr", "list" }, synced[0].Keys);
        ReadOnlyDbase snapshot = hero.GetReadOnlyDbase();
        hero.SetArray("arr", 1, 7);
        hero.SetList("list", 0, "b");
        hero.Remove("hp");
        // After the sync, the next write marks the hero dirty again, so the domain sees it a
        // second time.
        Assert.Equal(2, domain.Dirty.Count);
        Assert.Equal(10, snapshot["hp"]);

        hero.Sync(1);
        IDirtyObject.UnregisterSyncRoutine(1, "records");
        // A removed field reaches the routine with a null value.
        Assert.Null(synced[1]["hp"]);
        Assert.Equal(new[] { 1, 7 }, hero.GetArray<int>("arr"));
        Assert.Equal(new List<string> { "b" }, hero.QueryList<string>("list"));

        hero.MarkSelfRemoved();
        Assert.Null(hero.GetReadOnlyDbase());
    }

    [Fact]
    public void ContainerHoldsEntities()
    {
        Bag bag = new Bag(new Domain());
        bag.New("1", new Dbase { ["dclass"] = 3 });
        Entity two = bag.QueryOrNew("2");
        Assert.Same(two, bag.QueryOrNew("2"));
        Assert.Equal(3, bag.Query("1").DClass);

        // A null value drops entity 1, and existing entity 2 is updated in place, as the earlier
        // reference two shows. Entity 3 is created.
        bag.Refresh(new Dbase { ["1"] = null, ["2"] = new Dbase { ["x"] = 5 }, ["3"] = new Dbase { ["x"] = 6 } });
        Assert.False(bag.Contains("1"));
        Assert.Equal(5, two.Get<int>("x"));
        Assert.Equal(6, bag.Query("3").Get<int>("x"));

        Dbase refresh = bag.GetRefreshDb();
        Assert.Equal("bag", refresh["rKey"]);
        Assert.Equal(new[] { "2", "3" }, new SortedSet<string>(((Dbase)refresh["rInfo"]).Keys));
        Dbase fixedInfo = (Dbase)two.GetFixedRefresDb()["rInfo"];
        Assert.Equal(5, ((Dbase)fixedInfo["2"])["x"]);
        Assert.Null(((Dbase)Entity.GetRemovedRefreshDb("bag", "2")["rInfo"])["2"]);

        bag.Remove("2");
        Assert.True(two.Removed);
        bag.Clear();
        Assert.Equal(0, bag.Count);

        // An entity imported without dirty marking stays clean when a field is removed or set.
        Domain clean = new Domain();
        Bag imported = new Bag(clean);
        // Passing false imports without dirty marks, and the later Remove and SetArray must not
        // add any.
        imported.ImportDbase(new Dbase { ["4"] = new Dbase { ["x"] = 1, ["arr"] = new[] { 1 } } }, false);
        imported.Query("4").Remove("x");
        imported.Query("4").SetArray("arr", 0, 2);
        Assert.Empty(clean.Dirty);
    }

    [Fact]
    public void SubEntityWritesMarkTheOwnerDirty()
    {
        Domain domain = new Domain();
        Hero hero = new Hero(domain);
        Stats stats = new Stats("stats", hero);
        hero.Set("stats", stats);
        // This Sync runs before the routine is registered at index 2, so the routine sees only the
        // later sub-entity write.
        hero.Sync(2);
        Dbase dirty = null;
        IDirtyObject.RegisterSyncRoutine(2, "sub", (d, db, fields) => dirty = fields);

        stats.SetInt("str", 5);
        hero.Sync(2);
        IDirtyObject.UnregisterSyncRoutine(2, "sub");

        // The owner reports the field holding the sub-entity, mapped to the sub-entity object
        // itself.
        Assert.Same(stats, dirty["stats"]);
        Assert.Equal(2, domain.Dirty.Count);

        Item sword = new Bag(domain).New("sword", null) as Item;
        Stats bonus = new Stats("bonus", sword);
        sword.Sync(2);
        bonus.SetString("name", "fire");
        // The count goes from 2 to 4 across New and the bonus write, with the sword's sync between
        // them letting it be recorded again.
        Assert.Equal(4, domain.Dirty.Count);
    }

    [Fact]
    public void SyncIndexOutOfRangeAndSecondRemovalThrow()
    {
        Hero hero = new Hero(new Domain());

        // Valid sync indexes are below MAX_SYNC_LENGTH and not negative.
        Assert.Throws<Exception>(() => hero.Sync(IDirtyObject.MAX_SYNC_LENGTH));
        Assert.Throws<Exception>(() => IDirtyObject.RegisterSyncRoutine(-1, "x", null));
        hero.MarkSelfRemoved();
        // Removing an already removed object throws.
        Assert.Throws<Exception>(() => hero.MarkSelfRemoved());
    }
}
