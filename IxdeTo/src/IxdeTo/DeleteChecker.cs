namespace IxdeTo
{
    public static class DeleteChecker
    {
        /// <summary>
        /// Holds one process-wide check. Get returns null until SetCheck is called.
        /// </summary>
        private static IDeleteCheck s_check;

        /// <summary>
        /// Только для использования плагином, для маркировки объектов, которые удаляются плагином
        /// </summary>
        /// <param name="check"></param>
        public static void SetCheck(IDeleteCheck check)
        {
            s_check = check;
        }

        public static IDeleteCheck Get()
        {
            return s_check;
        }
    }
}
