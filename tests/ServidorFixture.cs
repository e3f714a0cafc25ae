using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ClsConexionBD.Tests
{
  /// <summary>
  /// Starts the SQL Server stand-in of stubs/ on a fresh SQLite file for the tests that need it,
  /// and stops it at the end. App.config points ClsConexionEncrip at the same port.
  /// </summary>
  public class ServidorFixture : IDisposable
  {
    public const int Puerto = 14333;
    private Process Servidor;
    private readonly string Archivo = Path.GetTempFileName();

    public ServidorFixture()
    {
      Arranca();
    }

    /// <summary>
    /// Starts the stand-in on the same file, and empties the connection pools that a stop left dead.
    /// </summary>
    public void Arranca()
    {
      string Raiz = AppDomain.CurrentDomain.BaseDirectory;
      while (!File.Exists(Path.Combine(Raiz, "stubs", "sqlserver.py")))
        Raiz = Path.GetDirectoryName(Raiz.TrimEnd('/'));
      Servidor = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Raiz, "stubs", "sqlserver.py") + "\" --port " + Puerto +
        " --database Pruebas --user usuario --password clave --file \"" + Archivo + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
      // The stand-in prints its first line once it listens.
      Servidor.StandardOutput.ReadLine();
      SqlConnection.ClearAllPools();
    }

    public void Detiene()
    {
      Servidor.Kill();
      Servidor.WaitForExit();
    }

    public ClsConexion Conexion()
    {
      return new ClsConexion { Ser = "127.0.0.1," + Puerto, Bd = "Pruebas", UsrDb = "usuario", UsrDbPass = "clave" };
    }

    /// <summary>
    /// Checks that a connection string names the stand-in's server, database, user and password.
    /// </summary>
    public static void ApuntaAlServidor(string ConexionBd)
    {
      var Cadena = new SqlConnectionStringBuilder(ConexionBd);
      Assert.Equal("127.0.0.1," + ServidorFixture.Puerto, Cadena.DataSource);
      Assert.Equal("Pruebas", Cadena.InitialCatalog);
      Assert.Equal("usuario", Cadena.UserID);
      Assert.Equal("clave", Cadena.Password);
    }

    public void Dispose()
    {
      Detiene();
      File.Delete(Archivo);
    }
  }

  [CollectionDefinition("Servidor")]
  public class ServidorCollection : ICollectionFixture<ServidorFixture> { }
}
