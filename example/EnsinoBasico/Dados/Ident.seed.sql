INSERT INTO Escola (PK_Escola, CodigoEscola, Nif, UsaSemestres, AnoInicialSemestres) VALUES (1, '1001', '600000001', 0, 0);
INSERT INTO D_AnoLectivo (Ano, P1DataFim, P2DataInicio, P2DataFim, P3DataInicio, P3DataFim) VALUES (2024, '20241215', '20250106', '20250328', '20250414', '20250620');
INSERT INTO D_ESCOLA (CodigoEscola, NomeEscola) VALUES ('1000', 'Agrupamento de Escolas do Exemplo');
INSERT INTO D_EscolasAgrupamento (PK_EscolaAgrupamento, CodigoEscolaMISI, CodigoEscola, NomeEscola) VALUES (1, 1001, '1001', 'Escola Básica do Exemplo');
INSERT INTO D_NomeAnoEscolar (PK_NomeAnoEscolar, NomeAbreviadoParaTurma, Designacao, FK_NivelEnsino, NomeExtensoParaTurma) VALUES (7, '7.º', '7.º Ano', 3, '3.º Ciclo');
INSERT INTO I_IdentAluno (PK_IdentAluno, NumeroProcesso, NOME, NFiscal, SEXO, NASCIMENTO, ID_Nacionalidade, ID_NaturalidadePais, RESIDENCIA, ID_Codigo_Postal, EMAIL, TELEFONE1, SubsidioEntidade, SubsidioNumero, Codigo_Nivel_Mae, Codigo_Socio_Mae, ID_SituacaoEmp_Mae, Codigo_Nivel_Pai, Codigo_Socio_Pai, ID_SituacaoEmp_Pai, NElementosAgregado)
VALUES (1, 101, 'Ana Silva', '245000001', 'F', '20110503', 620, 620, 'Rua das Flores, 1', 1, 'ana@exemplo.pt', '910000001', 1, '1234', 3, 11, 1, NULL, NULL, NULL, 4);
INSERT INTO I_IdentAluno (PK_IdentAluno, NumeroProcesso, NOME, NFiscal, SEXO, NASCIMENTO, ID_Nacionalidade, ID_NaturalidadePais, RESIDENCIA, ID_Codigo_Postal, EMAIL, TELEFONE1, SubsidioEntidade, SubsidioNumero, Codigo_Nivel_Mae, Codigo_Socio_Mae, ID_SituacaoEmp_Mae, Codigo_Nivel_Pai, Codigo_Socio_Pai, ID_SituacaoEmp_Pai, NElementosAgregado)
VALUES (2, 202, 'Bruno Costa', '245000002', 'M', '20080117', 76, 620, 'Avenida Central, 20', 1, 'bruno@exemplo.pt', '910000002', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, 3);
INSERT INTO D_Professor (PK_Professor, Nome, NumeroContribuinte, EMAIL, Telefone) VALUES (7, 'Carla Mendes', '210000007', 'carla@exemplo.pt', '920000007');
INSERT INTO D_ProfessorGrupo (FK_Professor, IdEnumGrupo) VALUES (7, 500);
