using System;

namespace EntidadesPL.MODELO
{
    /// <summary>
    /// Carries two text fields, usuario and pass.
    /// </summary>
    public class VerificarUsuarioModel
    {
        public String usuario { get; set; }
        public String pass { get; set; }
    }
}
