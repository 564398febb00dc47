namespace soldador
{
    /// <summary>
    /// One component of a VBA project as GetAllModules lists it.
    /// </summary>
    public class VbaModule
    {
        public string Name { get; set; }

        public VbaModuleType Type { get; set; }

        public int CodeLines { get; set; }
    }
}
