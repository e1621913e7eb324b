/*
 * Looks up a file's SHA-256 on the VirusTotal files endpoint and turns the reported engine
 * statistics into a verdict. CheckFile hashes the file and returns an in-memory cache entry if it
 * is younger than 24 hours. Otherwise it calls QueryVirusTotal, which lets one request through at
 * a time and spaces request starts by RateLimitDelayMs. Parsed lookups and not-found answers are
 * cached through CacheResult, while HTTP, network and parse failures come back as ApiError without
 * being cached, so the next call retries them. All state is static and shared by every caller.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace DesktopSecurity
{
    /// <summary>
    /// VirusTotal file analysis - hash lookup + caching + rate limiting
    /// </summary>
    public static class VirusTotalChecker
    {
        /// <summary>
        /// The variable is read on each access, and the hash is appended directly, so an overriding
        /// URL must end with a slash.
        /// </summary>
        private static string VtApiUrl => Environment.GetEnvironmentVariable("EDR_VT_API_URL") ?? "https://www.virustotal.com/api/v3/files/";
        /// <summary>
        /// Malicious and suspicious counts are summed, and the total must reach this value, so 2
        /// detections still give Clean.
        /// </summary>
        private const int DetectionThreshold = 3;
        /// <summary>
        /// One request per 16000 ms allows at most 60000 / 16000 = 3.75 requests a minute.
        /// </summary>
        private const int RateLimitDelayMs = 16000; // VT free: 4 req/min

        private static string ApiKey =>
            Environment.GetEnvironmentVariable("EDR_VT_API_KEY")
            ?? "YOUR_VT_API_KEY";

        // Cache: SHA256 hash -> result (24 hour TTL)
        private static readonly ConcurrentDictionary<string, CachedResult> ResultCache =
            new(StringComparer.OrdinalIgnoreCase);

        // Rate limiter: one request at a time, spaced by RateLimitDelayMs
        private static readonly SemaphoreSlim RateLimiter = new(1, 1);
        /// <summary>
        /// Read and written only while RateLimiter is held, which keeps the spacing check
        /// consistent across threads.
        /// </summary>
        private static DateTime _lastRequest = DateTime.MinValue;

        public enum VtVerdict { Clean, Malicious, Unknown, ApiError, NoApiKey }

        public class VtResult
        {
            public VtVerdict Verdict { get; set; }
            public int Detections { get; set; }
            public int TotalEngines { get; set; }
            public string Hash { get; set; }
            public string Message { get; set; }
            public bool FromCache { get; set; }
        }

        /// <summary>
        /// Only the verdict, count and time are kept, so a cached result reports TotalEngines as 0.
        /// </summary>
        private struct CachedResult
        {
            public VtVerdict Verdict;
            public int Detections;
            public DateTime CachedAt;
        }

        public static VtResult CheckFile(string filePath)
        {
            if (string.IsNullOrEmpty(ApiKey))
                return new VtResult { Verdict = VtVerdict.NoApiKey, Message = "VT API key not set." };

            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return new VtResult { Verdict = VtVerdict.Unknown, Message = "File not found." };

            // The hash doubles as the cache key, and the cache compares keys ignoring case.
            string hash = ComputeSha256(filePath);
            if (string.IsNullOrEmpty(hash))
                return new VtResult { Verdict = VtVerdict.ApiError, Message = "Hash computation failed." };

            // Check cache first
            if (ResultCache.TryGetValue(hash, out var cached))
            {
                var age = DateTime.Now - cached.CachedAt;
                // For example, an entry cached 23.5 hours ago is a hit, and one cached 24.5 hours
                // ago falls through to a fresh query.
                if (age.TotalHours < 24)
                {
                    return new VtResult
                    {
                        Verdict = cached.Verdict,
                        Detections = cached.Detections,
                        Hash = hash,
                        Message = $"[CACHED] {cached.Verdict} ({cached.Detections} detections)",
                        FromCache = true
                    };
                }
            }
            // Reached on a miss or an expired entry, so the stale entry is dropped before the new
            // lookup replaces it.
            ResultCache.TryRemove(hash, out _);

            return QueryVirusTotal(hash);
        }

        private static VtResult QueryVirusTotal(string hash)
        {
            // Wait blocks the calling thread, so concurrent callers queue and each one can add up
            // to 16 seconds of delay.
            RateLimiter.Wait();
            try
            {
                var elapsed = (DateTime.Now - _lastRequest).TotalMilliseconds;
                // For example, if the last request started 5000 ms ago, the thread sleeps 11000
                // ms.
                int wait = RateLimitDelayMs - (int)elapsed;
                if (wait > 0)
                    Thread.Sleep(wait);
                // The timestamp is taken before the HTTP call, so spacing is measured between
                // request starts and not completions.
                _lastRequest = DateTime.Now;

                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                client.DefaultRequestHeaders.Add("x-apikey", ApiKey);

                // .Result blocks synchronously, and a timeout after 15 seconds surfaces as an
                // exception handled by the catch below.
                var response = client.GetAsync(VtApiUrl + hash).Result;

                // A 404 means VirusTotal has no record of the hash, and caching it as Unknown
                // avoids re-querying it for 24 hours.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    CacheResult(hash, VtVerdict.Unknown, 0);
                    return new VtResult { Verdict = VtVerdict.Unknown, Hash = hash, Message = "Not in VT database." };
                }

                if (!response.IsSuccessStatusCode)
                    return new VtResult { Verdict = VtVerdict.ApiError, Hash = hash, Message = $"HTTP {(int)response.StatusCode}" };

                string json = response.Content.ReadAsStringAsync().Result;
                return ParseResponse(json, hash);
            }
            catch (Exception ex)
            {
                return new VtResult { Verdict = VtVerdict.ApiError, Hash = hash, Message = ex.Message };
            }
            finally
            {
                RateLimiter.Release();
            }
        }

        private static VtResult ParseResponse(string json, string hash)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var stats = doc.RootElement
                    .GetProperty("data")
                    .GetProperty("attributes")
                    .GetProperty("last_analysis_stats");

                // Any missing property throws, and the catch turns it into an uncached ApiError.
                int malicious = stats.GetProperty("malicious").GetInt32();
                int suspicious = stats.GetProperty("suspicious").GetInt32();
                int undetected = stats.GetProperty("undetected").GetInt32();
                int harmless = stats.GetProperty("harmless").GetInt32();

                int detections = malicious + suspicious;
                // For example, 2 malicious, 1 suspicious, 60 undetected and 7 harmless give 3
                // detections out of 70, which is Malicious. Other stat categories are left out of
                // the total.
                int total = malicious + suspicious + undetected + harmless;

                VtVerdict verdict = detections >= DetectionThreshold ? VtVerdict.Malicious : VtVerdict.Clean;
                CacheResult(hash, verdict, detections);

                return new VtResult
                {
                    Verdict = verdict,
                    Detections = detections,
                    TotalEngines = total,
                    Hash = hash,
                    Message = $"{detections}/{total} engines detected threat."
                };
            }
            catch (Exception ex)
            {
                return new VtResult { Verdict = VtVerdict.ApiError, Hash = hash, Message = "Parse error: " + ex.Message };
            }
        }

        private static void CacheResult(string hash, VtVerdict verdict, int detections)
        {
            // The indexer overwrites any existing entry and restarts its 24-hour age.
            ResultCache[hash] = new CachedResult
            {
                Verdict = verdict,
                Detections = detections,
                CachedAt = DateTime.Now
            };
        }

        /// <summary>
        /// Any I/O or hashing error returns null, which CheckFile reports as ApiError.
        /// </summary>
        public static string ComputeSha256(string filePath)
        {
            try
            {
                using var sha = System.Security.Cryptography.SHA256.Create();
                // FileShare.ReadWrite lets files still open for writing by other processes be
                // hashed, though their content may change during the read.
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var sb = new StringBuilder(64);
                // The 32 hash bytes become 64 lowercase hex characters.
                foreach (byte b in sha.ComputeHash(stream))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
            catch { return null; }
        }
    }
}
