/*
 * Offers the same SQL Server operations as ClsConexion, but PreparaConexion builds the connection
 * string by decrypting host, user, password and database from the app settings with the Key and IV
 * settings, and it repeats that work on every call. EjecutaSQL, ObtieneImagenBD, RealizaConsulta
 * and VaciaInformacion share the single conn field. Each sets its ConnectionString, opens it and
 * closes it before returning, so one call on an instance must finish before the next starts.
 * GuardaImagenBD opens its own connection and disposes the caller's image after committing. On
 * failure these methods roll back a transaction still open on their connection, close it and
 * rethrow the message.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace ClsConexionBD
{
    public class ClsConexionEncrip
    {
        public int Activa;

        /// <summary>
        /// Database, Host, iv, key, PasswordDatabase and UserDatabase are refilled by each
        /// PreparaConexion call and stay in the instance afterwards.
        /// </summary>
        private string Database;

        private string Host;

        private string iv;

        private string key;

        private string PasswordDatabase;

        public int TipoConexion;

        /// <summary>
        /// Shared by all transactional methods; each call replaces it, and the catch blocks roll it
        /// back only while it still belongs to conn.
        /// </summary>
        private SqlTransaction Tran;

        private string UserDatabase;
        /// <summary>
        /// Ejecuta una Instrucción SQL.
        /// </summary>
        /// <param name="ConsultaSql">Instrucciónn SQL</param>
        public int EjecutaSQL(string ConsultaSql)
        {
            int result;
            try
            {
                // ConnectionString can be changed only while conn is closed, which is why both the
                // success path and the catch close it.
                conn.ConnectionString = this.PreparaConexion();
                conn.Open();
                Tran = conn.BeginTransaction(IsolationLevel.ReadCommitted, "Consultas");
                SqlCommand sqlCommand = new SqlCommand(ConsultaSql, conn, Tran)
                {
                    CommandType = CommandType.Text
                };
                sqlCommand.ExecuteNonQuery();
                Tran.Commit();
                conn.Close();
                result = 0;
            }
            catch (Exception ex)
            {
                if (Tran?.Connection == conn)
                    Tran.Rollback("Consultas");
                conn.Close();
                throw new Exception("Error al Registrar/Actualizar la Informacion. Detalle del Erorr: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Guarda la Imagen en la Base de datos
        /// </summary>
        public void GuardaImagenBD(string ConsultaSQL, PictureBox pbImagen)
        {
            Globales.Inicializar();
            // A separate local connection, unlike the shared conn the other methods use.
            SqlConnection sqlConnection = new SqlConnection(this.PreparaConexion());
            try
            {
                sqlConnection.Open();
                Tran = sqlConnection.BeginTransaction(IsolationLevel.ReadCommitted, "Consultas");
                SqlCommand sqlCommand = new SqlCommand(ConsultaSQL, sqlConnection, Tran)
                {
                    CommandType = CommandType.Text
                };
                sqlCommand.Parameters.Add("@Imagen", SqlDbType.Image);
                MemoryStream memoryStream = new MemoryStream();
                // The image is encoded as PNG; a PictureBox without an image throws here before
                // anything is written.
                pbImagen.Image.Save(memoryStream, ImageFormat.Png);
                sqlCommand.Parameters["@Imagen"].Value = memoryStream.ToArray();
                sqlCommand.ExecuteNonQuery();
                Tran.Commit();
                // The caller's image is disposed once the update is committed, so the PictureBox
                // needs a new image before it is drawn or saved again.
                pbImagen.Image.Dispose();
                sqlConnection.Close();
            }
            catch (Exception ex)
            {
                if (Tran?.Connection == sqlConnection)
                    Tran.Rollback("Consultas");
                sqlConnection.Close();
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Obtiene la imagen de la base de datos SQL
        /// </summary>
        public byte[] ObtieneImagenBD(string ConsultaSQL)
        {
            byte[] result;
            try
            {
                conn.ConnectionString = this.PreparaConexion();
                conn.Open();
                Tran = conn.BeginTransaction(IsolationLevel.ReadCommitted,
                    "Consultas");
                var Cmd = new SqlCommand(ConsultaSQL, conn, Tran);
                Cmd.CommandType = CommandType.Text;
                // If no row comes back, the cast gives null. A NULL column value throws instead
                // and rolls the transaction back.
                var Imagen = (byte[])Cmd.ExecuteScalar();
                Tran.Commit();
                conn.Close();
                result = Imagen;
            }
            catch (Exception ex)
            {
                if (Tran?.Connection == conn)
                    Tran.Rollback("Consultas");
                conn.Close();
                throw new Exception(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Obtiene la cadena de conexión a la base de datos
        /// </summary>
        public string PreparaConexion()
        {
            string conexionBd;
            try
            {
                var mXCriptography = new MXCriptography();
                // Key and IV are base64 strings that MXCriptography decodes; they must match the
                // ones used when the four settings were encrypted.
                key = ConfigurationManager.AppSettings["Key"];
                iv = ConfigurationManager.AppSettings["IV"];
                var encryptedHost = ConfigurationManager.AppSettings["Host"];
                var encryptedUserName = ConfigurationManager.AppSettings["UserName"];
                var encryptedPassword = ConfigurationManager.AppSettings["Password"];
                var encryptedDatabase = ConfigurationManager.AppSettings["DatabaseName"];
                // A missing setting arrives as null and makes the base64 decoding throw, which
                // ends in the exception below.
                Host = mXCriptography.DesencriptaCadena(encryptedHost, key, iv);
                UserDatabase = mXCriptography.DesencriptaCadena(encryptedUserName, key, iv);
                PasswordDatabase = mXCriptography.DesencriptaCadena(encryptedPassword, key, iv);
                Database = mXCriptography.DesencriptaCadena(encryptedDatabase, key, iv);
                // Connect Timeout=10 gives up on Open after 10 seconds, unlike the unlimited wait
                // in ClsConexion.
                conexionBd = $"Data Source={Host};Initial Catalog={Database};Persist Security Info=True;User ID={UserDatabase};Password={PasswordDatabase}" +
                    "; Application Name = USI; MultipleActiveResultSets = true; Min Pool Size = 1;Max Pool Size=100;Connect Timeout=10";

            }
            catch (Exception ex)
            {
                // Only the message text survives; the exception type is lost.
                throw new Exception(ex.Message);
            }
            return conexionBd;
        }

        /// <summary>
        /// Ejecuta una consulta Sql.
        /// </summary>
        /// <param name="ConsultaSql">Consulta Sql</param>
        public DataTable RealizaConsulta(string ConsultaSql)
        {
            DataTable result;
            try
            {
                DataTable dt = new DataTable();
                conn.ConnectionString = this.PreparaConexion();
                conn.Open();
                // With no level given, the transaction uses ReadCommitted.
                Tran = conn.BeginTransaction();
                SqlCommand sqlCommand = new SqlCommand(ConsultaSql, conn);
                sqlCommand.CommandType = CommandType.Text;
                sqlCommand.Transaction = Tran;
                // 0 means the query may run without a client time limit.
                sqlCommand.CommandTimeout = 0;
                
                SqlDataAdapter sqlDataAdapter = new SqlDataAdapter(sqlCommand);
                sqlDataAdapter.Fill(dt);
                Tran.Commit();
                conn.Close();
                result = dt;
            }
            catch (Exception ex)
            {
                if (Tran?.Connection == conn)
                    Tran.Rollback();
                conn.Close();
                throw new Exception("No se ha podido realizar la consulta Detalle de Error: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Bulk de información en la Base de datos
        /// </summary>
        /// <param name="ds"></param>
        /// <param name="NombreTablaDestino"></param>
        public void VaciaInformacion(DataSet ds, string NombreTablaDestino)
        {
            Globales.Inicializar();
            // This sits outside the try, so a decryption failure reaches the caller directly,
            // without the message wrapping below.
            conn.ConnectionString = this.PreparaConexion();
            try
            {
                conn.Open();
                // The bulk copy runs outside any transaction, so batches written before a failure
                // remain in the table.
                using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(conn))
                {
                    // For example, 250,000 rows go in batches of 100,000, 100,000 and 50,000. Only
                    // ds.Tables[0] is sent.
                    sqlBulkCopy.BatchSize = 100000;
                    sqlBulkCopy.BulkCopyTimeout = 10000;
                    sqlBulkCopy.DestinationTableName = NombreTablaDestino;
                    sqlBulkCopy.WriteToServer(ds.Tables[0]);
                }
                conn.Close();
            }
            catch (Exception ex)
            {
                conn.Close();
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Created once per instance and reused by every method that does not open its own
        /// connection.
        /// </summary>
        private SqlConnection conn = new SqlConnection();
    }
}
