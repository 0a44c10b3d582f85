// Stand-in for the CMS host's logging (EPiServer.Logging): messages go to standard error.
namespace EPiServer.Logging;

public interface ILogger
{
    void Debug(string message);
    void Warning(string message);
    void Error(string message, Exception exception);
}

public static class LogManager
{
    public static ILogger GetLogger(Type type) => new StandardErrorLogger(type.Name);

    /// <summary>
    /// Prints all levels to standard error; host loggers filter by configured level.
    /// </summary>
    private sealed class StandardErrorLogger(string name) : ILogger
    {
        public void Debug(string message) => Write("DEBUG", message);
        public void Warning(string message) => Write("WARN", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + ": " + exception);
        private void Write(string level, string message) => Console.Error.WriteLine($"{level} {name}: {message}");
    }
}
