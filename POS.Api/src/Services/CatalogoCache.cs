using Dapper;
using POS.Api.Data;

namespace POS.Api.Services;

/// <summary>
/// Caché en memoria de los productos activos: todo se sirve de RAM;
/// la BD es solo la fuente al (re)cargar. Búsqueda por substring (OrdinalIgnoreCase), sin EF.
/// </summary>
public record ProductoCache(
    int Id, string? Sku, string Descripcion, bool EsGranel, string UnidadBase,
    decimal PrecioBase, decimal Existencia, decimal IvaTasa, string? Departamento, string? Ambito);

public class CatalogoCache
{
    private static readonly TimeSpan TTL = TimeSpan.FromSeconds(60);

    private readonly Db _db;
    /// <summary>
    /// Read through Interlocked so the Version getter needs no lock.
    /// </summary>
    private long _version;        // se incrementa al cargar → el cliente detecta el cambio
    private int _recargando;      // bandera para no disparar varias recargas a la vez
    private long _lecturas;

    private readonly object _lock = new();
    private List<ProductoCache> _ordenados = new();          // descripción ASC (orden para la UI)
    /// <summary>
    /// Built again on every load, so the indices always point into the current _ordenados.
    /// </summary>
    private Dictionary<int, int> _indicePorId = new();               // id → índice en _ordenados (para ajustes)
    private DateTime _cargadoEn = DateTime.MinValue;

    public CatalogoCache(Db db) { _db = db; }

    /// <summary>Versión monótona; cambia cada vez que se (re)carga el caché.</summary>
    public long Version => Interlocked.Read(ref _version);
    public int Count { get { lock (_lock) return _ordenados.Count; } }

    /// <summary>Lista ordenada (solo lectura).</summary>
    public IReadOnlyList<ProductoCache> Items
    {
        get
        {
            // Count takes the lock and then releases it, so concurrent first callers can each
            // start a synchronous load; the last one to finish replaces the list.
            if (Count == 0)
            {
                // Blocks the calling thread until the database query completes; any database error
                // propagates to the caller.
                CargarAsync().GetAwaiter().GetResult();   // primera carga sincrónica, fuera del lock
                lock (_lock) return _ordenados;
            }
            lock (_lock)
            {
                // CompareExchange lets only one background reload run at a time; other readers
                // keep the stale list until the swap.
                if (DateTime.UtcNow - _cargadoEn > TTL && Interlocked.CompareExchange(ref _recargando, 1, 0) == 0)
                {
                    _ = Task.Run(async () =>
                    {
                        try { await CargarAsync(); }
                        finally { Interlocked.Exchange(ref _recargando, 0); }
                    });
                }
                // Returns the current list; AjustarExistencia and FijarExistencia swap in a changed
                // copy, so a caller enumerating it never sees it change.
                return _ordenados;
            }
        }
    }

    /// <summary>Carga (o recarga) el caché desde BD y sube la versión.</summary>
    public async Task CargarAsync()
    {
        using var cn = await _db.OpenAsync();
        var filas = await cn.QueryAsync(
            @"SELECT id, sku, descripcion, es_granel, unidad_base,
                     precio_base, existencia, iva_tasa, departamento, ambito
              FROM productos WHERE activo = 1 ORDER BY descripcion");
        var lista = new List<ProductoCache>();
        foreach (var f in filas)
        {
            lista.Add(new ProductoCache(
                Convert.ToInt32(f.id), f.sku as string,
                Convert.ToString(f.descripcion) ?? "",
                Convert.ToBoolean(f.es_granel ?? false),
                Convert.ToString(f.unidad_base) ?? "",
                Convert.ToDecimal(f.precio_base ?? 0m),
                Convert.ToDecimal(f.existencia ?? 0m),
                Convert.ToDecimal(f.iva_tasa ?? 0m),
                f.departamento as string,
                f.ambito as string));
        }
        // The list and the index are swapped together under the lock, so readers never see one
        // without the other.
        lock (_lock)
        {
            _ordenados = lista;
            _indicePorId = new Dictionary<int, int>(lista.Count);
            for (int i = 0; i < lista.Count; i++) _indicePorId[lista[i].Id] = i;
            _cargadoEn = DateTime.UtcNow;
            Interlocked.Increment(ref _version);
        }
    }

    /// <summary>Invalidación explícita: la siguiente lectura dispara la recarga.</summary>
    public void Invalidar()
    {
        // The next Items read with a non-empty cache starts a background reload. It never clears
        // data.
        lock (_lock) _cargadoEn = DateTime.MinValue;
    }

    /// <summary>Ajusta la existencia de un producto en el caché, sin recargar.</summary>
    public void AjustarExistencia(int productoId, decimal delta)
    {
        lock (_lock)
        {
            // Ids that are not in the current load (inactive or new products) are silently
            // ignored.
            if (!_indicePorId.TryGetValue(productoId, out int i)) return;
            var p = _ordenados[i];
            // Records are immutable, so the entry is replaced by a copy; for example, stock 10
            // with delta -2.5 becomes 7.5. The list is copied too, so searches running on the old
            // one are not disturbed.
            _ordenados = new List<ProductoCache>(_ordenados) { [i] = p with { Existencia = p.Existencia + delta } };
        }
    }

    /// <summary>Fija la existencia de un producto a un valor dado.</summary>
    public void FijarExistencia(int productoId, decimal valor)
    {
        lock (_lock)
        {
            if (!_indicePorId.TryGetValue(productoId, out int i)) return;
            var p = _ordenados[i];
            _ordenados = new List<ProductoCache>(_ordenados) { [i] = p with { Existencia = valor } };
        }
    }

    /// <summary>Filtro por texto (substring o SKU exacto), tipo y ámbito. Todo en memoria.</summary>
    public List<ProductoCache> Buscar(string? q, bool? granel = null, string? ambito = null, int limite = 100)
    {
        // Reading Items can trigger the initial load or a TTL reload.
        IEnumerable<ProductoCache> query = Items;
        if (granel != null) query = query.Where(p => p.EsGranel == granel);
        // Products whose ambito is "ambos" match any requested ambito.
        if (!string.IsNullOrWhiteSpace(ambito)) query = query.Where(p => p.Ambito == ambito || p.Ambito == "ambos");
        if (!string.IsNullOrWhiteSpace(q))
        {
            var tok = q.Trim();
            // The description check is a case-insensitive substring match, while the SKU check is
            // exact and case-sensitive.
            query = query.Where(p => p.Descripcion.Contains(tok, StringComparison.OrdinalIgnoreCase)
                                    || (p.Sku != null && p.Sku == tok));
        }
        Interlocked.Increment(ref _lecturas);
        // Results keep description order; a limite of 0 returns an empty list.
        return query.Take(limite).ToList();
    }

    public object Stats()
    {
        lock (_lock) return new {
            version = _version,
            productos = _ordenados.Count,
            cargadoEn = _cargadoEn == DateTime.MinValue ? (DateTime?)null : _cargadoEn,
            edadSegundos = _cargadoEn == DateTime.MinValue ? -1 : Math.Round((DateTime.UtcNow - _cargadoEn).TotalSeconds, 1),
            lecturas = _lecturas,
            version2 = _version,
            ttlSegundos = TTL.TotalSeconds,
        };
    }
}
