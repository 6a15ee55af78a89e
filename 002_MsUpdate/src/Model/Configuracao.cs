/*
 * The single stored record that holds the installed version number.
 */
namespace MsUpdate.Model
{
    public class Configuracao
    {
        public int Id { get; set; }
        public int VersaoAtual { get; set; }
    }
}
