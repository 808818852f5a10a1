/*
 * Replaces a point-of-sale installation's files with those from a staging folder once the running
 * process exits, then runs the new executable with --migrate and starts it. Main waits for the
 * pid, backs up each installed file that staging would overwrite into a timestamped folder under
 * _update, and copies the staged files in. It restores that backup if migration fails or any step
 * throws. Each step is logged to the console and to _update/actualizador.log.
 */
using System.Diagnostics;

class Program
{
    static int Main(string[] args)
    {
        // Exit codes are 1 for bad arguments, 2 for a failed migration after rollback, 3 for an
        // unexpected exception and 0 for success.
        if (args.Length < 4)
        {
            Console.WriteLine("Uso: Actualizador <staging> <posDir> <posExe> <pid>");
            return 1;
        }
        string staging = args[0];
        string posDir  = args[1].TrimEnd('\\', '/');
        string posExe  = args[2];
        // A pid that doesn't parse becomes -1, so EsperarSalida returns at once without waiting.
        int pid        = int.TryParse(args[3], out var p) ? p : -1;

        string updDir = Path.Combine(posDir, "_update");
        string backup = Path.Combine(updDir, "backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(updDir);
        // This is set only after updDir exists, so every later Log call appends inside it.
        LogPath = Path.Combine(updDir, "actualizador.log");

        try
        {
            Log("== Inicio de actualización ==");
            EsperarSalida(pid, TimeSpan.FromSeconds(60));

            // 1) Respaldo
            Log("Respaldando versión actual en: " + backup);
            // Only paths present both in staging and in posDir are backed up, so Rollback restores
            // exactly those paths.
            foreach (var rel in ArchivosRelativos(staging))
            {
                if (EsAppsettings(rel)) continue; // se conservan config del negocio
                var actual = Path.Combine(posDir, rel);
                if (!File.Exists(actual)) continue;
                var dst = Path.Combine(backup, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Copy(actual, dst, overwrite: true);
            }

            // 2) Copiar archivos nuevos
            Log("Aplicando archivos nuevos…");
            foreach (var rel in ArchivosRelativos(staging))
            {
                if (EsAppsettings(rel)) continue;
                var dst = Path.Combine(posDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                CopiarConReintento(Path.Combine(staging, rel), dst);
            }

            // 3) Migración de esquema con la versión nueva (antes de arrancar)
            Log("Migrando base (POS.exe --migrate)…");
            // This runs the newly copied executable. A timeout returns -2 and a failed start
            // returns -1, and both count as failure.
            int mig = Correr(posExe, "--migrate", posDir, TimeSpan.FromMinutes(5));
            if (mig != 0)
            {
                Log($"--migrate salió con código {mig}. ROLLBACK.");
                Rollback(backup, posDir);
                // The restored version is started so the POS is running again.
                Iniciar(posExe, posDir);
                return 2;
            }

            // 4) Arrancar el POS nuevo
            Log("Iniciando POS actualizado…");
            Iniciar(posExe, posDir);

            // 5) Limpiar staging
            try { Directory.Delete(staging, recursive: true); } catch { }
            Log("== Actualización completada ==");
            return 0;
        }
        catch (Exception ex)
        {
            Log("ERROR: " + ex);
            // Each recovery step swallows its own errors so that the restart is still attempted.
            try { if (Directory.Exists(backup)) Rollback(backup, posDir); } catch { }
            try { Iniciar(posExe, posDir); } catch { }
            return 3;
        }
    }

    static void EsperarSalida(int pid, TimeSpan limite)
    {
        if (pid <= 0) return;
        var inicio = DateTime.UtcNow;
        while (DateTime.UtcNow - inicio < limite)
        {
            // GetProcessById throws once the pid no longer exists, which is taken to mean the POS
            // has exited.
            try { Process.GetProcessById(pid); }
            catch { Log("El POS ya cerró."); return; }
            Thread.Sleep(500);
        }
        Log("Tiempo de espera agotado; continúo de todas formas.");
    }

    static void Rollback(string backup, string posDir)
    {
        // No backup folder means no file was backed up, so there is nothing to restore.
        if (!Directory.Exists(backup)) return;
        foreach (var rel in ArchivosRelativos(backup))
        {
            var dst = Path.Combine(posDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            CopiarConReintento(Path.Combine(backup, rel), dst);
        }
        Log("Rollback aplicado.");
    }

    static void Iniciar(string posExe, string posDir)
    {
        // The process is started through the shell and not awaited.
        Process.Start(new ProcessStartInfo(posExe) { UseShellExecute = true, WorkingDirectory = posDir });
    }

    static int Correr(string exe, string args, string wd, TimeSpan limite)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = wd };
        using var pr = Process.Start(psi);
        if (pr == null) return -1;
        // Kill(true) ends the whole process tree before -2 is returned.
        if (!pr.WaitForExit((int)limite.TotalMilliseconds)) { try { pr.Kill(true); } catch { } return -2; }
        return pr.ExitCode;
    }

    /// <summary>
    /// The enumeration is lazy, so each loop in Main walks the tree again.
    /// </summary>
    static IEnumerable<string> ArchivosRelativos(string raiz)
        => Directory.EnumerateFiles(raiz, "*", SearchOption.AllDirectories)
                    .Select(f => Path.GetRelativePath(raiz, f));

    /// <summary>
    /// This matches by file name only, case-insensitively, at any depth.
    /// </summary>
    static bool EsAppsettings(string rel)
        => Path.GetFileName(rel).Equals("appsettings.json", StringComparison.OrdinalIgnoreCase);

    static void CopiarConReintento(string src, string dst)
    {
        // There are up to ten attempts 500 ms apart, to ride out files still locked. The tenth
        // IOException, and any other exception, propagates to the caller.
        for (int i = 0; i < 10; i++)
        {
            try { File.Copy(src, dst, overwrite: true); return; }
            catch (IOException) when (i < 9) { Thread.Sleep(500); }
        }
        File.Copy(src, dst, overwrite: true);
    }

    /// <summary>
    /// This keeps a relative default until Main points it into _update.
    /// </summary>
    static string LogPath = "actualizador.log";
    static void Log(string msg)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {msg}";
        // A failed write is ignored, and the line still reaches the console.
        try { File.AppendAllText(LogPath, line + Environment.NewLine); } catch { }
        Console.WriteLine(line);
    }
}
