/*
 * Exercises ClsConexionEncrip against the server shared through the Servidor collection:
 * connection string, batches with rollback, bulk copy and image storage. Tables persist in one
 * database file, so each test uses its own table name, distinct from those in ClsConexionTests.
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
  /// ClsConexionEncrip reads its connection from App.config, which points at the stand-in that
  /// ServidorFixture starts.
  /// </summary>
  [Collection("Servidor")]
  public class ClsConexionEncripTests
  {
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets a fresh ClsConexionEncrip over the
    /// shared server.
    /// </summary>
    private readonly ClsConexionEncrip Conexion = new ClsConexionEncrip();
    private readonly ServidorFixture Servidor;

    public ClsConexionEncripTests(ServidorFixture servidor)
    {
      Servidor = servidor;
    }

    [Fact]
    public void PreparaConexionDesencriptaLosAjustes()
    {
      ServidorFixture.ApuntaAlServidor(Conexion.PreparaConexion());
    }

    [Fact]
    public void EjecutaSQLYRealizaConsultaDevuelvenLasFilas()
    {
      // A successful batch is expected to return 0. The float column reads back as a double, hence
      // 12.25 and not a float literal.
      Assert.Equal(0, Conexion.EjecutaSQL("create table Ventas (Folio int, Total float); insert into Ventas values (10, 99.5); insert into Ventas values (11, 12.25)"));
      DataTable Tabla = Conexion.RealizaConsulta("select Folio, Total from Ventas order by Folio");
      Assert.Equal(2, Tabla.Rows.Count);
      Assert.Equal(12.25, Tabla.Rows[1]["Total"]);
    }

    [Fact]
    public void EjecutaSQLConFalloDeshaceTodoLoEjecutado()
    {
      Conexion.EjecutaSQL("create table Abonos (Id int)");
      // Assert.Throws matches the exact type, so the wrapper must throw a plain Exception. The
      // following count of 0 shows the first insert was undone too.
      var Ex = Assert.Throws<Exception>(() => Conexion.EjecutaSQL("insert into Abonos values (1); insert into NoExiste values (2)"));
      Assert.StartsWith("Error al Registrar/Actualizar la Informacion. Detalle del Erorr: ", Ex.Message);
      Assert.Equal(0, Conexion.RealizaConsulta("select * from Abonos").Rows.Count);
      // With the server gone, the pooled connection fails before BeginTransaction.
      Servidor.Detiene();
      // Record.Exception captures the exception instead of asserting, so Arranca runs before any
      // check can fail. Otherwise later tests in the collection would find no server.
      Exception SinServidor = Record.Exception(() => Conexion.EjecutaSQL("insert into Abonos values (3)"));
      Servidor.Arranca();
      Assert.IsType<Exception>(SinServidor);
      Assert.StartsWith("Error al Registrar/Actualizar la Informacion. Detalle del Erorr: ", SinServidor.Message);
      Assert.Equal(0, Conexion.EjecutaSQL("insert into Abonos values (4)"));
    }

    [Fact]
    public void VaciaInformacionCopiaLasFilasDelDataSet()
    {
      Conexion.EjecutaSQL("create table Inventario (Articulo nvarchar(20), Cantidad int)");
      var Ds = new DataSet();
      DataTable Tabla = Ds.Tables.Add();
      Tabla.Columns.Add("Articulo", typeof(string));
      Tabla.Columns.Add("Cantidad", typeof(int));
      for (int i = 1; i <= 4; i++)
        Tabla.Rows.Add("Articulo " + i, i * 10);
      Conexion.VaciaInformacion(Ds, "Inventario");
      DataTable Copia = Conexion.RealizaConsulta("select sum(Cantidad) as Total, count(*) as Filas from Inventario");
      // Sum and count come back as long: 10+20+30+40 = 100 over 4 rows.
      Assert.Equal(100L, Copia.Rows[0]["Total"]);
      Assert.Equal(4L, Copia.Rows[0]["Filas"]);
    }

    [Fact]
    public void GuardaImagenBDUsaLaConsultaDadaYObtieneImagenBDLaLee()
    {
      Conexion.EjecutaSQL("create table Equipos (Id int, Foto image); insert into Equipos values (1, null); insert into Equipos values (2, null)");
      var Imagen = new PictureBox { Image = new Bitmap(64, 48) };
      Conexion.GuardaImagenBD("update Equipos set Foto = @Imagen where Id = 2", Imagen);
      // After saving, the test expects the PictureBox image to be unusable, so reading Width
      // throws ArgumentException.
      Assert.Throws<ArgumentException>(() => Imagen.Image.Width);
      using (var Leida = Image.FromStream(new MemoryStream(Conexion.ObtieneImagenBD("select Foto from Equipos where Id = 2"))))
        Assert.Equal(new Size(64, 48), Leida.Size);
      // Id 3 has no row, so null is expected rather than an empty array.
      Assert.Null(Conexion.ObtieneImagenBD("select Foto from Equipos where Id = 3"));
    }
  }
}
