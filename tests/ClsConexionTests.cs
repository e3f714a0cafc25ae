/*
 * Exercises ClsConexion built from the fixture's four connection properties: string building,
 * batches with rollback, single- and multi-table queries, queries on a given connection string,
 * bulk copy and images. Failure cases check the Spanish message prefixes the class puts on its
 * exceptions.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ClsConexionBD.Tests
{
  /// <summary>
  /// Shares one server with ClsConexionEncripTests and keeps the two from running in parallel,
  /// since one test there stops the server.
  /// </summary>
  [Collection("Servidor")]
  public class ClsConexionTests
  {
    private readonly ClsConexion Conexion;

    public ClsConexionTests(ServidorFixture servidor)
    {
      Conexion = servidor.Conexion();
    }

    [Fact]
    public void PreparaConexionUsaLasCuatroPropiedades()
    {
      ServidorFixture.ApuntaAlServidor(Conexion.preparaConexion());
    }

    [Fact]
    public void EjecutaSQLYRealizaConsultaDevuelvenLasFilas()
    {
      Assert.Equal(0, Conexion.EjecutaSQL("create table Clientes (Id int, Nombre varchar(50)); insert into Clientes values (1, 'Ana'); insert into Clientes values (2, 'Luis')"));
      DataTable Tabla = Conexion.RealizaConsulta("select Id, Nombre from Clientes order by Id");
      Assert.Equal(2, Tabla.Rows.Count);
      // Integer columns come back as long, so Id compares with 2L.
      Assert.Equal(2L, Tabla.Rows[1]["Id"]);
      Assert.Equal("Luis", Tabla.Rows[1]["Nombre"]);
    }

    [Fact]
    public void EjecutaSQLConFalloDeshaceTodoLoEjecutado()
    {
      Conexion.EjecutaSQL("create table Pagos (Id int)");
      var Ex = Assert.Throws<Exception>(() => Conexion.EjecutaSQL("insert into Pagos values (1); insert into NoExiste values (2)"));
      Assert.StartsWith("Error al Registrar/Actualizar la Informacion. Detalle del Erorr: ", Ex.Message);
      // The message carries the server's own error text, so the missing table name appears in it.
      Assert.Contains("NoExiste", Ex.Message);
      // An empty Pagos shows the first insert of the failed batch was rolled back.
      Assert.Equal(0, Conexion.RealizaConsulta("select * from Pagos").Rows.Count);
      // A refused login fails before BeginTransaction, with Tran left from the calls above.
      Conexion.UsrDbPass = "mala";
      Ex = Assert.Throws<Exception>(() => Conexion.EjecutaSQL("insert into Pagos values (3)"));
      Assert.Contains("Login failed for user 'usuario'", Ex.Message);
    }

    [Fact]
    public void RealizaConsultaDeTablaQueNoExisteLanza()
    {
      var Ex = Assert.Throws<Exception>(() => Conexion.RealizaConsulta("select * from NoExiste"));
      Assert.StartsWith("No se ha podido realizar la consulta Detalle de Error: ", Ex.Message);
      // A refused login on a new instance fails while Tran is still null.
      var SinAcceso = new ClsConexion { Ser = Conexion.Ser, Bd = Conexion.Bd, UsrDb = Conexion.UsrDb, UsrDbPass = "mala" };
      Ex = Assert.Throws<Exception>(() => SinAcceso.RealizaConsulta("select 1"));
      Assert.Contains("Login failed for user 'usuario'", Ex.Message);
    }

    [Fact]
    public void RealizaConsulta_ConnBDUsaLaCadenaDada()
    {
      // The connection string comes from preparaConexion, so this reaches the same database
      // through the other entry point.
      DataTable Tabla = Conexion.RealizaConsulta_ConnBD("select 1 as Uno, 'dos' as Dos union all select 3, 'cuatro'", Conexion.preparaConexion());
      Assert.Equal(2, Tabla.Rows.Count);
      Assert.Equal("cuatro", Tabla.Rows[1]["Dos"]);
    }

    [Fact]
    public void RealizaConsultaDsDevuelveUnaTablaPorConsulta()
    {
      // Two statements in one batch yield two tables, in order, and 2.5 reads back as a double.
      DataSet Ds = Conexion.RealizaConsultaDs("select 1 as A union all select 2; select 'x' as B, 2.5 as C");
      Assert.Equal(2, Ds.Tables.Count);
      Assert.Equal(2, Ds.Tables[0].Rows.Count);
      Assert.Equal(2.5, Ds.Tables[1].Rows[0]["C"]);
    }

    [Fact]
    public void VaciaInformacionCopiaLasFilasDelDataSet()
    {
      Conexion.EjecutaSQL("create table Productos (Clave int, Descripcion nvarchar(100))");
      var Ds = new DataSet();
      DataTable Tabla = Ds.Tables.Add();
      Tabla.Columns.Add("Clave", typeof(int));
      Tabla.Columns.Add("Descripcion", typeof(string));
      for (int i = 1; i <= 3; i++)
        Tabla.Rows.Add(i, "Producto " + i);
      // The unnamed DataTable matches Productos in column names, order and types, giving three
      // rows.
      Conexion.VaciaInformacion(Ds, "Productos");
      DataTable Copia = Conexion.RealizaConsulta("select Clave, Descripcion from Productos order by Clave");
      Assert.Equal(3, Copia.Rows.Count);
      Assert.Equal("Producto 3", Copia.Rows[2]["Descripcion"]);
    }

    [Fact]
    public void GuardaImagenBDEscribeElEquipo197YObtieneImagenBDLaLee()
    {
      Conexion.EjecutaSQL("create table Ctrl_Equipos (Id_Equipo int, CodigoQR image); insert into Ctrl_Equipos values (197, null); insert into Ctrl_Equipos values (198, null)");
      // Random pixels keep the PNG well over one 8000-byte packet.
      var Mapa = new Bitmap(120, 80);
      // A fixed seed makes the pixels, and so the stored byte count, the same on every run.
      var Azar = new Random(1);
      for (int x = 0; x < 120; x++)
        for (int y = 0; y < 80; y++)
          Mapa.SetPixel(x, y, Color.FromArgb(Azar.Next(256), Azar.Next(256), Azar.Next(256)));
      var Imagen = new PictureBox { Image = Mapa };
      // Given an empty query, the test expects the image written to row 197 of Ctrl_Equipos and
      // row 198 left null.
      Conexion.GuardaImagenBD("", Imagen);
      byte[] Bytes = Conexion.ObtieneImagenBD("select CodigoQR from Ctrl_Equipos where Id_Equipo=197");
      // More than 20000 bytes confirms the whole multi-packet image was read, not just its first
      // 8000.
      Assert.True(Bytes.Length > 20000);
      using (var Leida = Image.FromStream(new MemoryStream(Bytes)))
        Assert.Equal(new Size(120, 80), Leida.Size);
      Assert.Equal(DBNull.Value, Conexion.RealizaConsulta("select CodigoQR from Ctrl_Equipos where Id_Equipo=198").Rows[0][0]);
    }
  }
}
