-- General lookups and file store (BdItem Geral / RecorrenteGeral / RepositorioFicheiros).
CREATE TABLE Nacionalidade_MISI (
    PK_NacionalidadeMISI int NOT NULL PRIMARY KEY,
    Nacionalidade nvarchar(100) NULL,
    Sigla varchar(10) NULL
);
GO
CREATE TABLE T_CODIGOS_POSTAIS (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Codigo varchar(4) NULL,
    CP3 varchar(3) NULL,
    Localidade nvarchar(100) NULL
);
GO
CREATE TABLE TipoAbonoFamilia (
    PK_TipoAbonoFamilia int NOT NULL PRIMARY KEY,
    Descricao nvarchar(100) NULL
);
GO
CREATE TABLE FormacaoAcademica_MISI (
    PK_FormacaoAcademicaMISI int NOT NULL PRIMARY KEY,
    FormacaoAcademica nvarchar(200) NULL
);
GO
CREATE TABLE Profissao_MISI (
    PK_ProfissaoMISI int NOT NULL PRIMARY KEY,
    Profissao nvarchar(200) NULL,
    Classe_id int NULL
);
GO
CREATE TABLE ClasseProfissao_MISI (
    PK_ClasseProfissaoMISI int NOT NULL PRIMARY KEY,
    CodClasseProf int NULL,
    Classe_Profissao nvarchar(200) NULL
);
GO
CREATE TABLE SituacaoEmprego_MISI (
    PK_SituacaoEmpregoMISI int NOT NULL PRIMARY KEY,
    SituacaoEmp nvarchar(100) NULL,
    CodSitEmp int NULL
);
GO
CREATE TABLE Parentesco_MISI (
    ID int NOT NULL PRIMARY KEY,
    Parentesco varchar(50) NULL
);
GO
CREATE TABLE Ficheiros (
    ID varchar(200) NOT NULL PRIMARY KEY,
    Nome varchar(200) NULL,
    Ficheiro varbinary(max) NULL
);
GO
-- MISI districts, municipalities and parishes (BdItem DB_MISI): a parish's CodFreg starts with its municipality's CodConc, which starts with its district's CodDist.
CREATE TABLE Distritos_MISI (
    PK_DistritosMISI int NOT NULL PRIMARY KEY,
    CodDist varchar(2) NULL,
    Distrito nvarchar(100) NULL
);
GO
CREATE TABLE Concelhos_MISI (
    PK_ConcelhosMISI int NOT NULL PRIMARY KEY,
    CodConc varchar(4) NULL,
    Concelho nvarchar(100) NULL
);
GO
CREATE TABLE freguesias_MISI (
    PK_FreguesiasMISI int NOT NULL PRIMARY KEY,
    CodFreg varchar(6) NULL,
    Freguesia nvarchar(100) NULL
);
GO
-- IGEFE menu: the MISI subject catalogue
CREATE TABLE DisciplinasMISI (
    PK_DisciplinaMISI int NOT NULL PRIMARY KEY,
    Codigo varchar(20) NULL,
    Disciplina nvarchar(200) NULL
);
GO
