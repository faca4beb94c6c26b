/*
 * Checks Core as a registry of named components. The tests cover lookup by name and by type in add
 * order, removal, and frame ticks for IFrameDrived components. They also cover closing, nesting
 * one Core inside another, and a frame that keeps going past a component that throws.
 */
using System;
using System.Collections.Generic;
using Swift;
using Xunit;

public class CoreTests
{
    class Ticker : Component, IFrameDrived
    {
        public List<int> Frames = new List<int>();
        public bool Closed;

        public void OnFrame(int timeElapsed)
        {
            Frames.Add(timeElapsed);
        }

        public override void Close()
        {
            Closed = true;
        }
    }

    class Broken : Component, IFrameDrived
    {
        public void OnFrame(int timeElapsed)
        {
            throw new InvalidOperationException("broken");
        }
    }

    class Slow : Component, IFrameDrived
    {
        public void OnFrame(int timeElapsed)
        {
            System.Threading.Thread.Sleep(30);
        }
    }

    [Fact]
    public void HoldsTicksAndClosesComponents()
    {
        Core core = SingleCore.Instance;
        Ticker a = new Ticker();
        Ticker b = new Ticker();
        Component plain = new Component();
        core.AddComponent("a", a);
        core.AddComponent("plain", plain);
        b.Name = "b";
        // b is added without a name argument, so the name set on its Name property is the one
        // GetComponent<Ticker>("b") finds.
        core.AddComponent(b);

        Assert.Same(a, core.GetComponent<Ticker>());
        Assert.Equal(new[] { a, b }, core.GetComponents<Ticker>());
        Assert.Same(plain, core.GetComponent("plain"));
        Assert.Same(b, core.GetComponent<Ticker>("b"));
        // A name held by a component of another type yields null rather than a cast error.
        Assert.Null(core.GetComponent<Ticker>("plain"));
        Assert.Same(core.Container, a.Container);

        Assert.Same(a, core.RemoveComponent("a"));
        Assert.Null(core.RemoveComponent("a"));
        core.RunOneFrame(16);
        core.Close();

        // a was removed before the frame, so only b ticks, receiving the 16 passed to RunOneFrame.
        Assert.Empty(a.Frames);
        Assert.Equal(new[] { 16 }, b.Frames);
        Assert.True(b.Closed);
    }

    [Fact]
    public void CoreInsideACoreKeepsItsOwnComponents()
    {
        Core parent = new Core();
        Core child = new Core();
        Ticker inner = new Ticker();
        child.AddComponent("inner", inner);
        parent.AddComponent("child", child);

        Assert.Same(inner, child.GetComponent("inner"));
        parent.Close();
        // Closing the parent reaches the component registered inside the child core.
        Assert.True(inner.Closed);
    }

    [Fact]
    public void ThrowingComponentDoesNotStopTheFrame()
    {
        Core core = new Core();
        Ticker after = new Ticker();
        core.AddComponent("broken", new Broken());
        core.AddComponent(new Slow());
        core.AddComponent("after", after);

        core.RunOneFrame(5);

        // The exception from Broken stays inside the frame; 'after' still gets its 5.
        Assert.Equal(new[] { 5 }, after.Frames);
    }
}
