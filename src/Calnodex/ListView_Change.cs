namespace Calnodex
{
    /// <summary>
    /// Obj.ChangeMode values for rows shown in a list view.
    /// </summary>
    public static class ListView_Change
    {
        /// <summary>
        /// A row that asks for no save task: ObjIO.Save writes rows whose ChangeMode is above 0,
        /// deletes those below 0 and leaves those at 0.
        /// </summary>
        public const int IgnoreTask = 0;
    }
}
