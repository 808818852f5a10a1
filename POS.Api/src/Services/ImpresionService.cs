/*
 * Builds ESC/POS byte streams from lists of text lines and sends them over a raw TCP socket to
 * network printers. RenderTexto turns (text, bold, centered) tuples into IBM437 bytes. EnviarAsync
 * delivers them and reports failure as a tuple instead of throwing. ProbarAsync and
 * ImprimirVentaAsync each build one ticket for one printer. ImprimirComandaAsync spreads a kitchen
 * order's pending items across printers by department and marks items as sent only after their
 * printer's send succeeds.
 */
using System.Net.Sockets;
using System.Text;
using Dapper;
using POS.Api.Data;

namespace POS.Api.Services;

/// Impresión directa por socket crudo (ESC/POS).
public class ImpresionService
{
    private readonly Db _db;

    public ImpresionService(Db db) 
    { 
        _db = db; 
    }

    /// <summary>
    /// Runs once before any member of the type is used, so the provider is registered before
    /// RenderTexto asks for the code page by name.
    /// </summary>
    static ImpresionService()
    {
        // Registrar el proveedor de codificación de CodePages.
        // Es vital para poder usar IBM437 (PC437 Latin-US) correctamente.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    // ───── Codificación ESC/POS ─────
    static readonly byte[] ESC_RESET = { 0x1B, 0x40 };
    static readonly byte[] BOLD_ON = { 0x1B, 0x45, 0x01 };
    static readonly byte[] BOLD_OFF = { 0x1B, 0x45, 0x00 };
    static readonly byte[] CENTER = { 0x1B, 0x61, 0x01 };
    static readonly byte[] LEFT = { 0x1B, 0x61, 0x00 };
    static readonly byte[] CUT = { 0x1D, 0x56, 0x00 };

    /// <summary>
    /// Null and DBNull both become an empty string, so callers can test Length &gt; 0 or compare
    /// with "red" without their own null checks.
    /// </summary>
    private static string Str(dynamic? o) => o == null || o is DBNull ? "" : (Convert.ToString(o) ?? "");

    /// Render de texto plano → bytes ESC/POS.
    public static byte[] RenderTexto(List<(string Txt, bool Bold, bool Center)> lineas)
    {
        using var ms = new MemoryStream();
        var enc = Encoding.GetEncoding("IBM437");
        void B(byte[] b) => ms.Write(b, 0, b.Length);
        // Starts every job with a printer reset so bold or alignment left by an earlier job does
        // not carry over.
        B(ESC_RESET);
        foreach (var (txt, bold, center) in lineas)
        {
            // Alignment persists on the printer, so it is sent for every line, and bold is
            // switched off right after each bold line so it never leaks into the next one.
            B(center ? CENTER : LEFT);
            if (bold) B(BOLD_ON);
            var data = enc.GetBytes(txt + "\n");
            ms.Write(data, 0, data.Length);
            if (bold) B(BOLD_OFF);
        }
        // Restores left alignment and feeds three blank lines before the cut command ends the
        // ticket.
        B(LEFT);
        B(new byte[] { 0x0A, 0x0A, 0x0A });
        B(CUT);
        return ms.ToArray();
    }

    /// <summary>
    /// Never throws: any exception, including the timeout, comes back as (false, message).
    /// </summary>
    public static async Task<(bool ok, string? error)> EnviarAsync(string host, int puerto, byte[] bytes)
    {
        try
        {
            using var tcp = new TcpClient();
            // A single 4000 ms token covers connect, write and flush together, not each step
            // separately.
            using var cts = new CancellationTokenSource(4000);
            await tcp.ConnectAsync(host, puerto, cts.Token);
            using var ns = tcp.GetStream();
            await ns.WriteAsync(bytes, cts.Token);
            await ns.FlushAsync(cts.Token);
            return (true, null);
        }
        catch (Exception e) { return (false, e.Message); }
    }

    public async Task<(bool ok, string? error)> ProbarAsync(dynamic imp)
    {
        // Only "red" printers can be reached by socket; any other type returns a message instead
        // of printing.
        if (Str(imp.tipo) != "red")
            return (false, "Las impresoras Windows se prueban desde la terminal (window.print).");
        string host = Str(imp.host);
        int puerto = (int)imp.puerto;
        var lineas = new List<(string, bool, bool)>
        {
            ("*** POS - PRUEBA ***", true, true),
            ("Impresora: " + Str(imp.nombre), false, true),
            ($"Host: {host}:{puerto}", false, true),
            ($"Fecha: {DateTime.Now:dd/MM/yyyy HH:mm:ss}", false, true),
            ("Impresora OK.", false, false),
        };
        return await EnviarAsync(host, puerto, RenderTexto(lineas));
    }

    /// Imprime el ticket de una venta en una impresora de red.
    public async Task<(bool ok, string? error)> ImprimirVentaAsync(long ventaId, int impresoraId)
    {
        using var c = await _db.OpenAsync();
        // An inactive or unknown printer id and a non-network printer both give the same "not
        // available" result.
        var imp = await c.QueryFirstOrDefaultAsync("SELECT * FROM impresoras WHERE id=@id AND activa=1", new { id = impresoraId });
        if (imp == null || Str(imp.tipo) != "red") return (false, "Impresora no disponible.");
        string host = Str(imp.host);
        int puerto = (int)imp.puerto;
        // The business name comes from the negocio row with id 1 via a LEFT JOIN, so the sale
        // still prints with an empty header if that row is missing.
        var v = await c.QueryFirstOrDefaultAsync(@"
            SELECT v.folio, v.total, v.creado_en, v.cliente_nombre, v.telefono, v.direccion, n.nombre AS negocio
            FROM ventas v LEFT JOIN negocio n ON n.id=1 WHERE v.id=@id", new { id = ventaId });
        if (v == null) return (false, "Venta no encontrada.");
        var items = (await c.QueryAsync("SELECT descripcion, cantidad, precio_unit, importe FROM venta_detalle WHERE venta_id=@id", new { id = ventaId })).ToList();
        // A null creation time falls back to the current time.
        DateTime fecha = v.creado_en != null ? (DateTime)v.creado_en : DateTime.Now;
        var lineas = new List<(string, bool, bool)>();
        lineas.Add((Str(v.negocio), true, true));
        lineas.Add(($"Ticket: {Str(v.folio)}", false, true));
        lineas.Add((fecha.ToString("dd/MM/yyyy HH:mm"), false, true));
        // The delivery block appears only when a customer name exists; phone and address are each
        // added only if present.
        if (Str(v.cliente_nombre).Length > 0)
        {
            lineas.Add(("*** DOMICILIO ***", true, true));
            lineas.Add((Str(v.cliente_nombre), false, true));
            if (Str(v.telefono).Length > 0) lineas.Add(($"Tel: {Str(v.telefono)}", false, true));
            if (Str(v.direccion).Length > 0) lineas.Add(($"Dir: {Str(v.direccion)}", false, true));
        }
        lineas.Add(("--------------------------------", false, false));
        foreach (var d in items)
        {
            decimal cant = (decimal)d.cantidad, pu = (decimal)d.precio_unit, importe = (decimal)d.importe;
            lineas.Add((Str(d.descripcion), false, false));
            // For example, importe 71 prints as "$71.00"; N2 follows the current culture's
            // separators.
            lineas.Add(($"  {cant} x ${pu:N2}   ${importe:N2}", false, false));
        }
        lineas.Add(("--------------------------------", false, false));
        // The printed total is the stored sale total, not a sum of the item lines.
        decimal total = (decimal)v.total;
        lineas.Add(($"TOTAL: ${total:N2}", true, false));
        lineas.Add(("¡Gracias por su compra!", false, true));
        return await EnviarAsync(host, puerto, RenderTexto(lineas));
    }

    /// <summary>Imprime una comanda de cocina por impresora según el departamento de cada platillo.</summary>
    public async Task<int> ImprimirComandaAsync(long comandaId)
    {
        using var c = await _db.OpenAsync();
        // Only 'pendiente' items are read, ordered by diner and then id; a null or blank
        // department becomes ''.
        var items = (await c.QueryAsync(@"
            SELECT cd.id, cd.descripcion, cd.cantidad, cd.notas, cd.comensal,
                   COALESCE(TRIM(p.departamento),'') AS depto
            FROM comanda_detalle cd
            LEFT JOIN productos p ON p.id = cd.producto_id
            WHERE cd.comanda_id=@id AND cd.estado='pendiente'
            ORDER BY cd.comensal, cd.id", new { id = comandaId })).ToList();
        // Returns 0 when nothing is pending, the order is missing or no printer is active, the
        // same value as when every send fails.
        if (items.Count == 0) return 0;
        var com = await c.QueryFirstOrDefaultAsync(@"
            SELECT c.id, c.tipo, COALESCE(m.numero,'') AS mesa, u.nombre AS mesero, c.abierto_en
            FROM comandas c
            LEFT JOIN mesas m ON m.id=c.mesa_id
            LEFT JOIN usuarios u ON u.id=c.usuario_id
            WHERE c.id=@id", new { id = comandaId });
        if (com == null) return 0;
        var impresoras = (await c.QueryAsync("SELECT * FROM impresoras WHERE activa=1")).ToList();
        if (impresoras.Count == 0) return 0;
        // departamento → impresora, por mapa configurable (depto_impresora)
        var mapa = (await c.QueryAsync("SELECT departamento, impresora_id FROM depto_impresora")).ToList();
        // Resolves a printer in this order: a case-insensitive match in depto_impresora, then the
        // first active printer whose zona is "cocina", then the first active printer. A mapped id
        // may name an inactive printer; its items are then skipped below and stay pending.
        int ImprPara(string depto)
        {
            var m = mapa.FirstOrDefault(x => string.Equals(Str(x.departamento), depto, StringComparison.OrdinalIgnoreCase));
            if (m != null) return (int)m.impresora_id;
            var cocina = impresoras.FirstOrDefault(i => string.Equals(Str(i.zona), "cocina", StringComparison.OrdinalIgnoreCase));
            if (cocina != null) return (int)cocina.id;
            return (int)impresoras[0].id;
        }
        // Groups items by printer id so each printer gets one slip.
        var porImpr = new Dictionary<int, List<dynamic>>();
        foreach (var x in items)
        {
            int impId = ImprPara(Str(x.depto));
            if (!porImpr.ContainsKey(impId)) porImpr[impId] = new List<dynamic>();
            porImpr[impId].Add(x);
        }

        string tipoCom = Str(com.tipo);
        string mesaCom = Str(com.mesa);
        string mesero = Str(com.mesero);
        DateTime abierto = com.abierto_en != null ? (DateTime)com.abierto_en : DateTime.Now;
        int impresos = 0;
        foreach (var kv in porImpr)
        {
            var imp = impresoras.FirstOrDefault(x => (int)x.id == kv.Key);
            if (imp == null || Str(imp.tipo) != "red") continue;
            string host = Str(imp.host);
            int puerto = (int)imp.puerto;
            var lineas = new List<(string, bool, bool)>
            {
                ("*** COMANDA ***", true, true),
                (tipoCom == "mesa" ? "MESA " + mesaCom : "A DOMICILIO", true, true),
                ("Mesero: " + mesero, false, true),
                (abierto.ToString("dd/MM/yyyy HH:mm"), false, true),
                ("--------------------------------", false, false)
            };
            // Sums quantities, not money: items of 2 and 1.5 give "TOTAL: 3.5 platos".
            decimal total = 0;
            // Within one printer's slip, items are regrouped by diner number in ascending order.
            foreach (var g in kv.Value.GroupBy(x => (int)x.comensal).OrderBy(g => g.Key))
            {
                lineas.Add(($"Persona {g.Key}:", true, false));
                foreach (dynamic x in g)
                {
                    decimal cantidad = (decimal)x.cantidad;
                    total += cantidad;
                    string desc = Str(x.descripcion), notas = Str(x.notas);
                    // The format "0.##" drops trailing zeros, so 2.00 prints as "2" and 1.50 as
                    // "1.5".
                    lineas.Add(($"   {cantidad:0.##} x {desc}", false, false));
                    if (notas.Length > 0) lineas.Add(("      (" + notas + ")", false, false));
                }
            }
            lineas.Add(("--------------------------------", false, false));
            lineas.Add(($"TOTAL: {total:0.##} platos", true, false));

            var r = await EnviarAsync(host, puerto, RenderTexto(lineas));
            // Items are moved to 'en_cocina' only when their printer accepted the bytes, so a
            // failed printer's items stay pending and print on a later call. Dapper expands the id
            // list for IN.
            if (r.ok)
            {
                // Counts printed items, not slips.
                impresos += kv.Value.Count;
                var ids = kv.Value.Select(x => (long)x.id).ToList();
                await c.ExecuteAsync("UPDATE comanda_detalle SET estado='en_cocina' WHERE id IN @ids", new { ids });
            }
        }
        return impresos;
    }
}
