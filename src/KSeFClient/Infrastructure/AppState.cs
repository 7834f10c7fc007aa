using System;
using System.Collections.Generic;
using KSeFClient.Models;

namespace KSeFClient.Infrastructure
{
    /// <summary>
    /// Stan globalny programu: bieżąca konfiguracja połączenia, logger, profil NIP i znaczniki
    /// synchronizacji. Config is never null; KSeFAuthService.Initialize may replace it.
    /// </summary>
    public sealed class AppState
    {
        public static AppState Instance { get; } = new AppState();

        private readonly object _cacheLock = new object();
        private Dictionary<string, SessionInvoiceCache> _invoiceCache =
            new Dictionary<string, SessionInvoiceCache>(StringComparer.OrdinalIgnoreCase);

        private AppState()
        {
            Logger = new Logger();
        }

        public KSeFConfig Config { get; set; } = new KSeFConfig();
        public Logger Logger { get; }

        /// <summary>NIP of the loaded profile (mirrors INI [KSeF] ActiveNIP).</summary>
        public string CurrentProfileNIP { get; set; } = "";

        private volatile bool _syncInProgress;
        public bool SyncInProgress
        {
            get { return _syncInProgress; }
            set { _syncInProgress = value; }
        }

        /// <summary>Time of the last export request; default(DateTime) = none since login.</summary>
        public DateTime LastExportTime { get; set; }
        public DateTime QueryRateLimitedUntil { get; set; }

        /// <summary>Replaces the session invoice cache; items without a KSeF number are skipped.</summary>
        public void BuildCache(List<SessionInvoiceCache> items)
        {
            var cache = new Dictionary<string, SessionInvoiceCache>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                if (item != null && !string.IsNullOrEmpty(item.KsefNumber))
                    cache[item.KsefNumber] = item;
            }
            lock (_cacheLock) _invoiceCache = cache;
        }

        /// <summary>Null when the KSeF number is not cached.</summary>
        public SessionInvoiceCache FindInCache(string ksefNumber)
        {
            if (string.IsNullOrEmpty(ksefNumber)) return null;
            lock (_cacheLock)
            {
                SessionInvoiceCache item;
                return _invoiceCache.TryGetValue(ksefNumber, out item) ? item : null;
            }
        }
    }
}
