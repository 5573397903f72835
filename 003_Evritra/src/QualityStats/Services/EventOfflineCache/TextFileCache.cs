/*
 * Persists events that could not be sent, one XML line each, in a text file, alongside an optional
 * index file that holds a count of events. Three machine-wide named mutexes, created with full
 * access for everyone, serialize access across processes. They guard the cache file, the index and
 * the compaction step. The mutex handles are static, so each new instance replaces them for all
 * instances. Appending first compacts the file when an index exists, keeping only the first
 * counted events, and then writes only while the file is at or below its maximum size. Reading
 * returns every event, or only as many as the index says. A file grown past the maximum plus an
 * allowance is deleted instead of read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Evritra.TELREVEX.CustomerFeedback.Manager;
using Evritra.Tools.Logging;

namespace Evritra.QualityStats.Services.EventOfflineCache
{

    /// <summary>
    /// Stores events in a text file, to cache events that could not be sent from the client.
    /// </summary>
    internal sealed class TextFileCache : IEventCacheProvider
    { 
        /// <summary>
        /// Lets the file exceed MaxCacheSize by up to this many bytes before a read treats it as
        /// too big. With the defaults, reads are refused above 11,000,000 bytes.
        /// </summary>
        private const long Overgrowth = 1000000;                 // how much the cache can grow over it's max size
        private const long DefaultCacheSize = 10000000;          // 10 mb
        /// <summary>
        /// These names identify system-wide mutexes, so any process using the same names shares
        /// these locks.
        /// </summary>
        private const string CacheLockGuid = "D51CCBA3-3047-4EC3-BE3C-BFAFB740E342";
        private const string IndexLockGuid = "2171F6A4-E4A0-4B5B-9DCD-E81600E70CFD";
        private const string UpdateCacheLockGuid = "30EDE8C2-AF3B-4D85-9911-41396970574C";
        private const string REQUEST_XML_ROOT = "localdata"; 
        private const string CacheFileName = "unsent.txt";
        private const string CacheFileIndexName = "unsentIndex.txt"; 
        private static Mutex CacheLock;
        private static Mutex IndexLock;
        private static Mutex UpdateCacheLock;
        private readonly string _cacheFile;
        private readonly string _indexFile;

        public TextFileCache(string rootFolder, long maxCacheSize = DefaultCacheSize)
        {
            MaxCacheSize = maxCacheSize;
            _cacheFile = Path.Combine(rootFolder, CacheFileName);
            _indexFile = Path.Combine(rootFolder, CacheFileIndexName);
            bool exist;
            var sec = new MutexSecurity();
            var rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.FullControl, AccessControlType.Allow);
            sec.AddAccessRule(rule);
            // The out flag that reports whether the mutex already existed is ignored. An existing
            // mutex of the same name is opened rather than created.
            CacheLock = new Mutex(false, CacheLockGuid, out exist, sec);
            IndexLock = new Mutex(false, IndexLockGuid, out exist, sec);
            UpdateCacheLock = new Mutex(false, UpdateCacheLockGuid, out exist, sec);
            // CacheHasData starts true only when a cache file is already on disk. Otherwise it
            // stays false until an event is written or the file is read.
            if (File.Exists(_cacheFile))
            {
                CacheHasData = true;
            }   
        } 
        /// <summary>
        /// Maximum size the cache can grow to
        /// </summary>
        public long MaxCacheSize { get; set; }

        /// <summary>
        /// Has data when loaded from disk
        /// </summary>
        public bool CacheHasData { get; private set; }

        /// <summary>
        /// Update index file, use when the file size has gotten too large
        /// </summary>
        /// <param name="index"></param>
        public void UpdateIndexFile(int index)
        {
            bool lockHeld = false;
            try
            {
                lockHeld = true;
                IndexLock.WaitOne();
                // Overwrites any existing index with a single line holding the number.
                // ReadEventsFromCache later parses that line and reads at most that many events.
                using (var sw = File.CreateText(_indexFile))
                {
                    sw.WriteLine(index);
                }
                IndexLock.ReleaseMutex();
                lockHeld = false;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in UpdateIndexFile: {0}", ex.Message);
            }
            finally
            {
                // Releases the mutex when an exception skipped the normal release.
                if (lockHeld)
                {
                    IndexLock.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Update Cache file, use when the file is too large. Updates index to skip events already sent
        /// </summary>
        private void UpdateCacheFile()
        {
            bool lockHeld = false;
            try
            {
                lockHeld = true;
                // When called from AddEventToCache, the caller already owns CacheLock, and the
                // nested calls wait on it again. This works because a thread can wait again on a
                // mutex it owns, as long as every wait has its own release.
                UpdateCacheLock.WaitOne();
                // Without an index, nothing is rewritten. With one, the counted events are read,
                // both files are deleted and the events are appended back. A cache of 5 lines with
                // index 3 ends as 3 lines and no index.
                if (File.Exists(_indexFile))
                {
                    var eventList = ReadEventsFromCache();
                    ClearCache();
                    AddEventsToCache(eventList);
                } 
                UpdateCacheLock.ReleaseMutex();
                lockHeld = false;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in UpdateCacheFile: {0}", ex.Message);
            }
            finally
            {
                if (lockHeld)
                {
                    UpdateCacheLock.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Add event data to the cache
        /// </summary>
        /// <param name="eventData">Dictionary(string, string) holding event data</param> 
        /// <returns>Was successful in storing data to disk</returns>
        public bool AddEventToCache(Dictionary<string, string> eventData)
        {
            var result = false;
            var xml = string.Empty;
            bool lockHeld = false;
            try
            {
                if (eventData != null)
                {
                    // Serialization happens before any lock is taken, so a dictionary that cannot
                    // be serialized fails without touching the file.
                    xml = XmlString.FromDictionary(eventData, REQUEST_XML_ROOT, false);
                    lockHeld = true;
                    CacheLock.WaitOne();
                    UpdateCacheFile();
                    // Room is checked before writing, so one append can push the file past
                    // MaxCacheSize; only later appends are refused.
                    if (CacheHasRoom())
                    {
                        using (var sw = File.AppendText(_cacheFile))
                        {
                            sw.WriteLine(xml);
                        }
                        CacheHasData = true;
                        result = true;
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Cache is full");
                    }
                    CacheLock.ReleaseMutex();
                    lockHeld = false;
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Information, "Event Data is null in {0}", "AddEventToCache");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in {0}: {1}", "AddEventToCache", ex.Message);
            }
            finally
            {
                if (lockHeld)
                {
                    CacheLock.ReleaseMutex();
                }
            }
            return result;
        }

        /// <summary>
        /// Add event data to the cache
        /// </summary>
        /// <param name="eventList">List of Dictionaries(string, string) holding event data</param> 
        /// <returns>Was successful in storing data to disk</returns>
        public bool AddEventsToCache(List<Dictionary<string, string>> eventList)
        {
            var result = false;
            var xml = string.Empty;
            bool lockHeld = false;
            try
            {
                // An empty list is logged as null data and returns false.
                if (eventList != null && eventList.Any())
                {
                    lockHeld = true;
                    CacheLock.WaitOne();
                    // One size check covers the whole batch, so a batch started just below the
                    // limit can overshoot it by its full length.
                    if (CacheHasRoom())
                    {
                        using (var sw = File.AppendText(_cacheFile))
                        {
                            foreach (var dict in eventList)
                            {
                                // A dictionary that fails to serialize is skipped and logged, and
                                // the method still returns true for the rest.
                                try
                                {
                                    xml = XmlString.FromDictionary(dict, REQUEST_XML_ROOT, false);
                                    sw.WriteLine(xml);
                                }
                                catch (Exception)
                                {
                                    Logger.Log(Logger.LogSeverity.Information, "Exception occurred in {0}", "AddEventToCache");
                                }
                            }
                        }
                        CacheHasData = true;
                        result = true;
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Cache is full");
                    }
                    CacheLock.ReleaseMutex();
                    lockHeld = false;
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Information, "Event Data is null in {0}", "AddEventToCache");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in {0}: {1}", "AddEventToCache", ex.Message);
            }
            finally
            {
                if (lockHeld)
                {
                    CacheLock.ReleaseMutex();
                }
            }
            return result;
        }

        /// <summary>
        /// Read events from cache file
        /// </summary>
        /// <returns>List of Dictionaries(string, string) holding event data</returns>
        public List<Dictionary<string, string>> ReadEventsFromCache()
        { 
            var result = new List<Dictionary<string, string>>();
            var hasIndex = false;
            var x = 0;
            bool indexLockHeld = false;
            bool cacheLockHeld = false;
            try
            {
                if (File.Exists(_cacheFile))
                {
                    // An oversized file is deleted without being read, so its events are not
                    // returned.
                    if (!CacheTooBig())
                    {
                        indexLockHeld = true;
                        IndexLock.WaitOne();
                        if (File.Exists(_indexFile))
                        {
                            using (var reader = new StreamReader(_indexFile))
                            {
                                // Only the first line of the index file is read.
                                string index = ValidateInput(reader);
                                // An empty or unparsable index counts as none, so every event is
                                // read rather than none.
                                hasIndex = int.TryParse(index, out x);
                            }
                        }
                        IndexLock.ReleaseMutex();
                        indexLockHeld = false;

                        cacheLockHeld = true;
                        CacheLock.WaitOne();
                        using (var sr = new StreamReader(_cacheFile))
                        {
                            string xml;
                            var i = 0;
                            // Set as soon as the file opens, even if no line parses.
                            CacheHasData = true;
                            // Without an index, the loop reads to the end of the file; with one,
                            // it stops once x lines have parsed. The counter rises only on
                            // success, so with x = 2 and lines good, bad, good, good, three lines
                            // are read and the two good ones are returned. ReadLine returns null
                            // at the end of the file, which ends either form of the loop.
                            while ((!hasIndex && (xml = ValidateInput(sr)) != null) || (hasIndex && i < x && (xml = ValidateInput(sr)) != null))
                            {
                                try
                                {
                                    result.Add(XmlString.ToDictionary(xml));
                                    i++;
                                }
                                catch (Exception)
                                {
                                    Logger.Log(Logger.LogSeverity.Information, "Exception occured at line {0} while loading cache file, might be corrupted", i);
                                }

                            }
                        }
                        CacheLock.ReleaseMutex();
                        cacheLockHeld = false;
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Information, "Cache file is larger than Evritra allows, possible corruption / tampering");
                        CacheHasData = false;
                        // Removes the index as well, so the next read has no count.
                        ClearCache();
                    }
                }
                else
                {
                    CacheHasData = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception occurred in {0}: {1}", "ReadEventsFromCache", ex.Message);
            }
            finally
            {
                if (indexLockHeld)
                {
                    IndexLock.ReleaseMutex();
                }
                if (cacheLockHeld)
                {
                    CacheLock.ReleaseMutex();
                }
            }
            return result;
        }

        /// <summary>
        /// Delete Cache file and index file, used after events are sent.
        /// </summary>
        public void ClearCache()
        {
            bool lockHeld = false;
            try
            {
                lockHeld = true;
                CacheLock.WaitOne();
                // Both files are removed under CacheLock. CacheHasData is cleared only when both
                // deletions succeed; a failed delete is logged and leaves the flag as it was.
                if (File.Exists(_cacheFile))
                {
                    File.Delete(_cacheFile);
                }

                if (File.Exists(_indexFile))
                {
                    File.Delete(_indexFile);
                }
                CacheHasData = false;
                CacheLock.ReleaseMutex();
                lockHeld = false;
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Information, "Exception thrown while deleting cache file {0}: {1}", _cacheFile, e.Message);
            }
            finally
            {
                if (lockHeld)
                {
                    CacheLock.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// No checking is done here. It returns the next line, null at the end of the stream, or an
        /// empty string when the reader is null.
        /// </summary>
        private string ValidateInput(StreamReader sr)
        {
            var result = string.Empty;
            if (sr != null)
            {
                result = sr.ReadLine();
            }
            return result;
        }

        private bool CacheHasRoom()
        {
            // A missing file always has room. Otherwise room ends only once the size is strictly
            // greater than MaxCacheSize, so a file of exactly 10,000,000 bytes still accepts one
            // more append with the default size.
            var result = true;
            if (File.Exists(_cacheFile))
            {
                var size = new FileInfo(_cacheFile).Length;
                if (size > MaxCacheSize)
                {
                    result = false;
                }

            }
            return result;
        }

        private bool CacheTooBig()
        {
            var result = false;
            if (File.Exists(_cacheFile))
            {
                var size = new FileInfo(_cacheFile).Length;
                // Example with the defaults: a file of 10,900,000 bytes has no room for appends
                // but is still read, while one of 11,000,001 bytes is deleted on the next read.
                if (size > MaxCacheSize + Overgrowth)
                {
                    result = true;
                }

            }
            return result;
        }


    }
}
