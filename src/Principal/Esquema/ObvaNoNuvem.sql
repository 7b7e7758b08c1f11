-- Banco em nuvem da ObvaNo ([NUVEM] Banco): os clientes da ObvaNo, seus usuários e o controle de backups.
CREATE TABLE Cliente (Codigo int PRIMARY KEY, Nome varchar(100), Cpf varchar(20), BloqueiaVendaCrediario char(1) DEFAULT 'N',
    Nivel int DEFAULT 0, ClienteMensalista char(1) DEFAULT 'N', DataHoraUltimaAberturaTarefas datetime)
GO
CREATE TABLE UsuarioClienteObvaNo (CodCliente int, Usuario varchar(50))
GO
CREATE TABLE ControleBackupCliente (Codigo int IDENTITY(1,1) PRIMARY KEY, CodCliente int, Cnpj varchar(20),
    NomeCliente varchar(100), DataHoraUltimaSincronizacao datetime, Arquivo varchar(500), TamanhoBytes bigint,
    Computador varchar(100), VersaoSistema varchar(20))
GO
