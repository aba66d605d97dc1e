/*
 * Plain data holder: six public fields describing one commit, with no logic or validation.
 */
using System;

namespace ProdutividadeArtemis.Versoes
{
    public class Commit
    {
        public string Id;
        public string Descricao;
        public DateTime Data;
        public string ParentId;
        public long TamanhoBytes;
        public string Branch;
    }
}
