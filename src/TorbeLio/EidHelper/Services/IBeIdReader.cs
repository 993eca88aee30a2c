/*
 * Defines the asynchronous card-reading contract used by /read-eid.
 */
using TorbeLio.EidHelper.Models;

namespace TorbeLio.EidHelper.Services;

public interface IBeIdReader
{
    Task<EidReadResult> ReadAsync(CancellationToken cancellationToken = default);
}
