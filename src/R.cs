namespace AutoMate.Resources.Plugins.Advanced {
    /// <summary>
    /// Messages of the errors that the plug-ins throw; {0} is the name that was not found.
    /// </summary>
    internal static class R {
        public const string ErrorMethodNotFound_f = "Method '{0}' was not found.";
        public const string ErrorTypeNotFound_f = "Type '{0}' was not found.";
    }
}
