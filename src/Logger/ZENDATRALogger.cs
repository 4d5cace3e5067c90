/*
 * The plug-in's debug log: time-stamped lines appended to a file in App_Data/{PluginLog.Folder} of the host.
 */
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.WaterMark.Logger
{
    public class ZENDATRALogger
    {
        // pictures are served concurrently: one writer at a time
        private static readonly object _fileLock = new();

        private readonly string _fileName;
        private readonly string _filePath;

        public ZENDATRALogger(bool allMessages)
        {
            _fileName = $"{(allMessages ? PluginLog.AllMessagesLogName : PluginLog.LogName)}.log";
            _filePath = EngineContext.Current.Resolve<INopFileProvider>().MapPath($"~/App_Data/{PluginLog.Folder}/{_fileName}");
        }

        public Task LogMessageAsync(string message)
        {
            lock (_fileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                File.AppendAllText(_filePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }

            return Task.CompletedTask;
        }

        public void ClearLogFile()
        {
            lock (_fileLock)
            {
                if (File.Exists(_filePath))
                    File.WriteAllText(_filePath, string.Empty);
            }
        }

        /// <returns>The log's content, or null when there is no log file</returns>
        public Task<byte[]> ReadAllBytesAsync()
        {
            lock (_fileLock)
                return Task.FromResult(File.Exists(_filePath) ? File.ReadAllBytes(_filePath) : null);
        }

        public string GetFileName() => _fileName;
    }
}
