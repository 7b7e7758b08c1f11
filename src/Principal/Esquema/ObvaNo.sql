-- Banco do ERP ObvaNo ([CONEXAO] Banco; também o banco de [TRANSFERENCIA]): as tabelas e colunas que o Tarefas usa.
CREATE TABLE Parametros_tb (SistemaBloqueado char(1) DEFAULT 'N', DataUltimaAtualizacaoIBPTax datetime)
GO
INSERT INTO Parametros_tb (SistemaBloqueado, DataUltimaAtualizacaoIBPTax) VALUES ('N', '20000101')
GO
CREATE TABLE ParametroDinamico (Codigo int IDENTITY(1,1) PRIMARY KEY, Nome varchar(100) NOT NULL, CodEmp int NOT NULL,
    Grupo varchar(100), Descricao varchar(500), Valor varchar(500))
GO
CREATE TABLE Empresa (Codigo int PRIMARY KEY, NomeReduzido varchar(60), Razao varchar(100), Fantasia varchar(100),
    Cnpj varchar(20), Endereco varchar(100), Estado char(2), Email varchar(200), EmailContador varchar(200),
    Inativo char(1) DEFAULT 'N', DataUltimoEnvioRelatorioEmail datetime)
GO
CREATE TABLE Usuario (Codigo int PRIMARY KEY, Usuario varchar(50), Inativo char(1) DEFAULT 'N')
GO
CREATE TABLE Cliente (Codigo int PRIMARY KEY, Nome varchar(100), Cpf varchar(20), Rg varchar(20), Endereco varchar(100),
    Bairro varchar(60), NumeroEndereco varchar(10), NomeCidade varchar(60), Telefone varchar(20), Celular varchar(20),
    Email varchar(200), Inativo char(1) DEFAULT 'N')
GO
CREATE TABLE FormaPagamento (Codigo int PRIMARY KEY, Descricao varchar(60), Inativo char(1) DEFAULT 'N')
GO
CREATE TABLE Secao (Codigo int PRIMARY KEY, Descricao varchar(60))
GO
CREATE TABLE Produto (Codigo int PRIMARY KEY, Descricao varchar(120), CodSecao int, Unidade varchar(6), NCM varchar(10),
    ProdutoBal char(1), TipoBalanca varchar(10), CodigoBalanca varchar(10), Ativo char(1) DEFAULT 'S', CodTributacao varchar(10),
    DescricaoBalanca varchar(60), PermiteDecimal char(1), DescricaoResumida varchar(60), ProdutoTransferido char(1) DEFAULT 'N')
GO
CREATE TABLE ProdutoPreco (Codigo int PRIMARY KEY, CodProduto int, CodEmp int, PrecoCusto decimal(18,2),
    PrecoVenda decimal(18,2), PrecoVendaPrazo decimal(18,2))
GO
CREATE TABLE ProdutoPrecoLog (Codigo int IDENTITY(1,1) PRIMARY KEY, DataAlteracao datetime)
GO
CREATE TABLE EAN (Codigo int PRIMARY KEY, EAN varchar(20), CodProduto int)
GO
CREATE TABLE ProdutoEstoque (CodProduto int, CodEmp int, EstoqueAtual decimal(18,3), EstoqueMinimo decimal(18,3),
    MediaVenda decimal(18,4) DEFAULT 0, PRIMARY KEY (CodProduto, CodEmp))
GO
CREATE TABLE NCM (NCM varchar(10) PRIMARY KEY, AliqNacIBPTax decimal(10,2), AliqImpIBPTax decimal(10,2),
    AliqEstIBPTax decimal(10,2), DataUltimaAtualizacaoAliquota datetime)
GO
CREATE TABLE VendaC (Codigo int IDENTITY(1,1) PRIMARY KEY, CodCliente int, NomeCliente varchar(100), CpfCnpj varchar(20),
    TotalVenda decimal(18,2), ValorRecebido decimal(18,2), Desconto decimal(18,2), CodEmp int, Usuario varchar(50),
    Observacao varchar(500), Troco decimal(18,2), Placa varchar(10), TipoVenda char(1), Caixa varchar(10), CodigoAFV varchar(20),
    CodVendedor varchar(20), DataMovimento datetime, DataHora datetime, Status char(1), EnviadoServidor char(1))
GO
CREATE TABLE VendaD (Codigo int IDENTITY(1,1) PRIMARY KEY, CodigoVendaC int, Item int, CodProduto int, NomeProduto varchar(120),
    Quantidade decimal(18,3), PrecoVenda decimal(18,2), Unidade varchar(6), CodEmp int, PrecoTotal decimal(18,2),
    PrecoCusto decimal(18,2), DescontoTotal decimal(18,2), CodigoBarras varchar(20), Observacao varchar(500))
GO
CREATE TABLE ContaReceber (Codigo int IDENTITY(1,1) PRIMARY KEY, CodVendaC int, CodCliente int, NomeCliente varchar(100),
    Valor decimal(18,2), DataMovimento datetime, DataVencimento datetime, TipoPagamento varchar(40), CodEmp int,
    Usuario varchar(50), Observacao varchar(500))
GO
CREATE TABLE VendaCancelamentoC (Codigo int IDENTITY(1,1) PRIMARY KEY, CodVendaC int, CodEmp int, EnviadoServidor char(1))
GO
CREATE TABLE VendaIntegracaoC (Codigo int IDENTITY(1,1) PRIMARY KEY, Origem varchar(10), CodigoOrigem varchar(20),
    DataHora datetime, TotalVenda decimal(18,2), Desconto decimal(18,2), TotalPago decimal(18,2), NumeroPedido varchar(20),
    Documento varchar(20), NomeCliente varchar(100), CpfCliente varchar(20), Telefone varchar(20), TipoVenda char(1),
    Endereco varchar(100), Numero varchar(10), Bairro varchar(60), Cidade varchar(60), Estado varchar(2), Cep varchar(10),
    Complemento varchar(60), Email varchar(200), DataEntrega datetime, Observacao varchar(500), CodCliente int, CodEmp int,
    CodVendedor varchar(20), Integrado char(1))
GO
CREATE TABLE VendaIntegracaoD (Codigo int IDENTITY(1,1) PRIMARY KEY, Origem varchar(10), CodigoOrigem varchar(20),
    CodProduto int, NomeProduto varchar(120), PrecoUnitario decimal(18,2), Quantidade decimal(18,3), PrecoTotal decimal(18,2),
    Desconto decimal(18,2), Unidade varchar(6), CodigoBarras varchar(20))
GO
CREATE TABLE VendaIntegracaoPagamento (Codigo int IDENTITY(1,1) PRIMARY KEY, Origem varchar(10), CodigoOrigem varchar(20),
    FormaPagamento varchar(40), Valor decimal(18,2), Parcelado char(1), DataVencimento datetime, CodEmp int, Troco decimal(18,2))
GO
CREATE TABLE NotaFiscalC (Codigo int IDENTITY(1,1) PRIMARY KEY, CodVendaC int, CodEmp int, NumeroNota int, Serie int,
    ChaveAcesso varchar(44), Xml nvarchar(max), Protocolo varchar(20), ValorTotal decimal(18,2), Status char(1),
    DataEmissao datetime, EnviadoContador char(1))
GO
CREATE TABLE Ruptura (Codigo int IDENTITY(1,1) PRIMARY KEY, CodProduto int, CodEmp int, Data datetime,
    MediaVenda decimal(18,4), Estoque decimal(18,3))
GO
CREATE TABLE ControleBackupSistema (Codigo int IDENTITY(1,1) PRIMARY KEY, DataHoraSincronizado datetime,
    Arquivo varchar(500), TamanhoBytes bigint, Computador varchar(100))
GO
