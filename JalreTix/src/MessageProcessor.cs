/*
 * Picks up agent messages written as XML files into an agent-messages folder under roaming
 * application data and forwards them to the scheduler. Init drains files already present, then
 * creates and watches the folder, rescanning it whenever a file is created. Each scan runs under a
 * static lock, takes files oldest first by creation time, and deletes every file it visits, read
 * or not.
 */
using System;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace JalreTix
{
    public class MessageProcessor
    {
        private static readonly string MessagesFolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Valbera",
            "agent-messages"
        );

        /// <summary>
        /// The lock is static, so scans from Init and from watcher events on thread-pool threads
        /// never overlap, even across instances.
        /// </summary>
        private static object _lock = new object();

        private readonly Scheduler _scheduler;
        private readonly XmlSerializer _xmlSerializer;
        private FileSystemWatcher _watcher;

        public MessageProcessor(Scheduler scheduler)
        {
            _scheduler = scheduler;

            _xmlSerializer = new XmlSerializer(typeof(AgentMessage));
        }

        public void Init()
        {
            ProcessFiles();

            Directory.CreateDirectory(MessagesFolderPath);

            _watcher = new FileSystemWatcher()
            {
                Path = MessagesFolderPath,
                EnableRaisingEvents = true
            };

            _watcher.Created += (obj, args) =>
            {
                ProcessFiles();
            };
        }

        private void ProcessFiles()
        {
            lock (_lock)
            {
                var folder = new DirectoryInfo(MessagesFolderPath);
                if (!folder.Exists)
                {
                    return;
                }

                var preSortedFiles = folder.GetFiles().AsEnumerable().OrderBy(c => c.CreationTimeUtc)
                    .ToList();

                foreach (var fileInfo in preSortedFiles)
                {
                    var messageFilePath = fileInfo.FullName;
                    // Each file gets two attempts: an IOException, such as one raised while the
                    // writer still holds the file, waits 100 ms and retries, while any other
                    // error, such as malformed XML, gives up at once.
                    for (var i = 0; i < 2; ++i)
                    {
                        try
                        {
                            using var fileStream = File.OpenRead(messageFilePath);
                            var message = (AgentMessage)_xmlSerializer.Deserialize(fileStream);
                            message.MessageFilePath = messageFilePath;

                            fileStream.Close();
                            _scheduler.EnqueueMessage(message);
                            break;
                        }
                        catch (IOException)
                        {
                            Thread.Sleep(100);
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    }
                    // Deletion runs whatever the outcome, so an unreadable message is discarded
                    // rather than retried on the next scan.
                    try
                    {
                        File.Delete(messageFilePath);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }
    }
}
