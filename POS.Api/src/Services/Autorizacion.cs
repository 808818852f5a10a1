/*
 * Maps API requests to permission names and checks a token against them. PermisoRequerido walks an
 * ordered list of path-prefix rules and returns the first match, so more specific prefixes must
 * stay above broader ones; null means no named permission is required. Tiene then grants admin
 * everything and otherwise looks for an exact entry in the comma-separated Permisos list.
 */
namespace POS.Api.Services;
public static class Autorizacion
{
    /// <summary>
    /// Entries are trimmed and empty ones dropped, so "ventas, corte," yields ventas and corte;
    /// matching is exact and case-sensitive, and null Permisos grants nothing except to admin.
    /// </summary>
    public static bool Tiene(TokenStore.TokenInfo info, string permiso)
    {
        if (info.Rol == "admin") return true;
        foreach (var p in (info.Permisos ?? "")
                 .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (p == permiso) return true;
        return false;
    }
    /// <summary>
    /// The method must arrive in uppercase, since comparisons are exact; anything else, such as
    /// GET, counts as a read. For /api/inventario/producto/5, DELETE gives inventario_eliminar, PUT
    /// inventario_editar and GET inventario, while /api/inventario/entrada is caught by its own
    /// rule before the generic /api/inventario one.
    /// </summary>
    public static string? PermisoRequerido(string metodo, string path)
    {
        bool esPost = metodo == "POST";
        bool esPut = metodo == "PUT";
        bool esDel = metodo == "DELETE";
        bool esEscritura = esPost || esPut || esDel;
        if (path.StartsWith("/api/usuarios/logout")) return null;
        if (path.StartsWith("/api/inventario/eliminar-lote")) return "inventario_eliminar";
        if (path.StartsWith("/api/inventario/sin-movimiento")) return "inventario";
        if (path.StartsWith("/api/inventario/producto"))
            return esDel ? "inventario_eliminar" : (esEscritura ? "inventario_editar" : "inventario");
        if (path.StartsWith("/api/inventario/inicio")) return "inventario_editar";
        if (path.StartsWith("/api/inventario/entrada")) return "inventario_entradas";
        if (path.StartsWith("/api/inventario/baja")) return "inventario_bajas";
        if (path.StartsWith("/api/inventario/excel")) return "inventario_importar";
        if (path.StartsWith("/api/inventario")) return "inventario";
        if (path.StartsWith("/api/facturas")) return "inventario_entradas";
        // Image reads under /api/productos/ need no permission; only writes require
        // inventario_editar.
        if (path.StartsWith("/api/productos/") && path.EndsWith("/imagen")) return esEscritura ? "inventario_editar" : null;
        if (path.StartsWith("/api/ventas/") && path.Contains("/cancelar")) return "ventas_cancelar";
        if (path.StartsWith("/api/ventas/pausadas")) return "ventas_pausar";
        // Only POST is restricted for other /api/ventas paths; any other method falls through
        // every later rule and ends with null.
        if (path.StartsWith("/api/ventas") && esPost) return "ventas";
        if (path.StartsWith("/api/fonda/") && path.Contains("/cancelar")) return "fonda_cancelar";
        if (path.StartsWith("/api/fonda")) return "fonda";
        if (path.StartsWith("/api/reportes/ventas")) return "reportes";
        if (path.StartsWith("/api/reportes")) return "reportes_utilidad";
        // A turnos path containing /corte matches here before the cerrar and movimiento rules
        // below are reached.
        if (path.StartsWith("/api/turnos/") && path.Contains("/corte")) return "corte";
        if (path.StartsWith("/api/auditoria")) return "usuarios";
        if (path.StartsWith("/api/cuentas-pagar")) return "usuarios";
        if (path.StartsWith("/api/turnos/") && path.Contains("/cerrar")) return "corte_cerrar";
        if (path.StartsWith("/api/turnos/") && path.Contains("/movimiento")) return "corte_movimientos";
        if (path.StartsWith("/api/turnos")) return "corte";
        // Client paths with /abono or /liquidar need clientes_abonos; other client paths fall
        // through to the next rule, which asks for clientes only on writes.
        if (path.StartsWith("/api/clientes/"))
            if (path.Contains("/abono") || path.Contains("/liquidar")) return "clientes_abonos";
        if (path.StartsWith("/api/clientes") && esEscritura) return "clientes";
        if (path.StartsWith("/api/usuarios")) return "usuarios";
        if (path.StartsWith("/api/config/smtp")) return "usuarios";
        if (path.StartsWith("/api/negocio") && esEscritura) return "negocio";
        // Reads of /api/cajas need no permission unless the path contains /todas.
        if (path.StartsWith("/api/cajas")) return (esEscritura || path.Contains("/todas")) ? "cajas" : null;
        if (path.StartsWith("/api/impresoras") && esEscritura) return "usuarios";
        if (path.StartsWith("/api/respaldo")) return "usuarios";
        if (path.StartsWith("/api/actualizacion")) return "usuarios";
        if (path.StartsWith("/api/mantenimiento")) return "usuarios";
        if (path.StartsWith("/api/licencia")) return "usuarios";
        if (path.StartsWith("/api/pago-mp/app-config") && esEscritura) return "usuarios";
        if (path.StartsWith("/api/pago-mp/config") && esEscritura) return "usuarios";
        if (path.StartsWith("/api/pago-mp/device")) return "usuarios";
        if (path.StartsWith("/api/pago-mp/oauth")) return "usuarios";
        if (path.StartsWith("/api/pago-mp/terminales")) return "usuarios";
        if (path.StartsWith("/api/pago-mp/webhook-config")) return "usuarios";
        if (path.StartsWith("/api/pago-mp/relay-config")) return "usuarios";
        if (path.StartsWith("/api/soporte/lista")) return "usuarios";
        return null;
    }
}
