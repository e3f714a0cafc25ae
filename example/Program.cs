/*
 * Recreates a Clientes table from the four command-line arguments and bulk-copies three more rows
 * from an in-memory DataSet. It then prints the table once through that connection and once
 * through ClsConexionEncrip, which takes no arguments.
 */
using System;
using System.Data;
using ClsConexionBD;

namespace Ejemplo
{
  /// <summary>
  /// Uso: mono Ejemplo.exe servidor base usuario contraseña
  /// Writes a table with ClsConexion, then reads it back with ClsConexionEncrip through App.config.
  /// </summary>
  class Program
  {
    static void Main(string[] args)
    {
      // Fewer than four arguments throw IndexOutOfRangeException here, before any database work.
      var Conexion = new ClsConexion { Ser = args[0], Bd = args[1], UsrDb = args[2], UsrDbPass = args[3] };
      Conexion.EjecutaSQL("drop table if exists Clientes; create table Clientes (Id int, Nombre nvarchar(50)); insert into Clientes values (1, 'Ana'); insert into Clientes values (2, 'Luis')");

      var Ds = new DataSet();
      DataTable Nuevos = Ds.Tables.Add();
      Nuevos.Columns.Add("Id", typeof(int));
      Nuevos.Columns.Add("Nombre", typeof(string));
      Nuevos.Rows.Add(3, "Marta");
      Nuevos.Rows.Add(4, "Pedro");
      Nuevos.Rows.Add(5, "Sofia");
      // The DataTable mirrors Clientes column by column, so afterward the table should list Ids 1
      // to 5.
      Conexion.VaciaInformacion(Ds, "Clientes");

      Imprime("ClsConexion", Conexion.RealizaConsulta("select Id, Nombre from Clientes order by Id"));
      Imprime("ClsConexionEncrip", new ClsConexionEncrip().RealizaConsulta("select Id, Nombre from Clientes order by Id"));
    }

    static void Imprime(string Titulo, DataTable Tabla)
    {
      Console.WriteLine(Titulo + ":");
      foreach (DataRow Fila in Tabla.Rows)
        Console.WriteLine("  " + Fila["Id"] + " " + Fila["Nombre"]);
    }
  }
}
