/*
 * Keeps per-lab, per-user dashboard view settings as one JSON dictionary in a single application
 * setting. Load and Save each reread the whole map through ReadMap, so Save replaces only the
 * entry for its lab/user key and leaves the other entries as they were. A missing, unreadable or
 * null entry makes Load return Default instead.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using QcMain.Properties;

namespace QcMain.Services
{
    public class QcDashboardUiState
    {
        public bool DeviceView { get; set; }
        public string DeptFilter { get; set; }
        public string StatusFilter { get; set; }
        public string SearchText { get; set; }
        public int StatusMode { get; set; }
        public int PeriodDays { get; set; }

        public static QcDashboardUiState Default()
        {
            return new QcDashboardUiState
            {
                DeviceView = true,
                DeptFilter = "همه بخش\u200Cها",
                StatusFilter = "همه وضعیت\u200Cها",
                SearchText = "",
                StatusMode = 0,
                PeriodDays = 30
            };
        }
    }

    public static class QcDashboardUiStateStore
    {
        public static QcDashboardUiState Load(string labCode, string username)
        {
            var map = ReadMap();
            string key = MakeKey(labCode, username);
            QcDashboardUiState state;
            // A key that is present but stores a JSON null is treated the same as a missing key.
            if (map.TryGetValue(key, out state) && state != null) return state;
            return QcDashboardUiState.Default();
        }

        public static void Save(string labCode, string username, QcDashboardUiState state)
        {
            // A null state is ignored, so the stored entry for this key stays as it was.
            if (state == null) return;
            var map = ReadMap();
            map[MakeKey(labCode, username)] = state;
            // Serialization or settings-save errors are swallowed, so the only effect of a failure
            // is that the state is not persisted.
            try
            {
                Settings.Default.DashboardUiStatesJson = JsonConvert.SerializeObject(map);
                Settings.Default.Save();
            }
            catch { }
        }

        private static string MakeKey(string labCode, string username)
        {
            // Null parts become empty strings and surrounding whitespace is trimmed, so lab " L1 "
            // with a null user gives the key "L1|".
            return (labCode ?? "").Trim() + "|" + (username ?? "").Trim();
        }

        private static Dictionary<string, QcDashboardUiState> ReadMap()
        {
            try
            {
                string raw = Settings.Default.DashboardUiStatesJson;
                // A blank setting, a null parse result and a parse exception all yield an empty
                // map, so a corrupt value is overwritten by the next Save.
                if (string.IsNullOrWhiteSpace(raw)) return new Dictionary<string, QcDashboardUiState>(StringComparer.OrdinalIgnoreCase);
                return JsonConvert.DeserializeObject<Dictionary<string, QcDashboardUiState>>(raw)
                    ?? new Dictionary<string, QcDashboardUiState>(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new Dictionary<string, QcDashboardUiState>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
