/*
 * Keeps per-lab, per-user serum-control page filters as one JSON dictionary in an application
 * setting. Load and Save each reread the full map through ReadMap, so saving one key keeps the
 * entries of the other users. Any missing or unreadable entry falls back to Default.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using QcMain.Properties;

namespace QcMain.Services
{
    public class QcSerumControlUiState
    {
        public int FormIndex { get; set; }
        public int StatusIndex { get; set; }
        public string SearchText { get; set; }

        public static QcSerumControlUiState Default()
        {
            return new QcSerumControlUiState
            {
                FormIndex = 0,
                StatusIndex = 0,
                SearchText = ""
            };
        }
    }

    public static class QcSerumControlUiStateStore
    {
        public static QcSerumControlUiState Load(string labCode, string username)
        {
            var map = ReadMap();
            string key = MakeKey(labCode, username);
            QcSerumControlUiState state;
            // A key present with a JSON null value is treated as missing.
            if (map.TryGetValue(key, out state) && state != null) return state;
            return QcSerumControlUiState.Default();
        }

        public static void Save(string labCode, string username, QcSerumControlUiState state)
        {
            // A null state is ignored and the stored entry stays as it was.
            if (state == null) return;
            var map = ReadMap();
            map[MakeKey(labCode, username)] = state;
            // Errors while serializing or saving settings are swallowed, leaving the state
            // unpersisted.
            try
            {
                Settings.Default.SerumControlUiStatesJson = JsonConvert.SerializeObject(map);
                Settings.Default.Save();
            }
            catch { }
        }

        private static string MakeKey(string labCode, string username)
        {
            // Null parts become empty strings and both parts are trimmed, so lab "L1" with user "
            // ali " gives "L1|ali".
            return (labCode ?? "").Trim() + "|" + (username ?? "").Trim();
        }

        private static Dictionary<string, QcSerumControlUiState> ReadMap()
        {
            try
            {
                string raw = Settings.Default.SerumControlUiStatesJson;
                // A blank setting, a null result and a parse failure all give an empty map, so bad
                // stored JSON is replaced by the next Save.
                if (string.IsNullOrWhiteSpace(raw)) return new Dictionary<string, QcSerumControlUiState>(StringComparer.OrdinalIgnoreCase);
                return JsonConvert.DeserializeObject<Dictionary<string, QcSerumControlUiState>>(raw)
                    ?? new Dictionary<string, QcSerumControlUiState>(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new Dictionary<string, QcSerumControlUiState>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
