namespace Swift
{
    /// <summary>
    /// Calls by reflection alone, for platforms that cannot generate code.
    /// </summary>
    public static class DynamicIOS
    {
        /// <summary>
        /// Calls the public method of that name on the target and returns its result.
        /// </summary>
        public static object Invoke(object target, string fun, object[] args)
        {
            return target.GetType().GetMethod(fun).Invoke(target, args);
        }
    }
}
