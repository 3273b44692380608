/*
 * Stamps a result set with an end time if it has none, then serializes it to JSON and logs it to
 * the local database as a "Result" message; a null result writes nothing.
 */
using System;
using System.Threading.Tasks;
using Lornevex.Library.Modules.Builtin.ResultSerialization;
using Lornevex.Library.Utility;
using Calbenex.DAL.Test;

namespace Lornevex.Library.Main.Extensions
{
    internal static class LocalDatabaseExtensions
    {
        public static async Task WriteResultAsync(this LocalDatabase db, BasicResults results)
        {
            if (results == null)
                return;

            results.FlushLog();

            // Zero ticks counts as an unset end time, so it is filled with the current UTC time.
            if (results.EndTime.Ticks == 0)
                results.EndTime = DateTimeOffset.UtcNow;

            var serializer = new JsonFormatSerializer();
            await db.LogMessage("Result", serializer.SerializeResults(results));
        }
    }
}
