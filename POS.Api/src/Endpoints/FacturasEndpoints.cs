/*
 * Registers one POST endpoint that takes a CFDI invoice XML, either as the first uploaded file of
 * a multipart form or as the raw request body, and returns a JSON summary of its header, issuer,
 * receiver, line items and stamp UUID. Missing attributes become empty strings and unparseable
 * numbers become zero, so partial documents still get a response. Only malformed XML or a root
 * other than Comprobante is rejected with 400.
 */
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace POS.Api.Endpoints;

public static class FacturasEndpoints
{
    public static void MapFacturas(this IEndpointRouteBuilder app)
    {
        // Recibe el XML del CFDI y devuelve emisor/receptor/conceptos.
        app.MapPost("/api/facturas/leer", async (HttpRequest req) =>
        {
            string xml;
            // For form uploads only the first file is read; other files and form fields are
            // ignored.
            if (req.HasFormContentType)
            {
                var form = await req.ReadFormAsync();
                var file = form.Files.FirstOrDefault();
                if (file is null)
                    return Results.BadRequest(new { error = "No se recibió archivo XML." });
                using var sr = new StreamReader(file.OpenReadStream());
                xml = await sr.ReadToEndAsync();
            }
            else
            {
                // Otherwise the whole body is read as text, so an empty body reaches
                // XDocument.Parse and fails there with a 400.
                using var sr = new StreamReader(req.Body);
                xml = await sr.ReadToEndAsync();
            }

            XDocument doc;
            try { doc = XDocument.Parse(xml); }
            catch (Exception ex) { return Results.BadRequest(new { error = "XML inválido: " + ex.Message }); }

            var root = doc.Root;
            if (root is null || root.Name.LocalName != "Comprobante")
                return Results.BadRequest(new { error = "No parece un CFDI (falta Comprobante)." });

            static string Attr(XElement? e, string n) => e?.Attribute(n)?.Value ?? "";
            // Invariant culture with NumberStyles.Number turns "1,234.50" into 1234.50, while
            // "abc" or a missing attribute gives 0m, which looks the same as a real zero.
            static decimal Dec(string s) =>
                decimal.TryParse(s, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m;

            // Se compara por nombre local, sin importar el namespace.
            static XElement? Hijo(XElement p, string local) =>
                p.Elements().FirstOrDefault(e => e.Name.LocalName == local);

            var emisor  = Hijo(root, "Emisor");
            var receptor = Hijo(root, "Receptor");
            var conceptos = Hijo(root, "Conceptos");
            // Without a Conceptos element the list falls back to empty rather than null, so the
            // JSON always carries an array.
            var items = conceptos?.Elements()
                .Where(e => e.Name.LocalName == "Concepto")
                .Select(c => new {
                    claveProdServ = Attr(c, "ClaveProdServ"),
                    codigo        = Attr(c, "NoIdentificacion"),
                    descripcion   = Attr(c, "Descripcion"),
                    cantidad      = Dec(Attr(c, "Cantidad")),
                    claveUnidad   = Attr(c, "ClaveUnidad"),
                    unidad        = Attr(c, "Unidad"),
                    valorUnitario = Dec(Attr(c, "ValorUnitario")),
                    importe       = Dec(Attr(c, "Importe"))
                }).ToList() ?? new();

            string uuid = "";
            // The stamp is searched at any depth, not just among direct children; if none is
            // found, uuid stays empty.
            var tfd = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "TimbreFiscalDigital");
            if (tfd != null) uuid = Attr(tfd, "UUID");

            return Results.Ok(new {
                version     = Attr(root, "Version"),
                folio       = Attr(root, "Folio"),
                serie       = Attr(root, "Serie"),
                fecha       = Attr(root, "Fecha"),
                subTotal    = Dec(Attr(root, "SubTotal")),
                total       = Dec(Attr(root, "Total")),
                uuid        = uuid,
                emisor      = new { rfc = Attr(emisor, "Rfc"), nombre = Attr(emisor, "Nombre") },
                receptor    = new { rfc = Attr(receptor, "Rfc"), nombre = Attr(receptor, "Nombre") },
                conceptos   = items
            });
        });
    }
}
