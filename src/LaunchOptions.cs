namespace soldador
{
    /// <summary>
    /// Outcome of a module name check (ValidateModuleName): whether the name may be used, the
    /// message when it may not, and a suggested name.
    /// </summary>
    public class LaunchOptions
    {
        private bool enabled;
        private string target;
        private string arguments;

        public bool GetEnabled()
        {
            return this.enabled;
        }

        public void SetEnabled(bool value)
        {
            this.enabled = value;
        }

        public string GetTarget()
        {
            return this.target;
        }

        public void SetTarget(string value)
        {
            this.target = value;
        }

        public string GetArguments()
        {
            return this.arguments;
        }

        public void SetArguments(string value)
        {
            this.arguments = value;
        }
    }
}
