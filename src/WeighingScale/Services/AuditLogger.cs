/*
 * Appends one timestamped line per weighing event to a text file per local day, and deletes those
 * day files once they pass a retention window. Both the writer and the purge find the folder
 * through GetAuditLogDirectory. That method prefers a Logs/Audit folder beside the executing
 * assembly and falls back to a folder under the temp path. One static lock serialises appends and
 * purges within this process. Errors are logged through NLog and are not thrown to callers of
 * either public method.
 */
using System;
using System.IO;
using System.Reflection;
using NLog;

namespace WeighingScale.Services
{
    public static class AuditLogger
    {
        private static readonly NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared by LogWeighingEvent and PurgeOldLogs so that a purge cannot delete a file while
        /// this process is appending to it; it does not coordinate with other processes.
        /// </summary>
        private static readonly object _logLock = new object();

        /// <summary>
        /// Dynamically gets or creates the scale audit log directory.
        /// </summary>
        public static string GetAuditLogDirectory()
        {
            // Any exception while resolving or creating the folder beside the assembly switches to
            // the temp fallback. An exception from the fallback itself is not caught here; it
            // reaches the catch in the calling method.
            try
            {
                string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string auditDir = Path.Combine(baseDir, "Logs", "Audit");
                if (!Directory.Exists(auditDir))
                {
                    Directory.CreateDirectory(auditDir);
                }
                return auditDir;
            }
            catch
            {
                string fallbackDir = Path.Combine(Path.GetTempPath(), "InventoryPlus", "ScaleAudit");
                Directory.CreateDirectory(fallbackDir);
                return fallbackDir;
            }
        }

        /// <summary>
        /// Writes a structured audit weighing event to a physical text log file.
        /// </summary>
        public static void LogWeighingEvent(string eventType, decimal weight, string unit, string plu, string itemName, decimal? amount, string status, string details = "")
        {
            try
            {
                lock (_logLock)
                {
                    string auditDir = GetAuditLogDirectory();
                    // The name comes from the local date at write time, so each calendar day gets
                    // its own file. PurgeOldLogs selects files by this same Weighing_Audit_ prefix
                    // and .log extension.
                    string logFileName = $"Weighing_Audit_{DateTime.Now:yyyyMMdd}.log";
                    string filePath = Path.Combine(auditDir, logFileName);

                    // Weight prints with three decimals and the unit attached directly, e.g. 1.25
                    // with "kg" gives NetWeight=1.250kg. A null PLU, item name or amount prints
                    // N/A, while a null details value prints as empty text.
                    string logLine = string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] [{1}] NetWeight={2:F3}{3}, Status={4}, PLU={5}, Item={6}, Amount={7}, Details={8}",
                        DateTime.Now,
                        eventType,
                        weight,
                        unit,
                        status,
                        plu ?? "N/A",
                        itemName ?? "N/A",
                        amount?.ToString("F2") ?? "N/A",
                        details);

                    File.AppendAllText(filePath, logLine + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error writing to scale audit log");
            }
        }

        /// <summary>
        /// Purges daily weighing log files older than the retention period (10 calendar days by default).
        /// </summary>
        public static void PurgeOldLogs(int retentionDays = 10)
        {
            try
            {
                lock (_logLock)
                {
                    string auditDir = GetAuditLogDirectory();
                    if (!Directory.Exists(auditDir)) return;

                    string[] files = Directory.GetFiles(auditDir, "Weighing_Audit_*.log");
                    // The cutoff is today's midnight minus retentionDays, tested against the
                    // last-write time and not the date in the name. With the default 10, a file
                    // last written before midnight ten days ago is deleted. With 0, every file not
                    // written today is deleted.
                    DateTime cutoffDate = DateTime.Now.Date.AddDays(-retentionDays);

                    foreach (string file in files)
                    {
                        FileInfo fi = new FileInfo(file);
                        if (fi.LastWriteTime < cutoffDate)
                        {
                            try
                            {
                                // A failure here is swallowed per file, so one undeletable file
                                // does not stop the rest of the loop.
                                fi.Delete();
                                _logger.Info("Purged old scale audit log: " + fi.Name);
                            }
                            catch
                            {
                                // skip if locked
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error during audit log retention purge");
            }
        }
    }
}
