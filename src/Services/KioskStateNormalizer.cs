/*
 * Maps free-form kiosk state strings and error messages onto a small set of upper-case state
 * codes. NormalizeKioskState first matches the raw state with spaces, hyphens and underscores
 * removed. Only when that fails does it consult MapErrorToKioskState on the accompanying message,
 * and it accepts just the three blocking outcomes from it. NormalizeState is a separate, stricter
 * cleanup that keeps letters and digits only and maps no aliases.
 */
using System;
using System.Linq;

namespace ReactFast.Services
{
    public static class KioskStateNormalizer
    {
        public static string NormalizeState(string state)
        {
            if (string.IsNullOrWhiteSpace(state)) return string.Empty;
            // Every non-alphanumeric character is dropped, so " lead-created " becomes
            // "LEADCREATED"; no alias table is applied here.
            var cleaned = new string(state.Trim().Where(char.IsLetterOrDigit).ToArray());
            return cleaned.ToUpperInvariant();
        }

        public static string NormalizeKioskState(string raw, string contextMessage = null)
        {
            // Null or blank input becomes WAITING, which matches no case below and is returned as
            // is unless the context message maps to a blocking state.
            var s = (raw ?? "").Trim();
            if (string.IsNullOrWhiteSpace(s))
                s = "WAITING";

            var upper = s.ToUpperInvariant();
            // Collapsing separators lets "Not Paid", "not-paid" and "NOT_PAID" all reach the
            // NOTPAID case.
            var collapsed = upper.Replace(" ", "").Replace("-", "").Replace("_", "");

            switch (collapsed)
            {
                case "DOUBLEBADGE":
                    return "DOUBLEBADGE";
                case "REQUIRESFULLPAYMENT":
                case "PAYMENTREQUIRED":
                case "NOTFULLYPAID":
                case "NOTPAID":
                case "OUTSTANDINGBALANCE":
                    return "REQUIRESFULLPAYMENT";
                case "LEADCREATED":
                case "LEADCAPTURED":
                    // This canonical code keeps its underscore, unlike the other codes returned by
                    // the switch.
                    return "LEAD_CREATED";
                case "ATTENDANCEOK":
                case "ATTENDANCERECORDED":
                case "ATTENDANCE":
                case "ATTENDANCECREATED":
                    return "ATTENDANCE";
                case "BLACKLISTED":
                case "BLACKLIST":
                case "PARTICIPANTTYPEBLACKLIST":
                case "PARTICIPANTTYPEBLACKLISTED":
                    return "BLACKLIST";
            }

            if (!string.IsNullOrWhiteSpace(contextMessage))
            {
                var mapped = MapErrorToKioskState(contextMessage);
                // DENIED, the fallback of MapErrorToKioskState, is ignored here, so an unmatched
                // message never overrides the raw state.
                if (mapped == "DOUBLEBADGE" || mapped == "REQUIRESFULLPAYMENT" || mapped == "BLACKLIST")
                    return mapped;
            }

            // Unrecognised states come back upper-cased with their separators intact, e.g.
            // "printing done" gives "PRINTING DONE".
            return upper;
        }

        public static string MapErrorToKioskState(string message)
        {
            var m = (message ?? "").ToLowerInvariant();

            // Groups are checked in order, so a message that mentions both a duplicate and a
            // payment is classified as DOUBLEBADGE. Matching is by substring, so a phrase such as
            // "has already" matches anywhere in the message.
            if (m.Contains("doublebadge") ||
                m.Contains("duplicate") ||
                m.Contains("already printed") ||
                m.Contains("already generated") ||
                m.Contains("already has") ||
                m.Contains("has already") ||
                m.Contains("already one") ||
                m.Contains("already checked in") ||
                m.Contains("already attended") ||
                m.Contains("badge already") ||
                m.Contains("badge exists") ||
                m.Contains("already scanned"))
                return "DOUBLEBADGE";

            if (m.Contains("requiresfullpayment") ||
                m.Contains("requires full payment") ||
                m.Contains("demands full payment") ||
                m.Contains("full payment") ||
                m.Contains("payment required") ||
                m.Contains("not fully paid") ||
                m.Contains("not paid") ||
                m.Contains("unpaid") ||
                m.Contains("outstanding") ||
                m.Contains("open balance") ||
                m.Contains("balance due") ||
                m.Contains("all paid") ||
                m.Contains("amount due"))
                return "REQUIRESFULLPAYMENT";

            // The German clause needs all three words somewhere in the message, in any order and
            // not necessarily adjacent.
            if (m.Contains("participant_type_blacklist") ||
                m.Contains("participant type not allowed") ||
                (m.Contains("teilnehmerart") && m.Contains("nicht") && m.Contains("erlaubt")))
                return "BLACKLIST";

            if (m.Contains("blacklist"))
                return "BLACKLIST";

            // A message matching none of the lists, including a null or empty one, yields DENIED.
            return "DENIED";
        }
    }
}
