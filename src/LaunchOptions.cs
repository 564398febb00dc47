namespace soldador
{
    /// <summary>
    /// Outcome of a module name check (ValidateModuleName): whether the name may be used, the
    /// message when it may not, and a suggested name.
    /// </summary>
    public class LaunchOptions
    {
        private bool valid;
        private string message;
        private string suggestion;

        public bool IsValid()
        {
            return this.valid;
        }

        public void SetValid(bool value)
        {
            this.valid = value;
        }

        public string GetMessage()
        {
            return this.message;
        }

        public void SetMessage(string value)
        {
            this.message = value;
        }

        public string GetSuggestion()
        {
            return this.suggestion;
        }

        public void SetSuggestion(string value)
        {
            this.suggestion = value;
        }
    }
}
