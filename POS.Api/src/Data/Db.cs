/*
 * Creates opened MySqlConnector connections from the Maria connection string; each OpenAsync call
 * yields a new connection that the caller must dispose.
 */
using Microsoft.Extensions.Configuration;
using MySqlConnector;
using System.Data;

namespace POS.Api.Data
{
    public sealed class Db
    {
        private readonly string _cs;

        public Db(IConfiguration cfg)
        {
            // A missing setting fails when the object is constructed, not at the first query.
            _cs = cfg.GetConnectionString("Maria") ?? throw new InvalidOperationException("Falta ConnectionStrings:Maria");
        }

        public async Task<IDbConnection> OpenAsync(CancellationToken ct = default)
        {
            var conn = new MySqlConnection(_cs);
            await conn.OpenAsync(ct);
            return conn;
        }
    }
}
