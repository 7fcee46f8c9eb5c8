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
    NElementosAgregado int NULL
);
GO
CREATE TABLE D_AnoLectivo (
    Ano int NOT NULL PRIMARY KEY,
    P1DataFim datetime NULL,
    P2DataInicio datetime NULL,
    P2DataFim datetime NULL,
    P3DataInicio datetime NULL,
    P3DataFim datetime NULL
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
    AnoInicialSemestres int NULL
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
