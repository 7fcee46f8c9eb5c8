INSERT INTO D_AnoLectivo (Ano, P1DataFim, P2DataInicio, P2DataFim, P3DataInicio, P3DataFim) VALUES (2024, '20241215', '20250106', '20250328', '20250414', '20250620');
INSERT INTO D_SituacaoMatricula (PK_SituacaoMatricula, Abreviatura, Descricao) VALUES (1, 'MAT', 'Matriculado');
INSERT INTO D_NomeAnoEscolar (PK_NomeAnoEscolar, Designacao, FK_NivelEnsino) VALUES (14, '10', 5);
INSERT INTO D_ParentescoMISI (ID, Parentesco) VALUES (1, 'Pai');
INSERT INTO C_Curso (PK_Curso, Nome, Cod_ME, FK_NivelEnsino) VALUES (610, 'Técnico de Informática', '481', 5);
INSERT INTO C_Disciplina (PK_Disciplina, NomeExtenso) VALUES (510, 'Programação');
INSERT INTO C_MatrizCurricular (PK_MatrizCurricular, FK_Disciplina, FK_Curso) VALUES (410, 510, 610);
INSERT INTO C_DistribuicaoCurricular (PK_DistribuicaoCurricular, FK_MatrizCurricular) VALUES (220, 410);
INSERT INTO C_ModuloCurricular (PK_ModuloCurricular, Codigo, Designacao) VALUES (240, 'M1', 'Algoritmia');
INSERT INTO M_Turma (PK_Turma, AnoLectivo, FK_Ano, Designacao, FK_EscolaAgrupamento) VALUES (20, 2024, 14, 'TI', 1);
INSERT INTO M_OfertaCurricular (PK_OfertaCurricular, FK_Turma, FK_DistribuicaoCurricular) VALUES (210, 20, 220);
INSERT INTO M_OfertaTurno (PK_OfertaTurno, FK_OfertaCurricular, Numero) VALUES (310, 210, 1);
INSERT INTO M_ProfessorTurno (FK_OfertaTurno, FK_Professor, Inicio, Fim) VALUES (310, 7, '20240901', '20250731');
INSERT INTO M_DistribuicaoModulo (PK_DistribuicaoModulo, FK_OfertaCurricular, FK_ModuloCurricular, Ordem, CargaHoraria) VALUES (230, 210, 240, 1, 50);
INSERT INTO D_EncarregadoEducacao (PK_EncarregadoEducacao, Nome, NIF, Tipo, FK_Naturalidade, FK_Nacionalidade, Residencia, FK_CodigoPostal, EMAIL, Telefone, FK_FormacaoProfissional, FK_Profissao, FK_SituacaoEmprego)
VALUES (60, 'José Costa', '198000060', 1, 76, 76, 'Avenida Central, 20', 1, 'jose@exemplo.pt', '930000060', NULL, NULL, NULL);
INSERT INTO M_Matricula (PK_Matricula, FK_Aluno, DataMatricula, FK_Averbamento, EscalaoAse, TemComputador, TemInternet, UsaTransporte, AutorizaSairLivre, AutorizaSairAlmoco, AutorizaSairTempo, EncarregadoEducacao, AlunoComNEE, AlunoCEI, NumeroOrdemTurma, CodigoMISI_Nee)
VALUES (110, 2, '20240905', NULL, NULL, 1, 1, 1, 1, 1, 0, 60, 0, 0, 3, 0);
INSERT INTO M_LinhaMatricula (PK_LinhaMatricula, FK_Matricula, FK_OfertaTurno, FK_SituacaoMatricula, ClassificacaoFinal) VALUES (1100, 110, 310, 1, 15);
INSERT INTO M_LinhaMatriculaModulo (PK_LinhaMatriculaModulo, FK_LinhaMatricula, FK_DistribuicaoModulo, Nota, DataNota, NotaPorEquivalencia) VALUES (1200, 1100, 230, 16, '20241120', 0);
INSERT INTO M_LinhaMatriculaFalta (PK_LinhaMatriculaFalta, FK_LinhaMatricula, DataFalta) VALUES (1300, 1100, '20241011');
INSERT INTO M_TempoTipoFalta (FK_LinhaMatriculaFalta, Tempo, FK_TipoFalta) VALUES (1300, 1, 4);
INSERT INTO P_ProfessorSumario (PK_ProfessorSumario, FK_OfertaTurno, FK_Turma, FK_Disciplina, DataSumario) VALUES (910, 310, 20, 510, '20241011');
INSERT INTO M_Habilitacao (PK_Habilitacao, FK_Matricula, PAP, FCT, MediaCurso, DataCartaCurso, AnoLectivoConclusao) VALUES (1400, 110, 17, 18, 16, '20250715', 2024);
