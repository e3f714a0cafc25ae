/*
 * Checks that MXCriptography's generated key and IV round-trip text with accented characters, and
 * that a malformed key fails.
 */
using System;
using Xunit;

namespace ClsConexionBD.Tests
{
  public class MXCriptographyTests
  {
    [Fact]
    public void CadenaEncriptadaConKeyEIVGeneradosSeDesencripta()
    {
      var cripto = new MXCriptography();
      string key = cripto.GeneraKey(), iv = cripto.GeneraIV();
      // Key and IV each decode from Base64 to 16 bytes.
      Assert.Equal(16, Convert.FromBase64String(key).Length);
      Assert.Equal(16, Convert.FromBase64String(iv).Length);
      string cadena = "Contraseña: áéíóú ñ €";
      string encriptada = cripto.EncriptarCadena(cadena, key, iv);
      Assert.NotEqual(cadena, encriptada);
      Assert.Equal(cadena, cripto.DesencriptaCadena(encriptada, key, iv));
    }

    [Fact]
    public void KeyQueNoEsBase64Lanza()
    {
      var cripto = new MXCriptography();
      // The exact type Exception is expected, not a FormatException from the Base64 decoding.
      Assert.Throws<Exception>(() => cripto.EncriptarCadena("texto", "no es base64!", cripto.GeneraIV()));
    }
  }
}
