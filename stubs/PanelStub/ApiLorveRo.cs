// Stand-in of the agent panel for this project: the LorveRo and certificate calls of the panel's API
// (shared/API.md). Each certificate it hands out is a fresh self-signed one made here; uploads and
// favourite slots live in memory while it runs.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace PanelStub;

static class ApiLorveRo
{
    /// <summary>Los cuatro buzones que conoce ReintentoSede, cada uno con una dirección de su entidad.</summary>
    static readonly object[] Buzones =
    [
        new { clave = "dehu", sigla = "DEHú", nombre = "Dirección Electrónica Habilitada única", url = "https://dehu.redsara.es/" },
        new { clave = "boe", sigla = "BOE", nombre = "Notificaciones del BOE", url = "https://www.boe.es/notificaciones/notificaciones_historico.php" },
        new { clave = "dgt", sigla = "DGT", nombre = "Sede electrónica de la DGT", url = "https://sedeweb.dgt.gob.es/" },
        new { clave = "ss", sigla = "SS", nombre = "Seguridad Social", url = "https://sede.seg-social.gob.es/" },
    ];

    sealed record Favorito(int Id, string Nombre, string Url);
    sealed record Subido(int Id, string Huella, string Titular, string NombreFichero, DateTime Caduca);

    /// <summary>Huecos fijos de favoritos; una url vacía es un hueco libre.</summary>
    static readonly Favorito[] Favoritos = Enumerable.Range(1, 5).Select(i => new Favorito(i, "", "")).ToArray();
    static readonly List<Subido> Subidos = [];
    static readonly object Cerrojo = new();

    /// <summary>Un certificado autofirmado nuevo, en PKCS#12 con una clave aleatoria.</summary>
    static (string Pkcs12, string Clave, string Huella, string Titular) Certificado(int id)
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest($"CN=Titular de pruebas {id}, O=Panel de pruebas Alsanex", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false)); // autenticación de cliente
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var clave = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
        return (Convert.ToBase64String(cert.Export(X509ContentType.Pkcs12, clave)), clave, cert.Thumbprint, cert.GetNameInfo(X509NameType.SimpleName, false));
    }

    public static void MapLorveRo(this WebApplication app)
    {
        app.MapPost("/api/lorvero/abrir", async (HttpRequest req) =>
        {
            var b = await Http.Cuerpo(req) ?? default;
            var id = Http.Entero(b, "certificadoId") ?? 0;
            if (id <= 0)
                return Http.Error(400, "Falta el certificado (certificadoId).");
            var url = Http.Texto(b, "url") is { Length: > 0 } u ? u : "https://dehu.redsara.es/";
            var c = Certificado(id);
            Console.WriteLine($"[LorveRo] Abrir {url} con el certificado {id} ({c.Huella}) en {Http.Texto(b, "dispositivo")} / {Http.Texto(b, "sistema")}");
            return Results.Json(new { certificadoId = id, pkcs12 = c.Pkcs12, clave = c.Clave, huella = c.Huella, titular = c.Titular, url, trazabilidad = true });
        });

        app.MapPost("/api/lorvero/dominios", async (HttpRequest req) =>
        {
            var b = await Http.Cuerpo(req) ?? default;
            if (Http.Entero(b, "certificadoId") is not > 0 || string.IsNullOrWhiteSpace(Http.Texto(b, "dominio")))
                return Http.Error(400, "Faltan el certificado o el dominio.");
            Console.WriteLine($"[LorveRo] Certificado {Http.Entero(b, "certificadoId")} usado en {Http.Texto(b, "dominio")} ({Http.Texto(b, "dispositivo")}, {Http.Texto(b, "sistema")})");
            return Results.NoContent();
        });

        app.MapGet("/api/lorvero/favoritos", () =>
        {
            lock (Cerrojo) return Results.Json(Favoritos.Select(f => new { id = f.Id, nombre = f.Nombre, url = f.Url }).ToArray());
        });

        app.MapPut("/api/lorvero/favoritos/{id:int}", async (int id, HttpRequest req) =>
        {
            if (id < 1 || id > Favoritos.Length)
                return Http.Error(404, "Ese hueco de favoritos no existe.");
            var b = await Http.Cuerpo(req) ?? default;
            var nombre = (Http.Texto(b, "nombre") ?? "").Trim();
            var url = (Http.Texto(b, "url") ?? "").Trim();
            if (url.Length > 0 && !(Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == "https" || u.Scheme == "http")))
                return Http.Error(400, "La dirección del favorito no es válida.");
            if (nombre.Length > 50)
                return Http.Error(400, "El nombre del favorito es demasiado largo (50 caracteres como mucho).");
            lock (Cerrojo) Favoritos[id - 1] = new Favorito(id, nombre, url);
            return Results.Json(new { id, nombre, url });
        });

        app.MapGet("/api/lorvero/buzones", () => Results.Json(Buzones));

        app.MapPost("/api/certificados/importados", async (HttpRequest req) =>
        {
            var b = await Http.Cuerpo(req) ?? default;
            if (!(b.ValueKind == JsonValueKind.Object && b.TryGetProperty("huellas", out var hs) && hs.ValueKind == JsonValueKind.Array))
                return Http.Error(400, "Faltan las huellas.");
            var huellas = hs.EnumerateArray().Where(h => h.ValueKind == JsonValueKind.String).Select(h => h.GetString()!);
            lock (Cerrojo)
                return Results.Json(new { importadas = huellas.Where(h => Subidos.Any(s => s.Huella.Equals(h, StringComparison.OrdinalIgnoreCase))).ToArray() });
        });

        app.MapPost("/api/certificados/{id:int}/instalar", async (int id, HttpRequest req) =>
        {
            if (id <= 0)
                return Http.Error(404, "Ese certificado no existe.");
            var b = await Http.Cuerpo(req) ?? default;
            var c = Certificado(id);
            Console.WriteLine($"[Certificados] Instalar el certificado {id} ({c.Huella}) en {Http.Texto(b, "dispositivo")} / {Http.Texto(b, "sistema")}");
            return Results.Json(new { certificadoId = id, pkcs12 = c.Pkcs12, clave = c.Clave, huella = c.Huella, titular = c.Titular });
        });

        app.MapPost("/api/certificados/subir", async (HttpRequest req) =>
        {
            if (!req.HasFormContentType)
                return Http.Error(400, "Se espera multipart/form-data con «fichero» y «clave».");
            var form = await req.ReadFormAsync();
            if (form.Files.GetFile("fichero") is not { Length: > 0 } fichero)
                return Http.Error(400, "Falta el certificado (fichero).");
            using var ms = new MemoryStream();
            await fichero.CopyToAsync(ms);
            X509Certificate2Collection coleccion;
            try { coleccion = X509CertificateLoader.LoadPkcs12Collection(ms.ToArray(), form["clave"].ToString()); }
            catch (CryptographicException) { return Http.Error(400, "La clave no abre el certificado, o el fichero no es un PKCS#12."); }
            try
            {
                if (coleccion.FirstOrDefault(c => c.HasPrivateKey) is not { } cert)
                    return Http.Error(400, "El certificado no trae su clave privada.");
                lock (Cerrojo)
                {
                    var previo = Subidos.FirstOrDefault(s => s.Huella == cert.Thumbprint);
                    var s = previo ?? new Subido(Subidos.Count + 1, cert.Thumbprint, cert.GetNameInfo(X509NameType.SimpleName, false), fichero.FileName, cert.NotAfter.ToUniversalTime());
                    if (previo is null) Subidos.Add(s);
                    Console.WriteLine($"[Certificados] Subido {s.NombreFichero}: {s.Titular} ({s.Huella}){(previo is null ? "" : ", ya estaba")}");
                    return Results.Json(new { id = s.Id, huella = s.Huella, titular = s.Titular, nombreFichero = s.NombreFichero, caduca = s.Caduca, yaEstaba = previo is not null });
                }
            }
            finally
            {
                foreach (var c in coleccion) c.Dispose();
            }
        });
    }
}
