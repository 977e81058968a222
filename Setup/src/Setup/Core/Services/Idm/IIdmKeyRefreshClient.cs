/*
 * Asynchronous access to a JSON Web Key Set and to revoked token identifiers, either as a whole
 * set or as a check of one jti at a time.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;

namespace Setup.Core.Services.Idm;

public interface IIdmKeyRefreshClient
{
    Task<JsonWebKeySet> GetJwkSetAsync(CancellationToken ct = default);

    Task<IReadOnlySet<string>> GetRevokedJtisAsync(CancellationToken ct = default);

    Task<bool> IsJtiRevokedAsync(string jti, CancellationToken ct = default);
}
