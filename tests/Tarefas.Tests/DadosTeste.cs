/*
 * Checks the cleanup of ProdutoPrecoLog and the read-or-create behaviour of dynamic parameters.
 */
using System;
using System.Linq;
using Xunit;

namespace Tarefas.Tests
{
    public class DadosTeste : Teste
    {
        [Fact]
        public void LimpezaDoLogDePrecoExcluiSoOsAntigos()
        {
            Sql("delete from ProdutoPrecoLog");
            // The rows 91 and 200 days old must be deleted and the 10-day-old row must stay, so
            // the cutoff lies between 10 and 91 days.
            Sql("insert into ProdutoPrecoLog (DataAlteracao) values (DATEADD(DAY, -91, GETDATE())), (DATEADD(DAY, -200, GETDATE())), (DATEADD(DAY, -10, GETDATE()))");

            Chamar("LimparLogProdutoPreco");

            Assert.Contains("Registros excluídos: 2", Log);
            Assert.Equal(1, Convert.ToInt32(Sql("select count(1) from ProdutoPrecoLog")));
        }

        [Fact]
        public void ParametroDinamicoCadastraOPadraoEDepoisLeOValorGravado()
        {
            var pd = new Principal.Classes.BuscaParametroDinamicoThreadSafe();
            Sql("delete from ParametroDinamico where Nome = 'TESTE_PARAMETRO'");

            // A missing parameter is created for company 2 with the given group and default, and
            // the default is returned.
            Assert.Equal("N", pd.buscaParametroDinamicoThreadSafe("TESTE_PARAMETRO", 2, "GERAL", "PARÂMETRO DE TESTE", "N"));
            Assert.Equal("GERAL", Sql("select Grupo from ParametroDinamico where Nome = 'TESTE_PARAMETRO' and CodEmp = 2"));

            Sql("update ParametroDinamico set Valor = 'S' where Nome = 'TESTE_PARAMETRO'");
            Assert.Equal("S", pd.buscaParametroDinamicoThreadSafe("TESTE_PARAMETRO", 2, "GERAL", "PARÂMETRO DE TESTE", "N"));
            // The second read returns the stored 'S' and inserts no duplicate row.
            Assert.Equal(1, Convert.ToInt32(Sql("select count(1) from ParametroDinamico where Nome = 'TESTE_PARAMETRO'")));
        }
    }
}
