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
    Vinculo int NULL,
    Numproc int NULL,
    Nome nvarchar(200) NULL,
    Telef varchar(50) NULL,
    TelemovelInstitucional varchar(50) NULL,
    EmailInstitucional varchar(200) NULL,
    NumeroIdentificacao varchar(50) NULL,
    Data_Emi datetime NULL,
    Data_Val datetime NULL,
    Docente char(1) NULL,
    Nacionalidade int NULL,
    Fk_TipoIdentificacao int NULL,
    Activo bit NULL,
    Deleted bit NULL,
    Fk_TabelaUtilizadores int NULL,
    MyBrivozaID varchar(50) NULL,
    ModifiedBy varchar(255) NULL,
    ModifiedOn datetime NULL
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
-- School cards: the staff's years of service, nationalities, document types and photos.
CREATE TABLE PessoalTempoServico (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    Fk_Pessoal int NOT NULL,
    Ano int NOT NULL
);
GO
CREATE TABLE Me_Nacionalidade (
    Pk_Nacionalidade int NOT NULL PRIMARY KEY,
    Nacionalidade nvarchar(100) NULL
);
GO
CREATE TABLE Me_TipoIdentificacao (
    Pk_Me_TipoIdentificacao int NOT NULL PRIMARY KEY,
    Cod int NULL
);
GO
CREATE TABLE FotoPessoal (
    FK_Pessoal int NOT NULL PRIMARY KEY,
    Foto varbinary(max) NULL
);
GO
