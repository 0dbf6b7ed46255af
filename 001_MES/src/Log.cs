/*
 * Writes timestamped log entries to one shared append-only file and to the console. Init takes the
 * folder and file name from BaseConfig.Global, so the global config must already be set. It opens
 * the file once, and any later call returns at once. Each entry is built in one shared
 * StringBuilder under a lock, so entries never interleave. A failure while logging goes to the
 * error console instead of being thrown.
 */
using MES.Models;
using OpcUA.Common;
using System.Text;

namespace MES;

public static class Log
{
    public static string BASE_DIRECTORY = AppContext.BaseDirectory;
    public static string STARTUP_ERROR_LOG_PATH = Path.Combine(BASE_DIRECTORY, "StartupError.txt");

    private static object lockObj = new object();

    public static bool Initialized { get; private set; } = false;
    private static FileStream? fileStream = null;
    private static StreamWriter? fileWriter = null;
    private static StringBuilder stringBuilder = new StringBuilder();

    public static void Init()
    {
        if (Initialized) return;
        Initialized = true;
        try
        {
            lock (lockObj)
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(BaseConfig.Global.RootFolder);
                if (!directoryInfo.Exists) directoryInfo.Create();

                // Append mode creates the file if it is absent and adds to its end; FileShare.Read
                // lets other processes read the log while it is open.
                fileStream = new FileStream(Path.Combine(directoryInfo.FullName, BaseConfig.Global.LogFileName), FileMode.Append, FileAccess.Write, FileShare.Read);
                // AutoFlush writes each entry through on every Write instead of holding it in the
                // writer's buffer.
                fileWriter = new StreamWriter(fileStream) { AutoFlush = true };
            }
            Trace("Service started", null);
        }
        catch (Exception ex)
        {
            // On failure the startup error file in the application base directory is overwritten
            // with the message and stack trace, and then the exception propagates to the caller.
            File.WriteAllText(STARTUP_ERROR_LOG_PATH, $"{DateTime.Now} - {ex.Message}\r\n{ex.StackTrace}\r\n");
            WriteToErrorConsole("Unable to create/open log file: " + ex.Message);
            throw;
        }
    }

    public static void WriteException(Exception exception, MachineContext? machineContext)
    {
        try
        {
            lock (lockObj)
            {
                NewLine();
                stringBuilder.Append($"{machineContext?.Config.Name} - Exception ({exception?.GetType()?.Name}): {exception?.Message}\r\n");
                // Walks at most 20 inner exceptions and indents each by three spaces per level, so
                // the second inner exception gets six spaces.
                int depth = 0;
                while (exception?.InnerException != null && depth < 20)
                {
                    depth++;
                    exception = exception.InnerException;
                    for (int i = 0; i < depth; i++) stringBuilder.Append("   ");
                    stringBuilder.Append($"Inner Exception ({exception.GetType().Name}): {exception.Message}\r\n");
                }
                // exception now refers to the deepest inner exception reached, so only that one's
                // stack trace is written.
                stringBuilder.Append(exception?.StackTrace);
                stringBuilder.Append("\r\n");

                fileWriter!.Write(stringBuilder);
                WriteToConsole(stringBuilder);
            }
        }
        catch (Exception logException)
        {
            WriteToErrorConsole($"Exception when logging: {logException.Message}\r\n{logException.StackTrace}\r\n{exception?.Message}\r\n{exception?.StackTrace}\r\n");
        }
    }

    public static void Error(string str, MachineContext? machineContext)
    {
        Trace(str, machineContext, ConsoleColor.Red);
    }

    public static void Trace(string str, MachineContext? machineContext, ConsoleColor? consoleColor = null)
    {
        try
        {
            lock (lockObj)
            {
                NewLine();
                // Without a machine context the name part is empty, so the entry reads the
                // timestamp followed by " - text"; each entry ends with a blank line.
                stringBuilder.Append($"{machineContext?.Config.Name} - {str}\r\n\r\n");

                fileWriter!.Write(stringBuilder);

                WriteToConsole(stringBuilder, consoleColor);
            }
        }
        catch (Exception ex)
        {
            WriteToErrorConsole($"Exception when logging: {ex.Message}\r\n{ex.StackTrace}\r\n");
        }
    }
    private static void NewLine()
    {
        // Clearing drops the previous entry from the shared builder; callers hold lockObj so two
        // entries cannot mix.
        stringBuilder.Clear();
        stringBuilder.Append($"[{DateTime.Now.ToMesDateTime()}] ");
    }

    private static void WriteToErrorConsole(string str)
    {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.Error.Write(str);
    }
    private static void WriteToConsole(StringBuilder stringBuilder, ConsoleColor? consoleColor = null)
    {
        if (consoleColor != null) Console.ForegroundColor = consoleColor.Value;

        Console.Out.Write(stringBuilder);

        // Only a coloured write resets the foreground to white afterwards.
        if (consoleColor != null) Console.ForegroundColor = ConsoleColor.White;
    }
}
