/*
 * Static holder for connection values: Inicializar copies the Serv, bd, UsrDb and UsrDbPass
 * properties into the Servidor, Bd, UserDb and PassUserDb fields, which keep them until the next
 * call.
 */
namespace ClsConexionBD
{
    static class Globales
    {
        public static string Bd;
        public static string Servidor;
        public static string UserDb;
        public static string PassUserDb;

        public static string UsrDb { get; set; }
        public static string UsrDbPass { get; set; }
        public static string bd { get; set; }
        //Variables para los reportes
        public static string RutaPDF { get; set; }

        public static string Serv { get; set; }
        public static void Inicializar()
        {
            Servidor = Serv;
            Bd = bd;
            UserDb = UsrDb;
            PassUserDb = UsrDbPass;
        }
    }
}
