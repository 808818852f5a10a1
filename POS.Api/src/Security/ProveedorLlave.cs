/*
 * Embeds a fixed PEM-encoded public key in code rather than reading it from configuration.
 */
namespace POS.Api.Security;

public static class ProveedorLlave
{
    /// <summary>
    /// Because this is a const, its text is copied into calling assemblies at compile time, so
    /// changing it means rebuilding them.
    /// </summary>
    public const string PublicaPem = @"-----BEGIN PUBLIC KEY-----
MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAvFDg40cLwXklQyWrTlNY
p0zVFqG4/uKX8PXyspJ7+3X5M7X4TeFjTYsG5fH50W1Cu/XoAGAC8dfhbhZYEn8m
UDy/SZMFOgTeM377C1Y++j3udITgom4SrBSKjG9XVtCFLq4+KqFai7miKXTwMbJw
kGFqNy/byYfei/XfgmGG+Jc9tgA3qz7jT1p4nLTWpDJBBTjnUU0KiEU7DwihmMjK
YoLrmOV6CqD3t1PutiOxwaSdWaGmE7RTY/w6Tw8ZfhlYiysi8kPgsOcjKSqsj1oI
G584crvkBuxkOn3yA9ja6sAGXJzQdQ4P0Hms32FXrORdWkpI7TsXYDlAwK7q6owM
lQIDAQAB
-----END PUBLIC KEY-----";
}
