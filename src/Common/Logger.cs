/*
 * Provides logging by named condition: a message is written only when the logger's condition set
 * holds its condition, and LogProvider defers building the text until that check passes.
 * FileLogger appends formatted lines to a file. A child FileLogger shares its parent's file and
 * lock, and also the parent's condition set when given none of its own. NullLogger drops
 * everything, and MultipleLogger forwards each call to every logger added to it, in the order
 * added.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace StudioPlugin.TranslationProvider.Common
{
    public interface ILogger
    {
        void log(string condition, string message);
        void log(string condition, LogProvider message);
    }

    /// <summary>
    /// A log message built only when it is written.
    /// </summary>
    public class LogProvider
    {
        /// <summary>
        /// This is called on each ToString, so the text is rebuilt every time it is written.
        /// </summary>
        private readonly Func<string> message;

        public LogProvider(Func<string> message)
        {
            this.message = message;
        }

        public override string ToString()
        {
            return message();
        }
    }

    public class NullLogger : ILogger
    {
        public void log(string condition, string message) { }
        public void log(string condition, LogProvider message) { }
        public override string ToString() { return "NullLogger"; }
    }

    /// <summary>
    /// Writes the messages whose condition is in its set ("" always is) to a file.
    /// A child logger writes to its parent's file under its own name.
    /// </summary>
    public class FileLogger : ILogger
    {
        public const string DEFAULT_FORMAT = "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}";

        private readonly string fileName;
        /// <summary>
        /// A parent and its children share this lock, so their appends to the one file do not
        /// interleave; separate root loggers on the same path get separate locks.
        /// </summary>
        private readonly object fileLock;
        private readonly string format;
        private readonly string name;
        private readonly HashSet<string> conditions;

        /// <param name="format">line format: {0} time, {1} logger name, {2} condition, {3} message</param>
        /// <param name="append">"false" empties the file first</param>
        /// <param name="asynchronous">not used: the lines are written as they come</param>
        /// <param name="ignored">not used</param>
        public FileLogger(string fileName, string format, string name, HashSet<string> conditions, string append, bool asynchronous, short ignored)
        {
            this.fileName = fileName;
            this.fileLock = new object();
            this.format = string.IsNullOrEmpty(format) ? DEFAULT_FORMAT : format;
            this.name = name;
            // Adding "" makes an empty or null condition always active.
            this.conditions = conditions ?? new HashSet<string>();
            this.conditions.Add("");
            if ("false".Equals(append, StringComparison.OrdinalIgnoreCase)) File.WriteAllText(fileName, "");
        }

        public FileLogger(string fileName, string format, string name, HashSet<string> conditions, string append, short ignored)
            : this(fileName, format, name, conditions, append, false, ignored)
        {
        }

        /// <param name="conditions">null keeps the parent's</param>
        public FileLogger(FileLogger parent, string format, string name, HashSet<string> conditions)
        {
            this.fileName = parent.fileName;
            this.fileLock = parent.fileLock;
            this.format = string.IsNullOrEmpty(format) ? parent.format : format;
            this.name = name;
            // Without a set of its own, the child uses the parent's very set object, so conditions
            // later added to one are seen by both.
            this.conditions = conditions ?? parent.conditions;
            this.conditions.Add("");
        }

        public bool IsActive(string condition)
        {
            // A null condition is checked as "", which is always in the set.
            return conditions.Contains(condition ?? "");
        }

        public void log(string condition, string message)
        {
            if (!IsActive(condition)) return;
            // With the default format, a line reads: the time to the millisecond, the logger name
            // in brackets, the condition, a colon and the message.
            string line = string.Format(format, DateTime.Now, name, condition, message) + Environment.NewLine;
            lock (fileLock) File.AppendAllText(fileName, line);
        }

        public void log(string condition, LogProvider message)
        {
            // The check comes first so the provider's function runs only for active conditions;
            // the string overload then checks again.
            if (IsActive(condition)) log(condition, message.ToString());
        }

        public override string ToString()
        {
            return "FileLogger(" + fileName + ")";
        }
    }

    public class MultipleLogger : ILogger
    {
        private readonly List<ILogger> loggers = new List<ILogger>();

        public void addLogger(ILogger logger)
        {
            loggers.Add(logger);
        }

        public void log(string condition, string message)
        {
            foreach (ILogger logger in loggers) logger.log(condition, message);
        }

        public void log(string condition, LogProvider message)
        {
            foreach (ILogger logger in loggers) logger.log(condition, message);
        }

        public override string ToString()
        {
            return "MultipleLogger(" + string.Join(",", loggers) + ")";
        }
    }
}
