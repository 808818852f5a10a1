using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using MySqlConnector;
using Xunit;

namespace POS.Tests;

/// <summary>
/// Un POS compilado, copiado a una carpeta propia y arrancado sobre una base propia
/// (creada con POS --setup-db), como lo arranca el usuario. Ya trae la sesion del admin.
/// </summary>
public class PosServidor : IAsyncLifetime
{
    public string Carpeta { get; } = Entorno.Temporal("pos");
    public string Base { get; } = "pos_t_" + Guid.NewGuid().ToString("N")[..10];
    public int Puerto { get; } = Entorno.PuertoLibre();
    public string Url => $"http://127.0.0.1:{Puerto}";
    public HttpClient Http { get; private set; } = null!;   // con X-POS-Token del admin
    public HttpClient Anonimo { get; private set; } = null!;
    public string Exe => Path.Combine(Carpeta, "POS");
    public string CadenaConexion =>
        $"Server=127.0.0.1;Port=3306;Database={Base};User ID=pos_app;Password=pos_app_2026;";
    private Process? _proc;

    /// <summary>Variables de entorno extra (p. ej. apuntar a los sustitutos de stubs/).</summary>
    protected virtual IDictionary<string, string> Ajustes() => new Dictionary<string, string>();

    public Dictionary<string, string> Entorno_()
    {
        var env = new Dictionary<string, string>
        {
            ["ConnectionStrings__Maria"] = CadenaConexion,
            ["Pos__Puerto"] = Puerto.ToString(),
            ["Pos__Bind"] = "127.0.0.1",
        };
        foreach (var kv in Ajustes()) env[kv.Key] = kv.Value;
        return env;
    }

    public async Task InitializeAsync()
    {
        Entorno.CopiarCarpeta(Entorno.PosDir, Carpeta);
        var (cod, salida) = Entorno.Correr(Exe, $"--setup-db --root-pass={Entorno.RootPass}", env: Entorno_());
        Assert.True(cod == 0 && salida.Contains("lista"), salida);
        await Arrancar();
    }

    public async Task Arrancar()
    {
        var psi = new ProcessStartInfo(Exe) { WorkingDirectory = Carpeta, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var kv in Entorno_()) psi.Environment[kv.Key] = kv.Value;
        _proc = Process.Start(psi)!;
        _proc.OutputDataReceived += (_, _) => { }; _proc.ErrorDataReceived += (_, _) => { };
        _proc.BeginOutputReadLine(); _proc.BeginErrorReadLine();
        Anonimo = new HttpClient { BaseAddress = new Uri(Url) };
        for (var i = 0; ; i++)
        {
            try { if ((await Anonimo.GetAsync("/api/health")).IsSuccessStatusCode) break; }
            catch when (i < 150) { }
            if (_proc.HasExited) throw new Exception("POS salio: " + File.ReadAllText(Path.Combine(Carpeta, "pos.log")));
            await Task.Delay(200);
        }
        Http = await Sesion("admin", "admin123");
    }

    public async Task Detener()
    {
        if (_proc is { HasExited: false }) { _proc.Kill(true); await _proc.WaitForExitAsync(); }
    }

    /// <summary>Termina los POS que otro programa (Actualizador, lanzador) arranco desde esta carpeta.</summary>
    public void MatarSueltos() => Entorno.Matar(Carpeta);

    /// <summary>Inicia sesion y devuelve un cliente con su X-POS-Token.</summary>
    public async Task<HttpClient> Sesion(string usuario, string clave)
    {
        var r = await Anonimo.PostAsJsonAsync("/api/usuarios/login", new { usuario, password = clave });
        var body = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, body);
        var token = JsonDocument.Parse(body).RootElement.GetProperty("token").GetString();
        var h = new HttpClient { BaseAddress = new Uri(Url) };
        h.DefaultRequestHeaders.Add("X-POS-Token", token);
        return h;
    }

    /// <summary>SQL directo sobre la base de esta prueba (para preparar casos o revisar datos).</summary>
    public async Task<object?> Sql(string sql, object? valores = null)
    {
        await using var c = new MySqlConnection(CadenaConexion);
        await c.OpenAsync();
        await using var cmd = new MySqlCommand(sql, c);
        if (valores != null)
            foreach (var p in valores.GetType().GetProperties()) cmd.Parameters.AddWithValue("@" + p.Name, p.GetValue(valores));
        return await cmd.ExecuteScalarAsync();
    }

    public async Task DisposeAsync()
    {
        await Detener();
        MatarSueltos();
        try
        {
            await using var c = new MySqlConnection($"Server=127.0.0.1;User ID=root;Password={Entorno.RootPass}");
            await c.OpenAsync();
            await new MySqlCommand($"DROP DATABASE IF EXISTS `{Base}`", c).ExecuteNonQueryAsync();
        }
        catch { }
        try { Directory.Delete(Carpeta, true); } catch { }
    }
}

public static class JsonExt
{
    /// <summary>Manda una peticion JSON y devuelve (codigo, cuerpo como JsonElement).</summary>
    public static async Task<(int codigo, JsonElement json)> Json(this HttpClient h, HttpMethod m, string url, object? body = null)
    {
        using var req = new HttpRequestMessage(m, url);
        if (body != null) req.Content = JsonContent.Create(body);
        var r = await h.SendAsync(req);
        var txt = await r.Content.ReadAsStringAsync();
        JsonElement j = default;
        try { if (txt.Length > 0) j = JsonDocument.Parse(txt).RootElement; } catch { j = JsonDocument.Parse(JsonSerializer.Serialize(txt)).RootElement; }
        return ((int)r.StatusCode, j);
    }
    public static Task<(int codigo, JsonElement json)> Get(this HttpClient h, string url) => h.Json(HttpMethod.Get, url);
    public static Task<(int codigo, JsonElement json)> Post(this HttpClient h, string url, object? body = null) => h.Json(HttpMethod.Post, url, body);
    public static Task<(int codigo, JsonElement json)> Put(this HttpClient h, string url, object? body = null) => h.Json(HttpMethod.Put, url, body);
    public static Task<(int codigo, JsonElement json)> Delete(this HttpClient h, string url) => h.Json(HttpMethod.Delete, url);
}
