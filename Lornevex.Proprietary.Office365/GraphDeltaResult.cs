using System.Collections.Generic;
using System.Linq;

namespace Lornevex.Proprietary.Office365;

/// <param name="Items">Items returned by the delta query.</param>
/// <param name="DeltaLink">URL that can be used with a subsequent delta query
/// to resume incremental sync from this point.</param>
internal sealed record GraphDeltaResult<T>(List<T> Items, string DeltaLink);
