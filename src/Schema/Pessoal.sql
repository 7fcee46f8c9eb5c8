-- Staff database (BdItem Pessoal): the tables the KSTK teachers' file reads.
CREATE TABLE Pessoal (
    PK_Pessoal int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    CF int NULL,
    Sexo char(1) NULL,
    DATA_NAS datetime NULL,
    MORADA nvarchar(400) NULL,
    ID_CodPostal int NULL,
    DATAINIC datetime NULL,
    ID_Categoria int NULL,
    GR varchar(10) NULL,
    Vinculo int NULL
);
GO
CREATE TABLE T_CODIGOS_POSTAIS (
    PK_CodigoPostal int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Codigo varchar(4) NULL,
    CP3 varchar(3) NULL,
    Localidade nvarchar(100) NULL
);
GO
CREATE TABLE ME_Acessos (
    PK_MEAcessos int NOT NULL PRIMARY KEY,
    VinculoContinente nvarchar(100) NULL
);
GO
CREATE TABLE CategoriaProfissional (
    PK_CategoriaProfissional int NOT NULL PRIMARY KEY,
    CATEGORIA nvarchar(100) NULL
);
GO
CREATE TABLE PessoalHabilitacoes (
    PK_PessoalHabilitacao int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    FK_Pessoal int NOT NULL,
    Habilitacao int NOT NULL
);
GO
CREATE TABLE ME_FormacaoAcademica (
    PK_FormacaoAcademica int NOT NULL PRIMARY KEY,
    FormacaoAcademica nvarchar(200) NULL
);
GO
