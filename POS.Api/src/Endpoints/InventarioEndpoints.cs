/*
 * Exposes the product catalogue and stock-control HTTP API under /api/inventario, reading and
 * writing the productos and inventario_movimientos tables through Dapper. Each handler opens its
 * own connection from Db. Stock changes from a purchase, an initial count or a write-off update
 * the product and add a movement row in one transaction, so both are committed or both are rolled
 * back. Excel import works in two calls. The preview call reports column indexes and sample rows,
 * and the import call receives a mapping of those same indexes and upserts products by SKU.
 */
using Dapper;
using NPOI.SS.UserModel;
using POS.Api.Data;

namespace POS.Api.Endpoints;

/// <summary>
/// Holds the route registration plus the number-parsing helpers and request/response records used
/// only by these routes.
/// </summary>
public static class InventarioEndpoints
{
    /// <summary>
    /// Extension method called once at startup; every route below is relative to the group prefix.
    /// </summary>
    public static void MapInventario(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api/inventario");

        // Each filter is skipped when its query value is missing. Inactive products (activo=0) are
        // returned as well, with the activo column left for the client to interpret.
        g.MapGet("/", async (Db db, string? q, bool? granel, string? ambito) =>
        {
            using var c = await db.OpenAsync();
            // q matches a substring of descripcion or an exact sku; an ambito filter also keeps
            // rows marked 'ambos'. At most 500 rows come back, sorted by description.
            string sql = @"SELECT id, sku, descripcion, es_granel AS esGranel, unidad_base AS unidadBase,
                               costo, precio_base AS precioBase, precio_mayoreo AS precioMayoreo,
                               existencia, stock_minimo AS stockMinimo, stock_maximo AS stockMaximo,
                               iva_tasa AS ivaTasa, departamento, ambito, activo,
                               controla_stock AS controlaStock
                        FROM productos
                        WHERE (@q IS NULL OR descripcion LIKE CONCAT('%',@q,'%') OR sku=@q)
                          AND (@granel IS NULL OR es_granel = @granel)
                          AND (@ambito IS NULL OR ambito = @ambito OR ambito = 'ambos')
                        ORDER BY descripcion LIMIT 500";
            var rows = await c.QueryAsync(sql, new { q, granel, ambito });
            return Results.Ok(rows);
        });

        // Catálogo paginado (filtra/pagina en el servidor).
        g.MapGet("/pagina", async (Db db, string? q, bool? granel, string? ambito, string? depto, string[]? deptos, int? pagina, int? tam) =>
        {
            // Clamps paging input. For example pagina=3, tam=50 gives off=100, so rows 101 to 150
            // are returned; tam=0 falls back to 100, tam=900 is capped at 500, and pagina=0
            // becomes 1.
            int page = pagina ?? 1; if (page < 1) page = 1;
            int size = tam ?? 100; if (size < 1) size = 100; if (size > 500) size = 500;
            int off = (page - 1) * size;

            var conds = new List<string>
            {
                "(@q IS NULL OR descripcion LIKE CONCAT('%',@q,'%') OR sku=@q)",
                "(@granel IS NULL OR es_granel = @granel)",
                "(@ambito IS NULL OR ambito = @ambito OR ambito = 'ambos')",
            };
            // A non-empty deptos array wins over the single depto value; Dapper expands the list
            // in "IN @deptos" into one parameter per element.
            if (deptos is { Length: > 0 }) conds.Add("departamento IN @deptos");
            else if (!string.IsNullOrEmpty(depto)) conds.Add("departamento = @depto");
            string where = "WHERE " + string.Join(" AND ", conds);

            using var c = await db.OpenAsync();
            // The same WHERE clause and parameter object feed both queries, so total counts
            // exactly the rows being paged.
            var pars = new { q, granel, ambito, depto, deptos, size, off };
            // total is counted before LIMIT/OFFSET, so the client can work out the page count from
            // total and tam.
            int total = await c.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM productos " + where, pars);
            var rows = await c.QueryAsync(@"SELECT id, sku, descripcion, es_granel AS esGranel, unidad_base AS unidadBase,
                               costo, precio_base AS precioBase, precio_mayoreo AS precioMayoreo,
                               existencia, stock_minimo AS stockMinimo, stock_maximo AS stockMaximo,
                               iva_tasa AS ivaTasa, departamento, ambito, activo,
                               controla_stock AS controlaStock
                        FROM productos " + where + @"
                        ORDER BY descripcion LIMIT @size OFFSET @off", pars);
            return Results.Ok(new { items = rows, total, pagina = page, tam = size });
        });

        // Distinct departments, with NULL and empty strings excluded, for filter drop-downs.
        g.MapGet("/departamentos", async (Db db) =>
        {
            using var c = await db.OpenAsync();
            var rows = await c.QueryAsync<string>(
                "SELECT DISTINCT departamento FROM productos WHERE departamento IS NOT NULL AND departamento<>'' ORDER BY departamento");
            return Results.Ok(rows);
        });

        // A blank or whitespace-only SKU is stored as NULL, and a missing ambito defaults to
        // 'tienda'. LAST_INSERT_ID runs in the same batch on the same connection, so it returns
        // the id of this insert.
        g.MapPost("/producto", async (Db db, ProductoUpsert p) =>
        {
            using var c = await db.OpenAsync();
            var id = await c.ExecuteScalarAsync<long>(
                @"INSERT INTO productos (sku, descripcion, es_granel, unidad_base, costo, precio_base,
                        precio_mayoreo, stock_minimo, stock_maximo, existencia, iva_tasa, departamento, ambito,
                        clave_sat, unidad_sat, controla_stock)
                  VALUES (NULLIF(TRIM(@Sku),''),@Descripcion,@EsGranel,@UnidadBase,@Costo,@PrecioBase,
                        @PrecioMayoreo,@StockMinimo,@StockMaximo,@Existencia,@IvaTasa,@Departamento,COALESCE(@Ambito,'tienda'),
                        @ClaveSat,@UnidadSat,@ControlaStock);
                  SELECT LAST_INSERT_ID();", p);
            return Results.Ok(new { id });
        });

        // Overwrites every editable column with the request values; existencia is not touched
        // here, so stock only changes through the entrada, inicio, baja and Excel import routes.
        // An unknown id still returns 200.
        g.MapPut("/producto/{id:int}", async (Db db, int id, ProductoUpsert p) =>
        {
            using var c = await db.OpenAsync();
            await c.ExecuteAsync(
                @"UPDATE productos SET sku=NULLIF(TRIM(@Sku),''), descripcion=@Descripcion, es_granel=@EsGranel,
                        unidad_base=@UnidadBase, costo=@Costo, precio_base=@PrecioBase,
                        precio_mayoreo=@PrecioMayoreo, stock_minimo=@StockMinimo, stock_maximo=@StockMaximo,
                        iva_tasa=@IvaTasa, departamento=@Departamento, ambito=COALESCE(@Ambito,'tienda'),
                        clave_sat=@ClaveSat, unidad_sat=@UnidadSat, controla_stock=@ControlaStock
                  WHERE id=@id",
                new { id, p.Sku, p.Descripcion, p.EsGranel, p.UnidadBase, p.Costo, p.PrecioBase, p.PrecioMayoreo,
                      p.StockMinimo, p.StockMaximo, p.IvaTasa, p.Departamento, p.Ambito, p.ClaveSat, p.UnidadSat, p.ControlaStock });
            return Results.Ok();
        });

        // Soft delete: the row stays and only activo is set to 0. The name is read first so it can
        // go into the Bitacora entry. The lookup does not check activo, so an already inactive
        // product is deactivated and logged again.
        g.MapDelete("/producto/{id:int}", async (Db db, int id, int? usuarioId) =>
        {
            using var c = await db.OpenAsync();
            var nombre = await c.ExecuteScalarAsync<string?>("SELECT descripcion FROM productos WHERE id=@id", new { id });
            if (nombre is null) return Results.NotFound(new { mensaje = "Producto no encontrado." });

            await c.ExecuteAsync("UPDATE productos SET activo=0 WHERE id=@id", new { id });
            await Bitacora.RegistrarAsync(c, usuarioId, "Eliminó producto", $"{nombre} (id {id})");
            return Results.Ok(new { ok = true });
        });

        // Productos sin movimiento (sin ventas) y sin existencia en N días — candidatos a limpiar.
        g.MapGet("/sin-movimiento", async (Db db, int? dias) =>
        {
            // dias defaults to 90 when it is missing, zero or negative.
            int d = dias is > 0 ? dias.Value : 90;
            using var c = await db.OpenAsync();
            // Candidates are active products with zero or negative stock that count stock (NULL
            // controla_stock counts as yes). They must be created before the cutoff and have no
            // non-cancelled sale since it. ultimaVenta looks at all time; the sort puts never-sold
            // items first, then the oldest last sale.
            var rows = await c.QueryAsync(
                @"SELECT p.id, p.sku, p.descripcion, p.departamento, p.existencia,
                         p.creado_en AS creadoEn,
                         (SELECT MAX(v.creado_en) FROM venta_detalle vd JOIN ventas v ON v.id=vd.venta_id
                          WHERE vd.producto_id=p.id AND v.estado<>'cancelada') AS ultimaVenta
                  FROM productos p
                  WHERE p.activo=1 AND p.existencia<=0 AND COALESCE(p.controla_stock,1)=1
                    AND p.creado_en < (NOW() - INTERVAL @d DAY)
                    AND NOT EXISTS (SELECT 1 FROM venta_detalle vd JOIN ventas v ON v.id=vd.venta_id
                                    WHERE vd.producto_id=p.id AND v.estado<>'cancelada'
                                      AND v.creado_en >= (NOW() - INTERVAL @d DAY))
                  ORDER BY ultimaVenta IS NULL DESC, ultimaVenta ASC, p.descripcion", new { d });
            return Results.Ok(new { dias = d, items = rows });
        });

        // Eliminación masiva (los elegidos en el panel).
        g.MapPost("/eliminar-lote", async (Db db, EliminarLoteReq r) =>
        {
            // An empty or missing list is rejected before any connection is opened.
            if (r.Ids is null || r.Ids.Count == 0) return Results.BadRequest(new { mensaje = "Sin productos seleccionados." });
            using var c = await db.OpenAsync();
            int n = 0;
            // Duplicates are processed once, and ids that are missing or already inactive are
            // skipped without counting. For example Ids [5,5,7] with 7 already inactive
            // deactivates only 5 and returns eliminados=1. There is no transaction, so earlier
            // rows stay deactivated if a later one fails.
            foreach (var id in r.Ids.Distinct())
            {
                var nombre = await c.ExecuteScalarAsync<string?>("SELECT descripcion FROM productos WHERE id=@id AND activo=1", new { id });
                if (nombre is null) continue;
                await c.ExecuteAsync("UPDATE productos SET activo=0 WHERE id=@id", new { id });
                await Bitacora.RegistrarAsync(c, r.UsuarioId, "Eliminó producto (limpieza)", $"{nombre} (id {id})");
                n++;
            }
            return Results.Ok(new { eliminados = n });
        });

        // Entrada por compra: suma existencia, actualiza precio/costo y registra movimiento
        g.MapPost("/entrada", async (Db db, EntradaReq r) =>
        {
            // The cast requires Db.OpenAsync to return a MySqlConnector connection; it happens
            // before the try, so a different type fails without the Problem response.
            using var c = (MySqlConnector.MySqlConnection)await db.OpenAsync();
            using var tx = await c.BeginTransactionAsync();
            try
            {
                // Cantidad is added as given, and the optional price and cost are set only when
                // supplied; all statements share tx.
                await c.ExecuteAsync("UPDATE productos SET existencia = existencia + @Cantidad WHERE id=@ProductoId", r, tx);
                if (r.NuevoPrecio.HasValue)
                    await c.ExecuteAsync("UPDATE productos SET precio_base=@NuevoPrecio WHERE id=@ProductoId", r, tx);
                if (r.NuevoCosto.HasValue)
                    await c.ExecuteAsync("UPDATE productos SET costo=@NuevoCosto WHERE id=@ProductoId", r, tx);
                // The purchase is logged with a positive quantity, tipo 'compra' and a fixed
                // reference 'entrada'.
                await c.ExecuteAsync(
                    @"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, referencia, usuario_id)
                      VALUES (@ProductoId, 'compra', @Cantidad, 'entrada', @UsuarioId)", r, tx);
                // If any statement above throws, the catch rolls back both the stock change and
                // the movement and answers 500 with the exception message.
                await tx.CommitAsync();
                return Results.Ok(new { ok = true });
            }
            catch (Exception ex) { await tx.RollbackAsync(); return Results.Problem("Error al registrar entrada: " + ex.Message); }
        });

        // Inventario inicial: fija la existencia física de cada producto (sobrescribe) y
        // registra un movimiento de "ajuste" por la diferencia.
        g.MapPost("/inicio", async (Db db, List<InicioItem> items) =>
        {
            // All counted items share one transaction, so a failure on any item undoes the whole
            // count.
            using var c = (MySqlConnector.MySqlConnection)await db.OpenAsync();
            using var tx = await c.BeginTransactionAsync();
            try
            {
                foreach (var it in items)
                {
                    var actual = await c.ExecuteScalarAsync<decimal>(
                        "SELECT existencia FROM productos WHERE id=@id", new { id = it.ProductoId }, tx);
                    // The movement stores the difference, not the count. For example, stock 12 and
                    // a count of 9 gives delta -3, which also makes the row appear in the /bajas
                    // history as a negative 'ajuste'.
                    var delta = it.Existencia - actual;
                    await c.ExecuteAsync(
                        "UPDATE productos SET existencia=@e WHERE id=@id", new { e = it.Existencia, id = it.ProductoId }, tx);
                    await c.ExecuteAsync(
                        @"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, referencia)
                          VALUES (@id, 'ajuste', @delta, 'inicio_inventario')",
                        new { id = it.ProductoId, delta }, tx);
                }
                await tx.CommitAsync();
                // contados is the number of items received, including repeated product ids.
                return Results.Ok(new { contados = items.Count });
            }
            catch (Exception ex) { await tx.RollbackAsync(); return Results.Problem("Error al iniciar inventario: " + ex.Message); }
        });

        // Baja/merma: resta existencia y registra el movimiento con el motivo
        g.MapPost("/baja", async (Db db, BajaReq r) =>
        {
            // The write-off uses the same transaction pattern as /entrada.
            using var c = (MySqlConnector.MySqlConnection)await db.OpenAsync();
            using var tx = await c.BeginTransactionAsync();
            try
            {
                // Descuenta sólo si hay stock suficiente (no deja existencia negativa)
                var filas = await c.ExecuteAsync(
                    "UPDATE productos SET existencia = existencia - @q WHERE id=@id AND existencia >= @q",
                    new { q = r.Cantidad, id = r.ProductoId }, tx);
                // Zero affected rows means either too little stock or an unknown product id; both
                // get the same 400. For example, stock 4 with Cantidad 5 matches no row.
                if (filas == 0)
                {
                    await tx.RollbackAsync();
                    return Results.BadRequest(new { mensaje = "Stock insuficiente para la baja." });
                }
                // The movement is stored as a negative 'merma' with the reason in referencia,
                // which /bajas later returns as motivo.
                await c.ExecuteAsync(
                    @"INSERT INTO inventario_movimientos (producto_id, tipo, cantidad, referencia, usuario_id)
                      VALUES (@id, 'merma', @neg, @motivo, @uid)",
                    new { id = r.ProductoId, neg = -r.Cantidad, r.Motivo, uid = r.UsuarioId }, tx);
                await tx.CommitAsync();
                return Results.Ok();
            }
            catch (Exception ex) { await tx.RollbackAsync(); return Results.Problem("Error al registrar baja: " + ex.Message); }
        });

        // Historial de bajas/mermas
        g.MapGet("/bajas", async (Db db, string? desde, string? hasta) =>
        {
            using var c = await db.OpenAsync();
            // Lists negative 'merma' and 'ajuste' movements, covering write-offs and downward
            // count corrections. desde is inclusive and hasta is exclusive; the raw strings are
            // compared by MySQL against creado_en. The newest 500 come first, and LEFT JOIN keeps
            // rows that have no user.
            var rows = await c.QueryAsync(
                @"SELECT m.id, m.creado_en AS fecha, p.descripcion, m.tipo, m.cantidad,
                               m.referencia AS motivo, u.nombre AS usuario
                        FROM inventario_movimientos m
                        JOIN productos p ON p.id = m.producto_id
                        LEFT JOIN usuarios u ON u.id = m.usuario_id
                        WHERE m.cantidad < 0 AND m.tipo IN ('merma','ajuste')
                          AND (@desde IS NULL OR m.creado_en >= @desde)
                          AND (@hasta IS NULL OR m.creado_en < @hasta)
                        ORDER BY m.creado_en DESC LIMIT 500",
                new { desde, hasta });
            return Results.Ok(rows);
        });

        // ===== Asistente de importación por Excel =====
        // Paso 1: recibe el archivo y devuelve columnas del encabezado + algunas filas.
        g.MapPost("/excel/preview", async (Db db, HttpRequest req) =>
        {
            // Only the first uploaded file in the form is read.
            if (!req.HasFormContentType) return Results.BadRequest(new { mensaje = "Envía el archivo como form-data." });
            var form = await req.ReadFormAsync();
            var file = form.Files.FirstOrDefault();
            if (file is null) return Results.BadRequest(new { mensaje = "No se recibió archivo." });

            // The upload is buffered in memory, and Position is reset to 0 after the copy so
            // WorkbookFactory reads from the start rather than the end of the stream.
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            ms.Position = 0;
            IWorkbook wb;
            try { wb = WorkbookFactory.Create(ms); }
            catch (Exception ex) { return Results.BadRequest(new { mensaje = "No se pudo leer el Excel: " + ex.Message }); }

            // Only the first sheet is used, and its first physical row is taken as the header.
            var sheet = wb.GetSheetAt(0);
            if (sheet is null) return Results.BadRequest(new { mensaje = "El libro no tiene hojas." });

            var header = sheet.GetRow(sheet.FirstRowNum);
            if (header is null) return Results.BadRequest(new { mensaje = "No hay fila de encabezados." });
            var columnas = new List<ColumnaExcel>();
            // NPOI's LastCellNum is one past the last cell index, so the loop covers every header
            // cell. Indice is the absolute cell index that the import mapping must send back.
            for (int i = header.FirstCellNum; i < header.LastCellNum; i++)
                columnas.Add(new ColumnaExcel(i, header.GetCell(i)?.ToString()?.Trim()));

            // Hasta 5 filas de muestra (en formato texto, para mostrar al cliente)
            var filas = new List<Dictionary<string, string>>();
            int total = 0;
            // total counts every non-null row after the header, including rows past the five
            // samples. Sample cells are keyed by column index as a string and read as display
            // text.
            for (int r = sheet.FirstRowNum + 1; r <= sheet.LastRowNum; r++)
            {
                var row = sheet.GetRow(r);
                if (row is null) continue;
                total++;
                if (filas.Count >= 5) continue;
                var d = new Dictionary<string, string>();
                foreach (var col in columnas)
                    d[col.Indice.ToString()] = row.GetCell(col.Indice)?.ToString();
                filas.Add(d);
            }

            return Results.Ok(new PreviewExcel(columnas, filas, total));
        });

        // Paso 2: aplica el mapeo y carga productos (insertar o actualizar por SKU).
        g.MapPost("/excel/importar", async (Db db, HttpRequest req) =>
        {
            // Expects the same file again plus a "mapeo" form field holding MapeoImportacion as
            // JSON.
            if (!req.HasFormContentType) return Results.BadRequest(new { mensaje = "Envía como form-data." });
            var form = await req.ReadFormAsync();
            var file = form.Files.FirstOrDefault();
            if (file is null) return Results.BadRequest(new { mensaje = "No se recibió archivo." });
            var mapeoJson = form["mapeo"].ToString();
            if (string.IsNullOrWhiteSpace(mapeoJson)) return Results.BadRequest(new { mensaje = "Falta el mapeo de columnas." });

            MapeoImportacion mapeo;
            try
            {
                // Property names match regardless of case, so "descripcion" or "Descripcion" both
                // bind.
                var opt = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                mapeo = System.Text.Json.JsonSerializer.Deserialize<MapeoImportacion>(mapeoJson, opt)!;
            }
            catch { return Results.BadRequest(new { mensaje = "Mapeo inválido." }); }
            // A negative Descripcion index means the required column was not mapped.
            if (mapeo.Descripcion < 0) return Results.BadRequest(new { mensaje = "La columna de Descripción es obligatoria." });

            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            ms.Position = 0;
            IWorkbook wb;
            try { wb = WorkbookFactory.Create(ms); }
            catch (Exception ex) { return Results.BadRequest(new { mensaje = "No se pudo leer el Excel: " + ex.Message }); }
            var sheet = wb.GetSheetAt(0);
            if (sheet is null) return Results.BadRequest(new { mensaje = "El libro no tiene hojas." });

            // The whole file is imported in one transaction; an exception on any row rolls back
            // every insert and update.
            using var conn = (MySqlConnector.MySqlConnection)await db.OpenAsync();
            using var tx = await conn.BeginTransactionAsync();
            try
            {
                int insertados = 0, actualizados = 0, omitidos = 0;
                // Data rows start right after the header row that preview reported; missing rows
                // are skipped.
                for (int r = sheet.FirstRowNum + 1; r <= sheet.LastRowNum; r++)
                {
                    var row = sheet.GetRow(r);
                    if (row is null) continue;

                    // These helpers close over the current row. A null or negative index means
                    // "not mapped" and reads as "" or 0, and Opt turns a blank cell into null so
                    // the update keeps the stored value.
                    string Col(int? i) => i is null or < 0 ? "" : (row.GetCell(i.Value)?.ToString()?.Trim() ?? "");
                    decimal ColNum(int? i)
                    {
                        if (i is null or < 0) return 0;
                        var cell = row.GetCell(i.Value);
                        return cell is null ? 0 : NumCell(cell);
                    }
                    // Una celda en blanco no cambia el dato (null), igual que una columna sin mapear.
                    decimal? Opt(int? i) => i is null or < 0 || Col(i) == "" ? null : ColNum(i);

                    // Rows without a description are counted in omitidos and not written.
                    var desc = Col(mapeo.Descripcion);
                    if (string.IsNullOrWhiteSpace(desc)) { omitidos++; continue; }
                    var sku = Col(mapeo.Codigo);
                    // Granel is checked before pieza. "Granel (kg)" gives 1, "pz" gives 0, and
                    // "caja" or a blank cell gives null, leaving the product's type and unit
                    // unchanged.
                    var tipo = Col(mapeo.TipoVenta).ToLowerInvariant();
                    // Sólo decide granel si hay columna mapeada Y la celda trae un valor reconocible
                    // (en blanco/desconocido no se toca, para no confundir "pieza" con "granel").
                    int? esGranel = mapeo.TipoVenta is { } tvCol && tvCol >= 0
                        ? (tipo.Contains("granel") || tipo.Contains("peso") || tipo.Contains("kg") ? 1
                           : tipo.Contains("pieza") || tipo.Contains("pz") ? 0 : null)
                        : null;
                    // The unit follows the detected type: kg for bulk, pieza for units, null when
                    // undetermined.
                    string? unidad = esGranel is null ? null : (esGranel == 1 ? "kg" : "pieza");

                    // Tax rates go through NormalizarTasa. A cell "16%" parses to 16 and becomes
                    // 0.16, while 0.16 stays 0.16. Other text fields become null when blank.
                    var p = new
                    {
                        sku = string.IsNullOrWhiteSpace(sku) ? null : sku,
                        desc,
                        granel = esGranel,
                        unidad,
                        costo = Opt(mapeo.Costo),
                        precio = Opt(mapeo.PrecioVenta),
                        mayoreo = Opt(mapeo.PrecioMayoreo),
                        depto = string.IsNullOrWhiteSpace(Col(mapeo.Departamento)) ? null : Col(mapeo.Departamento),
                        exist = Opt(mapeo.Existencia),
                        smin = Opt(mapeo.StockMinimo),
                        smax = Opt(mapeo.StockMaximo),
                        iva = Opt(mapeo.Iva) is decimal tasa ? (decimal?)NormalizarTasa(tasa) : null,
                        imp2 = Opt(mapeo.Impuesto2) is decimal tasa2 ? (decimal?)NormalizarTasa(tasa2) : null,
                        clave = string.IsNullOrWhiteSpace(Col(mapeo.ClaveSat)) ? null : Col(mapeo.ClaveSat),
                        unidadSat = string.IsNullOrWhiteSpace(Col(mapeo.UnidadSat)) ? null : Col(mapeo.UnidadSat),
                    };

                    // Rows without a SKU always insert. A SKU repeated later in the same file
                    // finds the earlier row through this transaction and updates it.
                    bool existe = p.sku != null && await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM productos WHERE sku=@sku", new { sku = p.sku }, tx) > 0;
                    if (existe)
                    {
                        // The description is always overwritten; every other column keeps its
                        // current value when the parameter is null.
                        await conn.ExecuteAsync(
                            @"UPDATE productos SET descripcion=@desc,
                                    es_granel=COALESCE(@granel,es_granel), unidad_base=COALESCE(@unidad,unidad_base),
                                    costo=COALESCE(@costo,costo), precio_base=COALESCE(@precio,precio_base),
                                    precio_mayoreo=COALESCE(@mayoreo,precio_mayoreo), departamento=COALESCE(@depto,departamento),
                                    existencia=COALESCE(@exist,existencia), stock_minimo=COALESCE(@smin,stock_minimo),
                                    stock_maximo=COALESCE(@smax,stock_maximo), iva_tasa=COALESCE(@iva,iva_tasa),
                                    impuesto2_tasa=COALESCE(@imp2,impuesto2_tasa), clave_sat=COALESCE(@clave,clave_sat),
                                    unidad_sat=COALESCE(@unidadSat,unidad_sat)
                              WHERE sku=@sku", p, tx);
                        actualizados++;
                    }
                    else
                    {
                        // Unset values default to a non-bulk pieza with zeros for numbers and
                        // rates; ambito and controla_stock are left to the table defaults.
                        await conn.ExecuteAsync(
                            @"INSERT INTO productos
                                (sku, descripcion, es_granel, unidad_base, costo, precio_base, precio_mayoreo,
                                 departamento, existencia, stock_minimo, stock_maximo, iva_tasa, impuesto2_tasa,
                                 clave_sat, unidad_sat)
                              VALUES (@sku,@desc,COALESCE(@granel,0),COALESCE(@unidad,'pieza'),COALESCE(@costo,0),
                                      COALESCE(@precio,0),COALESCE(@mayoreo,0),@depto,COALESCE(@exist,0),
                                      COALESCE(@smin,0),COALESCE(@smax,0),COALESCE(@iva,0),COALESCE(@imp2,0),
                                      @clave,@unidadSat)", p, tx);
                        insertados++;
                    }
                }
                await tx.CommitAsync();
                // The three counters add up to the number of non-null data rows.
                return Results.Ok(new { insertados, actualizados, omitidos });
            }
            catch (Exception ex) { await tx.RollbackAsync(); return Results.Problem("Error al importar: " + ex.Message); }
        });
    }

    // Lee la celda como número, manejando formatos regionales (1,234.56 / 1.234,56 / 16% → 16).
    static decimal NumCell(ICell cell)
    {
        // Numeric cells, and formulas whose cached result is numeric, are read directly. Any other
        // cell type, or an exception while reading, falls back to parsing the cell's text.
        try
        {
            if (cell.CellType == CellType.Numeric) return (decimal)cell.NumericCellValue;
            if (cell.CellType == CellType.Formula && cell.CachedFormulaResultType == CellType.Numeric)
                return (decimal)cell.NumericCellValue;
        }
        catch { /* cae a parseo de texto */ }
        return ParseNumTexto(cell.ToString());
    }

    /// <summary>
    /// Counts occurrences of ch in t.
    /// </summary>
    static int ContarChar(string t, char ch) { int n = 0; foreach (var c in t) if (c == ch) n++; return n; }

    // Convierte texto numérico aceptando miles/decimales en cualquier formato (es/en) y %.
    static decimal ParseNumTexto(string? s)
    {
        // Keeps only digits, commas, dots and minus signs; a minus anywhere makes the result
        // negative, and "16%" becomes "16".
        if (string.IsNullOrWhiteSpace(s)) return 0;
        var t = System.Text.RegularExpressions.Regex.Replace(s, @"[^0-9,\.\-]", "");
        bool neg = t.Contains('-'); t = t.Replace("-", "");
        if (t == "") return 0;
        // With both separators present, the last one is the decimal mark. "1,234.56" drops the
        // commas and "1.234,56" drops the dots and turns the comma into a dot; both give 1234.56.
        int dots = ContarChar(t, '.'), commas = ContarChar(t, ',');
        string num;
        if (dots > 0 && commas > 0)
        {
            char dec = t.LastIndexOf('.') > t.LastIndexOf(',') ? '.' : ',';   // el último es el decimal
            char miles = dec == '.' ? ',' : '.';
            num = t.Replace(miles.ToString(), "");
            if (dec != '.') num = num.Replace(dec, '.');
        }
        else if (dots == 0 && commas == 0) num = t;
        else
        {
            // A single repeated mark is treated as thousands, so "1.234.567" gives 1234567.
            char mark = dots > 0 ? '.' : ',';
            int n = dots + commas;
            if (n > 1) num = t.Replace(mark.ToString(), "");              // todos son separadores de miles
            else
            {
                // With exactly one mark, three digits after it means thousands: "2.500" gives
                // 2500, while "2.50" and "1,5" give 2.50 and 1.5.
                int digitosTrasMarca = t.Length - t.IndexOf(mark) - 1;
                if (digitosTrasMarca == 3) num = t.Remove(t.IndexOf(mark), 1);   // probablemente miles
                else num = mark == '.' ? t : t.Replace(',', '.');                 // probablemente decimal
            }
        }
        // The result is parsed with invariant culture; text that still fails to parse yields 0,
        // not an error.
        if (!decimal.TryParse(num, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var v)) return 0;
        return neg ? -v : v;
    }

    // "16%", "0.16" o "16" → 0.16. Si el valor es > 1 se interpreta como porcentaje.
    static decimal NormalizarTasa(decimal v) => v > 1m ? v / 100m : v;

    // ===== DTOs =====
    public record ProductoUpsert(string Sku, string Descripcion, bool EsGranel, string UnidadBase,
        decimal Costo, decimal PrecioBase, decimal StockMinimo, decimal IvaTasa, string? Departamento = null,
        string? Ambito = null, decimal PrecioMayoreo = 0, decimal StockMaximo = 0, decimal Existencia = 0,
        string? ClaveSat = null, string? UnidadSat = null, bool ControlaStock = true);
    /// <summary>
    /// One counted product: Existencia is the physical count that replaces the stored stock.
    /// </summary>
    public record InicioItem(int ProductoId, decimal Existencia);
    /// <summary>
    /// Cantidad is subtracted from stock and Motivo is stored as the movement reference.
    /// </summary>
    public record BajaReq(int ProductoId, decimal Cantidad, string Motivo, int UsuarioId);
    /// <summary>
    /// Cantidad is added to stock; NuevoPrecio and NuevoCosto overwrite price and cost only when
    /// present.
    /// </summary>
    public record EntradaReq(int ProductoId, decimal Cantidad, decimal? NuevoPrecio, decimal? NuevoCosto, int UsuarioId);

    /// <summary>
    /// Ids may contain duplicates; UsuarioId is used only for the Bitacora entries.
    /// </summary>
    public record EliminarLoteReq(List<int>? Ids, int? UsuarioId);

    // Importación por Excel con mapeo flexible
    public record ColumnaExcel(int Indice, string? Encabezado);
    /// <summary>
    /// Filas holds up to five sample rows keyed by column index; TotalFilas counts all non-null
    /// data rows.
    /// </summary>
    public record PreviewExcel(List<ColumnaExcel> Columnas, List<Dictionary<string, string>> Filas, int TotalFilas);
    /// <summary>
    /// Each value is a zero-based cell index as returned by preview; null or negative means the
    /// column is not mapped. Descripcion is required and must not be negative.
    /// </summary>
    public record MapeoImportacion(int? Codigo, int Descripcion, int? Costo, int? PrecioVenta, int? PrecioMayoreo,
        int? Departamento, int? Existencia, int? StockMinimo, int? StockMaximo,
        int? TipoVenta, int? Iva, int? Impuesto2, int? ClaveSat, int? UnidadSat);
}
