/*
 * Runs SQL Server statements, queries, bulk loads and image reads or writes, opening a fresh
 * connection per call from the connection string that preparaConexion builds out of the Ser, Bd,
 * UsrDb and UsrDbPass properties; RealizaConsulta_ConnBD instead takes a connection string from
 * the caller. Every method except preparaConexion first calls Globales.Inicializar. Most methods
 * run their command in a transaction on that connection, commit and close. On failure they roll
 * back a transaction still open on that connection, close it, and throw a new Exception carrying
 * only the original message. Tran is overwritten by every transactional call.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace ClsConexionBD
{
  public class ClsConexion
  {
    #region variables

    public int Activa = 0;

    /// <summary>
    /// Each transactional method sets this field; the catch blocks compare its Connection with
    /// their own connection before rolling back, because a committed or rolled-back transaction
    /// reports a null Connection.
    /// </summary>
    private SqlTransaction Tran;

    #endregion

    #region propiedades
    public string Bd { get; set; }

    public string Ser { get; set; }

    public string UsrDb { get; set; }

    public string UsrDbPass { get; set; }

    #endregion

    /// <summary>
    /// Obtiene la cadena de conexión a la base de datos
    /// </summary>
    /// <returns></returns>
    public string preparaConexion()
    {
      try
      {
        // The property values go into the string as they stand. Connect Timeout=0 makes Open wait
        // without limit. The pool keeps between 1 and 100 connections for each distinct string,
        // and MultipleActiveResultSets allows several open readers on one connection.
        string ConexionBd = "Data Source=" + Ser + ";Initial Catalog=" + Bd + ";Persist Security Info=True;User ID=" + UsrDb + ";Password=" + UsrDbPass + "; Application Name = USI; MultipleActiveResultSets = true; Min Pool Size = 1;Max Pool Size=100;Connect Timeout=0";

        return ConexionBd;

      }
      catch (Exception ex)
      {
        // Only the message is carried over; the caller never sees the original exception type or
        // stack trace.
        throw new Exception(ex.Message);
      }

    }


    /// <summary>
    /// Ejecuta una Instrucción SQL.
    /// </summary>
    /// <param name="ConsultaSql">Instrucciónn SQL</param>
    /// <returns></returns>
    public int EjecutaSQL(string ConsultaSql)
    {
      // Copies the Globales properties into their fields; the connection string below is built
      // from this instance's properties.
      Globales.Inicializar();
      int Resultado;
      SqlConnection Con = new SqlConnection(preparaConexion());

      try
      {
        Con.Open();
        // The name given here is the one the catch block passes to Rollback.
        Tran = Con.BeginTransaction(IsolationLevel.ReadCommitted, "Consultas");

        SqlCommand Cmm = new SqlCommand(ConsultaSql, Con, Tran);
        Cmm.CommandType = CommandType.Text;
        Cmm.ExecuteNonQuery();
        Tran.Commit();
        Con.Close();
        // 0 is the only value ever returned; every failure arrives as an exception instead.
        Resultado = 0;
      }
      catch (Exception Ex)
      {
        // Undoes the statement by the transaction name used at BeginTransaction, then closes the
        // connection and rethrows with a Spanish prefix. A failure before BeginTransaction leaves
        // Tran null or from an earlier call, so only a transaction still open on Con is undone.
        if (Tran?.Connection == Con)
          Tran.Rollback("Consultas");
        Con.Close();
        throw new Exception("Error al Registrar/Actualizar la Informacion. Detalle del Erorr: " + Ex.Message);
      }
      return Resultado;
    }

    /// <summary>
    /// Bulk de información en bd.
    /// </summary>
    /// <param name="ds"></param>
    /// <param name="NombreTablaDestino"></param>
    public void VaciaInformacion(DataSet ds, string NombreTablaDestino)
    {
      Globales.Inicializar();
      SqlConnection conexionSQL = new SqlConnection(preparaConexion());
      try
      {
        conexionSQL.Open();
        // The copy uses no transaction, so rows already written before a failure stay in the
        // table.
        using (SqlBulkCopy transfiereDatos = new SqlBulkCopy(conexionSQL))
        {
          // Rows are sent in batches of 100,000 (250,000 rows go as 100,000, 100,000 and 50,000),
          // and the whole copy may take up to 10,000 seconds.
          transfiereDatos.BatchSize = 100000;
          transfiereDatos.BulkCopyTimeout = 10000;
          transfiereDatos.DestinationTableName = NombreTablaDestino;
          // Only the first table is copied; a DataSet with no tables throws here and reaches the
          // caller as a plain message.
          transfiereDatos.WriteToServer(ds.Tables[0]);
        }
        conexionSQL.Close();
      }
      catch (Exception Ex)
      {
        // Close does nothing on a connection that is already closed, so this also holds when Open
        // itself failed.
        conexionSQL.Close();
        throw new Exception(Ex.Message);
      }
    }
    /// <summary>
    /// Ejecuta una consulta Sql.
    /// </summary>
    /// <param name="ConsultaSql">Consulta Sql</param>
    /// <returns></returns>
    public DataTable RealizaConsulta(string ConsultaSql)
    {
      Globales.Inicializar();
      DataTable Resultado;
      SqlConnection Con = new SqlConnection(preparaConexion());

      try
      {
        DataTable d = new DataTable();
        Con.Open();
        // With no level given, the transaction uses ReadCommitted.
        Tran = Con.BeginTransaction();
        SqlCommand Cmd = new SqlCommand(ConsultaSql, Con);
        Cmd.CommandType = CommandType.Text;
        Cmd.Transaction = Tran;
        // 0 removes the command time limit, so a long query is never cut off by the client.
        Cmd.CommandTimeout = 0;

        SqlDataAdapter Da = new SqlDataAdapter(Cmd);
        Da.Fill(d);
        Tran.Commit();
        Con.Close();
        Resultado = d;
      }
      catch (Exception Ex)
      {
        if (Tran?.Connection == Con)
          Tran.Rollback();
        Con.Close();
        throw new Exception("No se ha podido realizar la consulta Detalle de Error: " + Ex.Message);
      }
      return Resultado;
    }

    /// <summary>
    /// Works like RealizaConsulta but opens the caller's connection string as given and keeps the
    /// command's default 30-second timeout.
    /// </summary>
    public DataTable RealizaConsulta_ConnBD(string ConsultaSql, string ConexionBD)
    {
      Globales.Inicializar();
      DataTable Resultado;
      SqlConnection Con = new SqlConnection(ConexionBD);

      try
      {
        DataTable d = new DataTable();
        Con.Open();
        Tran = Con.BeginTransaction();
        SqlCommand Cmd = new SqlCommand(ConsultaSql, Con);
        Cmd.CommandType = CommandType.Text;
        Cmd.Transaction = Tran;

        SqlDataAdapter Da = new SqlDataAdapter(Cmd);
        Da.Fill(d);
        Tran.Commit();
        Con.Close();
        Resultado = d;
      }
      catch (Exception Ex)
      {
        if (Tran?.Connection == Con)
          Tran.Rollback();
        Con.Close();
        throw new Exception("No se ha podido realizar la consulta Detalle de Error: " + Ex.Message);
      }
      return Resultado;
    }
    /// <summary>
    /// Guarda la imagene en la base de datos del PictureBox
    /// </summary>
    /// <param name="ConsultaSQL">Instrucciónn SQL</param>
    /// <param name="pbImagen">PictureBox</param>
    public void GuardaImagenBD(string ConsultaSQL, PictureBox pbImagen)
    {

      ConsultaSQL = "Update Ctrl_Equipos set CodigoQR= @Imagen where Id_Equipo=197";

      Globales.Inicializar();
      SqlConnection Con = new SqlConnection(preparaConexion());

      try
      {
        Con.Open();
        Tran = Con.BeginTransaction(IsolationLevel.ReadCommitted, "Consultas");
        SqlCommand Cm = new SqlCommand(ConsultaSQL, Con, Tran);
        Cm.CommandType = CommandType.Text;
        // Declared as an Image-type parameter; its value is set below from the encoded picture.
        Cm.Parameters.Add("@Imagen", SqlDbType.Image);

        MemoryStream Ms = new MemoryStream();
        // The picture is always stored as PNG bytes whatever its source format. A PictureBox with
        // no image throws here, and the transaction is rolled back.
        pbImagen.Image.Save(Ms, ImageFormat.Png);
        Cm.Parameters["@Imagen"].Value = Ms.ToArray();


        Cm.ExecuteNonQuery();
        Tran.Commit();
        Con.Close();
      }
      catch (Exception Ex)
      {
        if (Tran?.Connection == Con)
          Tran.Rollback("Consultas");
        Con.Close();
        throw new Exception(Ex.Message);
      }
    }

    /// <summary>
    /// Obtiene la imagen de la base de datos
    /// </summary>
    /// <param name="ConsultaSQL">Instrucciónn SQL</param>
    /// <returns>Bytes de la Imagen</returns>
    public byte[] ObtieneImagenBD(string ConsultaSQL)
    {
      Globales.Inicializar();
      byte[] Resultado;
      SqlConnection Con = new SqlConnection(preparaConexion());
      try
      {
        Con.Open();
        Tran = Con.BeginTransaction(IsolationLevel.ReadCommitted, "Consultas");
        SqlCommand Cmd = new SqlCommand(ConsultaSQL, Con, Tran);
        Cmd.CommandType = CommandType.Text;
        // ExecuteScalar returns the first column of the first row. If no row comes back, the cast
        // yields null. If the column holds NULL, the cast throws and the transaction is rolled
        // back.
        byte[] Imagen = (byte[])Cmd.ExecuteScalar();
        Tran.Commit();
        Con.Close();
        Resultado = Imagen;
      }
      catch (Exception Ex)
      {
        if (Tran?.Connection == Con)
          Tran.Rollback("Consultas");
        Con.Close();
        throw new Exception(Ex.Message);
      }
      return Resultado;

    }

    /// <summary>
    /// Uses no explicit transaction: Fill opens the closed connection itself and closes it again,
    /// and it adds one table to the DataSet for each result set the statement returns.
    /// </summary>
    public DataSet RealizaConsultaDs(string ConsultaSQL)
    {
      Globales.Inicializar();
      SqlConnection Con = new SqlConnection(preparaConexion());
      try
      {
        SqlDataAdapter Da = new SqlDataAdapter(ConsultaSQL, Con);
        DataSet d = new DataSet();
        Da.Fill(d);
        return d;
      }
      catch (Exception Ex)
      {
        Con.Close();
        throw new Exception("No se ha podido realizar la consulta Detalle de Error: " + Ex.Message);
      }
    }

  }

}
