namespace Swift
{
    /// <summary>
    /// A component that Core.RunOneFrame ticks.
    /// </summary>
    public interface IFrameDrived
    {
        void OnFrame(int timeElapsed);
    }
}
