/*
 * Converts the parsed status.json object into typed fields. FromJson reads the top-level scalars,
 * then builds each nested block (completion, attention, account) only when that key holds a JSON
 * object; otherwise the field stays null. The Get helpers return null, 0 or false for missing keys
 * or wrong types instead of throwing, and GetString also accepts numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TalbeRa
{
    /// <summary>
    /// One reading of status.json written by the status engine. Keys are the camelCase of the
    /// member names; times are epoch milliseconds.
    /// </summary>
    internal sealed class StatusSnapshot
    {
        /// <summary>
        /// 0 when absent or not a number.
        /// </summary>
        public long GeneratedAt;
        public string State;
        public string StateLabel;
        public string Tooltip;
        public string SessionTitle;
        public CompletionAlert Completion;
        public AttentionAlert Attention;
        public AccountInfo Account;

        /// <summary>Missing or mistyped fields stay at their defaults.</summary>
        public static StatusSnapshot FromJson(Dictionary<string, object> json)
        {
            StatusSnapshot snapshot = new StatusSnapshot();
            snapshot.GeneratedAt = GetLong(json, "generatedAt");
            snapshot.State = GetString(json, "state");
            snapshot.StateLabel = GetString(json, "stateLabel");
            snapshot.Tooltip = GetString(json, "tooltip");
            snapshot.SessionTitle = GetString(json, "sessionTitle");

            // A missing, null, array or other non-object value leaves Completion null, so readers
            // must check it.
            Dictionary<string, object> completion = GetObject(json, "completion");
            if (completion != null)
            {
                CompletionAlert alert = new CompletionAlert();
                alert.Key = GetString(completion, "key");
                alert.At = GetLong(completion, "at");
                alert.SessionId = GetString(completion, "sessionId");
                alert.Title = GetString(completion, "title");
                alert.Main = GetBool(completion, "main");
                snapshot.Completion = alert;
            }

            Dictionary<string, object> attention = GetObject(json, "attention");
            if (attention != null)
            {
                AttentionAlert alert = new AttentionAlert();
                alert.Key = GetString(attention, "key");
                alert.Kind = GetString(attention, "kind");
                alert.At = GetLong(attention, "at");
                alert.ToolName = GetString(attention, "toolName");
                alert.SessionId = GetString(attention, "sessionId");
                alert.Title = GetString(attention, "title");
                alert.Main = GetBool(attention, "main");
                alert.PendingCount = (int)GetLong(attention, "pendingCount");
                snapshot.Attention = alert;
            }

            Dictionary<string, object> account = GetObject(json, "account");
            if (account != null)
            {
                AccountInfo info = new AccountInfo();
                info.Status = GetString(account, "status");
                info.Error = GetString(account, "error");
                info.Balance = GetString(account, "balance");
                info.BonusBalance = GetString(account, "bonusBalance");
                info.Currency = GetString(account, "currency");
                info.FetchedAt = GetLong(account, "fetchedAt");
                info.TopUpUrl = GetString(account, "topUpUrl");
                snapshot.Account = info;
            }
            return snapshot;
        }

        private static Dictionary<string, object> GetObject(Dictionary<string, object> json, string key)
        {
            object value;
            // The as-cast also turns a present key holding a non-object value into null.
            return json.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        /// <summary>A number is turned into its invariant text, so balances may be strings or numbers.</summary>
        private static string GetString(Dictionary<string, object> json, string key)
        {
            object value;
            // A JSON null and a missing key both give null.
            if (!json.TryGetValue(key, out value) || value == null)
            {
                return null;
            }
            if (value is double)
            {
                // "R" gives round-trip text in the invariant culture, so 12.5 becomes "12.5" and
                // 100 becomes "100" whatever the system locale.
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            }
            // Booleans, objects and arrays are not strings, so the as-cast gives null for them.
            return value as string;
        }

        /// <summary>A missing, non-numeric or out-of-range value gives 0.</summary>
        private static long GetLong(Dictionary<string, object> json, string key)
        {
            object value;
            if (!json.TryGetValue(key, out value) || !(value is double))
            {
                return 0;
            }
            double d = (double)value;
            // The fractional part is truncated toward zero, so 1712.9 becomes 1712. The bounds
            // themselves are excluded and give 0.
            return d > long.MinValue && d < long.MaxValue ? (long)d : 0;
        }

        private static bool GetBool(Dictionary<string, object> json, string key)
        {
            object value;
            // Only a JSON true gives true. false, a missing key, or the string "true" all give
            // false.
            return json.TryGetValue(key, out value) && value is bool && (bool)value;
        }
    }

    /// <summary>The latest finished task (status.json "completion").</summary>
    internal sealed class CompletionAlert
    {
        public string Key;
        public long At;
        public string SessionId;
        public string Title;
        public bool Main;
    }

    /// <summary>What waits for the user (status.json "attention"): an approval or a question.</summary>
    internal sealed class AttentionAlert
    {
        public string Key;
        public string Kind;
        public long At;
        public string ToolName;
        public string SessionId;
        public string Title;
        public bool Main;
        public int PendingCount;
    }

    /// <summary>The account balance block (status.json "account").</summary>
    internal sealed class AccountInfo
    {
        public string Status;
        public string Error;
        public string Balance;
        public string BonusBalance;
        public string Currency;
        public long FetchedAt;
        public string TopUpUrl;
    }
}
