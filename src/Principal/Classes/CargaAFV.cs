/*
 * Sends the company data of each active company to a remote sync API. cargaEmpresa must run first,
 * because its list is the state that each other carga method takes. Each carga method calls envia
 * once per company with a resource name and a query. envia turns every row into a column-name
 * dictionary tagged with the company's CNPJ and POSTs all rows as JSON to
 * sync/afv/{resource}/{CNPJ}.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Http;
using System.Text;

namespace Principal.Classes
{
    // Carga do aplicativo Força de Vendas: envia para a API da ObvaNo, em sync/afv/..., os dados de cada empresa.
    public class CargaAFV
    {
        private const string API_BASE_URL = "http://api.obvano.example/api";

        public class empresas
        {
            public string codigo { get; set; }
            public string Razao { get; set; }
            public string Fantasia { get; set; }
            public string Endereco { get; set; }
            public string NomeReduzido { get; set; }
            public string CNPJ { get; set; }
        }

        public List<empresas> cargaEmpresa()
        {
            List<empresas> lista = new List<empresas>();
            using (SqlConnection con = new ConexaoThread().Nova())
            using (SqlCommand cmd = new SqlCommand("select Codigo, Razao, Fantasia, Endereco, NomeReduzido, Cnpj from Empresa where Inativo = 'N'", con))
            using (SqlDataReader dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    // CNPJ loses its dots, commas, hyphens and slashes, so 12.345.678/0001-90
                    // becomes 12345678000190. It is used both inside each row and in the URL path.
                    lista.Add(new empresas
                    {
                        codigo = dr["Codigo"].ToString(),
                        Razao = dr["Razao"].ToString(),
                        Fantasia = dr["Fantasia"].ToString(),
                        Endereco = dr["Endereco"].ToString(),
                        NomeReduzido = dr["NomeReduzido"].ToString(),
                        CNPJ = dr["Cnpj"].ToString().Replace(".", "").Replace(",", "").Replace("-", "").Replace("/", "")
                    });
                }
            }
            return lista;
        }

        public void cargaProdutos(List<empresas> lista)
        {
            // A product is sent only when it has a ProdutoPreco row for the company, because of
            // the inner join. A missing stock row becomes 0 through the left join and isnull.
            foreach (empresas emp in lista)
                envia("produtos", emp, @"select prd.Codigo CodProduto, prd.Descricao, prd.Unidade,
                    isnull(pre.PrecoVenda, 0) PrecoVenda, isnull(est.EstoqueAtual, 0) EstoqueAtual
                    from Produto prd
                    join ProdutoPreco pre on pre.CodProduto = prd.Codigo and pre.CodEmp = @CodEmp
                    left join ProdutoEstoque est on est.CodProduto = prd.Codigo and est.CodEmp = @CodEmp
                    where prd.Ativo = 'S'");
        }

        public void cargaCliente(List<empresas> lista)
        {
            // This query does not use @CodEmp, so every company receives the same active clients,
            // each row tagged with that company's CNPJ.
            foreach (empresas emp in lista)
                envia("clientes", emp, "select Codigo CodCliente, Nome, Cpf, Endereco, Bairro, NomeCidade, Telefone from Cliente where Inativo = 'N'");
        }

        public void cargaUsuario(List<empresas> lista)
        {
            // As with clients, these rows do not depend on the company.
            foreach (empresas emp in lista)
                envia("usuarios", emp, "select Codigo CodUsuario, Usuario from Usuario where Inativo = 'N'");
        }

        public void cargaFormaPagamento(List<empresas> lista)
        {
            // As with clients, these rows do not depend on the company.
            foreach (empresas emp in lista)
                envia("formasPagamento", emp, "select Codigo CodFormaPagamento, Descricao from FormaPagamento where Inativo = 'N'");
        }

        // Lê as linhas da consulta e as envia com o CNPJ da empresa.
        private void envia(string recurso, empresas emp, string sql)
        {
            // All rows are read into memory first, so the reader and the connection are closed
            // before the HTTP call.
            List<Dictionary<string, object>> linhas = new List<Dictionary<string, object>>();
            using (SqlConnection con = new ConexaoThread().Nova())
            using (SqlCommand cmd = new SqlCommand(sql, con))
            {
                // @CodEmp is always added, even when the query does not use it. int.Parse throws
                // if codigo is not an integer.
                cmd.Parameters.AddWithValue("@CodEmp", int.Parse(emp.codigo));
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Each row starts with the company's CNPJ. A query column with the same
                        // name would overwrite it.
                        Dictionary<string, object> linha = new Dictionary<string, object> { { "CNPJ", emp.CNPJ } };
                        for (int i = 0; i < dr.FieldCount; i++)
                            linha[dr.GetName(i)] = dr.GetValue(i) is DBNull ? null : dr.GetValue(i);
                        linhas.Add(linha);
                    }
                }
            }

            using (HttpClient cliente = new HttpClient())
            {
                StringContent conteudo = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(linhas), Encoding.UTF8, "application/json");
                // .Result blocks until the POST finishes. A query with no rows is still posted, as
                // [].
                HttpResponseMessage r = cliente.PostAsync($"{API_BASE_URL}/sync/afv/{recurso}/{emp.CNPJ}", conteudo).Result;
                // A non-success status throws here. That stops the caller's foreach, so the
                // remaining companies are not sent for this resource.
                r.EnsureSuccessStatusCode();
            }
        }
    }
}
