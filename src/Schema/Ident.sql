-- Identity / global database (BdItem Identificacao / Ident / Identificadores / I9Global / DadosUnicos / ProfissionalGeral).
CREATE TABLE I_IdentAluno (
    PK_IdentAluno int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    NumeroProcesso int NULL,
    NOME nvarchar(200) NULL,
    NFiscal varchar(20) NULL,
    SEXO char(1) NULL,
    NASCIMENTO datetime NULL,
    ID_Nacionalidade int NULL,
    ID_NaturalidadePais int NULL,
    RESIDENCIA nvarchar(400) NULL,
    ID_Codigo_Postal int NULL,
    EMAIL varchar(200) NULL,
    TELEFONE1 varchar(50) NULL,
    SubsidioEntidade int NULL,
    SubsidioNumero varchar(50) NULL,
    Codigo_Nivel_Mae int NULL,
    Codigo_Socio_Mae int NULL,
    ID_SituacaoEmp_Mae int NULL,
    Codigo_Nivel_Pai int NULL,
    Codigo_Socio_Pai int NULL,
    ID_SituacaoEmp_Pai int NULL,
    NElementosAgregado int NULL,
    Id_TipoDocIdent int NULL,
    OutroDocIdent varchar(50) NULL,
    ValidadeDocIdent datetime NULL,
    Data_Bi datetime NULL,
    EmailInstitucional varchar(200) NULL,
    Telemovel varchar(50) NULL,
    Id_Freguesia_Residencia int NULL,
    MyBrivozaID varchar(50) NULL,
    ModifiedBy varchar(255) NULL,
    ModifiedOn datetime NULL
);
GO
CREATE TABLE D_AnoLectivo (
    Ano int NOT NULL PRIMARY KEY,
    P1DataFim datetime NULL,
    P2DataInicio datetime NULL,
    P2DataFim datetime NULL,
    P3DataInicio datetime NULL,
    P3DataFim datetime NULL,
    Activo bit NULL
);
GO
CREATE TABLE D_Professor (
    PK_Professor int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Nome nvarchar(200) NULL,
    NumeroContribuinte varchar(20) NULL,
    EMAIL varchar(200) NULL,
    Telefone varchar(50) NULL
);
GO
CREATE TABLE D_ProfessorGrupo (
    PK_ProfessorGrupo int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_Professor int NOT NULL,
    IdEnumGrupo int NULL
);
GO
CREATE TABLE D_EscolasAgrupamento (
    PK_EscolaAgrupamento int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CodigoEscolaMISI int NULL,
    CodigoEscola varchar(20) NULL,
    NomeEscola nvarchar(200) NULL
);
GO
CREATE TABLE D_ESCOLA (
    CodigoEscola varchar(20) NOT NULL PRIMARY KEY,
    NomeEscola nvarchar(200) NULL
);
GO
CREATE TABLE D_NomeAnoEscolar (
    PK_NomeAnoEscolar int NOT NULL PRIMARY KEY,
    NomeAbreviadoParaTurma varchar(20) NULL,
    Designacao varchar(50) NULL,
    FK_NivelEnsino int NULL,
    NomeExtensoParaTurma varchar(100) NULL
);
GO
CREATE TABLE Escola (
    PK_Escola int NOT NULL PRIMARY KEY,
    CodigoEscola varchar(20) NULL,
    Nif varchar(20) NULL,
    UsaSemestres bit NULL,
    AnoInicialSemestres int NULL,
    NomeImpressao nvarchar(200) NULL,
    Morada nvarchar(400) NULL,
    Fk_CodigoPostal int NULL,
    Fk_Concelho int NULL,
    Fk_Freguesia int NULL
);
GO
CREATE TABLE Avaliacao (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Origem varchar(20) NULL,
    AppItem int NULL,
    AnoLetivo int NULL,
    Tipo varchar(10) NULL,
    Aluno varchar(20) NULL,
    Momento varchar(20) NULL,
    Disciplina nvarchar(400) NULL,
    Actividade varchar(20) NULL,
    NotaValor varchar(20) NULL,
    NotaPositiva bit NULL
);
GO
CREATE TABLE ModelPersistence (
    Chave varchar(200) NOT NULL PRIMARY KEY,
    Modelo nvarchar(max) NULL
);
GO
-- School cards: pupils' photos, MyBrivoza request logs and authorisations, TML requisitions and authorisations, the permanent log.
CREATE TABLE FotoAluno (
    FK_Aluno int NOT NULL PRIMARY KEY,
    Foto varbinary(max) NULL
);
GO
CREATE TABLE MyBrivozaResultLog (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdPedido varchar(50) NULL,
    NIF varchar(20) NULL,
    AnoLetivo int NOT NULL,
    IdEntidade int NOT NULL,
    TipoEntidade int NOT NULL,
    Data datetime NOT NULL,
    TipoPedido int NOT NULL,
    TipoPedidoBrivoza int NOT NULL,
    Bicas bit NULL,
    Buscas bit NULL,
    MyBrivozaID varchar(50) NULL,
    IdPedidoBrivoza int NOT NULL,
    EstadoPedido int NOT NULL,
    EstadoPedidoDescricao nvarchar(1000) NULL,
    EstadoCriacaoCartao int NOT NULL,
    EstadoCriacaoCartaoErro int NULL,
    EstadoCriacaoCartaoErroDescricao nvarchar(1000) NULL,
    DataEstadoCartao datetime NULL,
    ErroInovar nvarchar(1000) NULL,
    ResultadoSige nvarchar(1000) NULL,
    CreatedBy varchar(255) NULL,
    CreatedOn datetime NULL,
    ModifiedBy varchar(255) NULL,
    ModifiedOn datetime NULL
);
GO
CREATE TABLE MyBrivozaAutorizacao (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    IdAluno int NOT NULL,
    AnoLetivo int NOT NULL,
    Bicas bit NOT NULL,
    Buscas bit NOT NULL,
    AceitaTermosCondicoes bit NOT NULL,
    AceitaResponsabilidade bit NOT NULL,
    CreatedBy varchar(255) NULL,
    CreatedOn datetime NULL,
    ModifiedBy varchar(255) NULL,
    ModifiedOn datetime NULL,
    DeletedBy varchar(255) NULL,
    DeletedOn datetime NULL
);
GO
CREATE TABLE TMLRequisicao (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AnoLetivo int NOT NULL,
    Data datetime NOT NULL,
    IdAluno int NOT NULL,
    EnvioJson nvarchar(max) NULL,
    RespostaJson nvarchar(max) NULL,
    Erro bit NOT NULL,
    ErroDescricao nvarchar(max) NULL,
    CreatedBy varchar(255) NULL,
    CreatedOn datetime NULL
);
GO
CREATE TABLE TMLAutorizacao (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    AnoLetivo int NOT NULL,
    IdAluno int NOT NULL,
    CreatedBy varchar(255) NULL,
    CreatedOn datetime NULL,
    ModifiedBy varchar(255) NULL,
    ModifiedOn datetime NULL,
    DeletedBy varchar(255) NULL,
    DeletedOn datetime NULL
);
GO
CREATE TABLE LogPermanente (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Data datetime NOT NULL,
    Utilizador varchar(255) NULL,
    Texto nvarchar(max) NULL,
    Origem varchar(100) NULL
);
GO
