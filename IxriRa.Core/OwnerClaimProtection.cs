using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace IxriRa.Core
{
    /// <summary>
    /// Protects owner accounts against impersonation through emergency (break-glass) ownership
    /// claims, enforced in the core so every client path is covered.
    ///
    /// For 7 days after such a claim only owners who were already owners before it may
    /// change, remove, demote, deactivate or validate a protected owner.
    /// </summary>
    public static class OwnerClaimProtection
    {
        public const int WindowDays = 7;
        public const string EmergencyKind = "emergency";

        /// <summary>
        /// Snapshot the owners ALREADY in the firm at the moment of an emergency claim, inside the
        /// claim's own transaction so the exemption list and the claim can never disagree.
        /// INSERT OR IGNORE keeps an already-recorded owner from being inserted twice.
        /// </summary>
        public static int Snapshot(SqliteConnection conn, SqliteTransaction tx, long transferId,
                                   int companyId, int claimantUserId)
        {
            // The claimant is left out, so a claim never exempts the one who made it. The return
            // value counts only rows actually inserted, not ignored duplicates.
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // 1 = owner. Every owner of the company except the claimant is recorded.
            cmd.CommandText =
                "INSERT OR IGNORE INTO OwnerClaimProtections (TransferId, UserId)\n" +
                "SELECT @t, Id FROM Users\n" +
                "WHERE  CompanyId = @cid AND IsOwner = 1 AND Id <> @me";
            cmd.Parameters.AddWithValue("@t", transferId);
            cmd.Parameters.AddWithValue("@cid", companyId);
            cmd.Parameters.AddWithValue("@me", claimantUserId);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The end of the exemption window for <paramref name="userId"/>, or null if they were
        /// not recorded as an owner of <paramref name="companyId"/> at any emergency claim, or
        /// the window has already passed.
        ///
        /// When more than one claim is recorded against the same user the MOST RECENT claim wins:
        /// the window is measured from it.
        /// </summary>
        public static DateTimeOffset? ExemptUntil(SqliteConnection conn, SqliteTransaction tx,
                                                  int companyId, int userId, DateTimeOffset nowUtc)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                "SELECT MAX(t.TransferredAt)\n" +
                "FROM   OwnerClaimProtections p\n" +
                "JOIN   OwnerTransfers t ON t.Id = p.TransferId\n" +
                "WHERE  p.UserId = @uid AND t.CompanyId = @cid AND t.Kind = @kind";
            cmd.Parameters.AddWithValue("@uid", userId);
            cmd.Parameters.AddWithValue("@cid", companyId);
            cmd.Parameters.AddWithValue("@kind", EmergencyKind);

            // MAX over no matching rows yields NULL, which reads here as null, so a user never
            // snapshotted gets no exemption. MAX compares the stored text, so it finds the latest
            // claim only while all stamps share one sortable format.
            var claimedAt = cmd.ExecuteScalar() as string;
            if (string.IsNullOrEmpty(claimedAt)) return null;
            return WindowEnd(claimedAt, nowUtc);
        }

        /// <summary>
        /// The end of the window during which an ACTOR may not change, remove, demote, deactivate
        /// or validate this user: the later of <see cref="ExemptUntil"/> and
        /// <see cref="PresentAtClaimUntil"/>, or null when neither applies.
        /// </summary>
        public static DateTimeOffset? ProtectedUntil(SqliteConnection conn, SqliteTransaction tx,
                                                     int companyId, int userId, DateTimeOffset nowUtc)
        {
            DateTimeOffset? a = ExemptUntil(conn, tx, companyId, userId, nowUtc);
            DateTimeOffset? b = PresentAtClaimUntil(conn, tx, companyId, userId, nowUtc);
            if (a == null) return b;
            if (b == null) return a;
            return a >= b ? a : b;
        }

        /// <summary>
        /// The end of the window protecting <paramref name="userId"/> because their account
        /// existed when an emergency claim that did not go to them happened: seven days from the
        /// latest such claim among the 100 most recent. Null if the user is not in the company,
        /// no claim qualifies, or the window has passed.
        /// </summary>
        private static DateTimeOffset? PresentAtClaimUntil(SqliteConnection conn, SqliteTransaction tx,
                                                           int companyId, int userId,
                                                           DateTimeOffset nowUtc)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // A missing row or a NULL CreatedAt means this path does not protect the user; a
            // blank CreatedAt is treated as present at every claim.
            cmd.CommandText =
                "SELECT CreatedAt FROM Users WHERE Id = @uid AND CompanyId = @cid";
            cmd.Parameters.AddWithValue("@uid", userId);
            cmd.Parameters.AddWithValue("@cid", companyId);
            object accountObj = cmd.ExecuteScalar();
            // A user not in this company, or one with a NULL CreatedAt, gets no protection from
            // this path.
            if (accountObj == null || accountObj == DBNull.Value) return null;
            string accountCreatedAt = accountObj as string;
            // A blank CreatedAt leaves targetCreatedAt null, which skips the existence test below,
            // so every claim qualifies.
            DateTimeOffset? targetCreatedAt = string.IsNullOrWhiteSpace(accountCreatedAt)
                ? null
                : ParseUtc(accountCreatedAt);

            // Collect the firm's emergency claims first, then evaluate them once the reader
            // is closed.
            var emergencyClaimStamps = new List<string>();
            // Only the 100 newest claims by Id are read, and claims that went to this user are
            // excluded. Claims older than those never protect through this path.
            using (var recentCmd = conn.CreateCommand())
            {
                recentCmd.Transaction = tx;
                recentCmd.CommandText =
                    "SELECT TransferredAt FROM OwnerTransfers\n" +
                    "WHERE  CompanyId = @cid AND Kind = @kind AND ToUserId <> @uid\n" +
                    "ORDER BY Id DESC LIMIT 100";
                recentCmd.Parameters.AddWithValue("@cid", companyId);
                recentCmd.Parameters.AddWithValue("@kind", EmergencyKind);
                recentCmd.Parameters.AddWithValue("@uid", userId);
                using var recentRdr = recentCmd.ExecuteReader();
                while (recentRdr.Read())
                    emergencyClaimStamps.Add(recentRdr.IsDBNull(0) ? "" : recentRdr.GetString(0));
            }

            DateTimeOffset? chosenStamp = null;
            foreach (var ts in emergencyClaimStamps)
            {
                // A NULL, blank or unreadable TransferredAt counts as a claim made now, so on its
                // own it opens a full 7-day window.
                DateTimeOffset emergencyAt = ParseUtc(ts) ?? nowUtc;
                // The target must have existed at the emergency claim.
                if (targetCreatedAt.HasValue && targetCreatedAt.Value > emergencyAt) continue;
                // The latest qualifying claim anchors the window.
                if (chosenStamp.HasValue && !(emergencyAt > chosenStamp.Value)) continue;
                chosenStamp = emergencyAt;
            }

            if (!chosenStamp.HasValue) return null;

            DateTimeOffset until = chosenStamp.Value.AddDays(WindowDays);
            return until > nowUtc ? until : null;
        }

        /// <summary>
        /// The refusal message when the caller may not act on the target, or null when the
        /// action is allowed: acting on oneself, an unprotected target, or a caller who was
        /// already an owner at the claim.
        /// </summary>
        public static string? Refuse(SqliteConnection conn, SqliteTransaction tx, int companyId,
                                     int callerUserId, int targetUserId, DateTimeOffset nowUtc,
                                     string actionPhrase)
        {
            // Acting on oneself is always allowed, before any lookup.
            if (callerUserId == targetUserId) return null;
            var until = ProtectedUntil(conn, tx, companyId, targetUserId, nowUtc);
            if (until == null) return null;

            // Only the snapshot exemption frees the caller. A caller who was merely present at a
            // claim is not exempt.
            var exempt = ExemptUntil(conn, tx, companyId, callerUserId, nowUtc);
            if (exempt != null) return null;

            // The date shown is the UTC calendar day of the window end.
            return $"That profile cannot {actionPhrase} until {until.Value.UtcDateTime:yyyy-MM-dd} " +
                   "because ownership of this firm was claimed in an emergency while they were away. " +
                   "Until then only someone who was already an owner before that claim can do it.";
        }

        private static DateTimeOffset? WindowEnd(string claimedIso, DateTimeOffset nowUtc)
        {
            // An unreadable stamp is treated as a claim made now, which gives a full window ending
            // at nowUtc plus 7 days.
            if (!DateTimeOffset.TryParse(claimedIso, CultureInfo.InvariantCulture,
                                         DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var claimed))
                claimed = nowUtc;
            var until = claimed.AddDays(WindowDays);
            // The comparison is strict, so at exactly 7 days after the claim the window has
            // closed.
            return until > nowUtc ? until : null;
        }

        // Stored timestamps are invariant text read as UTC; unparseable input returns null.
        private static DateTimeOffset? ParseUtc(string? s)
        {
            // TryParse returns false for null, so a null input yields null.
            if (DateTimeOffset.TryParse(s,
                                        CultureInfo.InvariantCulture,
                                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                                        out var v))
                return v;
            return null;
        }
    }
}
