namespace soldador
{
    /// <summary>
    /// Outcome of a module operation (delete, rename): Message on success, Error on failure.
    /// </summary>
    public class VbaOperationResult
    {
        public string ModuleName { get; set; }

        public bool Success { get; set; }

        public string Message { get; set; }

        public string Error { get; set; }
    }
}
