/*
 * Carries one script run's success flag, output and error text.
 */
namespace IPodFlashRestore
{
    internal sealed class ScriptResult
    {
        public bool Ok { get; set; }
        public string Output { get; set; }
        public string Error { get; set; }
    }
}
