/*
 * One server release: its version number and its files, each with a name and an optional relative
 * folder.
 */
using System.Collections.Generic;

namespace MsUpdate.Model
{
    public class Atualizacao
    {
        public int Versao { get; set; }
        public List<Arquivo> Arquivos { get; set; }
    }
    public class Arquivo
    {
        public string Nome { get; set; }
        public string Caminho { get; set; }
    }
}
