/*
 * Holds four short string constants, one for each named log level.
 */
namespace quaneVik
{
    public class LogLevels
    {
        public const string Debug = "Dbg";
        public const string Info = "Inf";
        public const string Warning = "Wrn";
        public const string Error = "Err";
    }
}
