using System.Text;
using Xunit;

namespace POS.Tests;

// Job 14: leer el XML de un CFDI (emisor, receptor, conceptos y UUID) subido como archivo.
public class FacturasTests(PosServidor pos) : IClassFixture<PosServidor>
{
    const string Cfdi = """
        <?xml version="1.0" encoding="UTF-8"?>
        <cfdi:Comprobante xmlns:cfdi="http://www.sat.gob.mx/cfd/4" xmlns:tfd="http://www.sat.gob.mx/TimbreFiscalDigital"
            Version="4.0" Serie="F" Folio="881" Fecha="2025-03-10T11:20:00" SubTotal="1234.50" Total="1432.02">
          <cfdi:Emisor Rfc="DLN010101AB1" Nombre="DISTRIBUIDORA LA NORTENA" RegimenFiscal="601"/>
          <cfdi:Receptor Rfc="XAXX010101000" Nombre="MI TIENDA"/>
          <cfdi:Conceptos>
            <cfdi:Concepto ClaveProdServ="50161509" NoIdentificacion="7501000001" Cantidad="12" ClaveUnidad="H87" Unidad="Pieza" Descripcion="Azucar 1kg" ValorUnitario="22.50" Importe="270.00"/>
            <cfdi:Concepto ClaveProdServ="50131700" NoIdentificacion="JAM-2" Cantidad="3.5" ClaveUnidad="KGM" Unidad="Kilo" Descripcion="Jamon" ValorUnitario="275.5714" Importe="964.50"/>
          </cfdi:Conceptos>
          <cfdi:Complemento><tfd:TimbreFiscalDigital Version="1.1" UUID="6F1D2C3B-AAAA-4BBB-8CCC-0123456789AB"/></cfdi:Complemento>
        </cfdi:Comprobante>
        """;

    [Fact]
    public async Task Leer_cfdi()
    {
        var (h, _) = await Almacen.Usuario(pos, "inventario_entradas");
        var (c, j) = await Almacen.Subir(h, "/api/facturas/leer", Encoding.UTF8.GetBytes(Cfdi), "factura.xml");
        Assert.Equal(200, c);
        Assert.Equal(("881", 1432.02m, "6F1D2C3B-AAAA-4BBB-8CCC-0123456789AB"), (j.GetProperty("folio").GetString(), j.GetProperty("total").GetDecimal(), j.GetProperty("uuid").GetString()));
        Assert.Equal("DLN010101AB1", j.GetProperty("emisor").GetProperty("rfc").GetString());
        var conceptos = j.GetProperty("conceptos");
        Assert.Equal(2, conceptos.GetArrayLength());
        var jamon = conceptos[1];
        Assert.Equal(("JAM-2", "Jamon", 3.5m, 275.5714m, 964.50m),
            (jamon.GetProperty("codigo").GetString(), jamon.GetProperty("descripcion").GetString(), jamon.GetProperty("cantidad").GetDecimal(),
             jamon.GetProperty("valorUnitario").GetDecimal(), jamon.GetProperty("importe").GetDecimal()));

        var (c1, e1) = await Almacen.Subir(h, "/api/facturas/leer", "<Factura/>"u8.ToArray(), "otra.xml");
        Assert.Equal((400, "No parece un CFDI (falta Comprobante)."), (c1, e1.GetProperty("error").GetString()));
        var (c2, e2) = await Almacen.Subir(h, "/api/facturas/leer", null, "", ("x", "1"));
        Assert.Equal((400, "No se recibió archivo XML."), (c2, e2.GetProperty("error").GetString()));
    }
}
